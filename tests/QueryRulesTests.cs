/*
 * Pins down the helpers that the SQL requests and generic handlers build on: quoting and
 * formatting of literals from CLR values and JSON elements, translating conditions into SQL with
 * joins, request paging and name checks, camel-casing, the DbSet shortcut extensions, and
 * BaseDatabase's timestamps and raw query methods. Each fact is compared with an exact expected
 * string or state, so any change in quoting, spacing or parenthesising shows up here. Being in the
 * Server collection, these tests run after ServerFixture has registered the test types and
 * recreated the database.
 */
using System.Text.Json;
using FENREVIA.Framework.Backend.AdvancedRequests;
using FENREVIA.Framework.Backend.Exceptions;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.Utils;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// The rules under the SQL requests and the generic handlers: value formatting, condition SQL,
/// names, the DbSet shortcuts and BaseDatabase.
/// </summary>
[Collection("Server")]
public class QueryRulesTests
{
    /// <summary>
    /// Parses a JSON literal into its root element, so each case can feed FormatValue the same
    /// value as a JsonElement and as a CLR object and expect one result.
    /// </summary>
    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void FormatValue_writes_sql_literals_for_values_and_json_elements()
    {
        // Null, whether a CLR null or a JSON null, becomes the bare keyword NULL, not a quoted
        // string.
        Assert.Equal("NULL", MySqlUtils.FormatValue(null!));
        Assert.Equal("NULL", Json("null").FormatValue());
        // Strings are wrapped in double quotes, and inner quotes and backslashes each get a
        // backslash in front: say "hi" \o/ becomes "say \"hi\" \\o/".
        Assert.Equal("\"say \\\"hi\\\" \\\\o/\"", "say \"hi\" \\o/".FormatValue());
        Assert.Equal("\"text\"", Json("\"text\"").FormatValue());
        // Decimals and JSON numbers are written unquoted with a dot as the separator, and
        // booleans, whether CLR or JSON, become 1 and 0.
        Assert.Equal("1.5", 1.5m.FormatValue());
        Assert.Equal("2.25", Json("2.25").FormatValue());
        Assert.Equal(("1", "0"), (true.FormatValue(), Json("false").FormatValue()));
        // A DateTime of unspecified kind is written unconverted, quoted, to the second, with a Z
        // suffix.
        Assert.Equal("\"2026-01-02T03:04:05Z\"", new DateTime(2026, 1, 2, 3, 4, 5).FormatValue());
        // The Local case needs a known zone, so TZ is set to one that is an hour ahead of UTC in
        // January and the cached zone data is cleared; the Local value is then converted to UTC,
        // and 03:04:05 becomes 02:04:05.
        var zone = System.Environment.GetEnvironmentVariable("TZ");
        System.Environment.SetEnvironmentVariable("TZ", "Europe/Brussels");
        TimeZoneInfo.ClearCachedData();
        try
        {
            Assert.Equal("\"2026-01-02T02:04:05Z\"", new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Local).FormatValue());
        }
        finally
        {
            // Restores the previous TZ, even when the assertion fails, and clears the cache again,
            // so later code in the process sees the machine's own zone.
            System.Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
        // A sequence is written element by element, joined by the given separator (here " AND ",
        // as for a BETWEEN pair); a JSON array uses the default comma and still quotes its
        // strings.
        Assert.Equal("1 AND 2", new[] { 1, 2 }.FormatValue(" AND "));
        Assert.Equal("\"a\",3", Json("[\"a\", 3]").FormatValue());
        Assert.Equal("\"" + Guid.Empty + "\"", Guid.Empty.FormatValue());
    }

    [Fact]
    public void Conditions_write_their_sql_for_each_operator()
    {
        // Fields resolve against the User type, whose root table has the alias a; camelCase field
        // names map to backticked column names.
        var request = new AdvancedRequestDTO { Type = "User" };
        // Wraps one condition on username; an empty joins dictionary is enough because none of
        // these fields crosses a relation.
        string Sql(string op, object value, params ConditionDTO[] children) =>
            Condition.GetCondition(request, new ConditionDTO { Field = "username", Operator = op, Value = value, Children = children }, []).ToString();
        var isNull = new ConditionDTO { Field = "lastLogin", Operator = "isNull" };
        var admin = new ConditionDTO { Field = "isAdmin", Operator = "equals", Value = true };

        // Each leaf is parenthesised around its column, operator and formatted value; contains and
        // notContains put % on both sides of the value, and startsWith puts it only after.
        Assert.Equal("(a.`Username` = \"x\")", Sql("equals", "x"));
        Assert.Equal("(a.`Username` <> \"x\")", Sql("notEquals", "x"));
        Assert.Equal("(a.`Username` >= 2)", Sql("greaterThanOrEqual", 2));
        Assert.Equal("(a.`Username` LIKE \"%x%\")", Sql("contains", "x"));
        Assert.Equal("(a.`Username` NOT LIKE \"%x%\")", Sql("notContains", "x"));
        Assert.Equal("(a.`Username` LIKE \"x%\")", Sql("startsWith", "x"));
        // between takes a two-element array joined with AND; in renders its list comma-separated
        // inside parentheses.
        Assert.Equal("(a.`Username` BETWEEN \"a\" AND \"b\")", Sql("between", new[] { "a", "b" }));
        Assert.Equal("(a.`Username` IN (\"a\",\"b\"))", Sql("in", new[] { "a", "b" }));
        Assert.Equal("(a.`LastLogin` IS NULL)", Condition.GetCondition(request, isNull, []).ToString());
        // isNotNull, not, or and and leave Value out of the SQL, so 0 only fills the parameter.
        Assert.Equal("(a.`Username` IS NOT NULL)", Sql("isNotNull", 0));
        Assert.Equal("(NOT (a.`LastLogin` IS NULL))", Sql("not", 0, isNull));
        // A not with no children has nothing to negate and yields the always-true 1 = 1, without
        // parentheses.
        Assert.Equal("1 = 1", Sql("not", 0));
        // or and and join their children's SQL, each already parenthesised, and add one more pair
        // of parentheses around the whole.
        Assert.Equal("((a.`LastLogin` IS NULL) OR (a.`IsAdmin` = 1))", Sql("or", 0, isNull, admin));
        Assert.Equal("((a.`LastLogin` IS NULL) AND (a.`IsAdmin` = 1))", Sql("and", 0, isNull, admin));

        // A dotted field crosses a relation: profile.isAdmin records a join under the key profile
        // with the alias t0, and the condition reads t0's column. BuildJoinClause then turns that
        // entry into a LEFT JOIN on user_profiles, matching its Id to a.IdProfile.
        var joins = new Dictionary<string, string>();
        Assert.Equal("(t0.`IsAdmin` = 1)", Condition.GetCondition(request, new ConditionDTO { Field = "profile.isAdmin", Operator = "equals", Value = true }, joins).ToString());
        Assert.Equal("LEFT JOIN user_profiles t0 ON (t0.Id) = (a.IdProfile)", AdvancedRequestHelpers.BuildJoinClause("User", "profile", joins["profile"]));
    }

    [Fact]
    public void Advanced_request_sql_pages_only_with_limits_and_refuses_unknown_types_and_operators()
    {
        // Length 5 and Start 10 ask for rows 11 to 15, which is written as LIMIT 5 OFFSET 10.
        var request = new AdvancedRequestDTO { Type = "User", Fields = [new FieldDTO("username")], Length = 5, Start = 10 };

        Assert.Contains("LIMIT 5 OFFSET 10", AdvancedRequestHelpers.GetAdvancedRequestSql(request));
        // The limit is left out when includeLimits is false and when a count query is built, so a
        // count covers every matching row.
        Assert.DoesNotContain("LIMIT", AdvancedRequestHelpers.GetAdvancedRequestSql(request, includeLimits: false));
        Assert.DoesNotContain("LIMIT", AdvancedRequestHelpers.GetAdvancedRequestSql(request, count: true));
        // Unknown type names and column names throw their own not-defined exceptions.
        Assert.Throws<AdvancedRequestTableNotDefinedException>(() => TypesManager.GetTableName("Nothing"));
        Assert.Throws<AdvancedRequestColumnNotDefinedException>(() => TypesManager.GetColumnName("User", "nothing"));
        // ResolveField refuses, with InvalidRequestException, an operator it does not know, an =
        // given three operands, and a constant whose value has no SQL literal form.
        Assert.Throws<InvalidRequestException>(() => AdvancedRequestHelpers.ResolveField("User", new FieldDTO { Operator = "POWER" }, []));
        Assert.Throws<InvalidRequestException>(() => AdvancedRequestHelpers.ResolveField("User", new FieldDTO { Operator = "=", Operands = [new FieldDTO("username"), new FieldDTO("name"), new FieldDTO("email")] }, []));
        Assert.Throws<InvalidRequestException>(() => AdvancedRequestHelpers.ResolveField("User", FieldDTO.Constant(new object()), []));
    }

    [Fact]
    public void ToCamelCase_lowers_the_leading_capitals()
    {
        // Leading capitals are lowered up to the one that starts the next word: in HTMLParser the
        // P of Parser stays upper, giving htmlParser, while an all-capital ID becomes id; an empty
        // string stays empty.
        Assert.Equal("hello", "Hello".ToCamelCase());
        Assert.Equal("htmlParser", "HTMLParser".ToCamelCase());
        Assert.Equal("id", "ID".ToCamelCase());
        Assert.Equal("isAdmin", "IsAdmin".ToCamelCase());
        Assert.Equal("already", "already".ToCamelCase());
        Assert.Equal("", "".ToCamelCase());
    }

    [Fact]
    public void DbSet_shortcuts_add_update_get_and_remove_by_id()
    {
        // Works on the real database that ServerFixture recreated, through a context of its own.
        using var database = new BaseDatabase();
        var id = Guid.NewGuid();
        var profile = new UserProfile { Id = Guid.NewGuid() };

        // ManualAdd with an explicit id sets that id over the entity's own; without one, it fills
        // in a new non-empty Guid.
        Assert.Equal(id, database.UserProfiles.ManualAdd(profile, id).Entity.Id);
        Assert.NotEqual(Guid.Empty, database.UserProfiles.ManualAdd(new UserProfile()).Entity.Id);
        database.SaveChanges();
        // Detaching the first instance frees its key in the change tracker, so the second instance
        // below, with the same id, can be attached.
        database.UserProfiles.Detach(profile);

        var changed = new UserProfile { Id = id, IsAdmin = true };
        // AddOrUpdate with an existing id marks the new instance Modified, not Added; after
        // saving, Get returns that same tracked instance by Guid, by the Guid's string form or by
        // predicate.
        Assert.Equal(Microsoft.EntityFrameworkCore.EntityState.Modified, database.UserProfiles.AddOrUpdate(changed).State);
        database.SaveChanges();
        Assert.True(database.UserProfiles.Get(id)!.IsAdmin);
        Assert.Same(changed, database.UserProfiles.Get(id.ToString()));
        Assert.Same(changed, database.UserProfiles.Get(p => p.Id == id));
        // A null id gives null, and GetOrNew with an unknown id gives a fresh entity whose Id is
        // still empty.
        Assert.Null(database.UserProfiles.Get((Guid?)null));
        Assert.Equal(Guid.Empty, database.UserProfiles.GetOrNew(Guid.NewGuid()).Id);

        // ManualRemoveById soft-deletes: the row can still be read by id with DeletedAt set,
        // NotDeleted drops it both from a query and from an in-memory sequence, and an unknown id
        // throws.
        database.UserProfiles.ManualRemoveById(id);
        database.SaveChanges();
        Assert.NotNull(database.UserProfiles.Get(id)!.DeletedAt);
        Assert.Empty(database.UserProfiles.Where(p => p.Id == id).NotDeleted());
        Assert.Empty(new[] { changed }.AsEnumerable().NotDeleted());
        Assert.Throws<RemoveByIdEntityNotFoundException>(() => database.UserProfiles.ManualRemoveById(Guid.NewGuid()));
    }

    [Fact]
    public void BaseDatabase_stamps_soft_deletes_and_runs_raw_queries()
    {
        using var database = new BaseDatabase();
        var profile = new UserProfile();
        database.UserProfiles.Add(profile);
        database.SaveChanges();
        // The first save stamps CreatedAt and UpdatedAt with one and the same value.
        var created = profile.CreatedAt;
        Assert.Equal(created, profile.UpdatedAt);

        // A later change moves only UpdatedAt forward; Remove turns into a soft delete that sets
        // DeletedAt and leaves UpdatedAt as it was.
        profile.IsAdmin = true;
        database.SaveChanges();
        var updated = profile.UpdatedAt;
        Assert.True(updated > created);
        database.UserProfiles.Remove(profile);
        database.SaveChanges();
        Assert.NotNull(profile.DeletedAt);
        Assert.Equal(updated, profile.UpdatedAt);

        // A unique name keeps repeated runs apart, and a temporary table lasts only for this
        // context's connection.
        var table = $"raw_{Guid.NewGuid():N}";
        // ExecuteNonQuery returns the affected row count: 0 for CREATE, 2 for a two-row INSERT.
        Assert.Equal(0, database.ExecuteNonQuery($"CREATE TEMPORARY TABLE {table} (n INT, t VARCHAR(20))"));
        Assert.Equal(2, database.ExecuteNonQuery($"INSERT INTO {table} VALUES (1, 'a\"b'), (2, NULL)"));
        // ExecuteQuery returns rows as dictionaries keyed by column name, with SQL NULL as null.
        var rows = database.ExecuteQuery($"SELECT n, t FROM {table} ORDER BY n");
        Assert.Equal((1, "a\"b", null), (rows[0]["n"], rows[0]["t"], rows[1]["t"]));
        // ExecuteRaw writes one line per row, separated by newlines, with tab-separated columns;
        // each value is quoted with inner quotes doubled, so a"b becomes "a""b", and NULL becomes
        // an empty quoted value.
        Assert.Equal("\"1\"\t\"a\"\"b\"\n\"2\"\t\"\"", database.ExecuteRaw($"SELECT n, t FROM {table} ORDER BY n"));
        // COUNT(*) comes back as a 64-bit integer, so long is the type asked for.
        Assert.Equal(2L, database.ExecuteScalar<long>($"SELECT COUNT(*) FROM {table}"));
        // GetDbSet finds the set the context declares for an entity type and gives null when there
        // is none, as for Document on a plain BaseDatabase.
        Assert.Same(database.UserProfiles, database.GetDbSet<UserProfile>());
        Assert.Null(new BaseDatabase().GetDbSet<Document>());
    }
}
