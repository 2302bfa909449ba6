using System.Net;
using System.Net.Sockets;

namespace TelveTor.Tests.Network;

/// <summary>An HTTP server on 127.0.0.1 for the length of a test; the handler answers every request.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener;

    public LoopbackServer(Func<HttpListenerContext, Task> handle)
    {
        // HttpListener can't bind port 0: borrow a free port, and try again if it is taken meanwhile.
        for (var attempt = 0; ; attempt++)
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url);
            try { _listener.Start(); break; }
            catch (HttpListenerException) when (attempt < 5) { _listener.Close(); }
        }
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    try { await handle(context); }
                    catch { /* the client went away mid-answer */ }
                    finally { try { context.Response.Close(); } catch { } }
                });
            }
        });
    }

    public string Url { get; }

    /// <summary>An address where nothing listens: the connection is refused.</summary>
    public static string ClosedUrl() => $"http://127.0.0.1:{FreePort()}/";

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose() => _listener.Close();
}
