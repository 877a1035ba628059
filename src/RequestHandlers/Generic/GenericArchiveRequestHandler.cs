using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.RequestHandlers.Generic;

#region DTOs
/// <summary>
/// Missing "ids" gives an empty array, so the handler returns an empty status list. "archived"
/// defaults to true when omitted, but an explicit null is written to the entity as null.
/// </summary>
public class GenericArchiveRequestDTO
{
    [JsonPropertyName("ids")]
    public string[] Ids { get; set; } = Array.Empty<string>();

    [JsonPropertyName("archived")]
    public bool? Archived { get; set; } = true;
}

public class GenericArchiveResponseDTO<TEntity>
{
    [JsonPropertyName("status")]
    public GenericArchiveStatus[] Status { get; set; } = Array.Empty<GenericArchiveStatus>();
}
#endregion

#region RequestHandler
[AuthenticationNeeded]
public abstract class GenericArchiveRequestHandler<TEntity> :
    WebSocketRequestHandler<GenericArchiveRequestDTO, GenericArchiveResponseDTO<TEntity>>
    where TEntity : ArchivableBaseModel, new()
{
    /// <summary>
    /// Virtual so a subclass can archive through another DbSet; a null result makes the handler
    /// throw.
    /// </summary>
    public virtual DbSetGetter<TEntity> DbSetGetter => new((rhContext) => rhContext.Database.GetDbSet<TEntity>());
    public override async Task<GenericArchiveResponseDTO<TEntity>> HandleRequest(RequestHandlerContext rhContext, GenericArchiveRequestDTO requestDto)
    {
        //Get the database set of the entity
        DbSet<TEntity>? dbSet = DbSetGetter(rhContext) ?? throw new Exception($"DbSet for {typeof(TEntity).Name} not found");

        //Create a list to store the status of each archived entity
        List<GenericArchiveStatus> statuses = new();

        //Loop through the list of ids
        foreach (string id in requestDto.Ids)
        {
            //Get the entity from the database
            TEntity? entity = dbSet.Get(id);
            // Exactly one status is added per requested id, in request order, so the client
            // matches results by index.
            if (entity == null)
            {
                //If the entity is not found, add a not found status to the list
                statuses.Add(GenericArchiveStatus.NotFound);
                continue;
            }
            else
            {
                //Archive (or unarchive) the entity
                entity.Archived = requestDto.Archived;

                //Save the entity to the database
                dbSet.AddOrUpdate(entity);

                //Add a success status to the list
                statuses.Add(GenericArchiveStatus.Success);
            }
        }

        //Save changes to the database
        await rhContext.Database.SaveChangesAsync();

        //Return the status of each archived entity
        return new GenericArchiveResponseDTO<TEntity>
        {
            Status = statuses.ToArray()
        };
    }
}
#endregion
