/*
 * End-to-end tests for the HTTP server, the start-up of both servers, PDF printing and the Peppol
 * lookup. HTTP calls post a multipart form with "id" and "data" fields to a path that names the
 * handler. A single HttpServer starts on a free port the first time HttpUrl is read, and every
 * test in the class then uses it. The printing test runs the pdftotext tool, and the Peppol test
 * launches BillitApi.dll from the test output folder on its own port and points BILLIT_API_URL at
 * it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FENREVIA.Framework.Backend.RequestHandlers.Printing;
using Xunit;

namespace FENREVIA.Framework.Backend.Tests;

/// <summary>
/// HttpServer, PDF printing and the Peppol lookup through the Billit API stand-in.
/// </summary>
[Collection("Server")]
public class HttpPrintingPeppolTests(ServerFixture fixture)
{
    /// <summary>
    /// Lazy runs this start-up once. HTTP_HOST and HTTP_PORT are set before the server is built and
    /// started, and WaitForPort blocks until the port accepts connections.
    /// </summary>
    private static readonly Lazy<string> HttpUrl = new(() =>
    {
        var port = ServerFixture.FreePort();
        Environment.Set("HTTP_HOST", "127.0.0.1");
        Environment.Set("HTTP_PORT", port.ToString());
        new HttpServer<BaseDatabase>(typeof(ServerFixture).Assembly).Start();
        ServerFixture.WaitForPort(port);
        return $"http://127.0.0.1:{port}/";
    });

    private static readonly HttpClient Client = new();

    /// <summary>
    /// A null id or data leaves that field out, so tests can send requests missing either one.
    /// </summary>
    private static MultipartFormDataContent Form(string? id, string? data)
    {
        var form = new MultipartFormDataContent();
        if (id != null) form.Add(new StringContent(id), "id");
        if (data != null) form.Add(new StringContent(data), "data");
        return form;
    }

    [Fact]
    public async Task A_multipart_post_reaches_the_http_handler_with_its_dto_and_files()
    {
        var id = Guid.NewGuid();
        var form = Form(id.ToString(), "{\"text\":\"hello\"}");
        // A file part with a field name and a file name, which the handler echoes back as
        // "field:filename:body".
        form.Add(new ByteArrayContent("file body"u8.ToArray()), "attachment", "note.txt");

        var response = await Client.PostAsync(HttpUrl.Value + "UploadNote", form);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Each reply sets a SessionId cookie.
        Assert.Contains(response.Headers.GetValues("Set-Cookie"), cookie => cookie.StartsWith("SessionId="));
        var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal((id, "UploadNote"), (reply.GetProperty("id").GetGuid(), reply.GetProperty("name").GetString()));
        var data = reply.GetProperty("data");
        Assert.Equal("hello", data.GetProperty("text").GetString());
        Assert.Equal("attachment:note.txt:file body", data.GetProperty("files")[0].GetString());
        Assert.Equal("fenrevia_framework_tests", data.GetProperty("database").GetString());
    }

    [Fact]
    public async Task Http_requests_are_refused_without_id_data_or_name_and_answer_options_and_raw_handlers()
    {
        // The four refused cases are no id, no data, an id that is not a GUID, and data that is
        // not JSON. Each gets 400 with an InvalidRequest body.
        foreach (var (id, data) in new[] { ((string?)null, "{}"), (Guid.NewGuid().ToString(), null), ("not-a-guid", "{}"), (Guid.NewGuid().ToString(), "{not json") })
        {
            var refused = await Client.PostAsync(HttpUrl.Value + "UploadNote", Form(id, data));
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Contains("\"error\":\"InvalidRequest\"", await refused.Content.ReadAsStringAsync());
        }
        // A path with no handler name is also refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsync(HttpUrl.Value, Form(Guid.NewGuid().ToString(), "{}"))).StatusCode);

        // An OPTIONS preflight gets 200 and allows every origin.
        var options = await Client.SendAsync(new HttpRequestMessage(HttpMethod.Options, HttpUrl.Value + "UploadNote"));
        Assert.Equal(HttpStatusCode.OK, options.StatusCode);
        Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());

        // DownloadNote answers with a raw body instead of the JSON envelope.
        var raw = await Client.PostAsync(HttpUrl.Value + "DownloadNote", Form(Guid.NewGuid().ToString(), "{}"));
        Assert.Equal("raw note", await raw.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Servers_retry_a_busy_port_stay_stopped_and_never_start_without_their_certificate()
    {
        // Both ports are held by listeners before the servers start, so their first bind fails.
        // After the listeners are released a second later, WaitForPort shows that both servers
        // bound on a retry.
        int httpPort = ServerFixture.FreePort(), webSocketPort = ServerFixture.FreePort();
        var busy = new[] { new TcpListener(IPAddress.Loopback, httpPort), new TcpListener(IPAddress.Loopback, webSocketPort) };
        foreach (var listener in busy)
            listener.Start();
        Environment.Set("HTTP_HOST", "127.0.0.1");
        Environment.Set("HTTP_PORT", httpPort.ToString());
        var httpServer = new HttpServer<BaseDatabase>(typeof(ServerFixture).Assembly);
        httpServer.Start();
        Environment.Set("WEBSOCKET_PORT", webSocketPort.ToString());
        new WebSocketServer<BaseDatabase>(typeof(ServerFixture).Assembly).Start();
        await Task.Delay(1000);
        foreach (var listener in busy)
            listener.Stop();

        ServerFixture.WaitForPort(httpPort);
        ServerFixture.WaitForPort(webSocketPort);
        var reply = await Client.PostAsync($"http://127.0.0.1:{httpPort}/UploadNote", Form(Guid.NewGuid().ToString(), "{}"));
        Assert.Equal(HttpStatusCode.OK, reply.StatusCode);
        // A second after Stop, connections are refused, so a stopped server does not bind the port
        // again.
        httpServer.Stop();
        await Task.Delay(1000);
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", httpPort));

        var securePort = ServerFixture.FreePort();
        Environment.Set("WEBSOCKET_PORT", securePort.ToString());
        // With a missing certificate file, the WebSocket server never listens. The setting is
        // cleared in finally so servers started later do not look for it.
        Environment.Set("WEBSOCKET_CERT_FILE", "missing-certificate.pfx");
        try
        {
            new WebSocketServer<BaseDatabase>(typeof(ServerFixture).Assembly).Start();
            await Task.Delay(2000);
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", securePort));
        }
        finally
        {
            Environment.Set("WEBSOCKET_CERT_FILE", "");
        }
    }

    [Fact]
    public async Task The_query_string_picks_the_database_of_the_request()
    {
        using (var database = new BaseDatabase())
            database.ExecuteNonQuery("CREATE DATABASE IF NOT EXISTS fenrevia_framework_tests_alt");

        var response = await Client.PostAsync(HttpUrl.Value + "UploadNote?APP_DB_DATABASE-BACKEND=fenrevia_framework_tests_alt", Form(Guid.NewGuid().ToString(), "{}"));

        var data = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("data");
        Assert.Equal("fenrevia_framework_tests_alt", data.GetProperty("database").GetString());
    }

    [Fact]
    public async Task PrintQuestModel_gives_a_pdf_with_one_page_per_element()
    {
        using var socket = await fixture.ConnectAsync();

        var reply = await ServerFixture.SendAsync(socket, "PrintQuestModel", new { pages = new[] { new { text = "First page" }, new { text = "Second page" } } });
        // An empty page list is answered with the EmptyContent status instead of a PDF.
        var empty = await ServerFixture.SendAsync(socket, "PrintQuestModel", new { pages = Array.Empty<object>() });

        Assert.Equal((int)PrintQuestModelStatus.EmptyContent, empty.GetProperty("status").GetInt32());
        var url = reply.GetProperty("pdfBase64Url").GetString()!;
        Assert.StartsWith("data:application/pdf;base64,", url);
        var file = Path.GetTempFileName();
        // Keeps only the base64 text after the first comma of the data URL.
        await File.WriteAllBytesAsync(file, Convert.FromBase64String(url[(url.IndexOf(',') + 1)..]));
        using var pdftotext = Process.Start(new ProcessStartInfo("pdftotext", [file, "-"]) { RedirectStandardOutput = true })!;
        // pdftotext separates pages with form feeds, and RemoveEmptyEntries drops the empty piece
        // after the last page.
        var pages = (await pdftotext.StandardOutput.ReadToEndAsync()).Split('\f', StringSplitOptions.RemoveEmptyEntries);
        await pdftotext.WaitForExitAsync();
        File.Delete(file);
        Assert.Equal(new[] { "First page", "Second page" }, pages.Select(page => page.Trim()));
    }

    [Fact]
    public async Task GetPeppolParticipantInfo_asks_the_billit_api_with_the_api_key()
    {
        var port = ServerFixture.FreePort();
        // The API runs as a separate process on a free port and is killed in finally.
        using var billit = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "BillitApi.dll"), port.ToString()])
        {
            RedirectStandardOutput = true
        })!;
        try
        {
            ServerFixture.WaitForPort(port);
            Environment.Set("BILLIT_API_URL", $"http://127.0.0.1:{port}");
            Environment.Set("BILLIT_API_KEY", "test-key");
            using var socket = await fixture.ConnectAsync();

            // The spaced and dotted input is answered with the identifier "0208:0437299999", so
            // separators and the BE prefix are removed before the lookup.
            var info = await ServerFixture.SendAsync(socket, "GetPeppolParticipantInfo", new { vatOrBce = "BE 0437.299.999" });
            Assert.True(info.GetProperty("registered").GetBoolean());
            Assert.Equal("0208:0437299999", info.GetProperty("identifier").GetString());
            var unknown = await ServerFixture.SendAsync(socket, "GetPeppolParticipantInfo", new { vatOrBce = "BE0999999999" });
            Assert.False(unknown.GetProperty("registered").GetBoolean());
        }
        finally
        {
            billit.Kill();
        }
    }
}
