/*
 * Checks the helper's USB-DMX jobs with a pseudo-terminal in place of the serial interface: the
 * helper gets the slave end's path as its port, and a background thread gathers everything written
 * there from the master end. Take waits, then returns and clears what arrived, so each check sees
 * only bytes written since the previous Take.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace HardwareHelper.Tests;

public sealed class UsbDmxJobTests : IDisposable
{
    private readonly SafeFileHandle master;
    private readonly SafeFileHandle heldSlave;
    private readonly List<byte> received = new();
    private readonly string port;

    [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] private static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern nint read(SafeFileHandle fd, byte[] buffer, nint count);

    /// <summary>
    /// A pseudo-terminal stands in for the interface: the helper opens its slave end as the serial
    /// port, and what it writes is read here on the master end.
    /// </summary>
    public UsbDmxJobTests()
    {
        const int ReadWriteNoControllingTerminal = 0x102;
        var fd = posix_openpt(ReadWriteNoControllingTerminal);
        // grantpt and unlockpt must succeed before the slave end can be opened; ptsname then gives
        // its path.
        Assert.True(fd >= 0 && grantpt(fd) == 0 && unlockpt(fd) == 0, "No pseudo-terminal.");
        master = new SafeFileHandle(fd, true);
        port = Marshal.PtrToStringAnsi(ptsname(fd))!;
        // Holding the slave end open keeps the master readable while the helper closes and reopens it.
        heldSlave = new SafeFileHandle(open(port, ReadWriteNoControllingTerminal), true);
        new Thread(() =>
        {
            var buffer = new byte[4096];
            for (nint n; (n = read(master, buffer, buffer.Length)) > 0;) lock (received) received.AddRange(buffer.AsSpan(0, (int)n));
        }) { IsBackground = true }.Start();
    }

    public void Dispose()
    {
        heldSlave.Dispose();
        master.Dispose();
    }

    private byte[] Take(int waitMs = 300)
    {
        Thread.Sleep(waitMs);
        lock (received)
        {
            var bytes = received.ToArray();
            received.Clear();
            return bytes;
        }
    }

    [Fact]
    public void DmxUsbPro_WritesOneFramedPacketPerSend()
    {
        using var h = new HelperProcess();
        Assert.True((bool)h.Call("usbDmx.configure", new { port, mode = "dmxUsbPro" })["ok"]!);
        h.Call("usbDmx.send", new { port, mode = "dmxUsbPro", values = new[] { 1, 2, 3 } });
        // 518 bytes: start 0x7E, label 6, length 0x0201 = 513 little-endian (start code plus 512
        // channels), start code 0, values 1, 2, 3 then zeros, end byte 0xE7.
        var expected = new byte[518];
        new byte[] { 0x7E, 6, 0x01, 0x02, 0, 1, 2, 3 }.CopyTo(expected, 0);
        expected[^1] = 0xE7;
        Assert.Equal(expected, Take());
    }

    [Fact]
    public void OpenDmx_KeepsSendingFramesUntilClosed()
    {
        using var h = new HelperProcess();
        h.Call("usbDmx.configure", new { port, mode = "openDmx" });
        // openDmx frames are 513 bytes, start code 0 then 512 channels, repeated while the port
        // stays open.
        h.Call("usbDmx.send", new { port, values = new[] { 9, 8, 7 } });
        AssertFrames(Take(), 9, 8, 7);
        h.Call("usbDmx.send", new { values = new[] { 5 } });
        // Drops bytes that may still hold frames of the old values.
        Take(100);
        AssertFrames(Take(), 5);
        h.Call("usbDmx.close");
        // Drops what was in flight when the port closed; after that nothing may arrive.
        Take(100);
        Assert.Empty(Take());
    }

    private static void AssertFrames(byte[] stream, params byte[] values)
    {
        var frame = new byte[513];
        values.CopyTo(frame, 1);
        // Finds the first whole frame of these values and requires the next 513 bytes to repeat
        // it, showing frames keep coming.
        var start = stream.AsSpan().IndexOf(frame);
        Assert.True(start >= 0 && stream.Length - start >= 2 * 513, "No whole frames of these values.");
        Assert.Equal(frame, stream.AsSpan(start + 513, 513).ToArray());
    }

    [Fact]
    public void Send_ClampsValuesAndFailsOnceTheInterfaceIsClosed()
    {
        using var h = new HelperProcess();
        h.Call("usbDmx.send", new { port, mode = "dmxUsbPro", values = new object[] { 300, -5, 1.5, "8", 7 } });
        // Bytes 4 to 9 follow the 4-byte header: start code 0, then 300 clamped to 255, -5 to 0,
        // 1.5 and the quoted "8" to 0, and 7 kept.
        Assert.Equal(new byte[] { 0, 255, 0, 0, 0, 7 }, Take()[4..10]);
        // The call succeeds but reports ok false for an empty port, and the port from the earlier
        // send no longer counts.
        Assert.False((bool)h.Call("usbDmx.configure", new { port = "", mode = "dmxUsbPro" })["ok"]!);
        Assert.Equal("USB-DMX port is not configured.", h.Fail("usbDmx.send", new { mode = "dmxUsbPro", values = new[] { 1 } }));
        h.Call("usbDmx.configure", new { port, mode = "dmxUsbPro" });
        h.Call("usbDmx.close");
        Assert.Equal("USB-DMX port is not configured.", h.Fail("usbDmx.send", new { mode = "dmxUsbPro", values = new[] { 1 } }));
        // Neither the failed sends nor the configure wrote anything to the port.
        Assert.Empty(Take());
    }
}
