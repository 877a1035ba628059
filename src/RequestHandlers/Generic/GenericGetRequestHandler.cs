/*
 * Looks up one entity by id through an overridable queryable getter and wraps it in a response
 * carrying Success or NotFound. Subclasses override the getter to change how the entity is loaded,
 * for example to include related data.
 */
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

[AuthenticationNeeded]
public abstract class GenericGetRequestHandler<TEntity> : WebSocketRequestHandler<GenericGetRequestDTO, GenericGetResponseDTO<TEntity>> where TEntity : BaseModel, new()
{
    public virtual QueryableGetter<TEntity> QueryableGetter => new QueryableGetter<TEntity>((rhContext) => {
        return rhContext.Database.GetDbSet<TEntity>();
    });

    public override async Task<GenericGetResponseDTO<TEntity>> HandleRequest(RequestHandlerContext rhContext, GenericGetRequestDTO requestDto)
    {
        var queryable = QueryableGetter(rhContext);
        if (queryable == null)
        {
            // Name is the handler's own name, so the message shows which handler's getter returned
            // null.
            throw new Exception($"DbSet for {typeof(TEntity).Name} (in {Name}) not found");
        }
        var data = queryable.Get(requestDto.Id);
        if (data == null)
        {
            // A miss still returns a non-null Data, a fresh TEntity built through the new()
            // constraint, so clients must check Status rather than test Data for null.
            return new GenericGetResponseDTO<TEntity>
            {
                Status = GenericGetStatus.NotFound,
                Data = new TEntity()
            };
        }
        return new GenericGetResponseDTO<TEntity>
        {
            Status = GenericGetStatus.Success,
            Data = data
        };
    }
}
