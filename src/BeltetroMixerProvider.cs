/*
 * Mixes in-memory tracks of interleaved float samples into an IEEE-float output stream that NAudio
 * pulls through Read. Load replaces the track set and fixes the song length in frames. Seek moves
 * the shared play position, and Update applies per-track gain, mute, solo, pan and routing changes
 * from JSON. Read, the control calls and the property getters all share one lock, so changes made
 * from another thread never land in the middle of a mix pass. Configure clears all tracks and the
 * position, so Load has to run after it before anything plays.
 */
using System.Text.Json;
using NAudio.Wave;

namespace Beltetro.HardwareHelper;

/// <summary>
/// Samples is interleaved by Channels and holds Frames frames. OffsetFrames places frame 0 on the
/// song timeline. EarliestFrames is an absolute timeline frame, and nothing before it is played.
/// </summary>
internal sealed class TrackState
{
    public required string Id { get; init; }
    public required float[] Samples { get; init; }
    public required int Channels { get; init; }
    public required long Frames { get; init; }
    public long OffsetFrames { get; init; }
    public long EarliestFrames { get; init; }
    public float CanonicalGainDb { get; set; }
    public float LocalGainDb { get; set; }
    public bool Mute { get; set; }
    public bool Solo { get; set; }
    public float Pan { get; set; }
    /// <summary>
    /// Holds one array per source channel, listing zero-based output channels; an empty array
    /// silences that channel.
    /// </summary>
    public List<int[]> Routing { get; set; } = [];
    /// <summary>
    /// The largest absolute sample this track contributed during the most recent Read, or 0 when
    /// the track did not play.
    /// </summary>
    public float Peak { get; set; }
}

internal sealed class BeltetroMixerProvider : IWaveProvider
{
    private readonly object gate = new();
    private readonly Dictionary<string, TrackState> tracks = new(StringComparer.Ordinal);
    private long positionFrames;
    private long durationFrames;
    private long bufferReadCount;
    /// <summary>
    /// Holds a Stopwatch timestamp; 0 means Read has never run, so LastBufferAgeMs reports null.
    /// </summary>
    private long lastBufferReadAt;

    public WaveFormat WaveFormat { get; private set; }
    public string? SongId { get; private set; }
    public long BufferReadCount => Interlocked.Read(ref bufferReadCount);
    public double? LastBufferAgeMs
    {
        get
        {
            var timestamp = Interlocked.Read(ref lastBufferReadAt);
            return timestamp == 0 ? null : System.Diagnostics.Stopwatch.GetElapsedTime(timestamp).TotalMilliseconds;
        }
    }

    public BeltetroMixerProvider(int sampleRate, int outputs)
    {
        WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, outputs);
    }

    public double PositionSeconds { get { lock (gate) return (double)positionFrames / WaveFormat.SampleRate; } }
    public double DurationSeconds { get { lock (gate) return (double)durationFrames / WaveFormat.SampleRate; } }

    public IReadOnlyDictionary<string, float> Peaks
    {
        get { lock (gate) return tracks.ToDictionary(x => x.Key, x => x.Value.Peak); }
    }

    public void Configure(int sampleRate, int outputs)
    {
        lock (gate)
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, outputs);
            positionFrames = 0;
            durationFrames = 0;
            tracks.Clear();
            SongId = null;
        }
    }

    public void Load(string songId, double durationSeconds, IEnumerable<TrackState> newTracks)
    {
        lock (gate)
        {
            tracks.Clear();
            foreach (var t in newTracks) tracks[t.Id] = t;
            SongId = songId;
            // Duration is the larger of the requested length and the furthest track end, with
            // negative offsets counted as 0. At 48000 Hz, 2.0 s gives 96000, and a track with
            // offset 50000 and 60000 frames ends at 110000, so durationFrames becomes 110000.
            durationFrames = Math.Max((long)Math.Round(Math.Max(0, durationSeconds) * WaveFormat.SampleRate), tracks.Count == 0 ? 0 : tracks.Values.Max(t => Math.Max(0, t.OffsetFrames) + t.Frames));
            positionFrames = 0;
        }
    }

    public void Seek(double seconds)
    {
        // Clamped to [0, durationFrames]; seeking to or past the end makes the next Read return 0.
        lock (gate) positionFrames = Math.Clamp((long)Math.Round(seconds * WaveFormat.SampleRate), 0, durationFrames);
    }

    public void Update(JsonElement p)
    {
        // A missing id becomes an empty string, which then fails the lookup below.
        var id = Protocol.S(p, "id");
        lock (gate)
        {
            if (!tracks.TryGetValue(id, out var t)) throw new InvalidOperationException("Unknown track " + id);
            // Only fields that are present and of the right JSON kind are applied; any others
            // leave the track unchanged.
            if (p.TryGetProperty("localGainDb", out var g) && g.ValueKind == JsonValueKind.Number && g.TryGetSingle(out var v)) t.LocalGainDb = Math.Clamp(v, -60, 18);
            if (p.TryGetProperty("mute", out var m) && (m.ValueKind == JsonValueKind.True || m.ValueKind == JsonValueKind.False)) t.Mute = m.GetBoolean();
            if (p.TryGetProperty("solo", out var s) && (s.ValueKind == JsonValueKind.True || s.ValueKind == JsonValueKind.False)) t.Solo = s.GetBoolean();
            if (p.TryGetProperty("pan", out var pn) && pn.ValueKind == JsonValueKind.Number && pn.TryGetSingle(out var pv)) t.Pan = Math.Clamp(pv, -1, 1);
            if (p.TryGetProperty("routing", out var r) && r.ValueKind == JsonValueKind.Array)
                t.Routing = ParseRouting(r, t.Channels, WaveFormat.Channels);
        }
    }

    /// <summary>
    /// Each entry is either an array of one-based output numbers or a single number. Values that
    /// are non-integer or outside 1..outputs are dropped. With 2 source channels and 4 outputs,
    /// [[1,2,2,9],3] becomes [[0,1],[2]].
    /// </summary>
    public static List<int[]> ParseRouting(JsonElement routing, int sourceChannels, int outputs)
    {
        var result = new List<int[]>();
        foreach (var source in routing.EnumerateArray())
        {
            var targets = new List<int>();
            if (source.ValueKind == JsonValueKind.Array)
            {
                foreach (var target in source.EnumerateArray())
                    if (target.ValueKind == JsonValueKind.Number && target.TryGetInt32(out var ch) && ch >= 1 && ch <= outputs) targets.Add(ch - 1);
            }
            else if (source.ValueKind == JsonValueKind.Number && source.TryGetInt32(out var ch) && ch >= 1 && ch <= outputs) targets.Add(ch - 1);
            result.Add(targets.Distinct().ToArray());
        }
        while (result.Count < sourceChannels) result.Add([]);
        if (result.Count > sourceChannels) result.RemoveRange(sourceChannels, result.Count - sourceChannels);
        return result;
    }

    /// <summary>
    /// Converts decibels to linear amplitude, so 0 dB gives 1 and -6 dB gives about 0.501.
    /// </summary>
    private static float Gain(float db) => db <= -120 ? 0 : MathF.Pow(10, db / 20);

    public int Read(Span<byte> buffer)
    {
        // This bookkeeping runs before the end check, so calls made after the song has finished
        // are still counted.
        Interlocked.Exchange(ref lastBufferReadAt, System.Diagnostics.Stopwatch.GetTimestamp());
        Interlocked.Increment(ref bufferReadCount);
        var samples = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(buffer);
        // Clearing first means frames that no track covers, and any tail past the song end, come
        // out silent.
        samples.Clear();
        lock (gate)
        {
            // Returning 0 bytes tells NAudio the stream has ended.
            if (positionFrames >= durationFrames) return 0;
            var outputs = WaveFormat.Channels;
            var frames = samples.Length / outputs;
            if (frames > durationFrames - positionFrames) frames = (int)(durationFrames - positionFrames);
            // Once any track is soloed, only soloed tracks that are not muted are mixed.
            var anySolo = tracks.Values.Any(t => t.Solo);
            foreach (var t in tracks.Values)
            {
                t.Peak = 0;
                if (t.Mute || anySolo && !t.Solo) continue;
                var local = positionFrames - t.OffsetFrames;
                if (local + frames <= 0 || local >= t.Frames) continue;
                // Skips buffer frames that fall before the track start or before EarliestFrames.
                // With position 1000, offset 1500 and 1024 frames, local is -500, so destination
                // is 500, sourceFrame is 0 and count is at most 524.
                var destination = (int)Math.Min(frames, Math.Max(0, Math.Max(-local, t.EarliestFrames - positionFrames)));
                var sourceFrame = Math.Max(0, local + destination);
                var count = (int)Math.Min(frames - destination, t.Frames - sourceFrame);
                if (count <= 0) continue;
                var g = Gain(t.CanonicalGainDb + t.LocalGainDb);
                var left = 1f;
                var right = 1f;
                // A mono track routed to exactly two outputs is panned across those two outputs.
                var stereoMono = t.Channels == 1 && t.Routing.Count > 0 && t.Routing[0].Length == 2;
                if (t.Channels >= 2 || stereoMono)
                {
                    // Panning only lowers the opposite side. A pan of -0.5 leaves left at 1 and
                    // sets right to sqrt(0.5), about 0.707.
                    if (t.Pan < 0) right = MathF.Sqrt(Math.Max(0, 1 + t.Pan));
                    else if (t.Pan > 0) left = MathF.Sqrt(Math.Max(0, 1 - t.Pan));
                }
                for (var c = 0; c < t.Channels; c++)
                {
                    // For multichannel tracks, pan scales channel 0 and channel 1 only. Mono
                    // tracks get their pan through sourceGain for each route instead.
                    var panGain = t.Channels == 1 ? 1 : c == 0 ? left : c == 1 ? right : 1;
                    var route = c < t.Routing.Count ? t.Routing[c] : [];
                    if (route.Length == 0) continue;
                    for (var i = 0; i < count; i++)
                    {
                        var value = t.Samples[(sourceFrame + i) * t.Channels + c] * g * panGain;
                        var d = (destination + i) * outputs;
                        for (var j = 0; j < route.Length; j++)
                        {
                            var outputChannel = route[j];
                            var sourceGain = stereoMono ? (j == 0 ? left : right) : 1;
                            var v = value * sourceGain;
                            // The peak is taken before summing and clamping, so it can exceed 1.
                            t.Peak = Math.Max(t.Peak, Math.Abs(v));
                            var sum = samples[d + outputChannel] + v;
                            // Each output sample is clamped to [-1, 1] after every addition.
                            samples[d + outputChannel] = Math.Clamp(sum, -1, 1);
                        }
                    }
                }
            }
            positionFrames += frames;
            // The byte count is frames times BlockAlign, which is the number of outputs times 4
            // bytes per float.
            return frames * WaveFormat.BlockAlign;
        }
    }

    public int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));
}
