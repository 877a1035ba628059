// Stand-in for the Billit API, which cannot be reached from here. It answers
// GET /v1/peppol/participantInformation/{VAT or CBE} from registry.txt beside it (one Belgian
// enterprise number a line) and refuses requests without an ApiKey header with 401.
// Usage: dotnet run --project stubs/BillitApi -- [port]   (port 5080 by default, on 127.0.0.1)
using System.Net;
using System.Text.Json;

const string Route = "/v1/peppol/participantInformation/";

var port = args.Length > 0 ? args[0] : "5080";
var registry = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "registry.txt"))
    .Where(line => line.Trim().Length > 0 && !line.TrimStart().StartsWith('#'))
    .Select(EnterpriseNumber)
    .ToHashSet();

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Billit API stand-in listening on http://127.0.0.1:{port}/");

while (true)
{
    var context = listener.GetContext();
    var response = context.Response;
    var path = context.Request.Url!.AbsolutePath;
    if (string.IsNullOrEmpty(context.Request.Headers["ApiKey"]))
    {
        response.StatusCode = 401;
    }
    else if (context.Request.HttpMethod != "GET" || !path.StartsWith(Route, StringComparison.OrdinalIgnoreCase))
    {
        response.StatusCode = 404;
    }
    else
    {
        var number = EnterpriseNumber(Uri.UnescapeDataString(path[Route.Length..]));
        var registered = registry.Contains(number);
        var body = JsonSerializer.SerializeToUtf8Bytes(new { Registered = registered, Identifier = registered ? "0208:" + number : null });
        response.ContentType = "application/json";
        response.OutputStream.Write(body);
    }
    response.Close();
}

// "BE 0437.299.999", "BE0437299999" and "0437299999" are one enterprise number: its ten digits.
static string EnterpriseNumber(string vatOrCbe)
{
    var digits = new string(vatOrCbe.Where(char.IsAsciiDigit).ToArray());
    return digits.Length == 9 ? "0" + digits : digits;
}
