/*
 * Builds the manager dashboard figures by running other catalogue reports through
 * SilnikRaportow.WykonajAgregat with no dimensions and reading back their single totals row, so
 * each figure comes from the same engine as its source report. Wskazniki builds the Kpi list in a
 * fixed order: three sales periods ending today, each with its comparison period, then margin,
 * document count and average basket from the month rows, then present-state receivables, payables
 * and stock value. Konfiguruj hands PulpitMenedzera to the PUL-01 catalogue entry. PulpitMenedzera
 * turns the list into a text table in numbered sections and also attaches the Kpi objects
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>
    /// PUL-01 „Pulpit menedżera”: wskaźniki firmy na dziś. Każda liczba pochodzi z raportu katalogu, który
    /// ją pokazuje w całości (SPR-01, FIN-01, FIN-02, TOW-05), liczonego tym samym silnikiem — raport,
    /// kafle pulpitu (<see cref="Wskazniki"/>) i raporty źródłowe nie mogą się rozjechać.
    /// </summary>
    public static class DefinicjePulpit
    {
        public static void Konfiguruj()
        {
            // Looks up the PUL-01 entry and passes PulpitMenedzera to Specjalnie as the function
            // that builds the report; the Objasnij text is the explanation shown for it.
            KatalogRaportow.Znajdz("PUL-01")
                .Specjalnie(PulpitMenedzera)
                .Objasnij("Stan firmy na dziś bez klikania po raportach. Sprzedaż netto dziś, od początku miesiąca i od początku roku — każda wobec poprzedniego okresu tej samej długości (wczoraj, tyle samo dni przed początkiem miesiąca, roku); marża %, liczba dokumentów i średni koszyk — od początku miesiąca. Sprzedaż, marża i dokumenty liczone jak w raporcie „Sprzedaż w czasie” (faktury, paragony, korekty i zwroty ze znakiem). Należności ogółem i przeterminowane — jak „Należności — struktura wiekowa”, zobowiązania do zapłaty w 7 dni — jak „Zobowiązania — harmonogram”, wartość magazynu — jak „Wartość i struktura magazynu” (stan dziś). Te same liczby pokazują kafle pulpitu.");
        }

        /// <summary>
        /// Wskaźniki pulpitu na dzień ctx.Dzis (Id: netto_dzis, netto_mies, netto_rok, marza_proc, dokumenty,
        /// sredni_dok, naleznosci, nal_po_terminie, zob_7dni, magazyn) — dla raportu PUL-01 i kafli pulpitu.
        /// <paramref name="dokumenty"/>, gdy podany, dostaje dla netto_dzis, netto_mies i netto_rok liczbę
        /// dokumentów sprzedaży okresu i okresu poprzedniego.
        /// </summary>
        public static List<Kpi> Wskazniki(KontekstRaportu ctx, CancellationToken ct, IDictionary<string, decimal?[]> dokumenty = null)
        {
            // .Date drops the time of day, so each period starts at midnight; every period ends at
            // dzis.AddDays(1), which covers all of today.
            var dzis = ctx.Dzis.Date;
            var wynik = new List<Kpi>();
            // Sprzedaż: dziś, miesiąc i rok do dziś, każdy wobec poprzedniego okresu tej samej długości.
            var okresy = new[]
            {
                Tuple.Create("netto_dzis", "Sprzedaż netto — dziś", new Okres(dzis, dzis.AddDays(1))),
                Tuple.Create("netto_mies", "Sprzedaż netto — miesiąc", new Okres(new DateTime(dzis.Year, dzis.Month, 1), dzis.AddDays(1))),
                Tuple.Create("netto_rok", "Sprzedaż netto — rok", new Okres(new DateTime(dzis.Year, 1, 1), dzis.AddDays(1)))
            };
            // Kept from the netto_mies pass so the margin, document and basket KPIs reuse those
            // two rows instead of running the month query again.
            DataRow miesiac = null, miesiacPoprz = null;
            foreach (var o in okresy)
            {
                // DoPorownania with EPorownanie.Okres gives the comparison period; its ToString
                // becomes the label shown next to the previous value.
                var poprzedni = o.Item3.DoPorownania(EPorownanie.Okres);
                // Two aggregate runs per period, current and comparison, so this loop runs six
                // SPR-01 queries.
                var b = Sprzedaz(o.Item3, ctx, ct);
                var p = Sprzedaz(poprzedni, ctx, ct);
                wynik.Add(new Kpi { Id = o.Item1, Nazwa = o.Item2, Wartosc = Liczba(b, "netto"), Poprzednia = Liczba(p, "netto"), Format = EFormat.Kwota,
                    OpisPorownania = poprzedni.ToString() });
                // Matched by Id text: if netto_mies is renamed, both rows stay null and Liczba
                // reports 0 for all three month KPIs.
                if (o.Item1 == "netto_mies") { miesiac = b; miesiacPoprz = p; }
                // Filled only when the caller passed a dictionary; each entry is [current,
                // previous] document count, and the indexer overwrites an existing key.
                if (dokumenty != null) dokumenty[o.Item1] = new[] { Liczba(b, "dokumenty"), Liczba(p, "dokumenty") };
            }
            // Labels the three month KPIs with the comparison period of okresy[1], the netto_mies
            // entry.
            string opisMies = okresy[1].Item3.DoPorownania(EPorownanie.Okres).ToString();
            wynik.Add(new Kpi { Id = "marza_proc", Nazwa = "Marża % — miesiąc", Wartosc = Liczba(miesiac, "marza_proc"), Poprzednia = Liczba(miesiacPoprz, "marza_proc"),
                Format = EFormat.Procent, OpisPorownania = opisMies });
            wynik.Add(new Kpi { Id = "dokumenty", Nazwa = "Dokumenty sprzedaży — miesiąc", Wartosc = Liczba(miesiac, "dokumenty"), Poprzednia = Liczba(miesiacPoprz, "dokumenty"),
                Format = EFormat.Liczba, OpisPorownania = opisMies });
            wynik.Add(new Kpi { Id = "sredni_dok", Nazwa = "Średni koszyk — miesiąc", Wartosc = Liczba(miesiac, "sredni_dok"), Poprzednia = Liczba(miesiacPoprz, "sredni_dok"),
                Format = EFormat.Kwota, OpisPorownania = opisMies, Opis = "Sprzedaż netto / liczba dokumentów." });

            // Rozrachunki i magazyn — stan na dziś, bez okresu.
            var nal = Stan("FIN-01", ctx, ct, "saldo", "po_terminie");
            // WzrostDobry = false marks a rise as unfavourable; the state figures set no
            // Poprzednia, so PulpitMenedzera leaves their previous-period cell empty.
            wynik.Add(new Kpi { Id = "naleznosci", Nazwa = "Należności ogółem", Wartosc = Liczba(nal, "saldo"), Format = EFormat.Kwota, WzrostDobry = false });
            wynik.Add(new Kpi { Id = "nal_po_terminie", Nazwa = "Należności przeterminowane", Wartosc = Liczba(nal, "po_terminie"), Format = EFormat.Kwota, WzrostDobry = false });
            // Only do_7 is requested, so the query returns that one measure.
            var zob = Stan("FIN-02", ctx, ct, "do_7");
            wynik.Add(new Kpi { Id = "zob_7dni", Nazwa = "Zobowiązania do zapłaty w 7 dni", Wartosc = Liczba(zob, "do_7"), Format = EFormat.Kwota, WzrostDobry = false,
                Opis = "Termin płatności w ciągu najbliższych 7 dni (bez przeterminowanych)." });
            var mag = Stan("TOW-05", ctx, ct, "wartosc");
            wynik.Add(new Kpi { Id = "magazyn", Nazwa = "Wartość magazynu", Wartosc = Liczba(mag, "wartosc"), Format = EFormat.Kwota,
                Opis = "Pozostałe ilości dostaw × ich cena zakupu — stan dziś." });
            // The list holds ten entries in fixed order: three sales, three month figures, four
            // state figures.
            return wynik;
        }

        /// <summary>Raport PUL-01: wskaźniki jako kafle i tabela sekcja → wskaźnik z porównaniem.</summary>
        private static WynikRaportu PulpitMenedzera(KontekstRaportu ctx, ParametryRaportu par, CancellationToken ct)
        {
            // Called without the dictionary, so no document counts are collected here.
            var kpi = Wskazniki(ctx, ct);
            var t = new DataTable();
            t.Columns.Add("sekcja", typeof(string)); t.Columns.Add("wskaznik", typeof(string));
            // Values and previous values are stored as preformatted strings so amounts,
            // percentages and counts can share one column; only zmiana_proc stays numeric.
            t.Columns.Add("wartosc", typeof(string)); t.Columns.Add("poprzednia", typeof(string)); t.Columns.Add("zmiana_proc", typeof(decimal));
            foreach (var k in kpi)
            {
                // Any Id not matched by the earlier branches falls into section 2; that covers
                // marza_proc, dokumenty and sredni_dok, and also any new Kpi unless this chain is
                // extended.
                string sekcja = k.Id.StartsWith("netto", StringComparison.Ordinal) ? "1. Sprzedaż"
                    : k.Id == "naleznosci" || k.Id == "nal_po_terminie" || k.Id == "zob_7dni" ? "3. Należności i zobowiązania"
                    : k.Id == "magazyn" ? "4. Magazyn" : "2. Miesiąc: marża i dokumenty";
                // Example: a previous Kwota value of 1500 becomes the formatted amount followed by
                // the comparison label in parentheses; a missing DeltaProc becomes DBNull and the
                // cell stays empty.
                t.Rows.Add(sekcja, k.Nazwa, Tekst(k.Wartosc, k.Format), k.Poprzednia.HasValue ? Tekst(k.Poprzednia, k.Format) + " (" + k.OpisPorownania + ")" : "",
                    k.DeltaProc.HasValue ? (object)Math.Round(k.DeltaProc.Value, 1) : DBNull.Value);
            }
            var wynik = new WynikRaportu { Tabela = t };
            // Sumowanie is Brak on every column because the values are text; sekcja serves as its
            // own key column.
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "sekcja", Naglowek = "Sekcja", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "sekcja", KolumnaKlucza = "sekcja" });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "wskaznik", Naglowek = "Wskaźnik", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "wartosc", Naglowek = "Wartość", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "poprzednia", Naglowek = "Poprzedni okres", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "zmiana_proc", Naglowek = "Zmiana %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak });
            // The two text columns, the first two entries of Kolumny, are declared as the
            // dimensions.
            wynik.KolumnyWymiarow = new List<KolumnaWyniku> { wynik.Kolumny[0], wynik.Kolumny[1] };
            // The same Kpi objects go into the result so the report shows them alongside the
            // table.
            wynik.Kpi.AddRange(kpi);
            // The date uses InvariantCulture, while values in the table are formatted by Tekst
            // with CurrentCulture.
            wynik.Naglowek = "Stan na " + ctx.Dzis.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + " · sprzedaż wobec poprzedniego okresu tej samej długości";
            return wynik;
        }

        /// <summary>Sumy SPR-01 (netto, marża %, dokumenty, średni koszyk) za okres — jeden wiersz bez grupowania.</summary>
        private static DataRow Sprzedaz(Okres okres, KontekstRaportu ctx, CancellationToken ct)
        {
            // OkresDo gets DoWlacznie, the inclusive end, while the Okres itself ends at the next
            // day; with Wymiary empty the engine returns one totals row for the whole period.
            var par = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = okres.Od, OkresDo = okres.DoWlacznie, Porownanie = EPorownanie.Brak,
                Wymiary = new List<string>(), Miary = new List<string> { "netto", "marza", "marza_proc", "dokumenty", "sredni_dok" } };
            return PierwszyWiersz(SilnikRaportow.WykonajAgregat(KatalogRaportow.Znajdz("SPR-01"), par, ctx, ct));
        }

        /// <summary>Sumy podanych miar raportu „na dziś” z jego domyślnymi filtrami — jeden wiersz bez grupowania.</summary>
        private static DataRow Stan(string raportId, KontekstRaportu ctx, CancellationToken ct, params string[] miary)
        {
            // Preset and period are left unset, so the report's own defaults decide the date; only
            // the listed measures are aggregated.
            var par = new ParametryRaportu { Porownanie = EPorownanie.Brak, Wymiary = new List<string>(), Miary = miary.ToList() };
            return PierwszyWiersz(SilnikRaportow.WykonajAgregat(KatalogRaportow.Znajdz(raportId), par, ctx, ct));
        }

        /// <summary>
        /// Null for a missing table or zero rows; Liczba then reports 0.
        /// </summary>
        private static DataRow PierwszyWiersz(WynikRaportu w) => w.Tabela != null && w.Tabela.Rows.Count > 0 ? w.Tabela.Rows[0] : null;

        /// <summary>Wartość kolumny wiersza sum; brak wiersza (brak danych) = 0, NULL = brak wartości.</summary>
        private static decimal? Liczba(DataRow r, string kolumna)
        {
            // No row means the query found nothing, shown as 0 rather than as missing.
            if (r == null) return 0m;
            // A NULL in an existing row stays null, so Tekst shows a dash; other values are
            // converted with InvariantCulture.
            return r[kolumna] is DBNull ? (decimal?)null : Convert.ToDecimal(r[kolumna], CultureInfo.InvariantCulture);
        }

        private static string Tekst(decimal? v, EFormat f)
        {
            // Missing values print as a dash whatever the format.
            if (!v.HasValue) return "—";
            switch (f)
            {
                // Two decimals with group separators; under pl-PL 1234.5 gives 1 234,50 followed
                // by " zł".
                case EFormat.Kwota: return v.Value.ToString("N2", CultureInfo.CurrentCulture) + " zł";
                // One decimal, no grouping; 23.456 gives 23,5 % under pl-PL.
                case EFormat.Procent: return v.Value.ToString("0.0", CultureInfo.CurrentCulture) + " %";
                // Counts and any other format print grouped with no decimals.
                default: return v.Value.ToString("N0", CultureInfo.CurrentCulture);
            }
        }
    }
}
