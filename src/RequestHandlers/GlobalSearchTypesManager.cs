/*
 * Keeps a process-wide registry of searchable columns per model type and turns a search term into
 * a SQL request over those columns. The registry is filled once, under a lock, by scanning
 * assemblies for BaseModel subclasses that carry GlobalSearchAttribute. Each lookup, registration
 * and search calls Init first, so the scan runs on first use. SearchForType ORs a LIKE test over
 * the searched columns and passes the request to SqlRequestHandler to build and run it.
 */
using FENREVIA.Framework.Backend.AdvancedRequests;
using FENREVIA.Framework.Backend.Models;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FENREVIA.Framework.Backend.RequestHandlers
{
    /// <summary>
    /// Columns are both selected and searched; AdditionalColumns are only selected alongside them.
    /// </summary>
    public class GlobalSearchTypeDefinition
    {
        public Dictionary<string, FieldDTO> Columns { get; set; } = new Dictionary<string, FieldDTO>();
        public Dictionary<string, FieldDTO> AdditionalColumns { get; set; } = new Dictionary<string, FieldDTO>();
    }

    public static class GlobalSearchTypesManager
    {
        private static bool _Initialized = false;
        private static readonly object _InitLock = new object();
        private static Dictionary<string, GlobalSearchTypeDefinition> _Definitions = new Dictionary<string, GlobalSearchTypeDefinition>();

        public static GlobalSearchTypeDefinition? GetDefinition(string type)
        {
            Init();
            if (!_Definitions?.ContainsKey(type) ?? true)
                return null;
            return _Definitions[type];
        }

        public static FieldDTO? GetColumnFieldDTO(string type, string column)
        {
            Init();
            var typeDef = _Definitions?.GetValueOrDefault(type);
            if (typeDef == null)
                return null;
            // Only searched columns are looked up here, so a column registered as additional
            // returns null.
            return typeDef.Columns.GetValueOrDefault(column);
        }

        public static void RegisterColumn(string type, string column, bool additional = false)
        {
            // Uses the column name as both field name and alias.
            RegisterColumn(type, column, new FieldDTO { FieldName = column, FieldAlias = column }, additional);
        }

        /// <summary>
        /// Creates the type entry on first use. The indexer assignment keeps the last FieldDTO when
        /// the same column is registered twice, instead of throwing.
        /// </summary>
        public static void RegisterColumn(string type, string column, FieldDTO fieldDto, bool additional = false)
        {
            Init();
            if (!_Definitions.ContainsKey(type))
            {
                _Definitions.Add(type, new GlobalSearchTypeDefinition());
            }
            if (additional)
                _Definitions[type].AdditionalColumns[column] = fieldDto;
            else
                _Definitions[type].Columns[column] = fieldDto;
        }

        /// <summary>
        /// Builds a request over the searched columns only: the first page of limit rows, with the
        /// total requested. An unknown type gets no fields.
        /// </summary>
        public static AdvancedRequestDTO GetAdvancedRequestDtoForType(string type, int limit = 5)
        {
            Init();
            var typeDef = GetDefinition(type);
            var arDto = new AdvancedRequestDTO
            {
                Type = type,
                Fields = typeDef?.Columns.Values.ToArray() ?? Array.Empty<FieldDTO>(),
                GetTotal = true,
                Length = limit,
                Start = 0
            };

            return arDto;
        }

        public static string GetInnerSqlForType(string type)
        {
            Init();
            var request = GetAdvancedRequestDtoForType(type);
            return AdvancedRequestHelpers.GetAdvancedRequestSql(request, includeLimits: false);
        }

        public static SqlResponseDTO? SearchForType(
            RequestHandlerContext rhContext,
            string type,
            string searchTerm,
            ConditionDTO[]? conditions = null,
            OrderByDTO[]? orderBy = null,
            int limit = 5)
        {
            Init();
            var typeDef = GetDefinition(type);
            var columnsToSearch = typeDef?.Columns.Keys.ToArray() ?? Array.Empty<string>();
            var additionalColumns = typeDef?.AdditionalColumns.Keys.ToArray() ?? Array.Empty<string>();

            // DeletedAt is added to the selected columns whatever the type registers.
            var request = new SqlRequestDTO
            {
                Columns = columnsToSearch.Concat(additionalColumns).Concat(["DeletedAt"]).ToArray(),
                Start = 0,
                Length = limit,
                GetCount = true,
                Conditions = (conditions ?? Array.Empty<ConditionDTO>()).Concat([
                    new ConditionDTO
                    {
                        // Holds one LIKE per searched column with the term wrapped in %, so a row
                        // matches if any column contains the term. For columns Name and Email and
                        // term ann, this gives Name LIKE %ann% OR Email LIKE %ann%. The term is
                        // inserted as it stands, so a % or _ inside it also acts as a wildcard.
                        Operator = "OR",
                        Children = columnsToSearch.Select(column => new ConditionDTO
                        {
                            Field = column,
                            Operator = "LIKE",
                            Value = "%" + searchTerm + "%"
                        }).ToArray()
                    },
                ]).ToArray(),
                OrderBy = orderBy
            };

            // Building and running both take the same request, which carries the columns, paging
            // and count flag.
            string sql = SqlRequestHandler.GetAdvancedRequestSql(type, request);
            return SqlRequestHandler.ExecuteOuterSql(rhContext, sql, request);
        }

        public static void Init(Assembly? assembly = null)
        {
            // Another thread waits here until the registry is complete; the flag is set first since
            // RegisterColumn calls Init again on this thread.
            lock (_InitLock)
            {
                if (!_Initialized)
                {
                    _Initialized = true;
                    _Definitions = new Dictionary<string, GlobalSearchTypeDefinition>();
                    // The assembly argument only counts on the first call, since later calls find
                    // the flag set. Scanning the same assembly twice only rewrites the same
                    // entries.
                    if (assembly != null)
                        RegisterAssembly(assembly);
                    RegisterAssembly(Assembly.GetEntryAssembly());
                    RegisterAssembly(Assembly.GetExecutingAssembly());
                }
            }
        }

        public static void RegisterAssembly(Assembly assembly)
        {
            // Each matching type is keyed by its short name, so same-named types from different
            // namespaces share one entry.
            foreach (var type in assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(BaseModel))))
            {
                GlobalSearchAttribute? globalSearchAttr = type.GetCustomAttribute<GlobalSearchAttribute>();
                if (globalSearchAttr != null)
                {
                    foreach (string column in globalSearchAttr.Columns)
                    {
                        RegisterColumn(type.Name, column);
                    }
                }
            }
        }
    }
}
