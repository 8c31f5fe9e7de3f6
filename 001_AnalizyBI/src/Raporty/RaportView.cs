/*
 * Shows one report inside the main window: it turns a report definition into parameter and filter
 * controls, gathers their values into ParametryRaportu, runs SilnikRaportow on a background task
 * and then fills the grid, KPI tiles and chart from the result. Otworz builds the controls, loads
 * the entity dictionaries (from cache or the database) and then calls UruchomAsync; later runs
 * come from F5, the refresh button, filters that re-run at once, or presets. The _wypelnianie flag
 * is set while code fills controls, so change handlers neither mark the settings stale nor start
 * runs. The _pokolenie counter, bumped by every run and by Zamknij, lets late async results be
 * thrown away. Grid grouping, chart narrowing, drill-down windows, export, clipboard, saved
 * presets and favourites all work on the shown result _wynik and the open definition _def.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using BI.Dane;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty
{
    public partial class RaportView : UserControl
    {
        /// <summary>
        /// Fills the period combo and sets the starting indexes of the fixed combos. Each period
        /// item keeps its EPresetOkresu in Tag, which UstawKontrolki, ZbierzParametry and
        /// comboOkres_SelectionChanged cast back. Any change handler that goes through
        /// UstawieniaZmienione ignores these settings because _def is still null.
        /// </summary>
        public RaportView()
        {
            InitializeComponent();
            // Adds one item per enum value, in the order the enum declares them; the display text
            // comes from Okres.NazwaPresetu.
            foreach (EPresetOkresu p in Enum.GetValues(typeof(EPresetOkresu)))
                comboOkres.Items.Add(new ComboBoxItem { Content = Okres.NazwaPresetu(p), Tag = p });
            comboTypDaty.SelectedIndex = 0;
            // Index 1 maps to EPorownanie.Okres in ZbierzParametry; 0 is Brak and 2 is Roczne.
            comboPorownanie.SelectedIndex = 1; // poprzedni taki sam okres
            comboPrzestawna.SelectedIndex = 0;

            // The timer ticks every 250 ms only while UruchomAsync waits for data. Each tick
            // rewrites the elapsed time from the stopwatch, and after 15 seconds it adds a hint to
            // narrow the period or cancel.
            _timer.Tick += (s, e) =>
            {
                textBlockLadowanieCzas.Text = "Czas oczekiwania: " + _stoper.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.CurrentCulture) + " s"
                    + (_stoper.Elapsed.TotalSeconds > 15 ? "  —  duża baza lub obciążony serwer; możesz zawęzić okres albo anulować" : "");
            };
            Unloaded += (s, e) => { };

            // AddHandler lets Expanded events raised by expanders inside the grid's group template
            // reach this control, so opening a group can narrow the chart.
            grid.AddHandler(Expander.ExpandedEvent, new RoutedEventHandler(grid_GrupaRozwinieta));
            grid.SelectionChanged += grid_SelectionChanged;
            // Siatka.Sortuj does the sorting. Its callback runs only when a column can't be
            // sorted: it logs the message as a warning and shows a short status text.
            grid.Sorting += (s, e) => Siatka.Sortuj(grid, e, mv => { Loguj(mv, ERodzajInfo.Ostrzezenie); textBlockStatus.Text = "Sortowanie po tej kolumnie jest niedostępne."; });

            // Before layout ActualHeight is 0, so WysokoscWykresu returns the dragged height if
            // one was stored, or else the 250 default.
            rowWykres.Height = new GridLength(WysokoscWykresu());
        }

        // ---------- ustawienia wykresu: rodzaj, szerokość panelu z tabelą, rozwijane grupy ----------

        /// <summary>ToString widoczne w rozwijanej liście rodzajów wykresu.</summary>
        private sealed class PozycjaWykresu
        {
            /// <summary>
            /// Chart kind the item stands for; Domyslny means "use whatever RodzajWykresu derives
            /// from the report".
            /// </summary>
            public EWykres Rodzaj;
            public string Nazwa { get; set; }
            public override string ToString() => Nazwa;
        }

        /// <summary>
        /// Static, so a height set by dragging the splitter is shared by every RaportView in the
        /// process and reused for later reports; 0 means none stored yet.
        /// </summary>
        private static double _wysokoscWykresu; // 0 = domyślna; zmienione przeciągnięciem — zapamiętane dla kolejnych raportów
        private const double WykresDomyslny = 250;
        private const double WykresNiski = 180;       // na niskich (nie-maksymalizowanych) oknach
        private const double WysokoscNiskiegoWidoku = 720;

        /// <summary>
        /// A stored drag height always wins. Otherwise a laid-out control shorter than 720 gets
        /// 180, and anything else gets 250. Example: ActualHeight 600 gives 180, 900 gives 250, and
        /// 0 (not laid out yet) gives 250.
        /// </summary>
        private double WysokoscWykresu() =>
            _wysokoscWykresu > 0 ? _wysokoscWykresu : (ActualHeight > 0 && ActualHeight < WysokoscNiskiegoWidoku ? WykresNiski : WykresDomyslny);

        /// <summary>
        /// Only when the user has not dragged a height and the chart is visible does the row follow
        /// the window. Horizontal bars are then recounted, because their number depends on the
        /// height.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // na wyższym oknie — wykres rośnie razem z nim (tak samo jak przy włączaniu przełącznika Wykres)
            if (_wysokoscWykresu <= 0 && borderWykres != null && borderWykres.Visibility == Visibility.Visible)
            {
                rowWykres.Height = new GridLength(WysokoscWykresu());
                PrzeliczSlupkiPoziome();
            }
        }

        /// <summary>MainWindow woła to, gdy zmieni się licencja: wyświetlony raport jest liczony ponownie, jeśli zmienił się dla niego tryb demo.</summary>
        public void LicencjaZmieniona()
        {
            // Re-runs only when a report and a result are shown and the demo state stored with
            // that result no longer matches the current one. It also skips the run when the
            // stale-settings bar is visible. The run is fire-and-forget.
            if (_def != null && _wynik != null && _wynikDemo != Demo.AktywneDla(_def) && borderNieaktualne.Visibility != Visibility.Visible)
                _ = UruchomAsync();
        }

        /// <summary>
        /// Raised by buttonWroc_Click after Zamknij has cancelled work and cleared the view.
        /// </summary>
        public event EventHandler Zamknieto;

        // ---------- stan ----------

        private DefinicjaRaportu _def;
        /// <summary>
        /// Dictionaries for the current server and database; null until
        /// ZaladujSlownikiIUruchomAsync loads them. They supply field names and filter lists and
        /// are passed to the engine context.
        /// </summary>
        private SlownikiPodmiotu _slowniki;
        /// <summary>
        /// Key "server|database" that _slowniki was loaded for. A different key forces a reload or
        /// a cache lookup.
        /// </summary>
        private string _bazaSlownikow;
        /// <summary>
        /// Cancels the running report query. UruchomAsync cancels and replaces it, Zamknij cancels
        /// it and sets it to null.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Cancels a dictionary load still running. Only the loader that created it clears it
        /// again.
        /// </summary>
        private CancellationTokenSource _ctsSlowniki;
        /// <summary>
        /// Generation number. UruchomAsync and Zamknij increment it, and each async continuation
        /// compares the value it captured, dropping its result when they differ.
        /// </summary>
        private int _pokolenie;
        /// <summary>
        /// True while code sets controls. Handlers check it so programmatic changes neither mark
        /// the settings stale nor start a run.
        /// </summary>
        private bool _wypelnianie;
        /// <summary>
        /// The result currently on screen; null before the first successful run and after
        /// WyczyscWynik.
        /// </summary>
        private WynikRaportu _wynik;
        /// <summary>
        /// Demo state at the time _wynik was shown; LicencjaZmieniona compares it with the current
        /// state.
        /// </summary>
        private bool _wynikDemo;
        /// <summary>
        /// Description returned by Wykres.Zbuduj: the rows drawn, how many were shown or left out,
        /// and which measure was used. Clicks and captions depend on it.
        /// </summary>
        private Wykres.Opis _opisWykresu;
        /// <summary>
        /// Table row indexes the chart is narrowed to; null means the whole report.
        /// </summary>
        private List<int> _wykresWiersze;
        private string _wykresZakresOpis;
        /// <summary>
        /// Number of grouping levels in the grid. 0 turns off narrowing the chart from the
        /// selection.
        /// </summary>
        private int _poziomyGrup;
        private readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        private readonly Stopwatch _stoper = new Stopwatch();

        public DefinicjaRaportu Definicja => _def;
        public EModul? Modul { get; set; } // ekran, z którego otwarto raport (menu Raporty)

        /// <summary>
        /// Opens a report in this view. Zamknij runs first so work for the previous report is
        /// cancelled. The code then fills headers and help text and shows or hides panels by report
        /// kind. Dimension, measure and filter controls are built with _wypelnianie set, and the
        /// start parameters are applied. Last, the old result is cleared and dictionary loading
        /// starts, followed by the first run.
        /// </summary>
        public void Otworz(DefinicjaRaportu def, ParametryRaportu preset = null)
        {
            Zamknij();
            _def = def;
            _ukryteSerie.Clear();
            // The module name comes from the screen the report was opened from when Modul is set,
            // otherwise from the definition.
            textBlockModul.Text = BI.Dane.KatalogRaportow.NazwaModulu(Modul ?? def.Modul) + "  ›  ";
            textBlockTytul.Text = def.Id + " · " + def.Nazwa;
            textBlockOpisRaportu.Text = def.Opis;
            // Falls back to the short description when the definition has no separate explanation.
            textBlockObjasnienie.Text = string.IsNullOrEmpty(def.Objasnienie) ? def.Opis : def.Objasnienie;
            // Builds the help text from the definition's flags. Example: for a Zestawienie with no
            // period, the text is "Obsługa: raport pokazuje stan na dziś, potem „Pokaż raport
            // (F5)”. ". The drill and filter sentences are added only when the definition has
            // drill-down or secondary filters.
            textBlockObjasnienieObsluga.Text = "Obsługa: "
                + (def.MaOkres ? "u góry wybierz okres" : "raport pokazuje stan na dziś") + (def.Rodzaj == ERodzajRaportu.Zestawienie ? "" : (def.MaOkres ? " i " : "; wybierz ") + "„Pokaż w podziale na” (każdy wiersz = jedna wartość tego pola)")
                + ", potem „Pokaż raport (F5)”. "
                + (def.Rodzaj == ERodzajRaportu.Analityczny ? "Kafle u góry to sumy całego raportu; tabela poniżej to szczegóły, wykres rysuje kolumnę wybraną w „Więcej ustawień → Na wykresie pokaż”. "
                   : def.Rodzaj == ERodzajRaportu.Rejestr ? "Każdy wiersz tabeli to jeden dokument lub kartoteka; „Pokaż w podziale na” zwija je w grupy z sumami. " : "")
                + (def.Drazenie != EDrazenie.Brak ? "Dwuklik w wiersz tabeli albo kliknięcie w słupek wykresu otwiera dokumenty, z których policzono liczbę. " : "")
                + (def.Rodzaj == ERodzajRaportu.Zestawienie ? "" : "Rozwinięcie grupy w tabeli zawęża wykres do tej grupy. ")
                + (def.Filtry.Any(f => !f.TylkoParametr && !f.NaWierzchu) ? "Filtry (magazyn, grupa, kontrahent…) są pod nagłówkiem „Filtry”." : "");

            // These two flags drive most of the panel visibility below.
            bool okres = def.MaOkres, zestawienie = def.Rodzaj == ERodzajRaportu.Zestawienie;
            // The explanation panel always starts closed; buttonInfo_Click toggles it.
            borderObjasnienie.Visibility = Visibility.Collapsed;
            panelOkres.Visibility = okres ? Visibility.Visible : Visibility.Collapsed;
            // The corrections switch appears only for reports with a period whose source also has
            // a query without corrections.
            panelKorekty.Visibility = okres && !string.IsNullOrEmpty(def.Zrodlo?.SqlBezKorekt) ? Visibility.Visible : Visibility.Collapsed;
            // The pivot by date granularity needs an analytic report with a period that is not
            // applied only inside a subquery.
            panelPrzestawna.Visibility = okres && def.Rodzaj == ERodzajRaportu.Analityczny && !def.Zrodlo.OkresTylkoWPodzapytaniu ? Visibility.Visible : Visibility.Collapsed;
            panelPorownanie.Visibility = okres && def.Rodzaj == ERodzajRaportu.Analityczny ? Visibility.Visible : Visibility.Collapsed;
            panelTypDaty.Visibility = okres ? Visibility.Visible : Visibility.Collapsed;
            // A Zestawienie hides the first dimension too, unless the definition asks for its
            // special grouping.
            panelWymiar1.Visibility = zestawienie && !def.GrupowanieSpecjalne ? Visibility.Collapsed : Visibility.Visible;
            panelWymiar2.Visibility = panelWymiar3.Visibility = zestawienie ? Visibility.Collapsed : Visibility.Visible;
            checkGrupuj.Visibility = zestawienie ? Visibility.Collapsed : Visibility.Visible;

            panelWiecej.Visibility = Visibility.Collapsed;
            linkWiecej.Inlines.Clear();
            linkWiecej.Inlines.Add("Więcej ustawień ▾");
            menuDrazenie.Visibility = def.Drazenie != EDrazenie.Brak ? Visibility.Visible : Visibility.Collapsed;
            // The clickable row style and the hand cursor on the charts are used only when the
            // report can drill down.
            grid.RowStyle = def.Drazenie != EDrazenie.Brak ? (Style)FindResource("DataGridWierszKlikalny") : null;
            chart.Cursor = pie.Cursor = def.Drazenie != EDrazenie.Brak ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            textBlockWykresPodpowiedz.Text = def.Drazenie != EDrazenie.Brak ? "kliknij słupek lub wycinek, aby zobaczyć dokumenty" : "";
            // grid_GrupaRozwinieta also reads GrupyRozwiniete and does not narrow the chart when
            // groups start expanded.
            grid.Tag = def.GrupyRozwiniete; // szablon grupy rozwija grupy wg definicji raportu
            // Must come after _def is set, because the Pareto and scatter entries depend on the
            // definition.
            ZbudujRodzajeWykresu();
            OdswiezUlubione();
            // The drill menu text follows the kind of detail it opens; any other kind falls back
            // to documents.
            menuDrazenie.Header = def.Drazenie == EDrazenie.Rozrachunki ? "Pokaż rozrachunki tego wiersza"
                : def.Drazenie == EDrazenie.Towary ? "Pokaż towary tego wiersza"
                : def.Drazenie == EDrazenie.Dostawy ? "Pokaż dostawy tego wiersza"
                : def.Drazenie == EDrazenie.Splaty ? "Pokaż spłaty tego wiersza"
                : "Pokaż dokumenty tego wiersza";

            // The flag keeps combo rebuilds and UstawKontrolki from starting runs or marking the
            // settings stale. finally clears it even if building fails.
            _wypelnianie = true;
            try
            {
                ZbudujWymiary();
                ZbudujMiary();
                ZbudujFiltry();
                // Parameters from the caller (a saved preset or a jump from another report) win
                // over the definition's defaults.
                var par = preset ?? DomyslneParametry();
                UstawKontrolki(par);
            }
            finally { _wypelnianie = false; }

            // Clears any previous result and resets the stale-settings marker before the first
            // run.
            WyczyscWynik();
            // Fire-and-forget. The run starts only after the dictionaries are available or their
            // load has failed.
            _ = ZaladujSlownikiIUruchomAsync();
        }

        /// <summary>
        /// Stops everything tied to the current report. Incrementing _pokolenie makes pending run
        /// and dictionary continuations discard their results. Exceptions from Cancel are swallowed
        /// so closing can't fail.
        /// </summary>
        public void Zamknij()
        {
            _pokolenie++;
            try { _cts?.Cancel(); } catch { }
            try { _ctsSlowniki?.Cancel(); } catch { }
            // Only the query source is dropped here; the dictionary loader clears _ctsSlowniki
            // itself in its finally block.
            _cts = null;
            _timer.Stop();
            overlay.Visibility = Visibility.Collapsed;
            _def = null;
            WyczyscWynik();
        }

        /// <summary>
        /// Resets every visible part of the result. The charts get empty series arrays rather than
        /// null, and narrowing state and group levels go back to their empty values.
        /// </summary>
        private void WyczyscWynik()
        {
            _wynik = null;
            _opisWykresu = null;
            grid.ItemsSource = null;
            grid.Columns.Clear();
            itemsKpi.ItemsSource = null;
            chart.Series = new LiveChartsCore.ISeries[0];
            pie.Series = new LiveChartsCore.ISeries[0];
            panelLegenda.Children.Clear();
            textBlockSumy.Text = "";
            textBlockStatus.Text = "";
            textBlockOstrzezenia.Visibility = Visibility.Collapsed;
            borderBlad.Visibility = Visibility.Collapsed;
            textBlockNaglowek.Visibility = Visibility.Collapsed;
            borderPusto.Visibility = Visibility.Collapsed;
            textBlockPodpowiedz.Visibility = Visibility.Collapsed;
            textBlockWykresZakres.Inlines.Clear();
            _wykresWiersze = null;
            _wykresZakresOpis = null;
            _poziomyGrup = 0;
            // With no result there is nothing to be stale against, so the marker is switched off.
            OznaczUstawienia(false);
        }

        /// <summary>Żółty pasek i zmieniony przycisk Odśwież (F5), gdy okres lub filtry nie odpowiadają wyświetlanemu raportowi.</summary>
        private void OznaczUstawienia(bool zmienione)
        {
            // The named elements may not be assigned yet when a change handler fires early, so the
            // method does nothing then.
            if (borderNieaktualne == null || buttonOdswiez == null) return;
            borderNieaktualne.Visibility = zmienione ? Visibility.Visible : Visibility.Collapsed;
            buttonOdswiez.Content = zmienione ? "Pokaż raport (F5) — ustawienia zmienione" : "Pokaż raport (F5)";
            if (zmienione)
            {
                // A changed state uses a fixed highlight brush for both background and border.
                // ClearValue later returns the button to its style's values.
                buttonOdswiez.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF1, 0x93, 0x09));
                buttonOdswiez.BorderBrush = buttonOdswiez.Background;
            }
            else
            {
                buttonOdswiez.ClearValue(Control.BackgroundProperty);
                buttonOdswiez.ClearValue(Control.BorderBrushProperty);
            }
        }

        /// <summary>
        /// Marks settings stale only for user changes while a report is open; programmatic filling
        /// and an empty view are ignored.
        /// </summary>
        private void UstawieniaZmienione()
        {
            if (_wypelnianie || _def == null) return;
            OznaczUstawienia(true);
        }

        /// <summary>
        /// Shared handlers for parameter controls wired in markup: they only mark the settings
        /// stale and never start a run.
        /// </summary>
        private void parametr_Zmieniony(object sender, SelectionChangedEventArgs e) { UstawieniaZmienione(); }
        private void parametrPrzelacznik_Zmieniony(object sender, RoutedEventArgs e) { UstawieniaZmienione(); }

        /// <summary>
        /// Default parameters come from the definition. The preset period is resolved against
        /// today, default dimensions are copied, and multi-select filters get their comma-separated
        /// defaults. Example: Domyslna "A, B" gives the selection ["A", "B"].
        /// </summary>
        private ParametryRaportu DomyslneParametry()
        {
            var p = new ParametryRaportu { Preset = _def.DomyslnyOkres };
            if (_def.DomyslnePorownanie.HasValue) p.Porownanie = _def.DomyslnePorownanie.Value;
            // ZPresetu returns a start and an inclusive end, which become OkresOd and OkresDo.
            var okres = Okres.ZPresetu(p.Preset, DateTime.Today);
            p.OkresOd = okres.Od; p.OkresDo = okres.DoWlacznie;
            // A new list, so later edits to the parameters can't change the definition's default
            // list.
            p.Wymiary = new List<string>(_def.DomyslneWymiary);
            foreach (var f in _def.Filtry)
                if (f.Typ == ETypFiltru.Wielowybor && !string.IsNullOrEmpty(f.Domyslna))
                    p.Filtr(f.Id).Wybrane = f.Domyslna.Split(',').Select(x => x.Trim()).ToList();
            return p;
        }

        // ---------- budowanie kontrolek ----------

        // ToString widoczne w rozwijanych listach
        private sealed class PozycjaWymiaru { public string Id; public string Nazwa { get; set; } public override string ToString() => Nazwa; }
        private sealed class PozycjaMiary { public string Id; public string Nazwa { get; set; } }

        /// <summary>
        /// Rebuilds the three dimension combos. Each starts with "(brak)", whose Id is empty, then
        /// lists the groupable register columns for a Rejestr or the definition's dimensions for
        /// other kinds. Once dictionaries are loaded, dimension names come from
        /// _slowniki.NazwaPola. The selection is reset to "(brak)", so callers restore it
        /// afterwards with UstawKontrolki.
        /// </summary>
        private void ZbudujWymiary()
        {
            foreach (var combo in new[] { comboWymiar1, comboWymiar2, comboWymiar3 })
            {
                combo.Items.Clear();
                combo.Items.Add(new PozycjaWymiaru { Id = "", Nazwa = "(brak)" });
                foreach (var poz in _def.Rodzaj == ERodzajRaportu.Rejestr
                    ? _def.KolumnyRejestru.Where(k => k.Grupowalna).Select(k => new PozycjaWymiaru { Id = k.Id, Nazwa = k.Nazwa })
                    : _def.Wymiary.Select(w => new PozycjaWymiaru { Id = w.Id, Nazwa = _slowniki != null ? _slowniki.NazwaPola(w.Id, w.Nazwa) : w.Nazwa }))
                    combo.Items.Add(poz);
                // Index 0 is "(brak)"; ZbierzParametry drops its empty Id.
                combo.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// The first item has an empty Id, meaning "let PokazWykres use the result's or the
        /// definition's chart measure". Only measures summed with Suma or Unikalna are offered.
        /// </summary>
        private void ZbudujMiary()
        {
            comboMiara.Items.Clear();
            comboMiara.Items.Add(new PozycjaMiary { Id = "", Nazwa = "(pierwsza sumowalna)" });
            foreach (var m in _def.Miary.Where(m => m.Sumowanie == ESumowanie.Suma || m.Sumowanie == ESumowanie.Unikalna))
                comboMiara.Items.Add(new PozycjaMiary { Id = m.Id, Nazwa = m.Nazwa });
            comboMiara.SelectedIndex = 0;
            // The measure choice applies only to analytic reports, so the panel is hidden for
            // other kinds.
            panelMiara.Visibility = _def.Rodzaj == ERodzajRaportu.Analityczny ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Controls by filter Id, rebuilt by ZbudujFiltry. UstawKontrolki writes to them,
        /// ZbierzParametry reads from them and OdswiezNaglowekFiltrow summarises them.
        /// </summary>
        private readonly List<FiltrWieloWyboru> _filtryWybor = new List<FiltrWieloWyboru>();
        private readonly Dictionary<string, TextBox> _filtryTekst = new Dictionary<string, TextBox>();
        private readonly Dictionary<string, CheckBox> _filtryPrzelacznik = new Dictionary<string, CheckBox>();
        private readonly Dictionary<string, DatePicker> _filtryData = new Dictionary<string, DatePicker>();
        private readonly List<FiltrWieloWyboru> _filtryZapytan = new List<FiltrWieloWyboru>(); // filtry z własnym zapytaniem listy - przeliczane po zmianie okresu
        /// <summary>
        /// Null forces OdswiezFiltryZapytanAsync to reload the query lists on its next call.
        /// </summary>
        private string _kluczList; // klucz ostatnio wczytanych list filtrów: raport, baza, okres i filtry zawężające
        /// <summary>
        /// _pokolenieList stops an older list load once a newer one starts. _ukryteSerie holds
        /// series names hidden from the legend; it is compared ordinally, cleared by Otworz and
        /// passed to Legenda.Zbuduj.
        /// </summary>
        private int _pokolenieList; private readonly HashSet<string> _ukryteSerie = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Clears both panels and all control maps, then creates one control per filter definition
        /// by its type. A type the switch does not handle gets no control. Nulling _kluczList makes
        /// the next OdswiezFiltryZapytanAsync reload lists for the new set of filters.
        /// </summary>
        private void ZbudujFiltry()
        {
            panelFiltry.Children.Clear();
            panelFiltryGlowne.Children.Clear();
            _filtryWybor.Clear();
            _filtryTekst.Clear();
            _filtryPrzelacznik.Clear();
            _filtryData.Clear();
            _filtryZapytan.Clear();
            _kluczList = null;
            foreach (var fd in _def.Filtry)
            {
                // filtry tylko-parametr i „na wierzchu” trafiają do głównego panelu
                var cel = fd.TylkoParametr || fd.NaWierzchu ? panelFiltryGlowne : panelFiltry;
                switch (fd.Typ)
                {
                    case ETypFiltru.Daty:
                        cel.Children.Add(FiltrDaty(fd));
                        break;
                    case ETypFiltru.Wielowybor:
                        // A multi-select has three possible sources: a query, a fixed item list in
                        // the definition, or a dictionary. It shows as loading when its items come
                        // from a query or from a dictionary not loaded yet. Query lists start
                        // empty and OdswiezFiltryZapytanAsync fills them.
                        var wybor = new FiltrWieloWyboru { FiltrId = fd.Id, Nazwa = fd.Nazwa };
                        if (!string.IsNullOrEmpty(fd.Opis)) wybor.ToolTip = fd.Opis;
                        var zZapytania = fd.SqlPozycji != null;
                        // Constant dictionaries are available without a database, so they never
                        // wait for _slowniki.
                        bool zeSlownika = !zZapytania && fd.Pozycje == null && !SlownikiPodmiotu.JestStaly(fd.Slownik);
                        wybor.Laduje = zZapytania || (zeSlownika && _slowniki == null);
                        // Item source order: null for a query, else the definition's items, else
                        // the loaded dictionary, else the constant dictionary.
                        wybor.UstawPozycje(zZapytania ? null : (fd.Pozycje ?? (_slowniki != null ? _slowniki.Pobierz(fd.Slownik) : SlownikiPodmiotu.Stale(fd.Slownik))));
                        if (zZapytania) _filtryZapytan.Add(wybor);
                        // A multi-select change runs the report at once. Typing in a text filter
                        // only marks the settings stale.
                        wybor.Zmieniono += (s, e) => { OdswiezNaglowekFiltrow(); if (!_wypelnianie) _ = UruchomAsync(); };
                        // Every filter control gets the automation id "filtr_" plus its Id, so UI
                        // automation can find it.
                        System.Windows.Automation.AutomationProperties.SetAutomationId(wybor, "filtr_" + fd.Id);
                        _filtryWybor.Add(wybor);
                        cel.Children.Add(wybor);
                        break;
                    case ETypFiltru.Tekst:
                    case ETypFiltru.Liczba:
                        var panelTekst = new StackPanel { Margin = new Thickness(0, 0, 8, 6) };
                        panelTekst.Children.Add(new TextBlock { Text = fd.Nazwa, Style = (Style)FindResource("etykietaParam") });
                        // Number boxes are 70 wide and right-aligned; text boxes are 160 wide.
                        var tb = new TextBox { Height = 24, MinWidth = fd.Typ == ETypFiltru.Liczba ? 70 : 160, VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                            ToolTip = fd.Opis ?? (fd.Typ == ETypFiltru.Tekst ? "Fragment tekstu; Enter = pokaż raport" : "Liczba; Enter = pokaż raport") };
                        // A number filter starts from its default value, while a text filter
                        // starts empty.
                        if (fd.Typ == ETypFiltru.Liczba) { tb.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Right; tb.Text = fd.Domyslna ?? ""; }
                        // Enter runs the report; Handled stops the key going further.
                        tb.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) { _ = UruchomAsync(); e.Handled = true; } };
                        // Typing updates the header and marks the settings stale but does not run
                        // the report.
                        tb.TextChanged += (s, e) => { OdswiezNaglowekFiltrow(); UstawieniaZmienione(); };
                        System.Windows.Automation.AutomationProperties.SetAutomationId(tb, "filtr_" + fd.Id);
                        panelTekst.Children.Add(tb);
                        // With a repeated filter Id, the later control replaces the earlier one in
                        // the map.
                        _filtryTekst[fd.Id] = tb;
                        cel.Children.Add(panelTekst);
                        break;
                    case ETypFiltru.Przelacznik:
                        // The switch starts checked only when the default is exactly "1".
                        var cb = new CheckBox { Content = fd.Nazwa, IsChecked = fd.Domyslna == "1", Margin = new Thickness(0, 0, 12, 8), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, ToolTip = fd.Opis };
                        // Both checking and unchecking re-run the report, unless controls are
                        // being filled.
                        cb.Checked += (s, e) => { OdswiezNaglowekFiltrow(); if (!_wypelnianie) _ = UruchomAsync(); };
                        cb.Unchecked += (s, e) => { OdswiezNaglowekFiltrow(); if (!_wypelnianie) _ = UruchomAsync(); };
                        System.Windows.Automation.AutomationProperties.SetAutomationId(cb, "filtr_" + fd.Id);
                        _filtryPrzelacznik[fd.Id] = cb;
                        cel.Children.Add(cb);
                        break;
                }
            }
            // The Filters expander is shown only when some filter went to the secondary panel.
            expanderFiltry.Visibility = panelFiltry.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            OdswiezNaglowekFiltrow();
        }

        /// <summary>
        /// Builds a labelled date picker. Its first date comes from DataStartowa, and changing it
        /// runs the report at once.
        /// </summary>
        private StackPanel FiltrDaty(DefinicjaFiltru f)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 0, 8, 6) };
            panel.Children.Add(new TextBlock { Text = f.Nazwa, Style = (Style)FindResource("etykietaParam") });
            var dp = new DatePicker { Height = 24, MinWidth = 130, SelectedDate = DataStartowa(f), ToolTip = f.Opis ?? "Data; pusta = dziś" };
            dp.SelectedDateChanged += (s, e) => { OdswiezNaglowekFiltrow(); if (!_wypelnianie) _ = UruchomAsync(); };
            System.Windows.Automation.AutomationProperties.SetAutomationId(dp, "filtr_" + f.Id);
            panel.Children.Add(dp);
            _filtryData[f.Id] = dp;
            return panel;
        }
        /// <summary>
        /// A filter with no default starts at today; one with any default string starts with an
        /// empty picker. Example: Domyslna null gives today, Domyslna "x" gives null.
        /// ZbierzParametry sends "" for an empty picker.
        /// </summary>
        private static DateTime? DataStartowa(DefinicjaFiltru f) => f == null || f.Domyslna == null ? (DateTime?)DateTime.Today : null; // filtr daty bez wartości domyślnej = dzisiaj

        /// <summary>
        /// Summarises the secondary-panel filters that differ from their defaults. Filters shown on
        /// the top panel and parameter-only filters are skipped, and date filters are never listed.
        /// Up to four entries are joined, with a count for the rest. Example: six set filters show
        /// the first four, then " · +2".
        /// </summary>
        private void OdswiezNaglowekFiltrow()
        {
            if (_def == null || textBlockFiltryNaglowek == null) return;
            var ustawione = new List<string>();
            foreach (var w in _filtryWybor)
            {
                var fd = _def.Filtry.FirstOrDefault(x => x.Id == w.FiltrId);
                if (fd == null || fd.TylkoParametr || fd.NaWierzchu) continue;
                var wybrane = w.Wybrane;
                if (wybrane.Count > 0)
                    ustawione.Add(fd.Nazwa + ": " + (wybrane.Count == 1 ? (w.WybraneNazwy.FirstOrDefault() ?? wybrane[0]) : wybrane.Count + " wybrane"));
            }
            foreach (var kv in _filtryTekst)
            {
                var fd = _def.Filtry.First(x => x.Id == kv.Key);
                if (fd.TylkoParametr || fd.NaWierzchu) continue;
                var t = kv.Value.Text.Trim();
                // Text counts as set only when it is non-empty after trimming and differs from the
                // default, so a number left at its default is not listed.
                if (t.Length > 0 && t != (fd.Domyslna ?? "")) ustawione.Add(fd.Nazwa + ": " + t);
            }
            foreach (var kv in _filtryPrzelacznik)
            {
                var fd = _def.Filtry.First(x => x.Id == kv.Key);
                if (fd.TylkoParametr || fd.NaWierzchu) continue;
                // A switch is listed only when it differs from its default. An unchecked switch
                // whose default is on shows as "wyłączone".
                if ((kv.Value.IsChecked == true) != (fd.Domyslna == "1"))
                    ustawione.Add(fd.Nazwa + (kv.Value.IsChecked == true ? "" : ": wyłączone"));
            }
            // Counts controls in the secondary panel; a text or date filter counts once, because
            // its label and box sit in one StackPanel.
            int wszystkie = panelFiltry.Children.Count;
            textBlockFiltryNaglowek.Text = ustawione.Count == 0
                ? "Filtry (" + wszystkie + " do wyboru) — bez zawężenia, raport pokazuje wszystko"
                : "Filtry — ustawione: " + string.Join(" · ", ustawione.Take(4)) + (ustawione.Count > 4 ? " · +" + (ustawione.Count - 4) : "");
            textBlockFiltryNaglowek.FontWeight = ustawione.Count == 0 ? FontWeights.Normal : FontWeights.Bold;
            textBlockFiltryNaglowek.Foreground = ustawione.Count == 0
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x55, 0x55, 0x55))
                : (System.Windows.Media.Brush)FindResource("Theme.Accent");
        }

        /// <summary>
        /// Toggles the extra settings panel and flips the link text to match.
        /// </summary>
        private void linkWiecej_Click(object sender, RoutedEventArgs e)
        {
            bool pokaz = panelWiecej.Visibility != Visibility.Visible;
            panelWiecej.Visibility = pokaz ? Visibility.Visible : Visibility.Collapsed;
            linkWiecej.Inlines.Clear();
            linkWiecej.Inlines.Add(pokaz ? "Mniej ustawień ▴" : "Więcej ustawień ▾");
        }

        // ---------- parametry ↔ kontrolki ----------

        /// <summary>Po wczytaniu słowników listy filtrów, wymiary i nazwy pól w podziale uzupełniają się bez zamykania raportu.</summary>
        private void OdswiezSlownikiWKontrolkach()
        {
            // The current parameters are read first, because ZbudujWymiary resets the dimension
            // combos to "(brak)". UstawKontrolki then restores the selections. _slowniki must
            // already be set, because dictionary-backed filters read from it here.
            var par = ZbierzParametry();
            _wypelnianie = true;
            try
            {
                ZbudujWymiary();
                foreach (var w in _filtryWybor)
                {
                    var fd = _def.Filtry.First(x => x.Id == w.FiltrId);
                    if (fd.SqlPozycji != null) continue; // listy z zapytaniem dobiera OdswiezFiltryZapytanAsync — tu by nadpisała ją ze słownika
                    // A dictionary-backed or fixed list is complete now, so its loading indicator
                    // is switched off.
                    w.Laduje = false;
                    w.UstawPozycje(fd.Pozycje ?? _slowniki.Pobierz(fd.Slownik));
                }
                UstawKontrolki(par);
                OdswiezNaglowekFiltrow();
            }
            finally { _wypelnianie = false; }
        }

        /// <summary>
        /// Puts parameter values into the controls. The previous flag value is saved and restored,
        /// so a call nested inside code that already set _wypelnianie does not clear it early. The
        /// enum-to-index mappings must stay the reverse of those in ZbierzParametry.
        /// </summary>
        private void UstawKontrolki(ParametryRaportu par)
        {
            bool poprzednio = _wypelnianie;
            _wypelnianie = true;
            try
            {
                // Selects the item whose Tag matches the preset; with no match the selection stays
                // as it was.
                foreach (ComboBoxItem it in comboOkres.Items)
                    if ((EPresetOkresu)it.Tag == par.Preset) { comboOkres.SelectedItem = it; break; }
                dateOd.SelectedDate = par.OkresOd;
                dateDo.SelectedDate = par.OkresDo;
                comboTypDaty.SelectedIndex = par.TypDaty == ETypDaty.DataSprzedazy ? 1 : 0;
                comboPorownanie.SelectedIndex = par.Porownanie == EPorownanie.Roczne ? 2 : (par.Porownanie == EPorownanie.Brak ? 0 : 1);
                checkKorekty.IsChecked = par.ZKorektami;
                var combos = new[] { comboWymiar1, comboWymiar2, comboWymiar3 };
                for (int i = 0; i < 3; i++)
                {
                    string id = par.Wymiary != null && i < par.Wymiary.Count ? par.Wymiary[i] : "";
                    // A dimension Id the combo does not offer, such as one from an old preset,
                    // falls back to "(brak)".
                    combos[i].SelectedItem = combos[i].Items.Cast<PozycjaWymiaru>().FirstOrDefault(p => p.Id == id) ?? combos[i].Items[0];
                }
                // Pivot indexes: 0 Brak, 1 Miesiac, 2 Kwartal, 3 Rok, 4 Dzien; ZbierzParametry
                // reads them back in the same order.
                comboPrzestawna.SelectedIndex = par.Przestawna == EGranulacja.Miesiac ? 1 : par.Przestawna == EGranulacja.Kwartal ? 2 : (par.Przestawna == EGranulacja.Rok ? 3 : (par.Przestawna == EGranulacja.Dzien ? 4 : 0));
                comboMiara.SelectedItem = comboMiara.Items.Cast<PozycjaMiary>().FirstOrDefault(p => p.Id == (par.MiaraGlowna ?? "")) ?? comboMiara.Items[0];
                // The stored chart kind is parsed by enum name. An unknown name, or a kind this
                // report does not offer, falls back to the first item, "domyślny raportu".
                comboWykresRodzaj.SelectedItem = !string.IsNullOrEmpty(par.Wykres) && Enum.TryParse(par.Wykres, out BI.Dane.EWykres rw)
                    ? comboWykresRodzaj.Items.Cast<PozycjaWykresu>().FirstOrDefault(p => p.Rodzaj == rw) ?? comboWykresRodzaj.Items[0]
                    : comboWykresRodzaj.Items[0];
                foreach (var w in _filtryWybor) w.Wybrane = par.Filtr(w.FiltrId).Wybrane;
                // For the text, a stored value wins; otherwise a number filter uses its default
                // and a text filter uses "".
                foreach (var kv in _filtryTekst) { var fd = _def.Filtry.First(f => f.Id == kv.Key); kv.Value.Text = par.Filtr(kv.Key).Tekst ?? (fd.Typ == ETypFiltru.Liczba ? fd.Domyslna : "") ?? ""; }
                // A stored date must be "yyyy-MM-dd" in the invariant culture. An empty or
                // unparseable value falls back to DataStartowa.
                foreach (var kv in _filtryData) kv.Value.SelectedDate = DateTime.TryParseExact(par.Filtr(kv.Key).Tekst ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dParam) ? dParam : DataStartowa(_def.Filtry.FirstOrDefault(f => f.Id == kv.Key));
                // A stored "1" or "0" wins; an empty value falls back to the definition's default.
                foreach (var kv in _filtryPrzelacznik) { var fd = _def.Filtry.First(f => f.Id == kv.Key); var reczny = par.Filtr(kv.Key).Tekst; kv.Value.IsChecked = (string.IsNullOrEmpty(reczny) ? fd.Domyslna : reczny) == "1"; }
                // Opens the extra settings panel when the parameters use a second dimension, a
                // pivot or an explicit measure, so those choices are not hidden.
                if ((par.Wymiary != null && par.Wymiary.Count > 1 || par.Przestawna != EGranulacja.Brak || !string.IsNullOrEmpty(par.MiaraGlowna)) && panelWiecej.Visibility != Visibility.Visible)
                {
                    panelWiecej.Visibility = Visibility.Visible; linkWiecej.Inlines.Clear(); linkWiecej.Inlines.Add("Mniej ustawień ▴");
                }
                OdswiezNaglowekFiltrow();
            }
            finally { _wypelnianie = poprzednio; }
            // Runs after the flag is restored. It refreshes query-based lists for the period and
            // narrowing filters just applied.
            _ = OdswiezFiltryZapytanAsync();
        }

        /// <summary>
        /// Reloads lists that come from their own query. A key is built from report, server,
        /// database, period ticks and the values of the narrowing filters, and an unchanged key
        /// means no work. Lists load one by one on the thread pool. After each await the generation
        /// is checked, and a newer call or a different report stops the loop.
        /// </summary>
        private async Task OdswiezFiltryZapytanAsync()
        {
            if (_def == null || _filtryZapytan.Count == 0) return;
            var dane = MainWindow.DanePolaczeniaAktywne;
            if (dane == null) return;
            var par = ZbierzParametry();
            var okres = par.Okres;
            // Collects the narrowing filter Ids of every query filter, removes duplicates and
            // writes each as "id=text:a,b". A change in any of them therefore changes the key.
            var zawezajace = _filtryZapytan.SelectMany(c => _def.Filtry.First(x => x.Id == c.FiltrId).FiltryZawezajace ?? new string[0]).Distinct().Select(id => id + "=" + par.Filtr(id).Tekst + ":" + string.Join(",", par.Filtr(id).Wybrane ?? new List<string>()));
            string klucz = _def.Id + "|" + dane.Serwer + "|" + dane.Baza + "|" + okres.Od.Ticks + "|" + okres.Do.Ticks + "|" + string.Join(";", zawezajace);
            if (klucz == _kluczList) return; // okres i filtry nadrzędne bez zmian — listy są aktualne
            _kluczList = klucz;
            // A newer call increments the counter, and older loops stop at their next check.
            int pokolenie = ++_pokolenieList;
            var def = _def;
            // The context uses the active profile's time limit and the current dictionaries.
            var ctx = new KontekstRaportu(dane, AnalizyBI.UI_UserSettings.UIManager.Ustawienia.Aktywny.Raporty_LimitCzasuSek) { Dzis = DateTime.Today, Slowniki = _slowniki };
            foreach (var c in _filtryZapytan.ToList())
            {
                var f = def.Filtry.First(x => x.Id == c.FiltrId);
                c.Laduje = true;
                List<PozycjaSlownika> pozycje;
                // The load is not cancellable; a stale result is dropped by the generation check
                // below. A failure leaves the list empty and clears the key, so the next refresh
                // tries again.
                try { pozycje = await Task.Run(() => BI.Dane.Raporty.SlownikiPodmiotu.ZZapytania(def, f, par, ctx, CancellationToken.None)); }
                catch (Exception ex) { Loguj("Lista filtru " + f.Id + " nie wczytana: " + ex, ERodzajInfo.Ostrzezenie); pozycje = new List<PozycjaSlownika>(); _kluczList = null; } // klucz wyczyszczony — listy wczytają się ponownie przy następnym odświeżeniu
                if (pokolenie != _pokolenieList || def != _def) return; // w międzyczasie zmieniono raport lub ustawienia
                // Items are applied on the UI thread after the await, then the loading indicator
                // goes off.
                c.UstawPozycje(pozycje);
                c.Laduje = false;
            }
            OdswiezNaglowekFiltrow();
        }

        /// <summary>Przycina datę do zakresu dopuszczalnego przez <see cref="Okres"/> i w razie potrzeby poprawia pole daty.</summary>
        private DateTime DataWZakresie(DatePicker dp, DateTime d)
        {
            var bezp = d < Okres.MinWyboru ? Okres.MinWyboru : (d > Okres.MaxWyboru ? Okres.MaxWyboru : d);
            if (bezp != d)
            {
                bool p = _wypelnianie;
                _wypelnianie = true; // ustawienie pola celowo nie oznacza zmiany parametrów
                try { dp.SelectedDate = bezp; }
                finally { _wypelnianie = p; }
            }
            return bezp;
        }

        /// <summary>
        /// Reads every control into a new ParametryRaportu; UruchomAsync, presets, drilling and the
        /// list loader all use it. Empty period pickers count as today, both ends are clamped, and
        /// a start later than the end is swapped with it.
        /// </summary>
        private ParametryRaportu ZbierzParametry()
        {
            var par = new ParametryRaportu();
            // With no item selected the preset is Wlasny, meaning manually entered dates.
            par.Preset = comboOkres.SelectedItem is ComboBoxItem it ? (EPresetOkresu)it.Tag : EPresetOkresu.Wlasny;
            par.OkresOd = DataWZakresie(dateOd, dateOd.SelectedDate ?? DateTime.Today);
            par.OkresDo = DataWZakresie(dateDo, dateDo.SelectedDate ?? DateTime.Today);
            if (par.OkresDo < par.OkresOd) { var t = par.OkresOd; par.OkresOd = par.OkresDo; par.OkresDo = t; }
            par.TypDaty = comboTypDaty.SelectedIndex == 1 ? ETypDaty.DataSprzedazy : ETypDaty.DataWystawienia;
            par.Porownanie = comboPorownanie.SelectedIndex == 0 ? EPorownanie.Brak : (comboPorownanie.SelectedIndex == 2 ? EPorownanie.Roczne : EPorownanie.Okres);
            // An unset checkbox counts as "with corrections"; only an explicit false turns them
            // off.
            par.ZKorektami = checkKorekty.IsChecked != false;
            // Empty Ids ("(brak)") are dropped and repeats collapse. Example: combos set to "a",
            // "a", "(brak)" give ["a"].
            par.Wymiary = new[] { comboWymiar1, comboWymiar2, comboWymiar3 }
                .Select(c => (c.SelectedItem as PozycjaWymiaru)?.Id)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct().ToList();
            // Reverse of the mapping in UstawKontrolki: 1 Miesiac, 2 Kwartal, 3 Rok, 4 Dzien,
            // anything else Brak.
            par.Przestawna = comboPrzestawna.SelectedIndex == 1 ? EGranulacja.Miesiac : (comboPrzestawna.SelectedIndex == 2 ? EGranulacja.Kwartal : (comboPrzestawna.SelectedIndex == 3 ? EGranulacja.Rok : (comboPrzestawna.SelectedIndex == 4 ? EGranulacja.Dzien : EGranulacja.Brak)));
            par.MiaraGlowna = (comboMiara.SelectedItem as PozycjaMiary)?.Id ?? "";
            // "domyślny raportu" stores null, so a saved preset does not fix a chart kind and
            // follows the report's default.
            par.Wykres = (comboWykresRodzaj.SelectedItem as PozycjaWykresu) is var pw && pw != null && pw.Rodzaj != BI.Dane.EWykres.Domyslny ? pw.Rodzaj.ToString() : null;
            foreach (var w in _filtryWybor) par.Filtr(w.FiltrId).Wybrane = w.Wybrane;
            foreach (var kv in _filtryTekst) par.Filtr(kv.Key).Tekst = kv.Value.Text.Trim();
            // A date filter is clamped like the period and written as "yyyy-MM-dd"; an empty
            // picker stores "".
            foreach (var kv in _filtryData) par.Filtr(kv.Key).Tekst = kv.Value.SelectedDate.HasValue ? DataWZakresie(kv.Value, kv.Value.SelectedDate.Value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "";
            foreach (var kv in _filtryPrzelacznik) par.Filtr(kv.Key).Tekst = kv.Value.IsChecked == true ? "1" : "0";
            // The row limit comes from the active profile, not from the controls.
            par.LimitWierszy = AnalizyBI.UI_UserSettings.UIManager.Ustawienia.Aktywny.Raporty_LimitRejestru;
            return par;
        }

        /// <summary>
        /// Picking a preset computes its dates from today and writes them into the pickers with the
        /// flag set, so dateOkres_Changed does not switch the combo back to Wlasny. The lists are
        /// then refreshed and the report runs. Picking Wlasny changes nothing, so the dates already
        /// typed stay.
        /// </summary>
        private void comboOkres_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_wypelnianie) return;
            if (!(comboOkres.SelectedItem is ComboBoxItem it)) return;
            var preset = (EPresetOkresu)it.Tag;
            if (preset == EPresetOkresu.Wlasny) return; // wpisane ręcznie daty
            var okres = Okres.ZPresetu(preset, DateTime.Today);
            _wypelnianie = true;
            try
            {
                dateOd.SelectedDate = okres.Od;
                dateDo.SelectedDate = okres.DoWlacznie;
            }
            finally { _wypelnianie = false; }
            _ = OdswiezFiltryZapytanAsync();
            _ = UruchomAsync();
        }

        /// <summary>
        /// A manual date change selects Wlasny with the flag set, so comboOkres_SelectionChanged
        /// ignores it. Query lists are refreshed for the new range and the settings are marked
        /// stale, but the report does not run.
        /// </summary>
        private void dateOkres_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (_wypelnianie) return;
            _wypelnianie = true;
            try
            {
                foreach (ComboBoxItem it in comboOkres.Items)
                    if ((EPresetOkresu)it.Tag == EPresetOkresu.Wlasny)
                    {
                        comboOkres.SelectedItem = it;
                        break;
                    }
            }
            finally { _wypelnianie = false; }
            _ = OdswiezFiltryZapytanAsync();
            UstawieniaZmienione();
        }

        /// <summary>
        /// Turning grouping on or off only rebuilds the grid from the shown result, with no new
        /// query.
        /// </summary>
        private void checkGrupuj_Changed(object sender, RoutedEventArgs e)
        {
            if (_wynik != null && !_wypelnianie) PokazSiatke();
        }

        /// <summary>
        /// F5 runs the report anywhere in the control. Escape goes back unless it came from a combo
        /// box, text box or date picker, so Escape inside those editors does not close the report.
        /// </summary>
        private void UserControl_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F5)
            {
                _ = UruchomAsync();
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape && !(e.OriginalSource is ComboBox) && !(e.OriginalSource is TextBox) && !(e.OriginalSource is DatePicker))
            {
                buttonWroc_Click(this, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        // ---------- uruchomienie ----------

        private async Task ZaladujSlownikiIUruchomAsync()
        {
            var dane = MainWindow.DanePolaczeniaAktywne;
            if (dane == null) { PokazBlad("Brak połączenia z podmiotem Subiekta GT. Połącz się na ekranie START."); return; }
            var def = _def;
            int pokolenie = _pokolenie;
            // słowniki zależą od serwera i bazy — po przełączeniu trzeba je załadować od nowa
            string klucz = dane.Serwer + "|" + dane.Baza;
            if (_slowniki == null || _bazaSlownikow != klucz)
            {
                // słowniki tej bazy mogą już być w pamięci podręcznej
                var zCache = SlownikiPodmiotu.ZCache(klucz);
                if (zCache != null)
                {
                    _slowniki = zCache;
                    _bazaSlownikow = klucz;
                    // Cached dictionaries apply at once, without a status message.
                    OdswiezSlownikiWKontrolkach();
                }
                else
                {
                    textBlockStatus.Text = "Wczytywanie słowników filtrów…";
                    int limit = AnalizyBI.UI_UserSettings.UIManager.Ustawienia.Aktywny.Raporty_LimitCzasuSek;
                    var ctsSlowniki = new CancellationTokenSource();
                    _ctsSlowniki = ctsSlowniki;
                    try
                    {
                        // The token also goes to Task.Run, so a cancel before the task starts
                        // skips the load altogether.
                        var slow = await Task.Run(() => SlownikiPodmiotu.Wczytaj(dane, limit, ctsSlowniki.Token), ctsSlowniki.Token);
                        if (ctsSlowniki.IsCancellationRequested || def != _def) return; // raport zamknięty w trakcie
                        _slowniki = slow;
                        _bazaSlownikow = klucz;
                        // Individual dictionaries that failed are only logged; the rest are still
                        // used.
                        foreach (var blad in slow.Bledy) Loguj("Słownik nie wczytany: " + blad, ERodzajInfo.Ostrzezenie);
                        OdswiezSlownikiWKontrolkach();
                    }
                    catch (OperationCanceledException) { return; }
                    catch (Exception ex) { Loguj("Błąd wczytywania słowników: " + ex, ERodzajInfo.Blad); }
                    finally { if (ReferenceEquals(_ctsSlowniki, ctsSlowniki)) _ctsSlowniki = null; }
                }
            }
            // Zamknij or another run has bumped _pokolenie if this check fails, so no second run
            // starts.
            if (pokolenie == _pokolenie)
                await UruchomAsync();
        }

        /// <summary>
        /// Runs the report with the current control values. The previous query is cancelled, a new
        /// generation is taken and the parameters are read. The overlay and timer then run while
        /// SilnikRaportow works. After the await, a result from an older generation is ignored;
        /// otherwise cancellation, error or the new result is shown.
        /// </summary>
        public async Task UruchomAsync()
        {
            // Calls made while controls are being filled are ignored, so cascades of change events
            // don't start queries.
            if (_def == null || _wypelnianie) return;
            var dane = MainWindow.DanePolaczeniaAktywne;
            if (dane == null) { PokazBlad("Brak połączenia z podmiotem Subiekta GT. Połącz się na ekranie START."); return; }

            // Cancel exceptions are swallowed, so a disposed or faulted source can't block a new
            // run.
            try { _cts?.Cancel(); } catch { }
            _cts = new CancellationTokenSource();
            int pokolenie = ++_pokolenie;

            var par = ZbierzParametry();
            // Fire-and-forget: query lists follow the period used by this run.
            _ = OdswiezFiltryZapytanAsync();
            // The parameters just read match the controls, so the stale marker is cleared before
            // the query starts.
            OznaczUstawienia(false);
            // The context carries today's date, the loaded dictionaries, a logging callback and
            // the package flag, and it uses the profile's time limit.
            var ctx = new KontekstRaportu(dane, AnalizyBI.UI_UserSettings.UIManager.Ustawienia.Aktywny.Raporty_LimitCzasuSek)
            {
                Dzis = DateTime.Today,
                Slowniki = _slowniki,
                Loguj = m => Loguj(m),
                PakietAllInclusive = UstawieniaGlobalne.AllInclusive
            };

            borderBlad.Visibility = Visibility.Collapsed;
            // The overlay stays up and refresh stays disabled until a cancel, an error or the end
            // of presentation.
            overlay.Visibility = Visibility.Visible;
            textBlockLadowanie.Text = "Trwa pobieranie danych z bazy…";
            textBlockLadowanieCzas.Text = "";
            buttonOdswiez.IsEnabled = false;
            _stoper.Restart();
            _timer.Start();

            WynikRaportu wynik = null;
            Exception blad = null;
            bool anulowano = false;
            try
            {
                wynik = await SilnikRaportow.WykonajAsync(_def, par, ctx, _cts.Token);
            }
            catch (OperationCanceledException) { anulowano = true; }
            catch (Exception ex) { blad = ex; }

            // A newer run owns the overlay and timer now, so this one leaves them alone.
            if (pokolenie != _pokolenie) return; // użytkownik zmienił raport — odpowiedź do kosza

            // The status shows how long the run waited before the cancel, e.g. "Anulowano (3,4
            // s)." in a culture with a decimal comma.
            if (anulowano)
            {
                _timer.Stop();
                overlay.Visibility = Visibility.Collapsed;
                buttonOdswiez.IsEnabled = true;
                textBlockStatus.Text = "Anulowano (" + _stoper.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.CurrentCulture) + " s).";
                return;
            }
            // Errors are logged in full, and the user sees the text from OpiszBlad.
            if (blad != null)
            {
                _timer.Stop();
                overlay.Visibility = Visibility.Collapsed;
                buttonOdswiez.IsEnabled = true;
                Loguj("Raport " + _def.Id + " nieudany: " + blad, ERodzajInfo.Blad);
                PokazBlad(OpiszBlad(blad, dane));
                return;
            }

            // zostaw spinnerowi moment na rysowanie tabeli i wykresu
            textBlockLadowanie.Text = "Rysowanie tabeli i wykresu (" + wynik.Tabela.Rows.Count.ToString("N0", CultureInfo.CurrentCulture) + " wierszy)…";
            // Yielding at Render priority lets the overlay repaint its "drawing" text before the
            // heavy grid and chart work. Another run may start during the yield, so the generation
            // is checked again.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
            if (pokolenie != _pokolenie) return;

            _timer.Stop();
            try
            {
                // The demo state is stored before the result goes through Demo.Zastosuj, so
                // LicencjaZmieniona can tell later whether it has changed.
                _wynikDemo = Demo.AktywneDla(_def);
                Demo.Zastosuj(wynik, _def);
                _wynik = wynik;
                PokazWynik(par);
            }
            finally
            {
                // finally hides the overlay and re-enables refresh even if building the grid or
                // chart throws.
                overlay.Visibility = Visibility.Collapsed;
                buttonOdswiez.IsEnabled = true;
            }
        }

        private string OpiszBlad(Exception ex, DanePolaczenia dane)
        {
            // Uses the profile's time limit so the timeout text names the limit that applied.
            return OpiszBladRaportu(ex, dane, AnalizyBI.UI_UserSettings.UIManager.Ustawienia.Aktywny.Raporty_LimitCzasuSek, _def.Id);
        }

        /// <summary>Opis błędu raportu dla użytkownika (limit czasu, brak kolumny, dzielenie przez zero).</summary>
        public static string OpiszBladRaportu(Exception ex, DanePolaczenia dane, int limitSek, string raportId)
        {
            if (ex is System.Data.SqlClient.SqlException sql && sql.Number == -2)
                return "Raport nie zmieścił się w limicie czasu " + limitSek + " s — serwer SQL nie zdążył go policzyć, więc program przerwał czekanie. To nie jest błąd programu ani danych."
                     + "\n\nSkąd to się bierze: duży zakres dat albo kilka poziomów grupowania, wolny lub obciążony serwer SQL (np. SQL Server Express, praca przez sieć albo VPN), inni operatorzy wystawiający w tym czasie dokumenty w Subiekcie."
                     + "\n\nCo zrobić samodzielnie:"
                     + "\n• zawęź okres lub filtry albo zostaw jeden poziom grupowania;"
                     + "\n• zwiększ limit: Ustawienia → Ogólne → „Limit czasu jednego raportu (s)” (np. 600) — program poczeka dłużej, ale nie zawiesi się;"
                     + "\n• uruchom raport, gdy serwer jest mniej obciążony (np. poza godzinami wystawiania dokumentów).";
            if (ex is System.Data.SqlClient.SqlException f207 && f207.Number == 207)
                return "Baza tego podmiotu nie ma kolumny, której używa raport — prawdopodobnie starsza wersja Subiekta GT."
                     + "\n\nSzczegóły w logu (Ustawienia → Otwórz katalog logów): " + f207.Message;
            if (ex is System.Data.SqlClient.SqlException div && div.Number == 8134)
                return "Dzielenie przez zero w obliczeniach raportu — zgłoś to z numerem raportu " + raportId + " (szczegóły w logu).";
            return PolaczenieSubiekta.OpiszBlad(ex, dane);
        }

        /// <summary>
        /// Shows the error box and clears the status line, so old row counts don't sit next to the
        /// error.
        /// </summary>
        private void PokazBlad(string opis)
        {
            textBlockBlad.Text = opis;
            borderBlad.Visibility = Visibility.Visible;
            textBlockStatus.Text = "";
        }

        // ---------- prezentacja wyniku ----------

        private void PokazWynik(ParametryRaportu par)
        {
            var w = _wynik;
            _wykresWiersze = null;
            _wykresZakresOpis = null;
            PokazSiatke();
            PokazKpi();
            PokazWykres();
            var t = w.Tabela;

            textBlockNaglowek.Text = w.Naglowek ?? "";
            textBlockNaglowek.Visibility = string.IsNullOrEmpty(w.Naglowek) ? Visibility.Collapsed : Visibility.Visible;
            textBlockPusto.Text = w.KomunikatPusto ?? TekstBrakDanych;
            // The empty-state box shows whenever the table has no rows, with the result's own
            // message or the standard text.
            borderPusto.Visibility = t.Rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            textBlockSumy.Text = t.Rows.Count > 0 ? "Razem:  " + Siatka.TekstSum(t, w.Kolumny, t.Rows.Cast<DataRow>(), 8) : "";
            // Example: 1234 rows in 2500 ms gives "1 234 wierszy · 2,5 s" under a culture with a
            // space group separator and a comma decimal.
            var status = t.Rows.Count.ToString("N0", CultureInfo.CurrentCulture) + " wierszy · " + (w.CzasMs / 1000.0).ToString("0.0", CultureInfo.CurrentCulture) + " s";
            if (w.Okres != null) status += " · okres " + w.Okres + (par.TypDaty == ETypDaty.DataSprzedazy ? " (data sprzedaży)" : " (data wystawienia)");
            if (w.OkresPorownania != null) status += " · porównanie z " + w.OkresPorownania;
            status += " · podmiot " + (MainWindow.PodmiotAktywny?.NazwaDoTytulu);
            textBlockStatus.Text = status;

            string podp = "";
            if (_def.Drazenie != EDrazenie.Brak && t.Rows.Count > 0) podp += "Dwuklik w wiersz (albo kliknięcie w słupek wykresu) pokazuje dokumenty, z których policzono liczby. ";
            // The group hint appears only when the grid really grouped rows.
            if (_poziomyGrup > 0) podp += "Kliknij nagłówek grupy, aby ją rozwinąć — wykres pokaże wtedy tylko tę grupę. ";
            podp += "Kliknięcie w nagłówek kolumny sortuje tabelę.";
            textBlockPodpowiedz.Text = podp;
            textBlockPodpowiedz.Visibility = t.Rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The jump menus need a column carrying the target dimension and at least one row.
            // They are hidden inside the target reports themselves, KH-09 and ZAK-06, which
            // menuKarta_Click and menuHistoriaCeny_Click open.
            menuKarta.Visibility = _def.Id != "KH-09" && t.Rows.Count > 0 && w.Kolumny.Any(k => k.WymiarId == "kontrahent") ? Visibility.Visible : Visibility.Collapsed;
            menuHistoriaCeny.Visibility = _def.Id != "ZAK-06" && t.Rows.Count > 0 && w.Kolumny.Any(k => k.WymiarId == "towar") ? Visibility.Visible : Visibility.Collapsed;

            // Each warning gets its own line with a warning sign.
            if (w.Ostrzezenia.Count > 0)
            {
                textBlockOstrzezenia.Text = string.Join("\n", w.Ostrzezenia.Select(o => "⚠ " + o));
                textBlockOstrzezenia.Visibility = Visibility.Visible;
            }
            else textBlockOstrzezenia.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Rebuilds grid columns and the grouped view from _wynik. The group-sum converter resource
        /// gets the result's columns and table so group headers can show sums. A Rejestr can group
        /// with a single dimension column; other kinds need at least two, because the last
        /// dimension stays as the row. Example: an analytic report with three dimensions gives two
        /// levels, and a Rejestr with one gives one.
        /// </summary>
        private void PokazSiatke()
        {
            var w = _wynik;
            if (w == null) return;
            Siatka.ZbudujKolumny(grid, w, (Style)FindResource("DataGridKomorkaLiczba"), (Style)FindResource("naglowekLiczba"));
            var konwerter = (SumaGrupyConverter)FindResource("sumaGrupy");
            konwerter.Kolumny = w.Kolumny;
            konwerter.Tabela = w.Tabela;
            bool rejestr = _def != null && _def.Rodzaj == ERodzajRaportu.Rejestr; // w rejestrze grupować można już po pierwszej kolumnie
            bool grupuj = checkGrupuj.IsChecked == true && w.KolumnyWymiarow.Count > (rejestr ? 0 : 1);
            _poziomyGrup = grupuj ? (rejestr ? w.KolumnyWymiarow.Count : w.KolumnyWymiarow.Count - 1) : 0;
            grid.ItemsSource = Siatka.ZbudujWidok(w, grupuj, rejestr);
        }

        private void grid_GrupaRozwinieta(object sender, RoutedEventArgs e)
        {
            // Reacts only to expanders whose data context is a group, and only when the definition
            // does not expand groups from the start. Otherwise narrowing is skipped.
            if (_def == null || _def.GrupyRozwiniete || !(e.OriginalSource is Expander ex) || !(ex.DataContext is CollectionViewGroup grupa) || _wynik == null) return;
            // Collects every data row under the group, nested subgroups included, and maps it to
            // its index in the result table; rows not found (-1) are dropped.
            var wiersze = RozwinGrupe(grupa).OfType<DataRowView>().Select(r => _wynik.Tabela.Rows.IndexOf(r.Row)).Where(i => i >= 0).ToList();
            // A null or DBNull group key is shown as "(brak)".
            string nazwa = grupa.Name == null || grupa.Name == DBNull.Value ? "(brak)" : Convert.ToString(grupa.Name, CultureInfo.CurrentCulture);
            ZawezWykres(wiersze, nazwa);
        }

        private void grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no grouping there is no group to narrow to, so selection does not affect the
            // chart.
            if (_wynik == null || _poziomyGrup == 0) return;
            if (!(grid.SelectedItem is DataRowView r)) return;
            // Keys are the dimension columns used as group levels. Every table row whose values
            // match the selected row on all of them is collected. Example: with two levels, region
            // and city, all rows of the same region and city.
            var kolKlucze = _wynik.KolumnyWymiarow.Take(_poziomyGrup).Select(k => k.Nazwa).ToList();
            var wiersze = new List<int>();
            for (int i = 0; i < _wynik.Tabela.Rows.Count; i++)
            {
                var w = _wynik.Tabela.Rows[i];
                // Equals on the boxed values, so DBNull matches DBNull and an int matches an equal
                // int.
                if (kolKlucze.All(k => Equals(w[k], r.Row[k]))) wiersze.Add(i);
            }
            // The caption joins the key values with " › " and shows DBNull as "(brak)".
            string nazwa = string.Join(" › ", kolKlucze.Select(k => r.Row[k] == DBNull.Value ? "(brak)" : Convert.ToString(r.Row[k], CultureInfo.CurrentCulture)));
            ZawezWykres(wiersze, nazwa);
        }

        /// <summary>
        /// Depth-first walk through nested groups that yields only leaf items, in view order.
        /// </summary>
        private static IEnumerable<object> RozwinGrupe(CollectionViewGroup g)
        {
            foreach (var item in g.Items)
            {
                if (item is CollectionViewGroup podgrupa)
                    foreach (var w in RozwinGrupe(podgrupa)) yield return w;
                else
                    yield return item;
            }
        }

        private void ZawezWykres(List<int> wiersze, string nazwa)
        {
            // An empty set would leave the chart blank, so it is ignored. The same rows in the
            // same order are not redrawn either.
            if (wiersze.Count == 0) return;
            if (_wykresWiersze != null && _wykresWiersze.SequenceEqual(wiersze)) return;
            _wykresWiersze = wiersze;
            _wykresZakresOpis = nazwa;
            PokazWykres();
        }

        private void linkWykresWszystko_Click(object sender, RoutedEventArgs e)
        {
            // Returns the chart to all rows; the caption rebuilt by PokazWykres no longer shows
            // the group link.
            _wykresWiersze = null;
            _wykresZakresOpis = null;
            PokazWykres();
        }

        /// <summary>
        /// View model for one KPI tile, bound by the KPI template; all values are ready-made
        /// strings and a brush.
        /// </summary>
        public class KpiWidok
        {
            public string Nazwa { get; set; }
            public string Wartosc { get; set; }
            public string Delta { get; set; }
            public System.Windows.Media.Brush DeltaKolor { get; set; }
            public string Opis { get; set; }
        }

        /// <summary>
        /// Turns each KPI into a tile. There are three cases: a comparison period with no
        /// documents, a full comparison with a coloured delta, or a comparison with no data. A KPI
        /// without a comparison text gets no delta line.
        /// </summary>
        private void PokazKpi()
        {
            var widoki = new List<KpiWidok>();
            foreach (var k in _wynik.Kpi)
            {
                var w = new KpiWidok { Nazwa = k.Nazwa, Wartosc = Siatka.Sformatuj(k.Wartosc, k.Format), Opis = k.Opis, DeltaKolor = System.Windows.Media.Brushes.Gray };
                if (k.PorownanieBezDanych && !string.IsNullOrEmpty(k.OpisPorownania))
                {
                    w.Delta = "brak danych za " + k.OpisPorownania;
                    w.Opis = k.Opis + "\nW okresie porównawczym nie ma żadnych dokumentów, więc nie ma z czym porównać.";
                }
                else if (k.Poprzednia.HasValue && k.Wartosc.HasValue && !string.IsNullOrEmpty(k.OpisPorownania))
                {
                    decimal d = k.Delta.GetValueOrDefault();
                    // The percentage gets a "+" sign only when it is zero or more; negative values
                    // carry their own sign from the number format.
                    string proc = k.DeltaProc.HasValue ? " (" + (k.DeltaProc.Value >= 0 ? "+" : "") + k.DeltaProc.Value.ToString("N1", CultureInfo.CurrentCulture) + " %)" : "";
                    // Only the text before the first "(" of the comparison description is shown
                    // after "vs"; the tooltip keeps the full text.
                    w.Delta = (d >= 0 ? "▲ +" : "▼ ") + Siatka.Sformatuj(d, k.Format) + proc + " vs " + k.OpisPorownania.Split('(')[0].Trim();
                    // Green means the change goes the way WzrostDobry marks as good. Example:
                    // delta -500 with WzrostDobry true gives KolorBlad, and delta 0 is always
                    // gray.
                    bool dobrze = d == 0 || (d > 0) == k.WzrostDobry;
                    w.DeltaKolor = d == 0 ? System.Windows.Media.Brushes.Gray : (dobrze ? UstawieniaGlobalne.KolorSukces : UstawieniaGlobalne.KolorBlad);
                    w.Opis = k.Opis + "\nPoprzednio: " + Siatka.Sformatuj(k.Poprzednia, k.Format) + " (" + k.OpisPorownania + ")";
                }
                else if (!string.IsNullOrEmpty(k.OpisPorownania)) w.Delta = "brak danych porównawczych";
                widoki.Add(w);
            }
            itemsKpi.ItemsSource = widoki;
        }

        // ---------- wykres ----------

        private const string TekstBrakDanych = "Brak danych dla wybranych ustawień. Zmień okres lub filtry i naciśnij „Pokaż raport”.";

        /// <summary>
        /// Offers five fixed chart kinds, adds Pareto only for the CRM extension and scatter only
        /// where the definition supports it. It runs with the flag set so
        /// comboWykresRodzaj_SelectionChanged does not redraw, and it ends on "domyślny raportu".
        /// </summary>
        private void ZbudujRodzajeWykresu()
        {
            _wypelnianie = true;
            try
            {
                comboWykresRodzaj.Items.Clear();
                comboWykresRodzaj.Items.Add(new PozycjaWykresu { Rodzaj = BI.Dane.EWykres.Domyslny, Nazwa = "domyślny raportu" });
                comboWykresRodzaj.Items.Add(new PozycjaWykresu { Rodzaj = BI.Dane.EWykres.Slupkowy, Nazwa = "słupki" });
                comboWykresRodzaj.Items.Add(new PozycjaWykresu { Rodzaj = BI.Dane.EWykres.Liniowy, Nazwa = "linia" });
                comboWykresRodzaj.Items.Add(new PozycjaWykresu { Rodzaj = BI.Dane.EWykres.SlupkowyPoziomy, Nazwa = "słupki poziome" });
                comboWykresRodzaj.Items.Add(new PozycjaWykresu { Rodzaj = BI.Dane.EWykres.Kolowy, Nazwa = "kołowy" });
                // Pareto (ABC) tylko w raportach rozszerzenia CRM.
                if (_def != null && _def.Rozszerzenie == BI.Dane.ERozszerzenie.CRM) comboWykresRodzaj.Items.Add(new PozycjaWykresu { Rodzaj = BI.Dane.EWykres.Pareto, Nazwa = "Pareto (ABC)" });
                // Punktowy tylko w raportach, które go obsługują.
                if (_def != null && _def.MaWykresPunktowy) comboWykresRodzaj.Items.Add(new PozycjaWykresu { Rodzaj = BI.Dane.EWykres.Punktowy, Nazwa = "punktowy (obrót × marża %)" });
                comboWykresRodzaj.SelectedIndex = 0;
            }
            finally { _wypelnianie = false; }
        }

        /// <summary>
        /// The user's explicit choice wins. Otherwise the definition's default is used, overridden
        /// by Pareto when the result table has an "skum" column; a remaining Domyslny becomes
        /// Slupkowy. Example: no choice, default Liniowy and "skum" present give Pareto.
        /// </summary>
        private BI.Dane.EWykres RodzajWykresu()
        {
            if (comboWykresRodzaj.SelectedItem is PozycjaWykresu pw && pw.Rodzaj != BI.Dane.EWykres.Domyslny) return pw.Rodzaj;
            var praw = _def != null ? _def.DomyslnyWykres : BI.Dane.EWykres.Slupkowy;
            // raport ma udział skumulowany (skum) → domyślnie Pareto, gdy użytkownik nie wybierze inaczej
            if (_wynik != null && _wynik.Tabela.Columns.Contains("skum")) praw = BI.Dane.EWykres.Pareto;
            return praw == BI.Dane.EWykres.Domyslny ? BI.Dane.EWykres.Slupkowy : praw;
        }

        private void comboWykresRodzaj_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Redraws only the chart, from the shown result; with no result there is nothing to
            // draw.
            if (_wypelnianie || _wynik == null) return;
            PokazWykres();
        }

        private void splitterWykres_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            // Heights of 40 or less are not stored, so collapsing the row by dragging does not
            // become the default for later reports.
            if (rowWykres.ActualHeight > 40) _wysokoscWykresu = rowWykres.ActualHeight; // zapamiętana dla kolejnych raportów
            PrzeliczSlupkiPoziome();
        }

        // słupki poziome: liczba słupków zależy od wysokości wykresu — po zmianie wysokości wykres rysowany jest ponownie, gdy ta liczba się zmienia
        private void PrzeliczSlupkiPoziome()
        {
            // Runs only for horizontal bars with a drawn chart. The check runs again inside the
            // callback, which comes at Background priority, after layout has set
            // chart.ActualHeight. No redraw happens when the count already matches, or when every
            // row is shown and more would fit. Example: limit 12, shown 8, remaining 0 means no
            // redraw; shown 10, remaining 5 means a redraw.
            if (_opisWykresu == null || _wynik == null || RodzajWykresu() != EWykres.SlupkowyPoziomy) return;
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_opisWykresu == null || _wynik == null || RodzajWykresu() != EWykres.SlupkowyPoziomy) return;
                int grupy = Wykres.LimitSlupkow(EWykres.SlupkowyPoziomy, chart.ActualHeight);
                if (_opisWykresu.Pokazane == grupy || (_opisWykresu.Pozostale == 0 && _opisWykresu.Pokazane < grupy)) return;
                PokazWykres();
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Draws the chart for the current result, measure and narrowing. It is hidden when the
        /// toggle is off, there is no result, the result carries an empty-state message, or a
        /// Rejestr has no dimension columns. Drawing errors are logged and shown inside the chart
        /// area, so the grid is not affected.
        /// </summary>
        private void PokazWykres()
        {
            if (toggleWykres.IsChecked != true || _wynik == null || _wynik.KomunikatPusto != null
                || (_def != null && _def.Rodzaj == ERodzajRaportu.Rejestr && _wynik.KolumnyWymiarow.Count == 0)) { UkryjWykres(true); return; }
            UkryjWykres(false);

            var miara = (comboMiara.SelectedItem as PozycjaMiary)?.Id;
            // An empty measure choice falls back to the result's chart measure, then to the
            // definition's.
            if (string.IsNullOrEmpty(miara)) miara = _wynik.MiaraWykresu ?? _def.MiaraWykresu;
            // druga seria: marża %, gdy jest w tabeli raportu analitycznego
            string miara2 = _def.Rodzaj == ERodzajRaportu.Analityczny && _wynik.Tabela.Columns.Contains("marza_proc") && miara != "marza_proc" ? "marza_proc" : null;
            var wykres = RodzajWykresu();
            if (wykres == BI.Dane.EWykres.Pareto && !_wynik.Tabela.Columns.Contains("skum")) wykres = BI.Dane.EWykres.Slupkowy; // bez udziału skumulowanego Pareto nie ma sensu
            try
            {
                _opisWykresu = Wykres.Zbuduj(chart, pie, _wynik, wykres, miara,
                    wykres == BI.Dane.EWykres.Pareto ? null : miara2, _wykresWiersze);
                textBlockWykresPusty.Text = "Brak danych do wykresu";
                // The "no data" text shows when the description lists no rows drawn.
                textBlockWykresPusty.Visibility = _opisWykresu.Wiersze.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                // legenda z serii widocznego wykresu
                Legenda.Zbuduj(panelLegenda, pie.Visibility == Visibility.Visible ? pie.Series : chart.Series, _ukryteSerie);
                textBlockWykresZakres.Inlines.Clear();
                // The caption has three forms: narrowed to a group with a link back, grouped with
                // a hint to expand, or a plain measure caption that says how many rows were left
                // out.
                if (_wykresWiersze != null)
                {
                    textBlockWykresZakres.Inlines.Add(new System.Windows.Documents.Run("Wykres: ") { Foreground = System.Windows.Media.Brushes.Gray });
                    textBlockWykresZakres.Inlines.Add(new System.Windows.Documents.Run(_wykresZakresOpis) { FontWeight = FontWeights.Bold });
                    textBlockWykresZakres.Inlines.Add(new System.Windows.Documents.Run("  (" + _wykresWiersze.Count.ToString("N0", CultureInfo.CurrentCulture) + " wierszy grupy)   ") { Foreground = System.Windows.Media.Brushes.Gray });
                    var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("pokaż cały raport")) { ToolTip = "Wykres znów dla wszystkich wierszy" };
                    link.Click += linkWykresWszystko_Click;
                    textBlockWykresZakres.Inlines.Add(link);
                }
                else if (_poziomyGrup > 0)
                    textBlockWykresZakres.Inlines.Add(new System.Windows.Documents.Run("Wykres: cały raport (pierwsze " + _opisWykresu.Pokazane.ToString("N0", CultureInfo.CurrentCulture) + " wierszy) — rozwiń grupę w tabeli, aby zobaczyć tylko ją") { Foreground = System.Windows.Media.Brushes.Gray });
                else
                {
                    // The caption uses the column header of the measure when the result has one,
                    // and otherwise the raw measure name.
                    string miaraNazwa = _opisWykresu.Miara == null ? null : (_wynik.Kolumny.FirstOrDefault(k => k.Nazwa == _opisWykresu.Miara)?.Naglowek ?? _opisWykresu.Miara);
                    textBlockWykresZakres.Inlines.Add(new System.Windows.Documents.Run(miaraNazwa == null ? "" : "Wykres: " + miaraNazwa) { Foreground = System.Windows.Media.Brushes.Gray });
                    if (_opisWykresu.Pozostale > 0)
                        textBlockWykresZakres.Inlines.Add(new System.Windows.Documents.Run(" — na wykresie pierwsze " + _opisWykresu.Pokazane.ToString("N0", CultureInfo.CurrentCulture) + " wierszy tabeli, pozostałe " + _opisWykresu.Pozostale.ToString("N0", CultureInfo.CurrentCulture) + (wykres == BI.Dane.EWykres.Pareto || wykres == BI.Dane.EWykres.Kolowy ? " zsumowane w „pozostałe”" : " tylko w tabeli") + (wykres == BI.Dane.EWykres.SlupkowyPoziomy ? "; wyższy wykres = więcej słupków" : "")) { Foreground = System.Windows.Media.Brushes.Gray });
                }
            }
            catch (Exception ex)
            {
                Loguj("Wykres: " + ex, ERodzajInfo.Ostrzezenie);
                textBlockWykresPusty.Text = "Nie udało się narysować wykresu (szczegóły w logu)";
                textBlockWykresPusty.Visibility = Visibility.Visible;
            }
        }

        private void UkryjWykres(bool ukryj)
        {
            // When shown, the row gets the stored or derived height, so toggling the chart back on
            // restores its size.
            borderWykres.Visibility = ukryj ? Visibility.Collapsed : Visibility.Visible;
            splitterWykres.Visibility = ukryj ? Visibility.Collapsed : Visibility.Visible;
            rowWykres.Height = ukryj ? new GridLength(0) : new GridLength(WysokoscWykresu());
        }

        private void toggleWykres_Changed(object sender, RoutedEventArgs e)
        {
            // The toggle can fire while the XAML loads, before these elements are assigned.
            if (borderWykres == null || splitterWykres == null) return; // podczas wczytywania XAML-a
            // With a result the chart is redrawn, which also sorts out visibility; without one
            // only visibility changes.
            if (_wynik != null) PokazWykres();
            else UkryjWykres(toggleWykres.IsChecked != true);
        }

        // ---------- przyciski ----------

        private void buttonWroc_Click(object sender, RoutedEventArgs e)
        {
            // Cancels work and clears the view first, then tells the owner to leave this screen.
            Zamknij();
            Zamknieto?.Invoke(this, EventArgs.Empty);
        }

        private void buttonOdswiez_Click(object sender, RoutedEventArgs e) { _ = UruchomAsync(); }

        private void buttonAnuluj_Click(object sender, RoutedEventArgs e)
        {
            // Cancels the running query. UruchomAsync then reports "Anulowano" when the engine
            // stops with OperationCanceledException.
            try { _cts?.Cancel(); } catch { }
            textBlockLadowanie.Text = "Przerywanie zapytania…";
        }

        private void buttonInfo_Click(object sender, RoutedEventArgs e)
        {
            if (_def == null) return;
            borderObjasnienie.Visibility = borderObjasnienie.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        private void buttonLogi_Click(object sender, RoutedEventArgs e)
        {
            // The folder is created first so opening it does not fail when nothing has been logged
            // yet; a failure to create it is ignored.
            try { System.IO.Directory.CreateDirectory(UstawieniaGlobalne.SciezkaLogow); } catch { }
            FunkcjeUI.OtworzAdres(UstawieniaGlobalne.SciezkaLogow);
        }

        private void buttonEksport_Click(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // Opens the button's context menu below it on a left click.
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }

        private string NazwaPliku(string rozszerzenie)
        {
            string baza = _def.Id + " " + _def.Nazwa;
            // Characters invalid in file names become "_". Example: Id "X-01" and name "A/B" give
            // "X-01 A_B " followed by the timestamp and extension.
            foreach (char c in System.IO.Path.GetInvalidFileNameChars()) baza = baza.Replace(c, '_');
            return baza + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + rozszerzenie;
        }

        /// <summary>Sprawdza, czy jest policzony wynik do eksportu; jeśli nie — pokazuje komunikat i zwraca false.</summary>
        private bool WynikDoEksportu()
        {
            // Export needs a computed result. A result with an empty-state message was never
            // computed, so its message is shown instead.
            if (_wynik == null) { MessageBox.Show(Window.GetWindow(this), "Najpierw wykonaj raport.", "Eksport", MessageBoxButton.OK, MessageBoxImage.Information); return false; }
            if (_wynik.KomunikatPusto != null) { MessageBox.Show(Window.GetWindow(this), "Raport nie został policzony, więc nie ma czego eksportować.\n\n" + _wynik.KomunikatPusto, "Eksport", MessageBoxButton.OK, MessageBoxImage.Information); return false; }
            return true;
        }

        private async void menuExcel_Click(object sender, RoutedEventArgs e)
        {
            if (!WynikDoEksportu()) return;
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = NazwaPliku(".xlsx"), Title = "Zapisz raport do Excela" };
            if (!dlg.ShowDialog(Window.GetWindow(this)).GetValueOrDefault()) return;
            // zapis w tle pracuje na wyniku i definicji zapamiętanych w tej chwili
            var wynik = _wynik;
            var def = _def;
            // The subtitle adds the period when there is one, the active entity, the generation
            // time and, in demo mode, the demo reason.
            string podtytul = (wynik.Okres != null ? "Okres: " + wynik.Okres + " · " : "") + "Podmiot: " + MainWindow.PodmiotAktywny?.NazwaPelna + " · wygenerowano " + DateTime.Now.ToString("g", CultureInfo.CurrentCulture)
                              + " · Subiekt GT - Analizy BI" + (Demo.AktywneDla(def) ? " (" + Demo.Powod(def) + ")" : "");
            // The path is read from the dialog inside the lambda, after the dialog has closed.
            await ZapiszPlikAsync(dlg.FileName, () => BI.Dane.Eksport.EksportExcel.Zapisz(dlg.FileName, def.Id + " · " + def.Nazwa, podtytul, wynik, null));
        }

        private async void menuCsv_Click(object sender, RoutedEventArgs e)
        {
            if (!WynikDoEksportu()) return;
            var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = NazwaPliku(".csv"), Title = "Zapisz raport jako CSV" };
            if (!dlg.ShowDialog(Window.GetWindow(this)).GetValueOrDefault()) return;
            // Captured before the await, so a run started meanwhile can't swap the result being
            // written.
            var wynik = _wynik;
            await ZapiszPlikAsync(dlg.FileName, () => BI.Dane.Eksport.EksportCsv.Zapisz(dlg.FileName, wynik, null));
        }

        /// <summary>
        /// Runs the write on the thread pool. On success it updates the status, logs and offers to
        /// open the file; on failure it logs the exception and shows a message.
        /// </summary>
        private async Task ZapiszPlikAsync(string sciezka, Action zapis)
        {
            textBlockStatus.Text = "Zapisywanie pliku…";
            try
            {
                // Exceptions from the writer come back through the await into the catch below.
                await Task.Run(zapis);
                textBlockStatus.Text = "Zapisano: " + sciezka;
                Loguj("Eksport " + _def?.Id + " → " + sciezka);
                if (MessageBox.Show(Window.GetWindow(this), "Zapisano plik:\n" + sciezka + "\n\nOtworzyć go teraz?", "Eksport", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                    FunkcjeUI.OtworzAdres(sciezka);
            }
            catch (Exception ex)
            {
                Loguj("Eksport nieudany: " + ex, ERodzajInfo.Blad);
                MessageBox.Show(Window.GetWindow(this), "Nie udało się zapisać pliku:\n" + sciezka + "\n\n" + ex.Message
                    + "\n\nSprawdź, czy plik nie jest otwarty w Excelu i czy masz prawo zapisu w tym katalogu.", "Eksport", MessageBoxButton.OK, MessageBoxImage.Error);
                textBlockStatus.Text = "";
            }
        }

        // ---------- schowek ----------

        private void menuKopiuj_Click(object sender, RoutedEventArgs e)
        {
            // Copies the whole shown table in the form EksportCsv.DoSchowka produces.
            if (!WynikDoEksportu()) return;
            try
            {
                AnalizyBI.Klasy.Schowek.Skopiuj(BI.Dane.Eksport.EksportCsv.DoSchowka(_wynik));
                textBlockStatus.Text = "Skopiowano " + _wynik.Tabela.Rows.Count + " wierszy do schowka (wklej w Excelu).";
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Nie udało się skopiować do schowka:\n" + ex.Message, "Schowek", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void menuKopiujZaznaczone_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik == null || grid.SelectedItems.Count == 0) return;
            // Clone copies only the schema; ImportRow adds each selected row, in selection order,
            // to the empty copy.
            var tab = _wynik.Tabela.Clone();
            foreach (var sel in grid.SelectedItems.OfType<DataRowView>())
                tab.ImportRow(sel.Row);
            try
            {
                // A minimal result with only table and columns is enough for the clipboard text.
                AnalizyBI.Klasy.Schowek.Skopiuj(BI.Dane.Eksport.EksportCsv.DoSchowka(new WynikRaportu { Tabela = tab, Kolumny = _wynik.Kolumny }));
                textBlockStatus.Text = "Skopiowano " + tab.Rows.Count + " wierszy.";
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "Nie udało się skopiować do schowka:\n" + ex.Message, "Schowek", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---------- presety ----------

        private void buttonPresety_Click(object sender, RoutedEventArgs e)
        {
            // Builds the menu again on every click, so it shows the current list of this report's
            // presets in the active profile.
            if (_def == null) return;
            var menu = new ContextMenu { PlacementTarget = buttonPresety, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // zapisane ustawienia tego raportu w aktywnym profilu, alfabetycznie
            var profil = AnalizyBI.UI_UserSettings.UIManager.Ustawienia.Aktywny;
            // Sorted by name in the current culture, ignoring case.
            var presety = profil.Raporty_Presety.Where(p => p.RaportId == _def.Id).OrderBy(p => p.Nazwa, StringComparer.CurrentCultureIgnoreCase).ToList();
            foreach (var p in presety)
            {
                var it = new MenuItem { Header = p.Nazwa, Tag = p };
                it.Click += (s, a) =>
                {
                    var p2 = (AnalizyBI.UI_UserSettings.PresetRaportu)((MenuItem)s).Tag;
                    if (p2.Parametry != null)
                    {
                        // UstawKontrolki keeps the flag on because it restores the value it found.
                        // finally turns it off, and then the report runs once.
                        _wypelnianie = true;
                        try { UstawKontrolki(p2.Parametry); }
                        finally { _wypelnianie = false; }
                        _ = UruchomAsync();
                    }
                };
                menu.Items.Add(it);
            }
            // The separator and the delete submenu appear only when at least one preset exists.
            if (presety.Count > 0) menu.Items.Add(new Separator());
            var zapisz = new MenuItem { Header = "Zapisz bieżące ustawienia jako…" };
            zapisz.Click += (s, a) => ZapiszPreset();
            menu.Items.Add(zapisz);
            if (presety.Count > 0)
            {
                var usun = new MenuItem { Header = "Usuń zapisany raport" };
                foreach (var p in presety)
                {
                    var it = new MenuItem { Header = p.Nazwa, Tag = p };
                    it.Click += (s, a) =>
                    {
                        var p2 = (AnalizyBI.UI_UserSettings.PresetRaportu)((MenuItem)s).Tag;
                        if (MessageBox.Show(Window.GetWindow(this), "Usunąć zapisany raport „" + p2.Nazwa + "”?", "Zapisane raporty", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                        // The preset is removed from the profile list and the settings are saved
                        // at once; the open menu is not rebuilt.
                        profil.Raporty_Presety.Remove(p2);
                        AnalizyBI.UI_UserSettings.UIManager.Zapisz();
                    };
                    usun.Items.Add(it);
                }
                menu.Items.Add(usun);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Asks for a name; the default is the report name plus today's short date. A blank answer
        /// or cancel stops. A name that matches an existing preset of the same report, ignoring
        /// case, asks before overwriting; overwriting replaces only the parameters. The current
        /// control values are stored and the settings saved.
        /// </summary>
        private void ZapiszPreset()
        {
            string nazwa = ZapytajOTekst("Nazwa zapisanego raportu:", _def.Nazwa + " — " + DateTime.Today.ToString("d", CultureInfo.CurrentCulture));
            if (string.IsNullOrWhiteSpace(nazwa)) return;
            nazwa = nazwa.Trim();
            var profil = AnalizyBI.UI_UserSettings.UIManager.Ustawienia.Aktywny;
            var istniejacy = profil.Raporty_Presety.FirstOrDefault(p => p.RaportId == _def.Id && string.Equals(p.Nazwa, nazwa, StringComparison.CurrentCultureIgnoreCase));
            if (istniejacy != null && MessageBox.Show(Window.GetWindow(this), "Zapisany raport „" + nazwa + "” już istnieje. Nadpisać?", "Zapisane raporty", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            var par = ZbierzParametry();
            if (istniejacy != null) istniejacy.Parametry = par;
            else profil.Raporty_Presety.Add(new AnalizyBI.UI_UserSettings.PresetRaportu { RaportId = _def.Id, Nazwa = nazwa, Parametry = par });
            AnalizyBI.UI_UserSettings.UIManager.Zapisz();
            textBlockStatus.Text = "Zapisano ustawienia raportu jako „" + nazwa + "” (profil " + profil.NazwaProfilu + ").";
        }

        private string ZapytajOTekst(string pytanie, string domyslny)
        {
            var okno = new AnalizyBI.Okna.WprowadzTekstWindow(pytanie, domyslny ?? "") { Owner = Window.GetWindow(this) };
            // Returns null when the dialog is not confirmed, which ZapiszPreset treats as cancel.
            return okno.ShowDialog() == true ? okno.Odpowiedz : null;
        }

        // ---------- ulubione i drążenie ----------

        /// <summary>Ulubione raporty (lista menu Raporty) — trzymane w profilu jako Id raportów; zmienione → przebudowa paneli.</summary>
        public static event Action UlubioneZmienione;

        /// <summary>Ulubione zmienione bez gwiazdki (zmiana profilu) — panele przebudowują się jak po przełączeniu ★.</summary>
        public static void ZglosZmianeUlubionych() => UlubioneZmienione?.Invoke();

        private static bool JestUlubiony(string id)
        {
            var profil = AnalizyBI.UI_UserSettings.UIManager.Ustawienia.Aktywny;
            // With no profile or list the report does not count as a favourite.
            return profil != null && profil.Raporty_Ulubione != null && profil.Raporty_Ulubione.Contains(id);
        }

        /// <summary>
        /// Toggles the report Id in the profile's favourites, creating the list if needed. A save
        /// failure is only logged, and the event still fires so panels rebuild from the in-memory
        /// list.
        /// </summary>
        public static void PrzelaczUlubiony(string id)
        {
            var profil = AnalizyBI.UI_UserSettings.UIManager.Ustawienia.Aktywny;
            if (profil == null) return;
            if (profil.Raporty_Ulubione == null) profil.Raporty_Ulubione = new List<string>();
            if (profil.Raporty_Ulubione.Contains(id)) profil.Raporty_Ulubione.Remove(id);
            else profil.Raporty_Ulubione.Add(id);
            try { AnalizyBI.UI_UserSettings.UIManager.Zapisz(); } catch (Exception ex) { Loguj("Zapis ulubionych nieudany: " + ex, ERodzajInfo.Ostrzezenie); }
            UlubioneZmienione?.Invoke();
        }

        private void OdswiezUlubione()
        {
            // The button text and tooltip follow the favourite state of the open report.
            bool jest = _def != null && JestUlubiony(_def.Id);
            buttonUlubione.Content = jest ? "★ W ulubionych" : "☆ Do ulubionych";
            buttonUlubione.ToolTip = jest
                ? "Kliknij, aby usunąć z ulubionych"
                : "Ulubione raporty są na górze listy raportów każdego modułu (sekcja „★ Ulubione”)";
        }

        private void buttonUlubione_Click(object sender, RoutedEventArgs e)
        {
            if (_def == null) return;
            PrzelaczUlubiony(_def.Id);
            OdswiezUlubione();
        }

        private void grid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double click drills into the selected row; OtworzSzczegoly ignores reports without
            // drill-down.
            if (grid.SelectedItem is DataRowView r) OtworzSzczegoly(r.Row);
        }
        private void menuDrazenie_Click(object sender, RoutedEventArgs e)
        {
            if (grid.SelectedItem is DataRowView r) OtworzSzczegoly(r.Row);
        }

        private void menuKarta_Click(object sender, RoutedEventArgs e)
        {
            // Needs a selected row and a column for the customer dimension. The value is read from
            // its key column when one is given, otherwise from the column itself.
            if (!(grid.SelectedItem is DataRowView r) || !(_wynik?.Kolumny.FirstOrDefault(k => k.WymiarId == "kontrahent") is KolumnaWyniku kolK)) return;
            string klucz = kolK.KolumnaKlucza ?? kolK.Nazwa;
            object wartosc = r.Row.Table.Columns.Contains(klucz) ? r.Row[klucz] : null;
            string txt = wartosc == null || wartosc == DBNull.Value ? "" : Convert.ToString(wartosc, CultureInfo.InvariantCulture).Trim();
            // A numeric key becomes "#" plus the number. Example: 42 gives "#42", and a single
            // digit 7 gives "#7", which passes the length check.
            if (int.TryParse(txt, NumberStyles.Integer, CultureInfo.InvariantCulture, out int kid)) txt = "#" + kid;
            // Values shorter than two characters, including an empty one, or "(brak)" don't point
            // to one customer, so the user is told and nothing opens.
            if (txt.Length < 2 || txt == "(brak)") { MessageBox.Show(Window.GetWindow(this), "Ten wiersz nie wskazuje jednego kontrahenta (np. paragon bez kontrahenta).", "Karta klienta", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            // The KH-09 report opens for the current month with no comparison and the customer
            // text filter set.
            var par = new ParametryRaportu { Preset = EPresetOkresu.Miesiac, Porownanie = EPorownanie.Brak };
            var okres = Okres.ZPresetu(par.Preset, DateTime.Today);
            par.OkresOd = okres.Od; par.OkresDo = okres.DoWlacznie;
            par.Filtr("kontrahent_txt").Tekst = txt;
            UstawieniaGlobalne.MainWindowRef?.OtworzRaport("KH-09", par);
        }

        private void menuHistoriaCeny_Click(object sender, RoutedEventArgs e)
        {
            if (!(grid.SelectedItem is DataRowView r)) return;
            // Kolumna towaru łączy symbol i nazwę separatorem „ · ” — do filtru bierzemy sam symbol.
            var kolT = _wynik?.Kolumny.FirstOrDefault(k => k.WymiarId == "towar" && k.KolumnaKlucza != null) ?? _wynik?.Kolumny.FirstOrDefault(k => k.WymiarId == "towar");
            if (kolT == null) return;
            string txt = r.Row.Table.Columns.Contains(kolT.Nazwa) && !(r.Row[kolT.Nazwa] is DBNull) ? Convert.ToString(r.Row[kolT.Nazwa], CultureInfo.InvariantCulture) : "";
            int sep = txt.IndexOf(" · ", StringComparison.Ordinal);
            // Example: "ABC-1 · Śruba" gives "ABC-1"; text without the separator is used whole
            // after trimming.
            string symbol = (sep > 0 ? txt.Substring(0, sep) : txt).Trim();
            if (symbol.Length == 0 || symbol == "(brak)") { MessageBox.Show(Window.GetWindow(this), "Ten wiersz nie wskazuje jednego towaru z symbolem.", "Historia ceny zakupu", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            var def = BI.Dane.KatalogRaportow.Znajdz("ZAK-06");
            var par = new ParametryRaportu { Preset = EPresetOkresu.Miesiac, Porownanie = EPorownanie.Brak, Wymiary = new List<string>(def.DomyslneWymiary) };
            var okres = Okres.ZPresetu(par.Preset, DateTime.Today);
            par.OkresOd = okres.Od; par.OkresDo = okres.DoWlacznie;
            // The "=" prefix asks for an exact symbol match, as the comment says.
            par.Filtr("towar_txt").Tekst = "=" + symbol; // dokładne dopasowanie do symbolu
            UstawieniaGlobalne.MainWindowRef?.OtworzRaport("ZAK-06", par);
        }

        /// <summary>Kliknięcie słupka lub wycinka koła — szczegóły dokumentów z wiersza raportu, którego to słupek.</summary>
        private void chart_DataPointerDown(LiveChartsCore.Kernel.Sketches.IChartView chartView, System.Collections.Generic.IEnumerable<LiveChartsCore.Kernel.ChartPoint> points)
        {
            // Maps a clicked point back to a table row and opens its details. Points that carry a
            // row index use it directly. Other points use their index in _opisWykresu.Wiersze,
            // where a null entry stands for the "pozostałe" group and opens nothing. Opening is
            // deferred with BeginInvoke, so the window opens after the chart's pointer handling
            // ends.
            if (_opisWykresu == null || _wynik == null) return;
            var pierwszy = points != null ? System.Linq.Enumerable.FirstOrDefault(points) : null;
            if (pierwszy == null) return;
            // punkty niosące numer wiersza wskazują go wprost
            if (pierwszy.Context.DataSource is Wykres.Punkt punkt)
            {
                if (punkt.Wiersz >= 0 && punkt.Wiersz < _wynik.Tabela.Rows.Count) Dispatcher.BeginInvoke((Action)(() => OtworzSzczegoly(_wynik.Tabela.Rows[punkt.Wiersz])));
                return;
            }
            int i = pierwszy.Index;
            if (i < 0 || i >= _opisWykresu.Wiersze.Count) return;
            int? idx = _opisWykresu.Wiersze[i]; // grupa „pozostałe” (zsumowane) nie ma jednego wiersza — szczegółów nie ma
            if (idx.HasValue && idx.Value >= 0 && idx.Value < _wynik.Tabela.Rows.Count)
                Dispatcher.BeginInvoke((Action)(() => OtworzSzczegoly(_wynik.Tabela.Rows[idx.Value])));
        }

        private void OtworzSzczegoly(DataRow wiersz)
        {
            // Nothing happens without a drill-down kind or a row.
            if (_def == null || _def.Drazenie == EDrazenie.Brak || wiersz == null) return;
            // In demo mode only the first three table rows (indexes 0, 1 and 2) can be drilled
            // into; other rows show the demo message.
            if (Demo.AktywneDla(_def) && _wynik != null && _wynik.Tabela.Rows.IndexOf(wiersz) >= 3)
            { MessageBox.Show(Window.GetWindow(this), Demo.Powod(_def) + " — szczegóły są dostępne dla pierwszych trzech wierszy.", "Wersja demo", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            if (_def.Rodzaj == ERodzajRaportu.Rejestr)
            {
                // Rejestr drąży do tego samego dokumentu/spłaty/towaru, skąd wiersz pochodzi — nie do osobnych pozycji.
                SzczegolyWindow okno = null;
                // Keys are checked in order: document, then settlement, then item. The first
                // non-null one decides the window, and a row with none of them opens nothing.
                if (wiersz.Table.Columns.Contains("dok_id") && wiersz["dok_id"] != DBNull.Value)
                {
                    int dokId = Convert.ToInt32(wiersz["dok_id"], CultureInfo.InvariantCulture);
                    string nr = wiersz.Table.Columns.Contains("numer") ? Convert.ToString(wiersz["numer"]) : dokId.ToString(CultureInfo.InvariantCulture);
                    okno = new SzczegolyWindow("Pozycje dokumentu " + nr,
                        (c, ct) => BI.Dane.Raporty.Drazenie.PozycjeDokumentu(dokId, c, ct), _slowniki, _def);
                }
                else if (wiersz.Table.Columns.Contains("nzf_id") && wiersz["nzf_id"] != DBNull.Value)
                {
                    int nzfId = Convert.ToInt32(wiersz["nzf_id"], CultureInfo.InvariantCulture);
                    okno = new SzczegolyWindow("Spłaty rozrachunku " + (wiersz.Table.Columns.Contains("numer") ? Convert.ToString(wiersz["numer"]) : ""),
                        (c, ct) => BI.Dane.Raporty.Drazenie.SplatyRozrachunku(nzfId, c, ct), _slowniki, _def);
                }
                else if (wiersz.Table.Columns.Contains("tw_id") && wiersz["tw_id"] != DBNull.Value)
                {
                    int twId = Convert.ToInt32(wiersz["tw_id"], CultureInfo.InvariantCulture);
                    okno = new SzczegolyWindow("Dostawy towaru " + (wiersz.Table.Columns.Contains("nazwa") ? Convert.ToString(wiersz["nazwa"]) : ""),
                        (c, ct) => BI.Dane.Raporty.Drazenie.DostawyTowaru(twId, c, ct), _slowniki, _def);
                }
                // The register window opens without blocking, with a fixed 900 by 480 size.
                if (okno != null) { okno.Owner = Window.GetWindow(this); okno.Width = 900; okno.Height = 480; okno.Show(); }
                return;
            }
            // The title lists the row's dimension values; with no dimension columns it reads "cały
            // raport".
            string opis = string.Join(" · ", _wynik.KolumnyWymiarow.Select(k => Convert.ToString(wiersz[k.Nazwa], CultureInfo.CurrentCulture)));
            // The details window gets the parameters read from the controls now, together with the
            // shown result and the row.
            var okno2 = new SzczegolyWindow(_def, ZbierzParametry(), _wynik, wiersz, _slowniki) { Owner = Window.GetWindow(this), Title = _def.Id + " — szczegóły: " + (string.IsNullOrEmpty(opis) ? "cały raport" : opis) };
            okno2.Show();
        }

        // ---------- log ----------

        private static void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            try
            {
                new AnalizyBI.Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj(wiadomosc, rodzaj);
            }
            catch { }
        }
    }
}
