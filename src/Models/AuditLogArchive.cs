/*
 * Entity mapped to table audit_logs_archive with the same columns, SQL types and JSON keys as
 * AuditLog, plus an ArchivedAt timestamp. No mapping is shared between the two classes, so copying
 * a row field by field depends on both being kept in step by hand.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	/// <summary>
	/// Archive table that mirrors AuditLog.
	/// </summary>
	[Table("audit_logs_archive")]
	public class AuditLogArchive : BaseModel
	{
		/// <summary>
		/// EntityType and Action start as empty strings rather than null, as in AuditLog.
		/// </summary>
		[Column("EntityType", TypeName = "varchar(64)"), JsonPropertyName("entityType")]
		public string EntityType { get; set; } = string.Empty;

		[Column("EntityId", TypeName = "varchar(64)"), JsonPropertyName("entityId")]
		public string? EntityId { get; set; }

		[Column("Action", TypeName = "varchar(64)"), JsonPropertyName("action")]
		public string Action { get; set; } = string.Empty;

		[Column("RequestHandler", TypeName = "varchar(128)"), JsonPropertyName("requestHandler")]
		public string? RequestHandler { get; set; }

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

		[Column("Success", TypeName = "tinyint(1)"), JsonPropertyName("success")]
		public bool Success { get; set; }

		[Column("Message", TypeName = "text"), JsonPropertyName("message")]
		public string? Message { get; set; }

		[Column("MetadataJson", TypeName = "json"), JsonPropertyName("metadataJson")]
		public string? MetadataJson { get; set; }

		/// <summary>
		/// Defaults to the UTC time at which the object is constructed, so a row created without
		/// setting it carries its creation time; datetime(6) keeps microsecond precision.
		/// </summary>
		[Column("ArchivedAt", TypeName = "datetime(6)"), JsonPropertyName("archivedAt")]
		public DateTime ArchivedAt { get; set; } = DateTime.UtcNow;
	}
}
