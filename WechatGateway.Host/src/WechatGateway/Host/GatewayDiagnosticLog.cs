/*
 * Appends tab-separated diagnostic lines to one UTF-8 file per UTC day under a fixed directory.
 * There are three entry points: errors, plain events and connection-state changes. All three hold
 * the same lock, so appends from concurrent callers on one instance do not interleave, and each
 * creates the directory again before writing. Only errors are deduplicated: one component,
 * operation and exception category is written at most once per five-minute window. Any I/O failure
 * is swallowed.
 */
using System.Net.Http;
using System.Text;
using WechatGateway.ClawBot;

namespace WechatGateway.Host;

// Records failures that otherwise only surface as a restart. Timestamps are
// stored in UTC. The file keeps exception type and error codes only, never
// message bodies or keys.
public sealed class GatewayDiagnosticLog
{
    private static readonly TimeSpan DuplicateInterval = TimeSpan.FromMinutes(5);
    private readonly object _gate = new();
    /// <summary>
    /// Maps each "component|operation|category" key to the UTC time of its last successful write;
    /// it is read and written only under _gate.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastWrittenAt = [];
    private readonly string _directoryPath;

    public GatewayDiagnosticLog(string directoryPath)
    {
        // A relative path is resolved once, against the working directory at construction, so
        // later working-directory changes do not move the log.
        _directoryPath = Path.GetFullPath(directoryPath);
    }

    public void WriteError(string component, string operation, Exception exception)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(component);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentNullException.ThrowIfNull(exception);

        var category = FormatException(exception);
        // The category is part of the key, so Ilink errors differing only in errcode are logged
        // separately, while every TaskCanceledException collapses into one key.
        var duplicateKey = $"{component}|{operation}|{category}";
        var timestamp = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            // Example: a write at 10:00:00 is logged, a repeat at 10:04:59 is dropped, and one at
            // 10:05:00 is written because the difference is not less than the interval.
            if (_lastWrittenAt.TryGetValue(duplicateKey, out var lastWrittenAt) &&
                timestamp - lastWrittenAt < DuplicateInterval)
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(_directoryPath);
                var logPath = Path.Combine(
                    _directoryPath,
                    $"gateway-{timestamp:yyyyMMdd}.log");
                var line =
                    $"{timestamp:O}\t{component}\t{operation}\t{category}{Environment.NewLine}";
                // No byte-order mark is emitted, so each file is plain UTF-8.
                File.AppendAllText(logPath, line, new UTF8Encoding(false));
                // Recorded only after a successful append, so a failed write does not suppress the
                // next attempt.
                _lastWrittenAt[duplicateKey] = timestamp;
            }
            catch
            {
                // Diagnostics must never amplify the original gateway fault.
            }
        }
    }

    /// <summary>
    /// Not deduplicated: every call appends a line whose last column is the literal "event".
    /// </summary>
    public void WriteEvent(string component, string operation)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(component);
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);

        var timestamp = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_directoryPath);
                var logPath = Path.Combine(
                    _directoryPath,
                    $"gateway-{timestamp:yyyyMMdd}.log");
                var line =
                    $"{timestamp:O}\t{component}\t{operation}\tevent{Environment.NewLine}";
                File.AppendAllText(logPath, line, new UTF8Encoding(false));
            }
            catch
            {
                // Diagnostics must never amplify the original gateway fault.
            }
        }
    }

    public void WriteConnectionState(
        string component,
        string state,
        string reasonCode,
        int retryAttempt = 0)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(component);
        ArgumentException.ThrowIfNullOrWhiteSpace(state);
        ArgumentException.ThrowIfNullOrWhiteSpace(reasonCode);

        var timestamp = DateTimeOffset.UtcNow;
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(_directoryPath);
                var logPath = Path.Combine(
                    _directoryPath,
                    $"gateway-{timestamp:yyyyMMdd}.log");
                // The operation column is fixed to "state.changed", and the details go into the
                // fourth column, e.g. "state=X reason=Y retry=0".
                var line =
                    $"{timestamp:O}\t{component}\tstate.changed\t" +
                    $"state={state} reason={reasonCode} retry={retryAttempt}" +
                    Environment.NewLine;
                File.AppendAllText(logPath, line, new UTF8Encoding(false));
            }
            catch
            {
                // Diagnostics must never amplify the original gateway fault.
            }
        }
    }

    private static string FormatException(Exception exception)
    {
        // Arms are tested in order. The fallback uses the short type name, so same-named types
        // from different namespaces share a category.
        return exception switch
        {
            IlinkApiException api =>
                $"IlinkApiException operation={api.Operation} ret={api.ReturnCode} errcode={api.ErrorCode}",
            HttpRequestException http =>
                $"HttpRequestException hresult={http.HResult}",
            TaskCanceledException =>
                "TaskCanceledException",
            _ =>
                $"{exception.GetType().Name} hresult={exception.HResult}"
        };
    }
}
