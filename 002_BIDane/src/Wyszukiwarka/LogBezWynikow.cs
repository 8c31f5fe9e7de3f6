using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BI.Dane.Wyszukiwarka
{
    /// <summary>
    /// Szuflada do pracy nad słownikiem.
    ///
    /// Dopisuje linię TYLKO wtedy, gdy zapytanie nic nie znalazło — czyli wpisuje je ktoś,
    /// kto nie znalazł tego, czego szukał. Każde zapytanie trafia do pliku raz na sesję.
    /// </summary>
    public class LogBezWynikow
    {
        /// <summary>Nazwa pliku logu w katalogu podanym w konstruktorze.</summary>
        public const string NazwaPliku = "wyszukiwarka-bez-wynikow.txt";

        /// <summary>Krótszych zapytań nie logujemy.</summary>
        public const int MinDlugosc = 3;

        /// <summary>Powyżej tego rozmiaru plik jest przycinany.</summary>
        public const long MaksBajtow = 512 * 1024;

        /// <summary>Ile linii zostaje po przycięciu.</summary>
        public const int ZostawLinii = 500;

        /// <summary>
        /// Case-insensitive, matching the rule that the same query is logged once per session
        /// regardless of letter case. It lives only as long as this instance.
        /// </summary>
        private readonly HashSet<string> _zapisane = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly string _katalog;

        public LogBezWynikow(string katalogLogow)
        {
            _katalog = katalogLogow;
            Sciezka = Path.Combine(katalogLogow, NazwaPliku);
        }

        public string Sciezka { get; private set; }

        /// <summary>
        /// <c>null</c>, gdy ostatni zapis się udał. Zapis nie rzuca: apka bez możliwości zapisu ma działać dalej,
        /// a utrata logu to nie błąd użytkownika.
        /// </summary>
        public string OstatniBlad { get; private set; }

        /// <summary>Spaja wielokrotne spacje, które przy wklejaniu się zdarzają.</summary>
        public static string Normalizuj(string zapytanie)
        {
            return Regex.Replace((zapytanie ?? "").Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Zwraca <c>true</c>, gdy coś dopisał. <c>false</c> gdy zapytanie jest za krótkie,
        /// już było w tej sesji albo zapis się nie udał — wtedy <see cref="OstatniBlad"/> mówi dlaczego.
        /// </summary>
        public bool Zapisz(string zapytanie, string podmiot)
        {
            string zap = Normalizuj(zapytanie);
            // The length is measured after normalization, so "  ab  " counts as 2 characters and
            // is not logged.
            if (zap.Length < MinDlugosc) return false;
            // To samo zapytanie bez względu na wielkość liter zapisujemy raz na sesję.
            if (!_zapisane.Add(zap)) return false;

            // Fields are separated by tabs. Normalizuj collapses all whitespace, including tabs,
            // into single spaces, so neither field can break the column layout.
            string linia =
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" +
                zap + "\t" +
                Normalizuj(podmiot);

            try
            {
                // Recreates the directory on every write so that logging still works if the folder
                // is removed while the program runs.
                Directory.CreateDirectory(_katalog);
                // Trimming happens before appending, so the file may briefly exceed MaksBajtow by
                // the one new line.
                Przytnij();
                File.AppendAllText(Sciezka, linia + Environment.NewLine, Encoding.UTF8);
                OstatniBlad = null;
                return true;
            }
            catch (Exception ex)
            {
                // Zwalniamy wpis, żeby kolejna próba po przywróceniu zapisu nie była gaszona
                // przez deduplikację.
                _zapisane.Remove(zap);
                OstatniBlad = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Gdy plik przekroczy <see cref="MaksBajtow"/>, zostawia w nim tylko ostatnie <see cref="ZostawLinii"/> linii.
        /// </summary>
        private void Przytnij()
        {
            var info = new FileInfo(Sciezka);
            if (!info.Exists || info.Length <= MaksBajtow) return;

            string[] wszystkie = File.ReadAllLines(Sciezka, Encoding.UTF8);
            // Keeps the last 500 lines; if the file has fewer lines, all of them are kept.
            string[] zostaw = wszystkie.Skip(Math.Max(0, wszystkie.Length - ZostawLinii)).ToArray();

            // Zapis przez plik roboczy i podmianę — przerwany zapis nie zostawia uciętego logu.
            string roboczy = Sciezka + ".tmp";
            File.WriteAllLines(roboczy, zostaw, Encoding.UTF8);
            // Delete and then Move is not atomic: a failure between these two steps leaves only
            // the .tmp file, and the next append starts a fresh log.
            File.Delete(Sciezka);
            File.Move(roboczy, Sciezka);
        }
    }
}
