using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	/// <summary>
	/// Admin right and permissions shared by the users of a profile.
	/// </summary>
	[Table("user_profiles")]
	public class UserProfile : BaseModel
	{
		[Column("IsAdmin"), JsonPropertyName("isAdmin")]
		public bool IsAdmin { get; set; }

		[Column("Permissions"), JsonPropertyName("permissions")]
		public string[] Permissions { get; set; } = [];
	}
}
