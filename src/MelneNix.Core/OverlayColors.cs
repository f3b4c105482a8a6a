/*
 * Lists the selectable widget colours as key, Hungarian label and colour value, with the empty key
 * as the default entry.
 */
namespace MelneNix.Core;

/// <summary>Widget-színválasztó.</summary>
public static class OverlayColors
{
    /// <summary>
    /// Known compares keys exactly and turns null into an empty key, so both null and "" match the
    /// first entry and count as known.
    /// </summary>
    public static readonly (string Key, string Label, uint Argb)[] All =
    [
        ("",          "Alap",     0xE6E1F0u),
        ("feher",     "Fehér",    0xFFFFFFu),
        ("narancs",   "Narancs",  0xFF9F1Cu),
        ("sarga",     "Sárga",    0xFFD60Au),
        ("zold",      "Zöld",     0x4CE04Cu),
        ("turkiz",    "Türkiz",   0x3DE0C0u),
        ("kek",       "Kék",      0x7C9CFFu),
        ("lila",      "Lila",     0xE23DFFu),
        ("piros",     "Piros",    0xFF4D6Au),
    ];

    /// <summary>Ismert-e a szín kulcsa.</summary>
    public static bool Known(string key) => All.Any(c => c.Key == (key ?? ""));
}
