/*
 * Tests the page-facing operations of the main form through app.Call, app.Post and the events
 * collected in app.Heard. These cover routing of opened and dropped files, loading a note from
 * audio parts, decoding in the page, project save and open, session and preference files, text
 * saving, existence checks, transcription and playback. Since turns the events after a mark into
 * short strings such as "loading decode" or "loadFailed unreadable", so a test can compare a whole
 * sequence at once. Speaker reads back the WAV at speaker.wav under App.Home, which the playback
 * test compares with the analysed peak.
 */
using System.Text;
using NAudio.Wave;

namespace CyreZo.Tests;

[Collection("app")]
public class JobTests(App app)
{
    /// <summary>
    /// TakeWhile stops before end, so Append puts end back. Only events with an evt field are kept,
    /// each written as evt, step and reason joined and trimmed: evt loading with step decode gives
    /// "loading decode", and loaded alone gives "loaded".
    /// </summary>
    List<string> Since(int m, JsonObject end)
    {
        lock (app.Heard)
            return app.Heard.Skip(m).TakeWhile(e => e != end).Append(end).Where(e => e["evt"] is not null)
                .Select(e => $"{e["evt"]} {e["step"]}{e["reason"]}".Trim()).ToList();
    }

    /// <summary>
    /// Sends loadNote with one part per path and returns the event strings up to the first loaded,
    /// loadFailed or decodeInPage after the mark.
    /// </summary>
    List<string> Load(params string[] paths)
    {
        var m = app.Mark;
        app.Call("loadNote", new { name = "n", parts = paths.Select(p => new { path = p }) });
        return Since(m, app.Next(e => (string)e["evt"] is "loaded" or "loadFailed" or "decodeInPage", m));
    }

    static float[] Speaker()
    {
        // FileShare.ReadWrite allows reading while another handle writes the file. The bytes are
        // copied to memory first, and an empty file gives an empty array instead of a reader
        // error.
        using var f = new FileStream(Path.Combine(App.Home, "speaker.wav"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var ms = new MemoryStream(); f.CopyTo(ms); ms.Position = 0;
        if (ms.Length == 0) return [];
        using var r = new WaveFileReader(ms);
        var s = new float[r.SampleCount]; r.ToSampleProvider().Read(s, 0, s.Length);
        return s;
    }

    [Fact]
    public void RouteOpensAProjectAloneAndAddsOnlyExistingFiles()
    {
        var wav = App.Wav("r.wav", 0.1);
        var kbtr = Path.Combine(App.Home, "x.KBTR");
        var m = app.Mark;
        // Route runs on the UI thread. The first call has a wav and an upper-case .KBTR that is
        // never created on disk; the second has a missing file, a folder and the wav. Up to the
        // first addFiles the events must be openProject then addFiles, and that addFiles lists
        // only the wav.
        app.OnUi(() => app.Form.Route([wav, kbtr]));
        app.OnUi(() => app.Form.Route([Path.Combine(App.Home, "missing.wav"), App.Home, wav]));
        var added = app.Next(e => (string)e["evt"] == "addFiles", m);
        Assert.Equal(["openProject", "addFiles"], Since(m, added));
        Assert.Equal(kbtr, (string)app.Event("openProject", m)["path"]);
        var f = Assert.Single(added["files"].AsArray());
        Assert.Equal(wav, (string)f["path"]);
        Assert.Equal("r.wav", (string)f["name"]);
    }

    [Fact]
    public void DroppedFilesReachRouteAsCopiesUnderTheirNames()
    {
        // As the bridge does: each file up first, then the message naming the numbers they got.
        JsonObject Drop(params string[] paths)
        {
            var m = app.Mark;
            // Each file is posted with its name in the query, and the reply text is the number it
            // was given. The second post lists those numbers, comma-joined, with a dropFiles body.
            var numbers = paths.Select(p => app.Post("/__webview/file?" + Uri.EscapeDataString(Path.GetFileName(p)), new ByteArrayContent(File.ReadAllBytes(p))).Content.ReadAsStringAsync().Result);
            app.Post("/__webview/post?" + string.Join(",", numbers), new StringContent("{\"op\":\"dropFiles\"}"));
            return app.Next(e => (string)e["evt"] is "addFiles" or "openProject", m);
        }

        string[] wavs = [App.Wav("drop 1.wav", 0.1), App.Wav("drop2.wav", 0.2)];
        var added = Drop(wavs)["files"].AsArray();
        Assert.Equal(wavs.Select(Path.GetFileName), added.Select(f => (string)f["name"]));
        for (var i = 0; i < wavs.Length; i++)
        {
            // Each path must differ from its source but hold the same bytes, so the files arrive
            // as copies; names are kept, including the space in "drop 1.wav".
            Assert.NotEqual(wavs[i], (string)added[i]["path"]);
            Assert.Equal(File.ReadAllBytes(wavs[i]), File.ReadAllBytes((string)added[i]["path"]));
        }
        var kbtr = Path.Combine(App.Home, "drop.kbtr");
        File.WriteAllText(kbtr, "x");
        // When a .kbtr is dropped with a wav, the returned event has a path field, which addFiles
        // lacks, so it must be openProject for that project.
        Assert.EndsWith("drop.kbtr", (string)Drop(wavs[0], kbtr)["path"]);
    }

    [Fact]
    public void LoadNoteDecodesPartsInOrderAndFailsOnNothingReadable()
    {
        // Parts of 1 s and 0.5 s, with different rates and channel counts, join in order to 1.5 s
        // within 5 ms, and the note takes the first part's file name.
        Assert.Equal(["loading decode", "loading analyse", "loaded"], Load(App.Wav("a.wav", 1, 44100, 2), App.Wav("b.wav", 0.5, 16000)));
        var st = App.State();
        Assert.True((bool)st["loaded"]);
        Assert.Equal("a.wav", (string)st["fileName"]);
        Assert.InRange((double)st["duration"], 1.495, 1.505);

        // No parts, or a path that does not exist, both fail as unreadable after the decode step
        // starts.
        Assert.Equal(["loading decode", "loadFailed unreadable"], Load());
        Assert.Equal(["loading decode", "loadFailed unreadable"], Load(Path.Combine(App.Home, "gone.wav")));
    }

    [Fact]
    public void APartWindowsCannotReadIsDecodedByThePage()
    {
        var ogg = Path.Combine(App.Home, "x.ogg");
        // Five bytes named .ogg cannot be read here, so the part goes to the page: decodeInPage
        // carries the name and a URL whose path serves the original bytes.
        File.WriteAllBytes(ogg, [1, 2, 3, 4, 5]);
        var m = app.Mark;
        Assert.Equal(["loading decode", "decodeInPage"], Load(ogg));
        var ev = app.Event("decodeInPage", m);
        Assert.Equal("x.ogg", (string)ev["name"]);
        Assert.Equal(File.ReadAllBytes(ogg), app.Get(new Uri((string)ev["url"]).PathAndQuery).Content.ReadAsByteArrayAsync().Result);

        // The page's result comes back as raw 32-bit floats on /__pcm. 24000 samples of a
        // half-amplitude sine must give a 0.5 s duration, consistent with 48000 samples a second.
        var pcm = Enumerable.Range(0, 24000).Select(i => (float)(0.5 * Math.Sin(i * 0.04))).ToArray();
        var body = new byte[pcm.Length * 4];
        Buffer.BlockCopy(pcm, 0, body, 0, body.Length);
        m = app.Mark;
        app.Post("/__pcm", new ByteArrayContent(body));
        app.Event("loaded", m);
        Assert.Equal(0.5, (double)App.State()["duration"], 3);
    }

    [Fact]
    public void AProjectKeepsItsJsonAndAudio()
    {
        var wav = App.Wav("p.wav", 0.2);
        var path = Path.Combine(App.Home, "p.kbtr");
        // The é checks that non-ASCII JSON round-trips unchanged through the project.
        const string json = "{\"notes\":[{\"t\":\"é\"}]}";
        // Each files entry copies from a source path to a name inside the project; on open, that
        // audio is found under audioDir at the same relative name.
        var saved = app.Call("projectSave", new { json, path, files = new[] { new { from = wav, name = "audio/1-a.wav" } } });
        Assert.Equal(path, (string)saved["path"]);
        Assert.Equal("p.kbtr", (string)saved["name"]);

        var open = app.Call("projectOpen", new { path });
        Assert.Equal(json, (string)open["json"]);
        Assert.Equal(path, (string)open["path"]);
        Assert.Equal("p.kbtr", (string)open["name"]);
        Assert.Equal(File.ReadAllBytes(wav), File.ReadAllBytes(Path.Combine((string)open["audioDir"], "audio", "1-a.wav")));
    }

    [Fact]
    public void SessionAndPrefsPersist()
    {
        // Saving an empty string deletes session.json instead of writing an empty file.
        var session = Path.Combine(Program.Paths.SettingsDir, "session.json");
        app.Call("sessionSave", new { json = "X" });
        Assert.Equal("X", (string)app.Call("sessionLoad")["json"]);
        app.Call("sessionSave", new { json = "" });
        Assert.False(File.Exists(session));

        // A prefs.json that is not JSON reads as an empty object. prefsSet then writes the keys in
        // the given order, with n kept as the number 2.
        File.WriteAllText(Path.Combine(Program.Paths.SettingsDir, "prefs.json"), "not json");
        Assert.Empty(app.Call("prefsGet"));
        app.Call("prefsSet", new { theme = "dark", n = 2 });
        Assert.Equal("{\"theme\":\"dark\",\"n\":2}", app.Call("prefsGet").ToJsonString());
    }

    [Fact]
    public void SaveTextWritesTextWithBomAndBase64Exactly()
    {
        var txt = Path.Combine(App.Home, "t.txt");
        // saveText writes to the path given to app.Choose and returns it. Text gets the UTF-8 BOM
        // EF BB BF in front, while base64 content is decoded and written exactly, with no BOM,
        // including its 0 and 0xFF bytes.
        app.Choose(txt);
        Assert.Equal(txt, (string)app.Call("saveText", new { ext = "txt", text = "héllo" })["path"]);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }.Concat(Encoding.UTF8.GetBytes("héllo")), File.ReadAllBytes(txt));

        var srt = Path.Combine(App.Home, "t.srt");
        byte[] raw = [0, 0xFF, 10, 65];
        app.Choose(srt);
        app.Call("saveText", new { ext = "srt", base64 = Convert.ToBase64String(raw) });
        Assert.Equal(raw, File.ReadAllBytes(srt));
    }

    [Fact]
    public void ExistsAndUnknownOp()
    {
        // Only the generated wav exists; a missing file and an empty path both report false.
        var r = app.Call("exists", new { paths = new[] { App.Wav("e.wav", 0.1), Path.Combine(App.Home, "no.wav"), "" } });
        Assert.Equal("[true,false,false]", r["exists"].ToJsonString());
        Assert.Equal("{\"ok\":false,\"error\":\"unknown op\"}", app.Call("nope").ToJsonString());
    }

    [Fact]
    public void TranscribeFindsTheToneStretches()
    {
        var wav = App.Wav("s.wav", 3);
        Load(wav);
        var m = app.Mark;
        // The model argument is a path, and a path that does not exist, here wav plus ".x",
        // answers with error model; the segments found are checked by App.ToneStretches.
        Assert.True((bool)app.Engine(new { cmd = "transcribe", model = wav, language = "en" })["ok"]);
        var ev = app.Event("transcript", m);
        Assert.Equal("en", (string)ev["language"]);
        App.ToneStretches(ev["segments"]);
        Assert.Equal("{\"ok\":false,\"error\":\"model\"}", app.Engine(new { cmd = "transcribe", model = wav + ".x", language = "en" }).ToJsonString());
    }

    [Fact]
    public void PlayReachesTheSpeaker()
    {
        Load(App.Wav("play.wav", 1));
        // Converts the analysis peak from dB to linear with 10^(dB/20), so -6.02 dB gives 0.5. The
        // samples appended to speaker.wav after playback starts must peak within 0.02 of this
        // value, and the value itself must be near 0.5.
        var peak = Math.Pow(10, (double)App.State()["analysis"]["peakDb"] / 20);
        var before = Speaker().Length;
        var m = app.Mark;
        Assert.True((bool)app.Engine(new { cmd = "play" })["ok"]);
        app.Event("ended", m, 10);
        Assert.InRange(Speaker().Skip(before).Max(Math.Abs), peak - 0.02, peak + 0.02);
        Assert.InRange(peak, 0.45, 0.55);
    }
}
