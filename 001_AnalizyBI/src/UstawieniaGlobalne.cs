using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Media;
using System.Xml.Serialization;
using AnalizyBI.Serwis;
using AnalizyBI.UI_UserSettings;

namespace AnalizyBI
{
    /// <summary>
    /// Wspólne dla całego programu: katalogi, linki, kolory, wersja i stan licencji.
    /// </summary>
    public static class UstawieniaGlobalne
    {
        /// <summary>
        /// Katalog danych programu (Ustawienia.xml). Liczony bez żadnej wcześniejszej konfiguracji,
        /// bo czyta go już inicjalizacja UIManager.
        /// </summary>
        public static string FolderUstawienUI { get; } =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AnalizyBI");

        /// <summary>Katalog logów; wołający tworzą go przed zapisem lub otwarciem.</summary>
        public static string SciezkaLogow { get; } = Path.Combine(FolderUstawienUI, "Logi");

        /// <summary>Strona pobrania najnowszej wersji (z pliku ustawień).</summary>
        public static string LinkPobierz => UIManager.Ustawienia.Link_Pobierz;

        /// <summary>Strona pakietu All Inclusive (z pliku ustawień).</summary>
        public static string LinkAllInclusive => UIManager.Ustawienia.Link_AllInclusive;

        public static MainWindow MainWindowRef { get; set; }

        public static Brush KolorBlad { get; } = Pedzel(211, 5, 5);

        public static Brush KolorOstrzezenie { get; } = Pedzel(241, 147, 9);

        public static Brush KolorSukces { get; } = Pedzel(6, 122, 27);

        // Zamrożony pędzel można czytać z każdego wątku.
        private static Brush Pedzel(byte r, byte g, byte b)
        {
            var pedzel = new SolidColorBrush(Color.FromRgb(r, g, b));
            pedzel.Freeze();
            return pedzel;
        }

        /// <summary>Zainstalowana wersja programu (wersja zestawu, np. 1.0.0).</summary>
        public static string Wersja { get; } = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        #region WERSJA
        /// <summary>Klient serwera wersji programu.</summary>
        public static KlientApi ApiZenrilor { get; } = new KlientApi();

        public static DaneDodatku Pobierz_DaneDodatku()
        {
            return new DaneDodatku { Symbol = "AnalizyBI" };
        }

        /// <summary>Ostatnia odpowiedź serwera wersji: [0] najnowsza wersja, [1] opis; null, gdy nieznana.</summary>
        public static string[] InfoOWersji { get; set; }

        /// <summary>Czy najnowsza wersja z <see cref="InfoOWersji"/> jest wyższa od zainstalowanej (nieznana — nie).</summary>
        public static bool CzyJestNowszaWersja()
        {
            string[] info = InfoOWersji;
            Version najnowsza, zainstalowana;
            if (info == null || info.Length == 0 || !Version.TryParse((info[0] ?? "").Trim(), out najnowsza)
                || !Version.TryParse(Wersja, out zainstalowana))
                return false;
            return Pelna(najnowsza) > Pelna(zainstalowana);
        }

        // Brakujące części numeru liczą się jako 0, więc 1.2 i 1.2.0.0 to ta sama wersja.
        private static Version Pelna(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }
        #endregion

        #region LICENCJA
        // Wołający OdswiezStanLicencji trzymają tę blokadę.
        public static readonly object BlokadaOdswiezania = new object();

        public static bool Demo { get; set; } = true;

        public static EPowodDemo PowodDemo { get; set; } = EPowodDemo.BrakKluczaLubNip;

        public static string PowodDemoSzczegoly { get; set; } = "";

        public static bool AllInclusive { get; set; }

        /// <summary>NIP licencji z ostatniego sprawdzenia.</summary>
        public static string Nip { get; private set; } = "";

        // Ostatnia odpowiedź serwera i NIP|klucz, którego dotyczyła — sprawdzenie bez wymuszenia jej używa.
        private static StanLicencji _odpowiedzSerwera;
        private static string _odpowiedzDla;

        /// <summary>
        /// Sprawdza licencję (NIP i klucz z profilu, NIP podmiotu z bazy) i ustawia Demo, PowodDemo,
        /// PowodDemoSzczegoly, AllInclusive i Nip. Nie rzuca: każdy błąd kończy się wersją demo.
        /// </summary>
        public static StanLicencji OdswiezStanLicencji(string nip, string klucz, string nipPodmiotu, int proby, bool wymusPobranieZSerwera)
        {
            // Do czasu rozstrzygnięcia obowiązuje demo — nic nie zostaje odblokowane po poprzednim sprawdzeniu.
            Demo = true;
            PowodDemo = EPowodDemo.BrakKluczaLubNip;
            PowodDemoSzczegoly = "";
            AllInclusive = false;
            nip = (nip ?? "").Trim();
            klucz = (klucz ?? "").Trim();
            Nip = nip;
            try
            {
                if (nip == "" || klucz == "" || nip.ToLower() == "demo" || klucz.ToLower() == "demo")
                    return new StanLicencji { Podstawowa = new StatusLicencji(), AllIn = new StatusLicencji() };

                StanLicencji stan = null;
                string dla = nip + "|" + klucz;
                if (!wymusPobranieZSerwera && _odpowiedzDla == dla)
                    stan = _odpowiedzSerwera;
                if (stan == null)
                {
                    stan = PobierzZSerwera(nip, klucz, proby);
                    if (stan != null)
                    {
                        _odpowiedzSerwera = stan;
                        _odpowiedzDla = dla;
                    }
                }
                if (stan == null)
                    return StanBleduPobrania();

                StatusLicencji podst = stan.Podstawowa ?? new StatusLicencji();
                SprawdzDate(podst);
                SprawdzDate(stan.AllIn);
                if (podst.Zablokowana)
                {
                    PowodDemo = EPowodDemo.Zablokowana;
                    PowodDemoSzczegoly = podst.Powod ?? "";
                }
                else if (podst.Wygasla)
                {
                    PowodDemo = EPowodDemo.Wygasla;
                    PowodDemoSzczegoly = podst.WaznaDo.HasValue ? podst.WaznaDo.Value.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : "";
                }
                else if (podst.BladPobrania)
                    PowodDemo = EPowodDemo.BladPobrania;
                else if (!podst.Wazna)
                    PowodDemo = EPowodDemo.BrakLicencji;
                else if (!string.IsNullOrWhiteSpace(nipPodmiotu) && SameZnaki(nip) != SameZnaki(nipPodmiotu))
                {
                    // Licencja jest na NIP z profilu; podłączony podmiot ma inny.
                    PowodDemo = EPowodDemo.NiezgodnyNip;
                    PowodDemoSzczegoly = "licencja: " + nip + ", podmiot: " + nipPodmiotu.Trim();
                }
                else
                {
                    // Podpisu klucza nie da się tu sprawdzić (brak klucza producenta), więc sama odpowiedź
                    // serwera nie zdejmuje demo — inaczej zdjąłby je każdy serwer wpisany w ustawieniach.
                    PowodDemo = EPowodDemo.BlednyKlucz;
                }
                // Pokazany stan All Inclusive zgadza się z tym, na co program pozwala.
                if (!AllInclusive && stan.AllIn != null) stan.AllIn.Wazna = false;
                return stan;
            }
            catch
            {
                return StanBleduPobrania();
            }
        }

        // Licencji nie udało się pobrać: demo z powodem BladPobrania.
        private static StanLicencji StanBleduPobrania()
        {
            PowodDemo = EPowodDemo.BladPobrania;
            return new StanLicencji
            {
                Podstawowa = new StatusLicencji { BladPobrania = true },
                AllIn = new StatusLicencji { BladPobrania = true }
            };
        }

        // Licencja z minioną datą ważności jest wygasła, cokolwiek podał serwer (także zapamiętana odpowiedź).
        private static void SprawdzDate(StatusLicencji s)
        {
            if (s != null && !s.Bezterminowa && s.WaznaDo.HasValue && s.WaznaDo.Value.Date < DateTime.Today)
            {
                s.Wazna = false;
                s.Wygasla = true;
            }
        }

        // NIP bez kresek i spacji, wielkimi literami — do porównania.
        private static string SameZnaki(string nip)
        {
            return new string((nip ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        // Pyta serwer licencji (adres z ustawień) do 'proby' razy; null, gdy nie ma adresu albo poprawnej odpowiedzi.
        private static StanLicencji PobierzZSerwera(string nip, string klucz, int proby)
        {
            string adres = UIManager.Ustawienia.Serwer_Licencji;
            if (string.IsNullOrWhiteSpace(adres)) return null;
            var pola = new Dictionary<string, string>
            {
                { "nip", nip }, { "klucz", klucz }, { "symbol", Pobierz_DaneDodatku().Symbol }, { "wersja", Wersja }
            };
            for (int proba = 1; proba <= proby; proba++)
            {
                string odpowiedz = KlientApi.Wyslij(adres, pola);
                if (odpowiedz != null)
                {
                    try
                    {
                        using (var czytnik = new StringReader(odpowiedz))
                            return (StanLicencji)new XmlSerializer(typeof(StanLicencji)).Deserialize(czytnik);
                    }
                    catch { }
                }
                if (proba < proby) Thread.Sleep(1000);
            }
            return null;
        }
        #endregion
    }

    /// <summary>Dane tego dodatku, którymi przedstawia się serwerom (wersji, licencji, logu).</summary>
    public class DaneDodatku
    {
        public string Symbol { get; set; }
    }
}
