using System.Text.Json.Nodes;

namespace HardwareHelper.Tests;

public sealed class MidiJobTests
{
    private static (int Status, int Channel, int Data1, int Data2) Message(JsonNode e) =>
        ((int)e["status"]!, (int)e["channel"]!, (int)e["data1"]!, (int)e["data2"]!);

    private static List<JsonNode> MidiEvents(HelperProcess h) => h.Events(300).Where(e => (string?)e["eventType"] == "midiInput").ToList();

    [Fact]
    public void NoteOn_ComesBackAsMidiInputOnTheCable()
    {
        using var h = new HelperProcess();
        h.Call("midi.input.configure", new { input = "midi-in:0" });
        h.Call("midi.send", new { output = "midi:0", @event = new { type = "note_on", note = 60, velocity = 100, channel = 2 } });
        var e = h.WaitEvent("midiInput");
        Assert.Equal("midi-in:0", (string?)e["input"]);
        Assert.Equal((0x90, 2, 60, 100), Message(e));
    }

    [Fact]
    public void Send_TopLevelChannelWinsAndValuesAreClamped()
    {
        using var h = new HelperProcess();
        h.Call("midi.input.configure", new { input = "midi-in:1" });
        // Top-level channel 3 wins over the event's 9; note -5 clamps to 0 and velocity 200 to
        // 127.
        h.Call("midi.send", new { output = "midi:1", channel = 3, @event = new { type = "note_on", note = -5, velocity = 200, channel = 9 } });
        // A bare "1" is accepted as output 1; channel 20 clamps to 16 and controller 300 to 127.
        h.Call("midi.send", new { output = "1", @event = new { type = "control_change", controller = 300, value = 64, channel = 20 } });
        // Channel 0 rises to 1, and program change reports 0 as its second data byte.
        h.Call("midi.send", new { output = "midi:1", channel = 0, @event = new { type = "program_change", program = 5 } });
        // Without channel or velocity, note-off goes out on channel 1 with velocity 0.
        h.Call("midi.send", new { output = "midi:1", @event = new { type = "note_off", note = 61 } });
        Assert.Equal([(0x90, 3, 0, 127), (0xB0, 16, 127, 64), (0xC0, 1, 5, 0), (0x80, 1, 61, 0)], MidiEvents(h).Select(Message));
    }

    [Fact]
    public void SendAndInput_FailOnWhatCannotBeSent()
    {
        using var h = new HelperProcess();
        h.Call("midi.input.configure", new { input = "midi-in:0" });
        Assert.Equal("Unsupported MIDI event type: sysex", h.Fail("midi.send", new { output = "midi:0", @event = new { type = "sysex" } }));
        Assert.Equal("Selected MIDI output is unavailable.", h.Fail("midi.send", new { output = "midi:2", @event = new { type = "note_on" } }));
        Assert.Equal("MIDI output is not selected.", h.Fail("midi.send", new { @event = new { type = "note_on" } }));
        Assert.Equal("Selected MIDI input is unavailable.", h.Fail("midi.input.configure", new { input = "midi-in:2" }));
        Assert.Empty(MidiEvents(h));
        // An empty input stops listening: the call itself succeeds but its result says ok false,
        // and the later send is not heard.
        Assert.False((bool)h.Call("midi.input.configure", new { input = "" })["ok"]!);
        h.Call("midi.send", new { output = "midi:0", @event = new { type = "note_on" } });
        Assert.Empty(MidiEvents(h));
    }

    [Fact]
    public void Panic_SendsAllNotesAndSoundOffOnAllChannelsOfOpenedOutputs()
    {
        using var h = new HelperProcess();
        h.Call("midi.input.configure", new { input = "midi-in:1" });
        // No output has been opened yet, so panic has nowhere to send.
        h.Call("midi.panic");
        Assert.Empty(MidiEvents(h));
        h.Call("midi.send", new { output = "midi:1", @event = new { type = "cc", control = 1, value = 1 } });
        // Discards the echo of the control change, which also opened midi:1.
        MidiEvents(h);
        h.Call("midi.panic");
        // For each channel 1 to 16 in order, CC 123 then CC 120, both with value 0: 32 messages.
        var expected = Enumerable.Range(1, 16).SelectMany(ch => new[] { (0xB0, ch, 123, 0), (0xB0, ch, 120, 0) });
        Assert.Equal(expected, MidiEvents(h).Select(Message));
    }

    [Fact]
    public void FilRouge_ScalesMapsAndSendsOnlyWhatChanged()
    {
        using var h = new HelperProcess();
        h.Call("midi.input.configure", new { input = "midi-in:0" });
        var values = new int[512];
        values[1] = 200;
        values[300] = 255;
        Assert.Equal(512, (int)h.Call("filrouge.send", new { output = "midi:0", values })["sent"]!);
        var sent = MidiEvents(h).Select(Message).ToList();
        Assert.Equal(512, sent.Count);
        // Index 1 is channel 1 controller 1, and 200 becomes 100 on the 0–127 scale.
        Assert.Contains((0xB0, 1, 1, 100), sent);
        // Index 300 is 2 × 128 + 44: channel 3, controller 44; 255 becomes 127.
        Assert.Contains((0xB0, 3, 44, 127), sent);
        Assert.Equal(0, (int)h.Call("filrouge.send", new { output = "midi:0", values })["sent"]!);
        values[511] = 256;
        Assert.Equal(1, (int)h.Call("filrouge.send", new { output = "midi:0", values })["sent"]!);
        // Index 511 is channel 4 controller 127, and 256 is clamped to 127.
        Assert.Equal([(0xB0, 4, 127, 127)], MidiEvents(h).Select(Message));
        Assert.Equal(512, (int)h.Call("filrouge.send", new { output = "midi:1", values })["sent"]!);
        // After sending to midi:1, sending to midi:0 again repeats all 512.
        Assert.Equal(512, (int)h.Call("filrouge.send", new { output = "midi:0", values })["sent"]!);
        h.Call("filrouge.close");
        Assert.Equal(512, (int)h.Call("filrouge.send", new { output = "midi:0", values })["sent"]!);
        // Missing entries count as 0 and the quoted "200" is not taken as 200, so indexes 1, 300
        // and 511 go back to 0: 3 sends.
        Assert.Equal(3, (int)h.Call("filrouge.send", new { output = "midi:0", values = new object[] { 0, "200" } })["sent"]!);
    }

    [Fact]
    public void SelfTest_PrintsOkWithTheInventories()
    {
        using var h = new HelperProcess(["--self-test"]);
        var result = h.Next();
        Assert.True((bool)result["ok"]!);
        Assert.Equal(3, result["audio"]!["items"]!.AsArray().Count);
        Assert.Equal(2, result["midi"]!["outputs"]!.AsArray().Count);
        Assert.Empty(result["usbDmx"]!["ports"]!.AsArray());
        Assert.Equal(0, h.WaitForExit());
    }

    [Fact]
    public void Inventory_ListsTheDevicesThatExist()
    {
        using var h = new HelperProcess();
        var all = h.Call("hardware.list");
        Assert.Equal("wasapi:standin-stereo", (string?)all["audio"]!["defaultId"]);
        Assert.Equal(["midi-in:0", "midi-in:1"], all["midi"]!["inputs"]!.AsArray().Select(i => (string?)i!["id"]));
        Assert.Empty(all["usbDmx"]!["ports"]!.AsArray());
        // hardware.list must equal the three separate inventory calls, part by part.
        Assert.Equal(all["audio"]!.ToJsonString(), h.Call("audio.devices").ToJsonString());
        Assert.Equal(all["midi"]!.ToJsonString(), h.Call("midi.outputs").ToJsonString());
        Assert.Equal(all["usbDmx"]!.ToJsonString(), h.Call("usbDmx.ports").ToJsonString());
    }
}
