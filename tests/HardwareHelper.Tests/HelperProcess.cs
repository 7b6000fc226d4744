/*
 * Runs the built helper as a child process and speaks to it in JSON lines: a background thread
 * parses each stdout line into a blocking queue, stderr lines collect in Stderr, and requests are
 * written to stdin. Request sends a numbered request and reads until the answer with that id,
 * keeping event lines in a list so that Events and WaitEvent can still find them later; Call and
 * Fail add the check on ok.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using NAudio.Wave;

namespace HardwareHelper.Tests;

/// <summary>
/// The built helper started as the show-control app starts it, spoken to in JSON lines.
/// </summary>
internal sealed class HelperProcess : IDisposable
{
    private readonly Process process;
    private readonly BlockingCollection<JsonNode> lines = new();
    private readonly List<JsonNode> events = new();
    private int nextId;

    public HelperProcess(string[]? args = null, string? capturePath = null)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The helper's dll is expected beside the test assembly and is run through dotnet.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "HardwareHelper.dll"));
        foreach (var arg in args ?? []) start.ArgumentList.Add(arg);
        if (capturePath != null) start.Environment["STANDIN_AUDIO_CAPTURE"] = capturePath;
        process = Process.Start(start)!;
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (Stderr) Stderr.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        new Thread(() =>
        {
            while (process.StandardOutput.ReadLine() is { } line) lines.Add(JsonNode.Parse(line)!);
            // Once stdout ends, CompleteAdding makes any later TryTake return false at once
            // instead of waiting out its timeout.
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
    }

    public System.Text.StringBuilder Stderr { get; } = new();

    public JsonNode Next(int timeoutMs = 10000) =>
        lines.TryTake(out var line, timeoutMs) ? line : throw new TimeoutException("The helper said nothing.");

    public void SendLine(string line)
    {
        process.StandardInput.WriteLine(line);
        process.StandardInput.Flush();
    }

    /// <summary>Sends one request and returns its whole answer; event lines met on the way are kept.</summary>
    public JsonNode Request(string method, object? parameters = null)
    {
        var id = ++nextId;
        SendLine(JsonSerializer.Serialize(new { id, method, @params = parameters }));
        while (true)
        {
            var line = Next();
            // Event lines are kept; answers with other ids, including the null id given to
            // unreadable lines, are dropped.
            if (line["eventType"] != null) events.Add(line);
            else if (line["id"]?.GetValue<long>() == id) return line;
        }
    }

    public JsonNode Call(string method, object? parameters = null)
    {
        var answer = Request(method, parameters);
        Assert.True(answer["ok"]!.GetValue<bool>(), answer.ToJsonString());
        return answer["result"]!;
    }

    public string Fail(string method, object? parameters = null)
    {
        var answer = Request(method, parameters);
        Assert.False(answer["ok"]!.GetValue<bool>(), answer.ToJsonString());
        return answer["error"]!.GetValue<string>();
    }

    /// <summary>Takes the events seen so far and those that come within the wait.</summary>
    public List<JsonNode> Events(int waitMs)
    {
        var end = Environment.TickCount64 + waitMs;
        // Math.Max keeps the timeout at least 1 ms, since -1 would make TryTake wait forever.
        // Lines of any kind are taken here, not only events.
        while (Environment.TickCount64 < end && lines.TryTake(out var line, (int)Math.Max(1, end - Environment.TickCount64)))
            events.Add(line);
        var taken = events.ToList();
        events.Clear();
        return taken;
    }

    public JsonNode WaitEvent(string type, Func<JsonNode, bool>? match = null, int timeoutMs = 10000)
    {
        var end = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            var found = events.FirstOrDefault(e => (string?)e["eventType"] == type && (match == null || match(e)));
            if (found != null)
            {
                // Removes the match and everything before it, so earlier unmatched events are gone
                // for later calls.
                events.RemoveRange(0, events.IndexOf(found) + 1);
                return found;
            }
            if (Environment.TickCount64 > end) throw new TimeoutException("No " + type + " event.");
            // Any line is kept, answers included, and the list is searched again on the next pass.
            if (lines.TryTake(out var line, 50)) events.Add(line);
        }
    }

    public int WaitForExit()
    {
        process.StandardInput.Close();
        Assert.True(process.WaitForExit(20000), "The helper did not exit.");
        // The timeout overload has already returned true; this parameterless wait also waits until
        // redirected stderr has been read to its end.
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        try { process.StandardInput.Close(); } catch { }
        // Kills the whole process tree if the helper has not exited 5 s after its input closed.
        if (!process.WaitForExit(5000)) process.Kill(true);
        process.Dispose();
    }

    /// <summary>Writes a float WAV file whose every frame holds the given channel values.</summary>
    public static string WriteWav(string path, int sampleRate, double seconds, params float[] channelValues)
    {
        using var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channelValues.Length));
        // The frame count is truncated: 44100 × 0.5 gives 22050 frames.
        for (var i = 0; i < (int)(sampleRate * seconds); i++) writer.WriteSamples(channelValues, 0, channelValues.Length);
        return path;
    }
}
