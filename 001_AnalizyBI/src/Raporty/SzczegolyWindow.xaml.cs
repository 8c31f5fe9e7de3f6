/*
 * Shows one drill-down result in its own window: a constructor picks the query, Wykonaj runs it on
 * a worker thread, fills the grid and totals, and chooses from the result's id columns what a
 * double-click opens. grid_MouseDoubleClick reads that id from the selected row and opens another
 * SzczegolyWindow with a query bound to it, so windows chain one level per click, each owned by
 * the one that opened it. _wynik holds the loaded result; the export, CSV and clipboard handlers
 * read it and do nothing until it is set. Closing the window cancels the shared token, so a result
 * that arrives later is dropped.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AnalizyBI.Klasy;
using AnalizyBI.Serwis;
using AnalizyBI.UI_UserSettings;
using BI.Dane;
using BI.Dane.Eksport;
using BI.Dane.Raporty;
using Microsoft.Win32;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Okienko drążenia: sama tabela z sumami, dalsze drążenie dwuklikiem,
    /// eksport do Excela i CSV oraz kopiowanie do schowka.
    /// </summary>
    public partial class SzczegolyWindow : Window
    {
        /// <summary>
        /// One token for the window's query; it is passed to the worker and to the query itself,
        /// and cancelled in Window_Closing.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Stays null until a query succeeds, which is why every handler that reads it checks for
        /// null first.
        /// </summary>
        private WynikRaportu? _wynik;
        /// <summary>
        /// Base name for exported files; NazwaPliku replaces any characters that are not allowed in
        /// file names.
        /// </summary>
        private readonly string _tytulPliku;
        private readonly DefinicjaRaportu _def;
        /// <summary>
        /// Decides which query a double-click runs; Brak turns off double-click drilling and the
        /// clickable row style.
        /// </summary>
        private EDrazenie _dalej = EDrazenie.Brak;

        /// <summary>
        /// Drążenie wiersza raportu: szczegóły wyliczane na podstawie definicji,
        /// parametrów i wartości z wiersza.
        /// </summary>
        public SzczegolyWindow(DefinicjaRaportu def, ParametryRaportu par, WynikRaportu wynikRaportu,
                               DataRow wiersz, SlownikiPodmiotu? slowniki)
        {
            InitializeComponent();
            _def = def;
            // For example, a definition with Id R7 gives the base name "R7 szczegoly".
            _tytulPliku = def.Id + " szczegoly";
            textBlockOpis.Text = "Dwuklik na wierszu pokazuje pozycje dokumentu (albo dostawy / spłaty).";
            var ctx = Kontekst(slowniki);
            // Wykonaj is async void, so the constructor returns and the window can open while
            // Drazenie.Lista is still running with the clicked row's values.
            Wykonaj(() => Drazenie.Lista(def, par, wynikRaportu, wiersz, ctx, _cts.Token), EDrazenie.PozycjeDokumentu);
        }

        /// <summary>Drążenie dowolną kwerendą. Tytuł i treść podaje kod z okna nadrzędnego.</summary>
        public SzczegolyWindow(string tytul,
            Func<KontekstRaportu, CancellationToken, WynikRaportu> zapytanie,
            SlownikiPodmiotu? slowniki, DefinicjaRaportu def)
        {
            InitializeComponent();
            _def = def;
            Title = tytul;
            // The base name is fixed whatever the title is, so exports from chained windows differ
            // only in their timestamp.
            _tytulPliku = "szczegoly";
            textBlockOpis.Text = tytul;
            var ctx = Kontekst(slowniki);
            // The context is built on the UI thread before the worker starts, so it holds the
            // connection and settings as they were when the window opened.
            Wykonaj(() => zapytanie(ctx, _cts.Token), EDrazenie.Brak);
        }

        /// <summary>
        /// Combines the active connection, the configured time limit in seconds and today's date at
        /// the moment the window opens.
        /// </summary>
        private static KontekstRaportu Kontekst(SlownikiPodmiotu? slowniki) => new(MainWindow.DanePolaczeniaAktywne, UIManager.Ustawienia.Aktywny.Raporty_LimitCzasuSek)
        {
            Dzis = DateTime.Today,
            Slowniki = slowniki,
            PakietAllInclusive = UstawieniaGlobalne.AllInclusive,
        };

        /// <summary>
        /// All exceptions are caught inside because this method is async void. The overlay covers
        /// the window while the query runs and is hidden in finally on every path, including
        /// cancellation.
        /// </summary>
        private async void Wykonaj(Func<WynikRaportu> praca, EDrazenie dalej)
        {
            _dalej = dalej;
            overlay.Visibility = Visibility.Visible;
            var sw = Stopwatch.StartNew();
            try
            {
                // The token given to Task.Run only stops a task that has not started yet; a
                // running query sees cancellation through the token captured in its lambda.
                var wynik = await Task.Run(praca, _cts.Token);
                // The window was closed while the query ran, so no controls are updated.
                if (_cts.IsCancellationRequested) return;
                // Demo rules are applied before the result is stored or shown, so the grid, the
                // totals, the exports and the row limit all use the same table.
                Demo.Zastosuj(wynik, _def);
                _wynik = wynik;
                Siatka.ZbudujKolumny(grid, wynik, (Style)FindResource("DataGridKomorkaLiczba"));
                grid.ItemsSource = new DataView(wynik.Tabela);
                // An empty table gets no totals line.
                textBlockSumy.Text = wynik.Tabela.Rows.Count > 0
                    ? "Razem:  " + Siatka.TekstSum(wynik.Tabela, wynik.Kolumny, wynik.Tabela.Rows.Cast<DataRow>())
                    : "";
                // For example, 1234 rows in 2345 ms shows as "1 234 wierszy · 2,3 s" under Polish
                // culture, followed by each warning on its own line with a marker.
                textBlockStatus.Text = wynik.Tabela.Rows.Count.ToString("N0", CultureInfo.CurrentCulture)
                                       + " wierszy · " + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0", CultureInfo.CurrentCulture) + " s"
                                       + (wynik.Ostrzezenia.Count > 0 ? "\n" + string.Join("\n", wynik.Ostrzezenia.Select(o => "⚠ " + o)) : "");
                // Wiersze, w których Szczegóły potrafią dalej schodzić.
                if (wynik.Tabela.Columns.Contains("mr_id")) _dalej = EDrazenie.RuchyDostawy;
                else if (wynik.Tabela.Columns.Contains("nzf_id")) _dalej = EDrazenie.SplatyRozrachunku;
                else if (wynik.Tabela.Columns.Contains("dok_id")) _dalej = EDrazenie.PozycjeDokumentu;
                else if (wynik.Tabela.Columns.Contains("tw_id")) _dalej = EDrazenie.DostawyTowaru;
                else _dalej = EDrazenie.Brak;
                // Columns are checked in a fixed order, so a table carrying both mr_id and dok_id
                // drills into delivery movements, not document lines, and one carrying nzf_id and dok_id
                // into payments of the receivable. The drill kind passed by the
                // caller is replaced as soon as a result arrives.
                textBlockOpis.Text = _dalej == EDrazenie.PozycjeDokumentu
                    ? "Dwuklik na dokumencie pokazuje jego pozycje."
                    : _dalej == EDrazenie.RuchyDostawy
                        ? "Dwuklik na dostawie pokazuje każdy ruch z niej: sprzedaż, zwroty, wydania, przesunięcia."
                        : _dalej == EDrazenie.DostawyTowaru
                            ? "Dwuklik na towarze pokazuje dostawy (partie) z pozostałą ilością."
                            : _dalej == EDrazenie.SplatyRozrachunku
                                ? "Dwuklik na rozrachunku pokazuje historię spłat."
                                : "";
                // Wiersz wygląda klikalnie tylko wtedy, gdy można w nim zejść dalej.
                grid.RowStyle    = _dalej != EDrazenie.Brak ? (Style)FindResource("DataGridWierszKlikalny") : null;

                // Removing the handler before adding it keeps exactly one subscription if Wykonaj
                // runs again on this window.
                grid.Sorting -= grid_Sorting;
                grid.Sorting += grid_Sorting;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // A failure while writing the log is ignored so that the error panel is still
                // shown.
                try { new PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj("Szczegóły nieudane: " + ex, ERodzajInfo.Blad); } catch { }
                textBlockBlad.Text = PolaczenieSubiekta.OpiszBlad(ex, MainWindow.DanePolaczeniaAktywne);
                borderBlad.Visibility = Visibility.Visible;
            }
            finally
            {
                overlay.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>Sortowanie tabeli przez Siatka.Sortuj; ostrzeżenia trafiają do logu.</summary>
        private void grid_Sorting(object sender, DataGridSortingEventArgs e)
            => Siatka.Sortuj(grid, e, m =>
            {
                // A failure while writing the log is ignored so that sorting still goes ahead.
                try { new PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj(m, ERodzajInfo.Ostrzezenie); } catch { }
            });

        /// <summary>Dwuklik na wierszu wyniku → pozycje dokumentu / ruchy dostawy / dostawy towaru / spłaty w nowym oknie.</summary>
        private void grid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Drilling needs a selected row, a loaded result and a drill kind.
            if (grid.SelectedItem is not DataRowView drv || _wynik == null || _dalej == EDrazenie.Brak) return;
            // The demo limit uses the row's position in the table as it was loaded, not its place
            // in the current sort order.
            if (Demo.AktywneDla(_def) && _wynik.Tabela.Rows.IndexOf(drv.Row) >= 3)
            { MessageBox.Show(this, Demo.Powod(_def) + " — szczegóły są dostępne dla pierwszych trzech wierszy.", "Wersja demo", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            SzczegolyWindow? okno = null;
            switch (_dalej)
            {
                case EDrazenie.PozycjeDokumentu:
                {
                    // The column is present because _dalej was chosen from it; a null id ends the
                    // handler without opening a window.
                    Object id = drv.Row["dok_id"];
                    if (id == DBNull.Value) return;
                    // Database values are converted with the invariant culture, so the user's
                    // regional settings do not affect the id.
                    int dokId = Convert.ToInt32(id, CultureInfo.InvariantCulture);
                    // The title label uses numer first, then dokument, and falls back to the id.
                    string nr = _wynik.Tabela.Columns.Contains("numer") ? Convert.ToString(drv.Row["numer"])! : _wynik.Tabela.Columns.Contains("dokument") ? Convert.ToString(drv.Row["dokument"])! : dokId.ToString();
                    // The child window gets no dictionaries and this window's definition, so the
                    // same report's demo rules apply all the way down the chain.
                    okno = new SzczegolyWindow("Pozycje dokumentu " + nr, (ctx, ct) => Drazenie.PozycjeDokumentu(dokId, ctx, ct), null, _def);
                    break;
                }
                case EDrazenie.RuchyDostawy:
                {
                    Object id = drv.Row["mr_id"];
                    if (id == DBNull.Value) return;
                    int mrId = Convert.ToInt32(id, CultureInfo.InvariantCulture);
                    // For example, towar "Mąka" and kod "123" give "Mąka · kod 123"; either part
                    // is left out when its column is missing.
                    string opis = (_wynik.Tabela.Columns.Contains("towar") ? Convert.ToString(drv.Row["towar"])! : "")
                                  + (_wynik.Tabela.Columns.Contains("kod") ? " · kod " + Convert.ToString(drv.Row["kod"]) : "");
                    okno = new SzczegolyWindow("Ruchy dostawy " + opis, (ctx, ct) => Drazenie.RuchyDostawy(mrId, ctx, ct), null, _def);
                    break;
                }
                case EDrazenie.DostawyTowaru:
                {
                    Object id = drv.Row["tw_id"];
                    if (id == DBNull.Value) return;
                    int twId = Convert.ToInt32(id, CultureInfo.InvariantCulture);
                    // Uses the product name when there is one, otherwise the id.
                    string naz = _wynik.Tabela.Columns.Contains("nazwa") ? Convert.ToString(drv.Row["nazwa"])! : twId.ToString();
                    okno = new SzczegolyWindow("Dostawy towaru " + naz, (ctx, ct) => Drazenie.DostawyTowaru(twId, ctx, ct), null, _def);
                    break;
                }
                case EDrazenie.SplatyRozrachunku:
                {
                    Object id = drv.Row["nzf_id"];
                    if (id == DBNull.Value) return;
                    int nzfId = Convert.ToInt32(id, CultureInfo.InvariantCulture);
                    string nr = _wynik.Tabela.Columns.Contains("numer") ? Convert.ToString(drv.Row["numer"])! : nzfId.ToString();
                    okno = new SzczegolyWindow("Spłaty rozrachunku " + nr, (ctx, ct) => Drazenie.SplatyRozrachunku(nzfId, ctx, ct), null, _def);
                    break;
                }
            }
            if (okno != null)
            {
                // As an owned window, the child stays above this one and closes with it, and its
                // own Closing handler then cancels its query.
                okno.Owner  = this;
                okno.Width  = 900;
                okno.Height = 480;
                okno.Show();
            }
        }

        /// <summary>
        /// Replaces invalid characters with underscores, then adds the local time to the minute and
        /// the extension; two exports in the same minute suggest the same name.
        /// </summary>
        private string NazwaPliku(string ext)
        {
            string baza = _tytulPliku;
            foreach (char c in Path.GetInvalidFileNameChars()) baza = baza.Replace(c, '_');
            return baza + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + ext;
        }

        private async void buttonExcel_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik == null) return;
            var dlg = new SaveFileDialog { Filter = "Excel (*.xlsx)|*.xlsx", FileName = NazwaPliku(".xlsx") };
            if (dlg.ShowDialog(this) != true) return;
            // The result and title are copied before the worker starts, so the export uses the
            // values from the moment of the click and does not read window properties off the UI
            // thread.
            var wynik = _wynik; string tytul = Title;
            try
            {
                // The footer shows a short date and time in the user's culture; the last argument
                // is left null.
                await Task.Run(() => EksportExcel.Zapisz(dlg.FileName, tytul, "Subiekt GT - Analizy BI · " + DateTime.Now.ToString("g", CultureInfo.CurrentCulture), wynik, null));
                textBlockStatus.Text = "Zapisano: " + dlg.FileName;
            }
            catch (Exception ex) { MessageBox.Show(this, "Nie udało się zapisać pliku:\n" + ex.Message, "Eksport", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private async void buttonCsv_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik == null) return;
            var dlg = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = NazwaPliku(".csv") };
            if (dlg.ShowDialog(this) != true) return;
            // Copied before the worker starts, so the file holds the result from the moment of the
            // click.
            var wynik = _wynik;
            try
            {
                await Task.Run(() => EksportCsv.Zapisz(dlg.FileName, wynik));
                textBlockStatus.Text = "Zapisano: " + dlg.FileName;
            }
            catch (Exception ex) { MessageBox.Show(this, "Nie udało się zapisać pliku:\n" + ex.Message, "Eksport", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void buttonKopiuj_Click(object sender, RoutedEventArgs e)
        {
            if (_wynik == null) return;
            // The copy runs on the UI thread; on failure it writes a warning to the log and tells
            // the user.
            try { Schowek.Skopiuj(EksportCsv.DoSchowka(_wynik)); textBlockStatus.Text = "Skopiowano do schowka."; }
            catch (Exception ex)
            {
                try { new PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj("Schowek: " + ex, ERodzajInfo.Ostrzezenie); } catch { }
                MessageBox.Show(this, "Nie udało się skopiować do schowka (schowek jest zajęty przez inny program). Spróbuj ponownie za chwilę.\n\n" + ex.Message, "Schowek", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling makes a running Wykonaj discard its result; a failure here is ignored so
            // that the window still closes.
            try { _cts.Cancel(); } catch { }
        }
    }
}
