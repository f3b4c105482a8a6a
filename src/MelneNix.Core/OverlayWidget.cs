/*
 * Plain mutable settings for one placed widget, with no checks of their own: Kind is expected to
 * be an OverlayKinds key and Color an OverlayColors key, but nothing here enforces either.
 */
namespace MelneNix.Core;

/// <summary>Egy overlay widget beállításai.</summary>
public sealed class OverlayWidget
{
    public string Kind { get; set; } = "";

    public bool Visible { get; set; } = true;

    /// <summary>A widget bal/felső sarka.</summary>
    public double X { get; set; }
    public double Y { get; set; }

    /// <summary>Csak az érték (a felirat nélkül).</summary>
    public bool ValueOnly { get; set; }

    public double Size { get; set; } = 1.0;

    /// <summary>Szín: üres = az alap, különben a <see cref="OverlayColors.All"/>-ból.</summary>
    public string Color { get; set; } = "";
}
