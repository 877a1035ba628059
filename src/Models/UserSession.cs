using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	/// <summary>
	/// One signed-in session; its Id is the "id" claim of its token. The permissions are filled from
	/// the user and the profile when the session is put on a request context.
	/// </summary>
	[Table("user_sessions")]
	public class UserSession : BaseModel
	{
		[Column("IdUser"), JsonPropertyName("idUser")]
		public Guid? IdUser { get; set; }

		[ForeignKey("IdUser"), JsonPropertyName("user")]
		public User? User { get; set; }

		[Column("Token", TypeName = "text"), JsonPropertyName("token")]
		public string Token { get; set; } = string.Empty;

		[Column("ExpirationDate"), JsonPropertyName("expirationDate")]
		public DateTime ExpirationDate { get; set; }

		[NotMapped, JsonPropertyName("userPermissions")]
		public string[] UserPermissions { get; set; } = [];

		[NotMapped, JsonPropertyName("profilePermissions")]
		public string[] ProfilePermissions { get; set; } = [];
	}
}
