/*
 * Adds per-request identifiers and session state to the handler context, with helpers read from
 * the HTTP request URL.
 */
using FENREVIA.Framework.Backend.Models;
using System.Net;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
	public partial class RequestHandlerContext
	{
		public Guid CorrelationId { get; set; } = Guid.NewGuid();
		public Guid UserSessionId { get; set; } = Guid.Empty;
		public UserSession UserSession { get; set; }

		// Convenience fields
		public string[] UrlParts => HttpContext?.Request.Url?.AbsolutePath.Split('/') ?? [];
		/// <summary>
		/// For path "/api/Foo" the split gives "", "api", "Foo", so index 2 is "Foo"; shorter paths
		/// give "".
		/// </summary>
		public string RequestName => UrlParts?.Length > 2 ? UrlParts[2] : "";

		public virtual void DisposeDatabase()
		{
			Database.Dispose();
			Database = null;
		}
	}
}
