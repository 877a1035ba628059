using FENREVIA.Framework.Backend.Models;
using System.Net;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
	public class RequestHandlerContext
	{
		public Guid CorrelationId { get; set; } = Guid.NewGuid();
		public BaseDatabase Database { get; set; }
		public Guid UserSessionId { get; set; } = Guid.Empty;
		public bool HasWrittenAuditLog { get; set; }
		public UserSession UserSession { get; set; }
		public HttpListenerContext HttpContext { get; set; }

		// Convenience fields
		public string[] UrlParts => HttpContext?.Request.Url?.AbsolutePath.Split('/') ?? [];
		public string RequestName => UrlParts?.Length > 2 ? UrlParts[2] : "";

		public virtual void InitDatabase<D>() where D : BaseDatabase, new()
		{
			this.Database = new D();
		}

		public virtual void DisposeDatabase()
		{
			Database.Dispose();
			Database = null;
		}
	}
}
