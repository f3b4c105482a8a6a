/*
 * Positions a dragged widget on one axis. It snaps an edge or the centre to the closest guide
 * within tolerance, or else rounds to the grid step and clamps the result inside the area.
 */
namespace MelneNix.Core;

/// <summary>A widgetek rácsa, segédvonalai és a fogás.</summary>
public static class OverlayGrid
{
    /// <summary>A rács választható lépésközei (px).</summary>
    public static readonly int[] Steps = [10, 20, 40];

    /// <summary>Segédvonalra igazítás a widget bal szélével, közepével vagy jobb szélével; ha nincs vonal a tűréshatáron belül, a rácslépésre kerekít. Visszaadja az új pozíciót és a vonalat, amelyhez igazodott.</summary>
    public static (double X, double? SnapX) Snap(double pos, double size, double max,
        double step, IEnumerable<double> guides, double tolerance)
    {
        // Largest start that keeps the widget inside the area; it is 0 when size exceeds max.
        var hi = Math.Max(0, max - size);
        double? snapped = null;
        double? snapGuide = null;
        var best = tolerance;

        foreach (var guide in guides)
        {
            foreach (var off in new[] { 0.0, size / 2, size })
            {
                var dist = Math.Abs(pos + off - guide);
                var target = guide - off;
                // Because best starts at tolerance and the test uses <=, a later candidate at
                // equal distance wins. Targets outside 0 to hi are skipped. Example: pos 73, size
                // 50 and guide 100 give a centre distance of 2 and a result of 75.
                if (dist <= best && target >= 0 && target <= hi)
                {
                    best = dist;
                    snapped = target;
                    snapGuide = guide;
                }
            }
        }

        if (snapped is { } a) return (a, snapGuide);
        // Math.Round sends halves to even: with step 20, 70 becomes 80 but 50 becomes 40.
        if (step > 0) pos = Math.Round(pos / step) * step;
        return (Math.Min(Math.Max(0, pos), hi), null);
    }
}
