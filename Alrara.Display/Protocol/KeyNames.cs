namespace Alrara.Display.Protocol;

using System;
using System.Collections.Generic;

/// <summary>
/// Symbolic key names → Windows virtual-key codes.
///
/// Extended = true means the key needs KEYEVENTF_EXTENDEDKEY so it isn't confused for its
/// numpad twin.
/// </summary>
public static class KeyNames
{
    public sealed record KeyInfo(ushort Vk, bool Extended = false);

    static readonly Dictionary<string, KeyInfo> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl"] = new(0x11), ["shift"] = new(0x10), ["alt"] = new(0x12), ["win"] = new(0x5B, true),
        ["space"] = new(0x20), ["enter"] = new(0x0D), ["tab"] = new(0x09), ["esc"] = new(0x1B),
        ["backspace"] = new(0x08), ["delete"] = new(0x2E, true),
        ["bracketleft"] = new(0xDB), ["bracketright"] = new(0xDD), ["plus"] = new(0xBB), ["minus"] = new(0xBD),
        ["up"] = new(0x26, true), ["down"] = new(0x28, true), ["left"] = new(0x25, true), ["right"] = new(0x27, true),
    };

    public static KeyInfo? Lookup(string? name)
    {
        // Null or empty names are unknown keys, never a default key.
        if (string.IsNullOrEmpty(name)) return null;
        // Named keys win over the single-character rule, and matching ignores case.
        if (Map.TryGetValue(name, out var k)) return k;

        // Single letters and digits map straight onto their own virtual-key codes.
        if (name.Length is 1 && char.IsAsciiLetter(name[0])) return new((ushort)char.ToUpperInvariant(name[0]));
        // Digit characters '0'-'9' already equal their virtual-key codes, so no conversion is
        // needed.
        if (name.Length is 1 && char.IsAsciiDigit(name[0])) return new((ushort)name[0]);
        return null;
    }
}

/// <summary>
/// A keyboard command parsed from a JSON message.
/// </summary>
public abstract record KeyCommand
{
    /// <summary>Keys pressed together as one chord.</summary>
    public sealed record Chord(IReadOnlyList<KeyNames.KeyInfo> Keys) : KeyCommand;

    /// <summary>One key going down without coming back up.</summary>
    public sealed record Down(KeyNames.KeyInfo Key) : KeyCommand;
    /// <summary>
    /// One key coming back up, pairing with an earlier Down.
    /// </summary>
    public sealed record Up(KeyNames.KeyInfo Key) : KeyCommand;

    /// <summary>Characters to be typed as text rather than as keys.</summary>
    public sealed record Text(string Value) : KeyCommand;

    public static KeyCommand? Parse(System.Text.Json.JsonElement m)
    {
        // A missing or non-string "t" yields null, which falls through the switch and rejects the
        // message.
        var t = m.TryGetProperty("t", out var tv) && tv.ValueKind is System.Text.Json.JsonValueKind.String ? tv.GetString() : null;
        switch (t)
        {
            case "key": // a whole chord in one go
                if (!m.TryGetProperty("keys", out var keysEl) || keysEl.ValueKind is not System.Text.Json.JsonValueKind.Array) return null;
                var list = new List<KeyNames.KeyInfo>();
                foreach (var k in keysEl.EnumerateArray())
                {
                    var info = KeyNames.Lookup(k.ValueKind is System.Text.Json.JsonValueKind.String ? k.GetString() : null);
                    // Any unrecognised or non-string entry rejects the whole chord rather than
                    // sending a partial one.
                    if (info is null) return null; // one unknown key and the whole chord is unusable
                    list.Add(info);
                }
                // An empty chord or one with more than six keys is rejected.
                return list.Count is > 0 and <= 6 ? new Chord(list) : null;

            case "keydown":
            case "keyup":
                // A missing, non-string or unknown "key" property rejects the message.
                if (KeyNames.Lookup(m.TryGetProperty("key", out var kv) && kv.ValueKind is System.Text.Json.JsonValueKind.String ? kv.GetString() : null) is not { } info1) return null;
                return t is "keydown" ? new Down(info1) : new Up(info1);

            case "text":
                var s = m.TryGetProperty("text", out var sv) && sv.ValueKind is System.Text.Json.JsonValueKind.String ? sv.GetString() : null;
                // Empty text is rejected; longer text is cut to its first 4000 characters.
                return string.IsNullOrEmpty(s) ? null : new Text(s.Length > 4000 ? s[..4000] : s); // an unbounded paste buys you nothing
        }
        return null;
    }
}
