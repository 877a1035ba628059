/*
 * Entity mapped to table audit_logs that records one audited action: the entity type and id it
 * concerned, the action, the handler, correlation and session identifiers, the acting user's name
 * fields, a success flag, a message and caller-supplied JSON metadata. Each property maps to a
 * same-named column with an explicit SQL type and to a camelCase JSON key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	[Table("audit_logs")]
	public class AuditLog : BaseModel
	{
		[Column("EntityType", TypeName = "varchar(64)"), JsonPropertyName("entityType")]
		public string EntityType { get; set; } = string.Empty;

		[Column("EntityId", TypeName = "varchar(64)"), JsonPropertyName("entityId")]
		public string? EntityId { get; set; }

		[Column("Action", TypeName = "varchar(64)"), JsonPropertyName("action")]
		public string Action { get; set; } = string.Empty;

		[Column("RequestHandler", TypeName = "varchar(128)"), JsonPropertyName("requestHandler")]
		public string? RequestHandler { get; set; }

		/// <summary>
		/// Guids are stored as 36-character text, the length of their hyphenated string form.
		/// </summary>
		[Column("CorrelationId", TypeName = "char(36)"), JsonPropertyName("correlationId")]
		public Guid? CorrelationId { get; set; }

		[Column("IdUser", TypeName = "char(36)"), JsonPropertyName("idUser")]
		public Guid? IdUser { get; set; }

		[Column("IdUserSession", TypeName = "char(36)"), JsonPropertyName("idUserSession")]
		public Guid? IdUserSession { get; set; }

		[Column("Username", TypeName = "varchar(64)"), JsonPropertyName("username")]
		public string? Username { get; set; }

		[Column("DisplayName", TypeName = "varchar(128)"), JsonPropertyName("displayName")]
		public string? DisplayName { get; set; }

		/// <summary>
		/// tinyint(1) holds the flag as 0 or 1.
		/// </summary>
		[Column("Success", TypeName = "tinyint(1)"), JsonPropertyName("success")]
		public bool Success { get; set; }

		[Column("Message", TypeName = "text"), JsonPropertyName("message")]
		public string? Message { get; set; }

		/// <summary>
		/// JSON object supplied by the caller.
		/// </summary>
		[Column("MetadataJson", TypeName = "json"), JsonPropertyName("metadataJson")]
		public string? MetadataJson { get; set; }
	}
}
