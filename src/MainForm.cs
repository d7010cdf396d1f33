/*
 * Hosts the whole app as one WebView2 page whose files come from embedded resources under a
 * virtual https host, and bridges that page to native code through web messages. The page sends
 * objects with op, id and a JSON-string args; each op is answered by a Reply carrying the same id,
 * while unsolicited events go through Send and wait in a queue until the page reports ready.
 * Loading a note decodes its files one at a time off the UI thread, guarded by a ticket so results
 * from an older load are dropped. Files Windows cannot decode are streamed to the page, which
 * posts float samples back. Other ops cover recording, dialogs, settings files, project files,
 * engine downloads and cloud transcription, with slow work run on workers and replies marshalled
 * back to the UI thread.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using Valnovik.Common;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace CyreZo;

/// <summary>
/// One window hosting the app at a virtual address. No HTTP server: WebView2 answers requests for
/// kt.app itself, and the page talks to C# through postMessage only.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// Built in the constructor from engines.json text and a local engines folder; its events are
    /// forwarded to the page.
    /// </summary>
    internal readonly Engines Engines;

    const string Host = "kt.app";
    readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    readonly Speaker _speaker = new();
    /// <summary>
    /// Event JSON produced before the page is ready; flushed in order when the page sends "ready".
    /// </summary>
    readonly Queue<string> _pending = [];
    readonly Recorder _recorder = new();
    string _openAtStart;
    /// <summary>
    /// Set by the "ready" op and cleared when the browser process fails, so events queue until the
    /// reloaded page reports ready again.
    /// </summary>
    bool _ready;
    string _pageFile;                       // the file the page is streaming, if any
    string _pageName = "";
    /// <summary>
    /// Index into _parts of the file being decoded; part 0 is loaded into the engine, later parts
    /// are appended.
    /// </summary>
    int _partIndex;
    /// <summary>
    /// Incremented by each LoadNote; decode work captures the value and drops its result if it no
    /// longer matches, so a newer load wins over a slow older one.
    /// </summary>
    int _loadTicket;
    List<string> _parts = [];
    string _noteName = "";
    /// <summary>
    /// Counter that rotates liveClip over three temp file names.
    /// </summary>
    int _liveN;
    internal int ExitCode = 1;

    public MainForm(string openAtStart)
    {
        _openAtStart = openAtStart;
        Text = "CyreZo";
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96F, 96F);
        ClientSize = new Size(1240, 800);
        MinimumSize = new Size(760, 600);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = AppIcon.ForWindow();
        BackColor = Color.FromArgb(14, 20, 27);          // page colour, so nothing white shows for the blink before it paints
        _web.DefaultBackgroundColor = BackColor;
        Controls.Add(_web);

        // Startup waits for Shown so the window exists before WebView2 initialises. On close the
        // recorder is stopped the same way recCancel stops it.
        Shown += async (_, _) => await StartAsync();
        FormClosed += (_, _) => { _speaker.Dispose(); _recorder.Stop(false); };

        // Engine events are marshalled onto the UI thread before Send touches the queue or
        // WebView2.
        NativeEngine.OnEvent = json => BeginInvokeSafe(() => Send(json));

        // engines.json is embedded under web/ with the rest of the page; KT_ENGINES names a file to read instead.
        Engines = new Engines(Environment.GetEnvironmentVariable("KT_ENGINES") is { } ef ? File.ReadAllText(ef)
            : ReadWeb("/engines.json", out _) is { } d ? Encoding.UTF8.GetString(d) : "{}",
            Path.Combine(Program.SelfTestDir ?? Program.Paths.LocalDataDir, "engines"));
        // Engine event objects are serialised to JSON and sent the same way.
        Engines.OnEvent = o => BeginInvokeSafe(() => SendObj(o));
        // Recorder levels reach the page as { evt: "rec", level, seconds }.
        _recorder.OnLevel = (lvl, secs) => BeginInvokeSafe(() => SendObj(new { evt = "rec", level = lvl, seconds = secs }));
    }

    /// <summary>
    /// Drops the action when the handle is missing or the form is disposed, and swallows the
    /// InvalidOperationException BeginInvoke throws if the handle goes away between check and call.
    /// Late worker callbacks during shutdown therefore do nothing.
    /// </summary>
    void BeginInvokeSafe(Action a) { try { if (IsHandleCreated && !IsDisposed) BeginInvoke(a); } catch (InvalidOperationException) { } }

    async Task StartAsync()
    {
        try
        {
            // The browser profile lives under the self-test folder when one is set, otherwise
            // under local app data.
            var udf = Path.Combine(Program.SelfTestDir ?? Program.Paths.LocalDataDir, "WebView2");
            Directory.CreateDirectory(udf);
            var env = await CoreWebView2Environment.CreateAsync(null, udf);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex) when (ex is WebView2RuntimeNotFoundException or COMException or IOException or UnauthorizedAccessException)
        {
            ValnovikDialogs.Note(this, "CyreZo", "CyreZo needs Microsoft Edge WebView2",
                "Windows 10 and 11 normally have it. Install the free WebView2 Runtime from Microsoft (search for \"WebView2 Runtime\"), then open CyreZo again.",
                TaskDialogIcon.Warning);
            Close();
            return;
        }

        // A failed output device is ignored so the rest of the app still runs.
        try { _speaker.Start(); } catch (Exception) { /* no output device */ }

        var c = _web.CoreWebView2;
        // DevTools are on only when KT_INSPECT is set, to any value.
        c.Settings.AreDevToolsEnabled = Environment.GetEnvironmentVariable("KT_INSPECT") is not null;
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.AreBrowserAcceleratorKeysEnabled = false;
        c.Settings.IsZoomControlEnabled = false;
        c.Settings.IsGeneralAutofillEnabled = false;
        c.Settings.IsSwipeNavigationEnabled = false;

        // One filter catches every request to the virtual host, whatever its resource type.
        c.AddWebResourceRequestedFilter($"https://{Host}/*", CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
        c.WebResourceRequested += OnResource;
        c.WebMessageReceived += OnMessage;
        c.NewWindowRequested += (_, e) => e.Handled = true;             // no popups at all
        // Any navigation off the virtual host is cancelled; external links go through the openLink
        // op instead.
        c.NavigationStarting += (_, e) => { if (!e.Uri.StartsWith($"https://{Host}/", StringComparison.OrdinalIgnoreCase)) e.Cancel = true; };
        // After a browser process failure, events queue again until the reloaded page sends
        // "ready", which flushes them.
        c.ProcessFailed += (_, _) => { _ready = false; c.Reload(); };

        c.Navigate($"https://{Host}/index.html");
        _web.Focus();
    }

    /// <summary>
    /// Serves three kinds of request: the file currently being decoded by the page, PCM posted back
    /// by the page, and embedded page files.
    /// </summary>
    void OnResource(object sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var c = _web.CoreWebView2;
        var path = new Uri(e.Request.Uri).AbsolutePath;

        // Only answered while a page-decoded file is set; otherwise the path falls through to the
        // embedded lookup.
        if (path == "/__file" && _pageFile is not null)
        {
            // The audio streams from disk, so the file is never copied across the boundary as a whole.
            try { e.Response = c.Environment.CreateWebResourceResponse(File.OpenRead(_pageFile), 200, "OK", "Content-Type: application/octet-stream"); }
            catch (IOException) { e.Response = c.Environment.CreateWebResourceResponse(null, 404, "Not found", ""); }
            return;
        }

        // The body is copied whole into memory, then reinterpreted as raw float32 samples.
        if (path == "/__pcm" && e.Request.Method == "POST" && e.Request.Content is { } body)
        {
            // The page decoded a format Windows could not; the float32 samples it posted go straight on.
            using var ms = new MemoryStream(); body.CopyTo(ms);
            // Trailing bytes that do not fill a float are dropped: 10 bytes give 2 samples, and 8
            // bytes are copied.
            var bytes = ms.ToArray(); var pcm = new float[bytes.Length / 4]; Buffer.BlockCopy(bytes, 0, pcm, 0, pcm.Length * 4);
            // The ticket is read now, so samples arriving after a newer load has started are
            // discarded in PartDecoded.
            var t = _loadTicket;
            // Treated as mono at 48 kHz, the rate the page decodes to; engine work runs on a
            // worker.
            Task.Run(() => PartDecoded(t, pcm, 1, 48000));
            // The page is answered at once, before the engine has taken the samples; the outcome
            // arrives later as an event.
            e.Response = c.Environment.CreateWebResourceResponse(new MemoryStream("{}"u8.ToArray()), 200, "OK", "Content-Type: application/json");
            return;
        }

        // AbsolutePath excludes the query, so /__file?t=... and plain lookups ignore any query
        // string.
        var data = ReadWeb(path, out var type);
        e.Response = data is null
            ? c.Environment.CreateWebResourceResponse(new MemoryStream("Not found"u8.ToArray()), 404, "Not found", "Content-Type: text/plain")
            : c.Environment.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", $"Content-Type: {type}\nCache-Control: no-store");
    }

    /// <summary>
    /// Case-insensitive, so ".JS" matches; unknown extensions fall back to application/octet-stream
    /// in ReadWeb.
    /// </summary>
    static readonly Dictionary<string, string> WebTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8", [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8", [".otf"] = "font/otf", [".png"] = "image/png",
        [".svg"] = "image/svg+xml", [".json"] = "application/json",
    };

    /// <summary>
    /// Maps a URL path to the manifest resource "web" + path, e.g. "/engines.json" to
    /// "web/engines.json", and returns null when there is no such resource.
    /// </summary>
    static byte[] ReadWeb(string path, out string type)
    {
        // The root or an empty path serves the start page.
        if (path == "/" || path.Length == 0) path = "/index.html";
        type = WebTypes.TryGetValue(Path.GetExtension(path), out var t) ? t : "application/octet-stream";
        using var s = typeof(MainForm).Assembly.GetManifestResourceStream("web" + path);
        if (s is null) return null;
        using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
    }

    /// <summary>
    /// Events wait in _pending until the page is ready; post failures are swallowed.
    /// </summary>
    void Send(string json)
    {
        if (!_ready) { _pending.Enqueue(json); return; }
        try { _web.CoreWebView2?.PostWebMessageAsJson(json); } catch (Exception) { }
    }

    void SendObj(object o) => Send(System.Text.Json.JsonSerializer.Serialize(o));

    /// <summary>
    /// Builds {"id":..,"result":..} by string, so resultJson must already be valid JSON. Replies
    /// skip the ready queue because the page only asks after it has loaded.
    /// </summary>
    void Reply(int id, string resultJson)
    {
        try { _web.CoreWebView2?.PostWebMessageAsJson($"{{\"id\":{id},\"result\":{resultJson}}}"); } catch (Exception) { }
    }
    void Reply(int id, object o) => Reply(id, System.Text.Json.JsonSerializer.Serialize(o));

    /// <summary>
    /// A .kbtr path wins: only the first one found is opened and everything else is ignored.
    /// Otherwise each path that exists as a file is listed, and nothing is sent if none does.
    /// </summary>
    internal void Route(IEnumerable<string> paths)
    {
        var list = new List<string>(paths);
        var kbtr = list.Find(p => p.EndsWith(".kbtr", StringComparison.OrdinalIgnoreCase));
        if (kbtr is not null) { SendObj(new { evt = "openProject", path = kbtr }); return; }
        var files = list.FindAll(File.Exists).ConvertAll(p => new { path = p, name = Path.GetFileName(p) });
        if (files.Count > 0) SendObj(new { evt = "addFiles", files });
    }

    // --- decoding: heavy, off the message pump, one part at a time -----------------------------------
    void LoadNote(List<string> parts, string name)
    {
        // Bumping the ticket first invalidates any decode still running for the previous note.
        _loadTicket++;
        _parts = parts; _partIndex = 0; _noteName = name;
        SendObj(new { evt = "loading", step = "decode" });
        // An empty part list fails right after the loading event, so the page always sees both.
        if (parts.Count == 0) { SendObj(new { evt = "loadFailed", reason = "unreadable" }); return; }
        DecodePart(_loadTicket);
    }

    void DecodePart(int ticket)
    {
        // A missing file fails the whole load, not just that part.
        var path = _parts[_partIndex];
        if (!File.Exists(path)) { SendObj(new { evt = "loadFailed", reason = "unreadable" }); return; }
        // The page can already do these; sending them through Windows first would just fail.
        if (Array.IndexOf(Decode.PageFormats, Path.GetExtension(path).ToLowerInvariant()) >= 0)
        { DecodeInPage(path, Path.GetFileName(path)); return; }
        // Windows decoding runs on a worker so large files do not block the message pump.
        Task.Run(() =>
        {
            try
            {
                var (pcm, ch, rate) = Decode.WithWindows(path);
                // PartDecoded is called on the worker thread; it marshals its own UI work.
                PartDecoded(ticket, pcm, ch, rate);
            }
            catch (Exception)
            {
                // Windows could not decode it, so it is handed to the page, which sends its samples back at 48 kHz.
                BeginInvokeSafe(() => { if (ticket == _loadTicket) DecodeInPage(path, Path.GetFileName(path)); });
            }
        });
    }

    // A file the page can open is streamed from disk. The timestamp keeps the page from reusing a cached
    // response for an earlier file.
    void DecodeInPage(string path, string name)
    {
        // Only one page-decoded file is served at a time; a later call replaces it.
        _pageFile = path; _pageName = name;
        // Ticks change on every call, so each URL differs.
        SendObj(new { evt = "decodeInPage", url = $"https://{Host}/__file?t={DateTime.UtcNow.Ticks}", name });
    }

    /// <summary>
    /// Runs on a worker thread. Engine loading happens here, then the next step is queued onto the
    /// UI thread.
    /// </summary>
    void PartDecoded(int ticket, float[] pcm, int ch, double rate)
    {
        // Stale results are dropped before they touch the engine.
        if (ticket != _loadTicket) return;
        var first = _partIndex == 0;
        if (first) BeginInvokeSafe(() => SendObj(new { evt = "loading", step = "analyse" }));
        // Empty sample arrays count as failure without calling the engine. The first part is
        // loaded under the first file's name and later parts are appended.
        var ok = pcm.Length > 0 && (first ? NativeEngine.Load(pcm, ch, rate, Path.GetFileName(_parts[0])) : NativeEngine.Append(pcm, ch, rate));
        BeginInvokeSafe(() =>
        {
            // Checked again on the UI thread, because a new load may have started while this was
            // queued.
            if (ticket != _loadTicket) return;
            if (!ok) { SendObj(new { evt = "loadFailed", reason = "noaudio" }); return; }
            // Parts decode strictly in sequence. With three parts: index 0 Load, 1 Append, 2
            // Append, then "loaded".
            if (++_partIndex < _parts.Count) { DecodePart(ticket); return; }
            SendObj(new { evt = "loaded" });
            // The window title uses the note name, or the first file's name when the note has
            // none.
            Text = (_noteName.Length > 0 ? _noteName : Path.GetFileName(_parts[0])) + " – CyreZo";
        });
    }

    /// <summary>
    /// Explorer is started directly rather than through the shell; failures are ignored.
    /// </summary>
    static void Explorer(string args)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", args) { UseShellExecute = false }); }
        catch (Exception) { }
    }

    [DllImport("dwmapi.dll", PreserveSig = true)]
    static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    static void SetDarkTitle(nint hwnd, bool dark)
    {
        int v = dark ? 1 : 0;                               // DWMWA_USE_IMMERSIVE_DARK_MODE, Windows 11
        // The HRESULT is ignored, so an unsupported attribute simply leaves the title bar as it
        // was.
        try { DwmSetWindowAttribute(hwnd, 20, ref v, 4); } catch (Exception) { }
    }

    /// <summary>
    /// Both files sit in the settings folder and are written through a .tmp file and a move.
    /// </summary>
    string SessionFile => Path.Combine(Program.Paths.SettingsDir, "session.json");
    string PrefsFile => Path.Combine(Program.Paths.SettingsDir, "prefs.json");

    /// <summary>
    /// Runs on the UI thread; each message is an object with op, id and args, where args is itself
    /// a JSON string parsed separately.
    /// </summary>
    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages that are not JSON objects are ignored and get no reply.
        JsonObject msg; try { msg = JsonNode.Parse(e.WebMessageAsJson) as JsonObject; } catch (Exception) { return; }
        if (msg is null) return;
        var op = (string)msg["op"] ?? "";

        // Dropped files arrive as additional objects next to the message; this op gets no reply.
        if (op == "dropFiles")
        {
            var paths = new List<string>();
            var extra = e.AdditionalObjects;
            if (extra is not null) foreach (var o in extra) if (o is CoreWebView2File f) paths.Add(f.Path);
            Route(paths); return;
        }

        // A missing id becomes 0.
        var id = (int?)msg["id"] ?? 0;
        var argsStr = (string)msg["args"] ?? "{}";
        // Malformed or non-object args become an empty object, so handlers fall back to their
        // defaults.
        JsonObject args; try { args = JsonNode.Parse(argsStr) as JsonObject ?? []; } catch (Exception) { args = []; }

        // Empty strings count as absent, so the caller's ?? default applies.
        string GetArgString(string k) { var v = (string)args[k]; return string.IsNullOrEmpty(v) ? null : v; }

        switch (op)
        {
            // Flushes queued events in order before replying, then opens the start-up path once.
            case "ready":
                _ready = true;
                while (_pending.Count > 0) Send(_pending.Dequeue());
                Reply(id, new { ok = true });
                // The field is cleared before routing, so a later "ready" after a reload does not
                // open it again.
                if (_openAtStart is not null) { var p = _openAtStart; _openAtStart = null; Route([p]); }
                if (Program.SelfTestDir is not null) Program.RunPageSelfTest(this);
                break;

            case "loadNote":
            {
                var parts = new List<string>();
                // Entries without a path are skipped; the rest keep their order.
                if (args["parts"] is JsonArray ja) foreach (var v in ja) { var p = (string)v?["path"]; if (!string.IsNullOrEmpty(p)) parts.Add(p); }
                // The reply only acknowledges the request; progress and outcome arrive as loading,
                // loadFailed and loaded events.
                Reply(id, new { ok = true });
                LoadNote(parts, (string)args["name"] ?? "");
                break;
            }
            // A null error means recording started; otherwise the error text is returned with ok
            // false.
            case "recStart": { var error = _recorder.Start(); Reply(id, error is null ? new { ok = true, error = "" } : new { ok = false, error }); break; }
            case "recPause": _recorder.Pause(true); Reply(id, new { ok = true }); break;
            case "recResume": _recorder.Pause(false); Reply(id, new { ok = true }); break;
            // Returns the saved path and name, or "{}" when the recorder gives no path.
            case "recStop": { var path = _recorder.Stop(true); Reply(id, path is null ? "{}" : System.Text.Json.JsonSerializer.Serialize(new { path, name = Path.GetFileName(path) })); break; }
            case "recCancel": _recorder.Stop(false); Reply(id, new { ok = true }); break;

            case "setTheme":
            {
                var mode = (string)args["theme"] ?? "system";
                // Only "system" reads the Windows setting. An AppsUseLightTheme of 0 means dark,
                // and a missing or non-integer value means light.
                using var personalize = mode == "system" ? Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize") : null;
                bool dark = mode == "dark" || (personalize?.GetValue("AppsUseLightTheme") is int l && l == 0);
                SetDarkTitle(Handle, dark);
                Reply(id, new { ok = true }); break;
            }

            case "copyText":
            {
                // Clipboard errors are ignored, and a null text is replaced by a single space.
                try { System.Windows.Forms.Clipboard.SetText((string)args["text"] ?? " "); } catch (Exception) { }
                Reply(id, new { ok = true });
                break;
            }
            case "pasteText":
            {
                var text = "";
                try { if (System.Windows.Forms.Clipboard.ContainsText()) text = System.Windows.Forms.Clipboard.GetText(); } catch (Exception) { }
                Reply(id, new { text });
                break;
            }

            case "appInfo":
                Reply(id, new { platform = "windows", version = Program.Product.Version, denoise = "rnnoise", recordingsFolder = Recorder.Folder, hideTaskbarWhenOpen = true, alwaysOnTop = true });
                break;

            // Only picks a path and writes nothing; a cancelled dialog returns "{}".
            case "saveDialog":
            {
                var ext = (string)args["ext"] ?? "mp3";
                using var dlg = new SaveFileDialog { FileName = (string)args["name"] ?? $"Recording.{ext}", Filter = $"{ext.ToUpperInvariant()}|*.{ext}", OverwritePrompt = true };
                Reply(id, dlg.ShowDialog(this) == DialogResult.OK ? System.Text.Json.JsonSerializer.Serialize(new { path = dlg.FileName }) : "{}");
                break;
            }

            case "saveText":
            {
                var ext = (string)args["ext"] ?? "txt";
                using var dlg = new SaveFileDialog { FileName = (string)args["name"] ?? $"Transcript.{ext}", Filter = $"{ext.ToUpperInvariant()}|*.{ext}", OverwritePrompt = true };
                if (dlg.ShowDialog(this) != DialogResult.OK) { Reply(id, "{}"); break; }
                try
                {
                    // When base64 is present its bytes are written as they are; otherwise the text
                    // gets a UTF-8 BOM, so "hi" becomes EF BB BF 68 69. Bad base64 throws and
                    // returns "{}".
                    var b64 = args["base64"];
                    var bytes = b64 is not null
                        ? Convert.FromBase64String((string)b64 ?? "")
                        : ByteExt.Concat(new UTF8Encoding(true).GetPreamble(), Encoding.UTF8.GetBytes((string)args["text"] ?? ""));
                    File.WriteAllBytes(dlg.FileName, bytes);
                    Reply(id, new { path = dlg.FileName, name = Path.GetFileName(dlg.FileName) });
                }
                catch (Exception) { Reply(id, "{}"); }
                break;
            }

            case "projectSave":
            {
                var json = (string)args["json"] ?? "{}";
                var target = (string)args["path"] ?? "";
                var files = args["files"] as JsonArray;
                // With no target path the user picks one; a cancel returns "{}" and writes
                // nothing.
                if (target.Length == 0)
                {
                    using var dlg = new SaveFileDialog { FileName = (string)args["name"] ?? "Project.kbtr", Filter = "CyreZo project|*.kbtr", DefaultExt = "kbtr", OverwritePrompt = true };
                    if (dlg.ShowDialog(this) != DialogResult.OK) { Reply(id, "{}"); break; }
                    target = dlg.FileName;
                }
                // Writing a large project must not stall the UI thread
                _ = Task.Run(() =>
                {
                    // json, files and target are captured before the worker starts, so later
                    // messages cannot change them.
                    var ok = ProjectFile.Write(json, files, target);
                    BeginInvokeSafe(() => Reply(id, ok ? System.Text.Json.JsonSerializer.Serialize(new { path = target, name = Path.GetFileName(target) }) : "{\"error\":\"write\"}"));
                });
                break;
            }

            case "projectOpen":
            {
                // A missing path opens a dialog; cancel returns "{}".
                var src = (string)args["path"] ?? "";
                if (src.Length == 0)
                {
                    using var dlg = new OpenFileDialog { Filter = "CyreZo project|*.kbtr|All files|*.*" };
                    if (dlg.ShowDialog(this) != DialogResult.OK) { Reply(id, "{}"); break; }
                    src = dlg.FileName;
                }
                _ = Task.Run(() =>
                {
                    // A null result is reported as {"error":"read"}; otherwise the project JSON,
                    // its path and its audio folder are returned.
                    var r = ProjectFile.Read(src, Program.Paths.LocalDataDir);
                    BeginInvokeSafe(() => Reply(id, r is null ? "{\"error\":\"read\"}" : System.Text.Json.JsonSerializer.Serialize(new { json = r.Value.json, path = src, name = Path.GetFileName(src), audioDir = r.Value.audioDir })));
                });
                break;
            }

            case "sessionSave":
                // In self-test mode nothing is written, but the reply is still ok.
                if (Program.SelfTestDir is null)
                    try
                    {
                        Directory.CreateDirectory(Program.Paths.SettingsDir);
                        var s = (string)args["json"] ?? "";
                        // An empty json deletes the session file. Otherwise the text goes to a
                        // .tmp file that then replaces the old one, so a failed write leaves the
                        // previous session intact.
                        if (s.Length == 0) File.Delete(SessionFile);
                        else { File.WriteAllText(SessionFile + ".tmp", s, new UTF8Encoding(false)); File.Move(SessionFile + ".tmp", SessionFile, overwrite: true); }
                    }
                    catch (Exception) { }
                Reply(id, new { ok = true });
                break;
            case "sessionLoad":
            {
                // A missing or unreadable file gives an empty string.
                var json = "";
                if (Program.SelfTestDir is null)
                    try { json = File.ReadAllText(SessionFile); } catch (Exception) { }
                Reply(id, new { json });
                break;
            }

            case "prefsGet":
            {
                // These defaults are used only in self-test mode. Otherwise the file text is
                // returned as it is after a parse check, and a missing or invalid file gives "{}".
                var r = "{\"autoTranscribe\":false,\"enginesAsked\":true}";
                if (Program.SelfTestDir is null)
                    try { r = File.ReadAllText(PrefsFile); _ = JsonNode.Parse(r); } catch (Exception) { r = "{}"; }
                Reply(id, r); break;
            }
            case "prefsSet":
                if (Program.SelfTestDir is null)
                    try
                    {
                        Directory.CreateDirectory(Program.Paths.SettingsDir);
                        // The whole raw args string is stored as the preferences object.
                        File.WriteAllText(PrefsFile + ".tmp", argsStr, new UTF8Encoding(false));
                        File.Move(PrefsFile + ".tmp", PrefsFile, overwrite: true);
                    }
                    catch (Exception) { /* settings are a convenience, not data */ }
                Reply(id, new { ok = true }); break;

            case "addFiles":
            {
                using var ofd = new OpenFileDialog
                {
                    Multiselect = true,
                    Filter = "Audio and video|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.opus;*.oga;*.wma;*.mp4;*.mov;*.m4v;*.webm;*.amr;*.3gp;*.mkv;*.avi|All files|*.*",
                };
                var files = new JsonArray();
                // A cancelled dialog still replies, with an empty files array.
                if (ofd.ShowDialog(this) == DialogResult.OK)
                    foreach (var p in ofd.FileNames) files.Add(new JsonObject { ["path"] = p, ["name"] = Path.GetFileName(p) });
                Reply(id, new JsonObject { ["files"] = files }.ToJsonString());
                break;
            }
            case "reveal":
            {
                var path = (string)args["path"] ?? "";
                var folder = (bool?)args["folder"] ?? false;
                // A folder opens only when folder is true and the path is an existing directory;
                // otherwise it falls through to selecting a file.
                if (folder && Directory.Exists(path)) { Explorer($"\"{path}\""); Reply(id, new { ok = true }); break; }
                if (!File.Exists(path)) { Reply(id, new { ok = false }); break; }
                Explorer($"/select,\"{path}\"");
                Reply(id, new { ok = true });
                break;
            }
            case "exists":
            {
                var list = new JsonArray();
                // One boolean per input entry, in order; empty or null entries give false, e.g.
                // ["a.wav", ""] gives [exists(a.wav), false].
                if (args["paths"] is JsonArray pa) foreach (var v in pa) { var p = (string)v ?? ""; list.Add(p.Length > 0 && File.Exists(p)); }
                Reply(id, new JsonObject { ["exists"] = list }.ToJsonString());
                break;
            }

            // --- engines ---------------------------------------------------------------------------
            case "engines": Reply(id, Engines.Status().ToJsonString()); break;
            // The reply goes out before Start; progress reaches the page through Engines events.
            case "engineDownload": Reply(id, new { ok = true }); Engines.Start((string)args["which"] ?? ""); break;
            case "engineCancel": Engines.Cancel((string)args["which"] ?? ""); Reply(id, new { ok = true }); break;

            case "engine":
            {
                if ((string)args["cmd"] == "play") _speaker.Wake();      // a deferred output opens on first play
                // The args string is forwarded whole to the engine on a worker, and its raw result
                // becomes the reply.
                _ = Task.Run(() => { var r = NativeEngine.Call(argsStr); BeginInvokeSafe(() => Reply(id, r)); });
                break;
            }

            // Audio for the cloud step, prepared on a worker.
            case "cloudPrepare": _ = Task.Run(() => { var r = CloudPrepare(args); BeginInvokeSafe(() => Reply(id, r.ToJsonString())); }); break;

            // A clip of the recording for the live loop, read on a worker.
            case "liveClip":
            {
                // The counter advances on the UI thread and cycles clip-0, clip-1, clip-2, clip-0,
                // so at most three clip files are reused.
                var f = Path.Combine(Path.GetTempPath(), "CyreZo-live", $"clip-{_liveN++ % 3}.wav");
                var from = (double?)args["from"] ?? 0;
                _ = Task.Run(() =>
                {
                    // A null result from the recorder becomes { ok: false }.
                    var r = _recorder.LiveWav(f, from) ?? new JsonObject { ["ok"] = false };
                    BeginInvokeSafe(() => Reply(id, r.ToJsonString()));
                });
                break;
            }
            case "cloudKey":
            {
                var action = (string)args["action"] ?? "";
                var sb = new System.Text.StringBuilder();
                var raw = (string)args["key"] ?? "";
                // All whitespace is removed, not only at the ends: " ab c\n" becomes "abc".
                foreach (var ch in raw) if (!char.IsWhiteSpace(ch)) sb.Append(ch);
                var key = sb.ToString();
                // Saving probes the key first and stores it unless the service rejected it
                _ = Task.Run(async () =>
                {
                    JsonObject r;
                    if (action == "set")
                    {
                        // An empty key is not tested or saved, and the result is marked "empty".
                        if (key.Length == 0) { r = Cloud.Info(); r["test"] = "empty"; }
                        else
                        {
                            var t = await Cloud.Test(key);
                            // The key is stored for every test result except "key" and "denied".
                            if (t is not ("key" or "denied")) Cloud.Save(key);
                            r = Cloud.Info();
                            r["test"] = t;
                        }
                    }
                    else if (action == "clear") { Cloud.Clear(); r = Cloud.Info(); }
                    else if (action == "test") { var saved = Cloud.Key; r = Cloud.Info(); r["test"] = saved.Length == 0 ? "nokey" : await Cloud.Test(saved); }
                    else r = Cloud.Info();
                    // Every action returns the current cloud info, plus a test field for set and
                    // test.
                    BeginInvokeSafe(() => Reply(id, r.ToJsonString()));
                });
                break;
            }

            case "cloudSend":
            {
                var path = (string)args["path"] ?? "";
                // Empty or missing arguments fall back to audio.wav, audio/wav and
                // whisper-large-v3; language and prompt stay null.
                var nm = GetArgString("name") ?? "audio.wav"; var mt = GetArgString("mime") ?? "audio/wav";
                var model = GetArgString("model") ?? "whisper-large-v3";
                var lang = GetArgString("language"); var prompt = GetArgString("prompt");
                _ = Task.Run(async () => { var r = await Cloud.Transcribe(path, nm, mt, model, lang, prompt); BeginInvokeSafe(() => Reply(id, r.ToJsonString())); });
                break;
            }

            // "translate" releases the translate engine and any other value releases speech; the
            // reply carries what Engines.Free returns.
            case "engineFree": { var w = (string)args["what"] ?? ""; _ = Task.Run(() => { NativeEngine.Call(new JsonObject { ["cmd"] = "release", ["what"] = w == "translate" ? "translate" : "speech" }.ToJsonString()); BeginInvokeSafe(() => Reply(id, new { ok = Engines.Free(w) })); }); break; }
            // Acknowledged without any other action.
            case "setLanguage":       Reply(id, new { ok = true }); break;
            case "openLink":
            {
                var url = (string)args["url"] ?? "";
                var ok = false;
                // https only.
                if (url.StartsWith("https://", StringComparison.Ordinal))
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }); ok = true; }
                    catch (Exception) { }
                Reply(id, new { ok });
                break;
            }

            default:
                // Unknown ops still get a reply, so the page's pending request is answered.
                Reply(id, new { ok = false, error = "unknown op" }); break;
        }
    }

    // The provider wants the smallest valid file that covers what is asked. One small file in a format the
    // service takes goes up as itself; anything else is written by the engine as WAV chunks.
    static JsonObject CloudPrepare(JsonObject a)
    {
        // The folder is wiped on every call, so earlier chunks are deleted before new ones are
        // written.
        var dir = Path.Combine(Path.GetTempPath(), "CyreZo-cloud");
        // Asks the engine to write audio into dir; a failed call or unparsable result becomes {
        // ok: false }, and every returned chunk is labelled audio.wav with audio/wav.
        JsonObject EngineAudio(JsonObject cmd)
        {
            cmd["cmd"] = "cloudAudio"; cmd["dir"] = dir;
            JsonObject r;
            try { r = JsonNode.Parse(NativeEngine.Call(cmd.ToJsonString())) as JsonObject ?? new JsonObject { ["ok"] = false }; }
            catch (Exception) { r = new JsonObject { ["ok"] = false }; }
            if (r["chunks"] is JsonArray cs) foreach (var c in cs) if (c is JsonObject o) { o["name"] = "audio.wav"; o["mime"] = "audio/wav"; }
            return r;
        }

        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch (Exception) { }
        Directory.CreateDirectory(dir);

        double clip = 0;
        // A clip value that is not a number counts as 0.
        try { clip = (double?)a["clip"] ?? 0; } catch (Exception) { }
        if (clip > 0)
            return EngineAudio(new JsonObject { ["from"] = 0, ["to"] = clip, ["maxSec"] = Math.Max(clip, 5) });

        // Only a single part can go up directly; several parts always go through the engine.
        if (a["parts"] is JsonArray parts && parts.Count == 1)
        {
            var p = (string)parts[0]?["path"];
            if (p is { Length: > 0 })
            {
                var ext = Path.GetExtension(p).TrimStart('.').ToLowerInvariant();
                string mime = ext switch { "ogg" or "oga" or "opus" => "audio/ogg", "mp3" => "audio/mpeg", "m4a" => "audio/mp4",
                    "flac" => "audio/flac", "webm" => "audio/webm", _ => null };
                if (mime is not null && File.Exists(p))
                {
                    var len = new FileInfo(p).Length;
                    // The limit 24L << 20 is 25,165,824 bytes; empty files are also excluded.
                    if (len > 0 && len <= 24L << 20)
                        return new JsonObject { ["ok"] = true, ["direct"] = true,
                            ["chunks"] = new JsonArray { new JsonObject { ["path"] = p, ["offset"] = 0,
                                ["name"] = "audio." + (ext is "opus" or "oga" ? "ogg" : ext), ["mime"] = mime } } };
                }
            }
        }

        // Every other case, including unknown formats and files that are too large, is written by
        // the engine with maxSec 600.
        return EngineAudio(new JsonObject { ["maxSec"] = 600 });
    }
}
