// Stand-in for Pomelo.EntityFrameworkCore.MySql.Json.Microsoft, which is not served. No model maps a
// JSON type (JSON text is kept in string properties), so there is nothing to configure.
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore;

public static class MySqlJsonMicrosoftDbContextOptionsBuilderExtensions
{
    public static MySqlDbContextOptionsBuilder UseMicrosoftJson(this MySqlDbContextOptionsBuilder optionsBuilder) => optionsBuilder;
}
