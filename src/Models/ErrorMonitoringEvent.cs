/*
 * Maps the error_monitoring_events table: each property names its column, its SQL type and its
 * camelCase JSON name, and the base model adds the key and timestamps. Fingerprint, Type and
 * Message are non-nullable strings that start empty, while the other text fields may be null.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	/// <summary>
	/// One distinct error, identified by its fingerprint; each capture of it adds an occurrence.
	/// </summary>
	[Table("error_monitoring_events")]
	public class ErrorMonitoringEvent : BaseModel
	{
		/// <summary>
		/// A fixed-width column of 64 characters; the class itself does not check the length of
		/// what is put in it.
		/// </summary>
		[Column("Fingerprint", TypeName = "char(64)"), JsonPropertyName("fingerprint")]
		public string Fingerprint { get; set; } = string.Empty;

		[Column("Type", TypeName = "varchar(256)"), JsonPropertyName("type")]
		public string Type { get; set; } = string.Empty;

		[Column("Message", TypeName = "text"), JsonPropertyName("message")]
		public string Message { get; set; } = string.Empty;

		[Column("Source", TypeName = "varchar(256)"), JsonPropertyName("source")]
		public string? Source { get; set; }

		[Column("Severity", TypeName = "varchar(32)"), JsonPropertyName("severity")]
		public string? Severity { get; set; }

		[Column("Environment", TypeName = "varchar(64)"), JsonPropertyName("environment")]
		public string? Environment { get; set; }

		[Column("AppVersion", TypeName = "varchar(64)"), JsonPropertyName("appVersion")]
		public string? AppVersion { get; set; }

		[Column("Status", TypeName = "varchar(32)"), JsonPropertyName("status")]
		public string? Status { get; set; }

		/// <summary>
		/// FirstSeenAt and LastSeenAt default to DateTime.MinValue until whatever records a capture
		/// sets them.
		/// </summary>
		[Column("FirstSeenAt"), JsonPropertyName("firstSeenAt")]
		public DateTime FirstSeenAt { get; set; }

		[Column("LastSeenAt"), JsonPropertyName("lastSeenAt")]
		public DateTime LastSeenAt { get; set; }

		/// <summary>
		/// Starts at zero; nothing in this class ties it to the number of occurrence rows.
		/// </summary>
		[Column("OccurrenceCount"), JsonPropertyName("occurrenceCount")]
		public int OccurrenceCount { get; set; }
	}
}
