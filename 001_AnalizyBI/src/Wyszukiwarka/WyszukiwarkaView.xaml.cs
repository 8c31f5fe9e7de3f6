/*
 * A report search box with a popup result list. Every text change runs
 * WyszukiwarkaRaportow.Szukaj, which rebuilds _wyniki, the list, the header text and the example
 * buttons. Pokaz also opens the popup, and Zamknij closes it when the owner window deactivates,
 * moves or resizes, when the user clicks outside, or when focus is lost. Picking a result with
 * Enter or a mouse click closes the popup and raises RaportWybrany. A non-blank query with no
 * results is logged after 2 s without change, or at once when focus is lost.
 */
using BI.Dane;
using BI.Dane.Raporty;
using BI.Dane.Wyszukiwarka;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AnalizyBI.Wyszukiwarka
{
    public partial class WyszukiwarkaView
    {
        /// <summary>
        /// Wybranie raportu z listy wyników.
        /// </summary>
        public event Action<DefinicjaRaportu> RaportWybrany;

        /// <summary>
        /// The popup is as wide as the text box but never narrower than this. A 300 px box gives
        /// 640, and an 800 px box gives 800.
        /// </summary>
        private const double MinSzerokoscListy = 640;
        /// <summary>Skok PageUp/PageDown po wynikach.</summary>
        private const int KrokStrony = 5;

        /// <summary>
        /// Found on the first Loaded event in which the control sits in a window. It stays null
        /// until then.
        /// </summary>
        private Window _okno;
        /// <summary>
        /// Holds the results of the last search. The list's ItemsSource and selection index refer
        /// to it, so navigation and no-result logging rely on it.
        /// </summary>
        private List<WynikWyszukiwania> _wyniki = new List<WynikWyszukiwania>();
        // Zapytanie bez wyników zapisywane po 2 s bez zmian w polu.
        private readonly LogBezWynikow _logBezWynikow = new LogBezWynikow(UstawieniaGlobalne.SciezkaLogow);
        /// <summary>
        /// Szukaj restarts it on every change and ZapiszBezWynikow stops it, so each pause logs at
        /// most once.
        /// </summary>
        private readonly DispatcherTimer _timerBezWynikow = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };

        // Klikalne przykłady pod wynikami
        private static readonly string[] Przyklady = new string[]
        {
            "kto nam nie zapłacił",
            "co zamówić",
            "marża na klientach",
            "martwy towar",
            "WZ bez faktury",
            "TOW-01"
        };

        public WyszukiwarkaView()
        {
            InitializeComponent();

            foreach (var tekst in Przyklady)
                panelPrzyklady.Children.Add(UtworzPrzyklad(tekst));

            // Okno właściciela poznajemy dopiero po załadowaniu kontrolki
            Loaded += (s, e) => PodepnijOkno();
            // The tick fires only after 2 s with no restart.
            _timerBezWynikow.Tick += (s, e) => ZapiszBezWynikow();
        }

        private void ZapiszBezWynikow()
        {
            // Stopping first keeps the timer from ticking again after a save triggered by focus
            // loss.
            _timerBezWynikow.Stop();
            // Results may have appeared, or the text may have been blanked, since the timer
            // started.
            if (_wyniki.Count > 0 || string.IsNullOrWhiteSpace(textSzukaj.Text))
                return;

            // An empty string is passed when no entity is active.
            var baza = MainWindow.PodmiotAktywny != null ? MainWindow.PodmiotAktywny.Baza : "";
            // A false result is reported only when OstatniBlad is set. A false result without an
            // error is not written to the "raporty" log.
            if (!_logBezWynikow.Zapisz(textSzukaj.Text, baza) && _logBezWynikow.OstatniBlad != null)
                new Serwis.PlikLog(UstawieniaGlobalne.SciezkaLogow, "raporty").Loguj(
                    "Wyszukiwarka: nie udało się zapisać zapytania bez wyników do " +
                    _logBezWynikow.Sciezka + ": " + _logBezWynikow.OstatniBlad, ERodzajInfo.Ostrzezenie);
        }

        /// <summary>Bez focusu: ustawia focus; z focusem: zaznacza tekst i pokazuje listę.</summary>
        public void Aktywuj()
        {
            // Focus raises GotKeyboardFocus, which selects the text and opens the list itself, so
            // returning avoids doing that twice.
            if (!textSzukaj.IsKeyboardFocused)
            {
                textSzukaj.Focus();
                return;
            }
            textSzukaj.SelectAll();
            Pokaz();
        }

        private void PodepnijOkno()
        {
            // Loaded can fire repeatedly, and this check keeps the handlers below from being
            // attached more than once.
            if (_okno != null)
                return;

            _okno = Window.GetWindow(this);
            // Outside a window there is nothing to attach to, and the next Loaded tries again.
            if (_okno == null)
                return;

            // Dezaktywacja, przesunięcie lub zmiana rozmiaru okna zwija listę;
            // kliknięcie w oknie poza polem i listą również ją zwija.
            _okno.Deactivated += (s, e) => Zamknij();
            _okno.LocationChanged += (s, e) => Zamknij();
            _okno.SizeChanged += (s, e) => Zamknij();
            _okno.PreviewMouseDown += (s, e) =>
            {
                if (!IsMouseOver && !ramkaPopup.IsMouseOver)
                    Zamknij();
            };
        }

        /// <summary>
        /// Setting Text raises TextChanged and so runs a search. Focus then opens the list through
        /// GotKeyboardFocus if the box had no focus.
        /// </summary>
        private Button UtworzPrzyklad(string tekst)
        {
            var b = new Button
            {
                Content = tekst,
                Style = (Style)FindResource("przyklad"),
                ToolTip = "Wpisz „" + tekst + "” w pole wyszukiwania"
            };
            b.Click += (s, e) =>
            {
                textSzukaj.Text = tekst;
                textSzukaj.CaretIndex = tekst.Length;
                textSzukaj.Focus();
            };
            return b;
        }

        private void Szukaj()
        {
            var filtr = textSzukaj.Text;
            var pusto = string.IsNullOrWhiteSpace(filtr);

            // The hint depends on length 0, while pusto also treats whitespace as empty. For "   "
            // the hint is hidden, but the empty-query header is shown.
            textPodpowiedz.Visibility = filtr.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            buttonWyczysc.Visibility = filtr.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            _wyniki = WyszukiwarkaRaportow.Szukaj(filtr);

            listaWynikow.ItemsSource = _wyniki;
            // Preselecting the first result lets Enter open it without using the arrows.
            listaWynikow.SelectedIndex = _wyniki.Count > 0 ? 0 : -1;
            if (_wyniki.Count > 0)
                listaWynikow.ScrollIntoView(_wyniki[0]);

            listaWynikow.Visibility = _wyniki.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            panelPrzyklady.Visibility = _wyniki.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Stopping first makes the 2 s count from the latest change. Blank queries and queries
            // with results never start the timer.
            _timerBezWynikow.Stop();
            if (!pusto && _wyniki.Count == 0)
                _timerBezWynikow.Start();

            if (pusto)
                textNaglowek.Text = "Wpisz, czego szukasz: nazwę raportu, symbol (np. TOW-04) albo " +
                                    "pytanie. Szukamy we wszystkich zakładkach — po nazwach, opisach, " +
                                    "kolumnach i słowach potocznych. Przykłady:";
            else if (_wyniki.Count == 0)
                textNaglowek.Text = "Nie znaleziono raportu dla „" + filtr.Trim() +
                                    "”. Spróbuj innego słowa (np. sprzedaż, marża, dłużnicy, stany, " +
                                    "zamówienia) albo jednego z przykładów:";
            else
                textNaglowek.Text = "Znaleziono " +
                    BI.Dane.Raporty.Pulpit.Licz(_wyniki.Count, "raport", "raporty", "raportów") +
                    " we wszystkich zakładkach:";
        }

        private void Pokaz()
        {
            Szukaj();
            // Recomputed on each show, so it follows the current width of the text box.
            ramkaPopup.Width = Math.Max(textSzukaj.ActualWidth, MinSzerokoscListy);
            popup.IsOpen = true;
        }

        private void Zamknij()
        {
            popup.IsOpen = false;
        }

        private void Otworz(WynikWyszukiwania wynik)
        {
            if (wynik == null)
                return;

            // The popup is closed before the event is raised, so a handler sees it already closed.
            Zamknij();
            RaportWybrany?.Invoke(wynik.Raport);
        }

        private void PrzesunZaznaczenie(int krok)
        {
            // When the list is closed, the first navigation key only opens it and does not move
            // the selection.
            if (!popup.IsOpen)
            {
                Pokaz();
                return;
            }
            if (_wyniki.Count == 0)
                return;

            // The index is clamped to the result range. With 12 results, index 9 plus PageDown (5)
            // gives 14, clamped to 11. With no selection, -1 plus Down gives 0.
            int poz = Math.Max(0, Math.Min(_wyniki.Count - 1, listaWynikow.SelectedIndex + krok));
            listaWynikow.SelectedIndex = poz;
            listaWynikow.ScrollIntoView(_wyniki[poz]);
        }

        // ─── Zdarzenia ─────────────────────────────────────────────────────

        private void textSzukaj_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Wpisywanie z klawiatury otwiera listę; czyszczenie przyciskiem tylko odświeża wyniki
            if (textSzukaj.IsKeyboardFocused)
                Pokaz();
            else
                Szukaj();
        }

        /// <summary>
        /// Only the listed keys are consumed. The default case returns, so other keys still reach
        /// the text box.
        /// </summary>
        private void textSzukaj_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Down:
                    PrzesunZaznaczenie(1);
                    break;
                case Key.Up:
                    PrzesunZaznaczenie(-1);
                    break;
                case Key.PageDown:
                    PrzesunZaznaczenie(KrokStrony);
                    break;
                case Key.PageUp:
                    PrzesunZaznaczenie(-KrokStrony);
                    break;
                case Key.Enter:
                    // While the list is closed, null is passed and Otworz ignores it.
                    Otworz(popup.IsOpen ? listaWynikow.SelectedItem as WynikWyszukiwania : null);
                    break;
                case Key.Escape:
                    // Esc na otwartej liście zwija ją; Esc bez listy czyści pole
                    if (popup.IsOpen)
                        Zamknij();
                    else
                        textSzukaj.Clear();
                    // Clear raises TextChanged, so the results refresh.
                    break;
                default:
                    return;
            }
            // Marking the key handled stops the text box from also moving the caret or acting on
            // Enter.
            e.Handled = true;
        }

        private void textSzukaj_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Klik w pole bez focusu tylko ustawia focus — zaznaczenie tekstu i lista w GotKeyboardFocus.
            if (textSzukaj.IsKeyboardFocusWithin)
                return;
            // Marking the click handled keeps the mouse from placing the caret, which would undo
            // the select-all done in GotKeyboardFocus.
            textSzukaj.Focus();
            e.Handled = true;
        }

        private void textSzukaj_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            textSzukaj.SelectAll();
            Pokaz();
        }

        private void textSzukaj_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Utrata focusu zapisuje zapytanie bez wyników od razu, bez czekania na timer
            ZapiszBezWynikow();
            // The popup closes after the pending query has been handled.
            Zamknij();
        }

        private void buttonWyczysc_Click(object sender, RoutedEventArgs e)
        {
            textSzukaj.Clear();
            // Focusing again opens the list through GotKeyboardFocus.
            textSzukaj.Focus();
        }

        /// <summary>
        /// Mouse-up is used because the click may land on a template element inside the item rather
        /// than on the item itself.
        /// </summary>
        private void listaWynikow_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Pozycję listy szukamy w drzewie nad klikniętym elementem.
            if (Pozycja(e.OriginalSource as DependencyObject) is ListBoxItem item)
                Otworz(item.DataContext as WynikWyszukiwania);
        }

        /// <summary>
        /// Walks up the tree, using the visual parent for Visual objects and the logical parent
        /// otherwise, since content elements such as Run are not Visuals. It returns null when no
        /// ListBoxItem lies above the element, for example on a scrollbar.
        /// </summary>
        private static ListBoxItem Pozycja(DependencyObject d)
        {
            while (d != null && !(d is ListBoxItem))
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            return d as ListBoxItem;
        }
    }
}
