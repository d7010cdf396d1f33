// Stands in for the maker's library Valnovik.Common, which no package registry serves.
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Valnovik.Common;

/// <summary>
/// One running instance per product and user. The holder keeps LocalDataDir/&lt;id&gt;.instance open
/// with FileShare.None plus a byte-range lock (Mono honours FileShare only within one process; other
/// processes see the lock) and listens on 127.0.0.1 at the port that &lt;id&gt;.instance.port gives with
/// a token. A later start sends "forward &lt;token&gt;" there and gets "ok".
/// </summary>
public sealed class SingleInstance : IDisposable
{
    // Held here so a second claim in this process never reopens the file: under Mono, closing any
    // handle to it would drop this process's lock.
    static readonly HashSet<string> Held = new();

    readonly string _lockPath, _token = Guid.NewGuid().ToString("N");
    readonly FileStream _lock;
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    Form? _form;
    Action? _action;
    bool _pending, _disposed;

    /// <summary>The claim, or null when another instance holds it; that one is asked to come forward.</summary>
    public static SingleInstance? Claim(ProductInfo product)
    {
        var dir = AppPaths.ForCurrentUser(product).LocalDataDir;
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, product.Id + ".instance");
        lock (Held)
            if (!Held.Contains(path))
            {
                FileStream? fs = null;
                try
                {
                    fs = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    fs.Lock(0, 1);
                    return new SingleInstance(path, fs);
                }
                catch (IOException) { fs?.Dispose(); }
                catch { fs?.Dispose(); throw; }
            }
        AskForward(path + ".port");
        return null;
    }

    SingleInstance(string path, FileStream fs)
    {
        _lockPath = path; _lock = fs;
        _listener.Start();
        File.WriteAllText(path + ".port", ((IPEndPoint)_listener.LocalEndpoint).Port + " " + _token);
        Held.Add(path);
        new Thread(Listen) { IsBackground = true, Name = "SingleInstance" }.Start();
    }

    /// <summary>Runs action on the form's UI thread each time a later start asks (asks from before the handle exists: once it does).</summary>
    public void BringForwardOnRequest(Form form, Action action)
    {
        lock (Held) { _form = form; _action = action; }
        form.HandleCreated += (_, _) => Flush();
        Flush();
    }

    void Flush()
    {
        Form? f; Action? a;
        lock (Held)
        {
            (f, a) = (_form, _action);
            if (!_pending || f == null || a == null || !f.IsHandleCreated) return;
            _pending = false;
        }
        try { f.BeginInvoke(a); } catch (InvalidOperationException) { } // closing
    }

    void Listen()
    {
        while (true)
            try
            {
                using var c = _listener.AcceptTcpClient();
                c.ReceiveTimeout = 2000;
                var s = c.GetStream();
                if (new StreamReader(s, Encoding.ASCII).ReadLine() != "forward " + _token) continue;
                s.Write(new[] { (byte)'o', (byte)'k', (byte)'\n' }, 0, 3);
                lock (Held) _pending = true;
                Flush();
            }
            catch (IOException) { }
            catch (Exception) { return; } // stopped
    }

    [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);

    static void AskForward(string portFile)
    {
        // Lets the holder take the foreground from this process; there is no user32 under Mono.
        try { AllowSetForegroundWindow(-1); } catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
        for (var i = 0; i < 50; i++, Thread.Sleep(100))   // about 5 s, for a holder still starting
            try
            {
                var p = File.ReadAllText(portFile).Split(' ');
                using var c = new TcpClient();
                c.Connect(IPAddress.Loopback, int.Parse(p[0]));
                c.ReceiveTimeout = 2000;
                var ask = Encoding.ASCII.GetBytes("forward " + p[1].Trim() + "\n");
                c.GetStream().Write(ask, 0, ask.Length);
                if (c.GetStream().ReadByte() == 'o') return;
            }
            catch (Exception e) when (e is IOException or SocketException or FormatException or IndexOutOfRangeException or UnauthorizedAccessException) { }
    }

    /// <summary>Stops listening and releases the claim, so a later start claims again.</summary>
    public void Dispose()
    {
        lock (Held)
        {
            if (_disposed) return;
            _disposed = true; _form = null;
            try { _listener.Stop(); } catch (SocketException) { }
            try { File.Delete(_lockPath + ".port"); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            try { _lock.Unlock(0, 1); } catch (IOException) { }
            _lock.Dispose();
            Held.Remove(_lockPath);
        }
    }
}
