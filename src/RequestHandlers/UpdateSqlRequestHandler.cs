using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using System.Text.Json.Serialization;
using SuperSocket.Channel;

namespace FENREVIA.Framework.Backend.RequestHandlers;

public class UpdateSqlRequestDTO
{
    public string Type { get; set; } = "";
    public Dictionary<Guid, Dictionary<string, object>> Added { get; set; } = [];
    public Dictionary<Guid, Dictionary<string, object>> Updated { get; set; } = [];
}
public class UpdateSqlResponseDTO
{
    public Dictionary<Guid, UdateSqlRequestResultDTO> Results { get; set; } = [];
}
public class UdateSqlRequestResultDTO
{
    public UpdateSqlRequestStatus Status { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string Error { get; set; }
}
