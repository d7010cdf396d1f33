using System.Diagnostics;

namespace CyreZo.Tests;

// The replacement cloud service, started once for the class.
public sealed class CloudStub : IDisposable
{
    internal const string Key = "gsk_good_0123456789abcdef";
    readonly Process _p;
    internal readonly string Api;

    public CloudStub()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "cloud_server.py"))) root = Path.GetDirectoryName(root);
        _p = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(root, "stubs", "cloud_server.py")}\" 0 {Key}") { UseShellExecute = false, RedirectStandardOutput = true });
        Api = $"http://{_p.StandardOutput.ReadLine().Split(' ')[1]}/openai/v1";
    }

    public void Dispose() { _p.Kill(); _p.Dispose(); }
}

[Collection("app")]
public sealed class CloudTests(App app, CloudStub stub) : IClassFixture<CloudStub>, IDisposable
{
    static void Api(string url) => Environment.SetEnvironmentVariable("KT_CLOUD_API", url);

    JsonObject Key(string action, string key = "") => app.Call("cloudKey", new { action, key });

    void Load(string wav)
    {
        var mark = app.Mark;
        app.Call("loadNote", new { parts = new[] { new { path = wav } } });
        app.Event("loaded", mark);
    }

    JsonObject Prepare(object args) => app.Call("cloudPrepare", args);

    static object Parts(params string[] paths) => new { parts = paths.Select(path => new { path }).ToArray() };

    static string Bytes(string name, int n)
    {
        var p = Path.Combine(App.Home, name);
        File.WriteAllBytes(p, new byte[n]);
        return p;
    }

    static Task<JsonObject> Send(string path) => Cloud.Transcribe(path, "audio.wav", "audio/wav", "whisper-large-v3", "en", null);

    public void Dispose()
    {
        Api(null);
        Cloud.Clear();
        var chunks = Path.Combine(Path.GetTempPath(), "CyreZo-cloud");
        if (Directory.Exists(chunks)) Directory.Delete(chunks, true);
    }

    [Fact]
    public void KeyIsTestedSavedMaskedAndCleared()
    {
        Api(stub.Api);
        var r = Key("set", $" \n{CloudStub.Key}\r\n ");
        Assert.Equal(("ok", true, "gsk_…cdef"), ((string)r["test"], (bool)r["has"], (string)r["masked"]));
        r = Key("set", "gsk_bad_0123456789abcdef");
        Assert.Equal(("key", "gsk_…cdef"), ((string)r["test"], (string)r["masked"]));
        Assert.Equal(CloudStub.Key, Cloud.Key);
        Assert.False((bool)Key("clear")["has"]);
        Assert.Equal("nokey", (string)Key("test")["test"]);
    }

    [Fact]
    public void LoadedNoteIsSentInCoreChunksAndTranscribed()
    {
        Api(stub.Api);
        Cloud.Save(CloudStub.Key);
        var wav = App.Wav("cloud.wav", 3);
        Load(wav);
        var c = Prepare(Parts(wav))["chunks"].AsArray().Single();
        Assert.Equal(("audio.wav", "audio/wav", 0.0), ((string)c["name"], (string)c["mime"], (double)c["offset"]));
        var r = app.Call("cloudSend", new { path = (string)c["path"], name = "audio.wav", mime = "audio/wav", model = "whisper-large-v3", language = "fr" });
        Assert.True((bool)r["ok"]);
        Assert.Equal("fr", (string)r["language"]);
        App.ToneStretches(r["segments"]);
    }

    [Fact]
    public void PrepareSendsOneServedFileAsItselfAndElseCoreChunks()
    {
        // The core's MP3 of a 3 s note goes up as itself and comes back in stretches, in no language named.
        Api(stub.Api);
        Cloud.Save(CloudStub.Key);
        Load(App.Wav("tone.wav", 3));
        var mp3 = Path.Combine(App.Home, "a.mp3");
        var m = app.Mark;
        app.Engine(new { cmd = "export", path = mp3, format = "mp3_192" });
        app.Event("exported", m);
        var opus = Bytes("a.opus", 1000);
        var r = Prepare(Parts(mp3));
        var c = r["chunks"].AsArray().Single();
        Assert.True((bool)r["direct"]);
        Assert.Equal((mp3, 0.0, "audio.mp3", "audio/mpeg"), ((string)c["path"], (double)c["offset"], (string)c["name"], (string)c["mime"]));
        r = app.Call("cloudSend", new { path = mp3, name = (string)c["name"], mime = (string)c["mime"], model = "whisper-large-v3" });
        Assert.Equal("", (string)r["language"]);
        App.ToneStretches(r["segments"]);
        c = Prepare(Parts(opus))["chunks"][0];
        Assert.Equal(("audio.ogg", "audio/ogg"), ((string)c["name"], (string)c["mime"]));

        // The core holds a 2 s note; its 16 kHz 16-bit chunks tell the whole note from a 1 s clip.
        Load(App.Wav("two.wav", 2));
        foreach (var (args, bytes) in new[] { (Parts(mp3, mp3), 64_044L), (new { clip = 1 }, 32_044L) })
        {
            r = Prepare(args);
            c = r["chunks"].AsArray().Single();
            Assert.Null(r["direct"]);
            Assert.Equal(("audio.wav", bytes), ((string)c["name"], new FileInfo((string)c["path"]).Length));
        }
    }

    [Fact]
    public async Task TranscribeReportsRefusalsLimitsAndOffline()
    {
        var small = Bytes("small.wav", 100);
        Api(stub.Api);
        Cloud.Save("gsk_bad_0123456789abcdef");
        var r = await Send(small);
        Assert.Equal(("key", 401), ((string)r["error"], (int)r["status"]));

        Cloud.Save(CloudStub.Key);
        var big = Path.Combine(App.Home, "big.wav");
        using (var f = File.Create(big)) f.SetLength(26_000_000);
        try { Assert.Equal("toolarge", (string)(await Send(big))["error"]); }
        finally { File.Delete(big); }

        using var s = new Server();
        s.Routes["/openai/v1/audio/transcriptions"] = c => { c.Response.StatusCode = 429; c.Response.AddHeader("Retry-After", "7"); };
        Api(s.Url + "/openai/v1");
        Assert.Equal("audio", (string)(await Send(Bytes("empty.wav", 0)))["error"]);
        Assert.Empty(s.Log);
        r = await Send(small);
        Assert.Equal(("limit", 7.0), ((string)r["error"], (double)r["retryAfter"]));

        Api($"http://127.0.0.1:{Server.FreePort()}/openai/v1");
        Assert.Equal("offline", (string)(await Send(small))["error"]);
    }
}
