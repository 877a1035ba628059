/*
 * Returns all non-deleted entities of one type in a single response with a Success status, reading
 * them through an overridable queryable getter. As in the archivable variant, the three-parameter
 * class accepts derived request and response DTOs, and the one-parameter subclass binds the plain
 * ones.
 */
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using Microsoft.EntityFrameworkCore;
using System.Text.Json.Serialization;

namespace FENREVIA.Framework.Backend.RequestHandlers.Generic;

/// <summary>
/// Has no fields; it serves as the constraint base for TReq, so derived request types can add their
/// own.
/// </summary>
public class GenericGetAllRequestDTO
{
}

public class GenericGetAllResponseDTO<TEntity>
{
    [JsonPropertyName("status")]
    public GenericGetAllStatus Status { get; set; }

    [JsonPropertyName("data")]
    public TEntity[] Data { get; set; }
}

[AuthenticationNeeded]
public abstract class GenericGetAllRequestHandler<TEntity, TReq, TRes>
    : WebSocketRequestHandler<TReq, TRes>
    where TEntity : BaseModel, new()
    where TReq : GenericGetAllRequestDTO, new()
    where TRes : GenericGetAllResponseDTO<TEntity>, new()
{

    public virtual QueryableGetter<TEntity> QueryableGetter => new((rhContext) => rhContext.Database.GetDbSet<TEntity>());
    /// <summary>
    /// The whole filtered set is loaded with ToArray, with no paging, and a missing DbSet surfaces
    /// as an exception rather than a status.
    /// </summary>
    public override async Task<TRes> HandleRequest(RequestHandlerContext rhContext, TReq request)
    {

        //Queryable
        IQueryable<TEntity> queryable = QueryableGetter(rhContext) ?? throw new Exception($"DbSet for {typeof(TEntity).Name} not found");


        //Get all non-deleted entities
        TEntity[] data = queryable.NotDeleted().ToArray();

        //Response
        TRes response = new()
        {
            Status = GenericGetAllStatus.Success,
            Data = data
        };

        return response;
    }
}

public abstract class GenericGetAllRequestHandler<TEntity>
    : GenericGetAllRequestHandler<TEntity, GenericGetAllRequestDTO, GenericGetAllResponseDTO<TEntity>>
    where TEntity : BaseModel, new()
{ }
