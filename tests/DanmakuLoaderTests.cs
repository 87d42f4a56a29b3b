using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GalneZa;
using Xunit;

namespace GalneZa.Tests;

/// <summary>
/// Room mode against the stand-in service; the loader reads configUrl from the working directory.
/// </summary>
public class DanmakuLoaderTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>The stand-in service in its own process, on a free port, named in configUrl.</summary>
    private sealed class Service : IDisposable
    {
        private readonly Process process;

        public Service()
        {
            string url = "http://127.0.0.1:" + FreePort() + "/";
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "DanmakuServer.dll")}\" {url}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            // Blocks until the service prints its listening line, so configUrl names a port that
            // already accepts connections.
            process.StandardOutput.ReadLine();
            File.WriteAllText("configUrl", url + "\n");
        }

        public void Send(string line)
        {
            process.StandardInput.WriteLine(line);
            // Flush sends the line at once; otherwise the frame could wait in the pipe buffer and
            // the test would time out.
            process.StandardInput.Flush();
        }

        public void Stop()
        {
            // Closing standard input ends the service's read loop, so it exits and its sockets
            // close.
            process.StandardInput.Close();
            process.WaitForExit();
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
    }

    /// <summary>
    /// Binds port 0 so the system picks an unused port, then releases it, leaving it free for the
    /// service or, in the failing-connect test, with no listener.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task RoomMessagesArriveInOrderForTheirRoomOnly()
    {
        using var service = new Service();
        var loader = new DanmakuLoader();
        var received = new List<ReceivedDanmakuArgs>();
        // Continuations run asynchronously, so SetResult, called inside the lock on the event's
        // thread, does not run the rest of the test there.
        var three = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        loader.ReceivedDanmaku += (s, e) =>
        {
            lock (received)
            {
                received.Add(e);
                if (received.Count == 3)
                    three.SetResult();
            }
        };

        Assert.True(await loader.ConnectAsync(1001));
        // Room 1002 is sent first; the loader joined 1001, so it must not see this line, and the
        // first event must be amy's.
        service.Send("1002 {\"type\":1,\"from_nickname\":\"other\",\"content\":\"elsewhere\"}");
        service.Send("1001 {\"type\":0,\"context\":{\"nickname\":\"amy\"}}");
        service.Send("1001 {\"type\":1,\"from_nickname\":\"bob\",\"content\":\"你好\"}");
        service.Send("1001 {\"type\":2,\"context\":{\"nickname\":\"cat\",\"toNickname\":\"dan\",\"goodsName\":\"rose\",\"goodsNum\":3}}");
        await three.Task.WaitAsync(Wait);
        // The short wait lets any fourth event arrive before the asserts, so an extra message
        // would show in the order check.
        await Task.Delay(200);

        Assert.Equal(new[] { 0, 1, 2 }, received.Select(e => e.type));
        Assert.Equal("amy", received[0].msgObj["context"]["nickname"].ToString());
        Assert.Equal("bob", received[1].msgObj["from_nickname"].ToString());
        Assert.Equal("你好", received[1].msgObj["content"].ToString());
        Assert.Equal("dan", received[2].msgObj["context"]["toNickname"].ToString());
        Assert.Equal("3", received[2].msgObj["context"]["goodsNum"].ToString());
        loader.Disconnect();
    }

    [Fact]
    public async Task ConnectFailsWithErrorWhenNobodyListens()
    {
        File.WriteAllText("configUrl", "http://127.0.0.1:" + FreePort() + "/");
        var loader = new DanmakuLoader();

        // Nothing listens on the freed port, so the GET fails and ConnectAsync catches it,
        // returning false with Error set.
        Assert.False(await loader.ConnectAsync(1001));
        Assert.NotNull(loader.Error);
    }

    [Fact]
    public async Task ServiceStoppingRaisesDisconnected()
    {
        using var service = new Service();
        var loader = new DanmakuLoader();
        var disconnected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        loader.Disconnected += (s, e) => disconnected.TrySetResult();

        Assert.True(await loader.ConnectAsync(1001));
        service.Stop();
        await disconnected.Task.WaitAsync(Wait);
        Assert.NotNull(loader.Error);
    }

    [Fact]
    public async Task DisconnectEndsTheStreamAndRaisesNothing()
    {
        using var service = new Service();
        var loader = new DanmakuLoader();
        int events = 0;
        loader.Disconnected += (s, e) => events++;
        loader.ReceivedDanmaku += (s, e) => events++;

        Assert.True(await loader.ConnectAsync(1001));
        // Disconnect comes before the late message and the service stop, so neither the frame nor
        // the closed connection may raise an event.
        loader.Disconnect();
        service.Send("1001 {\"type\":1,\"from_nickname\":\"bob\",\"content\":\"late\"}");
        await Task.Delay(500);
        service.Stop();
        await Task.Delay(500);

        Assert.Equal(0, events);
    }
}
