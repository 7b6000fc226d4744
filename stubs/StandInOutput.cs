// Stand-in for a sound card's output, shared by WasapiOut here and AsioOut: a background thread
// pulls the provider in real time, about 10 ms a read. When STANDIN_AUDIO_CAPTURE names a file,
// everything pulled is also written there as a WAV file.
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

internal class StandInOutput : IWavePlayer
{
    private readonly object gate = new();
    private IWaveProvider? provider;
    private WaveFileWriter? capture;
    private Thread? thread;
    private volatile PlaybackState state = PlaybackState.Stopped;

    public event EventHandler<StoppedEventArgs>? PlaybackStopped;
    public float Volume { get; set; } = 1;
    public PlaybackState PlaybackState => state;
    public WaveFormat OutputWaveFormat => provider!.WaveFormat;

    public void Init(IWaveProvider waveProvider)
    {
        provider = waveProvider;
        var path = Environment.GetEnvironmentVariable("STANDIN_AUDIO_CAPTURE");
        if (!string.IsNullOrEmpty(path)) capture = new WaveFileWriter(path, waveProvider.WaveFormat);
    }

    public void Play()
    {
        lock (gate)
        {
            if (state == PlaybackState.Playing) return;
            thread?.Join();
            state = PlaybackState.Playing;
            thread = new Thread(Pull) { IsBackground = true, Name = "standin-audio-output" };
            thread.Start();
        }
    }

    public void Pause()
    {
        lock (gate)
        {
            if (state == PlaybackState.Playing) state = PlaybackState.Paused;
            thread?.Join();
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            if (state == PlaybackState.Stopped) return;
            state = PlaybackState.Stopped;
            thread?.Join();
        }
        PlaybackStopped?.Invoke(this, new StoppedEventArgs());
    }

    private void Pull()
    {
        var format = provider!.WaveFormat;
        var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 100 / format.BlockAlign * format.BlockAlign)];
        var clock = Stopwatch.StartNew();
        long pulled = 0;
        Exception? error = null;
        try
        {
            while (state == PlaybackState.Playing)
            {
                var read = provider.Read(buffer.AsSpan());
                if (read <= 0) break;
                capture?.Write(buffer, 0, read);
                pulled += read;
                // Wait until the clock has caught up with what was pulled, as a card's buffer would.
                var ahead = pulled * 1000 / format.AverageBytesPerSecond - clock.ElapsedMilliseconds;
                if (ahead > 0) Thread.Sleep((int)ahead);
            }
        }
        catch (Exception ex) { error = ex; }
        if (state != PlaybackState.Playing && error is null) return;
        // The provider ran dry or failed: the driver stops on its own and says so.
        state = PlaybackState.Stopped;
        capture?.Flush();
        PlaybackStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose()
    {
        state = PlaybackState.Stopped;
        lock (gate)
        {
            thread?.Join();
            capture?.Dispose();
            capture = null;
        }
    }
}

internal sealed class WasapiOut : StandInOutput
{
    public WasapiOut(MMDevice device, AudioClientShareMode shareMode, bool useEventSync, int latency) { }
}
