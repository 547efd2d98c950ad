/*
 * Performs a single request-response exchange per call. It opens a new pipe on the local machine,
 * writes one IpcRequest frame and reads one IpcResponse frame, and the pipe is disposed when the
 * call ends.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace WechatGateway.Ipc;

public sealed class NamedPipeJsonClient
{
    private readonly string pipeName;

    public NamedPipeJsonClient(string pipeName)
    {
        this.pipeName = pipeName;
    }

    public async Task<IpcResponse> SendAsync(
        string messageType,
        object? payload,
        TimeSpan timeout,
        CancellationToken cancellationToken = default,
        string? messageId = null)
    {
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // One linked source bounds the connect, write and read together, so the timeout covers the
        // whole exchange and the caller's token can still cancel it.
        timeoutSource.CancelAfter(timeout);
        await using var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(timeoutSource.Token);
        var request = new IpcRequest(
            IpcConstants.ProtocolVersion,
            messageId ?? Guid.NewGuid().ToString("N"),
            messageType,
            DateTimeOffset.UtcNow,
            IpcJson.SerializeToElement(payload));
        await LengthPrefixedJsonProtocol.WriteAsync(pipe, request, timeoutSource.Token);
        return await LengthPrefixedJsonProtocol.ReadAsync<IpcResponse>(pipe, timeoutSource.Token);
    }
}
