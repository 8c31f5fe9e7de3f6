// Dane połączenia testów z zastępczym serwerem SQL (stubs/SqlServer): adres, konto z ustawienia.env,
// bazy przykładowe i stały „dziś”, wokół którego zbudowano dane (serwer uruchamia stubs/SqlServer/start.sh).

using System;
using System.IO;
using System.Linq;
using BI.Dane;

namespace BI.Testy
{
    public static class SerwerTestowy
    {
        /// <summary>Firma przykładowa (rok dokumentów do 2026-06-20).</summary>
        public const string Podmiot = "BI_Demo";
        /// <summary>Druga firma (starsza wersja programu w właściwościach bazy).</summary>
        public const string Podmiot2 = "BI_Druga";
        /// <summary>Baza z tabelami, ale bez danych własnej firmy.</summary>
        public const string NiePodmiot = "BI_Inna";
        public const string Demo = Podmiot;
        public const string Druga = Podmiot2;

        public static readonly DateTime Dzis = new DateTime(2026, 6, 20);

        private static readonly string Katalog = Path.Combine(KatalogRepozytorium(), "stubs", "SqlServer");
        private static readonly int Port = int.TryParse(Environment.GetEnvironmentVariable("BI_SQL_PORT"), out var p) ? p : int.Parse(Ustawienie("BI_SQL_PORT"));

        public static DanePolaczenia Dane(string baza = Podmiot)
        {
            return new DanePolaczenia
            {
                Serwer = "127.0.0.1," + Port,
                AutentykacjaWindows = false,
                Uzytkownik = Ustawienie("BI_SQL_UZYTKOWNIK"),
                Haslo = Ustawienie("BI_SQL_HASLO"),
                Baza = baza
            };
        }

        private static string Ustawienie(string nazwa)
            => File.ReadAllLines(Path.Combine(Katalog, "ustawienia.env"))
                .Select(l => l.Split('=', 2)).First(w => w.Length == 2 && w[0].Trim() == nazwa)[1].Trim();

        private static string KatalogRepozytorium()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "stubs", "SqlServer", "ustawienia.env"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("Nie znaleziono stubs/SqlServer/ustawienia.env nad " + AppContext.BaseDirectory);
        }
    }
}
