using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using WechatGateway.Core;
using WechatGateway.Ipc;
using WechatGateway.Storage;

namespace WechatGateway.Tests;

/// <summary>
/// Pipe names are fixed machine-wide and the Host runs once per machine, so every test that starts
/// a process or opens a pipe joins this collection and runs alone.
/// </summary>
[CollectionDefinition("Processes", DisableParallelization = true)]
public sealed class ProcessCollection;

/// <summary>
/// A built executable of the solution (the Host or a stand-in), copied beside the tests by its
/// project reference, started with its own environment; killed on dispose.
/// </summary>
public sealed class ChildProcess : IAsyncDisposable
{
    private readonly List<string> output = [];

    private ChildProcess(Process process) => Process = process;

    public Process Process { get; }

    public string Output { get { lock (output) return string.Join('\n', output); } }

    public static string PathOf(string executable) => Path.Combine(AppContext.BaseDirectory, executable);

    /// <summary>
    /// Starts the executable and waits for an output line that isReady accepts; returns that line.
    /// </summary>
    public static async Task<(ChildProcess Process, string ReadyLine)> StartAsync(
        string executable,
        Func<string, bool> isReady,
        IReadOnlyDictionary<string, string?>? environment = null,
        params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(PathOf(executable))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        foreach (var (name, value) in environment ?? new Dictionary<string, string?>()) startInfo.Environment[name] = value;
        var ready = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var child = new ChildProcess(new Process { StartInfo = startInfo, EnableRaisingEvents = true });
        void OnLine(object _, DataReceivedEventArgs line)
        {
            if (line.Data is null) return;
            lock (child.output) child.output.Add(line.Data);
            if (isReady(line.Data)) ready.TrySetResult(line.Data);
        }

        child.Process.OutputDataReceived += OnLine;
        child.Process.ErrorDataReceived += OnLine;
        child.Process.Exited += (_, _) => ready.TrySetException(new InvalidOperationException($"{executable} exited early:\n{child.Output}"));
        child.Process.Start();
        child.Process.BeginOutputReadLine();
        child.Process.BeginErrorReadLine();
        var readyLine = await ready.Task.WaitAsync(TimeSpan.FromSeconds(60));
        return (child, readyLine);
    }

    /// <summary>
    /// Runs the executable to its end; returns its exit code and everything it printed.
    /// </summary>
    public static async Task<(int ExitCode, string Output)> RunAsync(
        string executable,
        IReadOnlyDictionary<string, string?>? environment = null,
        params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(PathOf(executable)) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        foreach (var (name, value) in environment ?? new Dictionary<string, string?>()) startInfo.Environment[name] = value;
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output + await error);
    }

    public async Task<int> WaitForExitAsync(TimeSpan timeout)
    {
        using var cancellation = new CancellationTokenSource(timeout);
        await Process.WaitForExitAsync(cancellation.Token);
        return Process.ExitCode;
    }

    public async ValueTask DisposeAsync()
    {
        if (!Process.HasExited)
        {
            Process.Kill(entireProcessTree: true);
            await Process.WaitForExitAsync();
        }

        Process.Dispose();
    }
}

/// <summary>
/// One Host run with its own data folder (LocalApplicationData is XDG_DATA_HOME here), pointed at
/// an iLink stand-in.
/// </summary>
public sealed class HostRun
{
    /// <summary>
    /// Starts an iLink stand-in on a free port; returns it with its base URL.
    /// </summary>
    public static async Task<(ChildProcess Process, string BaseUrl)> StartIlinkAsync(params string[] arguments)
    {
        var (ilink, line) = await ChildProcess.StartAsync(
            "WechatGateway.IlinkStub", line => line.StartsWith("listening ", StringComparison.Ordinal), null, ["--port", "0", .. arguments]);
        return (ilink, line["listening ".Length..]);
    }

    public HostRun(string ilinkBaseUrl)
    {
        IlinkBaseUrl = ilinkBaseUrl;
        DataHome = Directory.CreateTempSubdirectory("wechatgateway-test-").FullName;
    }

    public string IlinkBaseUrl { get; }

    public string DataHome { get; }

    public string RootDirectory => Path.Combine(DataHome, "WechatGateway");

    public Dictionary<string, string?> Environment { get; } = new();

    public async Task<ChildProcess> StartAsync(params string[] arguments)
    {
        var environment = new Dictionary<string, string?>(Environment)
        {
            ["XDG_DATA_HOME"] = DataHome,
            ["WECHAT_GATEWAY_ILINK_BASE_URL"] = IlinkBaseUrl
        };
        var (host, _) = await ChildProcess.StartAsync(
            "WechatGateway.Host", line => line.EndsWith(" started.", StringComparison.Ordinal), environment, arguments);
        return host;
    }

    public static Task<IpcResponse> ControlAsync(string type, object? payload = null) =>
        new NamedPipeJsonClient(IpcConstants.ControlPipeName).SendAsync(type, payload, TimeSpan.FromSeconds(30));

    public static Task<IpcResponse> ToolAsync(string type, object? payload = null, string? messageId = null) =>
        new NamedPipeJsonClient(IpcConstants.ToolPipeName).SendAsync(type, payload, TimeSpan.FromSeconds(60), messageId: messageId);

    /// <summary>
    /// Polls until the condition holds or the time runs out; returns the last value seen.
    /// </summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> read, Func<T, bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = await read();
            if (condition(value) || DateTime.UtcNow > deadline) return value;
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// The Host's status, from the control pipe or (toolPipe) the tool pipe.
    /// </summary>
    public static async Task<GatewayStatus> StatusAsync(bool toolPipe = false)
    {
        var response = toolPipe ? await ToolAsync("push.status") : await ControlAsync("status.get");
        Assert.True(response.Success, response.Error?.Message);
        return response.Payload.Deserialize<GatewayStatus>(IpcJson.Options)!;
    }

    /// <summary>
    /// A control call of the iLink stand-in at baseUrl (the WeChat user's side): POSTs the body, or
    /// GETs without one; returns the answer, which must be a success.
    /// </summary>
    public static async Task<JsonNode> IlinkAsync(string baseUrl, string path, object? body = null)
    {
        using var http = new HttpClient { BaseAddress = new Uri(baseUrl) };
        using var response = body is null ? await http.GetAsync(path) : await http.PostAsJsonAsync(path, body);
        var answer = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, answer);
        return JsonNode.Parse(answer)!;
    }

    /// <summary>
    /// Saves a fresh paid account session, which grants the relay.
    /// </summary>
    public void Pay() => new ClientEntitlementStore(RootDirectory).Save(
        new ClientAccountSession("token", "user@example.com", "pro", 30, DateTimeOffset.UtcNow.AddDays(30), DateTimeOffset.UtcNow));

    /// <summary>
    /// Binds a bot as the WeChat user userId would (binding.start, scan, confirm); returns once the
    /// Host reports it bound and online.
    /// </summary>
    public async Task BindAsync(string userId)
    {
        Assert.True((await ControlAsync("binding.start")).Success);
        await IlinkAsync(IlinkBaseUrl, "control/scan", new { });
        await IlinkAsync(IlinkBaseUrl, "control/confirm", new { user_id = userId });
        var status = await EventuallyAsync(() => StatusAsync(), status => status.IsBound && status.ClawBot == ConnectionState.Online);
        Assert.True(status.IsBound && status.ClawBot == ConnectionState.Online, $"not bound: {status}");
    }
}
