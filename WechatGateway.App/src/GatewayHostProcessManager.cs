using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using WechatGateway.Ipc;

namespace WechatGateway.App;

/// <summary>Starts the resident Host beside the App when it does not answer, and waits for it to answer or to stop.</summary>
internal static class GatewayHostProcessManager
{
    /// <summary>
    /// Serializes callers of EnsureRunningAsync so two overlapping calls cannot each see no answer
    /// and both start a Host.
    /// </summary>
    private static readonly SemaphoreSlim StartLock = new(1, 1);

    /// <summary>Only when the Host does not answer, starts the Host executable found on disk as a child process of this user.</summary>
    public static async Task<GatewayHostStartResult> EnsureRunningAsync()
    {
        await StartLock.WaitAsync();
        try
        {
            // A Host that is already running is not restarted; the App keeps talking to it.
            if (await IsResponsiveAsync())
            {
                return new GatewayHostStartResult(true, LocalizationManager.Get("Host.Running"));
            }

            var executablePath = FindHostExecutable();
            if (executablePath is null)
            {
                return new GatewayHostStartResult(false, LocalizationManager.Get("Host.Missing"));
            }

            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = Path.GetDirectoryName(executablePath),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                // `--parent-pid` ends the Host with the App; a Host started without it watches no parent.
                startInfo.ArgumentList.Add("--parent-pid");
                startInfo.ArgumentList.Add(Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
                // The returned Process is released at once; readiness is judged only by the pipe
                // answering, not by the process object.
                Process.Start(startInfo)?.Dispose();
            }
            catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                return new GatewayHostStartResult(false, LocalizationManager.Format("Host.StartFailed", exception.Message));
            }

            // Total wait after starting the process is 10 seconds; each probe itself may take up
            // to 500 ms, so the real wait can run slightly past 10 seconds.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                while (!timeout.IsCancellationRequested)
                {
                    if (await IsResponsiveAsync())
                    {
                        return new GatewayHostStartResult(true, LocalizationManager.Get("Host.Started"));
                    }

                    // Polls every 200 ms; cancellation of this delay ends the loop and falls
                    // through to the timeout result.
                    await Task.Delay(200, timeout.Token);
                }
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
            }

            return new GatewayHostStartResult(false, LocalizationManager.Get("Host.Timeout"));
        }
        finally
        {
            StartLock.Release();
        }
    }

    /// <summary>After the Host is told to end, waits until its pipe stops answering, so a restart does not race it.</summary>
    public static async Task<bool> WaitUntilStoppedAsync(TimeSpan timeout)
    {
        using var timeoutSource = new CancellationTokenSource(timeout);
        try
        {
            // Returns true as soon as one probe gets no answer, so a Host that is still shutting
            // down but already closed its pipe counts as stopped.
            while (await IsResponsiveAsync())
            {
                await Task.Delay(100, timeoutSource.Token);
            }

            return true;
        }
        catch (OperationCanceledException) when (timeoutSource.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Any timeout, pipe I/O error or access denial counts as not responding; other exceptions
    /// propagate to the caller.
    /// </summary>
    private static async Task<bool> IsResponsiveAsync()
    {
        try
        {
            var response = await new NamedPipeJsonClient(IpcConstants.ControlPipeName)
                .SendAsync("status.get", new { }, TimeSpan.FromMilliseconds(500));
            return response.Success;
        }
        catch (Exception exception) when (exception is OperationCanceledException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string? FindHostExecutable()
    {
        // Search order: the environment variable, then a host subfolder, then beside the App; the
        // first existing file wins.
        foreach (var candidate in new[]
        {
            Environment.GetEnvironmentVariable("WECHAT_GATEWAY_HOST_PATH") ?? string.Empty,
            Path.Combine(AppContext.BaseDirectory, "host", "WechatGateway.Host.exe"),
            Path.Combine(AppContext.BaseDirectory, "WechatGateway.Host.exe")
        })
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        // Fallback for a build tree: from the App's output folder, climbs to the configuration
        // folder, then two more levels and one more to the workspace.
        var appOutputDirectory = new DirectoryInfo(AppContext.BaseDirectory);
        var configurationDirectory = appOutputDirectory.Parent;
        var appProjectDirectory = configurationDirectory?.Parent?.Parent;
        var workspaceDirectory = appProjectDirectory?.Parent;
        if (configurationDirectory is null || workspaceDirectory is null)
        {
            return null;
        }

        // Mirrors the App's own configuration and target folder names so the Host of the same
        // build flavour is chosen.
        var developmentHost = Path.Combine(
            workspaceDirectory.FullName,
            "WechatGateway.Host",
            "bin",
            configurationDirectory.Name,
            appOutputDirectory.Name,
            "WechatGateway.Host.exe");
        return File.Exists(developmentHost) ? Path.GetFullPath(developmentHost) : null;
    }
}
