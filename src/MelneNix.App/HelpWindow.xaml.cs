/*
 * Shows a fixed set of help pages, with a topic list on the left, the selected page's paragraphs
 * on the right, previous/next buttons and a page counter. The list's selection is the single
 * driver of navigation: the buttons only change SelectedIndex, and the SelectionChanged handler
 * calls Show, which rebuilds the body and stores the index in _page. In tutorial mode only the
 * intro text and the final button label differ.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MelneNix.Core;

namespace MelneNix.App;

/// <summary>
/// Súgó / bemutató — sorolható témákkal. Bemutató módban az utolsó oldalon
/// „Kész, kezdjük!"-sel zárul.
/// </summary>
public partial class HelpWindow : Window
{
    /// <summary>
    /// Show reads this only to pick the last page's button label.
    /// </summary>
    private readonly bool _tutorial;
    /// <summary>
    /// Index of the page on screen, always within Pages once Show has run; Prev and Next compute
    /// their targets from it.
    /// </summary>
    private int _page;
    /// <summary>
    /// Stays false until every topic is in the list, so the selection handler does nothing while
    /// the window is being built.
    /// </summary>
    private bool _ready;

    /// <summary>
    /// Each entry is one topic: its title goes into the list, and each string becomes its own
    /// wrapped paragraph. Array order sets both the list order and the Prev/Next sequence, and the
    /// array length drives the counter and the last-page test.
    /// </summary>
    private static readonly (string Title, string[] Lines)[] Pages =
    {
        ("Üdv a ZaltaRio Benchben!", new[]
        {
            "Mi ez? A ZaltaRio Bench egy ingyenes FPS-mérő és benchmark-app Windowsra, a ZaltaRio weboldal és mérés-adatbázis társa. A weboldalon valódi gépeken, valódi játékokban mért eredmények vannak (videókártyánként, játékonként, felbontásonként), az app pedig lehetővé teszi, hogy a saját géped eredményei is bekerüljenek ide.",
            "Mire jó? (1) Játék közben egy átlátszó overlayen látod az FPS-t, a terhelést, a hőfokot és a többi adatot. (2) Egy gombnyomással lemérheted, mennyit tud a géped egy adott játékban (átlag FPS, 1% low). (3) Az eredményt felküldheted a profilodra, és összevetheted más gépekkel, mielőtt kártyát vagy gépet választasz. (4) Teljes képernyős játék közben is nézheted az FPS-t a telefonodon.",
            "A játékhoz az app nem nyúl hozzá (nem injektál bele, nincs kernel-meghajtó), a mérést kívülről, a Windows saját eseményeiből olvassa.",
            "Ez a bemutató 8 rövid lépés. A Súgó gombbal a fejlécben bármikor újra megnyithatod, és témánként is böngészhetsz benne.",
        }),
        ("1. Belépés a fiókoddal", new[]
        {
            "Az app használatához ingyenes ZaltaRio Bench fiók kell. Kattints a „Belépés a fiókommal” gombra: megnyílik a böngésző, lépj be, és egy kattintással hagyd jóvá az appot.",
            "Ha a böngésző nem nyílt meg, az app által mutatott kódot a profilodon is beírhatod (15 percig érvényes).",
        }),
        ("2. A géped adatai", new[]
        {
            "Az app felismeri a processzorodat, a videókártyádat és a RAM-ot. Ha valamelyik név hibás vagy túl hosszú, a „Nevek szerkesztése…” gombbal átírhatod.",
            "Ha az app tévesen ismerné fel a kártya gyártóját (NVIDIA / AMD / Intel), a „Videókártya gyártója” listában felülbírálhatod. Több videókártyás gépen azt is kiválaszthatod, melyiket mérje.",
        }),
        ("3. Overlay", new[]
        {
            "Az overlay a játékra rakódó átlátszó kijelző. Be- és kikapcsolni a Ctrl+Shift+F billentyűvel vagy a tálca-ikon menüjével lehet.",
            "Az „Overlay profilok…” gombbal kész profilokat választhatsz: Csak FPS, Egyszerű, Közepes, Nagyon részletes. Az előnézeten az elemeket húzhatod, a csúszkával átméretezheted, a nagyítással pontosabban elhelyezheted.",
            "A „Haladó szerkesztő” minden elemet külön kapcsolhatóvá tesz (színek, rács, átlátszóság, mérőrészek). A méretek a képernyő magasságához igazodnak, így bármilyen felbontáson ugyanakkorák.",
        }),
        ("4. Mérés indítása", new[]
        {
            "Indíts el egy játékot, majd a Ctrl+Shift+R billentyűvel (vagy a „Mérés indítása” gombbal) kezdd a felvételt. A REC mellett látod, mióta megy, és mennyi kell még a beküldhető minimumhoz (legalább 20 másodperc).",
            "Hosszabb mérés pontosabb: érdemes egy jellemző jelenetet 1–2 percig mérni. A leállításhoz nyomd meg újra ugyanazt a billentyűt.",
        }),
        ("5. Eredmény és beküldés", new[]
        {
            "A mérés után a főablakban látod az átlag FPS-t, az 1% low-t és a többit. A „Beküldés a profilomra” gombbal megadhatod a játékot, a felbontást és a grafikai beállítást (a kártya- és játéknév javaslatot kapsz).",
            "Minden mérés helyben is megmarad (a „Mentett mérések” listában), így internet nélkül is megvan, és később is beküldheted vagy törölheted.",
            "Fontos: a grafikai beállítás a játék beállítása (pl. Ultra, High), nem a DLSS/FSR szint. Azt a felskálázás mezőben add meg.",
        }),
        ("6. Élő nézet a telefonon", new[]
        {
            "Teljes képernyős játék közben is nézheted az FPS-t a telefonodon: kapcsold be az „Élő küldés a telefonra” opciót, majd az „Élő nézet a telefonon…” gombbal nyisd meg az oldalt (QR-kóddal is).",
            "A telefonon mindig azok az elemek látszanak, amik az aktuális overlayen is. Két ujjal vagy a +/− gombokkal nagyíthatod.",
        }),
        ("7. Háttérben futás", new[]
        {
            "Ha bezárod az ablakot, az app a tálcán fut tovább (ha be van kapcsolva az indítás a Windowsszal), így a gyorsbillentyűk és az overlay játék közben is működnek. A tálca-ikonról nyithatod meg újra, vagy ott léphetsz ki.",
        }),
        ("Gyakori kérdések", new[]
        {
            "Nem látok hőfokot vagy fogyasztást: az NVIDIA- és AMD-kártyák adatait a videókártya-meghajtó adja, ezért friss driver kell, és driverfrissítés után egyszer újra kell indítani a gépet. A processzor hőfoka és fogyasztása csak akkor látszik, ha a Windows ad ilyen adatot; pontosabb értékhez külön meghajtó kellene, amit az app szándékosan nem használ.",
            "Az overlay rossz helyen vagy méretben van: az „Overlay profilok…” ablakban húzd az elemeket a helyükre, vagy válassz kész profilt.",
            "Nem sikerült beküldeni: a mérés megmarad a „Mentett mérések” listában, és később újra megpróbálhatod.",
            "További segítség és az összes mérés: a „Weboldal” gombbal érhető el a zaltario bench oldal.",
        }),
    };

    public HelpWindow(bool tutorial)
    {
        InitializeComponent();
        _tutorial = tutorial;
        Intro.Text = tutorial
            ? "Rövid bemutató az induláshoz. Átugorhatod, és a fejlécben a Súgó gombbal bármikor megnyithatod újra."
            : "Súgó: válassz témát a bal oldalon.";

        // Items are added in Pages order so that list index and page index are always the same
        // number.
        foreach (var p in Pages)
            Topics.Items.Add(p.Title);
        _ready = true;
        // Set after _ready so that this selection reaches the handler and renders the first page;
        // setting it earlier would leave the body empty.
        Topics.SelectedIndex = 0;
    }

    /// <summary>
    /// Clamps the requested index, replaces the body's paragraphs, then updates the counter and
    /// buttons. For example, index 2 of nine pages shows "3 / 9", enables Prev and labels Next
    /// "Következő →".
    /// </summary>
    private void Show(int i)
    {
        _page = Math.Clamp(i, 0, Pages.Length - 1);
        var (title, lines) = Pages[_page];
        TitleText.Text = title;
        // Clearing first stops the previous page's paragraphs from piling up under the new ones.
        Body.Children.Clear();
        foreach (var line in lines)
        {
            Body.Children.Add(new TextBlock
            {
                Text = line,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 10),
                LineHeight = 21,
            });
        }
        Counter.Text = $"{_page + 1} / {Pages.Length}";
        PrevButton.IsEnabled = _page > 0;
        bool last = _page == Pages.Length - 1;
        NextButton.Content = last ? (_tutorial ? "Kész, kezdjük!" : "Bezár") : "Következő →";
    }

    private void Topics_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectedIndex is -1 when the selection is cleared, and there is no page to show then.
        if (!_ready || Topics.SelectedIndex < 0) return;
        Show(Topics.SelectedIndex);
    }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        // Going through SelectedIndex keeps the highlighted topic in step with the page. On the
        // first page the target stays 0, so the selection does not change and nothing is redrawn.
        Topics.SelectedIndex = Math.Max(0, _page - 1);
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        // On the last page Next closes the window instead of advancing, matching the label Show
        // gave it.
        if (_page >= Pages.Length - 1) { Close(); return; }
        Topics.SelectedIndex = _page + 1;
    }
}
