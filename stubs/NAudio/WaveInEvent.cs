// Stands in for NAudio.WinMM's WaveInEvent (the microphone, winmm) off Windows. KT_MIC names a
// WAV file (48 kHz, 16-bit, mono) that it delivers as DataAvailable buffers of BufferMilliseconds
// at real-time pace, and silence after its end; with KT_MIC unset there is no device.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveInEvent : IDisposable
{
    public static int DeviceCount => string.IsNullOrEmpty(Environment.GetEnvironmentVariable("KT_MIC")) ? 0 : 1;
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public event EventHandler<WaveInEventArgs> DataAvailable;
    public event EventHandler<StoppedEventArgs> RecordingStopped;

    WaveFileReader _mic;
    Thread _capture;
    volatile bool _running;

    public void StartRecording()
    {
        if (_running) throw new InvalidOperationException("Already recording");
        if (DeviceCount == 0) throw new InvalidOperationException("No microphone");
        var mic = new WaveFileReader(Environment.GetEnvironmentVariable("KT_MIC"));
        if (!mic.WaveFormat.Equals(WaveFormat)) { mic.Dispose(); throw new InvalidOperationException("KT_MIC must be " + WaveFormat); }
        _mic = mic;
        _running = true;
        _capture = new Thread(Capture) { IsBackground = true, Name = "WaveInEvent" };
        _capture.Start();
    }

    void Capture()
    {
        var buffer = new byte[WaveFormat.ConvertLatencyToByteSize(BufferMilliseconds)];
        var clock = Stopwatch.StartNew();
        long due = 0;
        Exception error = null;
        try
        {
            while (_running)
            {
                due += BufferMilliseconds;
                var wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
                if (!_running) break;
                var n = _mic.Read(buffer, 0, buffer.Length);
                Array.Clear(buffer, n, buffer.Length - n);    // silence after the file's end
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
            }
        }
        catch (Exception e) { error = e; }
        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void StopRecording()
    {
        _running = false;
        // The last buffer is handed over before this returns, as the caller closes its writer next.
        if (_capture != null && _capture != Thread.CurrentThread) _capture.Join();
        _capture = null;
        _mic?.Dispose(); _mic = null;
    }

    public void Dispose() => StopRecording();
}
