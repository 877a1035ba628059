using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using HttpMultipartParser;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
    delegate void ResponseDelegate(object? sender, byte[] buffer);

    public interface IRequestHandler
    {
        public string Name { get; }
        /// <summary>
        /// RequestType used when serializing the request body into its DTO
        /// </summary>
        public Type? RequestType { get; }

        public IEnumerable<Attributes.RequestHandlerConditionAttribute> Conditions { get; }

        /// <summary>
        /// Called upon an external event. External events can be WebSockets messages, HTTP API calls or CRON jobs
        /// </summary>
        /// <param name="context">Requesting context, with information about the requestor: socket and user (if logged in)</param>
        /// <param name="requestDTO">Request Data Transfer Object</param>
        public Task<object?> HandleRequest(RequestHandlerContext context, object? requestDTO, Dictionary<string, FilePart>? files = null);
    }
}
