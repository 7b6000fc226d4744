// Stand-in for the Windows audio endpoints (WASAPI), which these machines lack: two active render
// endpoints, a default stereo one and an 8-channel one, both mixing 48000 Hz IEEE float.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

internal enum DataFlow { Render }

internal enum Role { Multimedia }

internal enum DeviceState { Active = 1 }

internal enum AudioClientShareMode { Shared }

internal sealed class MMDeviceEnumerator : IDisposable
{
    private static readonly (string Id, string Name, int Channels)[] Endpoints =
        [("standin-stereo", "Stand-in Speakers (2 channels)", 2), ("standin-8ch", "Stand-in Output (8 channels)", 8)];

    /// <summary>
    /// The data flow, role and state arguments are ignored in this stub, which always answers from
    /// its two fixed endpoints; NAudio passes them to Windows to pick the device.
    /// </summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) => Create(Endpoints[0]);

    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) => Endpoints.Select(Create).ToList();

    public MMDevice GetDevice(string id) =>
        Create(Endpoints.FirstOrDefault(e => e.Id == id) is { Id: not null } e ? e : throw new ArgumentException("Audio endpoint not found: " + id));

    private static MMDevice Create((string Id, string Name, int Channels) e) => new(e.Id, e.Name, WaveFormat.CreateIeeeFloatWaveFormat(48000, e.Channels));

    public void Dispose() { }
}

internal sealed class MMDevice(string id, string friendlyName, WaveFormat mixFormat) : IDisposable
{
    public string ID { get; } = id;
    public string FriendlyName { get; } = friendlyName;

    public AudioClient CreateAudioClient() => new(mixFormat);

    public void Dispose() { }
}

internal sealed class AudioClient(WaveFormat mixFormat) : IDisposable
{
    public WaveFormat MixFormat { get; } = mixFormat;

    public void Dispose() { }
}
