using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
namespace GalneZa
{
    public class ConnectedEvtArgs : EventArgs
    {
    }

    public class DisconnectEvtArgs : EventArgs
    {
    }

    public class ReceivedDanmakuArgs : EventArgs
    {
        // 0 a user entering, 1 a chat message, 2 a gift.
        public int type;
        public JObject msgObj;
    }

    public class LogMessageArgs : EventArgs
    {
    }

    /// <summary>
    /// Reads a room's messages from the service whose URL stands in the file configUrl: the body
    /// of a GET with roomid in its query is a stream of frames, each a 4-byte big-endian length
    /// and that many bytes of UTF-8 JSON. Events come on the thread that called ConnectAsync.
    /// </summary>
    public class DanmakuLoader
    {
        private readonly HttpClient client = new HttpClient();
        private HttpResponseMessage response;
        private CancellationTokenSource cts;

        public Exception Error;
        public event DisconnectEvt Disconnected;
        public event ReceivedDanmakuEvt ReceivedDanmaku;

        public async Task<bool> ConnectAsync(int roomId)
        {
            try
            {
                UriBuilder url = new UriBuilder(File.ReadAllText("configUrl").Trim());
                url.Query = "roomid=" + roomId;
                HttpResponseMessage resp = await client.GetAsync(url.Uri, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                Stream stream = await resp.Content.ReadAsStreamAsync();
                response = resp;
                cts = new CancellationTokenSource();
                ReceiveLoop(resp, stream, cts.Token);
                return true;
            }
            catch (Exception e)
            {
                Error = e;
                return false;
            }
        }

        /// <summary>
        /// Ends the open stream at once and raises nothing.
        /// </summary>
        public void Disconnect()
        {
            HttpResponseMessage resp = response;
            response = null;
            cts?.Cancel();
            // Disposing the response stops a pending read also where the token alone does not.
            resp?.Dispose();
        }

        private async void ReceiveLoop(HttpResponseMessage resp, Stream stream, CancellationToken ct)
        {
            byte[] head = new byte[4];
            try
            {
                while (true)
                {
                    await stream.ReadBAsync(head, 0, 4, ct);
                    byte[] body = new byte[head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3]];
                    await stream.ReadBAsync(body, 0, body.Length, ct);
                    JObject msgObj = JObject.Parse(Encoding.UTF8.GetString(body));
                    ReceivedDanmaku?.Invoke(this, new ReceivedDanmakuArgs { type = (int)msgObj["type"], msgObj = msgObj });
                }
            }
            catch (Exception e)
            {
                resp.Dispose();
                // A stream that Disconnect ended, or that a newer connection replaced, ends quietly.
                if (resp != response)
                    return;
                response = null;
                Error = e;
                Disconnected?.Invoke(this, new DisconnectEvtArgs());
            }
        }
    }
}
