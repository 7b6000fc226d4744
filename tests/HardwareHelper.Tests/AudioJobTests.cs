using System.Text.Json;
using System.Text.Json.Nodes;
using Beltetro.HardwareHelper;
using NAudio.Wave;

namespace HardwareHelper.Tests;

public sealed class AudioJobTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("helper-audio-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Wav("a.wav", 44100, 0.5, .1f, .2f), for example, writes 22050 stereo frames, each holding
    /// 0.1 and 0.2.
    /// </summary>
    private string Wav(string name, int rate, double seconds, params float[] values) => HelperProcess.WriteWav(Path.Combine(dir, name), rate, seconds, values);

    private static string AsioId(HelperProcess h) => (string)h.Call("audio.devices")["asioDrivers"]![0]!["id"]!;

    private static bool Near(JsonNode? value, double expected) => Math.Abs((double)value! - expected) < 0.001;

    private static double Position(HelperProcess h) => (double)h.Call("audio.status")["position"]!;

    [Fact]
    public void Start_AnswersPingAndKeepsGoingAfterBadLines()
    {
        using var h = new HelperProcess();
        // The ready line carries no request id, so it is read with Next; Request would skip past
        // it.
        Assert.Equal("ready", (string?)h.Next()["type"]);
        Assert.Equal(2, (int)h.Call("ping")["protocol"]!);
        // The answer to the malformed line has a null id, which Request never matches, so Next
        // reads it too.
        h.SendLine("{not json");
        var unreadable = h.Next();
        Assert.Null(unreadable["id"]);
        Assert.False((bool)unreadable["ok"]!);
        Assert.Equal("Unknown method: audio.nope", h.Fail("audio.nope"));
        Assert.Equal("0.4.1", (string?)h.Call("ping")["version"]);
        Assert.Equal(0, h.WaitForExit());
        Assert.Contains("InvalidOperationException: Unknown method: audio.nope", h.Stderr.ToString());
    }

    [Fact]
    public void VerifyAudioFile_ResamplesTo48000AndFailsOnWhatDoesNotDecode()
    {
        // 0.5 s at 44100 Hz is 22050 frames, which at 48000 Hz become 22050 × 48000 / 44100 =
        // 24000.
        using (var h = new HelperProcess(["--verify-audio-file", Wav("a.wav", 44100, 0.5, .1f, .2f)]))
        {
            var result = h.Next();
            Assert.Equal(2, (int)result["channels"]!);
            Assert.Equal(24000, (int)result["frames"]!);
            Assert.Equal(0, h.WaitForExit());
        }
        var text = Path.Combine(dir, "text.wav");
        File.WriteAllText(text, "not audio");
        using var bad = new HelperProcess(["--verify-audio-file", text]);
        Assert.NotEqual(0, bad.WaitForExit());
    }

    [Fact]
    public void Configure_ClampsAndRejectsWhatTheDeviceCannotDo()
    {
        using var h = new HelperProcess();
        Assert.Equal(8, (int)h.Call("audio.probe", new { deviceId = "wasapi:standin-8ch" })["maxChannels"]!);
        // Out-of-range values are clamped, not refused: rate 1 rises to 8000, and 99 channels fall
        // to the endpoint's 8.
        var status = h.Call("audio.configure", new { deviceId = "wasapi:standin-8ch", sampleRate = 1, outputChannels = 99 });
        Assert.Equal((8000, 8), ((int)status["sampleRate"]!, (int)status["outputChannels"]!));
        // With no deviceId the default stereo endpoint is taken rather than the previous 8-channel
        // one; 500000 Hz caps at 192000 and 0 channels rise to 1.
        status = h.Call("audio.configure", new { sampleRate = 500000, outputChannels = 0 });
        Assert.Equal((192000, 1, "wasapi:standin-stereo"), ((int)status["sampleRate"]!, (int)status["outputChannels"]!, (string?)status["deviceId"]));
        Assert.Equal(2, (int)h.Call("audio.configure", new { outputChannels = 64 })["outputChannels"]!);
        // Quoted numbers are not read as numbers: the result is 48000 Hz and 2 channels, not 44100
        // and 1.
        status = h.Call("audio.configure", new { sampleRate = "44100", outputChannels = "1" });
        Assert.Equal((48000, 2), ((int)status["sampleRate"]!, (int)status["outputChannels"]!));
        var asio = AsioId(h);
        status = h.Call("audio.configure", new { deviceId = asio, sampleRate = 96000, outputChannels = 64 });
        Assert.Equal(("ASIO", 8), ((string?)status["kind"], (int)status["outputChannels"]!));
        Assert.Equal("ASIO driver is not selected.", h.Fail("audio.configure", new { deviceId = "asio:" }));
        // ASIO rates are checked against the driver, so 22050 is refused rather than clamped.
        Assert.Equal("ASIO driver does not support 22050 Hz.", h.Fail("audio.configure", new { deviceId = asio, sampleRate = 22050 }));
        h.Fail("audio.configure", new { deviceId = "asio:No Such Driver" });
        h.Fail("audio.configure", new { deviceId = "wasapi:no-such-endpoint" });
    }

    [Fact]
    public void ControlPanel_OpensOnlyTheConfiguredAsioDriver()
    {
        using var h = new HelperProcess();
        Assert.Equal("ASIO driver is not selected.", h.Fail("audio.controlPanel"));
        h.Call("audio.configure", new { deviceId = AsioId(h) });
        h.Call("audio.controlPanel");
        Assert.Equal(0, h.WaitForExit());
        Assert.Contains("Control panel of", h.Stderr.ToString());
    }

    [Theory]
    [InlineData("wasapi:standin-8ch")]
    [InlineData("asio")]
    public void Song_PlaysToTheEndWithPeaks_AndPlayStartsOver(string device)
    {
        using var h = new HelperProcess();
        h.Call("audio.configure", new { deviceId = device == "asio" ? AsioId(h) : device, outputChannels = 8 });
        var loaded = h.Call("audio.load", new
        {
            songId = "song",
            tracks = new object[] { new { id = "a", path = Wav("a.wav", 48000, 0.3, .5f, .5f) }, new { id = "b", path = Wav("b.wav", 44100, 0.3, .25f), offsetSeconds = 0.1 } },
        });
        // Track b's 0.3 s at 44100 Hz is resampled to 0.3 × 48000 = 14400 frames.
        Assert.Equal(14400, (int)loaded["tracks"]![1]!["Frames"]!);
        h.Call("audio.play");
        h.WaitEvent("audioPosition", e => (double)e["peaks"]!["a"]! > 0 && (double)e["peaks"]!["b"]! > 0);
        // Duration is the latest track end: b starts at 0.1 s and runs 0.3 s, so 0.4 s.
        Assert.True(Near(h.WaitEvent("audioFinished")["durationSeconds"], 0.4));
        Assert.True(Position(h) >= 0.399);
        // A quoted position is not used, so play starts over from the beginning.
        Assert.True((double)h.Call("audio.play", new { position = "0.3" })["position"]! < 0.2);
    }

    [Fact]
    public void Load_MissingFileFailsAndLoadsNothing()
    {
        using var h = new HelperProcess();
        var good = Wav("a.wav", 48000, 0.2, .5f);
        h.Call("audio.load", new { songId = "first", tracks = new[] { new { path = good } } });
        var missing = Path.Combine(dir, "missing.wav");
        // The error is the missing file's path, and the readable first track does not make the
        // load partly succeed.
        Assert.Equal(missing, h.Fail("audio.load", new { songId = "second", tracks = new[] { new { path = good }, new { path = missing } } }));
        var status = h.Call("audio.status");
        Assert.Equal("first", (string?)status["songId"]);
        Assert.True(Near(status["duration"], 0.2));
    }

    [Fact]
    public void Transport_PauseHoldsSeekMovesStopRewinds()
    {
        using var h = new HelperProcess();
        h.Call("audio.load", new { songId = "song", tracks = new[] { new { path = Wav("a.wav", 48000, 3, .5f) } } });
        h.Call("audio.play");
        Thread.Sleep(300);
        var paused = (double)h.Call("audio.pause")["position"]!;
        Thread.Sleep(200);
        Assert.True(paused > 0 && Position(h) == paused);
        Assert.True(Near(h.Call("audio.seek", new { position = 2.0 })["position"], 2.0));
        // A quoted position seeks to 0, not to 1, and does not stay at 2.
        Assert.Equal(0, (double)h.Call("audio.seek", new { position = "1" })["position"]!);
        Assert.Equal(0, (double)h.Call("audio.stop")["position"]!);
        Assert.True((double)h.Call("audio.play", new { position = 1.5 })["position"]! >= 1.5);
        // Events(300) also returns the events kept during the requests above, so none of these
        // transport calls may have sent an audioStatus event.
        Assert.Empty(h.Events(300).Where(e => (string?)e["eventType"] == "audioStatus"));
    }

    [Fact]
    public void UpdateTrack_GainPanMuteSoloAndRoutingChangeThePeaks()
    {
        using var h = new HelperProcess();
        h.Call("audio.load", new
        {
            songId = "song",
            tracks = new object[] { new { id = "a", path = Wav("a.wav", 48000, 10, .5f, .2f) }, new { id = "b", path = Wav("b.wav", 48000, 10, .25f) } },
        });
        h.Call("audio.play");
        void Expect(double a, double b) => h.WaitEvent("audioPosition", e => Near(e["peaks"]!["a"], a) && Near(e["peaks"]!["b"], b), 3000);
        Expect(.5, .25);
        // −6.0206 dB is a factor of 10^(−6.0206/20) ≈ 0.5, taking a's peak from 0.5 to 0.25.
        h.Call("audio.updateTrack", new { id = "a", localGainDb = -6.0206 });
        Expect(.25, .25);
        // At 0 dB and pan 1 the expected peak is 0.2, the value of a's second channel.
        h.Call("audio.updateTrack", new { id = "a", localGainDb = 0, pan = 1 });
        Expect(.2, .25);
        // Since b reads 0.25 again once unmuted, the unparsable gain and pan strings changed
        // nothing.
        h.Call("audio.updateTrack", new { id = "b", mute = true, localGainDb = "loud", pan = "left" });
        Expect(.2, 0);
        h.Call("audio.updateTrack", new { id = "b", mute = false, solo = true });
        Expect(0, .25);
        // One empty routing entry sends b's single channel nowhere.
        h.Call("audio.updateTrack", new { id = "b", routing = new[] { Array.Empty<int>() } });
        Expect(0, 0);
        Assert.Equal("Unknown track c", h.Fail("audio.updateTrack", new { id = "c", mute = true }));
    }

    [Fact]
    public void Mixer_RoutesSourceChannelsByDefaultAndByRequest()
    {
        var capture = Path.Combine(dir, "capture.wav");
        using (var h = new HelperProcess(capturePath: capture))
        {
            h.Call("audio.configure", new { deviceId = "wasapi:standin-8ch", outputChannels = 4 });
            // Track a keeps default routing, its channels 1 and 2 to outputs 1 and 2; b's one
            // channel goes to 1-based output 4.
            h.Call("audio.load", new
            {
                songId = "song",
                tracks = new object[] { new { id = "a", path = Wav("a.wav", 48000, 0.2, .5f, .2f) }, new { id = "b", path = Wav("b.wav", 48000, 0.2, .25f), routing = new[] { new[] { 4 } } } },
            });
            h.Call("audio.play");
            h.WaitEvent("audioFinished");
            Assert.Equal(0, h.WaitForExit());
        }
        using var reader = new AudioFileReader(capture);
        var samples = new float[reader.WaveFormat.Channels * 9600];
        Assert.Equal(samples.Length, reader.Read(samples.AsSpan()));
        // 0.2 s at 48000 Hz is 9600 frames of 4 interleaved samples; sample i belongs to output i
        // % 4, and output 3 gets nothing.
        var peaks = Enumerable.Range(0, 4).Select(c => samples.Where((_, i) => i % 4 == c).Max()).ToArray();
        Assert.Equal([.5f, .2f, 0, .25f], peaks);

        using var routing = JsonDocument.Parse("[[1,2,2,\"4\",9],3,[5],null]");
        // Outputs are 1-based: 1 and 2 become 0 and 1, the repeated 2 is dropped, the quoted "4"
        // and out-of-range 9 are ignored, the bare 3 becomes [2], and with 2 here only two entries
        // come back.
        var parsed = BeltetroMixerProvider.ParseRouting(routing.RootElement, 2, 8);
        Assert.Equal([[0, 1], [2]], parsed);
        // With 4, [5] becomes [4] and null becomes an empty entry.
        Assert.Equal([[0, 1], [2], [4], []], BeltetroMixerProvider.ParseRouting(routing.RootElement, 4, 8));
    }
}
