using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.RequestHandlers.Generic;

public class GenericGetRequestDTO
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }
}

public class GenericGetResponseDTO<TEntity>
{
    [JsonPropertyName("status")]
    public GenericGetStatus Status { get; set; }

    [JsonPropertyName("data")]
    public TEntity Data { get; set; }
}
