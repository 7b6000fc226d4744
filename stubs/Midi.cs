// Stand-in for the MIDI ports: two loopback cables, as a virtual MIDI cable driver offers. Output n
// and input n are the two ends of cable n; what goes out on a cable nobody listens to is dropped.
using System.Diagnostics;

namespace NAudio.Midi;

internal sealed class MidiCableCapabilities(string productName)
{
    public string ProductName { get; } = productName;
}

internal sealed class MidiOut : IDisposable
{
    private readonly int cable;
    private bool disposed;

    public MidiOut(int deviceNo) => cable = MidiIn.CheckCable(deviceNo);

    public static int NumberOfDevices => MidiIn.NumberOfDevices;

    public static MidiCableCapabilities DeviceInfo(int deviceNo) => new($"Stand-in Loopback {MidiIn.CheckCable(deviceNo)}");

    public void Send(int message)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        MidiIn.Deliver(cable, message);
    }

    public void Dispose() => disposed = true;
}

internal sealed class MidiIn : IDisposable
{
    private static readonly MidiIn?[] Listening = new MidiIn?[2];
    private readonly int cable;
    private readonly Stopwatch clock = new();

    public MidiIn(int deviceNo) => cable = CheckCable(deviceNo);

    public static int NumberOfDevices => Listening.Length;

    public event EventHandler<MidiInMessageEventArgs>? MessageReceived;

    // The stand-in cable never reports a receive error.
    public event EventHandler<MidiInMessageEventArgs>? ErrorReceived { add { } remove { } }

    public static MidiCableCapabilities DeviceInfo(int deviceNo) => MidiOut.DeviceInfo(deviceNo);

    internal static int CheckCable(int deviceNo) =>
        deviceNo >= 0 && deviceNo < NumberOfDevices ? deviceNo : throw new ArgumentOutOfRangeException(nameof(deviceNo), "No MIDI device " + deviceNo);

    internal static void Deliver(int cable, int message)
    {
        var input = Volatile.Read(ref Listening[cable]);
        input?.MessageReceived?.Invoke(input, new MidiInMessageEventArgs(message, input.clock.Elapsed));
    }

    public void Start()
    {
        clock.Restart();
        Volatile.Write(ref Listening[cable], this);
    }

    public void Stop() => Interlocked.CompareExchange(ref Listening[cable], null, this);

    public void Dispose() => Stop();
}
