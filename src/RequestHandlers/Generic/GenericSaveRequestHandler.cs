/*
 * Defines the request and response shapes for saving one entity, plus a base WebSocket handler
 * that requires authentication. The handler resolves the entity's DbSet, calls AddOrUpdate,
 * commits with SaveChangesAsync, and echoes the same entity back with a success status.
 */
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using Microsoft.EntityFrameworkCore;

namespace FENREVIA.Framework.Backend.RequestHandlers.Generic;

public class GenericSaveRequestDTO<TEntity> where TEntity : BaseModel, new()
{
    [JsonPropertyName("data")]
    public TEntity Data { get; set; }
    [JsonPropertyName("copyOfId")]
    public Guid? CopyOfId { get; set; }
}

public class GenericSaveResponseDTO<TEntity> where TEntity : BaseModel, new()
{
    [JsonPropertyName("status")]
    public GenericSaveStatus Status { get; set; }
    [JsonPropertyName("data")]
    public TEntity Data { get; set; }
}

[AuthenticationNeeded]
public abstract class GenericSaveRequestHandler<TEntity> : WebSocketRequestHandler<GenericSaveRequestDTO<TEntity>, GenericSaveResponseDTO<TEntity>> where TEntity : BaseModel, new()
{
    /// <summary>
    /// Subclasses can override this to choose a different set. The default looks the set up by
    /// entity type on the context's database.
    /// </summary>
    public virtual DbSetGetter<TEntity> DbSetGetter => new DbSetGetter<TEntity>((rhContext) => {
        return rhContext.Database.GetDbSet<TEntity>();
    });

    public override async Task<GenericSaveResponseDTO<TEntity>> HandleRequest(RequestHandlerContext rhContext, GenericSaveRequestDTO<TEntity> requestDto)
    {
        var dbSet = DbSetGetter(rhContext);
        // A missing set throws before anything is written.
        if (dbSet == null)
        {
            throw new Exception("DbSet for " + typeof(TEntity).Name + " not found");
        }
        dbSet.AddOrUpdate(requestDto.Data);
        // This commit must follow AddOrUpdate, because until it runs the change is only tracked
        // and not yet stored.
        await rhContext.Database.SaveChangesAsync();
        return new GenericSaveResponseDTO<TEntity> { Status = GenericSaveStatus.Success, Data = requestDto.Data };
    }
}
