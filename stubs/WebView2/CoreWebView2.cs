// Stands in for Microsoft's WebView2 control off Windows: there is no browser runtime, so the page is handed
// to a real browser on this machine through a small HTTP/1.1 server on 127.0.0.1, port KT_PAGE_PORT (default
// 8765; 0 or a busy port = a free one). Address: CoreWebView2.PageAddress, printed as "page: <url>".
// KT_BROWSER = a browser command (split on spaces), started once with the page URL last and ended with its
// process group when the control is disposed or the process exits. Endpoints:
//   GET  /__webview.js      bridge put at the start of <head> of each text/html response: window.chrome.webview,
//                           and fetch/XHR of https://<host>/... sent here
//   POST /__webview/file?N  body = a file the page hands on, N = its name (URI-escaped): kept as a copy under
//                           that name in a fresh folder under the temp directory; answers its number
//   POST /__webview/post    body = one JSON message -> WebMessageReceived on the UI thread, in order; 204.
//                           ?n,n,... = the numbers of its files, which become its AdditionalObjects
//   GET  /__webview/events  Server-Sent Events: PostWebMessageAsJson as "data: <json>\n\n", in order, queued
//                           while no client is connected; "event: reload" / "event: navigate" (data = URL)
//   anything else           -> WebResourceRequested (Request.Uri = https://<host> + path?query); none -> 404
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All, Document, Fetch, Other }
[Flags] public enum CoreWebView2WebResourceRequestSourceKinds { None = 0, Document = 1, All = 7 }
public class WebView2RuntimeNotFoundException(string message = "No WebView2 runtime") : Exception(message) { }
public sealed class CoreWebView2File { public string Path { get; internal set; } }

public sealed class CoreWebView2Environment
{
    internal CoreWebView2Environment() { }
    /// <summary>
    /// Both arguments are ignored and it always succeeds, whereas WebView2's CreateAsync uses them
    /// to find the runtime and the profile folder, and throws WebView2RuntimeNotFoundException when
    /// no runtime is installed.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        => Task.FromResult(new CoreWebView2Environment());
    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        => new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers ?? "" };
}

public sealed class CoreWebView2WebResourceResponse
{
    public Stream Content { get; set; }
    public int StatusCode { get; set; }
    public string ReasonPhrase { get; set; }
    public string Headers { get; set; }   // "Name: value" lines (the real one is an object)
}

public sealed class CoreWebView2WebResourceRequest { public string Uri { get; set; } public string Method { get; set; } public Stream Content { get; set; } }
public sealed class CoreWebView2WebResourceRequestedEventArgs : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
}
public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    public string WebMessageAsJson { get; internal set; }
    public IReadOnlyList<object> AdditionalObjects { get; internal set; } = new object[0];
}
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
/// <summary>
/// Carries no members, unlike WebView2's, which reports the kind of failure, its reason and the
/// exit code; the event that uses it is never raised here.
/// </summary>
public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

public sealed class CoreWebView2Settings
{
    /// <summary>
    /// Plain fields that nothing in this stub reads, so none of them changes the page, whereas in
    /// WebView2 these are properties that the browser applies.
    /// </summary>
    public bool AreDevToolsEnabled = true, IsStatusBarEnabled = true, AreBrowserAcceleratorKeysEnabled = true,
        IsZoomControlEnabled = true, IsGeneralAutofillEnabled = true, IsSwipeNavigationEnabled = true;
}

public sealed class CoreWebView2
{
    readonly Control _owner;
    readonly Action<string> _show;
    readonly BlockingCollection<(bool queue, string frame)> _out = new();
    readonly List<Stream> _clients = [];      // open event streams; the lock for _pending too
    readonly Queue<string> _pending = new();   // frames posted while no client was connected
    readonly ConcurrentDictionary<string, string> _files = new();   // number -> copy of a file the page handed on
    int _fileCount;
    TcpListener _listener;
    string _origin = "https://kt.app";
    bool _navigated, _closed;
    Process _browser;

    internal CoreWebView2(Control owner, CoreWebView2Environment env, Action<string> show) { _owner = owner; Environment = env; _show = show; }

    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2Environment Environment { get; }
    /// <summary>"http://127.0.0.1:PORT/" once the first Navigate started the server.</summary>
    public string PageAddress { get; private set; }

#pragma warning disable CS0067   // never raised here
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
#pragma warning restore CS0067
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;

    /// <summary>
    /// Does nothing: every request outside the bridge's own paths raises WebResourceRequested,
    /// whereas WebView2 raises it only for requests that match an added filter.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds kinds) { }
    public void PostWebMessageAsJson(string webMessageAsJson) => _out.Add((true, Frame(null, webMessageAsJson ?? "null")));
    /// <summary>
    /// Sent only to pages connected to the event stream at that moment and dropped when none is,
    /// unlike WebView2, which reloads its own document.
    /// </summary>
    public void Reload() => _out.Add((false, Frame("reload", "")));

    public void Navigate(string uri)
    {
        var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
        // Raised on the UI thread and waited for before Navigate goes on, so Cancel is read
        // straight after; WebView2 raises NavigationStarting after Navigate has returned.
        OnUi(() => NavigationStarting?.Invoke(this, e), true);
        if (e.Cancel || _closed) return;
        // Only the scheme and host are kept, as the virtual origin; the browser is sent to the
        // same path and query on the local server, while WebView2 loads the given address itself.
        var u = new Uri(uri);
        _origin = u.GetLeftPart(UriPartial.Authority);
        if (_listener == null)
        {
            var port = int.TryParse(System.Environment.GetEnvironmentVariable("KT_PAGE_PORT"), out var p) && p is >= 0 and < 65536 ? p : 8765;
            try { _listener = new TcpListener(IPAddress.Loopback, port); _listener.Start(); }
            catch (SocketException) when (port != 0) { _listener = new TcpListener(IPAddress.Loopback, 0); _listener.Start(); }
            PageAddress = $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/";
            Spawn(AcceptLoop); Spawn(SendLoop);
        }
        var url = PageAddress + u.PathAndQuery.TrimStart('/');
        Console.WriteLine("page: " + url); Console.Out.Flush();
        // Later navigations go out as a navigate event that is not queued, so with no page
        // connected they are lost, unlike WebView2, which navigates its own control.
        if (_navigated) { _out.Add((false, Frame("navigate", url))); return; }
        _navigated = true;
        var shown = StartBrowser(url);
        OnUi(() => _show((shown ? "The page is shown in a browser at\n" : "Open this address in a browser:\n") + url), false);
    }

    static void Spawn(ThreadStart f) => new Thread(f) { IsBackground = true }.Start();

    // On the UI thread, waited for or queued in order; inline while the control has no window.
    void OnUi(Action a, bool wait)
    {
        if (_closed) throw new ObjectDisposedException(nameof(CoreWebView2));
        if (!_owner.IsHandleCreated || !_owner.InvokeRequired) a();
        else if (wait) _owner.Invoke(a);
        else _owner.BeginInvoke(a);
    }

    void AcceptLoop()
    {
        try { while (true) { var c = _listener.AcceptTcpClient(); Spawn(() => Serve(c)); } }
        catch (Exception) { }   // stopped
    }

    void Serve(TcpClient c)
    {
        try
        {
            c.NoDelay = true;
            var net = c.GetStream();
            var inp = new BufferedStream(net);
            for (var keep = true; keep;)
            {
                var rl = ReadLine(inp)?.Split(' ');
                if (rl == null || rl.Length < 3) return;
                var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string l; (l = ReadLine(inp) ?? throw new EndOfStreamException()).Length > 0;)
                    if (l.IndexOf(':') is var i and > 0) h[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim();
                string method = rl[0], target = rl[1], path = target.Split('?')[0];
                if (Header(h, "Transfer-Encoding").Length > 0) { Respond(net, 411, "Length Required", "", null, "", false); return; }
                if (Header(h, "Expect") == "100-continue") Write(net, "HTTP/1.1 100 Continue\r\n\r\n");
                var body = long.TryParse(Header(h, "Content-Length"), out var n) && n > 0 ? new byte[n] : null;
                for (int got = 0, r; got < body?.Length; got += r) if ((r = inp.Read(body, got, body.Length - got)) <= 0) return;
                keep = rl[2] == "HTTP/1.1" && Header(h, "Connection").IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0;
                if (path == "/__webview/events") { c.SendTimeout = 15000; Events(net, inp); return; }
                if (path == "/__webview/file" && method == "POST")
                {
                    // A browser never tells a page where a file is, so the host gets a copy of it.
                    var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "CyreZo-drop-" + Guid.NewGuid().ToString("N"))).FullName;
                    var file = Path.Combine(dir, Path.GetFileName(Uri.UnescapeDataString(target.Substring(path.Length + 1))));
                    File.WriteAllBytes(file, body ?? new byte[0]);
                    var number = Interlocked.Increment(ref _fileCount).ToString();
                    _files[number] = file;
                    keep = Respond(net, 200, "OK", "Content-Type: text/plain", new MemoryStream(Encoding.ASCII.GetBytes(number)), method, keep);
                }
                else if (path == "/__webview/post" && method == "POST")
                {
                    var files = target.Substring(path.Length).TrimStart('?').Split([','], StringSplitOptions.RemoveEmptyEntries);
                    var e = new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = body == null ? "null" : Encoding.UTF8.GetString(body),
                        AdditionalObjects = files.Select(k => _files.TryRemove(k, out var f) ? new CoreWebView2File { Path = f } : null).Where(f => f != null).ToArray() };
                    OnUi(() => WebMessageReceived?.Invoke(this, e), false);
                    keep = Respond(net, 204, "No Content", "", null, method, keep);
                }
                else if (path == "/__webview.js")
                    keep = Respond(net, 200, "OK", "Content-Type: text/javascript; charset=utf-8\nCache-Control: no-store",
                        new MemoryStream(Encoding.UTF8.GetBytes(Script.Replace("%ORIGIN%", _origin))), method, keep);
                else keep = Resource(net, method, target, body, keep);
            }
        }
        catch (Exception) { }
        finally { c.Close(); }
    }

    bool Resource(Stream net, string method, string target, byte[] body, bool keep)
    {
        var e = new CoreWebView2WebResourceRequestedEventArgs { Request = new() { Uri = _origin + target, Method = method, Content = body == null ? null : new MemoryStream(body, false) } };
        Exception err = null;
        OnUi(() => { try { WebResourceRequested?.Invoke(this, e); } catch (Exception x) { err = x; } }, true);
        if (err != null) Console.Error.WriteLine("WebResourceRequested: " + err);
        var r = err != null ? new CoreWebView2WebResourceResponse { StatusCode = 500, ReasonPhrase = "Internal Server Error" }
            : e.Response ?? new CoreWebView2WebResourceResponse { StatusCode = 404, ReasonPhrase = "Not Found" };
        var content = r.Content;
        try
        {
            // HTML responses get the bridge script inserted, while WebView2 hands the page the
            // content exactly as the handler gave it.
            if (content != null && (r.Headers ?? "").IndexOf("text/html", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var ms = new MemoryStream(); content.CopyTo(ms); content.Dispose();
                content = new MemoryStream(WithBridge(ms.ToArray()));
            }
            return Respond(net, r.StatusCode, r.ReasonPhrase, r.Headers, content, method, keep);
        }
        finally { content?.Dispose(); }
    }

    // The bridge goes right after <head ...>, else after <!doctype ...>, else first.
    static byte[] WithBridge(byte[] html)
    {
        var s = Encoding.GetEncoding(28591).GetString(html);   // Latin-1: indexes are byte offsets
        var m = Regex.Match(s, @"<head(\s[^>]*)?>", RegexOptions.IgnoreCase);
        if (!m.Success) m = Regex.Match(s, @"^\s*<!doctype[^>]*>", RegexOptions.IgnoreCase);
        var at = m.Success ? m.Index + m.Length : 0;
        var tag = Encoding.ASCII.GetBytes("<script src=\"/__webview.js\"></script>");
        return html.Take(at).Concat(tag).Concat(html.Skip(at)).ToArray();
    }

    static bool Respond(Stream net, int status, string reason, string headers, Stream body, string method, bool keep)
    {
        var sb = new StringBuilder($"HTTP/1.1 {status} {reason}\r\n");
        foreach (var line in (headers ?? "").Split('\n'))
            if (line.IndexOf(':') is var i and > 0 && line.Substring(0, i).Trim() is var n && !Regex.IsMatch(n, "^(Content-Length|Transfer-Encoding|Connection)$", RegexOptions.IgnoreCase))
                sb.Append(n).Append(": ").Append(line.Substring(i + 1).Trim()).Append("\r\n");
        var len = body == null ? 0 : body.CanSeek ? body.Length - body.Position : -1;
        if (len >= 0) sb.Append("Content-Length: ").Append(len).Append("\r\n"); else keep = false;
        Write(net, sb.Append(keep ? "\r\n" : "Connection: close\r\n\r\n").ToString());
        if (body != null && method != "HEAD" && status is not (204 or 304)) body.CopyTo(net, 65536);
        return keep;
    }

    void Events(Stream net, Stream inp)
    {
        Write(net, "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-store\r\nConnection: close\r\n\r\nretry: 500\n\n");
        lock (_clients) { for (; _pending.Count > 0; _pending.Dequeue()) Write(net, _pending.Peek()); _clients.Add(net); }
        try { var b = new byte[256]; while (inp.Read(b, 0, b.Length) > 0) { } } catch (Exception) { }   // until the client goes
        lock (_clients) _clients.Remove(net);
    }

    void SendLoop()
    {
        foreach (var (queue, frame) in _out.GetConsumingEnumerable())
            lock (_clients)
            {
                var sent = false;
                foreach (var s in _clients.ToArray())
                    try { Write(s, frame); sent = true; }
                    catch (Exception) { _clients.Remove(s); s.Close(); }
                if (!sent && queue) _pending.Enqueue(frame);
            }
    }

    static string Frame(string evt, string data) => (evt == null ? "" : "event: " + evt + "\n")
        + string.Concat(data.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => "data: " + l + "\n")) + "\n";
    static void Write(Stream s, string text) { var b = Encoding.UTF8.GetBytes(text); s.Write(b, 0, b.Length); }
    static string Header(Dictionary<string, string> h, string name) => h.TryGetValue(name, out var v) ? v : "";

    static string ReadLine(Stream s)
    {
        var sb = new StringBuilder();
        for (int b; (b = s.ReadByte()) != '\n'; sb.Append((char)b)) if (b < 0) return sb.Length == 0 ? null : sb.ToString();
        return sb.ToString().TrimEnd('\r');
    }

    bool StartBrowser(string url)
    {
        var cmd = (System.Environment.GetEnvironmentVariable("KT_BROWSER") ?? "").Split([' '], StringSplitOptions.RemoveEmptyEntries);
        if (cmd.Length == 0) return false;
        // setsid makes the browser lead a process group of its own, so its helpers end with it.
        try { _browser = Process.Start(new ProcessStartInfo("setsid", string.Join(" ", cmd) + " " + url) { UseShellExecute = false }); }
        catch (Exception x) { Console.Error.WriteLine("KT_BROWSER: " + x.Message); return false; }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => EndBrowser();
        return true;
    }

    [DllImport("libc", EntryPoint = "kill")] static extern int Kill(int pid, int sig);

    void EndBrowser()
    {
        var p = _browser; _browser = null;
        try { if (p == null) return; Kill(-p.Id, 15); p.WaitForExit(3000); Kill(-p.Id, 9); }
        catch (Exception) { try { p.Kill(); } catch (Exception) { } }
    }

    internal void Shutdown()
    {
        if (_closed) return;
        _closed = true;
        try { _listener?.Stop(); } catch (Exception) { }
        lock (_clients) foreach (var s in _clients) s.Close();
        EndBrowser();
    }

    // The page side, served as /__webview.js; %ORIGIN% is the virtual origin.
    const string Script = @"(() => {
  const V = '%ORIGIN%/', t = new EventTarget(), f = fetch.bind(window);
  const map = u => { u = u instanceof URL ? u.href : u; return typeof u == 'string' && u.startsWith(V) ? '/' + u.slice(V.length) : u; };
  window.fetch = (i, o) => f(i instanceof Request && i.url.startsWith(V) ? new Request(map(i.url), i) : map(i), o);
  const xo = XMLHttpRequest.prototype.open;
  XMLHttpRequest.prototype.open = function (m, u, ...r) { return xo.call(this, m, map(u), ...r); };
  let q = Promise.resolve();
  // Files go up first, each as a copy the host numbers; the message then names those numbers.
  const post = (m, files = []) => { const b = JSON.stringify(m) ?? 'null';
    q = q.then(async () => { const ns = [];
      for (const x of files)   // one that can't be read, such as a folder, is left out
        try { ns.push(await (await f('/__webview/file?' + encodeURIComponent(x.name), { method: 'POST', body: x })).text()); } catch (e) { }
      return f('/__webview/post' + (ns.length ? '?' + ns.join(',') : ''), { method: 'POST', headers: { 'Content-Type': 'application/json' }, body: b });
    }).catch(e => console.error(e)); };
  const es = new EventSource('/__webview/events');
  es.onmessage = e => t.dispatchEvent(new MessageEvent('message', { data: JSON.parse(e.data) }));
  es.addEventListener('reload', () => location.reload());
  es.addEventListener('navigate', e => { location.href = e.data; });
  window.chrome ??= {};
  chrome.webview = { addEventListener: t.addEventListener.bind(t), removeEventListener: t.removeEventListener.bind(t),
    postMessage: m => post(m), postMessageWithAdditionalObjects: (m, l) => post(m, Array.from(l ?? []).filter(x => x instanceof File)) };
})();
";
}
