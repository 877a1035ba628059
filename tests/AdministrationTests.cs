/*
 * Each test drives the server as a signed-in admin: it sends named requests through
 * ServerFixture.SendAsync and reads the JSON reply's status and data. It then opens BaseDatabase
 * or TestDatabase directly to confirm what was stored. One test skips the socket and calls
 * AdvancedRequestHelpers with a hand-built RequestHandlerContext. Usernames, permissions and
 * titles carry a Guid-derived piece, so rows left by other tests in the shared "Server" collection
 * cannot match these tests' filters.
 */
using System.Net.WebSockets;
using System.Text.Json;
using FENREVIA.Framework.Backend.AdvancedRequests;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.Services;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// User and profile administration, the generic handlers, SQL requests and global search, run by a
/// signed-in admin.
/// </summary>
[Collection("Server")]
public class AdministrationTests(ServerFixture fixture)
{
    /// <summary>
    /// Reads the top-level integer status of a reply; in these tests 0 marks a handled request, -2
    /// a rejected query and -4 a request from a socket that has not signed in.
    /// </summary>
    private static int Status(JsonElement data) => data.GetProperty("status").GetInt32();

    /// <summary>
    /// Creates a new admin user and signs in as that user; the Document tests pass callerDatabase:
    /// true, while the user and profile tests keep the default.
    /// </summary>
    private Task<ClientWebSocket> AdminAsync(bool callerDatabase = false) =>
        fixture.SignInAsync(ServerFixture.CreateUser(isAdmin: true), callerDatabase);

    /// <summary>
    /// Keeps the row order of the reply, so assertions built on it also check the ordering the
    /// server applied.
    /// </summary>
    private static string[] Usernames(JsonElement reply) =>
        reply.GetProperty("data").EnumerateArray().Select(row => row.GetProperty("username").GetString()!).ToArray();

    [Fact]
    public async Task SaveUser_creates_and_updates_users_with_hashed_passwords()
    {
        using var admin = await AdminAsync();
        // Eight hex characters of a Guid keep the username distinct from rows other tests leave in
        // the shared database.
        var username = "saved-" + Guid.NewGuid().ToString("N")[..8];
        var profile = new UserProfile { IsAdmin = true, Permissions = ["reports"] };
        using (var database = new BaseDatabase())
        {
            // The profile is stored before any request so that it already has an Id for the update
            // below to link to.
            database.UserProfiles.Add(profile);
            database.SaveChanges();
        }

        // The password travels beside data rather than inside it; the check below expects the
        // stored value to equal AuthService.EncryptPassword of it, not the plain text.
        var created = await ServerFixture.SendAsync(admin, "SaveUser", new { data = new { username, name = "Saved", email = username + "@example.org" }, password = "First-1" });
        Assert.Equal((int)SaveUserStatus.Success, Status(created));
        Guid id;
        using (var database = new BaseDatabase())
        {
            var stored = database.Users.Single(u => u.Username == username);
            Assert.Equal(AuthService.EncryptPassword("First-1"), stored.Password);
            Assert.Equal(stored.Id, created.GetProperty("data").GetProperty("id").GetGuid());
            id = stored.Id;
        }

        // This update sends no password; the assertion after it expects the stored hash to still
        // be that of "First-1", so an absent password leaves the old one in place.
        var updated = await ServerFixture.SendAsync(admin, "SaveUser", new
        {
            data = new { id, username, name = "Renamed", profile = new { id = profile.Id, isAdmin = true, permissions = new[] { "reports" } } }
        });
        Assert.Equal((int)SaveUserStatus.Success, Status(updated));
        using (var database = new BaseDatabase())
        {
            var stored = database.Users.Include(u => u.Profile).Single(u => u.Id == id);
            Assert.Equal("Renamed", stored.Name);
            Assert.Equal(profile.Id, stored.Profile!.Id);
            Assert.Equal(AuthService.EncryptPassword("First-1"), stored.Password);
        }

        // GetUser nests the linked profile in its data, and its id must be the one attached by the
        // update.
        var fetched = await ServerFixture.SendAsync(admin, "GetUser", new { id });
        Assert.Equal(0, Status(fetched));
        Assert.Equal(profile.Id, fetched.GetProperty("data").GetProperty("profile").GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task DeleteUser_soft_deletes_and_GetAllUsers_leaves_the_user_out()
    {
        using var admin = await AdminAsync();
        var user = ServerFixture.CreateUser();

        // The second id belongs to no user; status comes back as one entry per id in request
        // order, so [0, 1] means the real user was deleted and the unknown id was reported as
        // failed.
        var deleted = await ServerFixture.SendAsync(admin, "DeleteUser", new { ids = new[] { user.Id.ToString(), Guid.NewGuid().ToString() } });
        var all = await ServerFixture.SendAsync(admin, "GetAllUsers", new { });

        Assert.Equal(new[] { 0, 1 }, deleted.GetProperty("status").EnumerateArray().Select(s => s.GetInt32()));
        Assert.DoesNotContain(user.Username, Usernames(all));
        using var database = new BaseDatabase();
        // The row still exists with DeletedAt set, so the delete is soft, while GetAllUsers above
        // already left it out.
        Assert.NotNull(database.Users.Single(u => u.Id == user.Id).DeletedAt);
    }

    [Fact]
    public async Task Profiles_are_saved_fetched_listed_searched_and_deleted()
    {
        using var admin = await AdminAsync();

        // A unique permission string keeps this profile distinct; the reply's data carries the id
        // the server gave it.
        var saved = await ServerFixture.SendAsync(admin, "SaveUserProfile", new { data = new { isAdmin = false, permissions = new[] { "unique-" + Guid.NewGuid() } } });
        var id = saved.GetProperty("data").GetProperty("id").GetGuid();
        var fetched = await ServerFixture.SendAsync(admin, "GetUserProfile", new { id });
        // A single id column and an equals condition on id; the id comes back as a string in
        // data[0].
        var sql = await ServerFixture.SendAsync(admin, "GetUserProfilesSql", new
        {
            columns = new[] { "id" },
            conditions = new[] { new { field = "id", @operator = "equals", value = id.ToString() } }
        });
        var deleted = await ServerFixture.SendAsync(admin, "DeleteUserProfile", new { ids = new[] { id.ToString() } });
        var all = await ServerFixture.SendAsync(admin, "GetAllUserProfiles", new { });

        Assert.Equal(0, Status(fetched));
        Assert.Equal(id.ToString(), sql.GetProperty("data")[0].GetProperty("id").GetString());
        Assert.Equal(0, deleted.GetProperty("status")[0].GetInt32());
        Assert.DoesNotContain(all.GetProperty("data").EnumerateArray(), profile => profile.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task GetUsersSql_filters_orders_pages_counts_and_totals()
    {
        using var admin = await AdminAsync();
        // All four users share this prefix, and every Query call includes a contains-prefix
        // condition, so results only ever include these four.
        var prefix = "sql-" + Guid.NewGuid().ToString("N")[..8] + "-";
        using (var database = new BaseDatabase())
        {
            // a and c are admins, b and d are not, and only d has a LastLogin.
            foreach (var (suffix, isAdmin) in new[] { ("a", true), ("b", false), ("c", true), ("d", false) })
                database.Users.Add(new User { Username = prefix + suffix, IsAdmin = isAdmin, LastLogin = suffix == "d" ? DateTime.UtcNow : null });
            database.SaveChanges();
        }
        object Contains() => new { field = "username", @operator = "contains", value = prefix };
        // Each call sends the prefix condition plus one more; the default ascending username order
        // fixes the order of expected arrays. getCount and a sum over isAdmin ask for the count
        // and totals used in the first check.
        Task<JsonElement> Query(object condition, object? orderBy = null, int start = 0, int length = 0) =>
            ServerFixture.SendAsync(admin, "GetUsersSql", new
            {
                columns = new[] { "username", "isAdmin", "lastLogin" },
                columnTypes = new[] { "text", "number", "date" },
                conditions = new[] { Contains(), condition },
                orderBy = orderBy ?? new[] { new { field = "username", direction = "ASC" } },
                start,
                length,
                getCount = true,
                totalColumns = new Dictionary<string, string> { ["isAdmin"] = "sum" }
            });

        // Trace: admins under the prefix are a and c; username DESC gives c, a; start 0 with
        // length 1 keeps only c. count is 2 because it covers every match, not the page, and the
        // isAdmin total is 1 + 1 = 2.
        var page = await Query(new { field = "isAdmin", @operator = "equals", value = 1 }, new[] { new { field = "username", direction = "DESC" } }, 0, 1);
        Assert.Equal(new[] { prefix + "c" }, Usernames(page));
        Assert.Equal(2, page.GetProperty("count").GetInt64());
        Assert.Equal(2, page.GetProperty("totals").GetProperty("isAdmin").GetDecimal());
        // No conditions here, so the whole table is read; unique over isAdmin yields its two
        // distinct values, and count also counts distinct rows, giving 2.
        var flags = await ServerFixture.SendAsync(admin, "GetUsersSql", new { columns = new[] { "isAdmin" }, unique = true, getCount = true });
        Assert.Equal((2, 2L), (flags.GetProperty("data").GetArrayLength(), flags.GetProperty("count").GetInt64()));
        Assert.Equal(new[] { prefix + "b", prefix + "c" }, Usernames(await Query(new { field = "username", @operator = "in", value = new[] { prefix + "b", prefix + "c" } })));
        // Both ends come back, so between includes its endpoints.
        Assert.Equal(new[] { prefix + "a", prefix + "b" }, Usernames(await Query(new { field = "username", @operator = "between", value = new[] { prefix + "a", prefix + "b" } })));
        // not wraps its children: isNull on lastLogin matches a, b and c, and negating it leaves
        // only d.
        Assert.Equal(new[] { prefix + "d" }, Usernames(await Query(new
        {
            @operator = "not",
            children = new[] { new { field = "lastLogin", @operator = "isNull", value = (object?)null } }
        })));
        // Trace: the first child matches a; the and branch needs isAdmin 0 (b, d) and a username
        // ending in "d", leaving d; or unites them as a, d.
        Assert.Equal(new[] { prefix + "a", prefix + "d" }, Usernames(await Query(new
        {
            @operator = "or",
            children = new object[]
            {
                new { field = "username", @operator = "equals", value = prefix + "a" },
                new { @operator = "and", children = new object[] { new { field = "isAdmin", @operator = "equals", value = 0 }, new { field = "username", @operator = "endsWith", value = "d" } } }
            }
        })));

        // An unknown operator rejects the whole query with -2, as does an unknown sort direction
        // on the next line.
        Assert.Equal(-2, Status(await Query(new { field = "username", @operator = "resembles", value = "x" })));
        Assert.Equal(-2, Status(await Query(Contains(), new[] { new { field = "username", direction = "sideways" } })));
    }

    [Fact]
    public async Task Generic_archive_hides_archived_rows_unless_they_are_asked_for()
    {
        using var admin = await AdminAsync(callerDatabase: true);
        var kept = new Document { Title = "kept" };
        var archived = new Document { Title = "archived" };
        using (var database = new TestDatabase())
        {
            database.Documents.AddRange(kept, archived);
            database.SaveChanges();
        }

        // The second id is random, so its status is 1 while the stored document's is 0.
        var archive = await ServerFixture.SendAsync(admin, "ArchiveDocuments", new { ids = new[] { archived.Id.ToString(), Guid.NewGuid().ToString() } });
        var visible = await ServerFixture.SendAsync(admin, "GetAllDocuments", new { });
        // includeArchived brings archived rows back, and the plain GetAllDocuments above leaves
        // them out.
        var all = await ServerFixture.SendAsync(admin, "GetAllDocuments", new { includeArchived = true });
        // archived = false reverses the flag; the final check reads the row again to confirm
        // Archived is false.
        var unarchive = await ServerFixture.SendAsync(admin, "ArchiveDocuments", new { ids = new[] { archived.Id.ToString() }, archived = false });

        static Guid[] Ids(JsonElement reply) => reply.GetProperty("data").EnumerateArray().Select(d => d.GetProperty("id").GetGuid()).ToArray();
        Assert.Equal(new[] { 0, 1 }, archive.GetProperty("status").EnumerateArray().Select(s => s.GetInt32()));
        Assert.Contains(kept.Id, Ids(visible));
        Assert.DoesNotContain(archived.Id, Ids(visible));
        Assert.Contains(kept.Id, Ids(all));
        Assert.Contains(archived.Id, Ids(all));
        Assert.Equal(0, unarchive.GetProperty("status")[0].GetInt32());
        using var check = new TestDatabase();
        Assert.False(check.Documents.Single(d => d.Id == archived.Id).Archived);
    }

    [Fact]
    public async Task UpdateSql_adds_and_updates_entities_from_field_dictionaries()
    {
        using var admin = await AdminAsync(callerDatabase: true);
        // Pages starts at 3 so the update can show a null clearing it.
        var existing = new Document { Title = "before", Pages = 3 };
        var untouched = new Document { Title = "untouched" };
        using (var database = new TestDatabase())
        {
            database.Documents.AddRange(existing, untouched);
            database.SaveChanges();
        }
        var owner = ServerFixture.CreateUser();
        // added is a new id with valid fields, wrong a new id whose Pages cannot convert, and
        // missing an id no document has.
        Guid added = Guid.NewGuid(), wrong = Guid.NewGuid(), missing = Guid.NewGuid();

        // Dictionary keys are entity ids and each value maps property names to new values. The
        // added entry covers a string date, a double for the decimal Price, a bool, an owner Guid,
        // and a Views value above int.MaxValue.
        var reply = await ServerFixture.SendAsync(admin, "UpdateDocumentsSql", new
        {
            type = "Document",
            added = new Dictionary<Guid, object>
            {
                [added] = new { Title = "added", Pages = 12, Price = 9.5, PublishedAt = "2026-01-02T03:04:05", IsPublic = true, IdOwner = owner.Id, Views = 5000000000L },
                [wrong] = new { Title = "wrong", Pages = "many" }
            },
            updated = new Dictionary<Guid, object>
            {
                [existing.Id] = new { Title = "after", Pages = (int?)null },
                [untouched.Id] = new { Title = "half", Pages = "many" },
                [missing] = new { Title = "nothing" }
            }
        });

        var results = reply.GetProperty("results");
        Assert.Equal(0, results.GetProperty(added.ToString()).GetProperty("status").GetInt32());
        Assert.Equal(1, results.GetProperty(wrong.ToString()).GetProperty("status").GetInt32());
        Assert.Equal(0, results.GetProperty(existing.Id.ToString()).GetProperty("status").GetInt32());
        Assert.Equal(1, results.GetProperty(missing.ToString()).GetProperty("status").GetInt32());
        // untouched sent a valid Title beside an unconvertible Pages; its status is 1 and the
        // title check below still finds "untouched", so one bad field rejects the whole entry.
        Assert.Equal(1, results.GetProperty(untouched.Id.ToString()).GetProperty("status").GetInt32());
        using var database2 = new TestDatabase();
        // The added row is looked up by title and owner rather than by its dictionary key.
        var stored = database2.Documents.Single(d => d.Title == "added" && d.IdOwner == owner.Id);
        // The zone-less ISO string is stored as 2026-01-02 03:04:05, 9.5 lands as 9.5m, and the
        // long Views survives unchanged.
        Assert.Equal((12, 9.5m, new DateTime(2026, 1, 2, 3, 4, 5), true, 5000000000L), (stored.Pages!.Value, stored.Price, stored.PublishedAt!.Value, stored.IsPublic, stored.Views));
        var updated = database2.Documents.Single(d => d.Id == existing.Id);
        // A null in the update clears Pages, and Title changes alongside it.
        Assert.Equal(("after", (int?)null), (updated.Title, updated.Pages));
        Assert.Equal("untouched", database2.Documents.Single(d => d.Id == untouched.Id).Title);
    }

    [Fact]
    public void Advanced_requests_select_operators_constants_groups_and_joined_fields()
    {
        var prefix = "adv-" + Guid.NewGuid().ToString("N")[..8] + "-";
        ServerFixture.CreateUser();
        using var database = new BaseDatabase();
        // User a has no IsAdmin of its own but a profile with IsAdmin true; b and c are admins
        // without a profile. The If field and the joined field depend on this split.
        database.Users.Add(new User { Username = prefix + "a", Profile = new UserProfile { IsAdmin = true } });
        database.Users.Add(new User { Username = prefix + "b", IsAdmin = true });
        database.Users.Add(new User { Username = prefix + "c", IsAdmin = true });
        database.SaveChanges();
        // The context wraps the already open database, so the helpers read the rows just saved
        // without any socket.
        var rhContext = new RequestHandlerContext { Database = database };
        var mine = new ConditionDTO { Field = "username", Operator = "startsWith", Value = prefix };

        // Ordered by username with length 2, so rows are a then b. Trace for a: shout is
        // prefix+"a!", admin is "no" because a's own IsAdmin is unset, and notB is 1. nextLength
        // is username length (prefix.Length + 1) plus 1; for b, notB is 0 and admin is "yes".
        var rows = AdvancedRequestHelpers.ExecuteAdvancedRequest(rhContext, new AdvancedRequestDTO
        {
            Type = "User",
            Fields =
            [
                new FieldDTO("username"),
                new FieldDTO("profile.isAdmin").WithAlias("profileAdmin"),
                FieldDTO.Concat(new FieldDTO("username"), "!").WithAlias("shout"),
                FieldDTO.If(FieldDTO.Equals(new FieldDTO("isAdmin"), true), "yes", "no").WithAlias("admin"),
                FieldDTO.JsonObject("name", new FieldDTO("username")).WithAlias("json"),
                FieldDTO.NotLike(new FieldDTO("username"), "%b").WithAlias("notB"),
                FieldDTO.Add(FieldDTO.Length(new FieldDTO("username")), 1L).WithAlias("nextLength")
            ],
            Conditions = [mine],
            OrderBy = [new OrderByDTO { Field = "username" }],
            Length = 2,
            Start = 0
        });
        // WithGroupBy on the count makes rows group by isAdmin. Ordered ascending, that gives a
        // alone (1) and then b and c (2).
        var grouped = new AdvancedRequestDTO
        {
            Type = "User",
            Fields = [new FieldDTO("isAdmin"), FieldDTO.Count(new FieldDTO("id")).WithAlias("n").WithGroupBy()],
            Conditions = [mine],
            OrderBy = [new OrderByDTO { Field = "isAdmin" }]
        };
        var groups = AdvancedRequestHelpers.ExecuteAdvancedRequest(rhContext, grouped);
        // b and c have no profile, so profile.isAdmin is null for them and the count is 2; a,
        // whose profile has a value, is excluded.
        var count = AdvancedRequestHelpers.GetAdvancedRequestCount(rhContext, new AdvancedRequestDTO
        {
            Type = "User",
            Fields = [new FieldDTO("username")],
            Conditions = [mine, new ConditionDTO { Field = "profile.isAdmin", Operator = "isNull" }]
        });

        Assert.Equal(2, rows.Count);
        Assert.Equal(prefix + "a", rows[0]["username"]);
        Assert.Equal(true, Convert.ToBoolean(rows[0]["profileAdmin"]));
        Assert.Equal(prefix + "a!", rows[0]["shout"]);
        Assert.Equal(("no", "yes"), ((string)rows[0]["admin"], (string)rows[1]["admin"]));
        Assert.Contains(prefix + "a", (string)rows[0]["json"]);
        Assert.Equal((1L, 0L), (Convert.ToInt64(rows[0]["notB"]), Convert.ToInt64(rows[1]["notB"])));
        Assert.Equal(prefix.Length + 2L, Convert.ToInt64(rows[0]["nextLength"]));
        Assert.Equal(new[] { 1L, 2L }, groups.Select(g => Convert.ToInt64(g["n"])));
        // For a grouped request the count is the number of groups (2), not the three underlying
        // users.
        Assert.Equal(2, AdvancedRequestHelpers.GetAdvancedRequestCount(rhContext, grouped));
        Assert.Equal(2, count);
    }

    [Fact]
    public async Task GlobalSearch_needs_a_sign_in_and_finds_the_term_in_the_registered_types_up_to_the_limit()
    {
        var term = "find-" + Guid.NewGuid().ToString("N")[..8];
        using (var database = new TestDatabase())
        {
            // Seven documents titled term-0 to term-6 share the search term.
            for (var i = 0; i < 7; i++)
                database.Documents.Add(new Document { Title = $"{term}-{i}", Pages = i });
            database.SaveChanges();
        }
        var user = ServerFixture.CreateUser();
        // Makes username a searched column of User; the search by the user's own name below relies
        // on it.
        GlobalSearchTypesManager.RegisterColumn("User", "username");
        using var anonymous = await fixture.ConnectAsync();
        // The anonymous socket gets -4, and the search is not run.
        Assert.Equal(-4, Status(await ServerFixture.SendAsync(anonymous, "GlobalSearch", new { searchTerm = term, types = new Dictionary<string, object> { ["Document"] = new { } } })));
        using var socket = await fixture.SignInAsync(user);

        // The Document entry adds its own condition and ordering on top of the term match; the
        // User entry adds nothing.
        var reply = await ServerFixture.SendAsync(socket, "GlobalSearch", new
        {
            searchTerm = term,
            types = new Dictionary<string, object>
            {
                ["Document"] = new
                {
                    conditions = new[] { new { field = "Title", @operator = "notEquals", value = term + "-6" } },
                    orderBy = new[] { new { field = "Title", direction = "DESC" } }
                },
                ["User"] = new { }
            }
        });
        var users = await ServerFixture.SendAsync(socket, "GlobalSearch", new { searchTerm = user.Username, types = new Dictionary<string, object> { ["User"] = new { } } });
        var two = await ServerFixture.SendAsync(socket, "GlobalSearch", new { searchTerm = term, limit = 2, types = new Dictionary<string, object> { ["Document"] = new { } } });

        var titles = reply.GetProperty("data").GetProperty("Document").EnumerateArray().Select(d => d.GetProperty("Title").GetString()).ToArray();
        // Trace: notEquals drops term-6, leaving six matches; Title DESC puts term-5 first. With
        // no limit given only five come back (term-5 to term-1), while count still reports six.
        Assert.Equal(Enumerable.Range(1, 5).Select(i => $"{term}-{6 - i}"), titles);
        // No username contains the term, so User has an empty list and adds nothing to the count.
        Assert.Empty(reply.GetProperty("data").GetProperty("User").EnumerateArray());
        Assert.Equal(6, reply.GetProperty("count").GetInt64());
        // With limit 2 only two documents return, yet count reports all seven matches.
        Assert.Equal((2, 7L), (two.GetProperty("data").GetProperty("Document").GetArrayLength(), two.GetProperty("count").GetInt64()));
        Assert.Equal(user.Username, users.GetProperty("data").GetProperty("User")[0].GetProperty("username").GetString());
    }
}
