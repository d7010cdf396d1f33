/*
 * Tests the model downloader in two ways: through the page's command bridge on the app, and
 * directly on Engines objects built from a JSON spec that points at a local Server. The bridge
 * test downloads, cancels a slow download and frees an old file. The direct tests check several
 * behaviours: resuming from a .partial file in whole 1000-byte pieces, re-requesting a short piece
 * with a Range header, switching to a fallback URL, deleting output whose SHA-256 differs, and
 * refusing to start without enough free space while listing what could be freed. Events from each
 * Engines are kept in _events and read back with Last.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CyreZo.Tests;

[Collection("app")]
public class EnginesTests(App app)
{
    /// <summary>
    /// Returns the message only when it is an engine event for that engine and state, otherwise
    /// null, so it works as a predicate for app.Next.
    /// </summary>
    static JsonObject Ev(JsonObject m, string which, string state) =>
        (string)m["event"] == "engine" && (string)m["which"] == which && (string)m["state"] == state ? m : null;

    [Fact]
    public void DownloadCancelAndFreeThroughThePage()
    {
        var dir = app.Form.Engines.Dir;
        Assert.False((bool)app.Call("engines")["speech"]["installed"]);

        // The mark is taken before the command, so only messages that follow it are searched.
        var mark = app.Mark;
        Assert.True((bool)app.Call("engineDownload", new { which = "speech" })["ok"]);
        var done = app.Next(m => Ev(m, "speech", "done") != null, mark);
        var path = Path.Combine(dir, "ggml-base.bin");
        Assert.Equal(path, (string)done["path"]);
        // After the mark, the speech events must be exactly verifying and then done; any other
        // state for speech in between fails the check.
        lock (app.Heard)
            Assert.Equal(["verifying", "done"], app.Heard.Skip(mark).Where(m => (string)m["which"] == "speech").Select(m => (string)m["state"]));
        var status = app.Call("engines")["speech"];
        Assert.True((bool)status["installed"]);
        Assert.Equal(path, (string)status["path"]);
        // The installed file must be byte-identical to app.Speech.
        Assert.Equal(app.Speech, File.ReadAllBytes(path));

        mark = app.Mark;
        app.Call("engineDownload", new { which = "translate" });
        // The test waits until the server has logged the request for /slow and then lets 300 ms
        // pass, so the download is still running when downloading is read and the cancel is sent.
        App.Until(() => { lock (app.Net.Log) return app.Net.Log.Contains("GET /slow"); });
        Thread.Sleep(300);
        Assert.True((bool)app.Call("engines")["translate"]["downloading"]);
        app.Call("engineCancel", new { which = "translate" });
        app.Next(m => Ev(m, "translate", "cancelled") != null, mark, 10);

        // A 10-byte old.bin placed in the engine folder must be removed by engineFree with what
        // set to previous.
        var old = Path.Combine(dir, "old.bin");
        File.WriteAllBytes(old, new byte[10]);
        Assert.True((bool)app.Call("engineFree", new { what = "previous" })["ok"]);
        Assert.False(File.Exists(old));
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own randomly named engine
    /// folder under App.Home and sees no other test's files.
    /// </summary>
    readonly string _dir = Directory.CreateDirectory(Path.Combine(App.Home, "eng-" + Guid.NewGuid().ToString("N"))).FullName;
    readonly List<JsonObject> _events = new();
    /// <summary>
    /// 3500 bytes served through three part URLs with partBytes 1000 give pieces of 1000, 1000 and
    /// 1500 bytes; the last URL serves everything from byte 2000 on.
    /// </summary>
    static readonly byte[] Data = Enumerable.Range(0, 3500).Select(i => (byte)(i * 7 % 251)).ToArray();

    /// <summary>
    /// Lower-case hex SHA-256 of the bytes, used as the spec's sha256.
    /// </summary>
    static string Hash(byte[] d) => BitConverter.ToString(SHA256.Create().ComputeHash(d)).Replace("-", "").ToLowerInvariant();

    /// <summary>
    /// Part URLs and the fallback are made absolute against the server's Url, and a null fallback
    /// stays null. previous names old.bin at 10 bytes, so Previous only matches a file of that
    /// exact size.
    /// </summary>
    JsonObject Spec(Server net, string file, long bytes, string sha, string fallback, params string[] parts) => new()
    {
        ["file"] = file, ["bytes"] = bytes, ["sha256"] = sha, ["partBytes"] = 1000,
        ["parts"] = new JsonArray(parts.Select(p => (JsonNode)(net.Url + p)).ToArray()),
        ["fallback"] = fallback == null ? null : net.Url + fallback,
        ["previous"] = new JsonObject { ["file"] = "old.bin", ["bytes"] = 10 },
    };

    /// <summary>
    /// The spec goes in as JSON text. Each event object is serialized and parsed back so tests can
    /// read it as a JsonObject, and the list is locked here and in Last.
    /// </summary>
    Engines Make(JsonObject speech, JsonObject translate = null)
    {
        var e = new Engines(new JsonObject { ["speech"] = speech, ["translate"] = translate }.ToJsonString(), _dir);
        e.OnEvent = o => { lock (_events) _events.Add(JsonNode.Parse(JsonSerializer.Serialize(o)) as JsonObject); };
        return e;
    }

    /// <summary>
    /// Latest event for that engine; throws if there is none.
    /// </summary>
    JsonObject Last(string which) { lock (_events) return _events.Last(m => (string)m["which"] == which); }

    [Fact]
    public async Task ResumesFromWholePiecesAndRestartsAPieceWhoseRangeIsRefused()
    {
        using var net = new Server();
        var tries = 0;
        // First answer ends short; the retry ignores its Range and sends the whole piece.
        net.Routes["/p1"] = c =>
        {
            var n = tries++ == 0 ? 400 : 1000;
            c.Response.ContentLength64 = n;
            c.Response.OutputStream.Write(Data, 1000, n);
        };
        net.Bytes("/p2", Data.Skip(2000).ToArray());
        var e = Make(Spec(net, "s.bin", Data.Length, Hash(Data), null, "/p0", "/p1", "/p2"));
        // The partial file holds a correct piece 0 followed by 500 zero bytes of an unfinished
        // piece 1.
        File.WriteAllBytes(e.PathOf("speech") + ".partial", Data.Take(1000).Concat(new byte[500]).ToArray());

        await e.Start("speech");

        // Piece 0 is kept, so /p0 is never requested, and the 500 bytes past it are dropped, so
        // /p1 starts without Range. The first reply gives 400 bytes, so the retry asks for
        // bytes=400-. That reply ignores the Range and sends all 1000 bytes, and the piece must be
        // taken from its start for the file to equal Data.
        Assert.Equal(["GET /p1", "GET /p1 bytes=400-", "GET /p2"], net.Log);
        Assert.Equal("done", (string)Last("speech")["state"]);
        Assert.Equal(Data, File.ReadAllBytes(e.PathOf("speech")));
    }

    [Fact]
    public async Task RefusedPartGoesToFallbackAndBadHashIsDeleted()
    {
        using var net = new Server();
        net.Bytes("/all", Data);
        // /p0 to /p2 have no routes and answer 404, so speech must switch to /all, which serves
        // the whole file. translate's expected hash is of a single zero byte, so fetching Data
        // must end with reason checksum and no file left.
        var e = Make(Spec(net, "s.bin", Data.Length, Hash(Data), "/all", "/p0", "/p1", "/p2"),
            Spec(net, "t.bin", Data.Length, Hash(new byte[1]), null, "/all"));

        await e.Start("speech");
        Assert.Equal("done", (string)Last("speech")["state"]);
        Assert.Equal(Data, File.ReadAllBytes(e.PathOf("speech")));

        await e.Start("translate");
        Assert.Equal("checksum", (string)Last("translate")["reason"]);
        Assert.False(File.Exists(e.PathOf("translate") + ".partial"));
        Assert.False(File.Exists(e.PathOf("translate")));
    }

    [Fact]
    public async Task SpaceCheckAndExactSizes()
    {
        using var net = new Server();
        // 2^60 bytes is the size for speech; the test expects the space check to fail with it.
        const long huge = 1L << 60;
        var e = Make(Spec(net, "s.bin", huge, "", null, "/p0"), Spec(net, "t.bin", 100, "", null, "/p0"));
        var old = Path.Combine(_dir, "old.bin");
        // A 99-byte translate file is short of its 100 bytes, so it is not installed. A 9-byte
        // old.bin is not the 10 bytes previous names, so there is no previous, and canFree comes
        // out empty.
        File.WriteAllBytes(e.PathOf("translate"), new byte[99]);
        File.WriteAllBytes(old, new byte[9]);
        Assert.False(e.Installed("translate"));
        Assert.Null(e.Previous("speech"));
        await e.Start("speech");
        Assert.Equal("[]", Last("speech")["canFree"].ToJsonString());
        // With exact sizes, translate counts as installed and old.bin as previous, and canFree
        // then lists translate with its 100 bytes.
        File.WriteAllBytes(e.PathOf("translate"), new byte[100]);
        File.WriteAllBytes(old, new byte[10]);
        Assert.True(e.Installed("translate"));
        Assert.Equal(old, e.Previous("speech"));

        await e.Start("speech");
        var ev = Last("speech");
        Assert.Equal("space", (string)ev["reason"]);
        // needed is the file size plus 200,000,000 bytes, and the reported free space must lie
        // between 1 and 2^60.
        Assert.Equal(huge + 200_000_000, (long)ev["needed"]);
        Assert.InRange((long)ev["free"], 1, huge);
        Assert.Equal("""[{"what":"translate","bytes":100}]""", ev["canFree"].ToJsonString());
        // No request reaches the server, because the space check fails before any download starts.
        Assert.Empty(net.Log);
    }
}
