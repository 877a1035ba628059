using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	/// <summary>
	/// An event sent by the client, with its metadata as a JSON object.
	/// </summary>
	[Table("tracking_events")]
	public class TrackingEvent : BaseModel
	{
		[Column("Name", TypeName = "varchar(128)"), JsonPropertyName("name")]
		public string Name { get; set; } = string.Empty;

		[Column("MetadataJson", TypeName = "json"), JsonPropertyName("metadataJson")]
		public string? MetadataJson { get; set; }
	}
}
