// Stand-in for an ASIO driver: one driver with 8 outputs that takes 44100, 48000, 88200 and
// 96000 Hz, played through the stand-in output.
namespace NAudio.Wave.Asio;

internal sealed class AsioOut : StandInOutput
{
    private const string DriverName = "HardwareHelper Stand-in ASIO";
    private static readonly int[] SampleRates = [44100, 48000, 88200, 96000];

    public AsioOut(string driverName)
    {
        if (driverName != DriverName) throw new ArgumentException("ASIO driver not found: " + driverName);
    }

    public static string[] GetDriverNames() => [DriverName];

    public int DriverOutputChannelCount => 8;
    public int ChannelOffset { get; set; }

    public bool IsSampleRateSupported(int sampleRate) => SampleRates.Contains(sampleRate);

    public void ShowControlPanel() => Console.Error.WriteLine("Control panel of " + DriverName);
}
