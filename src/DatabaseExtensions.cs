using System.Linq.Expressions;
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;

namespace FENREVIA.Framework.Backend;

/// <summary>
/// These helpers only set change-tracker state. Nothing is written until SaveChanges, where
/// BaseDatabase applies timestamps and soft delete.
/// </summary>
public static class DatabaseExtensions
{
    #region EntityFrameworkCore DbSet shortcuts
    /// <summary>
    /// Manually add entity to the database.
    /// It will throw an error if entity already exists.
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="database"></param>
    /// <param name="entity"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public static EntityEntry<TEntity> ManualAdd<TEntity>(this DbSet<TEntity> database, TEntity entity, Guid? id = null) where TEntity : BaseModel
    {
        // <!> Set Id depending on id value
        entity.Id = id != null && id != Guid.Empty ? (Guid)id : Guid.NewGuid();

        // The Id is always overwritten: a null or empty id yields a fresh Guid, losing any Id
        // already set on the entity. A clashing key fails only at SaveChanges.
        var result = database.Entry(entity);
        result.State = EntityState.Added;
        return result;
    }

    /// <summary>
    /// Manually update entity to the database.
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="database"></param>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static EntityEntry<TEntity> ManualUpdate<TEntity>(this DbSet<TEntity> database, TEntity entity) where TEntity : BaseModel
    {
        // Attaches an untracked entity and marks every property changed, so all columns are
        // written. If no row has that Id, SaveChanges throws DbUpdateConcurrencyException.
        var result = database.Entry(entity);
        result.State = EntityState.Modified;
        return result;
    }

    /// <summary>
    /// Add or update entity to the database.
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="database"></param>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static EntityEntry<TEntity> AddOrUpdate<TEntity>(this DbSet<TEntity> database, TEntity entity) where TEntity : BaseModel
    {
        // Runs one query per call, and the count ignores DeletedAt, so a soft-deleted row is
        // updated rather than re-added. The add branch passes no id, so an entity whose Id is
        // absent from the table is inserted under a new Guid.
        if (database.Count(e => e.Id == entity.Id) > 0) return database.ManualUpdate(entity);
        return database.ManualAdd(entity);
    }

    /// <summary>
    /// Manually remove entity to the database.
    /// It will throw an error if entity doesn't exists.
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="database"></param>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static EntityEntry<TEntity> ManualRemove<TEntity>(this DbSet<TEntity> database, TEntity entity) where TEntity : BaseModel
    {
        // On BaseDatabase this becomes a soft delete at SaveChanges: DeletedAt is set and the row
        // kept.
        var result = database.Entry(entity);
        result.State = EntityState.Deleted;
        return result;
    }

    /// <summary>
    /// Manually remove entity to the database by ID.
    /// It will throw an error if entity doesn't exists.
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="database"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public static EntityEntry<TEntity> ManualRemoveById<TEntity>(this DbSet<TEntity> database, Guid id) where TEntity : BaseModel, new()
    {
        // Get does not skip soft-deleted rows, so removing one again only refreshes its DeletedAt.
        var entity = database.Get(id);
        if (entity == null) throw new RemoveByIdEntityNotFoundException($"Cannot remove entity by ID : Entity {id} not found in database.");
        return database.ManualRemove(entity);
    }

    /// <summary>
    /// Detach entity from EntityFramework change tracking
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="database"></param>
    /// <param name="entity"></param>
    /// <returns></returns>
    public static EntityEntry<TEntity> Detach<TEntity>(this DbSet<TEntity> database, TEntity entity) where TEntity : BaseModel, new()
    {
        var result = database.Entry(entity);
        result.State = EntityState.Detached;
        return result;
    }
    #endregion

    #region EntityFrameworkCore model shortcuts
    /// <summary>
    /// Get entity by predicate
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="dbSet"></param>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public static TEntity? Get<TEntity>(this IQueryable<TEntity> dbSet, Func<TEntity, bool> predicate) where TEntity : BaseModel, new()
    {
        // A Func, unlike an Expression, binds to Enumerable.FirstOrDefault, so rows are read and
        // the predicate runs in memory.
        return dbSet.FirstOrDefault(predicate);
    }

    /// <summary>
    /// Get entity by id
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="dbSet"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public static TEntity? Get<TEntity>(this IQueryable<TEntity> dbSet, Guid? id = null) where TEntity : BaseModel, new()
    {
        // Only null short-cuts; Guid.Empty is queried like any other Id.
        if (id == null) return default;
        return dbSet.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>
    /// Get entity by id
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="dbSet"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public static TEntity? Get<TEntity>(this IQueryable<TEntity> dbSet, string? id = null) where TEntity : BaseModel, new()
    {
        if (id == null) return default;
        // The id is compared as text, not parsed, so only the Id's exact text form matches.
        return dbSet.FirstOrDefault(c => c.Id.ToString() == id);
    }

    /// <summary>
    /// Get or new
    /// /!\ /!\ Use with cautious :
    ///     - Entity won't be saved to database
    ///     - Changing it won't affect the linked database entity
    ///     - You should use "Each" or "AddOrUpdate" for database modifications
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="dbSet"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public static TEntity GetOrNew<TEntity>(this IQueryable<TEntity> dbSet, Guid? id = null) where TEntity : BaseModel, new()
    {
        // A null id skips the query and always returns a new instance.
        TEntity? entity = dbSet.Get(id);
        entity ??= new TEntity();
        return entity;
    }

    /// <summary>
    /// Get or new
    /// /!\ /!\ Use with cautious :
    ///     - Entity won't be saved to database
    ///     - Changing it won't affect the linked database entity
    ///     - You should use "Each" or "AddOrUpdate" for database modifications
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="dbSet"></param>
    /// <param name="id"></param>
    /// <returns></returns>
    public static TEntity GetOrNew<TEntity>(this IQueryable<TEntity> dbSet, string? id = null) where TEntity : BaseModel, new()
    {
        TEntity? entity = dbSet.Get(id);
        entity ??= new TEntity();
        return entity;
    }

    /// <summary>
    /// Get or new
    /// /!\ /!\ Use with cautious :
    ///     - Entity won't be saved to database
    ///     - Changing it won't affect the linked database entity
    ///     - You should use "Each" or "AddOrUpdate" for database modifications
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="dbSet"></param>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public static TEntity GetOrNew<TEntity>(this IQueryable<TEntity> dbSet, Func<TEntity, bool> predicate) where TEntity : BaseModel, new()
    {
        TEntity? entity = dbSet.Get(predicate);
        entity ??= new TEntity();
        return entity;
    }

    /// <summary>
    /// Filter removed items
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="items"></param>
    /// <returns></returns>
    public static IEnumerable<TEntity> NotDeleted<TEntity>(this IEnumerable<TEntity> items) where TEntity : BaseModel
    {
        // Filters in memory; the IQueryable overload below becomes an SQL filter. The static type
        // of the source picks which one runs.
        return items.Where(item => item.DeletedAt == null);
    }

    /// <summary>
    /// Filter removed items
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <param name="items"></param>
    /// <returns></returns>
    public static IQueryable<TEntity> NotDeleted<TEntity>(this IQueryable<TEntity> items) where TEntity : BaseModel
    {
        return items.Where(item => item.DeletedAt == null);
    }

    /// <summary>
    /// Include for navigationProperty (list) but remove deleted ones
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <typeparam name="TProperty"></typeparam>
    /// <param name="queryable"></param>
    /// <param name="navigationPropertyPath"></param>
    /// <returns></returns>
    public static IIncludableQueryable<TEntity, IEnumerable<TProperty>> IncludeNotDeleted<TEntity, TProperty>(this IQueryable<TEntity> queryable, Expression<Func<TEntity, IEnumerable<TProperty>>> navigationPropertyPath) where TEntity : class where TProperty : BaseModel
    {
        // Define parameter expressions for the lambda expressions
        var param1 = navigationPropertyPath.Parameters[0];
        // The filter is built as an expression tree so EF Core can translate it inside Include.
        // TProperty needs a DeletedAt of type DateTime?, or building the comparison throws.
        var param2 = Expression.Parameter(typeof(TProperty), "p");

        // Get the concrete Where extension method for the QueryableNavigationProperty property
        var whereMethod = typeof(System.Linq.Queryable)
            .GetMethods().First(m => m.Name == "Where" && m.IsStatic && m.GetParameters().Length == 2 && m.IsGenericMethod)
            .MakeGenericMethod(typeof(TProperty));

        // Generate the lambda expression for the Where function
        var filteringFunction = Expression.Lambda<Func<TProperty, bool>>(
            Expression.Equal(
                Expression.PropertyOrField(param2, "DeletedAt"),
                Expression.Constant(null, typeof(DateTime?))
            ),
            param2);

        // Create expression to get AsQueryable extension method of the target property
        var asQueryableExpression = Expression.Call(
                typeof(System.Linq.Queryable).GetMethods().First(m => m.Name == "AsQueryable" && m.IsStatic && m.GetParameters().Length == 1 && m.IsGenericMethod).MakeGenericMethod(typeof(TProperty)),
                navigationPropertyPath.Body);

        // Create expression convert the QueryableNavigation to IEnumerable
        var expression = Expression.Lambda<Func<TEntity, IEnumerable<TProperty>>>(Expression.Call(
            whereMethod,
            asQueryableExpression,
            filteringFunction),
            param1);

        // Only this collection is filtered; root entities and later ThenInclude levels are not.
        return EntityFrameworkQueryableExtensions.Include(queryable, expression);
    }
    #endregion
}
