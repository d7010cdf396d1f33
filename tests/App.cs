using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using NAudio.Wave;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyreZo.Tests;

[CollectionDefinition("app")] public sealed class AppCollection : ICollectionFixture<App> { }

// The program as Program.Main joins it: the core, MainForm on its UI thread and the WebView2
// stand-in's listener, with the test as the page. Its user folders lie under Home.
public sealed class App : IDisposable
{
    internal static readonly string Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyrezo-test-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;
    internal readonly Server Net = new();
    internal readonly MainForm Form;
    internal readonly byte[] Speech = new byte[300_000];
    internal readonly List<JsonObject> Heard = new();
    readonly HttpClient _http = new() { Timeout = Timeout.InfiniteTimeSpan };
    readonly string _page;
    int _id;

    public App()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        Environment.SetEnvironmentVariable("KT_SPEAKER", Path.Combine(Home, "speaker.wav"));
        var port = Server.FreePort();
        Environment.SetEnvironmentVariable("KT_PAGE_PORT", port.ToString());
        _page = $"http://127.0.0.1:{port}";

        // The engines come from this machine: speech whole, translate stalling after its first bytes.
        new Random(1).NextBytes(Speech);
        Net.Bytes("/speech", Speech);
        Net.Routes["/slow"] = c => { c.Response.ContentLength64 = 50_000_000; c.Response.OutputStream.Write(Speech, 0, 1000); Thread.Sleep(20_000); };
        var manifest = Path.Combine(Home, "engines.json");
        File.WriteAllText(manifest, new JsonObject
        {
            ["speech"] = Spec("ggml-base.bin", Speech, Net.Url + "/speech"),
            ["translate"] = new JsonObject { ["file"] = "t.bin", ["bytes"] = 50_000_000, ["sha256"] = "", ["parts"] = new JsonArray(Net.Url + "/slow") },
        }.ToJsonString());
        Environment.SetEnvironmentVariable("KT_ENGINES", manifest);

        NativeEngine.NativeDir = AppContext.BaseDirectory;
        NativeEngine.Start();
        var shown = new ManualResetEventSlim();
        MainForm form = null;
        var ui = new Thread(() =>
        {
            form = new MainForm(Wav("start.wav", 1));
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        Assert.True(shown.Wait(180_000), "the window was not shown");
        Form = form;
        // A project routed before the page is ready waits for it.
        OnUi(() => Form.Route([Path.Combine(Home, "queued.kbtr")]));
        new Thread(Listen) { IsBackground = true }.Start();
        Call("ready");
    }

    internal static JsonObject Spec(string file, byte[] data, string url) => new()
    {
        ["file"] = file, ["bytes"] = data.Length, ["partBytes"] = data.Length, ["parts"] = new JsonArray(url),
        ["sha256"] = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "").ToLowerInvariant(),
        ["previous"] = new JsonObject { ["file"] = "old.bin", ["bytes"] = 10 },
    };

    // What the page hears: replies and events, in order.
    void Listen()
    {
        using var s = _http.GetStreamAsync(_page + "/__webview/events").Result;
        using var r = new StreamReader(s);
        for (string line; (line = r.ReadLine()) != null;)
            if (line.StartsWith("data: "))
                lock (Heard) { Heard.Add(JsonNode.Parse(line.Substring(6)) as JsonObject); Monitor.PulseAll(Heard); }
    }

    internal int Mark { get { lock (Heard) return Heard.Count; } }

    internal JsonObject Next(Func<JsonObject, bool> match, int from, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (Heard)
            for (var i = from; ; i++)
            {
                while (i >= Heard.Count)
                    if (until < DateTime.UtcNow || !Monitor.Wait(Heard, until - DateTime.UtcNow)) throw new TimeoutException("nothing matched");
                if (match(Heard[i])) return Heard[i];
            }
    }

    internal JsonObject Event(string name, int from, int seconds = 30) =>
        Next(m => (string)m["evt"] == name || (string)m["event"] == name, from, seconds);

    // As the page posts to the stand-in's listener.
    internal HttpResponseMessage Post(string path, HttpContent body) => _http.PostAsync(_page + path, body).Result.EnsureSuccessStatusCode();

    internal JsonObject Call(string op, object args = null, int seconds = 30)
    {
        var id = Interlocked.Increment(ref _id);
        var from = Mark;
        Post("/__webview/post", new StringContent(new JsonObject { ["op"] = op, ["id"] = id, ["args"] = JsonSerializer.Serialize(args ?? new { }) }.ToJsonString()));
        return (JsonObject)Next(m => (int?)m["id"] == id, from, seconds)["result"];
    }

    internal JsonObject Engine(object cmd) => Call("engine", cmd);

    internal HttpResponseMessage Get(string path) => _http.GetAsync(_page + path).Result;

    internal void OnUi(Action a) => Form.Invoke(a);

    // Answers the next file dialog with this path, as a user would.
    internal void Choose(string path) => Task.Run(() =>
    {
        for (var i = 0; i < 300; i++)
        {
            Thread.Sleep(100);
            var done = false;
            OnUi(() =>
            {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != Form);
                if (dlg is null) return;
                var all = Controls(dlg).ToList();
                all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                all.OfType<Button>().First(b => b.Text.Replace("&", "") is "Save" or "Open").PerformClick();
                done = true;
            });
            if (done) return;
        }
    });

    static IEnumerable<Control> Controls(Control c) => c.Controls.Cast<Control>().SelectMany(x => Controls(x).Prepend(x));

    // A mono 16-bit WAV in Home: a 300 Hz tone, on for the first 0.6 s of each second, over faint noise.
    internal static string Wav(string name, double seconds, int rate = 48000, int channels = 1)
    {
        var path = Path.Combine(Home, name);
        var rnd = new Random(2);
        using var w = new WaveFileWriter(path, new WaveFormat(rate, 16, channels));
        for (var i = 0; i < (int)(seconds * rate); i++)
        {
            var t = (double)i / rate;
            var v = (float)((t % 1 < 0.6 ? 0.5 * Math.Sin(2 * Math.PI * 300 * t) : 0) + (rnd.NextDouble() - 0.5) * 0.002);
            for (var c = 0; c < channels; c++) w.WriteSample(v);
        }
        return path;
    }

    // The stretches of speech that a 3 s Wav holds: tone from 0, 1 and 2 s, each 0.6 s long.
    internal static void ToneStretches(JsonNode segments)
    {
        var segs = segments.AsArray();
        Assert.Equal(3, segs.Count);
        for (var i = 0; i < 3; i++)
        {
            Assert.InRange((double)segs[i]["start"], i - 0.1, i + 0.1);
            Assert.InRange((double)segs[i]["end"], i + 0.5, i + 0.7);
        }
    }

    internal static JsonObject State() => JsonNode.Parse(NativeEngine.Call("{\"cmd\":\"state\"}")) as JsonObject;

    internal static void Until(Func<bool> ok, int seconds = 30)
    {
        var clock = Stopwatch.StartNew();
        while (!ok()) { Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out"); Thread.Sleep(50); }
    }

    public void Dispose()
    {
        try { OnUi(() => Form.Close()); } catch (Exception) { }
        Net.Dispose();
    }
}
