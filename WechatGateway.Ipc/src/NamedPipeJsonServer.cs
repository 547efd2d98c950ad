using System.IO.Pipes;

namespace WechatGateway.Ipc;

/// <summary>
/// Serves one pipe name: each connection carries one request frame and gets one response frame.
/// Several connections are served at once until the token is cancelled.
/// </summary>
public sealed class NamedPipeJsonServer
{
    private readonly string pipeName;
    private readonly Func<IpcRequest, CancellationToken, Task<IpcResponse>> handler;

    public NamedPipeJsonServer(
        string pipeName,
        Func<IpcRequest, CancellationToken, Task<IpcResponse>> handler)
    {
        this.pipeName = pipeName;
        this.handler = handler;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var connections = new List<Task>();
        var waiting = CreatePipe();
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The spare instance keeps the name open while the accepted one is handed to its
                // connection, so a client arriving in between waits instead of being refused.
                var spare = CreatePipe();
                try
                {
                    await waiting.WaitForConnectionAsync(cancellationToken);
                }
                catch
                {
                    await spare.DisposeAsync();
                    throw;
                }

                connections.RemoveAll(connection => connection.IsCompleted);
                connections.Add(ServeAsync(waiting, cancellationToken));
                waiting = spare;
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            await waiting.DisposeAsync();
        }

        await Task.WhenAll(connections);
    }

    private NamedPipeServerStream CreatePipe() => new(
        pipeName,
        PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances,
        PipeTransmissionMode.Byte,
        PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken cancellationToken)
    {
        await using (pipe)
        {
            try
            {
                IpcResponse response;
                IpcRequest? request = null;
                try
                {
                    request = await LengthPrefixedJsonProtocol.ReadAsync<IpcRequest>(pipe, cancellationToken);
                    response = await handler(request, cancellationToken);
                }
                catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    response = request is null
                        ? IpcResponse.Fail(string.Empty, "INVALID_REQUEST", $"Unreadable IPC frame: {exception.Message}")
                        : IpcResponse.Fail(request.MessageId, "HOST_ERROR", exception.Message);
                }

                await LengthPrefixedJsonProtocol.WriteAsync(pipe, response, cancellationToken);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The client went away or the server is stopping; nothing is left to answer.
            }
        }
    }
}
