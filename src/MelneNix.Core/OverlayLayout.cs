/*
 * Holds a game overlay's widget layout: a list of widgets with normalized 0–1 screen positions,
 * plus opacity, grid step and locked and framed group names. Preset builders start from Default()
 * or an empty layout and then show, hide or place widgets. Most of them end in Normalize, which
 * makes sure every kind from Default is present exactly once and that every value is in range.
 * Move, Resize and ShowCores change the widget list in place and read Locked to decide whether a
 * whole group moves with one widget. ForPlan and Clone return copies, and ToJson and FromJson save
 * and load the layout, with FromJson also running Normalize.
 */
using System.Text.Json.Serialization;

namespace MelneNix.Core;

/// <summary>Overlay-widgetek szabadon mozgathatóak: mindegyiknek normalizált (0-1) képernyőpozíciója, eltérő betűmérettel.</summary>
public sealed class OverlayLayout
{
    /// <summary>
    /// Each kind should appear at most once. Normalize enforces this, and Get returns only the
    /// first match.
    /// </summary>
    public List<OverlayWidget> Widgets { get; set; } = [];
    /// <summary>Globális háttér+keret áttetszőség (0.2–1).</summary>
    public double Opacity { get; set; } = 0.75;
    /// <summary>Húzás-igazítás rács mérete képpontban.</summary>
    public int GridStep { get; set; } = 20;
    /// <summary>Animált grafikonok, alapból be.</summary>
    public bool Animate { get; set; } = true;
    /// <summary>Csoportzárak: együtt mozog/skálázódik a csoport.</summary>
    public List<string> Locked { get; set; } = [];
    /// <summary>Keretezett csoportok.</summary>
    public List<string> Framed { get; set; } = [];

    // ─── Layout-preset-ek ───
    public const string CardsSimple = "egyszeru";
    public const string CardsMedium = "kozepes";
    public const string CardsFull = "teljes";
    public const string PresetBasic = "alap";
    public const string PresetFpsOnly = "csak_fps";
    public const string PresetDetailed = "reszletes";
    public const string PresetTable = "tablazat";

    /// <summary>Márkajelzés nélküli mód (a csak-FPS preset).</summary>
    public bool NoBrand { get; set; }

    /// <summary>Igaz, ha márkajelzés nélküli módban csak az FPS widget látszik.</summary>
    [JsonIgnore]
    public bool BrandHidden => NoBrand && Widgets.All(w => !w.Visible || w.Kind == "fps");

    /// <summary>A látható widgetek alapján felismert preset neve; null = egyéni.</summary>
    public string? Profile()
    {
        // The recording indicator is left out, so showing or hiding it never changes which preset
        // is recognized. Positions are ignored, and only the set of visible kinds is compared.
        var active = Widgets.Where(w => w.Visible && w.Kind != "rec").Select(w => w.Kind).ToHashSet();
        // BrandHidden already rules out any visible kind other than fps, so a count of 1 means fps
        // is the only widget showing.
        if (BrandHidden && active.Count == 1)
            return PresetFpsOnly;
        // Only the fps-only preset and the three card presets can be recognized. Every other
        // combination returns null.
        foreach (var preset in new[] { CardsSimple, CardsMedium, CardsFull })
        {
            // The screen size passed here has no effect on the result, because only the kinds of
            // the generated cards are compared.
            var cards = CardPreset(preset, 1920, RefHeight, 0.85);
            if (active.SetEquals(cards.Widgets.Where(w => w.Visible && w.Kind != "rec").Select(w => w.Kind)))
                return preset;
        }
        return null;
    }

    // ─── Szabad mozgatás + csoportzár ─────────────────────────────────────────
    /// <summary>Widget vagy (ha zárolt) csoportja mozgatása egységben, a dobozon belülre szorítva.</summary>
    public void Move(string kind, double dx, double dy)
    {
        var self = Get(kind);
        if (self is null) return;
        var group = OverlayKinds.GroupOf(kind);
        // When the group is locked, hidden members move too, so they keep their place relative to
        // the group when they are shown again.
        var groupMembers = Locked.Contains(group)
            ? Widgets.Where(w => OverlayKinds.GroupOf(w.Kind) == group).ToList()
            : [self];
        // The allowed range comes only from visible members plus the dragged widget, so hidden
        // members never limit the move. For example, if the visible X values span 0.1 to 0.8, a dx
        // of 0.5 is cut to 0.2.
        var live = groupMembers.Where(w => w.Visible || ReferenceEquals(w, self)).ToList();
        dx = Clamp(dx, -live.Min(w => w.X), 1 - live.Max(w => w.X));
        dy = Clamp(dy, -live.Min(w => w.Y), 1 - live.Max(w => w.Y));
        // Hidden members that start outside the visible span are clamped one by one, so they can
        // end up squeezed against an edge.
        foreach (var member in groupMembers) { member.X = Clamp(member.X + dx, 0, 1); member.Y = Clamp(member.Y + dy, 0, 1); }
    }

    /// <summary>Widget vagy zárolt csoport skálázása egységben (téglalap-méret aránya szabad: a szöveg töri magát).</summary>
    public void Resize(string kind, double size, double screenHeight)
    {
        var self = Get(kind);
        // NaN or infinite sizes are ignored. Clamp alone would let NaN through, because both of
        // its comparisons are false for NaN.
        if (self is null || !double.IsFinite(size)) return;
        size = Clamp(size, MinSize, MaxSize);
        var group = OverlayKinds.GroupOf(kind);
        var live = Widgets.Where(w => w.Visible && OverlayKinds.GroupOf(w.Kind) == group).ToList();
        // An unlocked group, or a hidden widget in a locked group, is resized alone and does not
        // move.
        if (!Locked.Contains(group) || !live.Contains(self))
        {
            self.Size = size;
            return;
        }
        // A csoport közös skálaaránya: minden tag a 0.6-2.5 korláton belül marad, a többi skálázódik vele együtt.
        var refX = live.Min(w => w.X);
        var refY = live.Min(w => w.Y);
        var normalizedHeight = Math.Max(450, screenHeight);
        var ratio = size / self.Size;
        // The ratio is narrowed so that no member leaves the 0.6–2.5 range. For example, with self
        // at size 1.0 and another member at 2.0, a request of 2.5 gives a ratio of 2.5, which is
        // cut to 2.5/2.0 = 1.25.
        foreach (var member in live)
        {
            ratio = Math.Min(ratio, MaxSize / member.Size);
            ratio = Math.Max(ratio, MinSize / member.Size);
        }
        // Függőlegesen is maradjanak bent a kártyák.
        if (ratio > 1)
            foreach (var card in live.Where(m => OverlayKinds.IsCard(m.Kind)))
                ratio = Math.Max(1, Math.Min(ratio, (1 - refY) / (card.Y - refY + OverlayKinds.CardHeight(card.Kind) * card.Size / normalizedHeight)));
        foreach (var member in live)
        {
            // Positions are scaled from the anchor and then clamped, so a member pushed past an
            // edge sticks to that edge.
            member.Size = Clamp(member.Size * ratio, MinSize, MaxSize);
            member.X = Clamp(refX + (member.X - refX) * ratio, 0, 1);
            member.Y = Clamp(refY + (member.Y - refY) * ratio, 0, 1);
        }
    }

    /// <summary>
    /// Az első count mag-widget megjelenítése soronként a CPU-widgetek alatt; az alattuk lévő widgetek
    /// a sorok számával lejjebb csúsznak, a lista nem lóg ki a képből.
    /// </summary>
    public void ShowCores(int count, double screenHeight, double rowHeight = 24)
    {
        var normalizedHeight = Math.Max(450, screenHeight);
        // Visible CPU-group widgets that are not core rows decide where the core list starts. That
        // point is the leftmost one's X and one row below the lowest one.
        var previous = Widgets.Where(w => w.Visible && OverlayKinds.GroupOf(w.Kind) == "cpu" && OverlayKinds.CoreNumber(w.Kind) == 0).ToList();
        var first = Get(OverlayKinds.Core(1));
        var anchor = previous.OrderBy(w => w.X).FirstOrDefault();
        // If no such widget is visible, core 1's saved position is used instead, and failing that
        // a fixed spot at 0.008, 0.3.
        var x = anchor?.X ?? (first?.X ?? 0.008);
        var top = anchor != null ? previous.Max(w => w.Y) + rowHeight / normalizedHeight : (first?.Y ?? 0.3);
        // The change in visible core rows sets the shift. For example, going from 4 to 8 cores at
        // 1080 px high moves widgets down by 4·24/1080 ≈ 0.089, and a negative change moves them
        // up.
        var previousCoreCount = Widgets.Count(w => w.Visible && OverlayKinds.CoreNumber(w.Kind) > 0);
        var shift = (count - previousCoreCount) * rowHeight / normalizedHeight;
        // Only visible non-core widgets at or below the start row (with 0.001 tolerance) and
        // within 0.4 horizontally of the list are shifted.
        foreach (var w in Widgets.Where(w => w.Visible && OverlayKinds.CoreNumber(w.Kind) == 0 && w.Y >= top - 0.001 && Math.Abs(w.X - x) < 0.4))
            w.Y = Clamp(w.Y + shift, 0, 1);
        // The shift above was already worked out from the original start, and here the start is
        // moved up so the last row stays on screen, but never above 0.
        if (top + count * rowHeight / normalizedHeight > 1)
            top = Math.Max(0, 1 - count * rowHeight / normalizedHeight);
        for (var i = 1; i <= OverlayKinds.MaxCores; i++)
        {
            var widget = Get(OverlayKinds.Core(i));
            if (widget is null) continue;
            // Cores that were already visible keep their current position. Only newly shown ones
            // are placed, for example core 3 at a start of 0.3 goes to 0.3 + 2·24/1080 ≈ 0.344.
            // Cores above count are hidden.
            var justShown = i <= count && !widget.Visible;
            widget.Visible = i <= count;
            if (!justShown) continue;
            widget.X = x;
            widget.Y = Clamp(top + (i - 1) * rowHeight / normalizedHeight, 0, 1);
        }
    }

    public const double MinSize = 0.6, MaxSize = 2.5;
    public const double MinOpacity = 0.2, MaxOpacity = 1.0;
    /// <summary>Referencia képernyőmagasság.</summary>
    public const double RefHeight = 1080;
    /// <summary>
    /// Shared by Default and the mode presets so that both use the same second-GPU column.
    /// </summary>
    private static readonly string[] Gpu2Kinds = ["gpu2_name", "gpu2_load", "gpu2_temp", "gpu2_clock", "gpu2_power", "gpu2_vram"];

    public static OverlayLayout Default()
    {
        var l = new OverlayLayout();
        var y = 0.012;
        // The first eight kinds are stacked on the left, and fps takes a taller step of 0.062. The
        // recording indicator sits beside them and does not move y. Of these, only vram starts
        // hidden.
        foreach (var kind in OverlayKinds.All.Take(8))
        {
            var isRec = kind == "rec";
            l.Widgets.Add(new OverlayWidget { Kind = kind, X = isRec ? 0.085 : 0.008, Y = isRec ? 0.020 : y, Visible = kind != "vram" });
            if (!isRec) y += kind == "fps" ? 0.062 : 0.034;
        }
        // The hardware and core columns are 0.16 apart and start hidden. They still give Normalize
        // a position to use when one of these kinds is missing from a loaded layout.
        AddColumn(l, 0.11, ["gpu_name", "gpu_temp", "gpu_clock", "gpu_mem_clock", "gpu_power", "gpu_fan"], false);
        AddColumn(l, 0.27, ["cpu_name", "cpu_temp", "cpu_clock", "cpu_power", "ram"], false);
        AddColumn(l, 0.43, Gpu2Kinds, false);
        l.Widgets.Add(new OverlayWidget { Kind = "graph", X = 0.008, Y = 0.076, Visible = false });
        AddColumn(l, 0.59, Enumerable.Range(1, OverlayKinds.MaxCores).Select(OverlayKinds.Core).ToArray(), false);
        // Every card starts hidden at the top left, and CardPreset and ForPlan depend on finding
        // them here.
        foreach (var kind in OverlayKinds.Cards) l.Widgets.Add(new OverlayWidget { Kind = kind, X = 0.008, Y = 0.012, Visible = false });
        return l;
    }

    private static void AddColumn(OverlayLayout l, double x, string[] kinds, bool visible)
    {
        // Rows are 0.034 apart, starting at 0.012 on every call.
        var y = 0.012;
        foreach (var kind in kinds)
        {
            l.Widgets.Add(new OverlayWidget { Kind = kind, X = x, Y = y, Visible = visible });
            y += 0.034;
        }
    }

    // ─── Hardverkártyák (csak ezek látszanak) ───
    public static OverlayLayout CardPreset(string name, double screenWidth, double screenHeight, double opacity = 0.85)
    {
        // Pixel offsets are divided by the screen size, which is floored at 800×450 so that tiny
        // or zero sizes cannot blow up the ratios.
        var w = Math.Max(800, screenWidth);
        var h = Math.Max(450, screenHeight);
        var l = Default();
        foreach (var widget in l.Widgets) widget.Visible = false;
        l.Opacity = Clamp(opacity, MinOpacity, 1);
        l.Locked = ["kartya"];
        // Any name other than simple or full, including CardsMedium, gives the four separate
        // cards.
        string[] kinds = name switch
        {
            CardsSimple => ["card_simple"],
            CardsFull => ["card_full"],
            _ => ["card_cpu", "card_ram", "card_gpu", "card_fps"],
        };
        // Cards stack from 10 px with a 6 px gap. At 1080 px high, the first card sits at Y =
        // 10/1080 ≈ 0.0093.
        var y = 10.0;
        foreach (var kind in kinds)
        {
            // The null-forgiving operator depends on Default containing every card kind.
            var card = l.Get(kind)!;
            card.Visible = true;
            card.X = 10.0 / w;
            card.Y = y / h;
            y += OverlayKinds.CardHeight(kind) + 6;
        }
        var rec = l.Get("rec")!;
        rec.Visible = true; rec.X = 292.0 / w; rec.Y = 10.0 / h;
        return l;
    }

    public static OverlayLayout Preset(string name, double opacity = 0.75)
    {
        // PresetBasic and any unknown name fall back to Default.
        var l = name switch
        {
            PresetFpsOnly => FromModeWidgets(),
            PresetDetailed => FromModeWidgets("fps", "frametime", "low1", "game"),
            _ => Default(),
        };
        l.Opacity = opacity;
        // Normalize adds missing kinds with Default's position and visibility, and it clamps
        // opacity.
        return l.Normalize();
    }

    /// <summary>Mód-preset felépítése: üres lista esetén csak a fehér FPS látszik márkajelzés nélkül, egyébként a megadott widgetek a hardveroszlopokkal.</summary>
    private static OverlayLayout FromModeWidgets(params string[] only)
    {
        OverlayLayout l;
        if (only.Length == 0)
        {
            // The empty-list case shows only fps, in white, and sets NoBrand, which together make
            // BrandHidden and Profile report the fps-only preset.
            l = Default();
            l.NoBrand = true;
            foreach (var w in l.Widgets) w.Visible = w.Kind == "fps";
            l.Get("fps")!.Color = "feher";
        }
        else
        {
            l = new OverlayLayout();
            var y = 0.012;
            foreach (var kind in only)
            {
                l.Widgets.Add(new OverlayWidget { Kind = kind, X = 0.008, Y = y });
                y += kind == "fps" ? 0.062 : 0.034;
            }
            l.Widgets.Add(new OverlayWidget { Kind = "rec", X = 0.085, Y = 0.02 });
            l.Widgets.Add(new OverlayWidget { Kind = "graph", X = 0.008, Y = 0.300 });
            AddColumn(l, 0.11, ["gpu_name", "gpu", "gpu_temp", "gpu_clock", "gpu_mem_clock", "gpu_power", "gpu_fan", "vram"], visible: true);
            AddColumn(l, 0.27, ["cpu_name", "cpu", "cpu_temp", "cpu_clock", "cpu_power", "ram"], visible: true);
            AddColumn(l, 0.43, Gpu2Kinds, visible: true);
        }
        return l;
    }

    /// <summary>
    /// Táblázatos elrendezés: FPS, grafikon, frametime/low1, GPU- és CPU-sor, RAM és VRAM;
    /// a többi widget rejtve, minden csoport zárolva.
    /// </summary>
    public static OverlayLayout Table(double screenWidth, double screenHeight, double opacity = 0.75)
    {
        var w = Math.Max(800, screenWidth);
        var h = Math.Max(450, screenHeight);
        var l = new OverlayLayout { Opacity = opacity };
        l.Locked = OverlayKinds.Groups.Select(g => g.Group).ToList();
        // Takes pixel coordinates at this screen size and turns them into normalized ones.
        void Place(string kind, double x, double y, string color = "", bool valueOnly = true, double size = 1)
            => l.Widgets.Add(new OverlayWidget { Kind = kind, X = x / w, Y = y / h, Color = color, ValueOnly = valueOnly, Size = size });
        Place("fps", 10, 10, valueOnly: false, size: 1.4);
        Place("rec", 180, 20, valueOnly: false);
        Place("graph", 10, 80, "turkiz");
        Place("frametime", 10, 150, "turkiz");
        Place("low1", 100, 150, "turkiz", false);
        Place("gpu_name", 10, 190, "narancs", size: 1.2);
        Place("gpu", 220, 190, "zold");
        Place("gpu_temp", 300, 190, "zold");
        Place("gpu_clock", 390, 190, "feher");
        Place("gpu_power", 500, 190, "feher");
        Place("cpu_name", 10, 220, "sarga", size: 1.2);
        Place("cpu", 220, 220, "zold");
        Place("cpu_temp", 300, 220, "zold");
        Place("cpu_clock", 390, 220, "feher");
        Place("cpu_power", 500, 220, "feher");
        Place("ram", 10, 250, "kek", false);
        Place("vram", 10, 280, "lila", false);
        // Holds the kinds already placed. Every other Default widget is added hidden, so each kind
        // appears once before Normalize sorts them.
        var placed = new HashSet<string>(l.Widgets.Select(x => x.Kind));
        foreach (var rest in Default().Widgets.Where(d => !placed.Contains(d.Kind)))
        {
            rest.Visible = false;
            l.Widgets.Add(rest);
        }
        return l.Normalize();
    }

    /// <summary>Betöltésnél: ismeretlen kulcsok kihagyása, hiányzók pótlása, értékek szorítása.</summary>
    public OverlayLayout Normalize()
    {
        var defaults = Default();
        var seen = new HashSet<string>();
        var kept = new List<OverlayWidget>();
        // Widgets and the group lists can be null after deserialization, so they are treated as
        // empty.
        foreach (var w in Widgets ?? [])
        {
            // Null entries, unknown kinds and repeated kinds are dropped, and the first entry of
            // each kind wins.
            if (w is null || !OverlayKinds.All.Contains(w.Kind) || !seen.Add(w.Kind)) continue;
            // Non-finite coordinates become 0 and a non-finite size becomes 1, before clamping.
            w.X = Clamp(double.IsFinite(w.X) ? w.X : 0, 0, 1);
            w.Y = Clamp(double.IsFinite(w.Y) ? w.Y : 0, 0, 1);
            w.Size = Clamp(double.IsFinite(w.Size) ? w.Size : 1, MinSize, MaxSize);
            // An unknown colour is reset to empty, and a null colour is also made empty.
            if (!OverlayColors.Known(w.Color)) w.Color = "";
            w.Color ??= "";
            kept.Add(w);
        }
        foreach (var dw in defaults.Widgets)
            if (seen.Add(dw.Kind)) kept.Add(dw); // hiányzó widgetek alapértelmezett pozícióval
        // Widgets are put in the order of OverlayKinds.All, whatever order they were loaded or
        // added in.
        Widgets = kept.OrderBy(w => Array.IndexOf(OverlayKinds.All, w.Kind)).ToList();
        Opacity = Clamp(double.IsFinite(Opacity) ? Opacity : 0.75, MinOpacity, MaxOpacity);
        // A grid step that is not one of the allowed steps falls back to 20.
        if (!OverlayGrid.Steps.Contains(GridStep)) GridStep = 20;
        var knownGroups = OverlayKinds.Groups.Select(g => g.Group).ToList();
        // Unknown group names and duplicates are removed from both group lists.
        Locked = (Locked ?? []).Where(knownGroups.Contains).Distinct().ToList();
        Framed = (Framed ?? []).Where(knownGroups.Contains).Distinct().ToList();
        return this;
    }

    /// <summary>A látható widgetekhez szükséges mérési részek: amit nem rajzolnak, arról nem kell mintát venni/lekérdezni.</summary>
    public IReadOnlyList<string> LiveParts()
    {
        // This fixed order sets the order of the result, whatever order the widgets are in.
        var order = new[] { "fps", "jatek", "rec", "graf", "ft", "low1", "gpu", "cpu", "vram", "gpu_temp", "gpu_clock", "gpu_power", "cpu_temp", "cpu_clock", "cpu_power" };
        var have = new HashSet<string>();
        foreach (var w in Widgets.Where(w => w.Visible))
        {
            // Kinds not listed here, such as names, RAM, fans and cores, add no parts.
            switch (w.Kind)
            {
                case "fps": have.Add("fps"); break;
                case "game": have.Add("jatek"); break;
                case "rec": have.Add("rec"); break;
                case "graph": have.Add("graf"); break;
                case "frametime": have.Add("ft"); break;
                case "low1": have.Add("low1"); break;
                case "gpu": have.Add("gpu"); break;
                case "cpu": have.Add("cpu"); break;
                case "vram": have.Add("vram"); break;
                case "gpu_temp": have.Add("gpu_temp"); break;
                case "gpu_clock": have.Add("gpu_clock"); break;
                case "gpu_power": have.Add("gpu_power"); break;
                case "cpu_temp": have.Add("cpu_temp"); break;
                case "cpu_clock": have.Add("cpu_clock"); break;
                case "cpu_power": have.Add("cpu_power"); break;
                case "card_simple": have.UnionWith(["fps", "gpu", "cpu"]); break;
                case "card_cpu": have.UnionWith(["cpu", "cpu_temp", "cpu_clock", "cpu_power"]); break;
                case "card_gpu": have.UnionWith(["gpu", "gpu_temp", "gpu_clock", "gpu_power", "vram"]); break;
                case "card_fps": have.UnionWith(["fps", "ft", "low1", "graf"]); break;
                // The full card asks for every part in the list.
                case "card_full": have.UnionWith(order); break;
            }
        }
        return order.Where(have.Contains).ToList();
    }

    /// <summary>Előfizető-korlát: ingyenes profilnál a fizetős widgetek láthatatlanok — a pozíció megmarad.</summary>
    public OverlayLayout ForPlan(bool subscriber)
    {
        // A copy is always returned, so the caller's layout never changes.
        var clone = Clone();
        if (subscriber) return clone;
        // Paid widgets are only hidden, so their positions survive until the user subscribes.
        var hadPaid = clone.Widgets.Any(w => w.Visible && !OverlayKinds.IsFree(w.Kind));
        foreach (var w in clone.Widgets)
            if (!OverlayKinds.IsFree(w.Kind)) w.Visible = false;
        if (hadPaid)
        {
            // If hiding them left nothing visible but the recording indicator, the simple card is
            // shown at the top left so the overlay is not empty.
            if (!clone.Widgets.Any(w => w.Visible && w.Kind != "rec"))
            {
                var simple = clone.Get("card_simple");
                if (simple is not null) { simple.Visible = true; simple.X = 0.006; simple.Y = 0.010; }
            }
        }
        return clone;
    }

    /// <summary>
    /// A deep copy: the lists and every widget are new, so changing the copy leaves the source
    /// untouched.
    /// </summary>
    public OverlayLayout Clone() => new()
    {
        Opacity = Opacity,
        GridStep = GridStep,
        Animate = Animate,
        NoBrand = NoBrand,
        Locked = [.. Locked],
        Framed = [.. Framed],
        Widgets = [.. Widgets.Select(w => new OverlayWidget { Kind = w.Kind, Visible = w.Visible, X = w.X, Y = w.Y, Size = w.Size, Color = w.Color, ValueOnly = w.ValueOnly })],
    };

    public OverlayWidget? Get(string kind) => Widgets.FirstOrDefault(w => w.Kind == kind);

    /// <summary>
    /// BrandHidden is marked JsonIgnore and is left out, because it is derived from NoBrand and the
    /// widgets.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);

    public static OverlayLayout FromJson(string? json)
    {
        try
        {
            // Null, blank, the JSON literal null, and any deserialization exception all produce
            // Default. Everything else passes through Normalize.
            return (string.IsNullOrWhiteSpace(json) ? null : System.Text.Json.JsonSerializer.Deserialize<OverlayLayout>(json))?.Normalize() ?? Default();
        }
        catch { return Default(); }
    }

    /// <summary>
    /// NaN fails both comparisons and is returned unchanged, which is why callers check
    /// double.IsFinite first.
    /// </summary>
    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
}
