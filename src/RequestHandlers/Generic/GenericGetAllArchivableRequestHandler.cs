/*
 * Returns every entity of one archivable type that is not deleted, leaving out archived ones
 * unless the request asks for them. The handler takes a queryable from an overridable getter,
 * narrows it by the archive flag and then by NotDeleted, and materializes the result into a
 * response with a Success status. The closed one-parameter subclass fixes the request and response
 * types for the common case, while the three-parameter form lets derived handlers use extended
 * DTOs.
 */
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.RequestHandlers.Generic;

public class GenericGetAllArchivableRequestDTO
{
    /// <summary>
    /// Only true includes archived rows; null and false both leave them out.
    /// </summary>
    public bool? IncludeArchived { get; set; }
}

public class GenericGetAllArchivableResponseDTO<TEntity>
{
    [JsonPropertyName("status")]
    public GenericGetAllArchivableStatus Status { get; set; }

    [JsonPropertyName("data")]
    public TEntity[] Data { get; set; }
}

[AuthenticationNeeded]
public abstract class GenericGetAllArchivableRequestHandler<TEntity, TReq, TRes>
    : WebSocketRequestHandler<TReq, TRes>
    where TEntity : ArchivableBaseModel, new()
    where TReq : GenericGetAllArchivableRequestDTO, new()
    where TRes : GenericGetAllArchivableResponseDTO<TEntity>, new()
{

    /// <summary>
    /// Derived handlers can override this to supply a narrowed or Include-extended queryable; a
    /// null result makes HandleRequest throw.
    /// </summary>
    public virtual QueryableGetter<TEntity> QueryableGetter => new((rhContext) => rhContext.Database.GetDbSet<TEntity>());
    public override async Task<TRes> HandleRequest(RequestHandlerContext rhContext, TReq request)
    {

        //Queryable
        IQueryable<TEntity> queryable = QueryableGetter(rhContext) ?? throw new Exception($"DbSet for {typeof(TEntity).Name} not found");

        //Filter archived
        if (request.IncludeArchived != true)
        {
            // Archived is nullable, so the test is != true rather than == false: rows whose flag
            // is null count as not archived and stay in the result.
            queryable = queryable.Where(e => e.Archived != true);
        }

        //Get all non-deleted entities
        TEntity[] data = queryable.NotDeleted().ToArray();

        //Response
        TRes response = new()
        {
            Status = GenericGetAllArchivableStatus.Success,
            Data = data
        };

        return response;
    }
}

public abstract class GenericGetAllArchivableRequestHandler<TEntity>
    : GenericGetAllArchivableRequestHandler<TEntity, GenericGetAllArchivableRequestDTO, GenericGetAllArchivableResponseDTO<TEntity>>
    where TEntity : ArchivableBaseModel, new()
{ }
