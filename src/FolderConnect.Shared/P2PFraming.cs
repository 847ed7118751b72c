using System.Buffers.Binary;
using System.Text.Json;

namespace FolderConnect.Shared;

/// <summary>
/// One message a frame: a 4-byte big-endian length, then that many bytes of UTF-8 JSON. Raw file
/// bytes follow some frames on the same stream, so a read takes exactly one frame and no more.
/// </summary>
public static class P2PFraming
{
    public static async Task WriteMessageAsync<T>(Stream stream, T message, CancellationToken ct = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        // Header and body go out in one write, so TLS sends them as one record.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<T> ReadMessageAsync<T>(Stream stream, CancellationToken ct = default)
    {
        // ReadExactlyAsync throws EndOfStreamException when the stream ends first.
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var body = new byte[BinaryPrimitives.ReadInt32BigEndian(header)];
        await stream.ReadExactlyAsync(body, ct);
        return JsonSerializer.Deserialize<T>(body)!;
    }
}
