// Dane połączenia testów z zastępczym serwerem SQL (stubs/SqlServer): adres, konto z ustawienia.env,
// bazy przykładowe i stały „dziś”, wokół którego zbudowano dane (serwer uruchamia stubs/SqlServer/start.sh).

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BI.Dane;
using BI.Dane.Raporty;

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
        private static readonly int Port = int.Parse(Ustawienie("BI_SQL_PORT"));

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

        /// <summary>Kontekst raportów na bazie <paramref name="baza"/> z „dziś” próbki.</summary>
        public static KontekstRaportu Kontekst(string baza = Podmiot) => new KontekstRaportu(Dane(baza), 120) { Dzis = Dzis };

        /// <summary>Parametry raportu z okresem własnym [od, do].</summary>
        public static ParametryRaportu Wlasny(DateTime od, DateTime @do)
            => new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = od, OkresDo = @do };

        /// <summary>Liczba z komórki wyniku (NULL = 0).</summary>
        public static decimal Dec(object v) => v is DBNull || v == null ? 0m : Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>Pierwsza komórka wyniku zapytania na próbce jako liczba.</summary>
        public static decimal Skalar(KontekstRaportu ctx, string sql, Dictionary<string, object> parametry)
            => Dec(ctx.Wykonaj(sql, parametry, CancellationToken.None).Rows[0][0]);

        // Jak w start.sh: zmienna środowiska o tej samej nazwie ma pierwszeństwo przed ustawienia.env.
        private static string Ustawienie(string nazwa)
            => Environment.GetEnvironmentVariable(nazwa) is string z && z != "" ? z
                : File.ReadAllLines(Path.Combine(Katalog, "ustawienia.env"))
                    .Select(l => l.Split('=', 2)).First(w => w.Length == 2 && w[0].Trim() == nazwa)[1].Trim();

        private static string KatalogRepozytorium()
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "stubs", "SqlServer", "ustawienia.env"))) d = d.Parent;
            return d?.FullName ?? throw new InvalidOperationException("Nie znaleziono stubs/SqlServer/ustawienia.env nad " + AppContext.BaseDirectory);
        }
    }
}
