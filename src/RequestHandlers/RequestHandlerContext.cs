/*
 * Per-request state passed to every handler. It holds the session, the language, the HTTP context
 * when there is one, a database, and a flag telling MessageHandler that an audit entry was already
 * written.
 */
using Microsoft.Extensions.Configuration;
using FENREVIA.Framework.Backend;
using System.Net;
using FENREVIA.Framework.Backend.Services;
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
    /// <summary>
    /// Handler can belong to a Websocket connection or an HTTP request via API
    /// </summary>
    public partial class RequestHandlerContext
    {
        public string? SessionId { get; set; }
        public string? LanguageCode { get; set; } = "en";
        public HttpListenerContext? HttpContext { get; set; } = null;

        public BaseDatabase? Database { get; set; }

        public bool HasWrittenAuditLog { get; set; }

        public virtual void InitDatabase<D>() where D : BaseDatabase, new()
        {
            Database = new D();
            // A query string value named APP_DB_DATABASE-BACKEND replaces DefaultDatabaseName;
            // without an HttpContext the default stays.
            if (HttpContext is not null && HttpContext.Request.QueryString["APP_DB_DATABASE-BACKEND"] is not null)
                Database.DefaultDatabaseName = HttpContext.Request.QueryString["APP_DB_DATABASE-BACKEND"]!;
        }

    }
}
