/*
 * Sends each message as a single JSON line on stdout, and reads typed fields out of incoming JSON
 * objects.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Beltetro.HardwareHelper;

internal static class Protocol
{
    /// <summary>
    /// Serializes writes so that concurrent callers never interleave their output lines.
    /// </summary>
    private static readonly object Gate = new();

    public static void Write(object value)
    {
        lock (Gate)
        {
            Console.Out.WriteLine(JsonSerializer.Serialize(value));
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Each reader returns the fallback when the element is not an object, the property is missing
    /// or has the wrong kind, or the number does not fit the target type.
    /// </summary>
    public static string S(this JsonElement e, string name, string fallback = "") =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? fallback : fallback;

    public static int I(JsonElement e, string name, int fallback = 0) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : fallback;

    public static double D(JsonElement e, string name, double fallback = 0) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetDouble(out var v) ? v : fallback;

    public static bool B(JsonElement e, string name, bool fallback = false) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) && (p.ValueKind == JsonValueKind.True || p.ValueKind == JsonValueKind.False) ? p.GetBoolean() : fallback;
}
