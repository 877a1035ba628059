/*
 * Shared setup for every test in the Server collection: xUnit builds one instance and passes it to
 * those test classes. It registers the test assembly's types with the advanced-request and
 * global-search registries and recreates the database from TestDatabase's model, so the tables of
 * both contexts exist. It then starts one WebSocket server per context type, each on its own free
 * loopback port. Tests get sockets from ConnectAsync or SignInAsync and exchange {id, name, data}
 * messages through SendAsync; CreateUser gives every user the shared password.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using FENREVIA.Framework.Backend.AdvancedRequests;
using FENREVIA.Framework.Backend.Models;
using FENREVIA.Framework.Backend.RequestHandlers;
using FENREVIA.Framework.Backend.Services;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// One database for all tests, recreated with the test models, and two WebSocket servers on free
/// ports: one on BaseDatabase, one on the caller's TestDatabase.
/// </summary>
public class ServerFixture
{
    public const string Password = "Secret-123";

    public WebSocketServer<BaseDatabase> Server { get; }
    public int WebSocketPort { get; }
    public WebSocketServer<TestDatabase> CallerServer { get; }
    public int CallerWebSocketPort { get; }

    public ServerFixture()
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Evaluation;
        TypesManager.Initialize(typeof(ServerFixture).Assembly);
        GlobalSearchTypesManager.Init(typeof(ServerFixture).Assembly);
        using (var database = new TestDatabase())
        {
            // Deleting first leaves no rows from an earlier run, and creating from TestDatabase, a
            // BaseDatabase with Documents added, yields every table that both servers use.
            database.Database.EnsureDeleted();
            database.Database.EnsureCreated();
        }

        // Both servers share the IP setting, while WEBSOCKET_PORT is set just before each one
        // starts.
        Environment.Set("WEBSOCKET_IP", "127.0.0.1");
        WebSocketPort = FreePort();
        Server = new WebSocketServer<BaseDatabase>(typeof(ServerFixture).Assembly);
        Start(Server.Start, WebSocketPort);
        CallerWebSocketPort = FreePort();
        CallerServer = new WebSocketServer<TestDatabase>(typeof(ServerFixture).Assembly);
        Start(CallerServer.Start, CallerWebSocketPort);
    }

    /// <summary>
    /// The order matters: set the port, start the server, then wait until it accepts connections,
    /// so no test connects too early.
    /// </summary>
    private static void Start(Action start, int port)
    {
        Environment.Set("WEBSOCKET_PORT", port.ToString());
        start();
        WaitForPort(port);
    }

    /// <summary>
    /// Binding to port 0 lets the system pick an unused port, which is read back and then released
    /// for a server to take.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Tries a TCP connect up to 100 times, 100 ms apart, about ten seconds in all, and throws
    /// TimeoutException if none succeeds.
    /// </summary>
    public static void WaitForPort(int port)
    {
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException($"Nothing listens on port {port}");
    }

    public async Task<ClientWebSocket> ConnectAsync(bool callerDatabase = false)
    {
        var socket = new ClientWebSocket();
        var port = callerDatabase ? CallerWebSocketPort : WebSocketPort;
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None);
        return socket;
    }

    /// <summary>
    /// Sends {id, name, data} and returns the whole reply.
    /// </summary>
    public static async Task<JsonElement> SendRawAsync(ClientWebSocket socket, string text)
    {
        await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        // Receives into a 64 KiB buffer and appends fragments until EndOfMessage, so a longer
        // reply arrives whole; the 30-second token ends the wait for a reply that never comes.
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, timeout.Token);
            message.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return JsonDocument.Parse(message.ToArray()).RootElement;
    }

    /// <summary>
    /// Tags the request with a fresh id and checks that the reply echoes it, so a reply meant for
    /// another request fails the test; only the data part is returned.
    /// </summary>
    public static async Task<JsonElement> SendAsync(ClientWebSocket socket, string name, object data)
    {
        var id = Guid.NewGuid();
        var reply = await SendRawAsync(socket, JsonSerializer.Serialize(new { id, name, data }));
        Assert.Equal(id, reply.GetProperty("id").GetGuid());
        return reply.GetProperty("data");
    }

    public static User CreateUser(bool isAdmin = false, UserProfile? profile = null, string[]? permissions = null)
    {
        using var database = new BaseDatabase();
        // A random 12-hex-digit suffix keeps usernames and emails unique among tests that share
        // the database.
        var name = "user-" + Guid.NewGuid().ToString("N")[..12];
        var user = new User
        {
            Username = name,
            Email = name + "@example.org",
            Name = "User " + name,
            Password = AuthService.EncryptPassword(Password),
            IsAdmin = isAdmin,
            Profile = profile,
            Permissions = permissions ?? []
        };
        database.Users.Add(user);
        database.SaveChanges();
        return user;
    }

    /// <summary>
    /// A new connection signed in as the given user.
    /// </summary>
    public async Task<ClientWebSocket> SignInAsync(User user, bool callerDatabase = false)
    {
        var socket = await ConnectAsync(callerDatabase);
        var reply = await SendAsync(socket, "Login", new { username = user.Username, password = Password });
        // Fails the test at once unless sign-in succeeds, so callers always get an authenticated
        // connection.
        Assert.Equal((int)LoginStatus.Success, reply.GetProperty("status").GetInt32());
        return socket;
    }
}

/// <summary>
/// Ties the collection name used by the test classes to this fixture, so they share one instance
/// and xUnit does not run them in parallel with each other.
/// </summary>
[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>
{
}
