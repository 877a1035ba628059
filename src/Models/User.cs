/*
 * Maps the users table. A user has its own IsAdmin and Permissions and may also point, through
 * IdProfile, to a UserProfile that has the same two fields.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.Models
{
	/// <summary>
	/// The password is stored hashed (AuthService.EncryptPassword); it and the recovery key are never
	/// written to JSON.
	/// </summary>
	[Table("users")]
	public class User : BaseModel
	{
		/// <summary>
		/// No attribute here marks Username unique or limits its length.
		/// </summary>
		[Column("Username"), JsonPropertyName("username")]
		public string Username { get; set; } = string.Empty;

		[Column("Email"), JsonPropertyName("email")]
		public string Email { get; set; } = string.Empty;

		[Column("Password"), JsonIgnore]
		public string Password { get; set; } = string.Empty;

		[Column("Name"), JsonPropertyName("name")]
		public string Name { get; set; } = string.Empty;

		[Column("IsAdmin"), JsonPropertyName("isAdmin")]
		public bool IsAdmin { get; set; }

		[Column("IdProfile"), JsonPropertyName("idProfile")]
		public Guid? IdProfile { get; set; }

		[ForeignKey("IdProfile"), JsonPropertyName("profile")]
		public UserProfile? Profile { get; set; }

		/// <summary>
		/// An array kept in one column; it starts empty rather than null.
		/// </summary>
		[Column("Permissions"), JsonPropertyName("permissions")]
		public string[] Permissions { get; set; } = [];

		[Column("LastLogin"), JsonPropertyName("lastLogin")]
		public DateTime? LastLogin { get; set; }

		[Column("RecoveryKey"), JsonIgnore]
		public Guid? RecoveryKey { get; set; }

		/// <summary>
		/// Unlike RecoveryKey, the expiration still appears in JSON output.
		/// </summary>
		[Column("RecoveryKeyExpiration"), JsonPropertyName("recoveryKeyExpiration")]
		public DateTime? RecoveryKeyExpiration { get; set; }
	}
}
