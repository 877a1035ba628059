using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using HttpMultipartParser;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
    delegate void ResponseDelegate(object? sender, byte[] buffer);

    /// <summary>
    /// Implementations need a public parameterless constructor, because registration creates them
    /// through Activator.
    /// </summary>
    public interface IRequestHandler
    {
        /// <summary>
        /// Used as the handler key and, for HTTP, as the first URL path segment; it must be unique
        /// per MessageHandler, and its prefix drives the audit action and entity type.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// May be null; otherwise each condition is verified in order before the handler runs.
        /// </summary>
        public RequestHandlerConditionAttribute[] Conditions { get; set; }

        /// <summary>
        /// RequestType used when serializing the request body into its DTO
        /// C# Type for incoming DTO. Each request sent must be JSON compatible with this DTO.
        /// </summary>
        public Type RequestType { get; set; }
        /// <summary>
        /// C# Type for outgoing DTO. Each response sent will be a JSON serialization of this DTO.
        /// </summary>
        public Type ResponseType { get; set; }

        /// <summary>
        /// Called upon an external event. External events can be WebSockets messages, HTTP API calls or CRON jobs
        /// </summary>
        /// <param name="rhContext">Requesting context, with information about the requestor: socket and user (if logged in)</param>
        /// <param name="request">Request Data Transfer Object</param>
        /// <param name="files">The files sent along with the request, if applicable.</param>
        public Task<object> HandleRequest(RequestHandlerContext rhContext, object request, Dictionary<string, FilePart> files);
    }
}
