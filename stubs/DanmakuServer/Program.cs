// A stand-in for the live platform's room-message service, which can't be had here; it is not
// that service. It answers each GET on the prefix given as its first argument with a stream that
// it holds open for the room named by the query's roomid, and sends each line of its standard
// input, "<roomId> <json>", as one frame (a 4-byte big-endian length, then the UTF-8 JSON) to that
// room's open streams. It stops when its standard input ends.
// HttpListener can't send a response's headers before its first body bytes on every platform, so
// the few lines of HTTP/1.1 that the stream needs are written here over a TcpListener.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;

Uri prefix = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:8010/");
var rooms = new Dictionary<string, List<Stream>>();
var listener = new TcpListener(Dns.GetHostAddresses(prefix.Host)[0], prefix.Port);
listener.Start();
Console.WriteLine("listening on " + prefix);

_ = Task.Run(async () =>
{
    while (true)
    {
        TcpClient client = await listener.AcceptTcpClientAsync();
        NetworkStream stream = client.GetStream();
        var reader = new StreamReader(stream, Encoding.ASCII);
        // The request line, "GET <target> HTTP/1.1", then headers up to an empty line.
        string target = (reader.ReadLine() ?? "").Split(' ').ElementAtOrDefault(1) ?? "/";
        while (!string.IsNullOrEmpty(reader.ReadLine())) { }
        string room = HttpUtility.ParseQueryString(new Uri(prefix, target).Query)["roomid"] ?? "";
        lock (rooms)
        {
            if (!rooms.TryGetValue(room, out var streams))
                rooms[room] = streams = new List<Stream>();
            streams.Add(stream);
            // The body has no length: it runs until the connection closes.
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n"));
        }
    }
});

string? line;
while ((line = Console.ReadLine()) != null)
{
    int space = line.IndexOf(' ');
    if (space < 0)
        continue;
    byte[] body = Encoding.UTF8.GetBytes(line[(space + 1)..]);
    byte[] frame = new byte[4 + body.Length];
    BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
    body.CopyTo(frame, 4);
    lock (rooms)
    {
        // A stream whose client has gone is dropped.
        if (rooms.TryGetValue(line[..space], out var streams))
            streams.RemoveAll(s => { try { s.Write(frame); return false; } catch (Exception) { return true; } });
    }
}
