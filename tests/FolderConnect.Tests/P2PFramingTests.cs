/*
 * Writes one frame followed by three raw bytes to a memory stream, then checks that a read takes
 * only the frame and leaves those bytes.
 */
using FolderConnect.Shared;

namespace FolderConnect.Tests;

public sealed class P2PFramingTests
{
    [Fact]
    public async Task ReadTakesOneFrameAndEndsWithEndOfStream()
    {
        var stream = new MemoryStream();
        await P2PFraming.WriteMessageAsync(stream, new P2PResponse(true, Length: 3));
        // Raw file bytes follow a frame on the same stream.
        stream.Write("xyz"u8);
        stream.Position = 0;

        Assert.Equal(new P2PResponse(true, Length: 3), await P2PFraming.ReadMessageAsync<P2PResponse>(stream));
        var raw = new byte[4];
        // Only three bytes remain, so Read fills three of the four and the slice is "xyz".
        Assert.Equal("xyz"u8.ToArray(), raw[..stream.Read(raw)]);
        await Assert.ThrowsAsync<EndOfStreamException>(() => P2PFraming.ReadMessageAsync<P2PResponse>(stream));
    }
}
