// Stands in for NAudio.WinMM's WaveOutEvent (the speaker, winmm) off Windows. It pulls
// DesiredLatency / NumberOfBuffers milliseconds of samples at a time at a real device's pace and
// writes them to the WAV file that KT_SPEAKER names, when set, else nowhere.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveOutEvent : IWavePlayer
{
    public int DesiredLatency { get; set; } = 300;
    public int NumberOfBuffers { get; set; } = 2;
    public float Volume { get; set; } = 1;
    public PlaybackState PlaybackState { get; private set; }
    public WaveFormat OutputWaveFormat => _source?.WaveFormat;
    public event EventHandler<StoppedEventArgs> PlaybackStopped;

    readonly object _lock = new();
    IWaveProvider _source;
    WaveFileWriter _file;
    Thread _pump;

    public void Init(IWaveProvider waveProvider)
    {
        _source = waveProvider;
        var path = Environment.GetEnvironmentVariable("KT_SPEAKER");
        if (!string.IsNullOrEmpty(path)) _file = new WaveFileWriter(path, waveProvider.WaveFormat);
    }

    public void Play()
    {
        if (_source == null) throw new InvalidOperationException("Must call Init first");
        lock (_lock)
        {
            if (PlaybackState == PlaybackState.Playing) return;
            PlaybackState = PlaybackState.Playing;
            if (_pump != null) return;
            _pump = new Thread(Pump) { IsBackground = true, Name = "WaveOutEvent" };
            _pump.Start();
        }
    }

    public void Pause()
    {
        lock (_lock) if (PlaybackState == PlaybackState.Playing) PlaybackState = PlaybackState.Paused;
    }

    public void Stop()
    {
        Thread t;
        lock (_lock) { PlaybackState = PlaybackState.Stopped; t = _pump; }
        if (t != null && t != Thread.CurrentThread) t.Join();
    }

    void Pump()
    {
        Exception error = null;
        var ms = Math.Max(1, DesiredLatency / Math.Max(1, NumberOfBuffers));
        var buffer = new byte[_source.WaveFormat.ConvertLatencyToByteSize(ms)];
        var clock = Stopwatch.StartNew();
        long due = 0;
        try
        {
            while (PlaybackState != PlaybackState.Stopped)
            {
                if (PlaybackState == PlaybackState.Paused) { Thread.Sleep(ms); clock.Restart(); due = 0; continue; }
                var n = _source.Read(buffer, 0, buffer.Length);
                if (n <= 0) break;                  // the source has ended, as with a real device
                lock (_lock) if (_file != null) { _file.Write(buffer, 0, n); _file.Flush(); }
                due += ms;
                var wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }
        catch (Exception e) { error = e; }
        lock (_lock) { PlaybackState = PlaybackState.Stopped; _pump = null; }
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose()
    {
        Stop();
        lock (_lock) { _file?.Dispose(); _file = null; }
    }
}
