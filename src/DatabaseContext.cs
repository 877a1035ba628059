/*
 * Delegate types that, given a RequestHandlerContext, return the EF Core DbSet of a BaseModel
 * type, or a query over it.
 */
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using Microsoft.EntityFrameworkCore;

namespace FENREVIA.Framework.Backend;

public delegate DbSet<T> DbSetGetter<T>(RequestHandlerContext rhContext)
        where T : BaseModel;
public delegate IQueryable<T> QueryableGetter<T>(RequestHandlerContext rhContext)
        where T : BaseModel;
