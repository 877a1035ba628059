/*
 * Gives the tests a caller-side context and model: TestDatabase adds a Documents set to
 * BaseDatabase, and Document is an archivable entity mapped to the documents table, with columns
 * of several common types and an optional owner. ServerFixture creates the schema from this
 * context and runs a second server on it.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using FENREVIA.Framework.Backend.Models;
using Microsoft.EntityFrameworkCore;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// Stands where a caller's own database and models would: a BaseDatabase subclass with their DbSets.
/// </summary>
public class TestDatabase : BaseDatabase
{
    public DbSet<Document> Documents { get; set; }
}

[Table("documents"), GlobalSearch("Title")]
public class Document : ArchivableBaseModel
{
    [Column("Title"), JsonPropertyName("title")]
    public string Title { get; set; } = "";

    [Column("Pages"), JsonPropertyName("pages")]
    public int? Pages { get; set; }

    [Column("Price"), JsonPropertyName("price")]
    public decimal Price { get; set; }

    [Column("PublishedAt"), JsonPropertyName("publishedAt")]
    public DateTime? PublishedAt { get; set; }

    [Column("IsPublic"), JsonPropertyName("isPublic")]
    public bool IsPublic { get; set; }

    [Column("IdOwner"), JsonPropertyName("idOwner")]
    public Guid? IdOwner { get; set; }

    /// <summary>
    /// Owner is loaded through the IdOwner column; a null IdOwner means the document has no owner.
    /// </summary>
    [ForeignKey("IdOwner"), JsonPropertyName("owner")]
    public User? Owner { get; set; }

    [Column("Views"), JsonPropertyName("views")]
    public long Views { get; set; }
}
