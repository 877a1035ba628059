/*
 * Base entity adding a nullable Archived flag that starts as false, stored in column Archived.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	public class ArchivableBaseModel : BaseModel
	{
		[Column("Archived"), JsonPropertyName("archived")]
		public bool? Archived { get; set; } = false;
	}
}
