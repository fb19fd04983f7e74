using System.Runtime.CompilerServices;
using System.Text.Json;

namespace SyriMex.Core;

/// <summary>Tolerant readers for panel and site JSON: panels send the same field as a string or a
/// number, and lists arrive large enough to be read one object at a time.</summary>
public static class Json
{
    /// <summary>The named property, or null unless the element is an object holding it.</summary>
    public static JsonElement? Prop(JsonElement o, string name) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(name, out var v) ? v : null;

    /// <summary>A string, or a number's raw text (ids come both ways).</summary>
    public static string? Str(JsonElement? e) => e?.ValueKind switch
    {
        JsonValueKind.String => e.Value.GetString(),
        JsonValueKind.Number => e.Value.GetRawText(),
        _ => null,
    };

    /// <summary>A whole number, or a string holding one.</summary>
    public static long? Long(JsonElement? e) => e?.ValueKind switch
    {
        JsonValueKind.Number when e.Value.TryGetInt64(out var n) => n,
        JsonValueKind.String when long.TryParse(e.Value.GetString(), out var n) => n,
        _ => null,
    };

    /// <summary>true, 1, "1" and "true" are set; anything else is not.</summary>
    public static bool Flag(JsonElement? e) => e?.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.Number => Long(e) == 1,
        JsonValueKind.String => e.Value.GetString() is "1" or "true",
        _ => false,
    };

    /// <summary>The objects of an array; anything else gives none.</summary>
    public static IEnumerable<JsonElement> Objects(JsonElement array) =>
        array.ValueKind == JsonValueKind.Array
            ? array.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object)
            : [];

    /// <summary>The objects of a top-level array, read lazily from the stream.</summary>
    public static async IAsyncEnumerable<JsonElement> StreamObjects(Stream stream,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        await foreach (var e in JsonSerializer.DeserializeAsyncEnumerable<JsonElement>(stream, cancellationToken: ct))
            if (e.ValueKind == JsonValueKind.Object) yield return e;
    }

    /// <summary>The objects of the array under a top-level property.</summary>
    public static async IAsyncEnumerable<JsonElement> StreamArrayProperty(Stream stream, string name,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        using var doc = await JsonDocument.ParseAsync(stream, default, ct);
        if (Prop(doc.RootElement, name) is { } array)
            foreach (var e in Objects(array))
                yield return e.Clone();
    }
}
