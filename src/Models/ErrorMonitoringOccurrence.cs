/*
 * Maps error_monitoring_occurrences: each row points to one event through IdEvent, while the event
 * has no list of its occurrences. UserUsername and UserDisplayName are columns of their own beside
 * the optional IdUser, with no foreign key or navigation to a user.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	/// <summary>
	/// One capture of an ErrorMonitoringEvent, with the context it happened in.
	/// </summary>
	[Table("error_monitoring_occurrences")]
	public class ErrorMonitoringOccurrence : BaseModel
	{
		/// <summary>
		/// A non-nullable Guid, so every row carries an event id; it is Guid.Empty until set.
		/// </summary>
		[Column("IdEvent"), JsonPropertyName("idEvent")]
		public Guid IdEvent { get; set; }

		/// <summary>
		/// Setting IdEvent alone is enough to link the row; this navigation can stay null.
		/// </summary>
		[ForeignKey("IdEvent"), JsonPropertyName("event")]
		public ErrorMonitoringEvent? Event { get; set; }

		[Column("Message", TypeName = "text"), JsonPropertyName("message")]
		public string Message { get; set; } = string.Empty;

		[Column("StackTrace", TypeName = "text"), JsonPropertyName("stackTrace")]
		public string? StackTrace { get; set; }

		/// <summary>
		/// The JSON is kept as text in a string; a MySQL json column rejects text that is not valid
		/// JSON.
		/// </summary>
		[Column("ContextJson", TypeName = "json"), JsonPropertyName("contextJson")]
		public string? ContextJson { get; set; }

		[Column("Url", TypeName = "text"), JsonPropertyName("url")]
		public string? Url { get; set; }

		[Column("Route", TypeName = "text"), JsonPropertyName("route")]
		public string? Route { get; set; }

		[Column("IdUser"), JsonPropertyName("idUser")]
		public Guid? IdUser { get; set; }

		[Column("UserUsername", TypeName = "varchar(64)"), JsonPropertyName("userUsername")]
		public string? UserUsername { get; set; }

		[Column("UserDisplayName", TypeName = "varchar(128)"), JsonPropertyName("userDisplayName")]
		public string? UserDisplayName { get; set; }

		/// <summary>
		/// A column of its own beside the base CreatedAt, so the time of the capture need not be
		/// the time it was saved.
		/// </summary>
		[Column("OccurredAt"), JsonPropertyName("occurredAt")]
		public DateTime OccurredAt { get; set; }
	}
}
