/*
 * Builds, once per process, lookup maps from model class names and their properties to table
 * names, column names, CLR type names and foreign-key column lists. It gets them by reflecting
 * over BaseModel subclasses and their Table, Column, ForeignKey, InverseProperty and NotMapped
 * attributes. Every getter calls Initialize first, so the maps fill on first use and are only read
 * afterwards. Each assembly is registered in two passes, columns before keys, because key columns
 * are resolved through the column map. On a miss, the table, column and key-type getters throw,
 * while column type gives null and key columns give an empty array.
 */
using System.Reflection;
using System.ComponentModel.DataAnnotations.Schema;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.Utils;
using FENREVIA.Framework.Backend.Exceptions;

namespace FENREVIA.Framework.Backend.AdvancedRequests;

public static class TypesManager
{
    /// <summary>
    /// All five maps are keyed by the model's simple Type.Name, not its full name. Two models with
    /// the same name in different namespaces therefore collide, and ColumnNames.Add throws
    /// ArgumentException.
    /// </summary>
    private static Dictionary<string, string> TableNames = new();
    private static Dictionary<string, Dictionary<string, string>> ColumnNames = new();
    /// <summary>
    /// Values are PropertyType.Name, the simple CLR name: an int property gives "Int32" and an int?
    /// property gives "Nullable`1".
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> ColumnTypes = new();
    /// <summary>
    /// Per model, maps a navigation property to an ordered list of column names. A ForeignKey
    /// property gets this model's Id column, then its key column(s). An IList inverse property gets
    /// the other model's key column(s), then that model's Id column.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string[]>> ColumnForeignKey = new();
    private static Dictionary<string, Dictionary<string, string>> ForeignKeyTypes = new();
    /// <summary>
    /// Volatile, so a thread that reads true also sees the dictionaries written before it was set.
    /// All writes happen inside the lock.
    /// </summary>
    private static volatile bool isInitialized = false;
    private static readonly object initializeLock = new();

    /// <summary>
    /// Only the first call that gets past the flag does any work; later calls return at once, even
    /// when they pass another assembly. Every getter calls Initialize() with no argument, so an
    /// extra assembly must be passed before any getter runs, or it is never registered.
    /// </summary>
    public static void Initialize(Assembly? assembly = null)
    {
        if (isInitialized) return;

        lock (initializeLock)
        {
            // Rechecked inside the lock: a thread that waited while another finished registration
            // must not register again, or the repeated Dictionary.Add calls would throw.
            if (isInitialized) return;

            // The entry assembly is registered below, so it is not registered twice
            if (assembly is not null && assembly != Assembly.GetEntryAssembly())
                RegisterAssembly(assembly);
            // Order matters: an inverse property can resolve another model's columns only if that
            // model was registered in the same or an earlier assembly. The passed assembly, the
            // entry assembly and this library are registered in that order. If registration
            // throws, the flag stays false and the next call starts again over the partly filled
            // maps.
            RegisterAssembly(Assembly.GetEntryAssembly()!);
            RegisterAssembly(Assembly.GetExecutingAssembly());

            isInitialized = true;
        }
    }

    private static void RegisterAssembly(Assembly assembly)
    {
        Console.WriteLine("Initializing TypesManager with assembly {0}", assembly.GetName().FullName);
        // Initialize TableNames, ColumnNames, ColumnTypes
        IEnumerable<Type> modelTypes = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseModel)));

        // IsSubclassOf matches direct and indirect subclasses but not BaseModel itself. The Where
        // query is lazy, so the second loop filters the same GetTypes result again.
        foreach (Type modelType in modelTypes)
        {
            // Table name
            var tableAttribute = modelType.GetCustomAttribute<TableAttribute>();
            // Models without [Table] still get column and key maps, but GetTableName throws for
            // them.
            if (tableAttribute is not null)
                TableNames.Add(modelType.Name, tableAttribute.Name);

            var columnNames = new Dictionary<string, string>();
            var columnTypes = new Dictionary<string, string>();
            PropertyInfo[] properties = modelType.GetProperties();
            foreach (PropertyInfo property in properties)
            {
                // Column name
                var columnAttribute = property.GetCustomAttribute<ColumnAttribute>();
                NotMappedAttribute? notMappedAttribute = property.GetCustomAttribute<NotMappedAttribute>();
                // A property counts as a column only if it has [Column] with an explicit name and
                // no [NotMapped]. Other properties are absent from both maps, so GetColumnName
                // throws for them and GetColumnType returns null.
                if (columnAttribute is not null && columnAttribute.Name is not null && notMappedAttribute is null)
                {
                    columnNames.Add(property.Name, columnAttribute.Name);
                    columnTypes.Add(property.Name, property.PropertyType.Name);
                    // Each column is stored twice, under the property name and under its
                    // StringUtils.ToCamelCase form, so lookups accept either spelling. If the two
                    // keys come out equal, the second Add throws.
                    var camelCasePropertyName = StringUtils.ToCamelCase(property.Name);
                    columnNames.Add(camelCasePropertyName, columnAttribute.Name);
                    columnTypes.Add(camelCasePropertyName, property.PropertyType.Name);
                }
            }
            ColumnNames.Add(modelType.Name, columnNames);
            ColumnTypes.Add(modelType.Name, columnTypes);
        }
        // Initialize foreign keys
        foreach (Type modelType in modelTypes)
        {
            PropertyInfo[] properties = modelType.GetProperties();
            // The second pass runs only after every model in this assembly has a column map,
            // because key columns are looked up by property name in those maps.
            Dictionary<string, string> modelColumnNames = ColumnNames[modelType.Name];
            var modelForeignKeys = new Dictionary<string, string[]>();
            var modelForeignKeyTypes = new Dictionary<string, string>();
            foreach (PropertyInfo property in properties)
            {
                // Foreign key
                var foreignKeyAttribute = property.GetCustomAttribute<ForeignKeyAttribute>();
                NotMappedAttribute? notMappedAttribute = property.GetCustomAttribute<NotMappedAttribute>();
                if (foreignKeyAttribute is not null && foreignKeyAttribute.Name is not null && notMappedAttribute is null)
                {
                    // Prefixing "Id" puts this model's Id column first, then each comma-separated
                    // name from the attribute. For example, ForeignKey("CustomerId") with Id on
                    // column id and CustomerId on customer_id gives ["id", "customer_id"]. Every
                    // named property needs a column mapping, or the indexer throws
                    // KeyNotFoundException.
                    var names = $"Id,{foreignKeyAttribute.Name}"
                        .Split(',')
                        .Select(name => modelColumnNames[name])
                        .ToArray();
                    modelForeignKeys.Add(property.Name, names);
                    modelForeignKeyTypes.Add(property.Name, property.PropertyType.Name);
                    var camelCaseProperty = StringUtils.ToCamelCase(property.Name);
                    modelForeignKeys.Add(camelCaseProperty, names);
                    modelForeignKeyTypes.Add(camelCaseProperty, property.PropertyType.Name);
                }

                var inversePropertyAttribute = property.GetCustomAttribute<InversePropertyAttribute>();
                // Only a property whose declared type is exactly IList<T> qualifies, because the
                // check compares the type's simple name with "IList`1". List<T> or ICollection<T>
                // properties are skipped.
                if (inversePropertyAttribute is not null && inversePropertyAttribute.Property is not null && property.PropertyType.Name == "IList`1" && property.PropertyType.GenericTypeArguments.Length > 0 && notMappedAttribute is null)
                {
                    var otherType = property.PropertyType.GenericTypeArguments[0];
                    var otherProperty = otherType.GetProperty(inversePropertyAttribute.Property);
                    if (otherProperty is null)
                        throw new AdvancedRequestException($"InverseProperty {inversePropertyAttribute.Property} not found in {property.PropertyType.GenericTypeArguments[0].Name}");
                    var otherForeignKeyAttribute = otherProperty.GetCustomAttribute<ForeignKeyAttribute>();
                    if (otherForeignKeyAttribute is null)
                        throw new AdvancedRequestException($"InverseProperty {inversePropertyAttribute.Property} does not have a ForeignKey attribute");
                    // The order is reversed from the ForeignKey case: the other model's key
                    // column(s), then its Id column. The other model's column map must already
                    // exist, so that model must be in this assembly or in one registered earlier.
                    var otherColumnNames = $"{otherForeignKeyAttribute.Name},Id"
                        .Split(',')
                        .Select(name => ColumnNames[property.PropertyType.GenericTypeArguments[0].Name][name])
                        .ToArray();
                    modelForeignKeys.Add(property.Name, otherColumnNames);
                    // The recorded type is the list's element type, not IList`1.
                    modelForeignKeyTypes.Add(property.Name, property.PropertyType.GenericTypeArguments[0].Name);
                    var camelCaseProperty = StringUtils.ToCamelCase(property.Name);
                    modelForeignKeys.Add(camelCaseProperty, otherColumnNames);
                    modelForeignKeyTypes.Add(camelCaseProperty, property.PropertyType.GenericTypeArguments[0].Name);
                }
            }
            ColumnForeignKey.Add(modelType.Name, modelForeignKeys);
            ForeignKeyTypes.Add(modelType.Name, modelForeignKeyTypes);
        }
    }

    /// <summary>
    /// Throws AdvancedRequestTableNotDefinedException when the model has no [Table] or was never
    /// registered.
    /// </summary>
    public static string GetTableName(string typeName)
    {
        Initialize();
        if (TableNames.ContainsKey(typeName))
            return TableNames[typeName];
        throw new AdvancedRequestTableNotDefinedException($"Type {typeName} does not have a table name defined");
    }
    /// <summary>
    /// Swallows every exception, including any from Initialize, and returns the field name
    /// unchanged. For example, an unmapped "notAColumn" comes back as "notAColumn".
    /// </summary>
    public static string TryGetColumnName(string typeName, string fieldName)
    {
        try
        {
            return GetColumnName(typeName, fieldName);
        }
        catch
        {
            return fieldName;
        }
    }
    public static string GetColumnName(string typeName, string fieldName)
    {
        Initialize();
        if (ColumnNames.ContainsKey(typeName) && ColumnNames[typeName].ContainsKey(fieldName))
            return ColumnNames[typeName][fieldName];
        throw new AdvancedRequestColumnNotDefinedException($"Type {typeName} does not have a {fieldName} column defined");
    }
    /// <summary>
    /// Returns the CLR type name recorded at registration, or null when the type or field is
    /// unmapped.
    /// </summary>
    public static string? GetColumnType(string typeName, string fieldName)
    {
        Initialize();
        if (ColumnTypes.ContainsKey(typeName) && ColumnTypes[typeName].ContainsKey(fieldName))
            return ColumnTypes[typeName][fieldName];
        return null;
    }
    /// <summary>
    /// Returns the navigation's target type name: the property type for ForeignKey properties, or
    /// the element type for IList inverse properties.
    /// </summary>
    public static string GetForeignKeyType(string typeName, string propertyName)
    {
        Initialize();
        if (ForeignKeyTypes.ContainsKey(typeName) && ForeignKeyTypes[typeName].ContainsKey(propertyName))
            return ForeignKeyTypes[typeName][propertyName];
        throw new AdvancedRequestException($"Type {typeName} does not have a foreign key {propertyName}");
    }
    /// <summary>
    /// Returns an empty array rather than throwing when no key is recorded, so callers can test
    /// Length to tell a key from a plain field.
    /// </summary>
    public static string[] GetForeignKeyId(string typeName, string fieldName)
    {
        Initialize();
        if (ColumnForeignKey.ContainsKey(typeName) && ColumnForeignKey[typeName].ContainsKey(fieldName))
            return ColumnForeignKey[typeName][fieldName];
        return [];
    }
}
