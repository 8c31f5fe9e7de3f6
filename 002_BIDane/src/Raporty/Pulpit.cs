/*
 * Computes the dashboard tiles by running catalogue reports through the report engine, so that
 * each tile shows the same numbers as the report it links to. Kafle pairs each tile's description
 * with a compute function, and KafelPulpitu.Licz calls it, then fills in the report id and the
 * elapsed time. Each compute function builds ParametryRaportu through Parametry, with the period
 * worked out from ctx.Dzis and stored as a custom range, and runs the report through Raport. It
 * then takes the report's KPIs, trims and reorders its rows, or builds a new DataTable for a
 * chart. The same parameter object goes back in the result, so the report opened from the tile
 * repeats the tile's query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BI.Dane.Raporty
{
    /// <summary>Jak pulpit rysuje kafel.</summary>
    public enum ERodzajKafla
    {
        /// <summary>Siatka wskaźników z porównaniem.</summary>
        Wskazniki,
        /// <summary>Ranking z paskami: etykieta z ostatniej kolumny grupowania, wartość z pierwszej kolumny kwoty.</summary>
        Lista,
        /// <summary>12 miesięcy sprzedaży wobec roku wcześniej i marża %: kolumny miesiac_e, netto, netto_rok, marza_proc.</summary>
        WykresMiesiecy,
        /// <summary>Wskaźniki i dwa wykresy porównania: kolumny etykieta, biez_n, poprz_n, biez, poprz.</summary>
        WskazniciWykres,
        /// <summary>Lista alertów z odnośnikami do raportów.</summary>
        Alerty
    }

    /// <summary>Kafel pulpitu: opis i sposób liczenia.</summary>
    public class KafelPulpitu
    {
        /// <summary>
        /// Compute function for the tile; it gets the context and token and returns a result that
        /// Licz completes with RaportId and CzasMs.
        /// </summary>
        private readonly Func<KontekstRaportu, CancellationToken, WynikKafla> _licz;

        /// <summary>
        /// Internal: tiles are created inside this assembly, as in the Kafle list.
        /// </summary>
        internal KafelPulpitu(string id, string tytul, string opis, int kolumny, string raportId, ERodzajKafla rodzaj,
            Func<KontekstRaportu, CancellationToken, WynikKafla> licz, bool numeruj = false)
        {
            Id = id;
            Tytul = tytul;
            Opis = opis;
            Kolumny = kolumny;
            RaportId = raportId;
            Rodzaj = rodzaj;
            Numeruj = numeruj;
            _licz = licz;
        }

        /// <summary>Stały identyfikator — zapisywany w układzie pulpitu w profilu.</summary>
        public string Id { get; }
        public string Tytul { get; }
        public string Opis { get; }
        /// <summary>Szerokość w kolumnach siatki pulpitu; 4 = cały wiersz.</summary>
        public int Kolumny { get; }
        /// <summary>Raport otwierany z tytułu kafla; null = brak.</summary>
        public string RaportId { get; }
        public ERodzajKafla Rodzaj { get; }
        /// <summary>Numerowana lista (ranking).</summary>
        public bool Numeruj { get; }

        /// <summary>Liczy kafel (wątek roboczy); anulowanie kończy się OperationCanceledException.</summary>
        public WynikKafla Licz(KontekstRaportu ctx, CancellationToken ct)
        {
            // The stopwatch starts before the cancellation check, so CzasMs covers the whole
            // compute function, including every report query it runs.
            var stoper = Stopwatch.StartNew();
            // A token that is already cancelled throws here, before any query starts.
            ct.ThrowIfCancellationRequested();
            var wynik = _licz(ctx, ct);
            // A compute function may point the title at another report; otherwise the tile's own
            // RaportId is used, which is null for the alerts tile.
            if (wynik.RaportId == null) wynik.RaportId = RaportId;
            wynik.CzasMs = stoper.ElapsedMilliseconds;
            return wynik;
        }
    }

    /// <summary>Wynik policzenia kafla.</summary>
    public class WynikKafla
    {
        /// <summary>Tabela dla list i wykresów.</summary>
        public WynikRaportu Wynik { get; set; }
        /// <summary>
        /// Starts as an empty list, so a result that fills only the table or only the alerts still
        /// has an empty list here.
        /// </summary>
        public List<Kpi> Wskazniki { get; set; } = new List<Kpi>();
        public List<Alert> Alerty { get; set; } = new List<Alert>();
        /// <summary>Podpis pod kaflem — okres i parametry.</summary>
        public string Podpis { get; set; }
        /// <summary>
        /// Set by KafelPulpitu.Licz after the compute function returns.
        /// </summary>
        public long CzasMs { get; set; }
        /// <summary>Raport otwierany z tytułu; null = ten z kafla.</summary>
        public string RaportId { get; set; }
        /// <summary>Parametry, z którymi raport pokazuje te same liczby.</summary>
        public ParametryRaportu Parametry { get; set; }
    }

    /// <summary>Alert pulpitu.</summary>
    public class Alert
    {
        /// <summary>2 = czerwony, 1 = pomarańczowy, 0 = informacja.</summary>
        public int Poziom { get; set; }
        public string Tekst { get; set; }
        public string RaportId { get; set; }
        /// <summary>
        /// The parameters the alert was computed with, including the filters switched on for it, so
        /// the opened report lists the same items.
        /// </summary>
        public ParametryRaportu Parametry { get; set; }
    }

    /// <summary>
    /// Kafle pulpitu. Każdy liczy raport katalogu, który pokazuje te same liczby w całości, silnikiem raportów
    /// i z parametrami, z którymi raport otwiera się z tytułu kafla — kafel i raport nie mogą się rozjechać.
    /// </summary>
    public static class Pulpit
    {
        /// <summary>Kafle w kolejności domyślnej; identyfikatory zapisuje układ pulpitu w profilu.</summary>
        public static IReadOnlyList<KafelPulpitu> Kafle { get; } = new List<KafelPulpitu>
        {
            new KafelPulpitu("sprzedaz", "Sprzedaż",
                "Sprzedaż netto dziś, w tym miesiącu i w tym roku wobec poprzedniego okresu, marża %, liczba dokumentów i średni koszyk.",
                4, "PUL-01", ERodzajKafla.WskazniciWykres, Sprzedaz),
            new KafelPulpitu("naleznosci", "Należności",
                "Otwarte należności na dziś: saldo, po terminie, udział przeterminowanych i liczba dłużników (raport FIN-01).",
                1, "FIN-01", ERodzajKafla.Wskazniki, (ctx, ct) => Wskazniki("FIN-01", ctx, ct)),
            new KafelPulpitu("zobowiazania", "Zobowiązania",
                "Otwarte zobowiązania na dziś: saldo, po terminie, do zapłaty w 7 dni i w tym miesiącu (raport FIN-02).",
                1, "FIN-02", ERodzajKafla.Wskazniki, (ctx, ct) => Wskazniki("FIN-02", ctx, ct)),
            new KafelPulpitu("magazyn", "Magazyn",
                "Wartość i stan magazynu dziś, liczba towarów i rezerwacje (raport TOW-05).",
                1, "TOW-05", ERodzajKafla.Wskazniki, (ctx, ct) => Wskazniki("TOW-05", ctx, ct)),
            new KafelPulpitu("zamowienia", "Zamówienia od klientów",
                "Niezrealizowane zamówienia od klientów (ZK) z ostatnich 365 dni: wartość, liczba, opóźnione i średni czas realizacji (raport ZAM-01).",
                1, "ZAM-01", ERodzajKafla.Wskazniki, (ctx, ct) => Wskazniki("ZAM-01", ctx, ct)),
            new KafelPulpitu("wz", "WZ bez faktury",
                "Wydania bez faktury z ostatnich 365 dni: wartość do zafakturowania, liczba WZ, najstarsza i wartość magazynowa (raport MAG-02).",
                1, "MAG-02", ERodzajKafla.Wskazniki, (ctx, ct) => Wskazniki("MAG-02", ctx, ct)),
            new KafelPulpitu("wykres12", "Sprzedaż — 12 miesięcy",
                "Sprzedaż netto w ostatnich 12 miesiącach (z bieżącym) wobec tych samych miesięcy rok wcześniej i marża % (raport SPR-01).",
                2, "SPR-01", ERodzajKafla.WykresMiesiecy, Wykres12),
            new KafelPulpitu("top_klienci", "Top 10 klientów",
                "Klienci z największą sprzedażą netto w ostatnich 365 dniach (raport KH-01).",
                1, "KH-01", ERodzajKafla.Lista, (ctx, ct) => Lista("KH-01", "kontrahent", ctx, ct), numeruj: true),
            new KafelPulpitu("top_towary", "Top 10 towarów",
                "Towary z największą sprzedażą netto w ostatnich 365 dniach (raport TOW-01).",
                1, "TOW-01", ERodzajKafla.Lista, (ctx, ct) => Lista("TOW-01", "towar", ctx, ct), numeruj: true),
            new KafelPulpitu("aging", "Należności wg wieku",
                "Saldo otwartych należności w przedziałach dni po terminie: w terminie, 1–7, 8–14, 15–30, 31–60, 61–90, ponad 90 (raport FIN-01).",
                1, "FIN-01", ERodzajKafla.Lista, Aging),
            new KafelPulpitu("alerty", "Alerty",
                "Sprawy do załatwienia: należności po terminie, WZ bez faktury, zamówienia po terminie, stany poniżej minimum, sprzedaż poniżej kosztu — kliknij, żeby otworzyć raport.",
                2, null, ERodzajKafla.Alerty, Alerty)
        };

        /// <summary>Liczba z rzeczownikiem w odpowiedniej formie: „1 raport”, „3 raporty”, „5 raportów”, „22 raporty”, „12 raportów”.</summary>
        public static string Licz(int n, string jeden, string kilka, string wiele)
        {
            // Absolute values, so a negative count picks its form from the same digits as the
            // positive one.
            int m10 = Math.Abs(n) % 10, m100 = Math.Abs(n) % 100;
            // Only exactly 1 takes the singular form; endings 2–4 take "kilka" unless the number
            // ends in 12–14. Examples: 22 gives m10=2 and m100=22, so "kilka"; 12 gives m100=12,
            // so "wiele"; 21 gives m10=1, so "wiele".
            string forma = n == 1 ? jeden : m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? kilka : wiele;
            return n + " " + forma;
        }

        // ---- kafle ----

        private const int DlugoscListy = 10;

        /// <summary>Kafle wskaźników raportu — te same, które raport pokazuje nad tabelą.</summary>
        private static WynikKafla Wskazniki(string raportId, KontekstRaportu ctx, CancellationToken ct)
        {
            // The period comes from the report's own default preset, computed from ctx.Dzis.
            var par = Parametry(raportId, ctx);
            var w = Raport(raportId, par, ctx, ct);
            // Copies the report's KPIs, so the tile shows the same figures the report shows above
            // its table.
            return new WynikKafla { Wskazniki = w.Kpi.ToList(), Podpis = Podpis(raportId, par, ctx), Parametry = par };
        }

        /// <summary>Pierwsze wiersze raportu pogrupowanego po jednym wymiarze, od największej sprzedaży netto.</summary>
        private static WynikKafla Lista(string raportId, string wymiar, KontekstRaportu ctx, CancellationToken ct)
        {
            // Ranking tiles always use the last 365 days, whatever the report's default period,
            // and group by the single dimension given.
            var par = Parametry(raportId, ctx, EPresetOkresu.Ostatnie365Dni);
            par.Wymiary = new List<string> { wymiar };
            var w = Raport(raportId, par, ctx, ct);
            // The result must have a "netto" column; a null value ranks as 0. Only the first
            // DlugoscListy rows are kept, largest first.
            ZostawWiersze(w, w.Tabela.Rows.Cast<DataRow>().OrderByDescending(r => Liczba(r["netto"])).Take(DlugoscListy));
            return new WynikKafla { Wynik = w, Podpis = Podpis(raportId, par, ctx) + " · sprzedaż netto", Parametry = par };
        }

        /// <summary>Saldo należności w przedziałach wieku — w kolejności przedziałów, nie kwot.</summary>
        private static WynikKafla Aging(KontekstRaportu ctx, CancellationToken ct)
        {
            var par = Parametry("FIN-01", ctx);
            // Groups by the age bucket only. Rows are then ordered by the ordinal text of the
            // bucket value, so the displayed order depends on how those values are written.
            par.Wymiary = new List<string> { "przedzial" };
            var w = Raport("FIN-01", par, ctx, ct);
            ZostawWiersze(w, w.Tabela.Rows.Cast<DataRow>().OrderBy(r => Convert.ToString(r["przedzial"], CultureInfo.InvariantCulture), StringComparer.Ordinal));
            return new WynikKafla { Wynik = w, Podpis = Podpis("FIN-01", par, ctx) + " · saldo", Parametry = par };
        }

        /// <summary>
        /// Ostatnie 12 miesięcy (z bieżącym) z SPR-01 po miesiącach z porównaniem rocznym; sprzedaż tych samych miesięcy
        /// rok wcześniej — z tego samego raportu za rok wcześniej.
        /// </summary>
        private static WynikKafla Wykres12(KontekstRaportu ctx, CancellationToken ct)
        {
            // koniec is the first day of next month, the exclusive end of the range. The range
            // starts 12 months earlier, so the current month is the twelfth. Example: today in
            // mid-month M gives [first of M−11, first of M+1).
            var koniec = new DateTime(ctx.Dzis.Year, ctx.Dzis.Month, 1).AddMonths(1);
            var par = Parametry("SPR-01", ctx, new Okres(koniec.AddMonths(-12), koniec));
            par.Wymiary = new List<string> { "miesiac" };
            // A yearly comparison on the returned parameters, so the report opened from the tile
            // compares with the year before.
            par.Porownanie = EPorownanie.Roczne;
            var biez = PoMiesiacach(Raport("SPR-01", par, ctx, ct));
            // Checks for cancellation between the two report runs.
            ct.ThrowIfCancellationRequested();
            // Clones the parameters, so the year-earlier changes do not reach par, which goes back
            // in the result.
            var parRok = par.Klon();
            parRok.OkresOd = par.OkresOd.Value.AddYears(-1);
            // OkresDo is inclusive, so one day is taken off koniec−1 year. ParametryRaportu.Okres
            // adds it back, giving [start−1 year, koniec−1 year).
            parRok.OkresDo = koniec.AddYears(-1).AddDays(-1);
            // The year-earlier run needs no comparison of its own; its rows are used directly as
            // the comparison.
            parRok.Porownanie = EPorownanie.Brak;
            var rok = PoMiesiacach(Raport("SPR-01", parRok, ctx, ct));

            var t = new DataTable("wykres12");
            t.Columns.Add("miesiac", typeof(DateTime));
            t.Columns.Add("miesiac_e", typeof(string));
            t.Columns.Add("netto", typeof(decimal));
            t.Columns.Add("netto_rok", typeof(decimal));
            t.Columns.Add("marza_proc", typeof(decimal));
            // Steps through the 12 first-of-month dates. A month missing from a run gives 0 sales,
            // and a missing or null margin stays DBNull instead of 0.
            for (var m = par.OkresOd.Value; m < koniec; m = m.AddMonths(1))
            {
                biez.TryGetValue(m, out DataRow b);
                // The year-earlier row is found under the same month shifted back one year, since
                // both dictionaries are keyed by the month's date.
                rok.TryGetValue(m.AddYears(-1), out DataRow r);
                t.Rows.Add(m, m.ToString("yyyy-MM", CultureInfo.InvariantCulture), b == null ? 0m : Liczba(b["netto"]),
                    r == null ? 0m : Liczba(r["netto"]), b == null || b["marza_proc"] is DBNull ? (object)DBNull.Value : Liczba(b["marza_proc"]));
            }
            // The text label is the visible dimension column. The hidden date column keeps the
            // month granularity and the "miesiac" dimension id.
            var kolEtykiety = new KolumnaWyniku { Nazwa = "miesiac_e", Naglowek = "Miesiąc", Format = EFormat.Tekst, Wymiar = true, WymiarId = "miesiac" };
            var wynik = new WynikRaportu
            {
                Tabela = t,
                Okres = par.Okres,
                Kolumny =
                {
                    new KolumnaWyniku { Nazwa = "miesiac", Naglowek = "Miesiąc", Format = EFormat.Data, Wymiar = true, Ukryta = true, WymiarId = "miesiac", Granulacja = EGranulacja.Miesiac },
                    kolEtykiety,
                    new KolumnaWyniku { Nazwa = "netto", Naglowek = "Sprzedaż netto", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma },
                    new KolumnaWyniku { Nazwa = "netto_rok", Naglowek = "Rok wcześniej", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma },
                    new KolumnaWyniku { Nazwa = "marza_proc", Naglowek = "Marża %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak }
                },
                KolumnyWymiarow = { kolEtykiety }
            };
            // The caption shows both ranges, each formatted as in Okres.ToString.
            return new WynikKafla { Wynik = wynik, Podpis = "12 miesięcy: " + par.Okres + " · rok wcześniej: " + parRok.Okres, Parametry = par };
        }

        /// <summary>
        /// Sprzedaż dziś, od początku miesiąca i od początku roku wobec poprzedniego okresu tej samej długości — wskaźniki
        /// raportu PUL-01 (<see cref="Definicje.DefinicjePulpit.Wskazniki"/>), a na wykresie obok sprzedaży liczba dokumentów
        /// tych okresów z tych samych zapytań SPR-01.
        /// </summary>
        private static WynikKafla Sprzedaz(KontekstRaportu ctx, CancellationToken ct)
        {
            // Filled by DefinicjePulpit.Wskazniki with document counts keyed by the net-sales KPI
            // id; index 0 is read as the current period and index 1 as the previous one.
            var dokumenty = new Dictionary<string, decimal?[]>();
            var kpi = Definicje.DefinicjePulpit.Wskazniki(ctx, ct, dokumenty);
            var dzis = ctx.Dzis.Date;
            // Pairs each chart label with the id of the net-sales KPI for that period.
            var okresy = new[] { Tuple.Create("Dziś", "netto_dzis"), Tuple.Create("Miesiąc", "netto_mies"), Tuple.Create("Rok", "netto_rok") };

            var t = new DataTable("sprzedaz");
            t.Columns.Add("etykieta", typeof(string));
            t.Columns.Add("biez_n", typeof(decimal));
            t.Columns.Add("poprz_n", typeof(decimal));
            t.Columns.Add("biez", typeof(decimal));
            t.Columns.Add("poprz", typeof(decimal));
            foreach (var o in okresy)
            {
                // First throws when the KPI is missing, so Wskazniki must return all three
                // net-sales KPIs.
                var netto = kpi.First(k => k.Id == o.Item2);
                // Null counts and values are charted as 0.
                t.Rows.Add(o.Item1, dokumenty[o.Item2][0] ?? 0m, dokumenty[o.Item2][1] ?? 0m, netto.Wartosc ?? 0m, netto.Poprzednia ?? 0m);
            }
            var kolEtykiety = new KolumnaWyniku { Nazwa = "etykieta", Naglowek = "Okres", Format = EFormat.Tekst, Wymiar = true };
            var wynik = new WynikRaportu
            {
                Tabela = t,
                Kolumny =
                {
                    kolEtykiety,
                    new KolumnaWyniku { Nazwa = "biez_n", Naglowek = "Dokumenty — bieżący okres", Format = EFormat.Liczba },
                    new KolumnaWyniku { Nazwa = "poprz_n", Naglowek = "Dokumenty — poprzedni okres tej samej długości", Format = EFormat.Liczba },
                    new KolumnaWyniku { Nazwa = "biez", Naglowek = "Sprzedaż netto — bieżący okres", Format = EFormat.Kwota },
                    new KolumnaWyniku { Nazwa = "poprz", Naglowek = "Sprzedaż netto — poprzedni okres tej samej długości", Format = EFormat.Kwota }
                },
                KolumnyWymiarow = { kolEtykiety }
            };
            // No RaportId or Parametry is set here, so Licz fills in the tile's own report id.
            return new WynikKafla
            {
                Wynik = wynik,
                // Należności, zobowiązania i magazyn mają swoje kafle.
                Wskazniki = kpi.Where(k => !KpiInnychKafli.Contains(k.Id)).ToList(),
                Podpis = "stan na " + Data(dzis) + " · sprzedaż wobec poprzedniego okresu tej samej długości"
            };
        }

        /// <summary>Wskaźniki PUL-01 pokazywane na kaflach należności, zobowiązań i magazynu.</summary>
        private static readonly string[] KpiInnychKafli = { "naleznosci", "nal_po_terminie", "zob_7dni", "magazyn" };

        /// <summary>Warunki, które raporty już wskazują — każdy z raportem i parametrami, które pokazują te same pozycje.</summary>
        private static WynikKafla Alerty(KontekstRaportu ctx, CancellationToken ct)
        {
            // The alerts tile is a snapshot for ctx.Dzis and has no period.
            var wynik = new WynikKafla { Podpis = "stan na " + Data(ctx.Dzis) };

            var par = Parametry("FIN-01", ctx);
            // The overdue-only filter goes on the same parameters stored in the alert, so the
            // opened report lists only overdue items.
            par.Filtr("tylko_po_terminie").Tekst = "1";
            var w = Raport("FIN-01", par, ctx, ct);
            // Kafel returns 0 for a missing KPI, so a missing KPI raises no alert.
            if (Kafel(w, "po_terminie") > 0)
                wynik.Alerty.Add(new Alert { Poziom = 2, RaportId = "FIN-01", Parametry = par,
                    Tekst = "Należności po terminie: " + Kwota(Kafel(w, "po_terminie")) + " — dłużników: " + Kafel(w, "dluznicy").ToString("0", CultureInfo.CurrentCulture) });

            par = Parametry("MAG-02", ctx);
            w = Raport("MAG-02", par, ctx, ct);
            // WZ documents older than 30 days raise the level to red; younger ones give orange.
            if (Kafel(w, "dokumenty") > 0)
                wynik.Alerty.Add(new Alert { Poziom = Kafel(w, "najstarszy") > 30 ? 2 : 1, RaportId = "MAG-02", Parametry = par,
                    Tekst = Kafel(w, "dokumenty").ToString("0", CultureInfo.CurrentCulture) + " WZ bez faktury na " + Kwota(Kafel(w, "wartosc"))
                        + ", najstarsza sprzed " + Licz((int)Kafel(w, "najstarszy"), "dnia", "dni", "dni") });

            par = Parametry("ZAM-01", ctx);
            // Only unfinished orders, matching what the alert counts.
            par.Filtr("tylko_niezreal").Tekst = "1";
            w = Raport("ZAM-01", par, ctx, ct);
            if (Kafel(w, "opoznione") > 0)
                wynik.Alerty.Add(new Alert { Poziom = 1, RaportId = "ZAM-01", Parametry = par,
                    Tekst = "Zamówienia od klientów po terminie realizacji: " + Kwota(Kafel(w, "opoznione")) });

            par = Parametry("TOW-06", ctx);
            // Only items below their minimum stock level.
            par.Filtr("tylko_braki").Tekst = "1";
            w = Raport("TOW-06", par, ctx, ct);
            if (Kafel(w, "braki_n") > 0)
                wynik.Alerty.Add(new Alert { Poziom = 1, RaportId = "TOW-06", Parametry = par,
                    Tekst = Licz((int)Kafel(w, "braki_n"), "towar", "towary", "towarów") + " poniżej stanu minimalnego" });

            // TOW-08 runs over its default period, and the alert text names that period.
            par = Parametry("TOW-08", ctx);
            w = Raport("TOW-08", par, ctx, ct);
            if (Kafel(w, "poz_ponizej") > 0)
                wynik.Alerty.Add(new Alert { Poziom = 1, RaportId = "TOW-08", Parametry = par,
                    Tekst = Licz((int)Kafel(w, "poz_ponizej"), "pozycja sprzedana", "pozycje sprzedane", "pozycji sprzedanych")
                        + " poniżej kosztu (" + par.Okres + ")" });

            // When no condition fired, a single informational entry is added with no report to
            // open.
            if (wynik.Alerty.Count == 0)
                wynik.Alerty.Add(new Alert { Poziom = 0,
                    Tekst = "Brak alertów: należności w terminie, WZ zafakturowane, zamówienia w terminie, stany nie niższe od minimum, sprzedaż nie poniżej kosztu." });
            return wynik;
        }

        // ---- pomocnicze ----

        /// <summary>
        /// Parametry jak domyślne ekranu raportu (grupowanie, porównanie, wartości list), z okresem liczonym od ctx.Dzis
        /// i zapisanym jako własny zakres — raport otwarty z kafla pokazuje dokładnie ten okres.
        /// </summary>
        private static ParametryRaportu Parametry(string raportId, KontekstRaportu ctx, EPresetOkresu? preset = null)
        {
            // Without a preset, the report's default period is used; either way it is computed
            // from ctx.Dzis, not from the machine date.
            return Parametry(raportId, ctx, Okres.ZPresetu(preset ?? KatalogRaportow.Znajdz(raportId).DomyslnyOkres, ctx.Dzis));
        }

        private static ParametryRaportu Parametry(string raportId, KontekstRaportu ctx, Okres okres)
        {
            var def = KatalogRaportow.Znajdz(raportId);
            // Stored as a custom range with the inclusive last day. ParametryRaportu.Okres then
            // rebuilds the same half-open period: for the last 365 days, Od = dzis−364 and OkresDo
            // = dzis, giving [dzis−364, dzis+1) again.
            var p = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = okres.Od, OkresDo = okres.DoWlacznie,
                Wymiary = new List<string>(def.DomyslneWymiary) };
            // Without a definition default, Porownanie keeps the ParametryRaportu default, the
            // previous period of the same length.
            if (def.DomyslnePorownanie.HasValue) p.Porownanie = def.DomyslnePorownanie.Value;
            // Only multi-select filters with a default get values. The default is split on commas
            // and trimmed, so "a, b" becomes ["a", "b"].
            foreach (var f in def.Filtry)
                if (f.Typ == ETypFiltru.Wielowybor && !string.IsNullOrEmpty(f.Domyslna))
                    p.Filtr(f.Id).Wybrane = f.Domyslna.Split(',').Select(x => x.Trim()).ToList();
            return p;
        }

        private static WynikRaportu Raport(string raportId, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            // Each call looks the definition up in the catalogue again and runs it with the given
            // parameters.
            return SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz(raportId), par, ctx, ct);
        }

        /// <summary>Podpis okresu: raport ze stanem na dziś albo zakres dat.</summary>
        private static string Podpis(string raportId, ParametryRaportu par, KontekstRaportu ctx)
        {
            // Reports without a period are captioned with today's date instead of a range.
            return KatalogRaportow.Znajdz(raportId).MaOkres ? par.Okres.ToString() : "stan na " + Data(ctx.Dzis);
        }

        /// <summary>Zostawia w tabeli wyniku tylko podane wiersze, w podanej kolejności.</summary>
        private static void ZostawWiersze(WynikRaportu w, IEnumerable<DataRow> wiersze)
        {
            // Clone copies only the schema, without rows.
            var t = w.Tabela.Clone();
            // ToList runs the ordering over the old rows before any row is imported.
            foreach (var r in wiersze.ToList())
                t.ImportRow(r);
            // Only the table is replaced; Kolumny, Kpi and the other result fields stay as the
            // report produced them.
            w.Tabela = t;
        }

        private static Dictionary<DateTime, DataRow> PoMiesiacach(WynikRaportu w)
        {
            // Rows whose "miesiac" is not a date are skipped. Each month must appear only once,
            // since ToDictionary throws on a duplicate key.
            return w.Tabela.Rows.Cast<DataRow>().Where(r => r["miesiac"] is DateTime).ToDictionary(r => (DateTime)r["miesiac"]);
        }

        /// <summary>Wartość kafla raportu o danym Id; 0, gdy go nie ma.</summary>
        private static decimal Kafel(WynikRaportu w, string id)
        {
            // A null KPI value also counts as 0.
            return w.Kpi.FirstOrDefault(k => k.Id == id)?.Wartosc ?? 0m;
        }

        private static decimal Liczba(object o)
        {
            // DBNull and null become 0; anything else is converted using the invariant culture.
            return o is DBNull || o == null ? 0m : Convert.ToDecimal(o, CultureInfo.InvariantCulture);
        }

        private static string Kwota(decimal kwota)
        {
            // Two decimals with the current culture's separators, followed by the currency suffix.
            return kwota.ToString("N2", CultureInfo.CurrentCulture) + " zł";
        }

        private static string Data(DateTime d)
        {
            // Same day format as Okres.ToString, so captions match the printed ranges.
            return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }
    }
}
