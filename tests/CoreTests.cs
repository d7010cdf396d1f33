/*
 * Drives the native audio engine directly through its JSON command entry point, with no page in
 * between. Each test loads PCM from a generated WAV into the engine, then sends commands and
 * checks the files or replies that result. Apply followed by export must lower the faint noise and
 * write a 24-bit WAV of the same length plus an MP3 of the expected size. cloudAudio must cut a
 * span into 16 kHz mono chunks, and commands sent before any audio, or text that is not JSON, get
 * fixed error replies.
 */
using System.Text.Json;
using NAudio.Wave;

namespace CyreZo.Tests;

[Collection("app")]
public class CoreTests(App app)
{
    /// <summary>
    /// Serializes the anonymous object as the command text and parses the reply; the cast throws if
    /// the reply is not a JSON object.
    /// </summary>
    static JsonObject Call(object cmd) => (JsonObject)JsonNode.Parse(NativeEngine.Call(JsonSerializer.Serialize(cmd)));

    /// <summary>
    /// Reads every sample of the file as float and gives the whole buffer to the engine as one
    /// channel at 48000 Hz; the returned array is the reference that output is compared with.
    /// </summary>
    static float[] Load(double seconds)
    {
        using var r = new WaveFileReader(App.Wav("core.wav", seconds));
        var pcm = new float[r.SampleCount];
        Assert.Equal(pcm.Length, r.ToSampleProvider().Read(pcm, 0, pcm.Length));
        Assert.True(NativeEngine.Load(pcm, 1, 48000, "core.wav"));
        return pcm;
    }

    /// <summary>
    /// Root mean square over the half-open index range [from, to), squared in double; callers pass
    /// to &gt; from. For example, 43200 to 48000 averages 4800 samples, the last tenth of the first
    /// second.
    /// </summary>
    static double Rms(float[] x, int from, int to) => Math.Sqrt(x.Skip(from).Take(to - from).Sum(v => (double)v * v) / (to - from));

    [Fact]
    public void ApplyThenExportWritesTheCleanedAudioAsMp3AndWav()
    {
        var pcm = Load(3);
        Assert.True((bool)Call(new { cmd = "apply" })["ok"]);
        // Export is sent only once the full render is current, so both files hold the applied
        // result.
        App.Until(() => (bool)App.State()["fullRenderIsCurrent"]);
        var mp3 = Path.Combine(App.Home, "core.mp3");
        var wav = Path.Combine(App.Home, "core-clean.wav");
        Assert.True((bool)Call(new { cmd = "export", path = mp3, format = "mp3_192" })["ok"]);
        Assert.True((bool)Call(new { cmd = "export", path = wav, format = "wav24" })["ok"]);
        // Both exports finish in the background, so the test waits until the exporting flag clears
        // and both files exist.
        App.Until(() => !(bool)App.State()["exporting"] && File.Exists(mp3) && File.Exists(wav));

        using (var r = new WaveFileReader(wav))
        {
            Assert.Equal((24, 48000, 1), (r.WaveFormat.BitsPerSample, r.WaveFormat.SampleRate, r.WaveFormat.Channels));
            Assert.Equal(pcm.Length, r.SampleCount);
            var clean = new float[pcm.Length];
            // For s = 1 the window is samples 91200 to 96000; the cleaned RMS there must be under
            // a quarter of the input's, about 12 dB lower.
            r.ToSampleProvider().Read(clean, 0, clean.Length);
            // 0.9-1.0 s of each second is the faint noise between the tone's bursts.
            foreach (var s in new[] { 0, 1, 2 })
                Assert.True(Rms(clean, 48000 * s + 43200, 48000 * s + 48000) < Rms(pcm, 48000 * s + 43200, 48000 * s + 48000) / 4);
        }

        using var f = File.OpenRead(mp3);
        var frames = 0;
        // LoadFromStream returns null at the end of the stream, and every frame must keep 48 kHz.
        // For 3 s, 144000 samples is 125 frames of 1152, so only 126 to 128 frames pass the range
        // check.
        for (Mp3Frame m; (m = Mp3Frame.LoadFromStream(f)) != null; frames++) Assert.Equal(48000, m.SampleRate);
        // One frame is the LAME tag; the encoder adds its delay and pads the last frame.
        Assert.InRange(frames * 1152 - pcm.Length, 1152, 3 * 1152);
    }

    [Fact]
    public void CloudAudioSplitsTheSpanInto16kHzChunks()
    {
        Load(3.2);
        var dir = Path.Combine(App.Home, "cloud");
        // The span 0.5 to 3.0 s with maxSec 1 must start chunks at 0.5, 1.5 and 2.5 s, and the
        // last chunk holds only the remaining 0.5 s (8000 samples).
        var chunks = Call(new { cmd = "cloudAudio", dir, from = 0.5, to = 3.0, maxSec = 1 })["chunks"].AsArray();
        Assert.Equal([0.5, 1.5, 2.5], chunks.Select(c => (double)c["offset"]));
        Assert.Equal([(16000, 1, 1.0), (16000, 1, 1.0), (16000, 1, 0.5)], chunks.Select(c =>
        {
            using var r = new WaveFileReader((string)c["path"]);
            return (r.WaveFormat.SampleRate, r.WaveFormat.Channels, r.SampleCount / 16000.0);
        }));
    }

    [Fact]
    public void WithoutAudioCommandsAnswerNoaudioAndTextThatIsNotJsonAnswersJson()
    {
        // Start without Load leaves no audio. The replies are compared as exact strings, so key
        // order and spacing must match.
        NativeEngine.Start();
        foreach (var cmd in new[] { "play", "apply" })
            Assert.Equal("""{"ok":false,"error":"noaudio"}""", NativeEngine.Call($$"""{"cmd":"{{cmd}}"}"""));
        Assert.Equal("""{"ok":false,"error":"json"}""", NativeEngine.Call("not json"));
    }
}
