/*
 * Registers the Towary report definitions in the report catalog. `Konfiguruj` looks up each entry
 * by id with `KatalogRaportow.Znajdz` and configures it through fluent calls: data source,
 * measures and dimensions written as SQL expressions, filters, defaults, tiles, chart, drill-down
 * and explanation text. SQL fragments kept in constants are spliced into many measure and filter
 * expressions, so changing one changes every report that uses it. A cached auxiliary stock
 * definition backs `DoliczStany`, a post-step attached to TOW-01 and TOW-11. That step runs a
 * second aggregate query on the same grouping and copies today's stock, reservations and available
 * quantity into the matching sales rows by row key.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>
    /// Katalog Towary — sprzedaż wg towaru, stany, braki i nadwyżki, rotacja, martwy zapas, propozycja zamówienia,
    /// marże, higiena danych i kartoteka. Reguły wspólne w <see cref="Wspolne"/>.
    /// </summary>
    public static class DefinicjeTowary
    {
        // Definicja pomocnicza stanu dziś — poza katalogiem.
        private static DefinicjaRaportu _stanyDef;

        // Dostępne = stan − rezerwacje.
        private const string Dostepne = "(s.st_Stan - s.st_StanRez)";
        // Średnia dzienna sprzedaż = sprzedana ilość / liczba dni okresu (ze źródła sprzedaży).
        private const string SrDzienna = "(ISNULL(sp.ilosc, 0) / CONVERT(decimal(18, 6), @dni))";
        // Wiek zapasu = dni od najstarszej dostawy z pozostałą ilością (@dzis).
        private const string WiekZapasu = "DATEDIFF(day, s.najstarsza, @dzis)";

        // Higiena danych (TOW-19): flagi problemów per towar.
        private const string AudytFlagi =
            "CASE WHEN t.tw_IdGrupa IS NULL THEN 1 ELSE 0 END "
            + "+ CASE WHEN t.tw_Rodzaj IN (1, 8) AND ISNULL(c.tc_CenaNetto1, 0) = 0 THEN 1 ELSE 0 END "
            + "+ CASE WHEN c.tc_CenaNetto1 > 0 AND c.tc_CenaNetto1 < c.tc_CenaNetto0 THEN 1 ELSE 0 END "
            + "+ CASE WHEN t.tw_Rodzaj = 1 AND ISNULL(t.tw_PodstKodKresk, '') = '' THEN 1 ELSE 0 END "
            + "+ CASE WHEN t.tw_Rodzaj = 1 AND t.tw_IdPodstDostawca IS NULL THEN 1 ELSE 0 END "
            + "+ CASE WHEN (t.tw_Zablokowany = 1 OR t.tw_Usuniety = 1) AND ISNULL(s.stan, 0) <> 0 THEN 1 ELSE 0 END "
            + "+ CASE WHEN t.tw_Rodzaj IN (1, 8) AND ls.ostatnia IS NULL AND t.tw_Usuniety = 0 THEN 1 ELSE 0 END "
            + "+ CASE WHEN t.tw_Rodzaj = 2 AND ISNULL(s.stan, 0) <> 0 THEN 1 ELSE 0 END "
            + "+ CASE WHEN ISNULL(t.tw_JednMiary, '') = '' THEN 1 ELSE 0 END "
            + "+ CASE WHEN ISNULL(dupl.n, 0) > 1 THEN 1 ELSE 0 END "
            + "+ CASE WHEN ISNULL(dupl_ean.n, 0) > 1 THEN 1 ELSE 0 END";
        /// <summary>
        /// Wraps the flag sum in parentheses so it can be compared (`&gt; 0`) or sorted (`DESC`) as
        /// one value. Example: a product with no group and no unit of measure scores 1 + 1 = 2.
        /// Blocked-or-deleted with stock is a single flag here, while `AudytOpis` lists blocked and
        /// deleted as two texts, so the count can be lower than the number of listed problems.
        /// </summary>
        private const string AudytLiczba = "(" + AudytFlagi + ")";
        /// <summary>
        /// Each CASE yields either ", text" or an empty string, and `STUFF(..., 1, 2, '')` strips
        /// the leading ", " from the concatenation. Example: no group and no unit gives ", bez
        /// grupy, bez jednostki miary", which becomes "bez grupy, bez jednostki miary". With no
        /// problems the string is empty, and SQL Server's STUFF returns NULL when the start
        /// position is past the length. The conditions must stay in step with `AudytFlagi`, and the
        /// aliases c, ls, dupl and dupl_ean must be joined, hence the `Wymaga` calls on the columns
        /// that use it.
        /// </summary>
        private const string AudytOpis =
            "STUFF(CASE WHEN t.tw_IdGrupa IS NULL THEN ', bez grupy' ELSE '' END "
            + "+ CASE WHEN t.tw_Rodzaj IN (1, 8) AND ISNULL(c.tc_CenaNetto1, 0) = 0 THEN ', bez ceny sprzedaży' ELSE '' END "
            + "+ CASE WHEN c.tc_CenaNetto1 > 0 AND c.tc_CenaNetto1 < c.tc_CenaNetto0 THEN ', cena sprzedaży poniżej zakupu' ELSE '' END "
            + "+ CASE WHEN t.tw_Rodzaj = 1 AND ISNULL(t.tw_PodstKodKresk, '') = '' THEN ', bez kodu kreskowego' ELSE '' END "
            + "+ CASE WHEN t.tw_Rodzaj = 1 AND t.tw_IdPodstDostawca IS NULL THEN ', bez dostawcy' ELSE '' END "
            + "+ CASE WHEN t.tw_Zablokowany = 1 AND ISNULL(s.stan, 0) <> 0 THEN ', zablokowany ze stanem' ELSE '' END "
            + "+ CASE WHEN t.tw_Usuniety = 1 AND ISNULL(s.stan, 0) <> 0 THEN ', usunięty ze stanem' ELSE '' END "
            + "+ CASE WHEN t.tw_Rodzaj IN (1, 8) AND ls.ostatnia IS NULL AND t.tw_Usuniety = 0 THEN ', nigdy niesprzedany' ELSE '' END "
            + "+ CASE WHEN t.tw_Rodzaj = 2 AND ISNULL(s.stan, 0) <> 0 THEN ', usługa ze stanem' ELSE '' END "
            + "+ CASE WHEN ISNULL(t.tw_JednMiary, '') = '' THEN ', bez jednostki miary' ELSE '' END "
            + "+ CASE WHEN ISNULL(dupl.n, 0) > 1 THEN ', zdublowana nazwa' ELSE '' END "
            + "+ CASE WHEN ISNULL(dupl_ean.n, 0) > 1 THEN ', zdublowany kod kreskowy' ELSE '' END, 1, 2, '')";
        // Miary stanu magazynowego.
        private static IEnumerable<Miara> MiaryStanu()
        {
            // Quantity on hand summed over the product × warehouse rows in the group.
            yield return new Miara("stan", "Stan", "SUM(s.st_Stan)", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                "Ilość w jednostce podstawowej (tw_Stan).");
            // Reserved quantity, summed the same way as the stock.
            yield return new Miara("rez", "Rezerwacje", "SUM(s.st_StanRez)", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                "Rezerwacje z zamówień ZK (st_StanRez).");
            // The subtraction is done per row and then summed, using the shared `Dostepne`
            // fragment so this measure matches the one in TOW-07.
            yield return new Miara("dostepne", "Dostępne", $"SUM({Dostepne})", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                "Stan − rezerwacje.");
            // Sums a value column that the stock source precomputes per row; the FIFO valuation
            // itself happens in the source, not here.
            yield return new Miara("wartosc", "Wartość magazynu", "SUM(s.wartosc)", EFormat.Kwota, ESumowanie.Suma, domyslna: true,
                "Σ pozostała ilość dostawy × cena dostawy (dok_MagRuch, FIFO Subiekta) — tak liczy Subiekt wartość magazynu.");
            // A product stocked in several warehouses appears in several rows, so distinct counts
            // of subgroups cannot be added up. That is why the total mode is `Brak`.
            yield return new Miara("sku", "Pozycje (towary)", "COUNT(DISTINCT s.st_TowId)", EFormat.Liczba, ESumowanie.Brak, domyslna: true,
                "Liczba różnych towarów w grupie.");
            // Counts product × warehouse rows, so one product in three warehouses counts as 3 here
            // but as 1 in "sku".
            yield return new Miara("wiersze", "Towar × magazyn", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma);
            // Number of delivery batches that still have quantity left, as reported by the source
            // per row.
            yield return new Miara("dostawy", "Dostawy (partie)", "SUM(s.dostawy)", EFormat.Liczba, ESumowanie.Suma,
                opis: "Liczba dostaw z pozostałą ilością.");
            // The CASE returns NULL instead of dividing by zero when the group has no products.
            // Example: value 10000 over 4 products gives 2500. `Przelicz("wartosc", "sku")` names
            // the two measures this ratio is built from for the `Przelicz` total mode.
            yield return new Miara("sr_wart_sku", "Średnia wartość na towar",
                "CASE WHEN COUNT(DISTINCT s.st_TowId) > 0 THEN SUM(s.wartosc) / COUNT(DISTINCT s.st_TowId) END",
                EFormat.Kwota, ESumowanie.Przelicz)
                .Przelicz("wartosc", "sku");
            // Days since the oldest batch with remaining quantity, relative to @dzis. Rows with no
            // delivery give NULL, which MAX ignores; MAX picks the oldest batch in the group.
            yield return new Miara("najstarszy", "Najstarsza dostawa (dni)", "MAX(DATEDIFF(day, s.najstarsza, @dzis))",
                EFormat.Dni, ESumowanie.Max, domyslna: false, opis: "Wiek najstarszej partii z pozostałą ilością.");
        }

        /// <summary>
        /// Dimensions shared by every stock-based report: the common product dimensions plus
        /// warehouse and stock age.
        /// </summary>
        private static IEnumerable<Wymiar> WymiaryStanu()
        {
            // Product dimensions come first, so their ids are also valid grouping keys for the
            // auxiliary stock definition used by `DoliczStany`.
            foreach (var w in Wspolne.Towar())
                yield return w;
            // Groups by warehouse id and displays the name, which needs the warehouse join aliased
            // m.
            yield return new Wymiar("magazyn", "Magazyn", "s.st_MagId", "m.mag_Nazwa", EGranulacja.Brak)
                .Wymaga("m");
            // Numeric keys 0–4 order the buckets, and the labels carry the same number prefix so
            // they also sort correctly as text. Boundaries are inclusive: 90 days is bucket 1 and
            // 91 days is bucket 2. Example: oldest remaining batch 200 days old gives key 3, "3.
            // 6–12 mies.". Rows with no delivery date fall into 0.
            yield return new Wymiar("wiek", "Wiek zapasu",
                    "CASE WHEN s.najstarsza IS NULL THEN 0"
                    + " WHEN DATEDIFF(day, s.najstarsza, @dzis) <= 90 THEN 1"
                    + " WHEN DATEDIFF(day, s.najstarsza, @dzis) <= 180 THEN 2"
                    + " WHEN DATEDIFF(day, s.najstarsza, @dzis) <= 365 THEN 3 ELSE 4 END",
                    "CASE WHEN s.najstarsza IS NULL THEN '0. bez dostawy'"
                    + " WHEN DATEDIFF(day, s.najstarsza, @dzis) <= 90 THEN '1. 0–3 mies.'"
                    + " WHEN DATEDIFF(day, s.najstarsza, @dzis) <= 180 THEN '2. 3–6 mies.'"
                    + " WHEN DATEDIFF(day, s.najstarsza, @dzis) <= 365 THEN '3. 6–12 mies.' ELSE '4. ponad 12 mies.' END",
                    EGranulacja.Brak)
                .ZOpisem("Od najstarszej dostawy z pozostałą ilością (FIFO).", kropka: false);
        }

        /// <summary>
        /// Builds the auxiliary current-stock definition on the first call and returns the cached
        /// `_stanyDef` afterwards. It is flagged `czyWynik: false` and has an empty catalog name,
        /// and it reuses the stock measures, dimensions and filters, so its dimension ids match
        /// those of the sales reports.
        /// </summary>
        private static DefinicjaRaportu StanyDef()
        {
            // The `??` with assignment stores the built definition, so the fluent chain runs only
            // while the field is still null.
            return _stanyDef ?? (_stanyDef = new DefinicjaRaportu(
                    id: "TOW-11#stany", modul: EModul.Towary, katalog: "", nazwa: "Stany (pomocniczy)", opis: "", czyWynik: false)
                .Agregat(Zrodla.Stany) // definicja pomocnicza — stan dziś
                .Miary_(MiaryStanu())
                .Wymiary_(WymiaryStanu())
                .Filtry_(FiltryStanu()));
        }

        /// <summary>Dolicza do wyniku kolumny stanu dziś (stan, rezerwacje, dostępne).</summary>
        private static void DoliczStany(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            // Stock columns are added only to a flat, non-pivot result that has grouping columns
            // and at least one row; otherwise the result is returned unchanged.
            if (par.Przestawna != EGranulacja.Brak || w.KolumnyWymiarow.Count == 0 || w.Tabela.Rows.Count == 0)
                return;
            // The stock query is validated and run against the auxiliary definition, not against
            // the calling report's definition.
            var def = StanyDef();
            // The result's grouping dimension ids become both the stock query's grouping and the
            // basis of the join key.
            var kolKl = w.KolumnyWymiarow.Select(k => k.WymiarId).ToList();
            // If any grouping dimension has no id, is unknown to the stock definition (for example
            // a time period or customer), or is the warehouse, no stock columns are added at all.
            // Example: grouping by product and month stops here, because month is not a stock
            // dimension.
            if (kolKl.Any(id => id == null || def.Wymiary.All(x => x.Id != id) || id == "magazyn"))
                return;
            // Works on a clone of the parameters, so the overrides below are not made through
            // `par` itself.
            var p = par.Klon();
            // Same dimensions in the same order, so both sides produce key strings that can be
            // compared.
            p.Wymiary = kolKl;
            // Requests only the three stock measures that get copied into the sales rows.
            p.Miary = MiaryStanuWSprzedazy.ToList();
            // Comparison and pivot are switched off so the stock result has exactly one plain row
            // per key.
            p.Porownanie = EPorownanie.Brak;
            // Pivot is turned off here as well, even though the check at the start only lets flat
            // results through.
            p.Przestawna = EGranulacja.Brak;
            // zablokowane i usunięte też liczą się do stanu
            p.Filtr("bez_zablokowanych").Tekst = "0";
            // Runs the stock aggregate synchronously with the caller's context and cancellation
            // token, so cancelling the report also cancels this query.
            var ws = SilnikRaportow.WykonajAgregat(def, p, ctx, ct);
            // A key column name falls back to the display column name when no separate key column
            // exists; `kolMoje` uses the same rule.
            var kolStan = ws.KolumnyWymiarow.Select(k => k.KolumnaKlucza ?? k.Nazwa).ToList();
            // Keys are compared ordinally. If two stock rows share a key, the later one overwrites
            // the earlier.
            var mapa = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            // Indexes every stock row by its key so each sales row is matched with one lookup.
            foreach (DataRow r in ws.Tabela.Rows)
                mapa[Wspolne.KluczWiersza(r, kolStan)] = r;
            // Key columns of the sales result, built with the same fallback rule as for the stock
            // result.
            var kolMoje = w.KolumnyWymiarow.Select(k => k.KolumnaKlucza ?? k.Nazwa).ToList();
            // Columns are added before any values are written. A row with no matching stock keeps
            // DBNull in them.
            foreach (string m in MiaryStanuWSprzedazy)
                w.Tabela.Columns.Add(m, typeof(decimal));
            // Copies stock values row by row into the existing sales table; no rows are added or
            // removed.
            foreach (DataRow r in w.Tabela.Rows)
            {
                // Sales rows whose key has no stock row, such as a product with no stock record,
                // are left without stock values.
                if (!mapa.TryGetValue(Wspolne.KluczWiersza(r, kolMoje), out DataRow srodek))
                    continue;
                // Column names equal the stock measure ids, so each value is copied by name.
                foreach (string m in MiaryStanuWSprzedazy)
                    r[m] = srodek[m];
            }
            // Column metadata is registered after the data so the three new columns are displayed
            // and summed as quantities.
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "stan", Naglowek = "Stan bieżący", Format = EFormat.Ilosc,
                Sumowanie = ESumowanie.Suma,
                Opis = "Stan magazynowy dziś (tw_Stan; wszystkie magazyny albo te z filtra „Magazyn”) — obok sprzedaży z okresu." });
            // Reservations column, summed like the stock column.
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "rez", Naglowek = "Rezerwacje", Format = EFormat.Ilosc,
                Sumowanie = ESumowanie.Suma, Opis = "Rezerwacje z zamówień ZK (dziś)." });
            // Available column; the values were already computed by the stock query as stock minus
            // reservations.
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "dostepne", Naglowek = "Dostępne", Format = EFormat.Ilosc,
                Sumowanie = ESumowanie.Suma, Opis = "Stan − rezerwacje (dziś)." });
        }

        /// <summary>
        /// Filters shared by all stock reports; the warehouse filter also narrows the stock columns
        /// added by `DoliczStany`.
        /// </summary>
        private static IEnumerable<DefinicjaFiltru> FiltryStanu()
        {
            // {in} is the placeholder for the list of selected warehouse ids.
            yield return new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "s.st_MagId IN ({in})");
            // Shared product filters, inserted between the warehouse filter and the
            // blocked/deleted switch.
            foreach (var f in Wspolne.FiltryTowaru())
                yield return f;
            // On by default, so blocked and deleted products are hidden. `DoliczStany` sets it to
            // "0" to include them in the stock totals.
            yield return new DefinicjaFiltru("bez_zablokowanych", "Bez zablokowanych i usuniętych",
                ETypFiltru.Przelacznik, "t.tw_Zablokowany = 0 AND t.tw_Usuniety = 0", domyslnaWartosc: "1");
        }

        /// <summary>Rejestracja wszystkich definicji katalogu Towary.</summary>
        public static void Konfiguruj()
        {
            // Sales by product. Sales measures and dimensions, Pareto chart and ABC classification
            // on net sales; `DoliczStany` is attached further down.
            KatalogRaportow.Znajdz("TOW-01")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(Wspolne.MiarySprzedazy())
                .Wymiary_(Wspolne.Towar())
                .Wymiary_(Wspolne.Czas())
                .Wymiary_(Wspolne.Dokument())
                .Wymiary_(Wspolne.Kontrahent("Kontrahent (płatnik)"))
                .Filtry_(Wspolne.FiltrySprzedazy())
                .Domyslnie("towar")
                .Kafle("netto", "marza", "ilosc", "klienci")
                .Wykres(EWykres.Pareto)
                .ABC()
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Klasa ABC: towary uporządkowane od największej sprzedaży netto; A = te, które łącznie dają 80 % sprzedaży, B = kolejne 15 %, C = ostatnie 5 %. Klasa A to zwykle 10–20 % pozycji — tych nie może zabraknąć na stanie. Klasa C zajmuje półkę i kapitał; sprawdź je w raporcie „Martwy i wolno rotujący zapas”. Zmień miarę główną na „Marża”, żeby zobaczyć ABC wg zysku, a nie obrotu.");

            // Stock valuation for today or a chosen day, using the date parameter "dzien". The
            // "only with stock > 0" switch is on by default, so rows with zero or negative stock
            // are hidden unless it is turned off.
            KatalogRaportow.Znajdz("TOW-05")
                .Agregat(Zrodla.StanyNaDzien) // stan dziś albo na wybrany dzień
                .Miary_(MiaryStanu())
                .Wymiary_(WymiaryStanu())
                .Filtr(new DefinicjaFiltru("dzien", "Stan na dzień", ETypFiltru.Data, domyslnaWartosc: null)
                    .Parametr().Wierzch().ZOpisem("Dziś (domyślnie) = stan bieżący z tw_Stan; wcześniejszy dzień = stan odtworzony z dostaw i wydań do tego dnia, w cenach serii z tego dnia — jak zestawienie Subiekta „Remanent na dzień dowolny”. Rezerwacje tylko dla dnia dzisiejszego."))
                .Filtry_(FiltryStanu())
                .Filtr(new DefinicjaFiltru("tylko_ze_stanem", "Tylko ze stanem > 0",
                    ETypFiltru.Przelacznik, "s.st_Stan > 0", domyslnaWartosc: "1"))
                .Domyslnie("magazyn")
                .SortujPo("wartosc")
                .Kafle("wartosc", "stan", "sku", "rez")
                .Wykres(EWykres.Kolowy)
                .Udzial()
                .Drazenie_(EDrazenie.Dostawy)
                .Objasnij("Wartość magazynu = suma pozostałych ilości dostaw × ich cena zakupu (FIFO), każda partia zaokrąglona do grosza — dokładnie tak, jak zestawienie Subiekta „Remanent na dzień dowolny”. „Stan na dzień” cofa raport w czasie: na wybrany dzień program odtwarza z dostaw i wydań, ile każdej partii było na magazynie, w cenie obowiązującej tego dnia (jak „Remanent na dzień dowolny” w Subiekcie); rezerwacje są tylko dla dnia dzisiejszego. Grupuj po grupie towarów, producencie albo dostawcy, żeby zobaczyć, w czym zamrożony jest kapitał; „Wiek zapasu” pokazuje, jak stare są partie. Dwuklik na wierszu → towary, potem dostawy (partie — lista partii pokazuje stan dzisiejszy, nie z wybranego dnia).");

            // Shortages and surpluses against minimum and maximum per product × warehouse. The
            // same conditions recur in the measures, the "sytuacja" dimension and both filters, so
            // they must be changed together. A minimum or maximum of 0 counts as unset and never
            // triggers. Example: minimum 10 and stan_do_limitu 4 give brak_il 6, braki_n 1 and
            // situation 1; maximum 50 and 60 on hand give nadw_il 10.
            KatalogRaportow.Znajdz("TOW-06") // Braki i nadwyżki magazynowe
                .Agregat(Zrodla.Stany) // Minimum/Maksimum z magazynu, a gdy nieustawione — z kartoteki
                .Miary_(MiaryStanu())
                .Miara(new Miara("minimum", "Minimum", "SUM(s.minimum)", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                    "Stan minimalny per magazyn (st_StanMin), a gdy nieustawiony — z kartoteki (tw_StanMin)."))
                .Miara(new Miara("maksimum", "Maksimum", "SUM(s.maksimum)", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                    "Stan maksymalny per magazyn (st_StanMax) albo z kartoteki (tw_StanMaks)."))
                .Miara(new Miara("brak_il", "Brakuje (do minimum)", "SUM(CASE WHEN s.minimum > 0 AND s.stan_do_limitu < s.minimum THEN s.minimum - s.stan_do_limitu ELSE 0 END)", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                    "Ile trzeba dokupić, żeby osiągnąć minimum."))
                .Miara(new Miara("braki_n", "Braki (pozycje)", "SUM(CASE WHEN s.minimum > 0 AND s.stan_do_limitu < s.minimum THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, domyslna: true,
                    "Towar × magazyn ze stanem poniżej minimum."))
                .Miara(new Miara("nadw_il", "Nadwyżka (ponad maksimum)", "SUM(CASE WHEN s.maksimum > 0 AND s.stan_do_limitu > s.maksimum THEN s.stan_do_limitu - s.maksimum ELSE 0 END)", EFormat.Ilosc, ESumowanie.Suma, domyslna: true))
                .Miara(new Miara("nadwyzki_n", "Nadwyżki (pozycje)", "SUM(CASE WHEN s.maksimum > 0 AND s.stan_do_limitu > s.maksimum THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, domyslna: true))
                .Miara(new Miara("zamowione", "Zamówione u dostawców (ZD)", "SUM(ISNULL(zd.ilosc, 0))", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                    "Ilość na niezrealizowanych zamówieniach do dostawców (w drodze).").Wymaga("zd"))
                .Wymiary_(WymiaryStanu())
                .Wymiar(new Wymiar("sytuacja", "Sytuacja", "CASE WHEN s.minimum > 0 AND s.stan_do_limitu < s.minimum THEN 1 WHEN s.maksimum > 0 AND s.stan_do_limitu > s.maksimum THEN 3 ELSE 2 END",
                    "CASE WHEN s.minimum > 0 AND s.stan_do_limitu < s.minimum THEN '1. brak (poniżej minimum)' WHEN s.maksimum > 0 AND s.stan_do_limitu > s.maksimum THEN '3. nadwyżka (ponad maksimum)' ELSE '2. w normie' END", EGranulacja.Brak))
                .Filtry_(FiltryStanu())
                .Filtr(new DefinicjaFiltru("tylko_braki", "Tylko braki", ETypFiltru.Przelacznik, "s.minimum > 0 AND s.stan_do_limitu < s.minimum", domyslnaWartosc: "0"))
                .Filtr(new DefinicjaFiltru("tylko_nadwyzki", "Tylko nadwyżki", ETypFiltru.Przelacznik, "s.maksimum > 0 AND s.stan_do_limitu > s.maksimum", domyslnaWartosc: "0"))
                .Domyslnie("sytuacja", "towar")
                .SortujPo("brak_il")
                .Kafle("braki_n", "brak_il", "nadwyzki_n", "zamowione")
                .SpadekDobry("braki_n", "brak_il", "nadwyzki_n", "nadw_il")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Dostawy)
                .Objasnij("Minimum i maksimum bierzemy z magazynu (Subiekt: stan minimalny/maksymalny w zakładce Stany), a gdy nie są ustawione — z kartoteki towaru. Brak = stan poniżej minimum; nadwyżka = stan ponad maksimum. „Zamówione u dostawców” to ilość na otwartych ZD — brak z pokryciem w ZD nie wymaga działania. Lista „do zamówienia”: przełącz „Tylko braki” i grupuj po dostawcy podstawowym; „do wyprzedaży”: „Tylko nadwyżki”.");

            // Stock rotation: stock measures plus rotation measures over a sales period, 90 days
            // by default. Only products with stock > 0 are shown by default.
            KatalogRaportow.Znajdz("TOW-03")
                .Agregat(Zrodla.StanyRotacja)
                .Miary_(MiaryStanu())
                .Miary_(MiaryRotacji())
                .Wymiary_(WymiaryStanu())
                .Filtry_(FiltryStanu())
                .Filtr(new DefinicjaFiltru("tylko_ze_stanem", "Tylko ze stanem > 0",
                    ETypFiltru.Przelacznik, "s.st_Stan > 0", domyslnaWartosc: "1"))
                .Domyslnie("towar")
                .SortujPo("wartosc")
                .Kafle("wartosc", "koszt_sprz", "rotacja", "dni_zapasu")
                .SpadekDobry("dni_zapasu", "wartosc")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Dostawy)
                .Okres(EPresetOkresu.Ostatnie90Dni)
                .Objasnij("Rotacja = koszt sprzedanego towaru w okresie / obecna wartość zapasu (ile razy w okresie „obrócił się” magazyn; przybliżenie: wartość bieżąca zamiast średniej). Dni zapasu = stan / średnia dzienna sprzedaż z okresu — na ile dni wystarczy towaru przy dotychczasowym tempie. Zmień okres (30/90/365 dni), żeby uśrednić sezonowość. Co zrobić: dni zapasu poniżej czasu dostawy → zamów (raport „Propozycja zamówienia”); setki dni → kandydat do wyprzedaży. Sortuj po „Dni zapasu”, żeby zobaczyć najwolniejsze.");

            // Dead stock over a 365-day default period. Never-sold products get 99999 days, and
            // MIN across rows keeps the most recent sale. The "bez sprzedazy" switch uses `<= 0`,
            // so a net negative quantity from returns also counts as unsold.
            KatalogRaportow.Znajdz("TOW-04")
                .Agregat(Zrodla.StanyRotacja)
                .Miary_(MiaryStanu())
                .Miary_(MiaryRotacji())
                .Miara(new Miara("ostatnia_sprz", "Dni od ostatniej sprzedaży", "MIN(CASE WHEN ls.ostatnia IS NULL THEN 99999 ELSE DATEDIFF(day, ls.ostatnia, @dzis) END)",
                    EFormat.Dni, ESumowanie.Min, domyslna: true, opis: "Najświeższa sprzedaż towaru w całej historii (99999 = nigdy).").Wymaga("ls"))
                .Miara(new Miara("ostatnia_dost", "Dni od ostatniej dostawy", "MIN(DATEDIFF(day, s.ostatnia_dostawa, @dzis))",
                    EFormat.Dni, ESumowanie.Min, domyslna: true, opis: "Najświeższa dostawa z pozostałą ilością."))
                .Wymiary_(WymiaryStanu())
                .Filtry_(FiltryStanu())
                .Filtr(new DefinicjaFiltru("tylko_ze_stanem", "Tylko ze stanem > 0",
                    ETypFiltru.Przelacznik, "s.st_Stan > 0", domyslnaWartosc: "1"))
                .Filtr(new DefinicjaFiltru("bez_sprzedazy", "Tylko bez sprzedaży w okresie",
                    ETypFiltru.Przelacznik, "ISNULL(sp.ilosc, 0) <= 0", domyslnaWartosc: "1")
                    .ZOpisem("Towary ze stanem, których nie sprzedano ani razu w wybranym okresie (90/180/365 dni)."))
                .Domyslnie("wiek", "towar")
                .SortujPo("wartosc")
                .Kafle("wartosc", "stan", "sku", "najstarszy")
                .SpadekDobry("wartosc", "stan", "sku", "najstarszy", "wiersze", "dostawy")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Dostawy)
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Objasnij("Martwy zapas = towar ze stanem, którego nie sprzedano w wybranym okresie (ustaw okres: ostatnie 90, 180 lub 365 dni). „Wartość magazynu” to zamrożony kapitał, „Wiek zapasu” — od najstarszej dostawy (FIFO), więc długo leżąca partia podnosi też ryzyko przeterminowania. Co zrobić: wyłącz przełącznik „bez sprzedaży”, żeby zobaczyć wolno rotujące (mała sprzedaż przy dużym stanie — kolumna „Dni zapasu”); listę do wyprzedaży grupuj po dostawcy (zwrot?) albo po grupie (promocja). Dwuklik → towary → dostawy z datą i ceną zakupu.");

            // Reorder proposal built from the shared `SrDzienna` and `Dostepne` fragments.
            // `{{p:bufor}}` and `{{p:pokrycie}}` are brace escapes in interpolated strings, so the
            // SQL text contains {p:bufor} and {p:pokrycie}, matching the parameter filters of
            // those ids. Example: 90 sold in 90 days gives 1/day; lead time 10 + buffer 7 gives a
            // reorder point of 17; available 5 + on order 2 = 7 ≤ 17, so the product is listed.
            // The suggestion is 1 × (10 + 7 + 30) − 5 − 2 = 40, and the cost is 40 × the purchase
            // price.
            KatalogRaportow.Znajdz("TOW-07")
                .Agregat(Zrodla.StanyRotacja)
                .Miara(new Miara("stan", "Stan", "SUM(s.st_Stan)", EFormat.Ilosc, ESumowanie.Suma, domyslna: true))
                .Miara(new Miara("rez", "Rezerwacje", "SUM(s.st_StanRez)", EFormat.Ilosc, ESumowanie.Suma))
                .Miara(new Miara("dostepne", "Dostępne", $"SUM({Dostepne})", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                    "Stan − rezerwacje."))
                .Miara(new Miara("zamowione", "W drodze (ZD)", "SUM(ISNULL(zd.ilosc, 0))", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                    "Otwarte zamówienia do dostawców.").Wymaga("zd"))
                .Miara(new Miara("sprzedaz_il", "Sprzedano w okresie", "SUM(ISNULL(sp.ilosc, 0))", EFormat.Ilosc, ESumowanie.Suma, domyslna: true))
                .Miara(new Miara("sr_dzienna", "Średnia dzienna", $"SUM({SrDzienna})", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                    "Sprzedana ilość / liczba dni okresu."))
                .Miara(new Miara("dni_do_wyczerpania",
                    "Dni do wyczerpania", $"CASE WHEN SUM({SrDzienna}) > 0 THEN SUM({Dostepne} + ISNULL(zd.ilosc, 0)) / SUM({SrDzienna}) END",
                    EFormat.Dni, ESumowanie.Przelicz, domyslna: true,
                    "(Dostępne + w drodze) / średnia dzienna — za ile dni skończy się towar przy obecnym tempie.")
                    .Przelicz("dostepne_i_zd", "sr_dzienna").Wymaga("zd"))
                .Miara(new Miara("dostepne_i_zd", "Dostępne + w drodze", $"SUM({Dostepne} + ISNULL(zd.ilosc, 0))", EFormat.Ilosc, ESumowanie.Suma)
                    .Wymaga("zd"))
                .Miara(new Miara("lead", "Czas dostawy (dni)", "MAX(ISNULL(t.tw_CzasDostawy, 0))", EFormat.Dni, ESumowanie.Max, domyslna: true,
                    "Średni czas dostawy z kartoteki towaru (tw_CzasDostawy)."))
                .Miara(new Miara("punkt", "Punkt zamówienia (ilość)", $"SUM({SrDzienna} * (ISNULL(t.tw_CzasDostawy, 0) + {{p:bufor}}))",
                    EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                    "Średnia dzienna × (czas dostawy + zapas bezpieczeństwa w dniach). Gdy dostępne + w drodze spada poniżej — czas zamawiać."))
                .Miara(new Miara("do_zamowienia", "Sugerowana ilość",
                    $"SUM(CASE WHEN {SrDzienna} * (ISNULL(t.tw_CzasDostawy, 0) + {{p:bufor}} + {{p:pokrycie}}) - {Dostepne} - ISNULL(zd.ilosc, 0) > 0 "
                    + $"THEN {SrDzienna} * (ISNULL(t.tw_CzasDostawy, 0) + {{p:bufor}} + {{p:pokrycie}}) - {Dostepne} - ISNULL(zd.ilosc, 0) ELSE 0 END)",
                    EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                    "Pokrycie na (czas dostawy + bufor + dni pokrycia) − dostępne − w drodze; 0 = nie zamawiać.").Wymaga("zd"))
                .Miara(new Miara("koszt_zam", "Szacowany koszt zamówienia",
                    $"SUM(CASE WHEN {SrDzienna} * (ISNULL(t.tw_CzasDostawy, 0) + {{p:bufor}} + {{p:pokrycie}}) - {Dostepne} - ISNULL(zd.ilosc, 0) > 0 "
                    + $"THEN ({SrDzienna} * (ISNULL(t.tw_CzasDostawy, 0) + {{p:bufor}} + {{p:pokrycie}}) - {Dostepne} - ISNULL(zd.ilosc, 0)) * ISNULL(c.tc_CenaNetto0, 0) ELSE 0 END)",
                    EFormat.Kwota, ESumowanie.Suma, domyslna: true,
                    "Sugerowana ilość × cena zakupu z kartoteki (tc_CenaNetto0).").Wymaga("zd", "c"))
                .Miara(new Miara("pozycje_zam", "Pozycje do zamówienia", $"SUM(CASE WHEN {SrDzienna} > 0 AND ({Dostepne} + ISNULL(zd.ilosc, 0)) <= {SrDzienna} * (ISNULL(t.tw_CzasDostawy, 0) + {{p:bufor}}) THEN 1 ELSE 0 END)",
                    EFormat.Liczba, ESumowanie.Suma, domyslna: true,
                    "Towar × magazyn, gdzie dostępne + w drodze nie pokrywa czasu dostawy + bufora.").Wymaga("zd"))
                .Wymiary_(WymiaryStanu())
                .Filtry_(FiltryStanu())
                .Filtr(new DefinicjaFiltru("bufor", "Zapas bezpieczeństwa (dni)", ETypFiltru.Liczba, domyslnaWartosc: "7")
                    .Parametr().ZOpisem("Dodatkowe dni pokrycia ponad czas dostawy (opóźnienia dostawcy)."))
                .Filtr(new DefinicjaFiltru("pokrycie", "Zamawiaj na (dni)", ETypFiltru.Liczba, domyslnaWartosc: "30")
                    .Parametr().ZOpisem("Ile dni sprzedaży ma pokryć zamówienie."))
                .Filtr(new DefinicjaFiltru("tylko_do_zam", "Tylko do zamówienia", ETypFiltru.Przelacznik,
                    $"{SrDzienna} > 0 AND ({Dostepne} + ISNULL(zd.ilosc, 0)) <= {SrDzienna} * (ISNULL(t.tw_CzasDostawy, 0) + {{p:bufor}})",
                    domyslnaWartosc: "1").Wymaga("zd"))
                .Domyslnie("dostawca", "towar")
                .SortujPo("koszt_zam")
                .Kafle("pozycje_zam", "do_zamowienia", "koszt_zam", "zamowione")
                .SpadekDobry("pozycje_zam", "do_zamowienia", "koszt_zam")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Dostawy)
                .Okres(EPresetOkresu.Ostatnie90Dni)
                .Objasnij("Prosty, przewidywalny model (bez „AI”): średnia dzienna sprzedaż z wybranego okresu (30/90 dni) × (czas dostawy z kartoteki + zapas bezpieczeństwa) = punkt zamówienia. Gdy dostępne + w drodze (ZD) spada poniżej punktu, towar trafia na listę, a sugerowana ilość pokrywa czas dostawy + bufor + „Zamawiaj na (dni)”, pomniejszona o to, co jest i co jedzie. Grupowanie po dostawcy podstawowym daje gotową listę do jednego ZD; koszt = ilość × cena zakupu z kartoteki. Uwaga: sezonowość — przed sezonem wydłuż okres do 365 dni albo zwiększ „Zamawiaj na”. Towary bez sprzedaży w okresie nie są proponowane (średnia 0).");

            // Marża realizowana wg towaru (TOW-08) obok planowanej z cennika.
            KatalogRaportow.Znajdz("TOW-08")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(DefinicjeDokumenty.MiaryRozszerzone())
                .Miara(new Miara("marza_min", "Min marża % pozycji", "MIN(CASE WHEN p.ob_DokMagId IS NOT NULL AND z.znak > 0 THEN (p.ob_WartNetto - p.ob_WartMag) / NULLIF(p.ob_WartNetto, 0) * 100 END)",
                    EFormat.Procent, ESumowanie.Min, domyslna: true, opis: "Najgorsza pojedyncza sprzedaż w grupie."))
                .Miara(new Miara("marza_max", "Max marża % pozycji", "MAX(CASE WHEN p.ob_DokMagId IS NOT NULL AND z.znak > 0 THEN (p.ob_WartNetto - p.ob_WartMag) / NULLIF(p.ob_WartNetto, 0) * 100 END)",
                    EFormat.Procent, ESumowanie.Max))
                .Miara(new Miara("marza_plan", "Marża planowana % (cennik, poziom 1)", "MAX(c.tc_Marza1)", EFormat.Procent, ESumowanie.Max,
                    domyslna: true, opis: "Marża z kartoteki dla ceny sprzedaży 1 (tc_Marza1) — „planowana”; porównaj z realizowaną.").Wymaga("c"))
                .Wymiary_(Wspolne.Towar())
                .Wymiary_(Wspolne.Kontrahent("Kontrahent (płatnik)"))
                .Wymiary_(Wspolne.Dokument())
                .Wymiary_(Wspolne.Czas())
                .Filtry_(Wspolne.FiltrySprzedazy())
                .Filtr(new DefinicjaFiltru("prog", "Próg marży % (alarm)", ETypFiltru.Liczba, domyslnaWartosc: "5").Parametr())
                .Wymiar(Wspolne.PrzedzialMarzy())
                .Domyslnie("towar")
                .Kafle("netto", "marza", "marza_proc", "poz_ponizej")
                .SpadekDobry("poz_ponizej", "poz_ponizej_progu", "strata_ponizej")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Marża realizowana per towar (netto − koszt FIFO) obok planowanej z cennika (poziom 1). Kolumny „Pozycje poniżej kosztu” i „poniżej progu” wskazują sprzedaż ze stratą lub z marżą poniżej progu z parametrów. Co zrobić: dwuklik na towarze → dokumenty → zobacz, kto i komu sprzedał poniżej kosztu (błędna cena zakupu na PZ? rabat handlowca? promocja?). Dodaj „Kontrahent” jako drugi poziom, żeby dostać macierz towar × klient.");
            // Marks extra measures of TOW-08, added by `MiaryRozszerzone`, as shown by default,
            // matching them by id. An id with no matching measure is silently skipped.
            foreach (string domyslna in new[] { "narzut_proc", "poz_ponizej", "strata_ponizej", "poz_ponizej_progu", "szac_proc" })
                foreach (Miara m in KatalogRaportow.Znajdz("TOW-08").Miary)
                    if (m.Id == domyslna)
                        m.Domyslna = true;

            // Sprzedaż wg atrybutów kartoteki (TOW-11), obok sprzedaży — stan dziś.
            KatalogRaportow.Znajdz("TOW-11")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(Wspolne.MiarySprzedazy())
                .Wymiary_(Wspolne.Towar())
                .Wymiar(Wspolne.VatPozycji())
                .Wymiary_(Wspolne.Dokument())
                .Wymiary_(Wspolne.Czas())
                .Wymiary_(Wspolne.Kontrahent("Kontrahent (płatnik)"))
                .Filtry_(Wspolne.FiltrySprzedazy())
                .Domyslnie("grupatw")
                .Kafle("netto", "marza", "marza_proc", "ilosc")
                .Wykres(EWykres.Kolowy)
                .Udzial()
                .Drazenie_(EDrazenie.Dokumenty)
                .Potem(DoliczStany)
                .Objasnij("Sprzedaż w przekroju atrybutów kartoteki: grupa, cecha (towar z kilkoma cechami liczy się w każdej), producent, dostawca podstawowy, stawka VAT, PKWiU, pola własne 1–8 (nazwy z parametrów kartoteki). Włącz „Okresy w kolumnach”, żeby zobaczyć, czy struktura sprzedaży zmienia się w czasie. Sprzedaż i stan w jednej tabeli: kolumny „Stan bieżący”, „Rezerwacje” i „Dostępne” pokazują dzisiejszy stan magazynu wiersza (wszystkie magazyny albo te z filtra „Magazyn”) obok sprzedaży z okresu — przy grupowaniu po towarze, grupie, cesze, producencie, dostawcy; przy grupowaniu po okresie lub kliencie kolumn stanu nie ma.");

            // Attaches the stock post-step to TOW-01 after its configuration above, so sales by
            // product also gets the current stock, reservations and available columns.
            KatalogRaportow.Znajdz("TOW-01").Potem(DoliczStany); // Sprzedaż wg towaru: obok sprzedaży — stan, rezerwacje, dostępne

            // Higiena danych kartoteki towarów (TOW-19)
            KatalogRaportow.Znajdz("TOW-19")
                .Rejestr(Zrodla.Towary)
                // Id techniczny — ukryty
                .Kolumna(new KolumnaRejestru("tw_id", "Id", "t.tw_Id", EFormat.Liczba, ESumowanie.Brak, domyslna: false).Ukryj())
                .Kolumna(new KolumnaRejestru("symbol", "Symbol", "t.tw_Symbol", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "t.tw_Nazwa", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("rodzaj", "Rodzaj", "CASE t.tw_Rodzaj WHEN 1 THEN 'towar' WHEN 2 THEN 'usługa' WHEN 4 THEN 'opakowanie' WHEN 8 THEN 'komplet' WHEN 16 THEN 'opłata' ELSE 'inny' END",
                    EFormat.Tekst, ESumowanie.Brak, domyslna: true))
                .Kolumna(new KolumnaRejestru("grupa", "Grupa", "ISNULL(gt.grt_Nazwa, '(brak)')", EFormat.Tekst, ESumowanie.Brak, domyslna: true).Wymaga("gt"))
                // audyt higieny danych
                .Kolumna(new KolumnaRejestru("problemy_n", "Liczba problemów", AudytLiczba, EFormat.Liczba, ESumowanie.Suma,
                    domyslna: false).Wymaga("c", "ls", "dupl", "dupl_ean"))
                .Kolumna(new KolumnaRejestru("problemy", "Problemy", AudytOpis, EFormat.Tekst, ESumowanie.Brak,
                    domyslna: false).Wymaga("c", "ls", "dupl", "dupl_ean")
                    .ZOpisem("Każdy problem psuje któryś raport: bez grupy → puste „(brak)” w grupowaniach; bez ceny lub cena poniżej zakupu → fałszywa marża planowana i szacowany koszt; zablokowany/usunięty ze stanem → wartość magazynu bez właściciela; nigdy niesprzedany → kandydat do usunięcia; zdublowana nazwa/EAN → sprzedaż rozbita na dwie kartoteki."))
                .Kolumna(new KolumnaRejestru("stan", "Stan", "ISNULL(s.stan, 0)", EFormat.Ilosc, ESumowanie.Suma, domyslna: false))
                .Kolumna(new KolumnaRejestru("wartosc", "Wartość mag.", "ISNULL(w.wartosc, 0)", EFormat.Kwota, ESumowanie.Suma, domyslna: false))
                .Kolumna(new KolumnaRejestru("cena_zak", "Cena zakupu (kart.)", "c.tc_CenaNetto0", EFormat.Kwota, ESumowanie.Brak, domyslna: false).Wymaga("c"))
                .Kolumna(new KolumnaRejestru("cena1", "Cena sprzedaży 1", "c.tc_CenaNetto1", EFormat.Kwota, ESumowanie.Brak, domyslna: false).Wymaga("c"))
                .Kolumna(new KolumnaRejestru("ean", "Kod kreskowy", "t.tw_PodstKodKresk", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("dostawca", "Dostawca podst.", "dost.adr_Nazwa", EFormat.Tekst, ESumowanie.Brak, domyslna: true).Wymaga("dost"))
                .Kolumna(new KolumnaRejestru("ostatnia_sprz", "Ostatnia sprzedaż", "ls.ostatnia", EFormat.Data, ESumowanie.Brak, domyslna: false).Wymaga("ls"))
                .Kolumna(new KolumnaRejestru("zablokowany", "Zablokowany", "CASE WHEN t.tw_Zablokowany = 1 THEN 'tak' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("usuniety", "Usunięty", "CASE WHEN t.tw_Usuniety = 1 THEN 'tak' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Filtry_(Wspolne.FiltryTowaru())
                .Filtr(new DefinicjaFiltru("tylko_problemy", "Tylko z problemami", ETypFiltru.Przelacznik, $"{AudytLiczba} > 0", domyslnaWartosc: "1").Wymaga("c", "ls", "dupl", "dupl_ean"))
                .Filtr(new DefinicjaFiltru("f_bez_grupy", "Bez grupy", ETypFiltru.Przelacznik, "t.tw_IdGrupa IS NULL", domyslnaWartosc: "0"))
                .Filtr(new DefinicjaFiltru("f_bez_ceny", "Bez ceny sprzedaży", ETypFiltru.Przelacznik, "t.tw_Rodzaj IN (1, 8) AND ISNULL(c.tc_CenaNetto1, 0) = 0", domyslnaWartosc: "0").Wymaga("c"))
                .Filtr(new DefinicjaFiltru("f_ponizej", "Cena sprzedaży < zakupu", ETypFiltru.Przelacznik, "c.tc_CenaNetto1 > 0 AND c.tc_CenaNetto1 < c.tc_CenaNetto0", domyslnaWartosc: "0").Wymaga("c"))
                .Filtr(new DefinicjaFiltru("f_bez_ean", "Bez kodu kreskowego", ETypFiltru.Przelacznik, "t.tw_Rodzaj = 1 AND ISNULL(t.tw_PodstKodKresk, '') = ''", domyslnaWartosc: "0"))
                .Filtr(new DefinicjaFiltru("f_bez_dost", "Bez dostawcy", ETypFiltru.Przelacznik, "t.tw_Rodzaj = 1 AND t.tw_IdPodstDostawca IS NULL", domyslnaWartosc: "0"))
                .Filtr(new DefinicjaFiltru("f_zablok", "Zablokowany/usunięty ze stanem", ETypFiltru.Przelacznik, "(t.tw_Zablokowany = 1 OR t.tw_Usuniety = 1) AND ISNULL(s.stan, 0) <> 0", domyslnaWartosc: "0"))
                .Filtr(new DefinicjaFiltru("f_nigdy", "Nigdy niesprzedany", ETypFiltru.Przelacznik, "t.tw_Rodzaj IN (1, 8) AND ls.ostatnia IS NULL AND t.tw_Usuniety = 0", domyslnaWartosc: "0").Wymaga("ls"))
                .Filtr(new DefinicjaFiltru("f_dubl", "Zdublowana nazwa lub kod", ETypFiltru.Przelacznik, "(ISNULL(dupl.n, 0) > 1 OR ISNULL(dupl_ean.n, 0) > 1)", domyslnaWartosc: "0").Wymaga("dupl", "dupl_ean"))
                .Sortuj($"{AudytLiczba} DESC, t.tw_Nazwa")
                .Drazenie_(EDrazenie.Dostawy)
                .Objasnij("Higiena danych: każdy wiersz to towar z co najmniej jednym problemem i wyjaśnieniem w kolumnie „Problemy”. Przełączniki zawężają do jednego rodzaju problemu. Popraw w Subiekcie (grupa, cena, dostawca, EAN) albo scal duplikaty — raporty sprzedaży i magazynu będą wtedy wiarygodne. Dwuklik → dostawy (partie) towaru.");

            // Kartoteka towarów (TOW-20): grupowania, ceny, stany, sprzedaż i pola własne — do eksportu
            var wyk = KatalogRaportow.Znajdz("TOW-20")
                .Rejestr(Zrodla.Towary)
                // Id techniczny — ukryty
                .Kolumna(new KolumnaRejestru("tw_id", "Id", "t.tw_Id", EFormat.Liczba, ESumowanie.Brak, domyslna: false).Ukryj())
                .Kolumna(new KolumnaRejestru("symbol", "Symbol", "t.tw_Symbol", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "t.tw_Nazwa", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("rodzaj", "Rodzaj", "CASE t.tw_Rodzaj WHEN 1 THEN 'towar' WHEN 2 THEN 'usługa' WHEN 4 THEN 'opakowanie' WHEN 8 THEN 'komplet' WHEN 16 THEN 'opłata' ELSE 'inny' END",
                    EFormat.Tekst, ESumowanie.Brak, domyslna: true))
                .Kolumna(new KolumnaRejestru("grupa", "Grupa", "gt.grt_Nazwa", EFormat.Tekst, ESumowanie.Brak, domyslna: true).Wymaga("gt"))
                .Kolumna(new KolumnaRejestru("cechy", "Cechy", "cechy.lista", EFormat.Tekst, ESumowanie.Brak,
                    domyslna: false).Wymaga("cechy"))
                .Kolumna(new KolumnaRejestru("producent", "Producent", "prod.adr_Nazwa", EFormat.Tekst, ESumowanie.Brak, domyslna: true).Wymaga("prod"))
                .Kolumna(new KolumnaRejestru("dostawca", "Dostawca podst.", "dost.adr_Nazwa", EFormat.Tekst, ESumowanie.Brak, domyslna: true).Wymaga("dost"))
                .Kolumna(new KolumnaRejestru("jm", "Jm", "t.tw_JednMiary", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("vat", "VAT sprzedaży", "vat.vat_Nazwa", EFormat.Tekst, ESumowanie.Brak, domyslna: true).Wymaga("vat"))
                .Kolumna(new KolumnaRejestru("ean", "Kod kreskowy", "t.tw_PodstKodKresk", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("pkwiu", "PKWiU", "t.tw_PKWiU", EFormat.Tekst, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("cena_zak", "Cena zakupu (kart.)", "c.tc_CenaNetto0", EFormat.Kwota, ESumowanie.Brak, domyslna: false).Wymaga("c"));
            // Adds selling price levels 1–10 as columns cena1…cena10, mapped to
            // c.tc_CenaNetto1…10. All of them need the price join c.
            for (int i = 1; i <= 10; i++)
                wyk.Kolumna(new KolumnaRejestru($"cena{i}", $"Cena {i}", $"c.tc_CenaNetto{i}", EFormat.Kwota, ESumowanie.Brak, domyslna: false).Wymaga("c"));
            // Continues the same TOW-20 register after the price loop, so these columns come after
            // the prices.
            wyk.Kolumna(new KolumnaRejestru("marza1", "Marża % (cena 1)", "c.tc_Marza1", EFormat.Procent, ESumowanie.Brak, domyslna: false).Wymaga("c"))
                .Kolumna(new KolumnaRejestru("stan", "Stan (wszystkie mag.)", "ISNULL(s.stan, 0)", EFormat.Ilosc, ESumowanie.Suma, domyslna: false))
                .Kolumna(new KolumnaRejestru("rez", "Rezerwacje", "ISNULL(s.rez, 0)", EFormat.Ilosc, ESumowanie.Suma, domyslna: false))
                .Kolumna(new KolumnaRejestru("wartosc", "Wartość mag.", "ISNULL(w.wartosc, 0)", EFormat.Kwota, ESumowanie.Suma, domyslna: false))
                .Kolumna(new KolumnaRejestru("stan_min", "Stan min. (kart.)", "t.tw_StanMin", EFormat.Ilosc, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("czas_dost", "Czas dostawy (dni)", "t.tw_CzasDostawy", EFormat.Dni, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("ostatnia_sprz", "Ostatnia sprzedaż", "ls.ostatnia", EFormat.Data, ESumowanie.Brak, domyslna: false).Wymaga("ls"))
                .Kolumna(new KolumnaRejestru("pierwsza_sprz", "Pierwsza sprzedaż", "ls.pierwsza", EFormat.Data, ESumowanie.Brak, domyslna: false).Wymaga("ls"))
                .Kolumna(new KolumnaRejestru("ostatnia_dost", "Ostatnia dostawa", "w.ostatnia_dostawa", EFormat.Data, ESumowanie.Brak, domyslna: false))
                .Kolumna(new KolumnaRejestru("zablokowany", "Zablokowany", "CASE WHEN t.tw_Zablokowany = 1 THEN 'tak' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, domyslna: true));
            // Blocked and deleted products are hidden by default, while the "only with stock"
            // switch starts off.
            wyk.Filtry_(Wspolne.FiltryTowaru())
                .Filtr(new DefinicjaFiltru("bez_zablokowanych", "Bez zablokowanych i usuniętych", ETypFiltru.Przelacznik,
                    "t.tw_Zablokowany = 0 AND t.tw_Usuniety = 0", domyslnaWartosc: "1"))
                .Filtr(new DefinicjaFiltru("tylko_ze_stanem", "Tylko ze stanem", ETypFiltru.Przelacznik, "ISNULL(s.stan, 0) <> 0", domyslnaWartosc: "0"))
                .Sortuj("t.tw_Nazwa")
                .Drazenie_(EDrazenie.Dostawy)
                .Objasnij("Kartoteka z cenami, stanami, ostatnią sprzedażą i dostawą oraz polami własnymi — do grupowania i eksportu. Dwuklik → dostawy (partie) towaru. Pokazywane jest najwyżej 5000 towarów.");
            // Custom fields 1–8 are added after the filters and explanation, so they appear as the
            // last columns of the register.
            for (int i = 1; i <= 8; i++) // pola własne 1–8
                wyk.Kolumna(new KolumnaRejestru($"pole{i}", $"Pole własne {i}", $"t.tw_Pole{i}", EFormat.Tekst, ESumowanie.Brak, domyslna: true));
        }

        /// <summary>
        /// Sales-in-period measures for TOW-03 and TOW-04. They read the sales subquery aliased sp
        /// and use ISNULL so products with no sales count as 0.
        /// </summary>
        private static IEnumerable<Miara> MiaryRotacji()
        {
            // Signed quantity, so returns and corrections reduce the sum and a net total can drop
            // below zero.
            yield return new Miara("sprzedaz_il", "Sprzedano (ilość)", "SUM(ISNULL(sp.ilosc, 0))", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                "Ilość sprzedana w okresie (korekty i zwroty ze znakiem).");
            // Net sales value in the period, with the same zero-for-no-sales handling.
            yield return new Miara("sprzedaz_netto", "Sprzedano (netto)", "SUM(ISNULL(sp.netto, 0))", EFormat.Kwota, ESumowanie.Suma);
            // Cost of goods sold in the period; it is the numerator of "rotacja".
            yield return new Miara("koszt_sprz", "Koszt sprzedanych", "SUM(ISNULL(sp.koszt, 0))", EFormat.Kwota, ESumowanie.Suma, domyslna: true,
                "Koszt własny sprzedanego towaru w okresie (F2).");
            // Number of sales documents in the period.
            yield return new Miara("dokumenty", "Dokumenty sprzedaży", "SUM(ISNULL(sp.dokumenty, 0))", EFormat.Liczba, ESumowanie.Suma);
            // Summing the per-row daily averages gives the group's daily average, because every
            // row shares the same @dni divisor.
            yield return new Miara("sr_dzienna", "Średnia dzienna sprzedaż", $"SUM({SrDzienna})", EFormat.Ilosc, ESumowanie.Suma, domyslna: true,
                "Sprzedana ilość / liczba dni okresu.");
            // NULL when the stock value is zero, so there is no division by zero. Example: cost of
            // goods sold 30000 against stock value 10000 gives 3.0 turns in the period.
            yield return new Miara("rotacja", "Rotacja (razy w okresie)", "CASE WHEN SUM(s.wartosc) > 0 THEN SUM(ISNULL(sp.koszt, 0)) / SUM(s.wartosc) END",
                EFormat.Ilosc, ESumowanie.Przelicz, domyslna: true, opis: "Koszt sprzedanych w okresie / wartość zapasu (bieżąca).")
                .Przelicz("koszt_sprz", "wartosc");
            // Returns NULL instead of a number when nothing was sold in the period. Example: 50 on
            // hand at 2 per day gives 25 days.
            yield return new Miara("dni_zapasu", "Dni zapasu", $"CASE WHEN SUM({SrDzienna}) > 0 THEN SUM(s.st_Stan) / SUM({SrDzienna}) END",
                EFormat.Dni, ESumowanie.Przelicz, domyslna: true,
                "Stan / średnia dzienna sprzedaż — na ile dni wystarczy zapasu. Puste = brak sprzedaży w okresie.")
                .Przelicz("stan", "sr_dzienna");
        }

        /// <summary>
        /// Ids of the stock measures copied by `DoliczStany`. They serve both as measure ids in the
        /// auxiliary definition and as column names in the sales result, so they must match ids
        /// defined in `MiaryStanu`.
        /// </summary>
        private static readonly string[] MiaryStanuWSprzedazy = new[] { "stan", "rez", "dostepne" };
    }
}
