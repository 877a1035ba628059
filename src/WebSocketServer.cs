/*
 * Hosts a WebSocket server that reads each incoming message as a JSON request object, passes it to
 * a message handler and sends any non-empty result back to the same session. The constructor
 * registers handler assemblies before anything starts. Start hands a retry loop to a background
 * thread. That loop runs the host on a child thread, blocks until the host stops, and after each
 * failure waits five seconds and tries again, giving up after ten counted failures. The failure
 * counter is shared between the loop and the message callback, which sets it back to zero whenever
 * a message arrives.
 */
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SuperSocket;
using SuperSocket.Channel;
using SuperSocket.Server;
using SuperSocket.WebSocket;
using SuperSocket.WebSocket.Server;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace FENREVIA.Framework.Backend;

/// <summary>
/// WebSocket server instance
/// </summary>
public class WebSocketServer<D> where D : BaseDatabase, new()
{
    /// <summary>
    /// Counted failures allowed before the retry loop gives up; because any received message resets
    /// the count, only failures after the last handled message count.
    /// </summary>
    private const int MAX_START_TRIES = 10;

    /// <summary>
    /// Written by the retry loop thread and by message callbacks with no locking; the message
    /// callback sets it to 0.
    /// </summary>
    private int _StartTries = 0;

    public WebSocketMessageHandler MessageHandler { get; } = new WebSocketMessageHandler();

    /// <summary>
    /// Assemblies are registered in this order: the one passed in, the entry assembly, then the
    /// assembly holding this class.
    /// </summary>
    public WebSocketServer(Assembly? assembly = null)
    {
        if (assembly != null)
        {
            MessageHandler.Register(assembly);
        }

        var entryAssembly = Assembly.GetEntryAssembly();
        if (entryAssembly != null)
        {
            MessageHandler.Register(entryAssembly);
        }

        MessageHandler.Register(Assembly.GetExecutingAssembly());
    }

    public void ConfigureAutomaticAuditLogIgnores(Action<AutomaticAuditLogIgnoreOptions> configure)
    {
        MessageHandler.ConfigureAutomaticAuditLogIgnores(configure);
    }

    public void Start()
    {
        // Because we need to write a custom loop for when the WebSocket server drops connection, we need to use threads

        // The work has to be done on another threads
        var thread = new Thread(new ThreadStart(TryToStart));
        // Start returns at once; the whole retry loop runs on this thread.
        thread.Start();
    }

    private void TryToStart()
    {
        // Example: ten starts in a row that throw before any message arrives end the loop after
        // about fifty seconds of waiting.
        while (_StartTries < MAX_START_TRIES)
        {
            try
            {
                Console.WriteLine($"[WS] Trying to start server ({_StartTries + 1}/{MAX_START_TRIES})...");

                // Each attempt runs the host on its own thread and joins it, so the loop blocks
                // until that host stops; what the host throws is thrown again here.
                ExceptionDispatchInfo? failure = null;
                var thread = new Thread(() =>
                {
                    try { Run(); }
                    catch (Exception exception) { failure = ExceptionDispatchInfo.Capture(exception); }
                });
                thread.Start();

                thread.Join();
                // If the host returned without throwing, failure stays null, so the loop starts
                // the host again at once without counting an attempt or waiting.
                failure?.Throw();
            }
            catch (Exception exception)
            {
                Console.WriteLine("[WS] Exception: " + exception.GetType().Name + " - " + exception.Message);
                Console.WriteLine(exception.StackTrace);

                // Each failed attempt is counted, then the loop waits and tries again.
                _StartTries++;

                Console.WriteLine("[WS] Server stopped, retrying in 5 seconds...");
                Thread.Sleep(5000);
            }
        }

        Console.WriteLine($"[WS] SERVER DID NOT START AFTER {_StartTries} ATTEMPTS");
    }

    /// <summary>
    /// Start WebSocket server.
    /// </summary>
    private void Run()
    {
        WebSocketHostBuilder.
            Create().
            UseSessionHandler<WebSocketPackage>(
                onConnected: session =>
                {
                    // Each connection gets its own context, which the message callback casts back
                    // from DataContext.
                    session.DataContext = new RequestHandlerContext();

                    return new ValueTask();
                },
                onClosed: null).
            UseWebSocketMessageHandler(
                async (session, message) =>
                {
                    // A received message shows the server is up, so earlier failed starts stop
                    // counting towards the limit.
                    _StartTries = 0;

                    var rhContext = (RequestHandlerContext)session.DataContext;
                    // A database is opened on the session context for every message and is
                    // disposed in the finally block, even when handling throws.
                    rhContext.InitDatabase<D>();

                    try
                    {
                        var request = JsonSerializer.Deserialize<RequestObject>(message.Message);

                        if (request == null)
                        {
                            // Deserialize returns null when the message is the JSON literal null.
                            throw new InvalidRequestException("Invalid request");
                        }

                        var result = await MessageHandler.Handle(rhContext, request.Id, request.Name, request.Data);

                        // A null or empty result sends nothing, but KeepAlive still runs.
                        if (!string.IsNullOrEmpty(result))
                        {
                            await session.SendAsync(result);
                        }

                        // Keep the user who sent the message alive
                        // Make sure to call this AFTER sending the response, which gets sent to the user first
                        await AuthService.KeepAlive(rhContext);
                    }
                    catch (JsonException)
                    {
                        // Malformed JSON is thrown again as InvalidRequestException; the finally
                        // block still disposes the database.
                        throw new InvalidRequestException("Invalid request");
                    }
                    finally
                    {
                        rhContext.DisposeDatabase();
                    }
                }
            ).
            ConfigureAppConfiguration((HostBuilderContext hostCtx, IConfigurationBuilder configApp) =>
            {
                // Listener 0 binds to WEBSOCKET_IP and WEBSOCKET_PORT, which fall back to "Any"
                // and "8080" when they are not set.
                var configArray = new Dictionary<String, String?>
                {
                    { $"serverOptions:name", "AD-DEV Framework WebSocket server" },
                    { $"serverOptions:listeners:0:ip", Environment.Get("WEBSOCKET_IP", "Any") },
                    { $"serverOptions:listeners:0:port", Environment.Get("WEBSOCKET_PORT", "8080") }
                };

                var certFile = Environment.Get("WEBSOCKET_CERT_FILE");
                var certPassword = Environment.Get("WEBSOCKET_CERT_PASSWORD");

                if (!String.IsNullOrWhiteSpace(certFile))
                {
                    try
                    {
                        // The file is read only to test that it exists and is readable; on failure
                        // this start attempt fails, so the listener never starts without encryption.
                        File.ReadAllText(certFile);
                        // TLS 1.2 is turned on only when a readable certificate file was given;
                        // the password is added only if it is not blank.
                        configArray.Add($"serverOptions:listeners:0:security", "Tls12");
                        configArray.Add($"serverOptions:listeners:0:certificateOptions:filePath", certFile);
                        if (!String.IsNullOrWhiteSpace(certPassword))
                        {
                            configArray.Add($"serverOptions:listeners:0:certificateOptions:password", certPassword);
                        }
                    }
                    catch (FileNotFoundException)
                    {
                        Console.WriteLine("[ERROR] SSL certificate file not found: " + certFile);
                        // Throwing again fails this start attempt, so the retry loop counts it and
                        // tries again after five seconds.
                        throw;
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("[ERROR] Cannot access SSL certificate: " + certFile);
                        Console.WriteLine(exception.ToString());
                        throw;
                    }
                }

                // These in-memory keys are added to the host's configuration sources when the host
                // is built.
                configApp.AddInMemoryCollection(configArray);
            }).
            ConfigureLogging((hostCtx, loggingBuilder) =>
            {
            }).
            Build().
            Run()
            ;
    }
}
