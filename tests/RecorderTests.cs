/*
 * Tests the recorder fed from the WAV file named in KT_MIC. The first test records with a pause, a
 * resume and a live clip through app.Call, and checks the rec events, the clip's format and
 * length, and that the kept file starts with the input's exact samples. Other tests cover a stop
 * within a tenth of a second that keeps no file, recStart without KT_MIC answering nomic, and
 * LiveWav on a constant input clamping a negative start.
 */
using System.Diagnostics;
using NAudio.Wave;

namespace CyreZo.Tests;

[Collection("app")]
public class RecorderTests(App app)
{
    /// <summary>
    /// KT_MIC is set only for the start call and cleared in finally, even if start throws, so later
    /// starts such as the nomic check find no input.
    /// </summary>
    static T Mic<T>(string wav, Func<T> start)
    {
        Environment.SetEnvironmentVariable("KT_MIC", wav);
        try { return start(); } finally { Environment.SetEnvironmentVariable("KT_MIC", null); }
    }

    /// <summary>
    /// Reads the whole data chunk and reinterprets each byte pair as a short; this fits the 16-bit
    /// files used here.
    /// </summary>
    static short[] Samples(string path)
    {
        using var r = new WaveFileReader(path);
        var b = new byte[r.Length];
        Assert.Equal(b.Length, r.Read(b, 0, b.Length));
        var s = new short[b.Length / 2];
        Buffer.BlockCopy(b, 0, s, 0, b.Length);
        return s;
    }

    [Fact]
    public void RecordsWithPauseAndLiveClipAndKeepsTheMicrophoneInput()
    {
        var mic = App.Wav("mic.wav", 2);
        var mark = app.Mark;
        var wall = Stopwatch.StartNew();
        // About 600 ms recording, 500 ms paused, then 400 ms recording; the kept length is later
        // checked against wall time minus paused time.
        Assert.True((bool)Mic(mic, () => app.Call("recStart"))["ok"]);
        Thread.Sleep(600);
        app.Call("recPause");
        var paused = Stopwatch.StartNew();
        Thread.Sleep(500);
        app.Call("recResume");
        paused.Stop();
        Thread.Sleep(400);
        var clip = app.Call("liveClip", new { from = 0 });
        var stop = app.Call("recStop");
        wall.Stop();
        var path = (string)stop["path"];
        try
        {
            Assert.Equal(Path.GetFileName(path), (string)stop["name"]);
            List<JsonObject> recs;
            lock (app.Heard) recs = app.Heard.Skip(mark).Where(m => (string)m["evt"] == "rec").ToList();
            Assert.Contains(recs, m => (double)m["level"] > 0);
            var secs = recs.Select(m => (double)m["seconds"]).ToList();
            // The seconds reported in rec events must never decrease and must grow overall.
            Assert.Equal(secs.OrderBy(s => s), secs);
            Assert.True(secs.Last() > secs.First());

            Assert.True((bool)clip["ok"]);
            using (var r = new WaveFileReader((string)clip["path"]))
            {
                Assert.Equal((16000, 1), (r.WaveFormat.SampleRate, r.WaveFormat.Channels));
                // The live clip is 16 kHz mono, and its sample count must equal (to − from) ×
                // 16000 to three decimal places.
                Assert.Equal(((double)clip["to"] - (double)clip["from"]) * 16000, r.SampleCount, 3);
            }

            var kept = Samples(path);
            var unpaused = wall.Elapsed.TotalSeconds - paused.Elapsed.TotalSeconds;
            // The kept length at 48000 samples a second must lie within 0.3 s under to 0.1 s over
            // the unpaused time. Its first 24000 samples, 0.5 s, must equal the input's.
            Assert.InRange(kept.Length / 48000.0, unpaused - 0.3, unpaused + 0.1);
            Assert.Equal(Samples(mic).Take(24000), kept.Take(24000));
        }
        finally { File.Delete(path); File.Delete((string)clip["path"]); }
    }

    [Fact]
    public void AStopBeforeATenthKeepsNothingAndNoMicrophoneAnswersNomic()
    {
        // Files already in Recorder.Folder are noted so the one new file can be found; a null from
        // Start means it started.
        var before = Directory.GetFiles(Recorder.Folder);
        var rec = new Recorder();
        Assert.Null(Mic(App.Wav("mic.wav", 2), rec.Start));
        var made = Directory.GetFiles(Recorder.Folder).Except(before).Single();
        // Stopping at once, within a tenth of a second, returns null and must delete the file it
        // made.
        var kept = rec.Stop(true);
        var left = File.Exists(made);
        File.Delete(made);
        Assert.Null(kept);
        Assert.False(left);

        var r = app.Call("recStart");
        Assert.Equal((false, "nomic"), ((bool)r["ok"], (string)r["error"]));
    }

    [Fact]
    public void LiveWavPassesASteadyLevelAndClampsItsStart()
    {
        var mic = Path.Combine(App.Home, "steady.wav");
        // One second of constant 8192 at 48 kHz, 16-bit, mono.
        using (var w = new WaveFileWriter(mic, new WaveFormat(48000, 16, 1)))
            w.WriteSamples(Enumerable.Repeat((short)8192, 48000).ToArray(), 0, 48000);
        var rec = new Recorder();
        Assert.Null(Mic(mic, rec.Start));
        var clip = Path.Combine(App.Home, "live.wav");
        try
        {
            Thread.Sleep(400);
            // A negative from is clamped to 0, and after the first 11 samples every value must
            // stay within 1 of 8192. A from past the returned to gives null.
            var r = rec.LiveWav(clip, -1);
            Assert.Equal(0.0, (double)r["from"]);
            // The first outputs come while the filter's history is still filling.
            Assert.All(Samples(clip).Skip(11), v => Assert.InRange(v, 8191, 8193));
            Assert.Null(rec.LiveWav(clip, (double)r["to"] + 1));
        }
        finally { rec.Stop(false); }
    }
}
