/*
 * Checks ReadBAsync, which fills an exact count of bytes at an offset, against a stream that
 * returns short reads, one that ends early, and a range past the buffer.
 */
using GalneZa;
using Xunit;

namespace GalneZa.Tests;

public class ReadBAsyncTests
{
    /// <summary>Gives at most one byte a read, as a network stream may.</summary>
    private sealed class TrickleStream(byte[] data) : MemoryStream(data)
    {
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => base.ReadAsync(buffer, offset, Math.Min(count, 1), ct);
    }

    [Fact]
    public async Task ReadIsPutTogetherFromShortReadsAtTheOffset()
    {
        byte[] buffer = new byte[6];
        // One byte per read forces three reads: bytes 1, 2 and 3 land at indices 2 to 4, and byte
        // 4 stays in the stream.
        await new TrickleStream(new byte[] { 1, 2, 3, 4 }).ReadBAsync(buffer, 2, 3, CancellationToken.None);

        Assert.Equal(new byte[] { 0, 0, 1, 2, 3, 0 }, buffer);
    }

    [Fact]
    public async Task EarlyEndAndRangePastTheBufferThrow()
    {
        // A two-byte stream can't fill four bytes, which throws ObjectDisposedException; offset 2
        // plus count 3 runs past the four-byte buffer.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => new MemoryStream(new byte[2]).ReadBAsync(new byte[4], 0, 4, CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => new MemoryStream(new byte[8]).ReadBAsync(new byte[4], 2, 3, CancellationToken.None));
    }
}
