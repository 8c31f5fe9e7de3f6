using AnalizyBI.Raporty;
using AnalizyBI.UI_UserSettings;
using BI.Dane;
using BI.Dane.Raporty;
using FontAwesome.WPF;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AnalizyBI.Pulpit
{
    public partial class PulpitView : UserControl
    {
        // ---- stan kafla ----
        private class StanKafla
        {
            /// <summary>
            /// Tile definition from the static list: Licz computes the data, Rodzaj selects how
            /// PokazKafel renders it, Kolumny sets the width, and Id keys the layout lists stored
            /// in the profile.
            /// </summary>
            public KafelPulpitu Def;
            public Border Ramka;
            public Grid Tresc;
            public Border Nakladka;
            public TextBlock NakladkaCzas;
            public Border Blad;
            public TextBlock BladTekst;
            public TextBlock Status;
            public Hyperlink Tytul;
            /// <summary>
            /// Each LadujAsync call creates and stores its own source. After the await, the load
            /// compares this field with its own source to tell whether a newer load or Wyczysc has
            /// replaced it. Wyczysc sets it back to null.
            /// </summary>
            public CancellationTokenSource Cts;
            public WynikKafla Wynik;
            /// <summary>
            /// True from the start of LadujAsync until its result is handled. The timer tick, the
            /// overall status counts, the restore-defaults menu item and LicencjaZmieniona all read
            /// it to pick tiles.
            /// </summary>
            public bool Laduje;
            public bool DemoWyniku;     // czy Wynik liczono, kiedy strefa demo była włączona
            /// <summary>
            /// Restarted at each load and read every 250 ms by the timer tick to show elapsed
            /// seconds on the overlay.
            /// </summary>
            public Stopwatch Stoper = new Stopwatch();
        }
        /// <summary>
        /// Filled in constructor order from Pulpit.Kafle. This list order is the default layout
        /// that UkladZProfilu and ZapiszUklad compare against.
        /// </summary>
        private readonly List<StanKafla> _kafle = new List<StanKafla>();
        /// <summary>
        /// Incremented by Wyczysc, by Odswiez, and by every single-tile reload (↻, retry, menu,
        /// licence change). The new value is passed to LadujAsync.
        /// </summary>
        private int _pokolenie;                     // anuluje opóźnione ładowania po zmianie podmiotu
        /// <summary>
        /// Holds "Serwer|Baza" of the connection last loaded, or null after clearing.
        /// PodmiotZmieniony compares against it so that re-selecting the same database does not
        /// recompute everything.
        /// </summary>
        private string _bazaZaladowana;            // serwer|baza dla której liczono
        /// <summary>
        /// Only refreshes the elapsed-time labels. LadujAsync starts it; it stops when no tile is
        /// loading or when Wyczysc runs.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };

        /// <summary>
        /// Tile width is SzerokoscKolumny * Kolumny + OdstepKolumn * (Kolumny - 1). For example,
        /// Kolumny = 2 gives 322 * 2 + 12 = 656 px, and Kolumny = 3 gives 990 px.
        /// </summary>
        private const double SzerokoscKolumny = 322;
        private const double OdstepKolumn = 12;
        /// <summary>
        /// Tiles with Kolumny at or above this value are stretched to the full panel width in
        /// DopasujSzerokoscKafli.
        /// </summary>
        private const int KolumnyCalyWiersz = 4;

        // Kafle istniejące w wersji 10: profil zapisany bez listy ukrytych pomijał je świadomie,
        // więc nie wracają same na pulpit.
        private static readonly string[] KafleWersji10 = { "sprzedaz", "naleznosci", "zobowiazania", "magazyn", "zamowienia",
            "wz", "wykres12", "top_klienci", "top_towary", "aging", "alerty" };

        /// <summary>
        /// Builds one tile per definition, then places them by the profile layout. No data is
        /// computed here; loading starts only from Odswiez, PodmiotZmieniony or the per-tile
        /// actions.
        /// </summary>
        public PulpitView()
        {
            // InitializeComponent must run first, because UtworzKafel resolves styles with
            // FindResource and ZastosujUklad fills panelKafle from the XAML.
            InitializeComponent();
            foreach (var def in BI.Dane.Raporty.Pulpit.Kafle)
                UtworzKafel(def);
            ZastosujUklad();

            // Every 250 ms this rewrites the overlay text of each loading tile. For example, 16.34
            // s elapsed shows "16.3 s — duża baza lub obciążony serwer", because the hint appears
            // only above 15 s.
            _timer.Tick += (s, e) =>
            {
                foreach (var k in _kafle.Where(x => x.Laduje))
                    k.NakladkaCzas.Text = k.Stoper.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.CurrentCulture) + " s"
                                          + (k.Stoper.Elapsed.TotalSeconds > 15 ? " — duża baza lub obciążony serwer" : "");
            };
            // F5 reloads every visible tile. The handler only fires while keyboard focus is inside
            // this control.
            KeyDown += (s, e) => { if (e.Key == Key.F5) { Odswiez(); e.Handled = true; } };
        }

        /// <summary>
        /// Builds the visual tree Border › ScrollViewer › Grid. Row 0 is the title bar. Row 1
        /// stacks the content grid, the loading overlay and the error panel in one cell; later
        /// children draw on top and are shown or collapsed per state. All parts that later code
        /// touches are stored in a StanKafla, which is appended to _kafle.
        /// </summary>
        private void UtworzKafel(KafelPulpitu def)
        {
            var stan = new StanKafla { Def = def };

            // The width comes from the column count, and DopasujSzerokoscKafli may later clamp it
            // through MaxWidth.
            var ramka = new Border
            {
                Style = (Style)FindResource("kafelPulpitu"),
                Width = SzerokoscKolumny * def.Kolumny + OdstepKolumn * (def.Kolumny - 1),
                ToolTip = def.Opis
            };
            // WPF domyślnie pokazuje tooltip przez 5 s i go zamyka — na dłuższą podpowiedź za mało czasu,
            // dlatego dla wszystkich podpowiedzi pulpitu ustawiamy 30 s.
            ToolTipService.SetShowDuration(ramka, 30000);
            // Both scroll bars are disabled, so this viewer never scrolls the tile. It mainly
            // carries the automation id and the wheel redirection below.
            var kontener = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            AutomationProperties.SetAutomationId(kontener, "pulpit_kafel_" + def.Id);
            AutomationProperties.SetName(kontener, def.Tytul);
            // Wewnętrzny ScrollViewer kafla połykałby kółko myszy — przekazujemy zdarzenie wyżej,
            // żeby nad kaflem przewijała się cała strona.
            kontener.PreviewMouseWheel += (s, e) =>
            {
                // If an earlier handler already consumed the wheel, it is left alone.
                if (e.Handled) return;       // zdarzenie już obsłużone
                // The original event is marked handled and a copy is raised on the tile border,
                // where it bubbles up to the page's scroll viewer.
                e.Handled = true;
                ramka.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
                {
                    RoutedEvent = MouseWheelEvent, Source = kontener
                });
            };
            // Row 0 sizes to the title bar; row 1 takes the remaining height for content, overlay
            // or error panel.
            var dol = new Grid();
            dol.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            dol.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // pasek tytułu kafla
            var tytul = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var bUkryj = new Button
            {
                // ✕ chowa kafel i zapisuje układ do profilu
                Content = "✕", Padding = new Thickness(6, 0, 6, 0), MinWidth = 0, MinHeight = 0,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                Foreground = Brushes.Silver, Cursor = Cursors.Hand,
                ToolTip = "Ukryj ten kafel na pulpicie (przywrócisz go w menu „Układ kafli ▾”)", FontSize = 11
            };
            AutomationProperties.SetAutomationId(bUkryj, "pulpit_ukryj_" + def.Id);
            // Goes through a confirmation dialog before changing the layout.
            bUkryj.Click += (s, e) => UkryjKafelZPytaniem(stan);
            // With Dock.Right each child added later sits to the left of the previous one. The bar
            // therefore reads, left to right: title, status, ◀, ▶, ↻, ✕.
            DockPanel.SetDock(bUkryj, Dock.Right);
            tytul.Children.Add(bUkryj);

            var bOdswiez = new Button
            {
                Content = "↻", Padding = new Thickness(6, 0, 6, 0), MinWidth = 0, MinHeight = 0,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                Foreground = (Brush)FindResource("Theme.Accent"), Cursor = Cursors.Hand,
                ToolTip = "Odśwież ten kafel", FontSize = 13
            };
            AutomationProperties.SetAutomationId(bOdswiez, "pulpit_odswiez_" + def.Id);
            // Reloads only this tile, under a fresh generation number.
            bOdswiez.Click += (s, e) => LadujAsync(stan, ++_pokolenie);
            DockPanel.SetDock(bOdswiez, Dock.Right);
            tytul.Children.Add(bOdswiez);

            // sterowanie kolejnością
            var btnDalej = new Button
            {
                Content = "▶", Padding = new Thickness(4, 0, 4, 0), MinWidth = 0, MinHeight = 0,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                Foreground = Brushes.Silver, Cursor = Cursors.Hand,
                ToolTip = "Przesuń kafel dalej", FontSize = 9
            };
            var btnBliżej = new Button
            {
                Content = "◀", Padding = new Thickness(4, 0, 4, 0), MinWidth = 0, MinHeight = 0,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent,
                Foreground = Brushes.Silver, Cursor = Cursors.Hand,
                ToolTip = "Przesuń kafel bliżej początku", FontSize = 9
            };
            AutomationProperties.SetAutomationId(btnDalej, "pulpit_dalej_" + def.Id);
            AutomationProperties.SetAutomationId(btnBliżej, "pulpit_blizej_" + def.Id);
            // Przesun swaps the tile with its neighbour in the layout list (+1 toward the end, -1
            // toward the start), then saves and reapplies the layout.
            btnDalej.Click += (s, e) => Przesun(stan, +1);
            btnBliżej.Click += (s, e) => Przesun(stan, -1);
            DockPanel.SetDock(btnDalej, Dock.Right);
            DockPanel.SetDock(btnBliżej, Dock.Right);
            tytul.Children.Add(btnDalej);
            tytul.Children.Add(btnBliżej);

            // Shows "liczenie…", "anulowano", "błąd" or the computation time set by LadujAsync.
            var status = new TextBlock { Style = (Style)FindResource("kafelStatus"), Margin = new Thickness(8, 0, 4, 0) };
            AutomationProperties.SetAutomationId(status, "pulpit_status_" + def.Id);
            DockPanel.SetDock(status, Dock.Right);
            tytul.Children.Add(status);

            // Added last, so it fills the remaining title width and is trimmed with an ellipsis
            // when the tile is narrow.
            var nagłówek = new TextBlock { Style = (Style)FindResource("kafelTytul"), TextTrimming = TextTrimming.CharacterEllipsis };
            // The tooltip set here is provisional. LadujAsync replaces it after a successful load,
            // using the report id from the result if there is one.
            var linkTytul = new Hyperlink(new Run(def.Tytul))
            {
                Foreground = (Brush)FindResource("Theme.Accent"),
                TextDecorations = null,
                ToolTip = def.RaportId != null ? "Otwórz raport " + def.RaportId + " z tymi parametrami" : def.Opis
            };
            linkTytul.Click += (s, e) => OtworzRaportKafla(stan);
            AutomationProperties.SetAutomationId(linkTytul, "pulpit_tytul_" + def.Id);
            nagłówek.Inlines.Add(linkTytul);
            // The "›" marker is appended only when the definition names a report, hinting that the
            // title opens it.
            if (def.RaportId != null)
                nagłówek.Inlines.Add(new Run("  ›") { Foreground = Brushes.Gray, FontSize = 11 });
            tytul.Children.Add(nagłówek);

            dol.Children.Add(tytul);
            var treść = new Grid();
            Grid.SetRow(treść, 1);
            dol.Children.Add(treść);

            // nakładka „liczenie…" na czas ładowania kafla
            var spinner = new ImageAwesome { Icon = FontAwesomeIcon.Spinner, Spin = true, SpinDuration = 1.2,
                Width = 22, Height = 22, Foreground = (Brush)FindResource("Theme.Accent") };
            // Empty until the timer tick writes the elapsed seconds.
            var nCzas = new TextBlock { Text = "", FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(102, 102, 102)),
                Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center };
            var nakladka = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            nakladka.Children.Add(spinner);
            nakladka.Children.Add(new TextBlock { Text = "Pobieranie danych…", FontSize = 11, Foreground = (Brush)FindResource("Theme.Accent"),
                Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center });
            nakladka.Children.Add(nCzas);
            var bAnuluj = new Button { Content = "Anuluj", Style = (Style)FindResource("Przycisk.Anuluj"),
                Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, FontSize = 11,
                MinHeight = 24, Padding = new Thickness(8, 2, 8, 2) };
            // Cancelling makes the token throw inside Licz or Task.Run. LadujAsync catches the
            // OperationCanceledException and shows "anulowano". Exceptions from Cancel itself are
            // ignored.
            bAnuluj.Click += (s, e) => { try { stan.Cts?.Cancel(); } catch { } };
            nakladka.Children.Add(bAnuluj);
            // An alpha of 179 out of 255 (about 70 %) keeps the previous content faintly visible
            // under the overlay.
            var nakładkaObwódka = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(179, 255, 255, 255)), Child = nakladka,   // półprzezroczysta biel
                Visibility = Visibility.Collapsed, MinHeight = 90
            };
            AutomationProperties.SetAutomationId(nakładkaObwódka, "pulpit_ladowanie_" + def.Id);
            Grid.SetRow(nakładkaObwódka, 1);
            dol.Children.Add(nakładkaObwódka);

            // panel błędu
            var bladTekst = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(68, 68, 68)), FontSize = 11 };
            AutomationProperties.SetAutomationId(bladTekst, "pulpit_blad_" + def.Id);
            var blad = new StackPanel();
            blad.Children.Add(new TextBlock { Text = "Nie udało się policzyć kafla", FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(211, 5, 5)), FontSize = 11 });
            blad.Children.Add(bladTekst);
            var bPonow = new Button { Content = "Spróbuj ponownie", Style = (Style)FindResource("Przycisk.Glowny"),
                Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, FontSize = 11,
                MinHeight = 24, Padding = new Thickness(10, 2, 10, 2) };
            // Retry starts a full new load of this tile, the same as ↻.
            bPonow.Click += (s, e) => LadujAsync(stan, ++_pokolenie);
            blad.Children.Add(bPonow);
            // Shares row 1 with the content. When visible it sits at the top and covers the
            // previous result only as far as its own height.
            var bladObwódka = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(255, 244, 244)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(211, 5, 5)), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3), Padding = new Thickness(8), Child = blad, Visibility = Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetRow(bladObwódka, 1);
            dol.Children.Add(bladObwódka);

            kontener.Content = dol;
            ramka.Child = kontener;

            // References are stored so that loading, clearing and rendering can reach the tile
            // parts without walking the visual tree.
            stan.Ramka = ramka;
            stan.Tresc = treść;
            stan.Nakladka = nakładkaObwódka;
            stan.NakladkaCzas = nCzas;
            stan.Blad = bladObwódka;
            stan.BladTekst = bladTekst;
            stan.Status = status;
            stan.Tytul = linkTytul;
            _kafle.Add(stan);
        }

        // ---- układ kafli (profil użytkownika: Pulpit_Kafle + Pulpit_KafleUkryte) ----

        /// Identyfikatory widocznych kafli w kolejności z profilu (Pulpit_Kafle). Kafle znane, a nieukryte
        /// i niewymienione na liście (dopisane w nowej wersji) wstawiane są w miejsce z kolejności domyślnej.
        private List<string> UkladZProfilu()
        {
            // Works out the visible tile ids in order. If the profile is null, both lists fall
            // back to empty, which gives the default order.
            var profil = UIManager.Ustawienia.Aktywny;
            var zapisany = profil?.Pulpit_Kafle;
            var ukryte = new HashSet<string>(profil?.Pulpit_KafleUkryte ?? new List<string>());
            var wszystkie = _kafle.Select(k => k.Def.Id).ToList();       // kolejność domyślna
            // An empty or missing saved order means the default: every tile in definition order.
            // The hidden list is not consulted in this case.
            if (zapisany == null || zapisany.Count == 0) return wszystkie;

            // Drops ids no longer defined and any duplicates, keeping the first occurrence.
            var uklad = zapisany.Where(wszystkie.Contains).Distinct().ToList();
            foreach (var id in wszystkie)                 // kafel znany, ale niewymieniony (i niechowany) → wraca w swoje miejsce
                if (!uklad.Contains(id) && !ukryte.Contains(id))
                {
                    // With an empty hidden list, a missing tile that is in KafleWersji10 stays out
                    // of the layout. Tiles outside that list are inserted.
                    if (ukryte.Count == 0 && KafleWersji10.Contains(id)) continue;   // profil bez listy ukrytych: brak kafla = świadomie schowany
                    // The tile goes before the first layout entry whose default position is
                    // greater than its own. For example, with default [a,b,c,d] and layout [c,a],
                    // the missing b (position 1) lands before c, giving [b,c,a]. A missing d
                    // (position 3) finds no larger entry and is appended.
                    int poz = wszystkie.IndexOf(id), ins = uklad.Count;
                    for (var i = 0; i < uklad.Count; i++)
                        if (wszystkie.IndexOf(uklad[i]) > poz) { ins = i; break; }
                    uklad.Insert(ins, id);
                }
            return uklad;
        }

        /// Ustawia kafle w panelu wg układu i pokazuje je (pozostałe chowa = Collapsed).
        private void ZastosujUklad()
        {
            // Rebuilds the panel from scratch each time. Tiles outside the layout are removed from
            // the panel as well as collapsed.
            var uklad = UkladZProfilu();

            panelKafle.Children.Clear();
            foreach (var id in uklad)
            {
                // UkladZProfilu returns only ids taken from _kafle, so First always finds a match.
                var k = _kafle.First(x => x.Def.Id == id);
                panelKafle.Children.Add(k.Ramka);
            }
            // Widths are recalculated after re-adding, because full-row tiles take their width
            // from the current panel size.
            DopasujSzerokoscKafli();
            foreach (var k in _kafle)
                k.Ramka.Visibility = uklad.Contains(k.Def.Id) ? Visibility.Visible : Visibility.Collapsed;
        }

        // Przed pierwszym pomiarem (ViewportWidth = 0) nic nie robimy. Kafle na cały wiersz dostają pełną szerokość panelu.
        private void DopasujSzerokoscKafli()
        {
            // Until the first layout pass ViewportWidth is 0, so nothing is sized. The
            // ScrollChanged handler calls this again once the width is known.
            if (scrollKafle.ViewportWidth <= 0) return;
            // Usable width is the viewport minus the panel margins, but never below one column.
            // For example, a 1000 px viewport with 10 px margins gives 980. Every tile is capped
            // at that width, so a 990 px three-column tile shrinks to 980, and a four-column tile
            // is set to exactly 980.
            var panel = Math.Max(SzerokoscKolumny, scrollKafle.ViewportWidth - panelKafle.Margin.Left - panelKafle.Margin.Right);
            panelKafle.Width = panel;        // bez tego WrapPanel zostawiał po prawej stronie szeroki pas pustki
            foreach (var k in _kafle)
            {
                k.Ramka.MaxWidth = panel;
                if (k.Def.Kolumny >= KolumnyCalyWiersz) k.Ramka.Width = panel;
            }
        }

        /// <summary>
        /// Only width changes matter here, such as a window resize or a vertical scroll bar
        /// appearing. Plain scrolling does not resize tiles.
        /// </summary>
        private void scrollKafle_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.ViewportWidthChange != 0) DopasujSzerokoscKafli();
        }

        /// Zapisuje układ do profilu: gdy równy domyślnemu — czyści listę kolejności, kafle spoza układu
        /// zapisuje do Pulpit_KafleUkryte.
        private void ZapiszUklad(List<string> uklad)
        {
            // With no active profile nothing is saved, and the caller still applies the layout
            // from the profile.
            var profil = UIManager.Ustawienia.Aktywny;
            if (profil == null) return;
            var domyślny = _kafle.Select(k => k.Def.Id).ToList();
            // A layout equal to the default is stored as an empty list, which UkladZProfilu reads
            // as "default order". For example, layout [c,a] with default [a,b,c] stores
            // Pulpit_Kafle = [c,a] and Pulpit_KafleUkryte = [b], while [a,b,c] stores two empty
            // lists.
            profil.Pulpit_Kafle = uklad.SequenceEqual(domyślny) ? new List<string>() : uklad;
            profil.Pulpit_KafleUkryte = domyślny.Where(id => !uklad.Contains(id)).ToList();
            // The profile object is already updated before the write. A failed save is only logged
            // as a warning, so the change holds for this session.
            try { UIManager.Zapisz(); }
            catch (Exception ex) { Loguj("Pulpit: zapis układu kafli nieudany: " + ex, ERodzajInfo.Ostrzezenie); }
        }

        /// <summary>
        /// o is +1 or -1. The swap uses positions in the visible layout, so hidden tiles are
        /// skipped over. At either end the call does nothing: index 0 with o = -1, or the last
        /// index with o = +1.
        /// </summary>
        private void Przesun(StanKafla k, int o)
        {
            var uklad = UkladZProfilu();
            int i = uklad.IndexOf(k.Def.Id), j = i + o;
            if (i < 0 || j < 0 || j >= uklad.Count) return;
            (uklad[i], uklad[j]) = (uklad[j], uklad[i]);
            ZapiszUklad(uklad);
            ZastosujUklad();
        }

        /// <summary>
        /// The menu is rebuilt on every click, so its check marks always mirror the current
        /// profile. There is one item per defined tile, in default order.
        /// </summary>
        private void buttonUklad_Click(object sender, RoutedEventArgs e)
        {
            menuUklad.Items.Clear();
            var uklad = UkladZProfilu();
            foreach (var k in _kafle)
            {
                // Each item's handler captures its own tile.
                var stan = k;
                var it = new MenuItem
                {
                    Header = k.Def.Tytul, IsCheckable = true, IsChecked = uklad.Contains(k.Def.Id),
                    StaysOpenOnClick = true, ToolTip = k.Def.Opis
                };
                AutomationProperties.SetAutomationId(it, "pulpit_uklad_" + k.Def.Id);
                // A false result means the last visible tile would disappear, so the item is
                // re-checked to match the unchanged layout.
                it.Click += (s, ev) => { if (!UstawWidocznosc(stan, it.IsChecked)) it.IsChecked = true; };
                menuUklad.Items.Add(it);
            }
            menuUklad.Items.Add(new Separator());
            var przywroc = new MenuItem { Header = "Przywróć domyślny układ" };
            przywroc.Click += (s, ev) =>
            {
                // Saving the full default list clears both profile lists, because it equals the
                // default.
                ZapiszUklad(_kafle.Select(k => k.Def.Id).ToList());   // wszystkie widoczne, kolejność domyślna
                ZastosujUklad();
                // Only tiles with no result that are not currently loading get computed, and only
                // while a connection is active. Tiles with existing results keep them.
                foreach (var k in _kafle.Where(x => x.Wynik == null && !x.Laduje))
                    if (MainWindow.DanePolaczeniaAktywne != null) LadujAsync(k, ++_pokolenie);
            };
            menuUklad.Items.Add(przywroc);
            menuUklad.PlacementTarget = buttonUklad;
            menuUklad.Placement = PlacementMode.Bottom;
            menuUklad.IsOpen = true;
        }

        /// <summary>
        /// Returns false, and saves nothing, when the change would leave an empty layout. A tile
        /// being shown is appended at the end of the current order, not at its default position.
        /// </summary>
        private bool UstawWidocznosc(StanKafla k, bool pokaz)
        {
            var uklad = UkladZProfilu();
            if (pokaz) { if (!uklad.Contains(k.Def.Id)) uklad.Add(k.Def.Id); }
            else uklad.Remove(k.Def.Id);
            if (uklad.Count == 0) return false;   // ostatniego nie chowamy (pusty pulpit to nie układ)
            ZapiszUklad(uklad);
            ZastosujUklad();
            // Showing a tile starts its load if a connection exists. Hiding it cancels any load in
            // progress, so it does not keep running unseen.
            if (pokaz && !k.Laduje && MainWindow.DanePolaczeniaAktywne != null) LadujAsync(k, ++_pokolenie);
            else if (!pokaz) { try { k.Cts?.Cancel(); } catch { } }
            // Visible counts change, so the overall status line is recomputed.
            OdswiezStanCalosci();
            return true;
        }

        /// ✕ na kaflu: pytanie (żeby nie chować przez pomyłkę), potem chowanie z zapisem do profilu.
        private void UkryjKafelZPytaniem(StanKafla k)
        {
            // The dialog is owned by the hosting window and defaults to No, so pressing Enter does
            // not hide the tile.
            var okno = Window.GetWindow(this);
            if (MessageBox.Show(okno, "Ukryć kafel „" + k.Def.Tytul + "” na pulpicie?\n\n" +
                "Kafel przestanie być liczony i pokazywany. Przywrócisz go w menu „Układ kafli ▾” (zaznacz go na liście).",
                "Układ kafli", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            // A refusal leaves the layout untouched, and the user is told why.
            if (!UstawWidocznosc(k, false))
                MessageBox.Show(okno, "To ostatni widoczny kafel — pusty pulpit nic nie mówi, więc zostaje.", "Układ kafli",
                    MessageBoxButton.OK, MessageBoxImage.Information);
        }

        // ---- dane ----

        public void PodmiotZmieniony()
        {
            // The key has the same "Serwer|Baza" form as in Odswiez. If both it and
            // _bazaZaladowana are null (no connection, nothing loaded), the method returns at
            // once.
            var p = MainWindow.DanePolaczeniaAktywne;
            var baza = p != null ? p.Serwer + "|" + p.Baza : null;
            if (baza == _bazaZaladowana) return;
            // Losing the connection clears every tile and resets the key, so reconnecting to the
            // same database later reloads.
            if (baza == null) { Wyczysc(); _bazaZaladowana = null; }
            else Odswiez();
        }

        /// Po zmianie licencji przelicza widoczne kafle policzone w innym trybie (demo / pełna wersja).
        public void LicencjaZmieniona()
        {
            // Does nothing unless a database is connected and loaded.
            if (MainWindow.DanePolaczeniaAktywne == null || _bazaZaladowana == null) return;
            // Picks only visible, idle tiles whose result was computed in a different demo mode
            // than the current one. Tiles without a result or still loading are skipped.
            foreach (var k in _kafle.Where(x => x.Ramka.Visibility == Visibility.Visible && !x.Laduje && x.Wynik != null
                                                && x.DemoWyniku != Demo.Aktywne))
                LadujAsync(k, ++_pokolenie);                            // bieżące ładowania łapią zmianę same
        }

        /// <summary>
        /// Full reload of every visible tile. With no connection it falls back to clearing.
        /// </summary>
        public void Odswiez()
        {
            var p = MainWindow.DanePolaczeniaAktywne;
            if (p == null) { Wyczysc(); return; }
            _bazaZaladowana = p.Serwer + "|" + p.Baza;
            // All tiles started by this refresh share one generation number.
            int pokolenie = ++_pokolenie;
            // Uses the subject's display name when available, otherwise the database name.
            textBlockPodmiot.Text = "podmiot " + (MainWindow.PodmiotAktywny?.NazwaDoTytulu ?? p.Baza);
            textBlockStan.Text = "liczenie…";
            // The layout is reapplied first, so the visibility filter below reflects the current
            // profile.
            ZastosujUklad();
            foreach (var k in _kafle.Where(x => x.Ramka.Visibility == Visibility.Visible))
                LadujAsync(k, pokolenie);
        }

        /// <summary>
        /// Cancels and discards every tile's state, including hidden tiles. Each content area gets
        /// a hint to connect. Setting Cts to null makes any load still awaiting see k.Cts != cts
        /// and drop its result.
        /// </summary>
        private void Wyczysc()
        {
            _pokolenie++;
            foreach (var k in _kafle)
            {
                try { k.Cts?.Cancel(); } catch { }
                k.Cts = null; k.Laduje = false; k.Wynik = null;
                k.Tresc.Children.Clear();
                k.Nakladka.Visibility = Visibility.Collapsed;
                k.Blad.Visibility = Visibility.Collapsed;
                k.Status.Text = "";
                k.Tresc.Children.Add(new TextBlock { Text = "Brak połączenia z podmiotem — połącz się na ekranie START.",
                    FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });
            }
            textBlockStan.Text = "";
            textBlockPodmiot.Text = "";
            _timer.Stop();
        }

        // ---- ładowanie kafla ----

        private async Task LadujAsync(StanKafla k, int pokolenie)
        {
            // Without a connection it returns before touching the tile, so any previous state
            // stays on screen.
            var p = MainWindow.DanePolaczeniaAktywne;
            if (p == null) return;
            // Any earlier load of this tile is cancelled, and its continuation later returns early
            // at the Cts check.
            try { k.Cts?.Cancel(); } catch { }
            var cts = new CancellationTokenSource();
            k.Cts = cts;
            k.Laduje = true;
            // The old result is cleared at the start, so OtworzRaportKafla falls back to the
            // definition's report id while loading.
            k.Wynik = null;
            k.Blad.Visibility = Visibility.Collapsed;
            k.Nakladka.Visibility = Visibility.Visible;
            k.NakladkaCzas.Text = "";
            k.Status.Text = "liczenie…";
            k.Stoper.Restart();
            _timer.Start();

            // The time limit from the profile goes into the report context and is also passed to
            // the error text, so both use the same number.
            int limitSek = UIManager.Ustawienia.Aktywny.Raporty_LimitCzasuSek;
            // Each log line from the computation is prefixed with "Pulpit/" and the tile id.
            var ctx = new KontekstRaportu(p, limitSek) { Dzis = DateTime.Today, Loguj = s => Loguj("Pulpit/" + k.Def.Id + ": " + s) };
            WynikKafla wynik = null;
            Exception blad = null;
            bool anulowano = false;
            try
            {
                // Licz runs on the thread pool so the UI keeps painting the overlay. Passing the
                // token to Task.Run also cancels a task that has not started yet. The continuation
                // resumes on the UI thread, so the UI updates below run there.
                wynik = await Task.Run(() => k.Def.Licz(ctx, cts.Token), cts.Token);
            }
            catch (OperationCanceledException) { anulowano = true; }
            catch (Exception e) { blad = e; }

            // A different Cts means this load was superseded by a newer load or by Wyczysc. Its
            // outcome is dropped without touching the tile.
            if (k.Cts != cts) return;                                   // ponowione już nowym ładowaniem
            k.Laduje = false;
            // The timer stops only when no tile at all is loading.
            if (!_kafle.Any(x => x.Laduje)) _timer.Stop();
            k.Nakladka.Visibility = Visibility.Collapsed;

            // Cancellation is reported only in the status text, without an error panel.
            if (anulowano) { k.Status.Text = "anulowano"; OdswiezStanCalosci(); return; }
            if (blad != null)
            {
                Loguj("Pulpit, kafel " + k.Def.Id + " nieudany: " + blad, ERodzajInfo.Blad);
                // The error text is built by RaportView's describer using the connection and the
                // time limit. The report id falls back from the result to the definition, then to
                // "PUL-01".
                k.BladTekst.Text = AnalizyBI.Raporty.RaportView.OpiszBladRaportu(blad, p, limitSek,
                    k.Wynik?.RaportId ?? k.Def.RaportId ?? "PUL-01");
                k.Blad.Visibility = Visibility.Visible;
                k.Status.Text = "błąd";
                OdswiezStanCalosci();
                return;
            }

            k.Wynik = wynik;
            // Recording the demo mode in use lets LicencjaZmieniona find tiles computed under the
            // other licence state.
            k.DemoWyniku = Demo.Aktywne;        // tryb, w którym liczono — LicencjaZmieniona przelicza po zmianie
            // Demo.Zastosuj is applied to the report table before rendering, so charts and lists
            // show what it leaves.
            if (wynik.Wynik != null) Demo.Zastosuj(wynik.Wynik);
            // CzasMs comes from the result. For example, 2345 ms shows as "2.3 s" with the current
            // culture's decimal separator.
            k.Status.Text = (wynik.CzasMs / 1000.0).ToString("0.0", CultureInfo.CurrentCulture) + " s";
            k.Status.ToolTip = "Czas liczenia kafla" + (string.IsNullOrEmpty(wynik.Podpis) ? "" : " · " + wynik.Podpis);
            // A report id returned by the computation takes priority over the definition's,
            // matching OtworzRaportKafla.
            k.Tytul.ToolTip = ((wynik.RaportId ?? k.Def.RaportId) != null ? "Otwórz raport " + (wynik.RaportId ?? k.Def.RaportId) + " z tymi parametrami" : k.Def.Opis);
            // Rendering errors are caught separately. The result stays stored, and the error panel
            // explains that the data was computed but could not be shown.
            try { PokazKafel(k); }
            catch (Exception e) { Loguj("Pulpit, kafel " + k.Def.Id + " — błąd prezentacji: " + e, ERodzajInfo.Blad);
                k.BladTekst.Text = "Dane policzono, ale nie udało się ich pokazać: " + e.Message;
                k.Blad.Visibility = Visibility.Visible; }

            OdswiezStanCalosci();
        }

        /// <summary>
        /// Counts only visible tiles. For example, 5 visible with 2 loading shows "liczenie… (2 z
        /// 5)". When none is loading it shows the current time, the number of tiles with a visible
        /// error panel, and the demo note while demo mode is active.
        /// </summary>
        private void OdswiezStanCalosci()
        {
            var widoczne = _kafle.Where(x => x.Ramka.Visibility == Visibility.Visible).ToList();
            if (widoczne.Any(x => x.Laduje))
                textBlockStan.Text = "liczenie… (" + widoczne.Count(x => x.Laduje) + " z " + widoczne.Count() + ")";
            else
            {
                int z = widoczne.Count(x => x.Blad.Visibility == Visibility.Visible);
                // The date uses the "g" pattern of the current culture.
                textBlockStan.Text = "stan na " + DateTime.Now.ToString("g", CultureInfo.CurrentCulture) + (z > 0 ? " · " + z + " kafli z błędem" : "")
                                     + (Demo.Aktywne ? " · WERSJA DEMO: na listach i wykresach prawdziwe są tylko 3 pierwsze pozycje" : "");
                textBlockStan.ToolTip = Demo.Aktywne ? "Wersja demo: w listach i na wykresach kafli prawdziwe są tylko "
                    + "pierwsze " + 3 + " pozycje, pozostałe zastąpiono napisem „demo”; wskaźniki i alerty pokazują sumy. Pełną wersję odblokowuje licencja (ekran START)." : null;
            }
        }

        /// Buduje treść kafla wg jego rodzaju, z podpisem (parametrami) pod spodem.
        private void PokazKafel(StanKafla k)
        {
            // Replaces all content, including the "Brak połączenia" hint Wyczysc leaves behind.
            k.Tresc.Children.Clear();
            var w = k.Wynik;
            UIElement trescKafla;
            switch (k.Def.Rodzaj)
            {
                case ERodzajKafla.Lista:
                    // Lista and WykresMiesiecy read the report table, Alerty reads the alert list,
                    // and the remaining kinds read the KPI list.
                    trescKafla = PanelListy(w.Wynik, k.Def.Numeruj); break;
                case ERodzajKafla.WykresMiesiecy:
                    trescKafla = WykresMiesiecy(w.Wynik); break;
                case ERodzajKafla.WskazniciWykres:
                    // Combined kind: a KPI grid with 4 columns on tiles of 4 or more columns,
                    // otherwise 2, with the two comparison charts below it.
                    trescKafla = new StackPanel { Children = { PanelWskaznikow(w.Wskazniki, k.Def.Kolumny >= 4 ? 4 : 2), WykresPorownania(w.Wynik) } }; break;
                case ERodzajKafla.Alerty:
                    trescKafla = PanelAlertow(w.Alerty); break;
                default:                       // Wskazniki
                    // Any other kind renders KPIs only, with 3 columns when the tile spans at
                    // least 2 columns, otherwise 2.
                    trescKafla = PanelWskaznikow(w.Wskazniki, k.Def.Kolumny >= 2 ? 3 : 2); break;
            }
            // The caption is docked to the bottom before the content is added, so the content, as
            // the last child, fills the space above it.
            var dock = new DockPanel { LastChildFill = true };
            if (!string.IsNullOrEmpty(w.Podpis))
            {
                // podpis kafla — oznaczenie parametrów
                var podpis = new TextBlock { Text = w.Podpis, Style = (Style)FindResource("kafelStatus"), Margin = new Thickness(0, 4, 0, 0) };
                DockPanel.SetDock(podpis, Dock.Bottom);
                dock.Children.Add(podpis);
            }
            dock.Children.Add(trescKafla);
            k.Tresc.Children.Add(dock);
        }

        /// <summary>
        /// One cell per KPI in a uniform grid. Each cell shows name, value and a change line, whose
        /// text and colour depend on which comparison data exists.
        /// </summary>
        private UIElement PanelWskaznikow(List<Kpi> lista, int kolumn)
        {
            var siatka = new UniformGrid { Columns = kolumn };
            foreach (var kpi in lista)
            {
                var kafel = new StackPanel { Margin = new Thickness(0, 2, 10, 6), ToolTip = kpi.Opis };
                kafel.Children.Add(new TextBlock { Text = kpi.Nazwa, Style = (Style)FindResource("wskNazwa") });
                kafel.Children.Add(new TextBlock { Text = Siatka.Sformatuj(kpi.Wartosc, kpi.Format), Style = (Style)FindResource("wskWartosc") });
                var delta = new TextBlock { Style = (Style)FindResource("wskDelta") };
                if (kpi.PorownanieBezDanych && kpi.OpisPorownania != null)
                {
                    // w okresie porównawczym nie ma dokumentów — zamiast gołego „brak” wyjaśniamy dlaczego
                    delta.Text = "brak danych za " + kpi.OpisPorownania.Split('(')[0].Trim();
                    delta.Foreground = Brushes.Gray;
                    delta.ToolTip = "W okresie porównawczym (" + kpi.OpisPorownania + ") nie ma żadnych dokumentów, więc nie ma z czym porównać.";
                }
                else
                {
                // A real delta needs both the current and the previous value. With only a
                // description, "brak danych porównawczych" is shown. With neither, the line is
                // collapsed.
                if (kpi.Poprzednia != null && kpi.Wartosc != null)
                {
                    decimal d = kpi.Wartosc.Value - kpi.Poprzednia.Value;
                    // The percentage uses the absolute previous value. For example, 120 vs 100
                    // gives d = 20 and "+20.0 %", while -25 vs -50 gives d = 25 and "+50.0 %", so
                    // an improvement stays positive. A previous value of 0 shows no percentage.
                    string proc = kpi.Poprzednia.Value != 0 ? " (" + (d / Math.Abs(kpi.Poprzednia.Value) * 100m).ToString("+0.0;-0.0;0.0", CultureInfo.CurrentCulture) + " %)" : "";
                    string za = kpi.OpisPorownania != null ? kpi.OpisPorownania.Split('(')[0].Trim() : "poprzedni okres";
                    // "+" is prefixed only for d >= 0. An empty text before "(" falls back to
                    // "poprzedni okres".
                    delta.Text = (d >= 0 ? "+" : "") + Siatka.Sformatuj(d, kpi.Format) + proc + " vs " + (za.Length > 0 ? za : "poprzedni okres");
                    // WzrostDobry decides whether a rise is good. For example, if it is false, d =
                    // -10 counts as good and turns green. d = 0 counts as good but is painted
                    // gray.
                    bool dobra = d == 0 || (d > 0) == kpi.WzrostDobry;
                    delta.Foreground = d == 0 ? Brushes.Gray : (dobra ? new SolidColorBrush(Color.FromRgb(30, 123, 52)) : new SolidColorBrush(Color.FromRgb(192, 57, 43)));
                    delta.ToolTip = kpi.OpisPorownania;     // okres porównawczy
                }
                else if (kpi.OpisPorownania != null)
                {
                    delta.Text = "brak danych porównawczych";
                    delta.Foreground = Brushes.Gray;
                }
                else delta.Visibility = Visibility.Collapsed;
                }
                kafel.Children.Add(delta);
                // czytnik ekranu: nazwa: wartość · zmiana
                AutomationProperties.SetName(kafel, kpi.Nazwa + ": " + Siatka.Sformatuj(kpi.Wartosc, kpi.Format) + (delta.Visibility == Visibility.Visible ? " · " + delta.Text : ""));
                siatka.Children.Add(kafel);
            }
            return siatka;
        }

        /// <summary>
        /// Two columns: name plus a proportional bar on the left, which takes the remaining width,
        /// and the formatted value on the right, which sizes to content. A missing or empty table
        /// gives a single gray message instead.
        /// </summary>
        private UIElement PanelListy(WynikRaportu w, bool numeruj)
        {
            var siatka = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            siatka.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            siatka.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (w == null || w.Tabela == null || w.Tabela.Rows.Count == 0)
            {
                siatka.Children.Add(new TextBlock { Text = "Brak danych w tym okresie.", FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 8, 0, 0) });
                return siatka;
            }
            // The name comes from the last dimension column, or, if there is none, from the first
            // visible column.
            var kName = w.KolumnyWymiarow.LastOrDefault() ?? w.Kolumny.First(c => !c.Ukryta);
            // The value column is the first visible non-dimension column formatted as an amount,
            // or else the first visible non-dimension column.
            var kolWart = w.Kolumny.FirstOrDefault(c => !c.Wymiar && !c.Ukryta && c.Format == EFormat.Kwota) ?? w.Kolumny.First(c => !c.Wymiar && !c.Ukryta);
            // maks is the largest absolute value in the column, with DBNull counted as 0, and
            // scales all bars.
            decimal maks = w.Tabela.Rows.Cast<DataRow>().Select(r => r[kolWart.Nazwa] is DBNull ? 0 : Math.Abs(Convert.ToDecimal(r[kolWart.Nazwa], CultureInfo.InvariantCulture))).DefaultIfEmpty(0).Max();

            int wiersz = 0;
            foreach (DataRow row in w.Tabela.Rows)
            {
                siatka.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                decimal wart = row[kolWart.Nazwa] is DBNull ? 0 : Convert.ToDecimal(row[kolWart.Nazwa], CultureInfo.InvariantCulture);

                // Numbering is 1-based when the definition asks for it.
                var nazwa = new TextBlock { Text = (numeruj ? (wiersz + 1) + ". " : "") + Convert.ToString(row[kName.Nazwa], CultureInfo.CurrentCulture),
                    Style = (Style)FindResource("listaNazwa") };
                // Bar width is |value| / maks × 200 px, at least 2 px. For example, maks 500 and
                // value -250 give 100 px. When maks is 0 every bar is 2 px.
                var pasek = new Border { Height = 3, CornerRadius = new CornerRadius(1.5), Background = (Brush)FindResource("Theme.Accent"),
                    Opacity = 0.45, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 1, 0, 4),
                    Width = maks > 0 ? Math.Max(2, (double)(Math.Abs(wart) / maks) * 200) : 2 };
                var lewa = new StackPanel();
                lewa.Children.Add(nazwa);
                lewa.Children.Add(pasek);
                Grid.SetRow(lewa, wiersz);
                Grid.SetColumn(lewa, 0);

                var prawa = new TextBlock
                {
                    Text = row[kolWart.Nazwa] is DBNull ? "" : Siatka.Sformatuj(row[kolWart.Nazwa], kolWart.Format),
                    Style = (Style)FindResource("listaWartosc"), VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetRow(prawa, wiersz);
                Grid.SetColumn(prawa, 1);

                siatka.Children.Add(lewa);
                siatka.Children.Add(prawa);
                // The row's accessible name joins the name text and the value text.
                AutomationProperties.SetName(lewa, nazwa.Text + " " + prawa.Text);
                wiersz++;
            }
            return siatka;
        }

        // ---- wykresy na kaflach ----

        private static CartesianChart NowyWykres(double wysokosc)
        {
            // Shared factory for every tile chart. The built-in legend is hidden because
            // WykresZLegenda builds a clickable one, and zoom and pan are off so the wheel scrolls
            // the page.
            var c = new CartesianChart { Height = wysokosc };
            c.LegendPosition = LegendPosition.Hidden;           // legenda budowana osobno pod wykresem
            c.TooltipPosition = TooltipPosition.Top;
            c.ZoomMode = ZoomAndPanMode.None;
            c.AnimationsSpeed = TimeSpan.FromMilliseconds(400);
            var chart = c;

            // Dane wpadają asynchronicznie, gdy kafel bywa jeszcze niezmierzony (0×0) i wykres przestawał się rysować —
            // Loaded odświeża go zaraz po zmierzeniu.
            chart.Loaded += (s, e) =>
                chart.CoreChart?.Update(new LiveChartsCore.Kernel.ChartUpdateParams { IsAutomaticUpdate = false, Throttling = false });
            return chart;
        }

        /// Wykres + legenda (klik w pozycję = ukrycie/pokazanie serii).
        private static StackPanel WykresZLegenda(CartesianChart chart, string tytul)
        {
            // Series must be assigned before this is called, because the legend is built once from
            // chart.Series.
            var panel = new StackPanel();
            if (!string.IsNullOrEmpty(tytul))
                panel.Children.Add(new TextBlock { Text = tytul, FontSize = 12, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(51, 51, 51)), Margin = new Thickness(0, 4, 0, 2),
                    TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = tytul });
            panel.Children.Add(chart);
            var legenda = new WrapPanel { Margin = new Thickness(0, 2, 0, 0),
                ToolTip = "Kliknij pozycję legendy, aby ukryć lub pokazać serię na wykresie" };
            Legenda.Zbuduj(legenda, chart.Series, null);
            panel.Children.Add(legenda);
            return panel;
        }

        // wykres 12 miesięcy na pulpicie
        private UIElement WykresMiesiecy(WynikRaportu w)
        {
            // Expects the columns miesiac_e, netto, netto_rok and marza_proc in every row. A
            // DBNull margin becomes a null point on the line.
            var chart = NowyWykres(230);
            var kolorOkno = new SKColor(0x0D, 0x5D, 0x95);
            var kolorRok = new SKColor(0xF1, 0x93, 0x09);
            var etykiety = new List<string>();
            var sprzedaz = new List<double>(); var rok = new List<double>(); var marza = new List<double?>();
            foreach (DataRow r in w.Tabela.Rows)
            {
                etykiety.Add(Convert.ToString(r["miesiac_e"]));
                sprzedaz.Add(AnalizyBI.Raporty.Wykres.Dbl(r["netto"]));
                rok.Add(AnalizyBI.Raporty.Wykres.Dbl(r["netto_rok"]));
                marza.Add(r["marza_proc"] is DBNull ? (double?)null : Convert.ToDouble(r["marza_proc"], CultureInfo.InvariantCulture));
            }
            // The same compact formatter is used for the left axis labels and for the accessible
            // text.
            Func<double, string> formatWal = AnalizyBI.Raporty.Wykres.Kompakt;
            chart.Series = new ISeries[]
            {
                new ColumnSeries<double> { Values = sprzedaz, Name = "Sprzedaż netto", Fill = new SolidColorPaint(kolorOkno), MaxBarWidth = 34 },
                new ColumnSeries<double> { Values = rok, Name = "Rok wcześniej", Fill = new SolidColorPaint(kolorOkno.WithAlpha(0x60)), MaxBarWidth = 34 },
                // marża na drugiej osi
                new LineSeries<double?> { Values = marza, Name = "Marża %", ScalesYAt = 1,
                    Stroke = new SolidColorPaint(kolorRok, 2), Fill = null, GeometrySize = 5,
                    GeometryStroke = new SolidColorPaint(kolorRok, 2), GeometryFill = new SolidColorPaint(SKColors.White) }
            };
            chart.XAxes = new[]
            {
                new Axis { Labels = etykiety, LabelsRotation = 45, TextSize = 11,
                    LabelsPaint = new SolidColorPaint(new SKColor(0x46, 0x46, 0x46)) }
            };
            chart.YAxes = new[]
            {
                new Axis { Labeler = formatWal, MinLimit = Math.Min(0, Math.Min(sprzedaz.DefaultIfEmpty(0).Min(), rok.DefaultIfEmpty(0).Min())) },
                new Axis { Labeler = v => v.ToString("0", CultureInfo.CurrentCulture) + " %", Position = AxisPosition.End, ShowSeparatorLines = false }
            };
            // czytnik ekranu: etykieta i wartość zamiast dekoracyjnego wykresu
            AutomationProperties.SetName(chart, "Wykres: " + string.Join(", ", etykiety.Zip(sprzedaz, (e, v) => e + "=" + formatWal(v))));
            return WykresZLegenda(chart, null);
        }

        /// <summary>
        /// Two charts of equal width side by side. The left uses the biez_n/poprz_n pair with an
        /// integer axis; the right uses biez/poprz with compact labels.
        /// </summary>
        private UIElement WykresPorownania(WynikRaportu w)
        {
            var lewa = WykresSlupkow(w, "biez_n", "poprz_n", new SKColor(0x0D, 0x5D, 0x95), true);
            var prawa = WykresSlupkow(w, "biez", "poprz", new SKColor(0xF1, 0x93, 0x09), false);
            lewa.Margin = new Thickness(0, 0, 10, 0);
            prawa.Margin = new Thickness(10, 0, 0, 0);
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                                                        new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
            Grid.SetColumn(prawa, 1);
            grid.Children.Add(lewa);
            grid.Children.Add(prawa);
            return grid;
        }

        /// <summary>
        /// Reads the label column "etykieta" and the two given columns for every row. Both series
        /// take their names from the report's column headers.
        /// </summary>
        private static StackPanel WykresSlupkow(WynikRaportu w, string nazwaBiez, string nazwaPoprz, SKColor kolor, bool calkowite)
        {
            var wiersze = w.Tabela.Rows.Cast<DataRow>().ToList();
            var etykiety = wiersze.Select(r => Convert.ToString(r["etykieta"])).ToList();
            var biez = wiersze.Select(r => AnalizyBI.Raporty.Wykres.Dbl(r[nazwaBiez])).ToList();
            var poprz = wiersze.Select(r => AnalizyBI.Raporty.Wykres.Dbl(r[nazwaPoprz])).ToList();
            var kBiez = w.Kolumna(nazwaBiez); var kPoprz = w.Kolumna(nazwaPoprz);
            // The chart title is the current column's header up to the first " — ". For example,
            // "Sprzedaż — bieżący okres" gives "Sprzedaż".
            string tytul = kBiez.Naglowek.Split(new[] { " — " }, StringSplitOptions.None)[0];

            var chart = NowyWykres(300);
            chart.Series = new ISeries[]
            {
                new ColumnSeries<double> { Values = biez, Name = kBiez.Naglowek, Fill = new SolidColorPaint(kolor), MaxBarWidth = 30 },
                new ColumnSeries<double> { Values = poprz, Name = kPoprz.Naglowek, Fill = new SolidColorPaint(kolor.WithAlpha(0x60)), MaxBarWidth = 30 }
            };
            chart.XAxes = new[] { new Axis { Labels = etykiety, LabelsRotation = 0, TextSize = 11, LabelsPaint = new SolidColorPaint(new SKColor(0x46, 0x46, 0x46)) } };
            // The integer variant starts at 0 with a step of at least 1, so no fractional ticks
            // appear. The other variant lowers its minimum only for negative values, as in
            // WykresMiesiecy.
            chart.YAxes = new[]
            {
                calkowite
                    ? new Axis { Labeler = v => v.ToString("0", CultureInfo.CurrentCulture), MinLimit = 0, MinStep = 1, TextSize = 11 }
                    : new Axis { Labeler = AnalizyBI.Raporty.Wykres.Kompakt,
                                 MinLimit = Math.Min(0, Math.Min(biez.DefaultIfEmpty(0).Min(), poprz.DefaultIfEmpty(0).Min())), TextSize = 11 }
            };
            // The accessible text lists raw double values for both series, separated by " | ".
            AutomationProperties.SetName(chart, "Wykres " + kBiez.Naglowek + ": " + string.Join(", ", etykiety.Zip(biez, (e, v) => e + "=" + v))
                                              + " | " + kPoprz.Naglowek + ": " + string.Join(", ", etykiety.Zip(poprz, (e, v) => e + "=" + v)));
            return WykresZLegenda(chart, tytul);
        }

        /// <summary>
        /// Each alert becomes one line: a dot coloured by Poziom (2, 1, or anything else) and the
        /// text. When a report id is present, the text is a link that opens that report with the
        /// alert's parameters.
        /// </summary>
        private UIElement PanelAlertow(List<Alert> alerty)
        {
            var panel = new StackPanel();
            int nr = 0;
            foreach (var al in alerty)
            {
                var linia = new DockPanel { Margin = new Thickness(0, 2, 0, 4) };
                var kropka = new TextBlock
                {
                    Text = al.Poziom == 2 ? "●" : al.Poziom == 1 ? "●" : "○",
                    FontSize = 12, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                    Foreground = al.Poziom == 2 ? new SolidColorBrush(Color.FromRgb(192, 57, 43))
                               : al.Poziom == 1 ? new SolidColorBrush(Color.FromRgb(241, 147, 9)) : Brushes.Gray
                };
                DockPanel.SetDock(kropka, Dock.Left);
                linia.Children.Add(kropka);
                var tekst = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                if (al.RaportId != null)
                {
                    var link = new Hyperlink(new Run(al.Tekst)) { Foreground = (Brush)FindResource("Theme.Text"),
                        ToolTip = "Otwórz raport " + al.RaportId };
                    var alert = al;
                    link.Click += (s, e) => OtworzRaport(alert.RaportId, alert.Parametry);
                    // nr counts only linked alerts, so automation ids run 0, 1, 2… over the links
                    // alone.
                    AutomationProperties.SetAutomationId(link, "pulpit_alert_" + nr++);
                    tekst.Inlines.Add(link);
                    tekst.Inlines.Add(new Run("  › " + al.RaportId) { Foreground = Brushes.Gray, FontSize = 11 });
                }
                else tekst.Text = al.Tekst;
                // The accessible name is the alert text without the report suffix.
                AutomationProperties.SetName(linia, al.Tekst);
                linia.Children.Add(tekst);
                panel.Children.Add(linia);
            }
            return panel;
        }

        private void OtworzRaportKafla(StanKafla k)
        {
            // A report id from the last result takes priority over the definition's. Without
            // either, the click does nothing. Without a result the parameters are null.
            var id = k.Wynik?.RaportId ?? k.Def.RaportId;
            if (id == null) return;
            OtworzRaport(id, k.Wynik?.Parametry);
        }

        /// <summary>
        /// Passes par?.Klon() rather than the tile's own parameter object. If MainWindowRef is
        /// null, nothing happens.
        /// </summary>
        private static void OtworzRaport(string id, ParametryRaportu par) =>
            UstawieniaGlobalne.MainWindowRef?.OtworzRaport(id, par?.Klon());

        private void buttonOdswiez_Click(object sender, RoutedEventArgs e) => Odswiez();

        /// "?": objaśnienie pulpitu z tytułów i opisów kafli.
        private void buttonInfo_Click(object sender, RoutedEventArgs e)
        {
            // Built from the full definition list, so hidden tiles are explained as well.
            MessageBox.Show(Window.GetWindow(this),
                string.Join("\n\n", BI.Dane.Raporty.Pulpit.Kafle.Select(k => k.Tytul + " — " + k.Opis)),
                "Objaśnienie pulpitu", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// A new log writer is created for each call, and any exception is swallowed, so logging
        /// failures cannot interrupt the UI.
        /// </summary>
        private static void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            try { new AnalizyBI.Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj(wiadomosc, rodzaj); } catch { }
        }
    }
}
