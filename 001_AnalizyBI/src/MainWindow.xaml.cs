/*
 * Drives the main window of a reporting tool for Subiekt GT databases: it restores the window,
 * loads the active profile into the controls, then on first render connects to SQL Server, reads
 * the chosen company database (podmiot) and checks the licence with that company's NIP. Connection
 * tests, company reads and licence checks run on the thread pool through Task.Run, and each one
 * takes a number from its own generation counter; when the number is stale after the await, the
 * result is thrown away and the UI keeps the newer state. The active company and connection are
 * published through static properties and pushed to the five module tabs, which refresh their
 * banners. Switching, adding, cloning or deleting a profile always goes save controls, change the
 * active name, save settings, reset state, load controls, refresh views, then restart. Profile
 * edits reach disk through ZapiszProfilPoCichu or the save button, which also store the window
 * geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using AnalizyBI.UI_UserSettings;
using AnalizyBI.Serwis;
using BI.Dane;
using BI.Dane.Raporty;

namespace AnalizyBI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Generation of licence checks: each SprawdzLicencjeAsync call increments it and shows its
        /// result only if no later call has started in the meantime.
        /// </summary>
        private int _pokolenieSprawdzaniaLicencji = 0;
        #region ZMIENNE

        //wczytanie formy
        public bool Zaladowany
        {
            // True only after the constructor has loaded profiles into the controls; SizeChanged
            // and the selection handlers return early while it is false, so filling controls
            // during start-up does not save or switch anything.
            get;
            private set;
        }
        
        //aktywny profil
        private Profil Aktywny => UIManager.Ustawienia.Aktywny;

        //pokolenie testu połączenia z bazą SQL (po zmianie adresu SQL jest ++,
        //aby opóźniony wynik dawnego testu nie nadpisał stanu nowego adresu)
        private int _pokoleniePolaczenia = 0;

        //pokolenie wczytania metadanych podmiotu (patrz: _pokoleniePolaczenia)
        private int _pokoleniePodmiotu = 0;

        //informacja o bieżącym połączeniu i podmiocie (null = niepołączony)
        public static InfoPodmiotu PodmiotAktywny { get; private set; }
        /// <summary>
        /// Connection data that produced PodmiotAktywny; both are set together after a successful
        /// company read and cleared together, so other code can treat a null as not connected.
        /// </summary>
        public static DanePolaczenia DanePolaczeniaAktywne { get; private set; }

        //sprawdzenia licencji są kolejkowane - do serwera idzie jedno zapytanie naraz
        private readonly SemaphoreSlim _kolejkaLicencji = new SemaphoreSlim(1, 1);

        //zapisane hasło SQL nie daje się odszyfrować na tym koncie Windows
        private bool _hasloNieodczytywalne;

        /// <summary>
        /// Shown both as a tool tip on the password box and the SQL status, and as a message box
        /// when start-up skips the automatic connection.
        /// </summary>
        private const string KomunikatHasloNieodczytywalne =
            "Zapisane hasło do serwera SQL nie może być odczytane na tym koncie Windows (zostało zapisane na innym koncie lub komputerze).\n\n" +
            "Wpisz hasło ponownie w sekcji „1. Połączenie z bazą danych” i kliknij ZAPISZ PROFIL.";
        #endregion

        /// <summary>
        /// Builds the window synchronously, then fires the version check without awaiting it; the
        /// profile itself is started later from ContentRendered.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            wyszukiwarka.RaportWybrany += wyszukiwarka_RaportWybrany;
            // Keeps the title from XAML so the company name can be appended and later removed
            // without piling up.
            TytulBazowy = Title;
            // An invalid link from settings makes the Uri constructor throw; the exception is
            // swallowed and the hyperlink keeps its XAML target.
            try { hyperlinkPobierzWersje.NavigateUri = new Uri(UstawieniaGlobalne.LinkPobierz); } catch { }
            try { hyperlinkAllIn.NavigateUri = new Uri(UstawieniaGlobalne.LinkAllInclusive); } catch { }

            // Geometry is applied before the profile is loaded and before Zaladowany is set, so
            // the size changes it causes are not written back by Window_SizeChanged.
            PrzywrocGeometrieOkna();

            OdswiezListeProfili();
            WczytajProfilDoKontrolek();

            // From here on, control changes made by the user count as real edits.
            Zaladowany = true;

            // Not awaited: the version query runs in the background and its own catch swallows
            // failures.
            SprawdzWersjeAsync();
            UstawieniaGlobalne.MainWindowRef = this;
        }

        /// <summary>
        /// Runs the profile start only after the window is drawn, so the status labels and warning
        /// dialogs have a visible owner; the returned task is not awaited.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                UruchomProfilPoStarcieAsync(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas uruchamiania profilu:\n\n" + ex.Message);
            }
        }

        // Kolejność: najpierw połączenie z SQL i podmiotem, dopiero potem
        // sprawdzanie licencji (z NIP-em podmiotu). ukryjEtykietePrzelaczania
        // - true tylko gdy to zmiana profilu z ComboBoxa: wtedy „Ładowanie..."
        // gaśnie po starcie profilu nowego, a nie po poprzednim.
        private async Task UruchomProfilPoStarcieAsync(bool ukryjEtykietePrzelaczania)
        {
            // The profile at the moment of start; after each await a different reference means the
            // user switched profiles and this run must stop touching the UI.
            Profil profilStartu = Aktywny;
            try
            {
                // With a password that cannot be decrypted, an automatic test would fail with a
                // login error, so only the warning is shown and no connection is attempted.
                if (Aktywny.MSSQL_SkonfigurowanoPolaczenie && _hasloNieodczytywalne)
                {
                    labelStatusExpSQL.ToolTip = KomunikatHasloNieodczytywalne;
                    Loguj("Zapisane hasło SQL profilu „" + Aktywny.NazwaProfilu +
                        "” nie może być odczytane na tym koncie Windows (DPAPI) — pominięto automatyczne połączenie.",
                        ERodzajInfo.Ostrzezenie);
                    MessageBox.Show(this, KomunikatHasloNieodczytywalne,
                        "Hasło do wpisania", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (Aktywny.MSSQL_SkonfigurowanoPolaczenie)
                {
                    // Quiet test: failures only colour the expander and set tool tips, no message
                    // boxes at start-up.
                    await TestujPolaczenieAsync(true);
                }
                // A profile switch during the test means the newer start now owns the loading
                // label, so this run gives up without hiding it.
                if (!ReferenceEquals(Aktywny, profilStartu))
                {
                    ukryjEtykietePrzelaczania = false;
                    return;
                }
                // Runs after the connection so that PodmiotAktywny, and with it the company NIP,
                // is already known for the licence check.
                await SprawdzLicencjeAsync(false);
                if (!ReferenceEquals(Aktywny, profilStartu))
                {
                    ukryjEtykietePrzelaczania = false;
                    return;
                }
                // Sends the usage log at most once; it needs a connected company, so it is called
                // after both steps.
                WyslijLogUzyciaJesliTrzeba();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Błąd podczas wczytywania profilu:\n\n" + ex.Message,
                    "Subiekt GT - Analizy BI", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Hides the label only for a start triggered from the profile combo box and only
                // if no newer profile took over.
                if (ukryjEtykietePrzelaczania && ReferenceEquals(Aktywny, profilStartu))
                {
                    labelLadowanieProfilu.Visibility = Visibility.Collapsed;
                }
            }
        }

        //Ta funkcja wymusza natychmiastowe odświeżenie rendera(elementu), co pozwala pokazać „Wczytywanie” jeszcze przed wykonaniem cięższych operacji (np. połączenia z bazą).
        private void OdswiezKontrolke(UIElement kontrolka)
        {
            // Invoke with Render priority and an empty delegate makes the dispatcher run pending
            // work at Render priority and above before returning, so the label appears before the
            // blocking save and load that follow.
            try { kontrolka.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(delegate { })); } catch { }
        }
        #region WYPOSAŻENIE START
        //Zapisuje info do pliku logu „program”
        private static void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            // A new PlikLog is created for each message; any logging failure is ignored so it can
            // never break the calling UI code.
            try { new PlikLog(UstawieniaGlobalne.SciezkaLogow, "program").Loguj(wiadomosc, rodzaj); }
            catch { }
        }

        //nawiguje po zakładkach lewej kolumny
        public void PrzejdzDoStart()
        {
            lewyTabControl.SelectedItem = tabItemStart;
        }

        //otwiera konkretny raport w jego zakładce modułu - wywoływane z wyszukiwarki (Ctrl+F)
        public void OtworzRaport(string id, ParametryRaportu preset)
        {
            DefinicjaRaportu def = KatalogRaportow.Znajdz(id);
            if (def == null)
            {
                return;
            }
            Moduly.ModulView modul;
            // Modules without their own tab, including Start, fall back to the dashboard module.
            switch (def.Modul)
            {
                case EModul.Dokumenty: modul = Modul_Dokumenty; break;
                case EModul.Towary: modul = Modul_Towary; break;
                case EModul.Kontrahenci: modul = Modul_Kontrahenci; break;
                case EModul.Finanse: modul = Modul_Finanse; break;
                default: modul = Modul_Pulpit; break;
            }
            // The module view sits directly inside its TabItem; if the parent is not a TabItem the
            // tab is left as is but the report still opens.
            if (modul.Parent is TabItem zakladka)
            {
                lewyTabControl.SelectedItem = zakladka;
            }
            // Deferred to Loaded priority so the newly selected tab is laid out before the module
            // opens the report.
            Dispatcher.BeginInvoke(new Action(delegate { modul.OtworzRaport(def, preset); }),
                System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void wyszukiwarka_RaportWybrany(DefinicjaRaportu raport)
        {
            //„Start” to zakładka główna - nie ma jej na liście modułów
            if (raport.Modul == EModul.Start)
            {
                // Start reports have no entry in the module list, so the dashboard's tab is
                // selected instead of opening a report.
                lewyTabControl.SelectedItem = Modul_Pulpit.Parent;
            }
            else
            {
                OtworzRaport(raport.Id, null);
            }
        }

        private readonly string TytulBazowy;

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Ctrl alone counts: Ctrl+Shift+F has a different Modifiers value and passes
            // through.
            if (e.Key == System.Windows.Input.Key.F &&
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                wyszukiwarka.Aktywuj();
                // Marks the key handled so the focused control does not also receive the F.
                e.Handled = true;
            }
        }

        #region Geometria okna (wspólna dla wszystkich profili)
        private void PrzywrocGeometrieOkna()
        {
            try
            {
                UstawieniaAplikacji u = UIManager.Ustawienia;
                // Maximized state is set first; Height and Width below then become the restore
                // size.
                if (u.Window_StateMaxim)
                {
                    WindowState = WindowState.Maximized;
                }
                // Zero or negative stored sizes mean nothing was saved yet, so the XAML size
                // stays.
                if (u.Window_height > 0) { Height = u.Window_height; }
                if (u.Window_width > 0) { Width = u.Window_width; }
                //pozycja tylko jeśli mieści się na ekranach (wirtualny pulpit obejmuje
                //wszystkie monitory); inaczej zostaje środek
                double szer = SystemParameters.VirtualScreenWidth;
                double wys = SystemParameters.VirtualScreenHeight;
                double left = SystemParameters.VirtualScreenLeft;
                double top = SystemParameters.VirtualScreenTop;
                // The top-left corner plus a 100-unit margin must lie inside the virtual desktop;
                // e.g. a saved X of 1850 on a single screen from 0 to 1920 gives 1950 > 1920, so
                // the window is not moved and opens at its default location.
                if (u.Window_width > 0 &&
                    u.Window_posX >= left && u.Window_posX + 100 <= left + szer &&
                    u.Window_posY >= top && u.Window_posY + 100 <= top + wys)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Left = u.Window_posX;
                    Top = u.Window_posY;
                }
            }
            catch { }
        }

        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Ignores the resizes raised while the constructor applies geometry.
            if (!Zaladowany) { return; }
            try { ZapamietajGeometrieOkna(); } catch { }
        }

        //geometria zapamiętywana w ustawieniach; na dysk trafia razem z zapisem profilu
        private void ZapamietajGeometrieOkna()
        {
            UstawieniaAplikacji u = UIManager.Ustawienia;
            // Only the maximized flag is taken from a maximized or minimized window; bounds are
            // stored in Normal state only, so restoring still returns to the last normal size and
            // position.
            u.Window_StateMaxim = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal)
            {
                u.Window_height = Height;
                u.Window_width = Width;
                u.Window_posX = Left;
                u.Window_posY = Top;
            }
        }
        #endregion

        /// <summary>
        /// A null base gives server-level connection data used to list databases; a company name
        /// gives data for reading that company.
        /// </summary>
        private DanePolaczenia DaneZKontrolek(string baza)
        {
            return new DanePolaczenia
            {
                Serwer = textBoxSqlSerwer.Text,
                AutentykacjaWindows = checkBoxAutentykacja.IsChecked == true,
                Uzytkownik = textBoxSqlUser.Text,
                Haslo = passwordBoxSqlPassword.Password,
                Baza = baza
            };
        }

        private void buttonTestujSQL_Click(object sender, RoutedEventArgs e)
        {
            // A null sender runs the test quietly; the Enter handler passes the text box, so
            // pressing Enter behaves like a click with messages and a profile save.
            TestujPolaczenieAsync(sender == null);
        }

        //cicho = true: bez komunikatów (start profilu)
        private async Task TestujPolaczenieAsync(bool cicho)
        {
            // Taken before the first await; a profile switch or another test increments the
            // counter, which makes this run stop after its awaits.
            int mojePokolenie = ++_pokoleniePolaczenia;
            DanePolaczenia dane = DaneZKontrolek(null);
            labelStatusExpSQL.Content = "Łączenie...";
            labelStatusExpSQL.ToolTip = null;
            buttonTestujSQL.IsEnabled = false;

            List<string> bazy = null;
            Exception blad = null;
            try
            {
                // Listing databases can block on network timeouts, so it runs off the UI thread;
                // the exception is kept instead of thrown to handle both outcomes in one place
                // below.
                bazy = await Task.Run(delegate { return PolaczenieSubiekta.ListaPodmiotow(dane); });
            }
            catch (Exception ex)
            {
                blad = ex;
            }
            finally
            {
                // The button is re-enabled even when this run turns out to be stale.
                buttonTestujSQL.IsEnabled = true;
            }
            if (mojePokolenie != _pokoleniePolaczenia) { return; }
            if (blad != null)
            {
                // OpiszBlad turns the exception into the user-facing text; the log gets the raw
                // exception type and message.
                string tekst = PolaczenieSubiekta.OpiszBlad(blad, dane);
                Loguj("Test połączenia SQL (" + dane.Opis() + ") nieudany: " + blad.GetType().Name + ": " + blad.Message,
                    ERodzajInfo.Blad);
                labelStatusExpSQL.Content = "Niepołączony";
                labelStatusExpSQL.ToolTip = tekst;
                labelStatusPolaczeniaSQL.Content = "Niepołączony";
                ZmienExpanderNaCzerwono(expanderPolaczenieZBaza);
                // A failed server test also drops any company state, so modules cannot keep using
                // an old connection.
                UstawPodmiotNiepolaczony();
                if (!cicho)
                {
                    MessageBox.Show(this, tekst, "Nie można połączyć", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return;
            }

            labelStatusExpSQL.Content = "Połączono";
            labelStatusPolaczeniaSQL.Content = "Połączono";
            ZmienExpanderNaZielono(expanderPolaczenieZBaza);

            // Suppresses comboBoxPodmiot_SelectionChanged while the list is rebuilt; otherwise
            // clearing and reselecting would start a second company load and licence check.
            _wczytywanieProfilu = true;
            try
            {
                comboBoxPodmiot.Items.Clear();
                foreach (string baza in bazy)
                {
                    comboBoxPodmiot.Items.Add(baza);
                }
                // Keeps the saved company only when the server lists it exactly; otherwise nothing
                // is selected and the else branch below resets the company state.
                if (bazy.Contains(Aktywny.ERP_Podmiot))
                {
                    comboBoxPodmiot.SelectedItem = Aktywny.ERP_Podmiot;
                }
                else
                {
                    comboBoxPodmiot.SelectedIndex = -1;
                }
            }
            finally
            {
                _wczytywanieProfilu = false;
            }

            bool ok = true;
            if (comboBoxPodmiot.SelectedIndex >= 0)
            {
                expanderPolaczenieZBaza.IsExpanded = false;
                expanderPodmiot.IsExpanded = true;
                // The selection equals Aktywny.ERP_Podmiot here, so that name is loaded; ok stays
                // true when nothing is selected.
                ok = await WczytajInfoPodmiotuAsync(Aktywny.ERP_Podmiot, cicho);
            }
            else
            {
                expanderPodmiot.IsExpanded = true;
                UstawPodmiotNiepolaczony();
                //zapisany podmiot nie istnieje na tym serwerze
                if (!cicho && !string.IsNullOrWhiteSpace(Aktywny.ERP_Podmiot))
                {
                    MessageBox.Show(this, "Podmiot \"" + Aktywny.ERP_Podmiot +
                        "\" zapisany w profilu nie jest dostępny na tym serwerze.\n\n" +
                        "Wskaż podmiot z listy, a następnie zapisz profil.",
                        "Zapisany podmiot niedostępny", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            // The company read awaited above may have been overtaken by a newer test; a stale run
            // must not show success or save.
            if (mojePokolenie != _pokoleniePolaczenia) { return; }
            if (!cicho)
            {
                //komunikat o powodzeniu tylko przy udanym teście - błąd podmiotu ma już własny komunikat
                if (ok)
                {
                    MessageBox.Show(this, "Połączenie z serwerem SQL poprawne.",
                        "Połączono", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Only a user-started test saves; a quiet start-up test never writes the profile.
                ZapiszProfilPoCichu();
            }
        }

        private void comboBoxPodmiot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips selections made by code while lists are being filled and during construction.
            if (!Zaladowany || _wczytywanieProfilu) { return; }
            string podmiot = comboBoxPodmiot.SelectedItem as string;
            if (!string.IsNullOrWhiteSpace(podmiot))
            {
                // Not awaited; the continuation runs back on the UI thread.
                PoWyborzePodmiotuAsync(podmiot);
            }
        }

        /// <summary>
        /// Handles a user's company choice: reads the company, rechecks the licence against its
        /// NIP, then sends the usage log and saves the profile if the read succeeded.
        /// </summary>
        private async Task PoWyborzePodmiotuAsync(string podmiot)
        {
            Profil profilStartu = Aktywny;
            // A new company gets its own usage log, so the once-only flag is reset.
            _logUzyciaWyslany = false;
            bool ok = await WczytajInfoPodmiotuAsync(podmiot, false);
            // Stops if the profile changed while the company was being read.
            if (!ReferenceEquals(Aktywny, profilStartu)) { return; }
            //po zmianie podmiotu licencja jest przypisana do innego NIP-u -
            //sprawdzenie uruchamiane samoczynnie (nie tylko po „Sprawdź licencję”)
            await SprawdzLicencjeAsync(false);
            if (!ReferenceEquals(Aktywny, profilStartu)) { return; }
            if (ok)
            {
                WyslijLogUzyciaJesliTrzeba();
                //podmiot to element profilu - zapis cichy, tylko gdy podmiot jest poprawny
                ZapiszProfilPoCichu();
            }
        }

        /// <summary>
        /// Reads one company's details in the background and returns true only when this call is
        /// still the latest and the read succeeded; on success it publishes PodmiotAktywny and
        /// DanePolaczeniaAktywne and updates status, title and modules.
        /// </summary>
        private async Task<bool> WczytajInfoPodmiotuAsync(string podmiot, bool cicho)
        {
            // A later call or UstawPodmiotNiepolaczony increments the counter, so this call's
            // result is dropped at the check after the await.
            int mojePokolenie = ++_pokoleniePodmiotu;
            DanePolaczenia dane = DaneZKontrolek(podmiot);
            // Cleared before the read so modules show the no-connection banner during loading
            // instead of working with the previous company.
            PodmiotAktywny = null;
            DanePolaczeniaAktywne = null;
            UstawStatusPodmiotu("Sprawdzanie...", "", UstawieniaGlobalne.KolorOstrzezenie);
            OdswiezModuly();

            InfoPodmiotu info = null;
            Exception blad = null;
            try
            {
                info = await Task.Run(delegate { return PolaczenieSubiekta.PobierzInfoPodmiotu(dane); });
            }
            catch (Exception ex)
            {
                blad = ex;
            }
            // A stale call returns false without touching the UI; PoWyborzePodmiotuAsync then
            // skips the log and the save.
            if (mojePokolenie != _pokoleniePodmiotu) { return false; }
            if (blad != null)
            {
                //sam stan połączenia (test) pozostaje zielony, to podmiot zawiódł
                string tekst = PolaczenieSubiekta.OpiszBlad(blad, dane);
                Loguj("Odczyt podmiotu " + podmiot + " nieudany: " + blad.GetType().Name + ": " + blad.Message,
                    ERodzajInfo.Blad);
                UstawStatusPodmiotu("Błąd połączenia", "", UstawieniaGlobalne.KolorBlad);
                labelStatusExpPodmiot.ToolTip = tekst;
                textBlockPodmiotInfo.Text = tekst;
                ZmienExpanderNaCzerwono(expanderPodmiot);
                Title = TytulBazowy;
                OdswiezModuly();
                if (!cicho)
                {
                    MessageBox.Show(this, tekst, "Nie można połączyć z podmiotem",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
                return false;
            }
            // Both statics are set only on success and always as a pair.
            PodmiotAktywny = info;
            DanePolaczeniaAktywne = dane;
            //krótka wersja do paska stanu: nazwa, NIP i wersja Subiekta GT
            string opis = info.NazwaDoTytulu + " · NIP " + info.NIP +
                          (string.IsNullOrEmpty(info.WersjaGT) ? "" : " · Subiekt GT " + info.WersjaGT);
            UstawStatusPodmiotu("Połączono", opis, UstawieniaGlobalne.KolorSukces);
            labelStatusExpPodmiot.ToolTip = null;
            textBlockPodmiotInfo.Text = info.NazwaPelna +
                                          (string.IsNullOrEmpty(info.Miejscowosc) ? "" : ", " + info.Miejscowosc) +
                                          "\nNIP: " + info.NIP + "\nBaza: " + info.Baza +
                                          (string.IsNullOrEmpty(info.WersjaGT) ? "" : " · Subiekt GT " + info.WersjaGT) +
                                          (string.IsNullOrEmpty(info.WersjaBazy) ? "" : " (" + info.WersjaBazy + ")");
            ZmienExpanderNaZielono(expanderPodmiot);
            Title = TytulBazowy + " — " + info.NazwaDoTytulu;
            // Checked on every successful read, so moving to a supported version hides a banner
            // left by the previous company.
            PokazOstrzezenieWersji(info.WersjaGT);
            Loguj("Połączono z podmiotem „" + info.NazwaPelna + "” (baza " + info.Baza +
                  ", NIP " + info.NIP + "), Subiekt GT " + (string.IsNullOrEmpty(info.WersjaGT) ? "wersja nieznana" : info.WersjaGT) +
                  (string.IsNullOrEmpty(info.WersjaBazy) ? "" : " / " + info.WersjaBazy) +
                  (info.CzyPodmiotInsERT ? "" : " [uwaga: brak znacznika inspdm]"), ERodzajInfo.Sukces);
            OdswiezModuly();
            return true;
        }

        //pasek ostrzeżenia: pokazuje się tylko gdy wersja jest poza obsługiwanym zakresem
        private void PokazOstrzezenieWersji(string wersjaGT)
        {
            string komunikat = WersjaSubiekta.Komunikat(wersjaGT);
            borderOstrzezenieWersji.Visibility = komunikat == null ? Visibility.Collapsed : Visibility.Visible;
            textBlockOstrzezenieWersji.Text = komunikat ?? "";
            if (komunikat != null)
            {
                Loguj("Wersja Subiekta GT: " + komunikat, ERodzajInfo.Ostrzezenie);
            }
        }

        // Zmiana adresu SQL unieważnia stan i dane poprzedniego podmiotu.
        private void UstawPodmiotNiepolaczony()
        {
            // Invalidates any company read still in flight so its result cannot bring back a
            // company after the reset.
            _pokoleniePodmiotu++;
            PodmiotAktywny = null;
            DanePolaczeniaAktywne = null;
            borderOstrzezenieWersji.Visibility = Visibility.Collapsed;
            UstawStatusPodmiotu("Niepołączony", "", UstawieniaGlobalne.KolorOstrzezenie);
            labelStatusExpPodmiot.ToolTip = null;
            textBlockPodmiotInfo.Text = "";
            ZmienExpanderNaCzerwono(expanderPodmiot);
            Title = TytulBazowy;
            OdswiezModuly();
        }

        /// <summary>
        /// Writes the same status to the status bar label and to the label in the company expander
        /// header, so both stay in step.
        /// </summary>
        private void UstawStatusPodmiotu(string status, string opis, Brush kolorOpisu)
        {
            labelStatusPodmiotu.Content = status;
            labelStatusExpPodmiot.Content = status;
            labelStatusPodmiotuOpis.Text = opis;
            labelStatusPodmiotuOpis.Foreground = kolorOpisu;
        }

        //wszystkie zakładki modułów: baner braku połączenia
        private void OdswiezModuly()
        {
            // Modules are checked for null because this can run while the window is still being
            // built.
            foreach (Moduly.ModulView modul in new Moduly.ModulView[]
            {
                Modul_Pulpit, Modul_Dokumenty, Modul_Towary, Modul_Kontrahenci, Modul_Finanse
            })
            {
                // Each module decides its banner from the static connection properties set above.
                modul?.OdswiezBanerPolaczenia();
            }
        }

        /// <summary>
        /// Set when the usage log was sent for the current company; reset on company change and
        /// profile change.
        /// </summary>
        private bool _logUzyciaWyslany;

        /// <summary>
        /// Sends one usage log per company and profile when a company is connected; the send is
        /// fire-and-forget and its result or failure is not observed.
        /// </summary>
        private void WyslijLogUzyciaJesliTrzeba()
        {
            if (_logUzyciaWyslany || PodmiotAktywny == null)
            {
                return;
            }
            _logUzyciaWyslany = true;
            //parametry zebrane w wątku UI, wysyłka w tle
            string nipLicencji = UstawieniaGlobalne.Nip;
            string nipPodmiotu = PodmiotAktywny.NIP;
            string baza = PodmiotAktywny.Baza;
            Task.Run(delegate { return LogSerwera.WyslijLogUruchomienia(nipLicencji, nipPodmiotu, baza); });
        }
        #endregion

        #region PANEL LICENCJI
        /// <summary>
        /// While true, the combo box selection handlers ignore changes because the code is filling
        /// the controls.
        /// </summary>
        private bool _wczytywanieProfilu;

        /// <summary>
        /// Windows authentication does not use the login and password, so both fields are disabled.
        /// </summary>
        private void checkBoxAutentykacja_Checked(object sender, RoutedEventArgs e)
        {
            textBoxSqlUser.IsEnabled = false;
            passwordBoxSqlPassword.IsEnabled = false;
        }

        private void checkBoxAutentykacja_Unchecked(object sender, RoutedEventArgs e)
        {
            textBoxSqlUser.IsEnabled = true;
            passwordBoxSqlPassword.IsEnabled = true;
        }

        private void buttonSprawdzLicencje_Click(object sender, RoutedEventArgs e)
        {
            // A null sender comes from code and only refreshes; the Enter handler passes the text
            // box, so it forces a server fetch like a click.
            if (sender == null)
            {
                //wywołanie z kodu: bez wymuszania serwera
                SprawdzLicencjeAsync(false);
            }
            else
            {
                SprawdzLicencjeAsync(true);
            }
        }

        /// <summary>
        /// Checks the licence for the NIP and key in the text boxes and the connected company's
        /// NIP, one check at a time, and displays only the result of the most recent call.
        /// </summary>
        internal async Task SprawdzLicencjeAsync(bool wymusPobranieZSerwera)
        {
            int mojePokolenie = ++_pokolenieSprawdzaniaLicencji;
            string nip = textBoxNip.Text.Trim();
            // Spaces are removed from the key, e.g. "AB12 CD34" becomes "AB12CD34".
            string klucz = textBoxKlucz.Text.Replace(" ", "").Trim();
            //NIP bieżącego podmiotu (odczytany z Subiekta)
            string nipPodmiotu = PodmiotAktywny != null ? PodmiotAktywny.NIP : null;

            // Shown at once, before waiting for an earlier check in the queue.
            UstawStatusLicencji("Sprawdzanie...", "", UstawieniaGlobalne.KolorOstrzezenie);

            StanLicencji stan;
            // Waits for earlier checks to finish so only one request reaches the server; the
            // semaphore is released in finally even when the check throws, but the exception then
            // propagates to the caller.
            await _kolejkaLicencji.WaitAsync();
            try
            {
                // A user-forced check is passed three attempts, an automatic one two.
                int proby = wymusPobranieZSerwera ? 3 : 2;
                stan = await Task.Run(delegate
                {
                    // The lock also serializes this refresh with any other code locking
                    // BlokadaOdswiezania.
                    lock (UstawieniaGlobalne.BlokadaOdswiezania)
                    {
                        return UstawieniaGlobalne.OdswiezStanLicencji(nip, klucz, nipPodmiotu,
                            proby, wymusPobranieZSerwera);
                    }
                });
            }
            finally
            {
                _kolejkaLicencji.Release();
            }
            //wcześniejszy task mógł skończyć później - liczy się wynik ostatniego wywołania
            if (mojePokolenie != _pokolenieSprawdzaniaLicencji) { return; }
            // The forced flag doubles as the save flag, so only a user-started check saves the
            // profile.
            PokazStanLicencji(stan, nip, klucz, "dd-MM-yyyy", wymusPobranieZSerwera);
        }

        /// <summary>
        /// Maps the licence result and global demo state to the licence and All-in labels, tells
        /// every module that the licence changed and optionally saves the profile.
        /// </summary>
        private void PokazStanLicencji(StanLicencji stan, string nip, string klucz, string formatDaty, bool zapiszProfil)
        {
            // A missing basic status is replaced by an empty one so the property reads below do
            // not throw.
            StatusLicencji podst = stan.Podstawowa ?? new StatusLicencji();

            // The word "demo" in either field, in any case, shows DEMO even when the global state
            // says demo for another reason.
            if (klucz.ToLower() == "demo" || nip.ToLower() == "demo")
            {
                UstawStatusLicencji("DEMO", "", UstawieniaGlobalne.KolorOstrzezenie);
                ZmienExpanderNaZielono(expanderLicencja);
            }
            else if (!UstawieniaGlobalne.Demo)
            {
                // Lifetime licences show "dożywotnio", dated ones "do " plus the date in
                // formatDaty, and those with neither show an empty second label.
                UstawStatusLicencji("Aktywna",
                    podst.Bezterminowa ? "dożywotnio"
                        : podst.WaznaDo.HasValue ? "do " + podst.WaznaDo.Value.ToString(formatDaty) : "",
                    UstawieniaGlobalne.KolorSukces);
                expanderLicencja.IsExpanded = false;
                ZmienExpanderNaZielono(expanderLicencja);
            }
            else
            {
                // The reason comes from the global state set by OdswiezStanLicencji, not from the
                // passed StanLicencji.
                switch (UstawieniaGlobalne.PowodDemo)
                {
                    case EPowodDemo.Zablokowana:
                        // A colon is added only when details follow in the second label.
                        UstawStatusLicencji(
                            string.IsNullOrEmpty(UstawieniaGlobalne.PowodDemoSzczegoly)
                                ? "Zablokowana" : "Zablokowana:",
                            UstawieniaGlobalne.PowodDemoSzczegoly, UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.Wygasla:
                        UstawStatusLicencji("Wygasła", UstawieniaGlobalne.PowodDemoSzczegoly,
                            UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.BlednyKlucz:
                        UstawStatusLicencji("Błędny klucz", "", UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.BladPobrania:
                        UstawStatusLicencji("Błąd pobrania licencji", "", UstawieniaGlobalne.KolorBlad);
                        break;
                    case EPowodDemo.NiezgodnyNip:
                        UstawStatusLicencji("Licencja na inny NIP", UstawieniaGlobalne.PowodDemoSzczegoly,
                            UstawieniaGlobalne.KolorBlad);
                        break;
                    // Every reason without its own case, including a missing key or NIP, is shown
                    // as no such licence.
                    default:
                        UstawStatusLicencji("Brak takiej licencji", "", UstawieniaGlobalne.KolorBlad);
                        break;
                }
                ZmienExpanderNaCzerwono(expanderLicencja);
            }
            PokazStatusAllIn(stan.AllIn, formatDaty);

            // Modules recheck their licence-dependent features after every displayed result,
            // whether the licence is valid or not.
            foreach (Moduly.ModulView modul in new Moduly.ModulView[]
            {
                Modul_Pulpit, Modul_Dokumenty, Modul_Towary, Modul_Kontrahenci, Modul_Finanse
            })
            {
                modul?.LicencjaZmieniona();
            }

            if (zapiszProfil) { ZapiszProfilPoCichu(); }
        }

        /// <summary>
        /// Shows the All-in status in both label pairs; the first true flag in the order valid,
        /// download error, blocked, expired decides, and anything else is inactive.
        /// </summary>
        private void PokazStatusAllIn(StatusLicencji allIn, string formatDaty)
        {
            // A null status shows as inactive.
            if (allIn == null) { allIn = new StatusLicencji(); }
            string status;
            string doKiedy = "";
            Brush kolor;
            if (allIn.Wazna)
            {
                status = "Aktywny";
                doKiedy = allIn.Bezterminowa ? "dożywotnio"
                    : allIn.WaznaDo.HasValue ? "do " + allIn.WaznaDo.Value.ToString(formatDaty) : "";
                kolor = UstawieniaGlobalne.KolorSukces;
            }
            else if (allIn.BladPobrania)
            {
                status = "Błąd pobrania";
                kolor = UstawieniaGlobalne.KolorBlad;
            }
            else if (allIn.Zablokowana)
            {
                status = "Zablokowany";
                doKiedy = allIn.Powod ?? "";
                kolor = UstawieniaGlobalne.KolorBlad;
            }
            else if (allIn.Wygasla)
            {
                status = "Wygasł";
                // For an expired status the second label holds just the date, without the "do "
                // prefix.
                doKiedy = allIn.WaznaDo.HasValue ? allIn.WaznaDo.Value.ToString(formatDaty) : "";
                kolor = UstawieniaGlobalne.KolorBlad;
            }
            else
            {
                status = "Nieaktywny";
                kolor = UstawieniaGlobalne.KolorOstrzezenie;
            }
            labelStatusAllIn.Content = status;
            labelStatusExpAllIn.Content = status;
            labelStatusAllInDo.Content = doKiedy;
            labelStatusExpAllInDo.Content = doKiedy;
            labelStatusAllIn.Foreground = kolor;
            labelStatusExpAllIn.Foreground = kolor;
            labelStatusAllInDo.Foreground = kolor;
            labelStatusExpAllInDo.Foreground = kolor;
            // The purchase link is offered only when All-in is not valid.
            textBlockLinkAllIn.Visibility = allIn.Wazna ? Visibility.Collapsed : Visibility.Visible;
        }

        private void UstawStatusLicencji(string status, string doKiedy, Brush kolorDoKiedy)
        {
            labelStatusLicencji.Content = status;
            labelStatusExpLicencji.Content = status;
            labelStatusLicencjiDo.Content = doKiedy;
            labelStatusExpLicencjiDo.Content = doKiedy;
            labelStatusLicencjiDo.Foreground = kolorDoKiedy;
            labelStatusExpLicencjiDo.Foreground = kolorDoKiedy;
        }

        /// <summary>
        /// Alpha 20 out of 255 gives only a faint tint over the expander.
        /// </summary>
        public void ZmienExpanderNaZielono(Expander expander)
        {
            expander.Background = new SolidColorBrush(Color.FromArgb(20, 6, 122, 27));
        }

        public void ZmienExpanderNaCzerwono(Expander expander)
        {
            expander.Background = new SolidColorBrush(Color.FromArgb(20, 211, 5, 5));
        }
        #endregion

        #region PROFILES
        /// <summary>
        /// Rebinds the profile combo box to the settings list and selects the active profile
        /// without triggering a switch.
        /// </summary>
        private void OdswiezListeProfili()
        {
            try
            {
                _wczytywanieProfilu = true;
                // Setting the same list again would not refresh the items, so the source is
                // cleared first; this picks up added, removed and renamed profiles.
                comboBoxProfile.ItemsSource = null;
                comboBoxProfile.ItemsSource = UIManager.Ustawienia.Profile;
                comboBoxProfile.DisplayMemberPath = "NazwaProfilu";
                comboBoxProfile.SelectedItem = Aktywny;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas ładowania profili:\n\n" + ex.Message);
            }
            finally
            {
                _wczytywanieProfilu = false;
            }
        }

        /// <summary>
        /// Copies the active profile into the controls with selection handlers suppressed; the
        /// company list holds only the saved name until a connection test fills it.
        /// </summary>
        private void WczytajProfilDoKontrolek()
        {
            try
            {
                _wczytywanieProfilu = true;
                Profil p = Aktywny;

                textBoxSqlSerwer.Text = p.MSSQL_Adres ?? "";
                textBoxSqlUser.Text = p.MSSQL_User ?? "";
                // The password is treated as unreadable only for SQL logins; with Windows
                // authentication no password is needed.
                _hasloNieodczytywalne = !p.MSSQL_Autentykacja &&
                    !SzyfrowanieHasla.CzyMoznaOdszyfrowac(p.MSSQL_PasswordEnc);
                // An unreadable password leaves the box empty rather than showing a value that
                // cannot be used.
                passwordBoxSqlPassword.Password = _hasloNieodczytywalne ? "" : (p.MSSQL_Password ?? "");
                passwordBoxSqlPassword.ToolTip = _hasloNieodczytywalne ? KomunikatHasloNieodczytywalne : null;
                checkBoxAutentykacja.IsChecked = p.MSSQL_Autentykacja;

                comboBoxPodmiot.Items.Clear();
                if (!string.IsNullOrWhiteSpace(p.ERP_Podmiot))
                {
                    comboBoxPodmiot.Items.Add(p.ERP_Podmiot);
                    comboBoxPodmiot.SelectedIndex = 0;
                }

                textBoxNip.Text = p.Licencja_NIP ?? "";
                textBoxKlucz.Text = p.Licencja_Klucz ?? "";

                //stan pól logowania zależnie od autentykacji Windows
                if (checkBoxAutentykacja.IsChecked == true)
                {
                    checkBoxAutentykacja_Checked(null, null);
                }
                else
                {
                    checkBoxAutentykacja_Unchecked(null, null);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania ustawień profilu:\n\n" + ex.Message);
            }
            finally
            {
                _wczytywanieProfilu = false;
            }
        }

        /// <summary>
        /// Writes the controls into the active profile in memory; it never writes to disk, that is
        /// left to UIManager.Zapisz in the callers.
        /// </summary>
        private void ZapiszKontrolkiDoProfilu()
        {
            Profil p = Aktywny;

            p.MSSQL_Adres = textBoxSqlSerwer.Text;
            p.MSSQL_User = textBoxSqlUser.Text;
            p.MSSQL_Password = passwordBoxSqlPassword.Password;
            p.MSSQL_Autentykacja = checkBoxAutentykacja.IsChecked == true;
            
            //połączenie uznane za skonfigurowane dopiero po udanym teście
            if (labelStatusPolaczeniaSQL.Content?.ToString() == "Połączono")
            {
                p.MSSQL_SkonfigurowanoPolaczenie = true;
            }

            string podmiot = comboBoxPodmiot.SelectedItem as string;

            //podmiot zapisywany tylko wtedy, gdy udało się go odczytać
            if (!string.IsNullOrWhiteSpace(podmiot) && PodmiotAktywny != null &&
                string.Equals(PodmiotAktywny.Baza, podmiot, StringComparison.OrdinalIgnoreCase))
            {
                p.ERP_Podmiot = podmiot;
            }

            p.Licencja_NIP = textBoxNip.Text;
            p.Licencja_Klucz = textBoxKlucz.Text;

            // The settings view, when present, writes its own controls into the model in the same
            // save.
            Ustawienia_Ustawienia?.ZapiszDoModelu();
            ZapamietajGeometrieOkna();
        }
        
        //zapisuje profil bez komunikatu o powodzeniu
        private void ZapiszProfilPoCichu()
        {
            try
            {
                ZapiszKontrolkiDoProfilu();
                UIManager.Zapisz();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zapisywania ustawień profilu:\n\n" + ex.Message);
            }
        }

        private void buttonZapiszProfil_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ZapiszKontrolkiDoProfilu();
                UIManager.Zapisz();
                MessageBox.Show("Ustawienia profilu zostały zapisane.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zapisywania profilu:\n\n" + ex.Message);
            }
        }

        private void comboBoxProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores changes made by OdswiezListeProfili and those during construction.
            if (!Zaladowany || _wczytywanieProfilu) { return; }
            Profil profilWybrany = comboBoxProfile.SelectedItem as Profil;
            if (profilWybrany == null) { return; }
            // Reselecting the profile that is already active does nothing.
            if (profilWybrany.NazwaProfilu == UIManager.Ustawienia.AktywnyProfilNazwa) { return; }
            try
            {
                labelLadowanieProfilu.Visibility = Visibility.Visible;
                // Makes "Ładowanie..." visible before the synchronous save and load below block
                // the UI thread.
                OdswiezKontrolke(labelLadowanieProfilu);
                
                // The controls still hold the previous profile's values, so they are saved into it
                // before the active name changes.
                ZapiszKontrolkiDoProfilu();
                
                UIManager.Ustawienia.AktywnyProfilNazwa = profilWybrany.NazwaProfilu;
                UIManager.Zapisz();
                ZresetujStanPoZmianieProfilu();
                WczytajProfilDoKontrolek();
                OdswiezWidokiPoZmianieProfilu();
                // The start hides the loading label itself once this profile is running; it is not
                // awaited.
                UruchomProfilPoStarcieAsync(true);
            }
            catch (Exception ex)
            {
                // The label is hidden here only for failures in the synchronous steps above.
                labelLadowanieProfilu.Visibility = Visibility.Collapsed;
                MessageBox.Show("Błąd podczas wczytywania profilu:\n\n" + ex.Message);
            }
        }

        //stan licencji i połączenia poprzedniego profilu nie może zostać w pamięci
        private void ZresetujStanPoZmianieProfilu()
        {
            // Global licence state falls back to demo until the new profile's check completes.
            UstawieniaGlobalne.Demo = true;
            UstawieniaGlobalne.PowodDemo = EPowodDemo.BrakKluczaLubNip;
            UstawieniaGlobalne.PowodDemoSzczegoly = "";
            UstawieniaGlobalne.AllInclusive = false;

            // Makes a connection test still running for the previous profile discard its result.
            _pokoleniePolaczenia++;
            _logUzyciaWyslany = false;

            labelStatusExpSQL.Content = "Niepołączony";
            labelStatusExpSQL.ToolTip = null;
            labelStatusPolaczeniaSQL.Content = "Niepołączony";
            ZmienExpanderNaCzerwono(expanderPolaczenieZBaza);
            // Also increments the company generation and clears the static connection properties.
            UstawPodmiotNiepolaczony();

            UstawStatusLicencji("Nieaktywna", "", UstawieniaGlobalne.KolorOstrzezenie);
            ZmienExpanderNaCzerwono(expanderLicencja);
            foreach (Label l in new[] { labelStatusAllIn, labelStatusExpAllIn })
            {
                l.Content = "Nieaktywny";
                l.Foreground = UstawieniaGlobalne.KolorOstrzezenie;
            }
            foreach (Label l in new[] { labelStatusAllInDo, labelStatusExpAllInDo })
            {
                l.Content = "";
                l.Foreground = UstawieniaGlobalne.KolorOstrzezenie;
            }
        }
        //odświeża widok ustawień i ulubione modułów po zmianie profilu
        private void OdswiezWidokiPoZmianieProfilu()
        {
            AnalizyBI.Raporty.RaportView.ZglosZmianeUlubionych();
            try
            {
                Ustawienia_Ustawienia.PrzeladujZProfilu();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas odświeżania ustawień po zmianie profilu:\n\n" + ex.Message);
            }
        }

        private void buttonNowyProfil_Click(object sender, RoutedEventArgs e)
        {
            // A null name means the dialog was cancelled or the name was rejected.
            string nazwa = ZapytajONazweProfilu("Podaj nazwę nowego profilu:", "");
            if (nazwa == null) { return; }
            // Saves edits into the current profile before the new one becomes active.
            ZapiszKontrolkiDoProfilu();
            DodajIPrzelacz(new Profil { NazwaProfilu = nazwa });
        }

        private void buttonKlonujProfil_Click(object sender, RoutedEventArgs e)
        {
            // The proposed name is "Kopia " plus the current name; it is rejected like any other
            // name if a profile with it already exists.
            string nazwa = ZapytajONazweProfilu("Podaj nazwę kopii profilu:", "Kopia " + Aktywny.NazwaProfilu);
            if (nazwa == null) { return; }
            // Saving first means the clone also carries edits not yet written to the profile.
            ZapiszKontrolkiDoProfilu();
            Profil kopia = Aktywny.Klonuj();
            kopia.NazwaProfilu = nazwa;
            DodajIPrzelacz(kopia);
        }

        //dodaje profil do listy i od razu czyni go aktywnym
        private void DodajIPrzelacz(Profil profil)
        {
            try
            {
                profil.UzupelnijBraki();
                UIManager.Ustawienia.Profile.Add(profil);
                UIManager.Ustawienia.AktywnyProfilNazwa = profil.NazwaProfilu;
                UIManager.Zapisz();
                OdswiezListeProfili();
                ZresetujStanPoZmianieProfilu();
                WczytajProfilDoKontrolek();
                OdswiezWidokiPoZmianieProfilu();
                UruchomProfilPoStarcieAsync(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas dodawania profilu:\n\n" + ex.Message);
            }
        }

        private void buttonZmienNazweProfilu_Click(object sender, RoutedEventArgs e)
        {
            string mojaOryginalnaNazwa = Aktywny.NazwaProfilu;
            // The current name is passed as allowed, so a change only in letter case, e.g. "Biuro"
            // to "BIURO", is not rejected as taken.
            string nazwa = ZapytajONazweProfilu("Podaj nową nazwę profilu:", mojaOryginalnaNazwa, mojaOryginalnaNazwa);
            // The exact comparison is case-sensitive, so a case-only change still goes through and
            // renames the profile.
            if (nazwa == null || nazwa == mojaOryginalnaNazwa) { return; }
            try
            {
                Aktywny.NazwaProfilu = nazwa;
                // The active name is updated together with the profile so the active profile can
                // still be found by its new name.
                UIManager.Ustawienia.AktywnyProfilNazwa = nazwa;
                UIManager.Zapisz();
                OdswiezListeProfili();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zmiany nazwy profilu:\n\n" + ex.Message);
            }
        }

        private void buttonUsunProfil_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // At least one profile must remain, since the active profile is taken from this
                // list.
                if (UIManager.Ustawienia.Profile.Count <= 1)
                {
                    MessageBox.Show("Nie można usunąć jedynego profilu — program musi mieć przynajmniej jedną konfigurację.",
                        "Nie można usunąć", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                Profil doUsuniecia = Aktywny;
                MessageBoxResult wynik = MessageBox.Show(
                    "Czy na pewno usunąć profil \"" + doUsuniecia.NazwaProfilu + "\"?\n\n" +
                    "Usunięte zostaną wszystkie jego ustawienia: połączenie z serwerem, podmiot i licencja.",
                    "Czy usunąć?", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (wynik != MessageBoxResult.Yes) { return; }
                
                // The deleted profile is not saved first; its pending control edits are discarded
                // with it.
                UIManager.Ustawienia.Profile.Remove(doUsuniecia);
                
                // The list still has at least one profile after the removal, so the first one
                // becomes active.
                UIManager.Ustawienia.AktywnyProfilNazwa = UIManager.Ustawienia.Profile[0].NazwaProfilu;
                UIManager.Zapisz();
                OdswiezListeProfili();
                ZresetujStanPoZmianieProfilu();
                WczytajProfilDoKontrolek();
                OdswiezWidokiPoZmianieProfilu();
                UruchomProfilPoStarcieAsync(false);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas usuwania profilu:\n\n" + ex.Message);
            }
        }

        private string ZapytajONazweProfilu(string pytanie, string domyslna)
        {
            return ZapytajONazweProfilu(pytanie, domyslna, null);
        }

        //dozwolonaNazwa - przy zmianie nazwy obecna nazwa profilu nie jest traktowana jako zajęta
        private string ZapytajONazweProfilu(string pytanie, string domyslna, string dozwolonaNazwa)
        {
            AnalizyBI.Okna.WprowadzTekstWindow okno =
                new AnalizyBI.Okna.WprowadzTekstWindow(pytanie, domyslna);
            okno.Owner = this;
            if (okno.ShowDialog() != true) { return null; }
            string nazwa = (okno.Odpowiedz ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nazwa))
            {
                MessageBox.Show("Nazwa profilu nie może być pusta.", "Błędna nazwa",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            // The taken-name check is skipped only when the name matches the allowed name,
            // ignoring case.
            if (!(dozwolonaNazwa != null && string.Equals(nazwa, dozwolonaNazwa, StringComparison.OrdinalIgnoreCase))
                && UIManager.Ustawienia.CzyIstniejeProfil(nazwa))
            {
                MessageBox.Show("Istnieje już profil o nazwie \"" + nazwa + "\". " +
                    "Podaj inną nazwę.", "Nazwa zajęta", MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }
            return nazwa;
        }
        #endregion

        #region INNE
        /// <summary>
        /// Shows the installed version, asks the server for the newest version of this add-on and
        /// colours both labels; every failure is ignored and leaves the labels as they are.
        /// </summary>
        internal async Task SprawdzWersjeAsync()
        {
            labelWersjaZainstalowana.Content = UstawieniaGlobalne.Wersja;
            try
            {
                string[] dane = await Task.Run(delegate
                {
                    return UstawieniaGlobalne.ApiZenrilor.PobierzInfoWersji(
                        UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol);
                });
                // Stored before the checks below, so an empty answer also replaces what an earlier
                // check stored.
                UstawieniaGlobalne.InfoOWersji = dane;
                // The newest version is expected in the first element; without it the labels keep
                // their previous text.
                if (dane == null || dane.Length == 0 || string.IsNullOrWhiteSpace(dane[0])) { return; }

                textBoxWersjaNajnowszaWartosc.Text = dane[0];
                // Red marks an outdated installation on both labels; green only colours the
                // newest-version value.
                bool nowsza = UstawieniaGlobalne.CzyJestNowszaWersja();
                textBoxWersjaNajnowszaWartosc.Foreground = nowsza ? UstawieniaGlobalne.KolorBlad : UstawieniaGlobalne.KolorSukces;
                if (nowsza)
                {
                    labelWersjaZainstalowana.Foreground = UstawieniaGlobalne.KolorBlad;
                }

                //„-” oznacza brak opisu
                string opis = dane.Length > 1 ? dane[1]?.Trim() : "";
                if (opis == "-") { opis = ""; }
                string komunikat = !string.IsNullOrWhiteSpace(opis) ? opis
                    : nowsza ? "Dostępna jest nowsza wersja (" + dane[0] + "). Kliknij „Najnowsza wersja”, aby pobrać." : "";
                if (!string.IsNullOrWhiteSpace(komunikat))
                {
                    textBoxWersjaInfo.Text = komunikat;
                    textBoxWersjaInfo.Visibility = Visibility.Visible;
                }
                // Lets the About view, if created, show the version data just fetched.
                OProgramie_OProgramie?.OdswiezWersje();
            }
            catch { }
        }

        private void tabItemStart_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Every click on the Start tab repeats the version check in the background.
            SprawdzWersjeAsync();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Saves the profile and window geometry on close; closing is never cancelled, even if
            // the save fails.
            ZapiszProfilPoCichu();
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            if (e.Uri != null)
            {
                FunkcjeUI.OtworzAdres(e.Uri.AbsoluteUri);
            }
            // Marked handled so the hyperlink does not try to navigate inside the window.
            e.Handled = true;
        }
        //Enter w polach logowania to klik w odpowiedni przycisk
        private void textBoxSql_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                // The text box is passed as sender, so the test runs with messages and saves the
                // profile like a click.
                buttonTestujSQL_Click(sender, null);
            }
        }

        private void textBoxLicencja_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                buttonSprawdzLicencje_Click(sender, null);
            }
        }
        #endregion
    }
}
