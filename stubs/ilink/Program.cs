// Stand-in for the iLink (WeChat ClawBot) bot server, used for local runs and tests: hosts
// IlinkServer on http://127.0.0.1:PORT/ only. Usage:
//   WechatGateway.IlinkStub --port N [--long-poll-seconds S]
// (N = 0 picks a free port). Prints "listening http://127.0.0.1:PORT/" once it accepts requests.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using WechatGateway.IlinkStub;

var port = int.Parse(Option("--port") ?? "0", CultureInfo.InvariantCulture);
if (port == 0)
{
    using var probe = new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    port = ((IPEndPoint)probe.LocalEndpoint).Port;
}

var url = $"http://127.0.0.1:{port}/";
var listener = new HttpListener();
listener.Prefixes.Add(url);
listener.Start();
var server = new IlinkServer(url, TimeSpan.FromSeconds(double.Parse(Option("--long-poll-seconds") ?? "35", CultureInfo.InvariantCulture)));
Console.WriteLine($"listening {url}");
while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(() => ServeAsync(context));
}

string? Option(string name) => args.SkipWhile(arg => arg != name).ElementAtOrDefault(1);

async Task ServeAsync(HttpListenerContext context)
{
    var request = context.Request;
    int status;
    JsonNode body;
    try
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        (status, body) = await server.HandleAsync(request.HttpMethod, request.Url!.AbsolutePath, request.QueryString, request.Headers, await reader.ReadToEndAsync());
    }
    catch (Exception ex)
    {
        (status, body) = (500, new JsonObject { ["error"] = ex.Message });
    }

    try
    {
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }
    catch (Exception)
    {
        context.Response.Abort(); // the caller went away during a long poll
    }
}
