using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	/// <summary>
	/// Every model has a Guid key and its timestamps; BaseDatabase sets CreatedAt and UpdatedAt, and
	/// a removal only sets DeletedAt.
	/// </summary>
	public class BaseModel
	{
		[Key, Column("Id"), JsonPropertyName("id")]
		public Guid Id { get; set; }

		[Column("CreatedAt"), JsonPropertyName("createdAt")]
		public DateTime CreatedAt { get; set; }

		[Column("UpdatedAt"), JsonPropertyName("updatedAt")]
		public DateTime UpdatedAt { get; set; }

		[Column("DeletedAt"), JsonPropertyName("deletedAt")]
		public DateTime? DeletedAt { get; set; }
	}
}
