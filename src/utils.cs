/*
 * Declares the event delegate types used by the connection code, plus a Stream extension that
 * reads an exact number of bytes or throws.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace GalneZa
{
    public delegate void ConnectedEvt(object sender, ConnectedEvtArgs e);
    public delegate void DisconnectEvt(object sender, DisconnectEvtArgs e);
    public delegate void ReceivedDanmakuEvt(object sender, ReceivedDanmakuArgs e);
    public delegate void LogMessageEvt(object sender, LogMessageArgs e);

    public static class utils
    {
        /// <summary>
        /// ReadAsync may return fewer bytes than asked for, so this loops and advances offset until
        /// count bytes are in. For example, count 16 filled as 10 then 6 completes. A zero-byte
        /// read means the stream ended, and it throws. A buffer of 16 with offset 4 and count 16
        /// fails the bounds check, since 20 &gt; 16.
        /// </summary>
        public static async Task ReadBAsync(this Stream stream, byte[] buffer, int offset, int count, CancellationToken ct)
        {
            if (offset + count > buffer.Length)
                throw new ArgumentException();
            int read = 0;
            while (read < count)
            {
                int chunk = await stream.ReadAsync(buffer, offset, count - read, ct);
                if (chunk == 0)
                    throw new ObjectDisposedException(null);
                read += chunk;
                offset += chunk;
            }
        }
    }
}
