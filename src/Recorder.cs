using System;
using System.IO;
using System.Text;
using NAudio.Wave;

namespace CyreZo;

// Records straight to a WAV in Documents, and keeps a live copy of what it captures
// so the transcriber can read the recording while it is still rolling.
sealed class Recorder
{
    WaveInEvent _in;
    WaveFileWriter _w;
    string _path;
    long _frames;
    bool _paused;
    DateTime _last;
    internal Action<double, double> OnLevel;

    internal static string Folder
    {
        get
        {
            var f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "CyreZo", "Recordings");
            Directory.CreateDirectory(f);
            return f;
        }
    }

    // A 16 kHz mono copy of the most recent audio.
    readonly object _ringLock = new();
    /// <summary>
    /// Holds 1,440,000 samples; older audio is overwritten in place.
    /// </summary>
    readonly short[] _ring = new short[16000 * 90];  // 90 s at 16 kHz

    // Low-pass FIR for the 3:1 decimation from 48 kHz to 16 kHz.
    static readonly float[] Taps = MakeTaps();
    /// <summary>
    /// Circular FIR history; its length must equal the number of taps.
    /// </summary>
    readonly float[] _hist = new float[31];   // last 31 input samples: FIR history
    int _histPos;
    int _phase;                               // counts input samples; every third one emits an output

    void Push(float v)
    {
        _hist[_histPos] = v;
        // After the write, _histPos points to the oldest sample, so the loop below runs from
        // oldest to newest.
        _histPos = _histPos == 30 ? 0 : _histPos + 1;
        // Only one output comes out per three inputs: 48 kHz in, 16 kHz out.
        if (++_phase < 3) return;             // x1, x2 emit nothing
        _phase = 0;

        float a = 0;
        var p = _histPos;
        foreach (var t in Taps)
        {
            a += t * _hist[p];
            p = p == 30 ? 0 : p + 1;
        }

        // The output is clamped before the narrowing cast, so overshoot saturates instead of
        // wrapping.
        _ring[_ringTotal % _ring.Length] = (short)Math.Clamp((int)Math.Round(a * 32767), short.MinValue, short.MaxValue);
        _ringTotal++;
    }

    /// <summary>
    /// The 7 kHz cutoff stays below the 8 kHz Nyquist limit of the 16 kHz output, which keeps
    /// aliasing down.
    /// </summary>
    static float[] MakeTaps()
    {
        // Windowed-sinc low-pass (7 kHz at 48 kHz, Hamming window), normalised to unity gain.
        var t = new float[31];
        double sum = 0, cutoff = 7000.0 / 48000.0;
        for (var i = 0; i < 31; i++)
        {
            var n = i - 15;
            var s = n == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * n) / (Math.PI * n);
            // The Hamming index uses i/30, so the window's end points fall on taps 0 and 30.
            t[i] = (float)(s * (0.54 - 0.46 * Math.Cos(2 * Math.PI * i / 30)));
            sum += t[i];
        }
        // The taps are divided by their sum so a steady level passes through unchanged.
        for (var i = 0; i < 31; i++) t[i] = (float)(t[i] / sum);
        return t;
    }
    long _ringTotal;   // samples ever pushed, at 16 kHz

    internal System.Text.Json.Nodes.JsonObject LiveWav(string path, double from)
    {
        short[] audio;
        long at, end;
        lock (_ringLock)
        {
            end = _ringTotal;
            // The start is clamped to what the ring still holds and to zero; a from of 10 s with
            // 100 s recorded gives at = 160000, and end − at must not be more than 1440000.
            at = Math.Max(Math.Max((long)(from * 16000), end - _ring.Length), 0);
            // Less than 0.1 s (1600 samples) yields null.
            if (end - at < 1600) return null;
            audio = new short[end - at];
            // The copy is made under the lock; the file write happens outside it, so capture is
            // not blocked.
            for (var i = 0; i < audio.Length; i++)
                audio[i] = _ring[(at + i) % _ring.Length];
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var s = new FileStream(path, FileMode.Create, FileAccess.Write);
            using var w = new BinaryWriter(s);
            var dataLen = audio.Length * 2;
            // A 44-byte PCM WAV header: RIFF size is 36 plus the data length.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataLen);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(16000);
            // The byte rate is 16000 × 2 = 32000, with a block align of 2.
            w.Write(32000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataLen);
            foreach (var v in audio) w.Write(v);
        }
        catch { return null; }
        return new System.Text.Json.Nodes.JsonObject {
            ["ok"] = true, ["path"] = path, ["from"] = at / 16000.0, ["to"] = end / 16000.0 };
    }

    internal string Start()
    {
        // Any recording still running is discarded rather than kept.
        Stop(false);
        if (WaveInEvent.DeviceCount == 0) return "nomic";
        try
        {
            _path = Path.Combine(Folder, "Recording " + DateTime.Now.ToString("yyyy-MM-dd 'at' HH.mm.ss") + ".wav");
            _in = new WaveInEvent { WaveFormat = new WaveFormat(48000, 16, 1), BufferMilliseconds = 50 };
            _w = new WaveFileWriter(_path, _in.WaveFormat);
            _frames = 0;
            _paused = false;
            // The ring and filter state are reset under the lock, since LiveWav may be reading.
            lock (_ringLock) { _ringTotal = 0; _histPos = 0; _phase = 0; Array.Clear(_hist, 0, _hist.Length); }  // fresh curve
            var w = _w;   // this capture's own writer: a late callback of a stopped capture must not reach a newer one
            _in.DataAvailable += (_, a) =>
            {
                var peak = 0;
                // The peak is measured even while paused, so the meter callback still fires while
                // paused.
                for (var i = 0; i + 1 < a.BytesRecorded; i += 2)
                {
                    var s = Math.Abs((int)BitConverter.ToInt16(a.Buffer, i)); if (s > peak) peak = s;
                }
                // The capture thread can still be here when Stop runs on the UI thread; Stop closes
                // the writer under the same lock, so a write never meets a closed or replaced one.
                lock (_ringLock)
                if (!_paused && _w == w)
                {
                    w.Write(a.Buffer, 0, a.BytesRecorded);
                    // Bytes divided by 2 gives frames, for 16-bit mono.
                    _frames += a.BytesRecorded / 2;
                    for (var i = 0; i + 1 < a.BytesRecorded; i += 2)
                        Push(BitConverter.ToInt16(a.Buffer, i) / 32768f);
                }
                // Level updates are limited to about one every 80 ms.
                if ((DateTime.UtcNow - _last).TotalMilliseconds > 80)
                {
                    _last = DateTime.UtcNow;
                    OnLevel?.Invoke(_paused ? 0 : peak / 32768.0, _frames / 48000.0);
                }
            };
            _in.StartRecording();
            return null;
        }
        catch { Stop(false); return "denied"; }
    }

    internal void Pause(bool on) { _paused = on; }

    // keep=false deletes the file (cancel); keep=true returns its path
    internal string Stop(bool keep)
    {
        try { _in?.StopRecording(); } catch { }
        _in?.Dispose(); _in = null;
        lock (_ringLock) { _w?.Dispose(); _w = null; }
        var path = _path; _path = null;
        if (path == null) return null;
        // A stop with keep=true still deletes recordings shorter than 0.1 s (4800 frames) and
        // returns null.
        if (!keep || _frames < 48000 * 0.1) { try { File.Delete(path); } catch { } return null; }
        return path;
    }
}
