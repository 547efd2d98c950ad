// Stand-in for the iLink (WeChat ClawBot) bot server, used for local runs and tests: hosts
// IlinkServer on http://127.0.0.1:PORT/ only. Usage:
//   WechatGateway.IlinkStub --port N [--long-poll-seconds S] [--exit-on-stdin-close]
// (N = 0 picks a free port). Prints "listening http://127.0.0.1:PORT/" once it accepts requests.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using WechatGateway.IlinkStub;

int requestedPort = 0;
double longPollSeconds = 35;
bool exitOnStdinClose = false;
try
{
    for (int i = 0; i < args.Length; i++)
    {
        switch (args[i])
        {
            case "--port": requestedPort = int.Parse(args[++i], CultureInfo.InvariantCulture); break;
            case "--long-poll-seconds": longPollSeconds = double.Parse(args[++i], CultureInfo.InvariantCulture); break;
            case "--exit-on-stdin-close": exitOnStdinClose = true; break;
            default: throw new ArgumentException($"unknown argument {args[i]}");
        }
    }
    if (requestedPort is < 0 or > 65535 || longPollSeconds < 0) throw new ArgumentException("bad port or wait");
}
catch (Exception ex) when (ex is ArgumentException or FormatException or IndexOutOfRangeException or OverflowException)
{
    Console.Error.WriteLine($"{ex.Message}\nusage: WechatGateway.IlinkStub --port N [--long-poll-seconds S] [--exit-on-stdin-close]");
    return 2;
}

HttpListener? listener = null;
int port = requestedPort;
for (int attempt = 0; listener is null; attempt++)
{
    if (requestedPort == 0)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
    }
    var candidate = new HttpListener();
    candidate.Prefixes.Add($"http://127.0.0.1:{port}/");
    try { candidate.Start(); listener = candidate; }
    catch (HttpListenerException) when (requestedPort == 0 && attempt < 10) { candidate.Close(); }
}

var server = new IlinkServer($"http://127.0.0.1:{port}/", TimeSpan.FromSeconds(longPollSeconds));
using var stop = new CancellationTokenSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
if (exitOnStdinClose)
    _ = Task.Run(() => { while (Console.In.ReadLine() is not null) { } stop.Cancel(); });
stop.Token.Register(() => { try { listener.Stop(); } catch (ObjectDisposedException) { } });

Console.Out.WriteLine($"listening http://127.0.0.1:{port}/");
Console.Out.Flush();

while (!stop.IsCancellationRequested)
{
    HttpListenerContext context;
    try { context = await listener.GetContextAsync(); }
    catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException or InvalidOperationException) { break; }
    _ = Task.Run(() => ServeAsync(context));
}
listener.Close();
return 0;

async Task ServeAsync(HttpListenerContext context)
{
    var request = context.Request;
    int status;
    JsonNode body;
    try
    {
        string text;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            text = await reader.ReadToEndAsync();
        (status, body) = await server.HandleAsync(request.HttpMethod, request.Url!.AbsolutePath, request.QueryString, request.Headers, text);
    }
    catch (Exception ex)
    {
        (status, body) = (500, new JsonObject { ["ok"] = false, ["error"] = ex.Message });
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
    catch (Exception) { context.Response.Abort(); } // the caller went away during a long poll
}
