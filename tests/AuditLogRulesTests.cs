/*
 * Checks the audit-log helpers without a server. SanitizeForMetadata turns objects, dictionaries
 * and JsonElements into redacted JSON with no cycles, and EnforceMetadataSize caps metadata by its
 * UTF-8 byte count. AuditLogPredicates turns a filter operator and a loosely typed value into an
 * expression over AuditLog. Each predicate test runs the built expression against the fixed Logs
 * array and compares the indexes of the matching rows, so every expected array names rows by
 * position. A builder that returns null has found the operator or value unusable and gives no
 * filter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers.Attributes;
using FENREVIA.Framework.Backend.RequestHandlers.AuditLogs;
using FENREVIA.Framework.Backend.Services;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// The rules under the audit log: metadata redaction and size, and the query predicates.
/// </summary>
public class AuditLogRulesTests
{
    private enum Color { Red }

    /// <summary>
    /// Node covers each member rule at once. SensitiveData redacts Pin, JsonIgnore drops Hidden,
    /// and JsonPropertyName renames Key to apiKey, which is then redacted by that key name alone.
    /// The enum is written by name, and Next can point back at the node to form a cycle.
    /// </summary>
    private class Node
    {
        public string Name { get; set; } = "";
        [SensitiveData] public string Pin { get; set; } = "1234";
        [JsonIgnore] public string Hidden { get; set; } = "x";
        [JsonPropertyName("apiKey")] public string Key { get; set; } = "k";
        public Color Color { get; set; }
        public Node? Next { get; set; }
    }

    /// <summary>
    /// Sanitizes first and then serializes with default options, so the expected strings show the
    /// exact shape that SanitizeForMetadata returns.
    /// </summary>
    private static string Serialize(object? value) => JsonSerializer.Serialize(AuditLogService.SanitizeForMetadata(value));

    [Fact]
    public void SanitizeForMetadata_redacts_sensitive_members_and_keys_and_breaks_cycles()
    {
        var node = new Node { Name = "root" };
        // The node refers to itself, so the second visit is written as "[CIRCULAR_REFERENCE]"
        // instead of recursing without end.
        node.Next = node;

        Assert.Equal("{\"Name\":\"root\",\"Pin\":\"[REDACTED]\",\"apiKey\":\"[REDACTED]\",\"Color\":\"Red\",\"Next\":\"[CIRCULAR_REFERENCE]\"}", Serialize(node));
        // Redaction by key name also reaches nested dictionaries: refreshToken is replaced while
        // the int array beside it is kept.
        Assert.Equal("{\"user\":{\"refreshToken\":\"[REDACTED]\",\"ids\":[1,2]}}",
            Serialize(new Dictionary<string, object> { ["user"] = new Dictionary<string, object> { ["refreshToken"] = "t", ["ids"] = new[] { 1, 2 } } }));
        // A parsed JsonElement follows the same rules: Password is redacted, and the number,
        // boolean and null values keep their JSON types.
        Assert.Equal("{\"a\":{\"Password\":\"[REDACTED]\",\"n\":1.5,\"list\":[true,null]}}",
            Serialize(JsonDocument.Parse("{\"a\":{\"Password\":\"p\",\"n\":1.5,\"list\":[true,null]}}").RootElement));
        Assert.Null(AuditLogService.SanitizeForMetadata(null));
    }

    [Fact]
    public void EnforceMetadataSize_counts_utf8_bytes_and_replaces_what_is_over_the_cap()
    {
        // The quoted "é" is 3 characters but 4 UTF-8 bytes (2 for é plus 2 quotes). A cap of 4
        // keeps it, while a cap of 3 replaces it with a marker that records the real size and the
        // cap.
        Assert.Equal("\"é\"", AuditLogService.EnforceMetadataSize("\"é\"", 4));
        Assert.Equal("{\"truncated\":true,\"size\":4,\"maxBytes\":3}", AuditLogService.EnforceMetadataSize("\"é\"", 3));
        // A cap of 0 returns the input unchanged, so zero means no cap.
        Assert.Equal("long", AuditLogService.EnforceMetadataSize("long", 0));
        Assert.Null(AuditLogService.EnforceMetadataSize(null, 1));
    }

    /// <summary>
    /// The three rows differ in username (a name, null, empty), success and creation date, and only
    /// row 1 has a DeletedAt. The predicate assertions refer to rows by these indexes.
    /// </summary>
    private static readonly AuditLog[] Logs =
    [
        new() { Username = "ann", Success = true, CreatedAt = new DateTime(2026, 1, 1) },
        new() { Username = null, Success = false, CreatedAt = new DateTime(2026, 1, 2), DeletedAt = new DateTime(2026, 1, 3) },
        new() { Username = "", Success = true, CreatedAt = new DateTime(2026, 1, 3) }
    ];

    /// <summary>
    /// Compiles the expression, with the null-forgiving operator assuming it is not null, and
    /// returns the accepted indexes in Logs order.
    /// </summary>
    private static int[] Matching(System.Linq.Expressions.Expression<Func<AuditLog, bool>>? predicate)
    {
        var compiled = predicate!.Compile();
        return Enumerable.Range(0, Logs.Length).Where(i => compiled(Logs[i])).ToArray();
    }

    private static JsonElement Json(string json) => JsonDocument.Parse(json).RootElement;

    [Fact]
    public void Predicates_match_strings_booleans_and_dates_and_skip_what_they_cannot_read()
    {
        Assert.Equal([0], Matching(AuditLogPredicates.BuildStringPredicate<AuditLog>(l => l.Username, "contains", Json("\"nn\""))));
        // notLike "a" also matches the null and empty usernames, so a null value counts as not
        // matching the pattern rather than being dropped.
        Assert.Equal([1, 2], Matching(AuditLogPredicates.BuildStringPredicate<AuditLog>(l => l.Username, "notLike", "a")));
        // The JSON null entry accepts the null username and also the empty one, so all three rows
        // match.
        Assert.Equal([0, 1, 2], Matching(AuditLogPredicates.BuildStringPredicate<AuditLog>(l => l.Username, "inArray", Json("[\"ann\", null]"))));
        Assert.Null(AuditLogPredicates.BuildStringPredicate<AuditLog>(l => l.Username, "inArray", Json("[]")));
        Assert.Null(AuditLogPredicates.BuildStringPredicate<AuditLog>(l => l.Username, "sounds", "a"));

        // The JSON number 0 is read as false, so only the failed row 1 matches.
        Assert.Equal([1], Matching(AuditLogPredicates.BuildBoolPredicate<AuditLog>(l => l.Success, "equals", Json("0"))));
        Assert.Equal([0, 2], Matching(AuditLogPredicates.BuildBoolPredicate<AuditLog>(l => l.Success, "inArray", new[] { "true", "yes" })));
        Assert.Null(AuditLogPredicates.BuildBoolPredicate<AuditLog>(l => l.Success, "inArray", new[] { "1", "0" }));
        Assert.Null(AuditLogPredicates.BuildBoolPredicate<AuditLog>(l => l.Success, "equals", "maybe"));

        // Row 0 was created at midnight on 2026-01-01, which is before the noon bound, so only
        // rows 1 and 2 match.
        Assert.Equal([1, 2], Matching(AuditLogPredicates.BuildDatePredicate<AuditLog>(l => l.CreatedAt, "after", "2026-01-01T12:00:00")));
        // A null lower bound leaves the range open below. Row 1, created exactly on the upper
        // bound, matches, so that bound is inclusive.
        Assert.Equal([0, 1], Matching(AuditLogPredicates.BuildDatePredicate<AuditLog>(l => l.CreatedAt, "inRange", Json("[null, \"2026-01-02\"]"))));
        // Epoch milliseconds are accepted. This is the same number that the parsing test reads as
        // 2026-01-03 UTC, so it matches row 2.
        Assert.Equal([2], Matching(AuditLogPredicates.BuildDatePredicate<AuditLog>(l => l.CreatedAt, "inArray", Json("[1767398400000]"))));
        Assert.Null(AuditLogPredicates.BuildDatePredicate<AuditLog>(l => l.CreatedAt, "equals", "soon"));
        // Rows with a null DeletedAt never satisfy a comparison, so only row 1 matches.
        Assert.Equal([1], Matching(AuditLogPredicates.BuildNullableDatePredicate<AuditLog>(l => l.DeletedAt, "greaterThanOrEqual", "2026-01-03")));
        // isNull ignores the value argument.
        Assert.Equal([0, 2], Matching(AuditLogPredicates.BuildNullableDatePredicate<AuditLog>(l => l.DeletedAt, "isNull", null)));
    }

    [Fact]
    public void Predicate_values_are_parsed_from_json_and_from_plain_values()
    {
        Assert.Equal(new DateTime(2026, 1, 3, 0, 0, 0, DateTimeKind.Utc), AuditLogPredicates.ParseDateTime(Json("1767398400000")));
        Assert.Null(AuditLogPredicates.ParseDateTime(null));
        // The offset is converted to UTC: 10:00 at +02:00 becomes 08:00 with Kind Utc.
        var withOffset = AuditLogPredicates.ParseDateTime("2026-01-03T10:00:00+02:00")!.Value;
        Assert.Equal((new DateTime(2026, 1, 3, 8, 0, 0), DateTimeKind.Utc), (withOffset, withOffset.Kind));
        // ParseBool ignores case for "TRUE", reads JSON 0 as false and returns null for "no".
        Assert.Equal((true, false, null), (AuditLogPredicates.ParseBool("TRUE"), AuditLogPredicates.ParseBool(Json("0")), AuditLogPredicates.ParseBool("no")));
        Assert.Equal("12", AuditLogPredicates.ExtractString(Json("12")));
        Assert.Null(AuditLogPredicates.ExtractString(Json("null")));
        // ParseStringArray keeps null entries and turns numbers into their text. A plain string is
        // not an array and gives null.
        Assert.Equal(new[] { "a", null, "3" }, AuditLogPredicates.ParseStringArray(Json("[\"a\", null, 3]"))!);
        Assert.Null(AuditLogPredicates.ParseStringArray("a"));
        // ParseDateArray drops unreadable entries and duplicates, so three inputs give one date.
        Assert.Equal(new[] { new DateTime(2026, 1, 1) }, AuditLogPredicates.ParseDateArray(new[] { "2026-01-01", "x", "2026-01-01" })!);
        // A single element gives the lower bound and leaves the upper bound open. When every entry
        // is unreadable, the result is null.
        Assert.Equal((new DateTime(2026, 1, 1), (DateTime?)null), AuditLogPredicates.ParseDateRange(new[] { "2026-01-01" }));
        Assert.Null(AuditLogPredicates.ParseDateRange(Json("[\"x\", \"y\"]")));
    }
}
