/*
 * Builds the tab for one module and switches it between three views: the report list, the
 * dashboard (pulpitView) and an open report. When the control loads or Modul changes, ZbudujListe
 * fills panelSekcje from KatalogRaportow with a favourites section on top and then one tile row
 * per section; for Pulpit it shows pulpitView instead. A tile click goes through OtworzRaport,
 * which shows either an info panel or raportView, and PokazListe leads back. _zbudowanoDla lets
 * repeated builds be skipped, and _bazaRaportu lets OdswiezBanerPolaczenia close a report whose
 * database has changed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using AnalizyBI.Raporty;
using AnalizyBI.UI_UserSettings;
using BI.Dane;

namespace AnalizyBI.Moduly
{
    /// <summary>
    /// Uniwersalna zakładka modułu (np. Magazyn): pionowa lista raportów pogrupowana w sekcje,
    /// czytana z kodu (KatalogRaportow) — nowy moduł to wpis w kodzie, nie nowy XAML.
    /// </summary>
    public partial class ModulView : UserControl
    {
        /// <summary>
        /// The change callback fires only when the value actually changes, so a control left at the
        /// default Magazyn gets its first list from the Loaded handler rather than from here.
        /// </summary>
        public static readonly DependencyProperty ModulProperty = DependencyProperty.Register(
            nameof(Modul), typeof(EModul), typeof(ModulView),
            new PropertyMetadata(EModul.Magazyn, (d, e) => ((ModulView)d).ZbudujListe()));

        public EModul Modul
        {
            get => (EModul)GetValue(ModulProperty);
            set => SetValue(ModulProperty, value);
        }

        /// <summary>
        /// Holds the module the list was last built for. ZbudujListe returns early while this
        /// equals Modul, so any caller that needs a rebuild for the same module must first set it
        /// to null.
        /// </summary>
        private EModul? _zbudowanoDla;
        /// <summary>
        /// Set in OtworzRaport and compared in OdswiezBanerPolaczenia; it stays null when there is
        /// no connection data.
        /// </summary>
        private string _bazaRaportu;   // "serwer|baza", dla którego otwarto raport — inaczej się zresetuje

        public ModulView()
        {
            InitializeComponent();
            // If the property callback has already built the list for the current Modul, the
            // ZbudujListe call here is a no-op because of the _zbudowanoDla guard.
            Loaded += (s, e) => { ZbudujListe(); OdswiezBanerPolaczenia(); };
            // zmiana zakładki ★ gdziekolwiek (też na pulpicie) odświeża kafelki w tym module:
            RaportView.UlubioneZmienione += () =>
            {
                if (Modul == EModul.Pulpit) return;        // pulpit nie ma listy ulubionych
                _zbudowanoDla = null;                       // wymuś przebudowę niezależnie od Modul
                // When the control is not loaded or the list is hidden behind a report,
                // _zbudowanoDla stays null, so the next PokazListe or Loaded rebuilds with the new
                // stars.
                if (IsLoaded && scrollLista.Visibility == Visibility.Visible) ZbudujListe();
            };
        }

        /// <summary>
        /// Returns false when there are no active settings or no favourites list; otherwise it
        /// matches the exact report id.
        /// </summary>
        private static bool JestUlubiony(string id)
        {
            var u = UIManager.Ustawienia.Aktywny;
            return u != null && u.Raporty_Ulubione != null && u.Raporty_Ulubione.Contains(id);
        }

        private void ZbudujListe()
        {
            // Guards against calls that arrive before InitializeComponent has assigned the named
            // elements.
            if (panelSekcje == null) return;
            if (_zbudowanoDla == Modul) return;            // odświeża się, tylko gdy zmienił się moduł
            _zbudowanoDla = Modul;

            labelTytul.Content = KatalogRaportow.NazwaModulu(Modul);
            panelSekcje.Children.Clear();

            // Zakładka pulpitu to nie lista raportów:
            if (Modul == EModul.Pulpit)
            {
                labelTytul.Visibility = Visibility.Collapsed;
                scrollLista.Visibility = Visibility.Collapsed;
                pulpitView.Visibility = Visibility.Visible;
                // Makes the dashboard recompute for the currently connected subject each time the
                // Pulpit tab is built.
                pulpitView.PodmiotZmieniony();
                return;
            }
            // After a switch away from Pulpit the title and the list come back in its place.
            labelTytul.Visibility = Visibility.Visible;
            // The list comes back only when the dashboard was showing. If a report is open, both
            // are collapsed, so the report stays in front and the rebuilt list waits behind it.
            if (pulpitView.Visibility == Visibility.Visible) { pulpitView.Visibility = Visibility.Collapsed; scrollLista.Visibility = Visibility.Visible; }

            // sekcja „ULUBIONE" na górze
            var ulubione = KatalogRaportow.DlaModulu(Modul).Where(r => JestUlubiony(r.Id)).ToList();
            // With no favourites in this module, both the header and the row are left out.
            if (ulubione.Count > 0)
            {
                var naglUl = new TextBlock
                {
                    Text = "★ Ulubione",
                    Style = (Style)FindResource("naglowekSekcji"),
                    Foreground = Brushes.DarkOrange
                };
                AutomationProperties.SetAutomationId(naglUl, "sekcja_ulubione");
                panelSekcje.Children.Add(naglUl);
                var wrapUl = new WrapPanel { Orientation = Orientation.Horizontal };
                foreach (var raport in ulubione)
                    wrapUl.Children.Add(UtworzKafel(raport, prefiksId: "ulub_", takzeW: false));
                panelSekcje.Children.Add(wrapUl);
            }

            // GroupBy keeps the order in which each section key first appears. Places with the
            // same key merge into one group even when they are not adjacent, and a null section
            // becomes "" and gets no header.
            foreach (var grupa in KatalogRaportow.MiejscaModulu(Modul).GroupBy(m => m.Sekcja ?? ""))
            {
                if (!string.IsNullOrEmpty(grupa.Key))
                {
                    panelSekcje.Children.Add(new TextBlock { Text = grupa.Key, Style = (Style)FindResource("naglowekSekcji") });
                }
                var wrap = new WrapPanel { Orientation = Orientation.Horizontal };
                foreach (var miejsce in grupa)
                    wrap.Children.Add(UtworzKafel(miejsce.Raport, prefiksId: miejsce.Glowne ? "" : "takze_", takzeW: !miejsce.Glowne));
                panelSekcje.Children.Add(wrap);
            }
        }

        /// <param name="takzeW">raport w wielu zakładkach naraz — mały podpis na kafelku pilnuje, żeby po
        /// przejściu do drugiej zakładki nie patrzeć na „nieznany" raport bez słowa wyjaśnienia.</param>
        private Button UtworzKafel(DefinicjaRaportu raport, string prefiksId = "", bool takzeW = false)
        {
            var stos = new StackPanel();

            var naglowek = new DockPanel();
            var txtId = new TextBlock { Text = raport.Id, Style = (Style)FindResource("kafelId") };
            DockPanel.SetDock(txtId, Dock.Left);
            naglowek.Children.Add(txtId);
            // The star's look is fixed when the tile is built. A toggle changes it only through
            // the rebuild triggered by UlubioneZmienione.
            bool ulubiony = JestUlubiony(raport.Id);
            var btnGwiazdka = new Button
            {
                Content = ulubiony ? "★" : "☆",
                FontSize = 14,
                Padding = new Thickness(4, 0, 4, 0),
                MinWidth = 0, MinHeight = 0,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = ulubiony ? Brushes.DarkOrange : Brushes.Silver,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = ulubiony ? "Usuń z ulubionych" : "Dodaj do ulubionych (sekcja ★ Ulubione na górze listy)",
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            AutomationProperties.SetAutomationId(btnGwiazdka, prefiksId + "gwiazdka_" + raport.Id);
            // The star sits inside the tile button and Click bubbles, so without Handled the outer
            // button's Kafel_Click would also open the report.
            btnGwiazdka.Click += (s, e) => { e.Handled = true; RaportView.PrzelaczUlubiony(raport.Id); };
            // Right-docked items stack inward from the right edge in the order they are added:
            // star, then "w przygotowaniu", "wyróżnik" and "All Inclusive".
            DockPanel.SetDock(btnGwiazdka, Dock.Right);
            naglowek.Children.Add(btnGwiazdka);

            if (!raport.Gotowy)
            {
                var txtStan = new TextBlock { Text = "w przygotowaniu", FontSize = 10, Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 6, 0) };
                DockPanel.SetDock(txtStan, Dock.Right);
                naglowek.Children.Add(txtStan);
            }
            if (raport.Wyroznik)
            {
                var txtWy = new TextBlock { Text = "wyróżnik", Foreground = Brushes.DarkOrange, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 0, 6, 0), ToolTip = "Raport wyróżniający produkt" };
                DockPanel.SetDock(txtWy, Dock.Right);
                naglowek.Children.Add(txtWy);
            }
            if (raport.WymagaAllInclusive)
            {
                var txtAi = new TextBlock
                {
                    Text = "All Inclusive",
                    Foreground = Brushes.SteelBlue,
                    FontSize = 10,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 0, 6, 0),
                    ToolTip = "Raport z pakietu All Inclusive — bez pakietu pokazuje prawdziwe tylko 3 pierwsze wiersze (jak wersja demo)."
                };
                AutomationProperties.SetAutomationId(txtAi, prefiksId + "allin_" + raport.Id);
                DockPanel.SetDock(txtAi, Dock.Right);
                naglowek.Children.Add(txtAi);
            }
            stos.Children.Add(naglowek);

            // The caption is built from the report's own module and section. For example, a
            // section "X" gives the module name followed by " › X", and an empty section gives the
            // module name alone.
            if (takzeW)
            {
                // skąd właściwie jest ten kafel:
                string gdzie = KatalogRaportow.NazwaModulu(raport.Modul)
                               + (string.IsNullOrEmpty(raport.Sekcja) ? "" : " › " + raport.Sekcja);
                var txtGdzie = new TextBlock
                {
                    Text = "też w: " + gdzie,
                    Foreground = Brushes.Gray,
                    FontSize = 10,
                    Margin = new Thickness(0, 0, 0, 2),
                    ToolTip = "Ten sam raport jest też na liście " + gdzie + " — tu dla wygody, bo pasuje do obu zakładek."
                };
                // Unlike the other automation ids, this one carries no prefix.
                AutomationProperties.SetAutomationId(txtGdzie, "takzew_" + raport.Id);
                stos.Children.Add(txtGdzie);
            }

            stos.Children.Add(new TextBlock { Text = raport.Nazwa, Style = (Style)FindResource("kafelNazwa") });
            stos.Children.Add(new TextBlock { Text = raport.Opis,  Style = (Style)FindResource("kafelOpis") });

            var btn = new Button
            {
                Style = (Style)FindResource("kafelRaportu"),
                Content = stos,
                Tag = raport,
                // Pełny opis widoczny po najechaniu:
                ToolTip = raport.Id + " · " + raport.Nazwa + "\n\n" + raport.Opis
            };
            // Keeps the tooltip open for 20 seconds so long descriptions can be read.
            ToolTipService.SetShowDuration(btn, 20000);
            AutomationProperties.SetName(btn, raport.Id + " · " + raport.Nazwa);
            AutomationProperties.SetAutomationId(btn, prefiksId + "kafel_" + raport.Id);
            // The click handler recovers the report definition from Tag.
            btn.Click += Kafel_Click;
            return btn;
        }

        private void Kafel_Click(object sender, RoutedEventArgs e)
        {
            // The pattern match ignores any sender that is not a tile carrying a DefinicjaRaportu.
            if (sender is Button b && b.Tag is DefinicjaRaportu raport)
                OtworzRaport(raport);
        }

        /// <param name="preset">wartości startowe pól raportu, np. okres podany przez pulpit.</param>
        public void OtworzRaport(DefinicjaRaportu raport, BI.Dane.Raporty.ParametryRaportu preset = null)
        {
            // This method is public so the dashboard can open a report with preset values. It
            // hides both the list and the dashboard whichever one was showing.
            scrollLista.Visibility = Visibility.Collapsed;
            pulpitView.Visibility = Visibility.Collapsed;

            // Raport w przygotowaniu albo brak połączonego podmiotu — tylko informacja:
            if (!raport.Gotowy || MainWindow.PodmiotAktywny == null)
            {
                // Shows only the text panel. The message depends on whether no subject is
                // connected or the report is not ready, and the first case takes precedence.
                textBlockRaportTytul.Text = raport.Id + " · " + raport.Nazwa;
                textBlockRaportOpis.Text = raport.Opis;
                textBlockRaportStan.Text = MainWindow.PodmiotAktywny == null
                    ? "Aby uruchomić raport, najpierw połącz program z podmiotem Subiekta GT na ekranie START."
                    : "Raport jest w przygotowaniu — pojawi się w kolejnej wersji programu. " +
                      "Połączony podmiot: " + MainWindow.PodmiotAktywny.NazwaDoTytulu + ".";
                raportView.Visibility = Visibility.Collapsed;
                gridRaport.Visibility = Visibility.Visible;
                return;
            }

            gridRaport.Visibility = Visibility.Collapsed;
            raportView.Visibility = Visibility.Visible;
            var dane = MainWindow.DanePolaczeniaAktywne;
            // For server S and database B the key is "S|B". OdswiezBanerPolaczenia later compares
            // it with the current connection.
            _bazaRaportu = dane != null ? dane.Serwer + "|" + dane.Baza : null;
            // Modul is set before Otworz so the report view knows which tab hosts it.
            raportView.Modul = Modul;
            raportView.Otworz(raport, preset);
            raportView.Focus();
        }

        private void buttonWroc_Click(object sender, RoutedEventArgs e) => PokazListe();

        /// <summary>RaportView zgłosił zamknięcie — powrót do listy raportów.</summary>
        private void raportView_Zamknieto(object sender, EventArgs e) => PokazListe();

        /// <summary>
        /// Returns to the dashboard for Pulpit, or otherwise to the list. ZbudujListe rebuilds only
        /// if _zbudowanoDla was cleared, for example by a star toggled while a report was open.
        /// </summary>
        private void PokazListe()
        {
            gridRaport.Visibility = Visibility.Collapsed;
            raportView.Visibility = Visibility.Collapsed;
            // Pulpit nie ma listy sekcji — wracamy do niego, nie pokazujemy pustego scroll-viewa:
            if (Modul == EModul.Pulpit)
            {
                pulpitView.Visibility = Visibility.Visible;
                return;
            }
            scrollLista.Visibility = Visibility.Visible;
            ZbudujListe();
        }

        /// <summary>Licencja weszła/wyszła w trakcie życia programu — przerysować to, co już widać.</summary>
        public void LicencjaZmieniona()
        {
            // Only visible views are told about the change; the list tiles are left as they are.
            if (Modul == EModul.Pulpit) pulpitView?.LicencjaZmieniona();
            if (raportView != null && raportView.Visibility == Visibility.Visible) raportView.LicencjaZmieniona();
        }

        /// <summary>
        /// Pasek u góry: bez połączonego podmiotu raport się nie zbuduje ani nie uruchomi.
        /// </summary>
        public void OdswiezBanerPolaczenia()
        {
            // Returns early when called before InitializeComponent.
            if (borderBrakPolaczenia == null) return;
            borderBrakPolaczenia.Visibility =
                MainWindow.PodmiotAktywny == null
                    ? Visibility.Visible : Visibility.Collapsed;
            // Pulpit czyta bazę — gdy baza się zmieniła, liczy na nowo:
            if (Modul == EModul.Pulpit && pulpitView != null && _zbudowanoDla != null) pulpitView.PodmiotZmieniony();
            // Otwarty raport jest zbudowany dla bazy z chwili otwarcia — po zmianie bazy
            // zamykamy go i wracamy do listy.
            if (raportView != null && raportView.Visibility == Visibility.Visible)
            {
                // A change from connected to unconnected (null) also differs from the stored key
                // and closes the report. Two nulls compare equal, so the report stays open.
                var d = MainWindow.DanePolaczeniaAktywne;
                string baza = d != null ? d.Serwer + "|" + d.Baza : null;
                if (baza != _bazaRaportu)
                {
                    // Closes the report first and then returns to the list or the dashboard
                    // through PokazListe.
                    raportView.Zamknij();
                    PokazListe();
                }
            }
        }

        /// <summary>
        /// Does nothing when MainWindowRef has not been set.
        /// </summary>
        private void hyperlinkPrzejdzDoStart_Click(object sender, RoutedEventArgs e)
            => UstawieniaGlobalne.MainWindowRef?.PrzejdzDoStart();
    }
}
