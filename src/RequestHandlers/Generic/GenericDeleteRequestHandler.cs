using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.RequestHandlers.Generic;

#region DTOs
/// <summary>
/// A missing "ids" yields an empty status list and no database changes.
/// </summary>
public class GenericDeleteRequestDTO
{
    [JsonPropertyName("ids")]
    public string[] Ids { get; set; } = Array.Empty<string>();
}

public class GenericDeleteResponseDTO<TEntity>
{
    [JsonPropertyName("status")]
    public GenericDeleteStatus[] Status { get; set; } = Array.Empty<GenericDeleteStatus>();
}
#endregion

#region RequestHandler
[AuthenticationNeeded]
public abstract class GenericDeleteRequestHandler<TEntity> : 
    WebSocketRequestHandler<GenericDeleteRequestDTO, GenericDeleteResponseDTO<TEntity>>
    where TEntity : BaseModel, new()
{
    /// <summary>
    /// Virtual so a subclass can delete through another DbSet; a null result makes the handler
    /// throw.
    /// </summary>
    public virtual DbSetGetter<TEntity> DbSetGetter => new((rhContext) => rhContext.Database.GetDbSet<TEntity>());
    public override async Task<GenericDeleteResponseDTO<TEntity>> HandleRequest(RequestHandlerContext rhContext, GenericDeleteRequestDTO requestDto)
    {
        //Get the database set of the entity
        DbSet<TEntity>? dbSet = DbSetGetter(rhContext) ?? throw new Exception($"DbSet for {typeof(TEntity).Name} not found");

        //Create a list to store the status of each deleted entity
        List<GenericDeleteStatus> statuses = new();

        //Loop through the list of ids
        foreach (string id in requestDto.Ids)
        {
            //Get the entity from the database
            TEntity? entity = dbSet.Get(id);
            // One status per requested id, in request order, so results line up with Ids by index.
            if (entity == null)
            {
                //If the entity is not found, add a not found status to the list
                statuses.Add(GenericDeleteStatus.NotFound);
                continue;
            }
            else
            {
                //Remove the entity from the database
                dbSet.Remove(entity);

                //Save changes to the database
                await rhContext.Database.SaveChangesAsync();

                //Add a success status to the list
                statuses.Add(GenericDeleteStatus.Success);
            }
        }

        //Return the status of each deleted entity
        return new GenericDeleteResponseDTO<TEntity>
        {
            Status = statuses.ToArray()
        };
    }
}
#endregion
