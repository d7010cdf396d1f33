/*
 * Runs an HttpListener on a loopback port chosen by FreePort and handles each request on its own
 * task. The method, path and any Range header go into Log under a lock, then the handler
 * registered for the exact path runs, or 404 is set. The response is closed even when the handler
 * throws. Bytes registers a handler that serves an array, and Dispose closes the listener, which
 * ends the accept loop.
 */
using System.Net;
using System.Net.Sockets;

namespace CyreZo.Tests;

// A small HTTP server on 127.0.0.1: each path answers through its handler, and every request is logged.
sealed class Server : IDisposable
{
    readonly HttpListener _listener = new();
    internal readonly string Url;
    internal readonly Dictionary<string, Action<HttpListenerContext>> Routes = new();
    internal readonly List<string> Log = new();

    internal Server()
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContextAsync throws once the listener is closed, and that ends the loop.
                try { c = await _listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() =>
                {
                    // Trim drops the trailing space when there is no Range, giving entries such as
                    // "GET /p2" or "GET /p1 bytes=400-".
                    lock (Log) Log.Add($"{c.Request.HttpMethod} {c.Request.Url.AbsolutePath} {c.Request.Headers["Range"]}".Trim());
                    try { if (Routes.TryGetValue(c.Request.Url.AbsolutePath, out var h)) h(c); else c.Response.StatusCode = 404; }
                    catch (Exception) { }
                    try { c.Response.Close(); } catch (Exception) { }
                });
            }
        });
    }

    internal static int FreePort()
    {
        // Port 0 lets the OS pick a free port, and the TcpListener is stopped so HttpListener can
        // bind that port.
        var t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        var port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    // Serves bytes, from the asked byte on when ranges are honoured.
    internal void Bytes(string path, byte[] data, bool ranges = true) => Routes[path] = c =>
    {
        var from = 0;
        var range = c.Request.Headers["Range"];
        // Substring(6) skips "bytes=" and the trailing '-' is trimmed, so only the form "bytes=N-"
        // is understood. For example, "bytes=400-" on 1500 bytes sends 1100 bytes starting at 400,
        // with status 206.
        if (ranges && range is not null) { from = int.Parse(range.Substring(6).TrimEnd('-')); c.Response.StatusCode = 206; }
        c.Response.ContentLength64 = data.Length - from;
        c.Response.OutputStream.Write(data, from, data.Length - from);
    };

    public void Dispose() => _listener.Close();
}
