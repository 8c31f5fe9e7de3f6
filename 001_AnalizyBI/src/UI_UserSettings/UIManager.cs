using AnalizyBI.Serwis;
using BI.Dane.Raporty;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace AnalizyBI.UI_UserSettings
{
    /// <summary>
    /// Zapisany zestaw parametrów raportu.
    /// </summary>
    public class PresetRaportu
    {
        // Identyfikator raportu: Id (np. "TOW-04") dla katalogowych, Nazwa dla zewnętrznych
        public string RaportId { get; set;}

        public string Nazwa { get; set; }

        public ParametryRaportu Parametry { get; set; }

    }

    public class Profil
    {
        public string NazwaProfilu { get; set; } = "Domyślny";

        // Połączenie z bazą MS SQL
        public string MSSQL_Adres { get; set; } = "(local)\\INSERTGT";

        public bool MSSQL_Autentykacja { get; set; } = true;

        public string MSSQL_User { get; set; } = "sa";

        /// <summary>Hasło serwera MS SQL — w pliku ustawień zapisane wyłącznie szyfrowane (właściwość MSSQL_PasswordEnc).</summary>
        [XmlIgnore()]
        public string MSSQL_Password
        {
            // The password is held only in encrypted form; each read decrypts and each write
            // encrypts again.
            get { return SzyfrowanieHasla.Odszyfruj(MSSQL_PasswordEnc); }
            set { MSSQL_PasswordEnc = SzyfrowanieHasla.Zaszyfruj(value); }
        }

        /// <summary>
        /// This is the value serialized to the file; MSSQL_Password itself is skipped by
        /// XmlSerializer.
        /// </summary>
        public string MSSQL_PasswordEnc { get; set; } = "";

        public bool MSSQL_SkonfigurowanoPolaczenie { get; set; } = false;

        /// <summary>Nazwa bazy MS SQL = kod podmiotu.</summary>
        public string ERP_Podmiot { get; set; } = "";

        /// <summary>
        /// NIP określony w licencji programu.
        /// </summary>
        public string Licencja_NIP { get; set; } = "demo";
        /// <summary>
        /// Klucz określony w licencji programu.
        /// </summary>
        public string Licencja_Klucz { get; set; } = "demo";

        // ─── Raporty BI ────────────────────────────────────────────────────

        /// <summary>Limit czasu jednego uruchomienia raportu, w sekundach.</summary>
        public int Raporty_LimitCzasuSek { get; set; } = 120;

        /// <summary>
        /// Limit rejestru jednego raportu; dozwolone wartości: SilnikRaportow.LimityRejestru.
        /// </summary>
        public int Raporty_LimitRejestru { get; set; } = 5000;

        public List<PresetRaportu> Raporty_Presety { get; set; } = new List<PresetRaportu>();

        /// <summary>Kafelki widoczne na pulpicie, w kolejności (identyfikatory raportów; Id "TOW-04" lub nazwa zewnętrznego).</summary>
        public List<string> Pulpit_Kafle { get; set; } = new List<string>();

        /// <summary>Kafelki ukryte na pulpicie.</summary>
        public List<string> Pulpit_KafleUkryte { get; set; } = new List<string>();

        /// <summary>Raporty ulubione (Id "TOW-04" lub Nazwa).</summary>
        public List<string> Raporty_Ulubione { get; set; } = new List<string>();

        /// <summary>
        /// Uzupełnia brakujące lub nieprawidłowe wartości wartościami domyślnymi i usuwa puste pozycje list.
        /// </summary>
        public void UzupelnijBraki()
        {
            if (string.IsNullOrWhiteSpace(NazwaProfilu))
                NazwaProfilu = "Domyślny";
            if (MSSQL_Adres == null)
                MSSQL_Adres = "";
            if (MSSQL_User == null)
                MSSQL_User = "";
            if (MSSQL_PasswordEnc == null)
                MSSQL_PasswordEnc = "";
            if (ERP_Podmiot == null)
                ERP_Podmiot = "";
            if (Licencja_NIP == null)
                Licencja_NIP = "demo";
            if (Licencja_Klucz == null)
                Licencja_Klucz = "demo";
            // Only zero or less is reset to 120; values outside 10–3600 are kept.
            if (Raporty_LimitCzasuSek <= 0)
                Raporty_LimitCzasuSek = 120;
            // A register limit outside the allowed list falls back to 5000.
            if (Array.IndexOf(SilnikRaportow.LimityRejestru, Raporty_LimitRejestru) < 0)
                Raporty_LimitRejestru = 5000;

            if (Raporty_Presety == null)
                Raporty_Presety = new List<PresetRaportu>();
            // Presets with no report id or name are dropped because nothing can refer to them.
            Raporty_Presety.RemoveAll(p => p == null || string.IsNullOrWhiteSpace(p.RaportId) || string.IsNullOrWhiteSpace(p.Nazwa));

            if (Pulpit_Kafle == null)
                Pulpit_Kafle = new List<string>();
            Pulpit_Kafle.RemoveAll(string.IsNullOrWhiteSpace);

            if (Pulpit_KafleUkryte == null)
                Pulpit_KafleUkryte = new List<string>();
            Pulpit_KafleUkryte.RemoveAll(string.IsNullOrWhiteSpace);

            if (Raporty_Ulubione == null)
                Raporty_Ulubione = new List<string>();
            Raporty_Ulubione.RemoveAll(string.IsNullOrWhiteSpace);
        }

        /// <summary>
        /// Klonuje profil przez serializację i deserializację XML.
        /// </summary>
        public Profil Klonuj()
        {
            // Serializing and reading back gives a copy with separate lists and presets; only the
            // encrypted password is carried.
            var serializer = new XmlSerializer(typeof(Profil));
            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, this);
                ms.Position = 0;
                return (Profil)serializer.Deserialize(ms);
            }
        }

        public override string ToString() => NazwaProfilu;
    }

    public static class UIManager
    {
        static string LocalPath = Path.Combine(UstawieniaGlobalne.FolderUstawienUI, "Ustawienia.xml");

        public static string SciezkaPliku => LocalPath;

        public static UstawieniaAplikacji Ustawienia = new UstawieniaAplikacji();

        // Plik wczytano albo go nie było — dopiero wtedy Zapisz() zapisuje.
        private static bool _znanaZawartoscPliku = false;

        /// <summary>
        /// Zapisuje ustawienia do pliku przez plik tymczasowy, ponawiając próbę, gdy plik jest zajęty.
        /// </summary>
        public static void Zapisz()
        {
            // Stays false after a failed Wczytaj, so a read error cannot lead to the file being
            // replaced with defaults.
            if (!_znanaZawartoscPliku)
            {
                // Pliku nie udało się wczytać — zapis nadpisałby istniejącą konfigurację pustymi danymi.
                Loguj("Pominięto zapis ustawień: nie udało się wcześniej wczytać pliku, więc zapis nadpisałby " +
                      "istniejącą konfigurację pustymi danymi. Zamknij program i sprawdź plik: " + LocalPath);
                return;
            }

            var s_ustawienia = new XmlSerializer(typeof(UstawieniaAplikacji));
            Directory.CreateDirectory(Path.GetDirectoryName(LocalPath));

            // Zapis do pliku tymczasowego i podmiana; poprzednia wersja trafia do .bak.
            string tmp = LocalPath + ".tmp", bak = LocalPath + ".bak";
            const int proby = 5;
            for (int proba = 1; ; proba++)
            {
                try
                {
                    // Writing to the temporary file first means the real file is never left half
                    // written.
                    using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        s_ustawienia.Serialize(file, Ustawienia);
                    // File.Replace needs an existing target; on first save the file is simply
                    // moved into place.
                    if (File.Exists(LocalPath))
                        File.Replace(tmp, LocalPath, bak, ignoreMetadataErrors: true);
                    else
                        File.Move(tmp, LocalPath);
                    return;
                }
                catch (IOException) when (proba < proby)
                {
                    Thread.Sleep(100);
                }
                catch (IOException ex)
                {
                    Loguj("Nie udało się zapisać ustawień (plik zajęty): " + ex.Message);
                    // The leftover temporary file is removed; failure to remove it is ignored.
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    return;
                }
            }
        }

        /// <summary>Gdy podczas ostatniego Wczytaj() plik ustawień nie istniał i przywrócono go z kopii zapasowej — opis zdarzenia (inaczej null).</summary>
        public static string OstatnieOstrzezenieWczytania { get; private set; }

        public static void Wczytaj()
        {
            // Każde wczytanie zaczyna od nowa.
            _znanaZawartoscPliku = false;
            OstatnieOstrzezenieWczytania = null;

            var s_ustawienia = new XmlSerializer(typeof(UstawieniaAplikacji));

            // Kopia zapasowa tworzona przy podmianie pliku w Zapisz().
            string sciezkaBak = LocalPath + ".bak";
            bool przywroconoZKopii = false;

            // Plik może być chwilowo niedostępny (zajęty przez inny proces) — ponawiamy.
            const int proby = 10;
            for (int proba = 1; ; proba++)
            {
                // A missing file with a backup may be a replace in progress, so the loop waits
                // before restoring.
                if (!File.Exists(LocalPath))
                {
                    // Brak pliku i kopii: nowe ustawienia, zapis utworzy plik
                    if (!File.Exists(sciezkaBak))
                    {
                        Ustawienia = new UstawieniaAplikacji();
                        _znanaZawartoscPliku = true;
                        return;
                    }

                    // Kopia istnieje — czekamy, czy plik nie pojawi się sam, a potem przywracamy go z kopii.
                    if (proba < proby)
                        Thread.Sleep(150);
                    else
                    {
                        // If the file vanishes again after a restore, the next pass throws instead
                        // of restoring in a loop.
                        if (przywroconoZKopii)
                            throw new FileNotFoundException("Plik ustawień znika mimo przywrócenia z kopii zapasowej (" + sciezkaBak + "). " +
                                "Zamknij inne uruchomione kopie programu i sprawdź, czy antywirus lub synchronizacja nie usuwa tego pliku.", LocalPath);

                        // overwrite false: if the file appeared meanwhile, Copy throws and loading
                        // stops with an error.
                        try { File.Copy(sciezkaBak, LocalPath, overwrite: false); }
                        catch (Exception exBak) { throw new FileNotFoundException("Plik ustawień nie istnieje, a nie udało się przywrócić go z kopii zapasowej (" + sciezkaBak + "): " +
                            exBak.Message + ". Przywróć plik z kopii ręcznie albo zamknij inne uruchomione kopie programu i spróbuj ponownie.", LocalPath); }
                        // The loop continues and reads the restored file on the next pass.
                        przywroconoZKopii = true;
                        OstatnieOstrzezenieWczytania = "Plik ustawień " + LocalPath + " nie istniał — przywrócono go z kopii zapasowej (" + sciezkaBak + "). " +
                            "Sprawdź w programie, czy profile i ustawienia są aktualne.";
                        Loguj(OstatnieOstrzezenieWczytania, ERodzajInfo.Ostrzezenie);
                    }
                }
                else
                {
                    try
                    {
                        // FileShare.Read lets other readers in but stops writers during
                        // deserialization.
                        using (var file = new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                            Ustawienia = (UstawieniaAplikacji)s_ustawienia.Deserialize(file);

                        // Uzupełnienie brakujących wartości w profilach
                        if (Ustawienia.Profile != null)
                            foreach (var p in Ustawienia.Profile)
                                p.UzupelnijBraki();
                        _znanaZawartoscPliku = true;
                    }
                    // Plik chwilowo zajęty — ponawiamy
                    catch (IOException) when (proba < proby) { Thread.Sleep(150); continue; }
                    // Reached only after a successful read, ending the loop.
                    break;
                }
            }
        }

        /// <summary>Zapisuje wiadomość do logu „ustawienia"; błędy zapisu logu są pomijane.</summary>
        private static void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Blad)
        {
            // Logging failures are swallowed so a save or load never fails because of the log.
            try { new PlikLog(UstawieniaGlobalne.SciezkaLogow, "ustawienia").Loguj(wiadomosc, rodzaj); } catch { }
        }
    }
}
