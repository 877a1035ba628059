/*
 * Runs a blocking HttpListener loop that turns each request into a call on an HttpMessageHandler
 * and writes the JSON result back. Start builds the URL prefix and hands off to a thread running
 * TryToStart. TryToStart retries a failed start, then blocks on a second thread running Listen
 * until Stop ends listening. Listen takes the message name from the first path segment and parses
 * a multipart body for id, data and files. It then builds a RequestHandlerContext holding a fresh
 * D database and a refreshed session cookie, and passes everything to MessageHandler.Handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.Services;
using FENREVIA.Framework.Backend.Utils;
using HttpMultipartParser;


namespace FENREVIA.Framework.Backend
{
    /// <summary>
    /// Implementation of the HTTP server, producing outputs to the console
    /// </summary>
    public class HttpServer<D> where D : BaseDatabase, new()
    {
        // ==============================================================================================
        // FIELDS & PROPERTIES
        // ==============================================================================================

        #region Fields & Properties

        /// <summary>
        /// Maximum number of tries to start http server
        /// </summary>
        const int MAX_START_TRIES = 10;

        /// <summary>
        /// Current server tries (used to retry the server if it fails)
        /// </summary>
        int _StartTries = 0;

        /// <summary>
        /// TryToStart replaces this after a failed start, so Stop and Listen act on whichever
        /// listener is current.
        /// </summary>
        System.Net.HttpListener _httpListener = new();

        /// <summary>
        /// The constructor fills this, and Listen dispatches every request through it.
        /// </summary>
        public readonly HttpMessageHandler MessageHandler = new();

        #endregion


        // ==============================================================================================
        // CONSTRUCTORS & DESTRUCTORS
        // ==============================================================================================

        #region Constructors & Destructors

        public HttpServer(Assembly? assembly = null)
        {
            // All three registrations share one dictionary keyed by handler name, so a name may
            // appear only once across them; a repeat throws from Dictionary.Add.
            if (assembly != null)
                // Register the handlers supplied by the passed assembly
                MessageHandler.Register(assembly);

            if (Assembly.GetEntryAssembly() is { } entryAssembly)
                // Register the handlers supplied by the assembly containing MAIN entrypoint
                MessageHandler.Register(entryAssembly);
                
            // Register the handlers supplied by FenreViaFrame2.Backend assembly
            MessageHandler.Register(Assembly.GetExecutingAssembly());
        }

        #endregion


        // ==============================================================================================
        // FUNCTIONS
        // ==============================================================================================

        #region Functions

        public void ConfigureAutomaticAuditLogIgnores(Action<AutomaticAuditLogIgnoreOptions> configure)
        {
            // Adds to this server's own ignore sets only; the shared set lives in
            // AutomaticAuditLogSettings.
            MessageHandler.ConfigureAutomaticAuditLogIgnores(configure);
        }

        /// <summary>
        /// Starts HTTP server
        /// </summary>
        public void Start()
        {
            var host = Environment.Get("HTTP_HOST", "localhost");
            var port = Environment.GetInt("HTTP_PORT", 8088);
            var prefix = $"http://{host}:{port}/";

            _httpListener.Prefixes.Add(prefix);
            // Start returns at once. The listener runs on this new thread, a foreground thread
            // that keeps the process alive until TryToStart finishes.
            Thread t = new Thread(TryToStart);
            t.Start();
        }
        
        /// <summary>
        /// Try to start the server...
        /// </summary>
        private void TryToStart()
        {
            // Makes up to MAX_START_TRIES attempts, pausing 5 seconds after each failure, so about
            // 50 seconds pass before giving up.
            while (_StartTries < MAX_START_TRIES)
            {
                // Copied before the attempt because the catch block replaces the listener and must
                // rebuild its prefixes.
                var prefixes = _httpListener.Prefixes.ToArray();
                try
                {
                    Console.WriteLine($"[HTTP] Trying to start server ({_StartTries + 1}/{MAX_START_TRIES})...");
                    _httpListener.Start();
                    Console.WriteLine("[HTTP] Server started on " + string.Join(", ", _httpListener.Prefixes));

                    // Listen returns once Stop ends the listening
                    Thread t = new Thread(() => Listen().GetAwaiter().GetResult());
                    t.Start();
                    t.Join();
                    return;
                }
                catch (Exception e)
                {
                    Console.WriteLine("[HTTP] Exception: " + e.GetType().Name + " - " + e.Message);
                    Console.WriteLine(e.StackTrace);

                    // A listener that fails to start is closed, so the next try takes a new one
                    _httpListener = new();
                    foreach (var prefix in prefixes)
                        _httpListener.Prefixes.Add(prefix);
                    _StartTries++;
                    Console.WriteLine("[HTTP] Server stopped, retrying in 5 seconds...");
                    Thread.Sleep(5000);
                }
            }

            Console.WriteLine($"[HTTP] SERVER DID NOT START AFTER {_StartTries} ATTEMPTS");
        }

        /// <summary>
        /// Stops HTTP server
        /// </summary>
        public void Stop()
        {
            // Stopping makes a blocked GetContext throw; Listen's outer catch logs it, then its
            // loop sees IsListening false and exits.
            _httpListener.Stop();
            Console.WriteLine("[HTTP] Server stopped");
        }


        /// <summary>
        /// Listen for HTTP events
        /// </summary>
        private async Task Listen()
        {
            // Each iteration handles one request fully, awaiting parsing and the handler, before
            // accepting the next, so requests are processed one at a time.
            while (_httpListener.IsListening)
            {
                _StartTries = 0;
                try
                {
                    // Await request
                    var httpContext = _httpListener.GetContext();
                    var request = httpContext.Request;
                    var response = httpContext.Response;

                    // These headers are added before any branch, so preflight, error and success
                    // replies all carry them; with APP_URL unset the allowed origin is "*".
                    response.Headers.Add("Access-Control-Allow-Origin", Environment.Get("APP_URL", "*"));
                    response.Headers.Add("Access-Control-Allow-Headers", "*");

                    // Preflight requests get an empty success and are not dispatched; the continue
                    // also skips the request log written at the end of the iteration.
                    if (request.HttpMethod == "OPTIONS")
                    {
                        HttpUtils.WriteSuccessToResponse(response);
                        continue;
                    }
        

                    // The message name is the first path segment: "/SaveUser/x" gives "SaveUser",
                    // while "/" or a missing Url gives "" and a 400 reply.
                    var name = httpContext.Request.Url?.AbsolutePath.Split('/')[1] ?? "";
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        HttpUtils.WriteErrorToResponse(httpContext.Response, 400, "InvalidRequest",
                            "No message name provided");
                    }
                    else
                    {
                        // A new context per request gives each request its own D instance and its
                        // own HasWrittenAuditLog flag.
                        var rhContext = GetContextFromSessionId(httpContext);
                        
                        // Used only when the request has no body; a body must supply its own id.
                        var id = Guid.NewGuid();
                        try
                        {
                            Dictionary<string, FilePart>? files = null;
                            JsonElement? data = null;

                            // Any body must be multipart form data with an "id" field holding a
                            // Guid and a "data" field holding JSON; parse or validation failures
                            // fall to the catch blocks below.
                            if (request.InputStream is not null && request.InputStream != Stream.Null)
                            {
                                var form = await MultipartFormDataParser.ParseAsync(request.InputStream);
                                
                                if (!form.HasParameter("id"))
                                    // Id not supplied
                                    throw new InvalidRequestException("No id parameter provided");
                                
                                if (!form.HasParameter("data"))
                                    // Data not supplied
                                    throw new InvalidRequestException("No data parameter provided");
                                
                                if (!Guid.TryParse(form.GetParameterValue("id"), out id))
                                    // Id parameter is not a valid Guid value
                                    throw new InvalidRequestException("Invalid id parameter");

                                data = JsonSerializer.Deserialize<JsonElement>(form.GetParameterValue("data"));
                                // Files are keyed by form field name; two files under one field
                                // name make ToDictionary throw, which is answered as a 400.
                                files = form.Files.ToDictionary(f => f.Name); // Convert to dictionary for easier handling
                            }
                            
                            // Handle turns handler failures into a JSON body with a negative
                            // Status instead of throwing, so those still reach the success writer;
                            // only RawHttpRequestHandlerException escapes it.
                            var response_string = await MessageHandler.Handle(rhContext, id, name, data, files);

                            if (response_string is null)
                                throw new HttpErrorException(500, "InternalError", "Empty response from server");

                            HttpUtils.WriteSuccessToResponse(httpContext.Response, response_string);
                        }
                        catch (HttpErrorException he)
                        {
                            HttpUtils.WriteErrorToResponse(httpContext.Response, he.StatusCode, he.ErrorName,
                                    he.Message ?? "");
                        }
                        catch (RawHttpRequestHandlerException)
                        {
                            // no-op
                        }
                        catch (Exception e)
                        {
                            // Other exceptions, such as those from multipart parsing or from
                            // deserializing data, become 400 InvalidRequest carrying their
                            // message.
                            HttpUtils.WriteErrorToResponse(httpContext.Response, 400, "InvalidRequest", e.Message);
                        }
                    }

                    Console.WriteLine($"[HTTP] {request.HttpMethod} {request.Url} {response.StatusCode}");
                }
                catch (Exception e)
                {
                    // Catches failures outside the per-message try, including GetContext throwing
                    // after Stop; the loop then ends if the listener is no longer listening.
                    Console.WriteLine("[HTTP] Exception: " + e.Message);
                }
            }
        }

        RequestHandlerContext GetContextFromSessionId(System.Net.HttpListenerContext httpContext)
        {
            // A missing cookie counts as expired, so a client without one gets a new Guid, while
            // an unexpired cookie keeps its value.
            var sessionId = (httpContext.Request.Cookies["SessionId"]?.Expired ?? true) ? Guid.NewGuid().ToString() : httpContext.Request.Cookies["SessionId"]?.Value;
                    
            RequestHandlerContext rhContext = new RequestHandlerContext()
            {
                HttpContext = httpContext,
            };
            // Must come after HttpContext is set, because InitDatabase reads the database override
            // from its query string.
            rhContext.InitDatabase<D>();
            
            Cookie cookie = new("SessionId", sessionId);
            // The cookie is re-sent on every request, so each request moves the expiry to one hour
            // past the server's local time.
            cookie.Expires = DateTime.Now.AddHours(1);
            httpContext.Response.SetCookie(cookie);

            return rhContext;
        }
        #endregion
    }
}
