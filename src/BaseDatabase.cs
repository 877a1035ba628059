/*
 * An Entity Framework Core context for a MySQL database, with connection settings read through
 * Environment.Get and falling back to the Default* properties. Saving first runs two passes over
 * the change tracker: one sets timestamps on added or modified BaseModel entries, then one turns
 * deletes into soft deletes. The raw SQL helpers run text on the context's own connection and
 * return rows as dictionaries, as a quoted tab-separated string, as a row count or as one cast
 * value.
 */
using System.Data;
using System.Data.Common;
using System.Reflection;
using FENREVIA.Framework.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace FENREVIA.Framework.Backend;

public class BaseDatabase : DbContext
{
    #region Attribute
    /// <summary>
    /// Fallbacks used only when the matching DATABASE_* variable is found neither in .env nor in
    /// the process environment.
    /// </summary>
    public string DefaultDatabaseHost { get; set; } = "localhost";
    public string DefaultDatabasePort { get; set; } = "3306";
    public string DefaultDatabaseName { get; set; } = "fenrevia_framework_tests";
    public string DefaultDatabaseUser { get; set; } = "fenrevia";
    public string DefaultDatabasePassword { get; set; } = "CHANGE_ME";
    #endregion

    #region Model-Defined DbSet
    public DbSet<AuditLog> AuditLogs { get; set; }
    public DbSet<AuditLogArchive> AuditLogsArchive { get; set; }
    public DbSet<ErrorMonitoringEvent> ErrorMonitoringEvents { get; set; }
    public DbSet<ErrorMonitoringOccurrence> ErrorMonitoringOccurrences { get; set; }
    public DbSet<TrackingEvent> TrackingEvents { get; set; }
    public DbSet<User> Users { get; set; }
    public DbSet<UserProfile> UserProfiles { get; set; }
    public DbSet<UserSession> UserSessions { get; set; }
    #endregion

    #region Util
    private Dictionary<string, PropertyInfo>? _DbSets;
    /// <summary>
    /// Built on first access, then cached for this context instance.
    /// </summary>
    public Dictionary<string, PropertyInfo> DbSets
    {
        get
        {
            if (_DbSets == null) _DbSets = _InitDbSets();
            return _DbSets;
        }
    }
    #endregion

    #region Dependency Injection

    /// <summary>
    /// Connect database
    /// </summary>
    /// <param name="optionsBuilder"></param>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Retrieve database ID
        string databaseHost = Environment.Get("DATABASE_HOST", DefaultDatabaseHost);
        string databasePort = Environment.Get("DATABASE_PORT", DefaultDatabasePort);
        string databaseName = Environment.Get("DATABASE_NAME", DefaultDatabaseName);
        string databaseUser = Environment.Get("DATABASE_USER", DefaultDatabaseUser);
        string databasePassword = Environment.Get("DATABASE_PASSWORD", DefaultDatabasePassword);

        // Values are inserted as they are, so host db and port 3306 give server=db;port=3306;...
        string connectionString = $"server={databaseHost};port={databasePort};database={databaseName};user={databaseUser};password={databasePassword};";
        optionsBuilder
            .UseMySql(connectionString, ServerVersion.Parse("8.0.25"), options =>
            {
                options.EnableRetryOnFailure().UseMicrosoftJson();
            })
            .EnableDetailedErrors(true);
    }

    #endregion

    #region Model configurations
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
    }
    #endregion

    #region Save changes
    /// <summary>
    /// Only this override and the parameterless SaveChangesAsync run the two passes, because the
    /// base overloads that take a flag or a token are not overridden. Timestamps run first, so an
    /// entity soft-deleted in this save gets DeletedAt but keeps its old UpdatedAt: it was still
    /// Deleted when AddTimestamps filtered.
    /// </summary>
    public override int SaveChanges()
    {
        AddTimestamps();
        AddSoftDelete();
        return base.SaveChanges();
    }

    public async Task<int> SaveChangesAsync()
    {
        AddTimestamps();
        AddSoftDelete();
        return await base.SaveChangesAsync();
    }

    private void AddTimestamps()
    {
        // The clock is read per entity, so entities saved together can differ slightly. An added
        // entity gets equal CreatedAt and UpdatedAt.
        var entities = ChangeTracker.Entries().Where(x => x.Entity is BaseModel && (x.State == EntityState.Added || x.State == EntityState.Modified));
        foreach (var entity in entities)
        {
            // Get current timestamp
            var now = DateTime.UtcNow;

            // Update creation time if entity just created
            if (entity.State == EntityState.Added) ((BaseModel)entity.Entity).CreatedAt = now;

            // Update update time always
            ((BaseModel)entity.Entity).UpdatedAt = now;
        }
    }

    private void AddSoftDelete()
    {
        // The row stays in the table: DeletedAt gets the current UTC time and the entry becomes
        // Modified, so EF Core issues an UPDATE instead of a DELETE. Reads that should hide such
        // rows need NotDeleted.
        var entries = ChangeTracker.Entries().Where(x => x.Entity is BaseModel && x.State == EntityState.Deleted);
        foreach (var entry in entries)
        {
            // Extract item if is model
            var item = entry.Entity as BaseModel;
            if (item != null)
            {
                item.DeletedAt = DateTime.UtcNow;
                entry.State = EntityState.Modified;
            }
        }
    }

    #endregion

    #region Execute RAW queries
    /// <summary>
    /// Raw SQL query
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public List<Dictionary<string, object>> ExecuteQuery(string sql)
    {
        // Nothing here closes the connection.
        Database.OpenConnection();
        using (var command = Database.GetDbConnection().CreateCommand())
        {
            command.CommandText = sql;

            using (DbDataReader reader = command.ExecuteReader())
            {
                var results = new List<Dictionary<string, object>>();
                while (reader.Read())
                {
                    var item = new Dictionary<string, object>();
                    // Column names become keys, so two result columns with the same name make Add
                    // throw. An empty result gives an empty list.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var field = reader.GetValue(i);
                        // Convert DBNull to null so properties can be marked as nullable
                        item.Add(reader.GetName(i), field is DBNull ? null : field);
                    }
                    results.Add(item);
                }
                return results;
            }
        }
    }

    /// <summary>
    /// Query raw sql in string
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public string ExecuteRaw(string sql)
    {
        Database.OpenConnection();
        using (var command = Database.GetDbConnection().CreateCommand())
        {
            command.CommandText = sql;

            using (DbDataReader reader = command.ExecuteReader())
            {
                var results = new List<string>();
                while (reader.Read())
                {
                    var line = new List<string>();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var field = reader.GetValue(i);
                        // Quotes are doubled for the quoted output below. DBNull and null both
                        // become empty text.
                        line.Add(field is DBNull ? "" : (field?.ToString()?.Replace("\"", "\"\"") ?? ""));
                    }
                    // A row with the values 5 and O"K becomes "5", a tab, then "O""K"; rows are
                    // joined by newlines.
                    results.Add(@"""" + string.Join("\"\t\"", line) + @"""");
                }
                return string.Join("\n", results);
            }
        }
    }

    /// <summary>
    /// Query raw sql without return
    /// Return the number of rows affected
    /// </summary>
    /// <param name="sql"></param>
    /// <returns></returns>
    public int ExecuteNonQuery(string sql)
    {
        Database.OpenConnection();
        using (var command = Database.GetDbConnection().CreateCommand())
        {
            command.CommandText = sql;
            return command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Query raw SQL and return one value
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="sql"></param>
    /// <returns></returns>
    public T ExecuteScalar<T>(string sql)
    {
        Database.OpenConnection();
        using (var command = Database.GetDbConnection().CreateCommand())
        {
            command.CommandText = sql;
            // The first column of the first row is cast straight to T, so T must be the exact type
            // the provider returns, not merely one it converts to.
            return (T)command.ExecuteScalar();
        }
    }
    #endregion

    #region Manage models implementing BaseModel
    private Dictionary<string, PropertyInfo> _InitDbSets()
    {
        var DbSetProperties = GetType().GetProperties().Where(p =>
        {
            var type = p.PropertyType;
            // Any public property typed DbSet<something> matches, including one declared on a
            // subclass, since GetType gives the runtime type.
            return type.Name == "DbSet`1";
        });

        var entitySetDictionary = new Dictionary<string, PropertyInfo>();

        foreach (var dbSetProperty in DbSetProperties)
        {
            // The key is the short type name, so same-named entity types in different namespaces
            // share a key and the later property wins.
            string item = dbSetProperty.PropertyType.GenericTypeArguments[0].Name;
            entitySetDictionary[item] = dbSetProperty;
        }
        return entitySetDictionary;
    }

    public DbSet<T>? GetDbSet<T>() where T : BaseModel
    {
        string modelName = typeof(T).Name;
        // Null when no DbSet property matches T's name.
        return DbSets.GetValueOrDefault(modelName)?.GetValue(this) as DbSet<T>;
    }
    #endregion
}
