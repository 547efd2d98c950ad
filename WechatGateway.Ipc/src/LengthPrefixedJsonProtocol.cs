/*
 * Frames JSON messages on a stream as a 4-byte little-endian length followed by UTF-8 JSON. Both
 * directions enforce the same size limit, so a frame that one side could not read is refused
 * before it is sent. Frames must be written and read in matching order on the same stream.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;

namespace WechatGateway.Ipc;

public static class LengthPrefixedJsonProtocol
{
    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(message, IpcJson.Options);
        if (payload.Length > IpcConstants.MaximumFrameBytes)
        {
            throw new InvalidDataException($"IPC frame is {payload.Length} bytes; maximum is {IpcConstants.MaximumFrameBytes}.");
        }

        var length = new byte[4];
        // For example, a 300-byte payload writes the header bytes 2C 01 00 00 before the payload,
        // and the flush sends both.
        BinaryPrimitives.WriteInt32LittleEndian(length, payload.Length);
        await stream.WriteAsync(length, cancellationToken);
        await stream.WriteAsync(payload, cancellationToken);
        await stream.FlushAsync(cancellationToken);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var length = new byte[4];
        await stream.ReadExactlyAsync(length, cancellationToken);
        var frameLength = BinaryPrimitives.ReadInt32LittleEndian(length);
        // Zero, negative or oversized lengths are rejected before the buffer is allocated, so a
        // corrupt header cannot request a huge array.
        if (frameLength <= 0 || frameLength > IpcConstants.MaximumFrameBytes)
        {
            throw new InvalidDataException($"Invalid IPC frame length: {frameLength}.");
        }

        var payload = new byte[frameLength];
        await stream.ReadExactlyAsync(payload, cancellationToken);
        // A JSON literal null deserializes to null and is raised as an error rather than returned.
        return JsonSerializer.Deserialize<T>(payload, IpcJson.Options)
            ?? throw new InvalidDataException("IPC frame contained no JSON message.");
    }
}
