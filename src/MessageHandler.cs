/*
 * Dispatches a named message to the handler registered under that name and wraps the outcome in a
 * RequestObject JSON string. Register scans an assembly and instantiates every concrete type
 * implementing T. Handle calls Call and maps its exceptions to RequestError payloads with a
 * negative Status. Call verifies the handler's conditions, deserializes the data into RequestType
 * and runs the handler synchronously. On success, raw response or failure, it writes an automatic
 * audit entry unless one was already written or an ignore set matches. Failures also go to
 * ErrorMonitoringService, and handler-name prefixes decide the audit action and entity type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using FENREVIA.Framework.Backend.Services;
using FENREVIA.Framework.Backend.Utils;
using HttpMultipartParser;

namespace FENREVIA.Framework.Backend
{
    /// <summary>
    /// T selects which handler family a dispatcher registers; the two subclasses below fix it to
    /// the HTTP and WebSocket interfaces.
    /// </summary>
    public class MessageHandler<T> where T : IRequestHandler
    {
        /// <summary>
        /// Keyed by handler Name with the default comparer, so lookups are case-sensitive.
        /// </summary>
        readonly Dictionary<string, IRequestHandler> _handlers = new();

        /// <summary>
        /// Per-dispatcher ignores, checked together with the global and AuditLogService sets.
        /// </summary>
        public AutomaticAuditLogIgnoreOptions AutomaticAuditLogIgnores { get; } = new();

        static IEnumerable<Type> _Interfaces = [];

        public delegate void OnExceptionCaughtEventHandler(object sender, Exception exception);

        /// <summary>
        /// Raised for unexpected handler exceptions and for RawHttpRequestHandlerException, but not
        /// for invalid-request or condition failures.
        /// </summary>
        public event OnExceptionCaughtEventHandler? OnExceptionCaught;

        public void Register(Assembly assembly)
        {
            Console.WriteLine("Initializing MessageHandlers with assembly {0}", assembly.GetName().FullName);
            _Interfaces = GetInterfaces(assembly);
            // Handlers are created once here and reused for every request, so any state a handler
            // keeps is shared across requests.
            RegisterTypes(assembly.GetTypes());
        }

        IEnumerable<Type> GetInterfaces(Assembly assembly) => assembly.GetTypes().Where(t => t.GetInterfaces().Contains(typeof(T)));

        /// <summary>
        /// Registers the request handlers found among the given types
        /// </summary>
        /// <param name="types">Types that may contain request handlers</param>
        public void RegisterTypes(IEnumerable<Type> types)
        {
            // GetInterfaces includes inherited interfaces, so a class implementing
            // IHttpRequestHandler qualifies when T is IHttpRequestHandler. Interfaces and abstract
            // classes are skipped, and a type without a parameterless constructor makes
            // CreateInstance throw.
            var handlerTypes = types
                .Where(t => !t.IsAbstract && t.GetInterfaces().Contains(typeof(T)));
            
            foreach(var t in handlerTypes)
            {
                // Create instance. Handler requires empty constructor!!!
                if (Activator.CreateInstance(t) is not IRequestHandler handler)
                    continue;
                Console.WriteLine("Registering handler for message {0}", handler.Name);
                // Add throws ArgumentException for a name already registered, which stops the rest
                // of this assembly's registration.
                _handlers.Add(handler.Name, handler);
            }
        }

        public async Task<string?> Handle(RequestHandlerContext rhContext, Guid id, string name,
            JsonElement? data, Dictionary<string, FilePart>? files = null)
        {
            try
            {
                // Handle contains no await, so the whole handler runs synchronously on the
                // caller's thread before the task completes.
                var responseDataObject = Call(rhContext, name, data, files);
                // The reply echoes the caller's id and name, with the handler's result serialized
                // under data.
                var responseString = JsonSerializer.Serialize(new RequestObject()
                {
                    Id = id,
                    Name = name,
                    Data = JsonSerializer.SerializeToElement(responseDataObject, JsonUtils.JsonOptions)
                }, JsonUtils.JsonOptions);

                return responseString;
            }
            catch (InvalidRequestException e)
            {
                Console.WriteLine("An invalid request was received: {0}", e.ToString());
                // Status -2 marks an invalid request.
                var responseString = JsonSerializer.Serialize(new RequestObject()
                {
                    Id = id,
                    Name = name,
                    Data = JsonSerializer.SerializeToElement(new RequestError()
                    {
                        Status = -2,
                        Message = e.Message
                    }, JsonUtils.JsonOptions)
                }, JsonUtils.JsonOptions);

                return responseString;
            }
            catch (RequestHandlerConditionException e)
            {
                Console.WriteLine("Conditions not verified when handling a message: {0}", e.ToString());
                // Status comes from the exception; Call wraps failed conditions with -4.
                var responseString = JsonSerializer.Serialize(new RequestObject()
                {
                    Id = id,
                    Name = name,
                    Data = JsonSerializer.SerializeToElement(new RequestError()
                    {
                        Status = e.Status,
                        Message = e.Message
                    }, JsonUtils.JsonOptions)
                }, JsonUtils.JsonOptions);

                return responseString;
            }
            catch (RawHttpRequestHandlerException e)
            {
                // Rethrown so Listen writes no reply of its own; Call has already written the
                // audit entry.
                OnExceptionCaught?.Invoke(this, e);
                throw;
            }
            catch (Exception e)
            {
                // Any other failure, including an unknown message name, becomes Status -3 with the
                // exception message.
                Console.WriteLine("\n\nAn exception occured while handling a message: {0}", e.ToString());
                OnExceptionCaught?.Invoke(this, e);
                var responseString = JsonSerializer.Serialize(new RequestObject()
                {
                    Id = id,
                    Name = name,
                    Data = JsonSerializer.SerializeToElement(new RequestError()
                    {
                        Status = -3,
                        Message = e.Message
                    }, JsonUtils.JsonOptions)
                }, JsonUtils.JsonOptions);

                return responseString;
            }
        }

        public object? Call(RequestHandlerContext rhContext, string name, JsonElement? data,
            Dictionary<string, FilePart>? files = null)
        {
            // Checked before the try, so an unknown name writes no audit entry and no error
            // monitoring event.
            if (!_handlers.ContainsKey(name))
                throw new Exception("Handler not found for message name " + name);

            var handler = _handlers[name];
            // Reset so a flag left by an earlier call on the same context cannot suppress this
            // call's entry. If it is true again afterwards, the automatic entry is skipped.
            rhContext.HasWrittenAuditLog = false;
            // UTC start time used for the durationMs metadata.
            var startedAt = DateTime.UtcNow;
            object? requestDto = null;
            string? requestedEntityId = null;
            
            try
            {
                //
                // Verify if executor has the required conditions to execute this handler
                //
                if(handler.Conditions is not null)
                    foreach (RequestHandlerConditionAttribute condition in handler.Conditions)
                    {
                        try
                        {
                            // Conditions run in array order, and the first that throws stops the
                            // request; its message becomes a RequestHandlerConditionException with
                            // Status -4.
                            condition.Verify(rhContext);
                        }
                        catch (Exception e)
                        {
                            throw new RequestHandlerConditionException(-4, e.Message, e);
                        }
                    }

                //
                // Construct message DTO for request
                //
                requestDto = ((handler.RequestType != null && data.HasValue)
                    ? JsonSerializer.Deserialize(data.Value.GetRawText() ?? "", handler.RequestType, JsonUtils.JsonOptions)
                    : null)!;
                // Taken before the handler runs, since a save handler gives a new entity its id.
                requestedEntityId = TryExtractEntityId(requestDto);

                //
                // Call request handler & return response
                //
                var response = handler.HandleRequest(rhContext, requestDto, files).GetAwaiter().GetResult();
                // The success path passes no outcome, so the response's Success or Status
                // property, if present, decides it, and success is the default.
                TryWriteAutomaticAuditLog(rhContext, handler, requestDto, requestedEntityId, response, files, startedAt, null);
                return response;
            }
            catch (RawHttpRequestHandlerException)
            {
                // A raw response is logged as a success with status "RawResponse".
                TryWriteAutomaticAuditLog(rhContext, handler, requestDto, requestedEntityId, null, files, startedAt, true, "RawResponse");
                throw;
            }
            catch (Exception exception)
            {
                // The failure entry uses the exception message; the exception then goes to error
                // monitoring and is rethrown for Handle to map to a status.
                TryWriteAutomaticAuditLog(rhContext, handler, requestDto, requestedEntityId, null, files, startedAt, false, null, exception.Message);
                TryWriteAutomaticErrorMonitoring(rhContext, handler, requestDto, files, exception);
                throw;
            }
        }

        public void ConfigureAutomaticAuditLogIgnores(Action<AutomaticAuditLogIgnoreOptions> configure)
        {
            configure(AutomaticAuditLogIgnores);
        }

        public static void ConfigureGlobalAutomaticAuditLogIgnores(Action<AutomaticAuditLogIgnoreOptions> configure)
        {
            AutomaticAuditLogSettings.ConfigureGlobalIgnores(configure);
        }

        private bool ShouldIgnoreAutomaticAuditLog(IRequestHandler handler)
        {
            // A match in any one of the three sets suppresses the entry; all are read on every
            // call, so later configuration changes apply.
            return AuditLogService.Options.AutoIgnore.Matches(handler.Name)
                || AutomaticAuditLogSettings.GlobalIgnores.Matches(handler.Name)
                || AutomaticAuditLogIgnores.Matches(handler.Name);
        }

        private void TryWriteAutomaticAuditLog(
            RequestHandlerContext rhContext,
            IRequestHandler handler,
            object? requestDto,
            string? requestedEntityId,
            object? responseDto,
            Dictionary<string, FilePart>? files,
            DateTime startedAt,
            bool? wasSuccessful = null,
            string? statusLabel = null,
            string? failureMessage = null
        )
        {
            // Skips when this request already has an entry or the handler name is ignored.
            if (rhContext.HasWrittenAuditLog || ShouldIgnoreAutomaticAuditLog(handler))
            {
                return;
            }

            // A bool Success property on the response overrides the passed value; an enum Status
            // fills it only if still unset.
            TryGetResponseOutcome(responseDto, ref wasSuccessful, ref statusLabel);
            // Rounded to whole milliseconds and floored at zero in case the clock steps back
            // during the call.
            var durationMs = Math.Max(0, (int)Math.Round((DateTime.UtcNow - startedAt).TotalMilliseconds));
            // With no outcome from either the caller or the response, the call counts as a
            // success.
            var success = wasSuccessful ?? true;
            var message = success
                ? $"Request handler \"{handler.Name}\" executed successfully."
                : (failureMessage ?? GetFailureMessage(handler, statusLabel));
            // Read after the handler ran, so an id the handler set on the request object is logged
            // here, while the action still uses the id taken before.
            var entityId = TryExtractEntityId(requestDto);
            var copyOfId = TryExtractCopyOfId(requestDto);

            var action = ResolveSemanticAction(handler.Name, requestedEntityId, copyOfId);

            // Blocks on the log write. The metadata holds the request object, file names only, the
            // duration, the status label and the copy source.
            AuditLogService.LogAsync(rhContext, new AuditLogWriteOptions
            {
                Action = action,
                EntityType = GetEntityType(handler),
                EntityId = entityId,
                RequestHandler = AuditLogService.GetRequestHandlerName(handler),
                Success = success,
                Message = message,
                Metadata = new
                {
                    request = requestDto,
                    files = BuildFilesMetadata(files),
                    durationMs,
                    status = statusLabel,
                    copyOfId = copyOfId
                }
            }).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A Save with a copy source is "copy". Otherwise a Save is "create" when no id was known
        /// before the handler ran and "update" when one was; for example, SaveUser with an empty
        /// Guid Id gives "create". Names matching no prefix fall back to snake case, so
        /// "GetAllUsers" gives "get_all_users".
        /// </summary>
        private static string ResolveSemanticAction(string handlerName, string? entityId, string? copyOfId)
        {
            if (string.IsNullOrEmpty(handlerName))
                return "unknown";

            if (!string.IsNullOrEmpty(copyOfId) && handlerName.StartsWith("Save"))
                return "copy";

            if (handlerName.StartsWith("Save"))
                return string.IsNullOrEmpty(entityId) ? "create" : "update";

            if (handlerName.StartsWith("Update"))
                return "update";
            if (handlerName.StartsWith("Create"))
                return "create";
            if (handlerName.StartsWith("Unarchive"))
                return "unarchive";
            if (handlerName.StartsWith("Archive"))
                return "archive";
            if (handlerName.StartsWith("Delete"))
                return "delete";
            if (handlerName.StartsWith("Reset"))
                return "reset";
            if (handlerName.StartsWith("Send"))
                return "send";
            if (handlerName.StartsWith("Upload"))
                return "upload";
            if (handlerName.StartsWith("Import"))
                return "import";
            if (handlerName.StartsWith("Export"))
                return "export";
            if (handlerName.StartsWith("Login"))
                return "login";
            if (handlerName.StartsWith("Authenticate"))
                return "authenticate";

            return ToSnakeCase(handlerName);
        }

        /// <summary>
        /// Looks for an id in three places, in order: an Id property, an Id property on the object
        /// in Data, then an Ids collection with exactly one element. For example, Ids of [5] gives
        /// "5", while [5, 6] gives null. Reflection errors yield null.
        /// </summary>
        private static string? TryExtractEntityId(object? requestDto)
        {
            if (requestDto is null)
                return null;

            try
            {
                var requestType = requestDto.GetType();
                var idProperty = requestType.GetProperty("Id");
                if (idProperty is not null)
                {
                    var id = FormatExtractedId(idProperty.GetValue(requestDto));
                    if (id is not null)
                        return id;
                }

                var dataProperty = requestType.GetProperty("Data");
                if (dataProperty is not null)
                {
                    var data = dataProperty.GetValue(requestDto);
                    if (data is not null)
                    {
                        var dataIdProperty = data.GetType().GetProperty("Id");
                        if (dataIdProperty is not null)
                        {
                            var nestedId = FormatExtractedId(dataIdProperty.GetValue(data));
                            if (nestedId is not null)
                                return nestedId;
                        }
                    }
                }

                var idsProperty = requestType.GetProperty("Ids");
                if (idsProperty is not null)
                {
                    var ids = idsProperty.GetValue(requestDto) as System.Collections.IEnumerable;
                    if (ids is not null)
                    {
                        var materializedIds = ids.Cast<object?>().ToList();
                        if (materializedIds.Count == 1)
                        {
                            var mappedId = FormatExtractedId(materializedIds[0]);
                            if (mappedId is not null)
                                return mappedId;
                        }
                    }
                }
            }
            catch
            {
                // No-op: audit logging should not break request handling.
            }

            return null;
        }

        /// <summary>
        /// GetProperty is case-sensitive by default, which is why a second, camel-case lookup
        /// follows; any reflection failure gives null.
        /// </summary>
        private static string? TryExtractCopyOfId(object? requestDto)
        {
            if (requestDto is null)
                return null;

            try
            {
                var copyOfProperty = requestDto.GetType().GetProperty("CopyOfId")
                    ?? requestDto.GetType().GetProperty("copyOfId");
                if (copyOfProperty is null)
                    return null;

                return FormatExtractedId(copyOfProperty.GetValue(requestDto));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns an id into text. Null, whitespace, Guid.Empty and its string form all count as no
        /// id, so a new entity with a default Guid reads as having none.
        /// </summary>
        private static string? FormatExtractedId(object? value)
        {
            return value switch
            {
                null => null,
                Guid guid when guid == Guid.Empty => null,
                Guid guid => guid.ToString(),
                string text when string.IsNullOrWhiteSpace(text) => null,
                string text when text == Guid.Empty.ToString() => null,
                string text => text,
                _ when string.IsNullOrWhiteSpace(value.ToString()) => null,
                _ => value.ToString()
            };
        }

        private static void TryWriteAutomaticErrorMonitoring(
            RequestHandlerContext rhContext,
            IRequestHandler handler,
            object? requestDto,
            Dictionary<string, FilePart>? files,
            Exception exception)
        {
            // Failures in the error monitoring handlers themselves are not captured, so they do
            // not feed back into the same service.
            if (handler.Name == "CollectErrorMonitoringEventRequestHandler"
                || handler.Name.StartsWith("GetErrorMonitoring", StringComparison.Ordinal))
            {
                return;
            }

            try
            {
                // Any T other than IHttpRequestHandler is labelled as WebSocket.
                var source = typeof(T) == typeof(IHttpRequestHandler)
                    ? "backend.http"
                    : "backend.websocket";
                ErrorMonitoringService.CaptureExceptionAsync(rhContext, exception, new ErrorMonitoringCaptureInput
                {
                    Source = source,
                    Context = new Dictionary<string, object?>
                    {
                        ["requestHandler"] = handler.Name,
                        ["request"] = requestDto,
                        ["files"] = BuildFilesMetadata(files)
                    }
                }).GetAwaiter().GetResult();
            }
            catch (Exception errorMonitoringException)
            {
                // Capture failures are only logged, so the original exception still propagates
                // from Call.
                Console.WriteLine(
                    "[ERROR_MONITORING] Failed to persist error: " + errorMonitoringException.Message);
            }
        }

        /// <summary>
        /// Reads the outcome from the response by reflection. A response with Success false sets
        /// wasSuccessful false even when true was passed. A response with an enum Status of Failed
        /// and no Success property sets wasSuccessful false and statusLabel "Failed". A non-enum
        /// Status only supplies the label.
        /// </summary>
        private static void TryGetResponseOutcome(
            object? responseDto,
            ref bool? wasSuccessful,
            ref string? statusLabel)
        {
            if (responseDto is null)
                return;

            var responseType = responseDto.GetType();
            var successProperty = responseType.GetProperty("Success");
            if (successProperty?.PropertyType == typeof(bool)
                && successProperty.GetValue(responseDto) is bool success)
            {
                wasSuccessful = success;
            }

            var statusProperty = responseType.GetProperty("Status");
            if (statusProperty is null)
                return;

            var statusValue = statusProperty.GetValue(responseDto);
            if (statusValue is null)
                return;

            statusLabel = statusValue.ToString();
            if (statusProperty.PropertyType.IsEnum && wasSuccessful is null)
            {
                wasSuccessful = string.Equals(statusLabel, "Success", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Records the field, form name and file name of each file, never its content; no files
        /// gives null.
        /// </summary>
        private static object[]? BuildFilesMetadata(Dictionary<string, FilePart>? files)
        {
            if (files is null || files.Count == 0)
                return null;

            return files
                .Select(file => new
                {
                    field = file.Key,
                    name = file.Value.Name,
                    fileName = file.Value.FileName
                })
                .Cast<object>()
                .ToArray();
        }

        /// <summary>
        /// For example, status "NotFound" on handler "GetUser" gives: Request handler "GetUser"
        /// completed with status "NotFound".
        /// </summary>
        private static string GetFailureMessage(IRequestHandler handler, string? statusLabel)
        {
            if (!string.IsNullOrWhiteSpace(statusLabel))
            {
                return $"Request handler \"{handler.Name}\" completed with status \"{statusLabel}\".";
            }

            return $"Request handler \"{handler.Name}\" failed.";
        }

        /// <summary>
        /// Strips the first matching verb prefix. "GetAll" is listed before "Get", so "GetAllUsers"
        /// gives "Users", not "AllUsers". A name equal to a prefix, such as "Login", or a name with
        /// no prefix is returned whole.
        /// </summary>
        private static string GetEntityType(IRequestHandler handler)
        {
            var prefixes = new[]
            {
                "GetAll", "Get", "Save", "Create", "Update", "Delete",
                "Archive", "Reset", "Print", "Send", "Upload", "Check",
                "Login", "Logout", "Authenticate"
            };

            var name = handler.Name;
            foreach (var prefix in prefixes)
            {
                if (name.StartsWith(prefix, StringComparison.Ordinal) && name.Length > prefix.Length)
                    return name[prefix.Length..];
            }

            return name;
        }

        private static string ToSnakeCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "unknown";

            // The extra capacity leaves room for a few underscores without regrowing the list.
            var chars = new List<char>(value.Length + 8);
            for (var index = 0; index < value.Length; index++)
            {
                var current = value[index];
                // An underscore goes before an uppercase letter that follows a lowercase one or
                // precedes one, so acronyms stay together: "HTTPServer" gives "http_server".
                if (index > 0 && char.IsUpper(current))
                {
                    var previous = value[index - 1];
                    var hasLowercaseNeighbor =
                        char.IsLower(previous) ||
                        (index + 1 < value.Length && char.IsLower(value[index + 1]));

                    if (hasLowercaseNeighbor)
                        chars.Add('_');
                }

                chars.Add(char.ToLowerInvariant(current));
            }

            return new string(chars.ToArray());
        }
    }

    /// <summary>
    /// Dispatcher for handlers implementing IWebSocketRequestHandler.
    /// </summary>
    public class WebSocketMessageHandler : MessageHandler<IWebSocketRequestHandler>
    {

    }
    
    /// <summary>
    /// Dispatcher HttpServer uses for IHttpRequestHandler implementations.
    /// </summary>
    public class HttpMessageHandler : MessageHandler<IHttpRequestHandler>
    {

    }

    /// <summary>
    /// Reply envelope serialized with lowercase id, name and data fields; unset values default to a
    /// fresh Guid and "Unknown".
    /// </summary>
    public class RequestObject
    {
        [System.Text.Json.Serialization.JsonPropertyName("id")]
        public Guid Id { get; set; } = Guid.NewGuid();
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string Name { get; set; } = "Unknown";
        [System.Text.Json.Serialization.JsonPropertyName("data")]
        public JsonElement? Data { get; set; }
    }
}
