using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using NAudio.Wave;

namespace CyreZo;

// The native core, the speaker that plays from it, and the one decode done through Windows.

static class NativeEngine
{
    /// <summary>
    /// Start reads this, so it must be set before Start runs; Main points it at the install folder
    /// or the self-test folder.
    /// </summary>
    internal static string NativeDir = AppContext.BaseDirectory;
    static IntPtr _engine;
    /// <summary>
    /// Held in a static field so the garbage collector never reclaims the delegate while the core
    /// still holds its function pointer.
    /// </summary>
    static EventFn _keepAlive;
    internal static Action<string> OnEvent;   // core events

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void EventFn(IntPtr json, IntPtr ctx);

    [DllImport("kt", CallingConvention = CallingConvention.Cdecl)]
    static extern void kt_load_backends([MarshalAs(UnmanagedType.LPUTF8Str)] string dir);
    [DllImport("kt", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr kt_create(EventFn fn, IntPtr ctx);
    [DllImport("kt", CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int kt_load(IntPtr e, float* pcm, long frames, int channels, double rate,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string details);
    [DllImport("kt", CallingConvention = CallingConvention.Cdecl)]
    static extern unsafe int kt_append(IntPtr e, float* pcm, long frames, int channels, double rate);
    [DllImport("kt", CallingConvention = CallingConvention.Cdecl)]
    static extern IntPtr kt_call(IntPtr e, [MarshalAs(UnmanagedType.LPUTF8Str)] string json);
    [DllImport("kt", CallingConvention = CallingConvention.Cdecl)]
    static extern void kt_free(IntPtr s);
    // Called from the audio thread (Speaker.Read).
    [DllImport("kt", CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void kt_pull(IntPtr e, float* outBuf, int frames);

    internal static IntPtr Engine => _engine;

    /// <summary>
    /// Must run once before any Call, Load, Append or kt_pull; until it has run, Engine is
    /// IntPtr.Zero and Speaker plays silence.
    /// </summary>
    internal static void Start()
    {
        // DllImport("kt") loads THIS app's own copy of kt.dll from the exe's folder (Mono: the dllmap
        // in CyreZo.exe.config), never one found by PATH.
        // The backends load before kt_create, so the engine is created with them in place.
        kt_load_backends(NativeDir);
        // Core events arrive on whatever thread the core uses, so OnEvent handlers must marshal to
        // the UI thread themselves.
        _keepAlive = (json, _) => { var s = Utf8(json); OnEvent?.Invoke(s); };
        _engine = kt_create(_keepAlive, IntPtr.Zero);
    }

    internal static string Call(string json)
    {
        // The core owns the returned string; it is copied into a managed string before kt_free
        // releases it in the finally block.
        var p = kt_call(_engine, json);
        try { return Utf8(p); } finally { kt_free(p); }
    }

    // net48 has no Marshal.PtrToStringUTF8.
    static unsafe string Utf8(IntPtr p)
    {
        if (p == IntPtr.Zero) return "{}";
        var s = (byte*)p; var n = 0;
        while (s[n] != 0) n++;
        return System.Text.Encoding.UTF8.GetString(s, n);
    }

    /// <summary>
    /// The frame count is samples divided by channels, so 96000 stereo samples load as 48000
    /// frames; channels must not be zero.
    /// </summary>
    internal static unsafe bool Load(float[] interleaved, int channels, double rate, string name)
    {
        // Pinning keeps the array still for the whole native call.
        fixed (float* p = interleaved)
            return kt_load(_engine, p, interleaved.Length / channels, channels, rate, name, "") == 1;
    }

    internal static unsafe bool Append(float[] interleaved, int channels, double rate)
    {
        fixed (float* p = interleaved)
            return kt_append(_engine, p, interleaved.Length / channels, channels, rate) == 1;
    }
}

// NAudio's ISampleProvider: WaveOutEvent pulls from here at the device's own pace. No VAD, no
// rate conversion, no allocation, no lock -- a callback under load must do exactly the irreducible work.
sealed class Speaker : NAudio.Wave.ISampleProvider, IDisposable
{
    /// <summary>
    /// 120 ms of latency split over 3 buffers gives about 40 ms per callback.
    /// </summary>
    readonly NAudio.Wave.WaveOutEvent _out = new() { DesiredLatency = 120, NumberOfBuffers = 3 };
    readonly object _lock = new();
    System.Threading.Timer _idle;  // armed on Wake, stops itself when nothing is playing
    bool _ready;
    int _quiet;
    /// <summary>
    /// Mono 48 kHz float, so count in Read is both frames and samples for kt_pull.
    /// </summary>
    public NAudio.Wave.WaveFormat WaveFormat { get; } = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);

    internal void Start()
    {
        // Init is called once; later Wake only resumes, and the device stays open for the object's
        // lifetime.
        _out.Init(this);  // constant callback; silence while stopped, so nothing ever restarts the device
        _ready = true;
    }

    /// <summary>Call on EVERY user action that can start audio, and on every state change. Cheap when nothing changed.</summary>
    internal void Wake()
    {
        lock (_lock)
        {
            // Wake before Start does nothing, because Play needs an initialised device.
            if (!_ready) return;
            _quiet = 0;
            // A device error here is swallowed so a user action never throws.
            try { if (_out.PlaybackState != NAudio.Wave.PlaybackState.Playing) _out.Play(); } catch { }
            // Watches for a finished track to pause the device; stops itself once playback has been idle.
            _idle ??= new System.Threading.Timer(_ => Check(), null, 1500, 1500);
        }
    }

    void Check()
    {
        // The engine is queried outside the lock, so a slow Call does not hold up Wake.
        var playing = NativeEngine.Engine != IntPtr.Zero && NativeEngine.Call("{\"cmd\":\"playState\"}").Contains("\"playing\":true");
        lock (_lock)
        {
            if (playing) { _quiet = 0; return; }
            // The timer fires every 1.5 s, so three quiet checks in a row pause the device after
            // roughly 4.5 s.
            if (++_quiet < 3) return;                 // about 4.5 s of continuous silence -> pause the device
            try { _out.Pause(); } catch { }
            // The timer is dropped, and the next Wake creates a new one.
            _idle?.Dispose(); _idle = null;
        }
    }

    /// <summary>Runs on the AUDIO thread. The irreducible work only.</summary>
    public unsafe int Read(float[] buffer, int offset, int count)
    {
        // With no engine the buffer is filled with silence, and the full count is still returned
        // so WaveOutEvent keeps running.
        if (NativeEngine.Engine == IntPtr.Zero) { Array.Clear(buffer, offset, count); return count; }
        fixed (float* p = &buffer[offset]) NativeEngine.kt_pull(NativeEngine.Engine, p, count);
        return count;
    }

    public void Dispose()
    {
        lock (_lock) { _idle?.Dispose(); _idle = null; }
        // The timer is disposed first, so Check cannot Pause a device that is being disposed.
        _out.Stop();
        _out.Dispose();
    }
}

// Decode a file to float samples at its own rate and channel count.
static class Decode
{
    internal static readonly string[] PageFormats = { ".ogg", ".opus", ".oga", ".webm", ".weba", ".mka" };

    // Media Foundation through NAudio: the platform has the codecs.
    internal static (float[] pcm, int channels, int rate) WithWindows(string path)
    {
        using var reader = new NAudio.Wave.MediaFoundationReader(path);
        var provider = reader.ToSampleProvider();
        var channels = provider.WaveFormat.Channels;
        var rate = provider.WaveFormat.SampleRate;
        // Capacity is preset to one minute of audio to cut down list regrowth on typical files.
        var all = new System.Collections.Generic.List<float>(rate * channels * 60);
        // The read buffer holds one second of interleaved samples.
        var b = new float[rate * channels];
        int n;
        while ((n = provider.Read(b, 0, b.Length)) > 0)
            for (var i = 0; i < n; i++) all.Add(b[i]);
        // Empty or silent-length files throw with the code "noaudio" rather than loading zero
        // frames.
        if (all.Count == 0) throw new InvalidDataException("noaudio");
        return (all.ToArray(), channels, rate);
    }
}
