/*
 * Defines three reports by building measure, dimension and filter lists as SQL fragments and
 * attaching them to catalog entries through a fluent builder: ZAK-02 ranks purchase price changes,
 * ZAK-06 shows one good's purchase price history, and ZAM-05 compares orders with the invoices
 * issued from them. Konfiguruj is the single entry point and configures the three reports in turn.
 * ZAK-06 reuses the ZAK-02 measures, dimensions and filters, changing only default measures and
 * filter help. It then runs DoliczHistorieCeny on the finished result table to switch the chart or
 * add first/last price tiles. Code-to-label maps feed both the SQL CASE labels and the filter
 * dictionaries, so labels and filter choices use the same codes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>
    /// Kontrola cen zakupu i realizacji zamówień: ranking zmian cen zakupu (ZAK-02), historia ceny
    /// zakupu towaru (ZAK-06) oraz porównanie zamówień z fakturami (ZAM-05).
    /// </summary>
    public static class DefinicjeKontrolaCen
    {
        /// <summary>
        /// Id of the distinct-goods count. DomyslneHistorii keeps it on by default in ZAK-06,
        /// because WieleTowarow can only detect rows that mix goods when this column is present in
        /// the result table.
        /// </summary>
        private const string MiaraTowary = "towary";
        /// <summary>
        /// Id of the quantity-weighted change versus the previous purchase. It is a tile in both
        /// purchase-price reports, and it becomes the ZAK-06 chart measure when rows mix goods.
        /// </summary>
        private const string MiaraZmianyProc = "zmiana_proc";

        /// <summary>CASE-wyrażenie etykiety dla kolumny numerycznej.</summary>
        internal static string EtykietaCase(string kolumna, IEnumerable<KeyValuePair<string, string>> mapa)
        {
            // Keys are inserted unquoted, so they act as numeric literals; values are wrapped in
            // single quotes, and unmatched codes fall to '(brak)'. For example, column
            // "zk.kierunek" with Kierunki gives "CASE zk.kierunek WHEN 0 THEN 'pierwszy zakup'
            // WHEN 1 THEN 'podwyżka' WHEN 2 THEN 'obniżka' WHEN 3 THEN 'bez zmian' ELSE '(brak)'
            // END".
            return "CASE " + kolumna + " " +
                string.Join(" ", mapa.Select(m => "WHEN " + m.Key + " THEN '" + m.Value + "'")) +
                " ELSE '(brak)' END";
        }

        /// <summary>
        /// Turns the same code-to-label map into filter dictionary entries, so a filter and a CASE
        /// label built from one map offer identical codes and texts.
        /// </summary>
        internal static List<PozycjaSlownika> Pozycje(IEnumerable<KeyValuePair<string, string>> mapa)
        {
            return mapa.Select(m => new PozycjaSlownika(m.Key, m.Value)).ToList();
        }

        // wspólne wymiary i filtry nagłówka bez typu dokumentu i poziomu cen
        private static bool NaglowekBezTypu(string id)
        {
            // Shared document dimensions and filters with these two ids are dropped. ZAM-05 yields
            // its own "typdok" dimension and filter, so keeping the shared ones would produce two
            // entries with the same id.
            return id != "typdok" && id != "poziomcen";
        }

        /// <summary>
        /// Each step looks up a different report id. The steps share only the static maps and sets
        /// of this class, which they read without changing.
        /// </summary>
        public static void Konfiguruj()
        {
            KonfigurujCenyZakupu();
            KonfigurujHistorieCen();
            KonfigurujZamowieniaAFaktury();
        }

        /// <summary>
        /// Codes of rz.rodzaj, used for both the dimension label (EtykietaRodzaju) and the "rodzaj"
        /// filter list. This array must stay declared above EtykietaRodzaju: static field
        /// initializers run in textual order, so below it the array would still be null when
        /// EtykietaCase reads it.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] RodzajeRoznicy =
        {
            new KeyValuePair<string, string>("1", "zgodna"),
            new KeyValuePair<string, string>("2", "drożej niż zamówiono"),
            new KeyValuePair<string, string>("3", "taniej niż zamówiono"),
            new KeyValuePair<string, string>("4", "brak na fakturze"),
            new KeyValuePair<string, string>("5", "dopisana (nie było na zamówieniu)"),
            new KeyValuePair<string, string>("6", "inna ilość")
        };

        /// <summary>
        /// Codes of zk.kierunek, shared by the hidden "kierunek" dimension label and the "kierunek"
        /// filter. The "tylko_zmiany" filter and the count measures hard-code these numbers (1
        /// raise, 2 cut, 3 no change, 0 first purchase), so renumbering here means editing them
        /// too.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Kierunki =
        {
            new KeyValuePair<string, string>("0", "pierwszy zakup"),
            new KeyValuePair<string, string>("1", "podwyżka"),
            new KeyValuePair<string, string>("2", "obniżka"),
            new KeyValuePair<string, string>("3", "bez zmian")
        };

        /// <summary>"Rodzaj różnicy" jako tekst — wyrażenie SQL etykiety wymiaru.</summary>
        public static readonly string EtykietaRodzaju = EtykietaCase("rz.rodzaj", RodzajeRoznicy);

        /// <summary>
        /// Measure ids switched on by default in ZAK-06; MiaryHistoriiCen sets the default flag of
        /// every other measure to false.
        /// </summary>
        private static readonly HashSet<string> DomyslneHistorii = new HashSet<string>
        {
            "sr_cena", "cena_min", "cena_max", "ilosc", "netto", "dokumenty", "dostawcy",
            MiaraZmianyProc, MiaraTowary
        };

        // filtry, z których co najmniej jeden musi być ustawiony w historii ceny
        private static readonly string[] ZakresHistorii = { "towar_txt", "grupatw", "cechatw", "producent", "dostawca" };

        // komunikat, gdy żaden z filtrów zakresu historii nie jest ustawiony
        private const string KomunikatZakresuHistorii =
            "Wskaż, czego historię cen pokazać — u góry raportu: wpisz symbol albo nazwę towaru w polu " +
            "„Towar”, albo wybierz „Grupa towarów” lub „Cecha towaru” (można też producenta lub dostawcę " +
            "podstawowego pod nagłówkiem „Filtry”). Potem naciśnij „Pokaż raport”.\n\n" +
            "Bez tego raport musiałby uśrednić ceny wszystkich kupowanych towarów naraz, a taka liczba " +
            "nic nie mówi.";

        /// <summary>
        /// MiaryCenZakupu constructs its measures anew on each enumeration, so changing defaults
        /// here leaves the ZAK-02 set untouched.
        /// </summary>
        private static IEnumerable<Miara> MiaryHistoriiCen()
        {
            foreach (var m in MiaryCenZakupu())
            {
                // Overwrites whatever default the constructor gave: for example, "sr_cena" stays
                // on while "rozpietosc_proc" and "podwyzki_n", on in ZAK-02, end up off.
                m.Domyslna = DomyslneHistorii.Contains(m.Id);
                yield return m;
            }
        }

        /// <summary>
        /// Yields the same filters as ZAK-02. Only the three scope filters are changed: they are
        /// moved to the top and given help text for the history view. All others pass through
        /// unchanged.
        /// </summary>
        private static IEnumerable<DefinicjaFiltru> FiltryHistoriiCen()
        {
            foreach (var f in FiltryCenZakupu())
            {
                // "towar_txt", "grupatw" and "cechatw" are three of the five ids in
                // ZakresHistorii, so one of them (or producer or supplier) has to be filled before
                // ZAK-06 runs.
                if (f.Id == "towar_txt")
                {
                    f.NaWierzchu = true;
                    f.Opis = "Wpisz symbol lub nazwę jednego towaru — raport pokaże jego cenę zakupu w czasie " +
                             "(„=symbol” = dokładnie ten symbol, bez podobnych). Zamiast towaru możesz wybrać " +
                             "grupę albo cechę.";
                }
                if (f.Id == "grupatw")
                {
                    f.NaWierzchu = true;
                    f.Opis = "Historia cen całej grupy: wiersze mieszają różne towary, więc patrz na „Zmiana ceny " +
                             "vs poprzedni zakup %” (każdy towar porównany sam ze sobą), a nie na średnią cenę. " +
                             "Dodaj „Towar” jako drugi poziom, żeby zobaczyć każdy osobno.";
                }
                if (f.Id == "cechatw")
                {
                    f.NaWierzchu = true;
                    f.Opis = "Historia cen towarów z wybraną cechą — jak dla grupy: o zmianie cen mówi „Zmiana " +
                             "ceny vs poprzedni zakup %”, średnia cena miesza towary.";
                }
                yield return f;
            }
        }

        /// <summary>
        /// Historia ceny zakupu jednego towaru (wpisanego w „Towar” lub wskazanego przez drążenie):
        /// ważona średnia cena z faktur w okresach wykresu.
        /// </summary>
        private static void KonfigurujHistorieCen()
        {
            // Uses the same source, measures (with other defaults) and dimensions as ZAK-02. It
            // differs in default monthly grouping, a line chart of sr_cena, no comparison period,
            // the scope requirement, and DoliczHistorieCeny registered as the step after the
            // result is built.
            KatalogRaportow.Znajdz("ZAK-06")
                .Agregat(Zrodla.ZakupCeny)
                .Miary_(MiaryHistoriiCen())
                .Wymiary_(WymiaryCenZakupu())
                .Filtry_(FiltryHistoriiCen())
                .Domyslnie("miesiac")
                .SortujPo("netto")
                .WykresMiary("sr_cena")
                .Kafle("sr_cena", "cena_min", "cena_max", MiaraZmianyProc)
                .SpadekDobry("sr_cena", "cena_max", MiaraZmianyProc, "zmiana_kw", "podwyzki_n", "max_podwyzka_proc")
                .Wykres(EWykres.Linia)
                .Drazenie_(EDrazenie.Dokumenty)
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Porownanie_(EPorownanie.Brak)
                .WymagaJednegoZ(KomunikatZakresuHistorii, ZakresHistorii)
                .Potem(DoliczHistorieCeny)
                .Objasnij(
                    "Historia ceny zakupu: najpierw wskaż, czego — wpisz towar w polu „Towar” (jeden " +
                    "towar: wykres = średnia cena z faktur zakupu FZ w kolejnych miesiącach; zmień na " +
                    "„Tydzień” lub „Dzień”, żeby zobaczyć pojedyncze dostawy, na „Rok” — trend " +
                    "wieloletni) albo wybierz „Grupa towarów” lub „Cecha towaru” (cała linia " +
                    "asortymentu). Kafle dla jednego towaru: średnia cena w okresie, najniższa i najwyższa, " +
                    "pierwsza i ostatnia cena ze zmianą w zł i %. Dla grupy lub cechy wiersz miesza " +
                    "różne towary, więc średnia cena nic nie mówi — wykres pokazuje wtedy „Zmiana ceny " +
                    "vs poprzedni zakup %” (każda dostawa porównana z poprzednim zakupem tego samego " +
                    "towaru: dodatnia = kupowaliśmy drożej), a kolumna „Towary” mówi, ile towarów jest w " +
                    "wierszu; dodaj „Towar” jako drugi poziom, żeby zobaczyć cenę każdego osobno. Dodaj " +
                    "„Dostawca” jako poziom, żeby porównać, u kogo było taniej. Dwuklik na miesiącu → " +
                    "faktury, z których policzono cenę. Ceny w PLN, netto, po rabacie; korekty KFZ nie " +
                    "są liczone. Które towary podrożały najbardziej — raport „Ceny zakupu w czasie”.");
        }

        /// <summary>
        /// Post-processing for ZAK-06, in order: require a time dimension, handle rows that mix
        /// goods, then add first/last price tiles for a single good in a flat table.
        /// </summary>
        private static void DoliczHistorieCeny(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            // Takes the first dimension column with a time granularity; its values are the period
            // keys used below. With grouping only by, say, supplier, no column qualifies and just
            // the warning is added.
            var wym = w.KolumnyWymiarow.FirstOrDefault(k => k.Granulacja != EGranulacja.Brak);
            if (wym == null)
            {
                w.Ostrzezenia.Add("Grupuj po „Miesiąc” (albo tygodniu, dniu, roku), żeby zobaczyć historię ceny na wykresie.");
                return;
            }

            // więcej niż jeden towar w wierszu — średnia cena miesza towary o różnych cenach, więc wykres
            // przełączamy na "Zmiana ceny vs poprzedni zakup %", a jej kafel przesuwamy na początek
            if (WieleTowarow(w))
            {
                // The chart is switched only if the zmiana_proc column is present; the tile move
                // below happens independently of that.
                if (w.Tabela.Columns.Contains(MiaraZmianyProc))
                    w.MiaraWykresu = MiaraZmianyProc;
                // Remove followed by Insert(0) moves the existing tile to the front without
                // duplicating it; if the tile is absent, nothing moves.
                var zmiana = w.Kpi.FirstOrDefault(k => k.Id == MiaraZmianyProc);
                if (zmiana != null)
                {
                    w.Kpi.Remove(zmiana);
                    w.Kpi.Insert(0, zmiana);
                }
                w.Ostrzezenia.Add("Wiersze obejmują kilka różnych towarów (kolumna „Towary”), więc " +
                                  "„Średnia cena zakupu” miesza produkty o różnych cenach. O zmianie cen tej " +
                                  "grupy mówi „Zmiana ceny vs poprzedni zakup %” (każda dostawa porównana z " +
                                  "poprzednim zakupem tego samego towaru; na wykresie) i „Wpływ zmian cen " +
                                  "(zł)”. Dodaj „Towar” jako drugi poziom grupowania albo wpisz jeden towar, " +
                                  "żeby zobaczyć cenę każdego osobno.");
                // Returning here skips the first/last price tiles, whose netto/ilosc division
                // would average different goods.
                return;
            }

            // kafle "ostatnia/pierwsza cena" tylko dla pojedynczego towaru i wyniku bez tabeli przestawnej
            if (par.Przestawna != EPrzestawna.Brak)
                return;
            // Both sums are needed to rebuild the weighted price per period; if the user removed
            // either measure, no tiles are added.
            if (!w.Tabela.Columns.Contains("netto") || !w.Tabela.Columns.Contains("ilosc"))
                return;
            // Prefers the key column over the display column, since the key of a time dimension is
            // tested for DateTime below.
            string kol = wym.KolumnaKlucza ?? wym.Nazwa;
            // Rows whose key is not a DateTime, such as DBNull, are skipped. Several rows share a
            // period when a second level like supplier is grouped, so netto and ilosc are summed
            // per period before dividing. Periods with zero total quantity are dropped, which
            // keeps the divisions below from throwing DivideByZeroException.
            var ciag = w.Tabela.Rows.Cast<DataRow>()
                .Where(r => r[kol] is DateTime)
                .GroupBy(r => (DateTime)r[kol]).OrderBy(g => g.Key)
                .Select(g => new
                {
                    Okres = g.Key,
                    Netto = g.Sum(r => Dec(r, "netto")),
                    Ilosc = g.Sum(r => Dec(r, "ilosc"))
                })
                .Where(o => o.Ilosc != 0m).ToList();
            // No period with a non-zero quantity, so no tiles are added.
            if (ciag.Count == 0)
                return;
            // Groups are ordered by date, so these are the earliest and latest periods with
            // purchases; with a single period both are the same entry and the two tiles show equal
            // prices.
            var pierwszy = ciag[0];
            var ostatni = ciag[ciag.Count - 1];
            // Weighted price per period: for example, January netto 1000 / ilosc 50 = 20.00 and
            // June 660 / 30 = 22.00.
            decimal sr1 = pierwszy.Netto / pierwszy.Ilosc;
            decimal sr2 = ostatni.Netto / ostatni.Ilosc;
            // Period labels formatted for the dimension's granularity, used in the tile names and
            // the comparison description.
            string e1 = SilnikRaportow.EtykietaOkresu(pierwszy.Okres, wym.Granulacja);
            string e2 = SilnikRaportow.EtykietaOkresu(ostatni.Okres, wym.Granulacja);
            // Inserted at index 0, with the first-price tile then at 1, so the order is last
            // price, first price, then the configured tiles. With the example above, Wartosc 22.00
            // against Poprzednia 20.00 is a 10% rise, and WzrostDobry is false, as for sr_cena in
            // SpadekDobry.
            w.Kpi.Insert(0, new Kpi
            {
                Id = "cena_ostatnia",
                Nazwa = "Ostatnia cena (" + e2 + ")",
                Wartosc = sr2,
                Poprzednia = sr1,
                Format = EFormat.Kwota,
                WzrostDobry = false,
                OpisPorownania = "pierwsza cena w okresie (" + e1 + ")",
                Opis = "Średnia cena zakupu w ostatnim okresie z danymi; zmiana wobec pierwszego okresu z danymi."
            });
            // Sets no Poprzednia, so this tile carries no comparison of its own.
            w.Kpi.Insert(1, new Kpi
            {
                Id = "cena_pierwsza",
                Nazwa = "Pierwsza cena (" + e1 + ")",
                Wartosc = sr1,
                Format = EFormat.Kwota,
                Opis = "Średnia cena zakupu w pierwszym okresie z danymi."
            });
        }

        /// <summary>
        /// Reads a cell as decimal. DBNull counts as 0, and other values are converted with the
        /// invariant culture, so a string such as "12.5" parses the same under any user locale.
        /// </summary>
        private static decimal Dec(DataRow r, string kol)
        {
            return r[kol] is DBNull ? 0m : Convert.ToDecimal(r[kol], System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when the towary column exists and any single row counts more than one distinct
        /// good. With the column absent, the result is treated as single-good.
        /// </summary>
        private static bool WieleTowarow(WynikRaportu w)
        {
            return w.Tabela.Columns.Contains(MiaraTowary) &&
                   w.Tabela.Rows.Cast<DataRow>().Any(r => Dec(r, MiaraTowary) > 1m);
        }

        /// <summary>
        /// Measures shared by ZAK-02 and ZAK-06, each a SQL aggregate over the aliases it names.
        /// NULLIF(..., 0) makes a division yield NULL instead of a SQL division-by-zero error.
        /// </summary>
        private static IEnumerable<Miara> MiaryCenZakupu()
        {
            // Weighted by quantity: 10 units at 5.00 and 90 at 6.00 give 590 / 100 = 5.90, not the
            // plain average 5.50. The expression equals netto / ilosc, the two measures named in
            // Przelicz.
            yield return new Miara("sr_cena", "Średnia cena zakupu", "SUM(p.ob_WartNetto) / NULLIF(SUM(p.ob_IloscMag), 0)", EFormat.Kwota, ESumowanie.Przelicz, true,
                    "Wartość netto / ilość z faktur zakupu w okresie (ważona ilością).")
                .Przelicz("netto", "ilosc");
            yield return new Miara("cena_min", "Cena najniższa", "MIN(p.ob_CenaNetto)", EFormat.Kwota, ESumowanie.Min, true,
                "Najniższa cena netto pozycji FZ w okresie.");
            yield return new Miara("cena_max", "Cena najwyższa", "MAX(p.ob_CenaNetto)", EFormat.Kwota, ESumowanie.Max, true,
                "Najwyższa cena netto pozycji FZ w okresie.");
            // Spread relative to the lowest price: min 4.00 and max 5.00 give 25%. When the
            // minimum is 0, NULLIF turns the result into NULL.
            yield return new Miara("rozpietosc_proc", "Rozpiętość cen %", "(MAX(p.ob_CenaNetto) - MIN(p.ob_CenaNetto)) / NULLIF(MIN(p.ob_CenaNetto), 0) * 100", EFormat.Procent, ESumowanie.Brak, false,
                "(najwyższa − najniższa) / najniższa × 100 — jak bardzo rozjeżdżają się ceny tego samego towaru.");

            // Positions without a previous price add 0, so first purchases neither raise nor lower
            // the impact.
            yield return new Miara("zmiana_kw", "Wpływ zmian cen (zł)", "SUM(CASE WHEN pp.cena_poprz IS NOT NULL THEN (p.ob_CenaNetto - pp.cena_poprz) * p.ob_IloscMag ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true,
                "O ile więcej (+) lub mniej (−) zapłacono niż po cenie z poprzedniego zakupu tego towaru: " +
                "Σ (cena − poprzednia cena) × ilość.");
            // Uses the same condition as zmiana_kw, so both sums cover exactly the same positions.
            yield return new Miara("poprz_kw", "Wartość w poprzednich cenach", "SUM(CASE WHEN pp.cena_poprz IS NOT NULL THEN pp.cena_poprz * p.ob_IloscMag ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, false,
                "Ilość × cena z poprzedniego zakupu (tylko pozycje, które mają poprzedni zakup).");
            // Numerator and denominator repeat the zmiana_kw and poprz_kw expressions verbatim,
            // the inputs named in Przelicz, so the three must be edited together. Example: impact
            // 50 over a previous-price value of 1000 gives 5%.
            yield return new Miara(MiaraZmianyProc, "Zmiana ceny vs poprzedni zakup %", "SUM(CASE WHEN pp.cena_poprz IS NOT NULL THEN (p.ob_CenaNetto - pp.cena_poprz) * p.ob_IloscMag ELSE 0 END) / NULLIF(SUM(CASE WHEN pp.cena_poprz IS NOT NULL THEN pp.cena_poprz * p.ob_IloscMag ELSE 0 END), 0) * 100", EFormat.Procent, ESumowanie.Przelicz, true,
                    "Wpływ zmian cen / wartość w poprzednich cenach × 100 (ważona ilością). " +
                    "Dodatnia = kupujemy drożej niż poprzednio.")
                .Przelicz("zmiana_kw", "poprz_kw");

            // Each count tests one zk.kierunek code from Kierunki.
            yield return new Miara("podwyzki_n", "Pozycje z podwyżką", "SUM(CASE WHEN zk.kierunek = 1 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true,
                "Pozycje FZ z ceną wyższą niż przy poprzednim zakupie towaru (ponad tolerancję z parametrów).");
            yield return new Miara("obnizki_n", "Pozycje z obniżką", "SUM(CASE WHEN zk.kierunek = 2 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true, null);
            yield return new Miara("bez_zmian_n", "Pozycje bez zmiany ceny", "SUM(CASE WHEN zk.kierunek = 3 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, false, null);
            yield return new Miara("pierwsze_n", "Pierwsze zakupy", "SUM(CASE WHEN zk.kierunek = 0 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, false,
                "Pozycje bez wcześniejszego zakupu towaru w bazie — nie ma z czym porównać.");
            // The CASE yields NULL for other directions, so MAX looks only at raises;
            // max_obnizka_proc does the same with MIN over cuts.
            yield return new Miara("max_podwyzka_proc", "Największa podwyżka %", "MAX(CASE WHEN zk.kierunek = 1 THEN z.zmiana_proc END)", EFormat.Procent, ESumowanie.Max, true,
                "Największa zmiana ceny wobec poprzedniego zakupu wśród pozycji wiersza.");
            yield return new Miara("max_obnizka_proc", "Największa obniżka %", "MIN(CASE WHEN zk.kierunek = 2 THEN z.zmiana_proc END)", EFormat.Procent, ESumowanie.Min, false, null);

            yield return new Miara("netto", "Zakupy netto", "SUM(p.ob_WartNetto)", EFormat.Kwota, ESumowanie.Suma, true,
                "Wartość netto pozycji faktur zakupu (bez korekt KFZ).");
            yield return new Miara("ilosc", "Ilość", "SUM(p.ob_IloscMag)", EFormat.Ilosc, ESumowanie.Suma, true,
                "Ilość w jednostce podstawowej.");
            // Distinct counts are not additive across rows, since one invoice or supplier can
            // appear in several rows; these measures use ESumowanie.Brak.
            yield return new Miara("dokumenty", "Faktury zakupu", "COUNT(DISTINCT d.dok_Id)", EFormat.Liczba, ESumowanie.Brak, true, null);
            yield return new Miara("dostawcy", "Dostawcy", "COUNT(DISTINCT d.dok_PlatnikId)", EFormat.Liczba, ESumowanie.Brak, true,
                "Liczba różnych dostawców w wierszu — kilku dostawców tego samego towaru = porównaj ich ceny, grupując po dostawcy.");

            // WieleTowarow reads this column; a value above 1 in any row switches ZAK-06 into its
            // mixed-goods handling.
            yield return new Miara(MiaraTowary, "Towary", "COUNT(DISTINCT t.tw_Id)", EFormat.Liczba, ESumowanie.Brak, false,
                "Liczba różnych towarów w wierszu — więcej niż 1 znaczy, że „Średnia cena zakupu” " +
                "miesza produkty o różnych cenach (patrz „Zmiana ceny vs poprzedni zakup %”).");
            yield return new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false, null);
            // The only measure using alias c, which it declares through Wymaga("c").
            yield return new Miara("cena_kart", "Cena zakupu w kartotece", "MAX(c.tc_CenaNetto0)", EFormat.Kwota, ESumowanie.Max, false,
                    "Cena zakupu netto z kartoteki towaru (tw_Cena) — do porównania ze średnią z faktur.")
                .Wymaga("c");
        }

        /// <summary>
        /// Dimensions of both purchase-price reports: goods, time, supplier, direction of change,
        /// document header without type and price level, and the VAT rate of the position.
        /// </summary>
        private static IEnumerable<Wymiar> WymiaryCenZakupu()
        {
            foreach (var w in Wspolne.Towar()) yield return w;
            foreach (var w in Wspolne.Czas()) yield return w;
            foreach (var w in Wspolne.Kontrahent("Dostawca")) yield return w;
            // Key and label both come from zk.kierunek; the label CASE is built from Kierunki.
            yield return new Wymiar("kierunek", "Kierunek zmiany ceny", "zk.kierunek", EtykietaCase("zk.kierunek", Kierunki), EGranulacja.Brak)
                .ZOpisem("Cena pozycji wobec poprzedniego zakupu tego towaru (u dowolnego dostawcy, także sprzed " +
                         "okresu raportu), z tolerancją z parametrów.", widoczny: false);
            // NaglowekBezTypu drops the shared "typdok" and "poziomcen" dimensions.
            foreach (var w in Wspolne.Dokument().Where(x => NaglowekBezTypu(x.Id))) yield return w;
            yield return Wspolne.VatPozycji();
        }

        /// <summary>
        /// Filters of both purchase-price reports; ZAK-06 adjusts three of them in
        /// FiltryHistoriiCen.
        /// </summary>
        private static IEnumerable<DefinicjaFiltru> FiltryCenZakupu()
        {
            // Has no SQL condition of its own (null) and defaults to "0".
            yield return new DefinicjaFiltru("tolerancja", "Tolerancja zmiany ceny (%)", ETypFiltru.Liczba, null, "0")
                .Parametr()
                .ZOpisem("Zmiana ceny do tego progu (w % poprzedniej ceny, znak bez znaczenia) liczy się jako " +
                         "„bez zmian”; 0 = każda zmiana.");
            // Offers the Kierunki codes; the selected keys fill the IN list.
            yield return new DefinicjaFiltru("kierunek", "Kierunek zmiany ceny", ESlownik.Brak, "zk.kierunek IN ({in})")
                { Pozycje = Pozycje(Kierunki) };
            // Keeps codes 1 and 2 of Kierunki, raises and cuts; off by default ("0").
            yield return new DefinicjaFiltru("tylko_zmiany", "Tylko pozycje ze zmianą ceny", ETypFiltru.Przelacznik, "zk.kierunek IN (1, 2)", "0");
            // Document filters limited to the purchase document type dictionary, again without the
            // shared type and price level filters.
            foreach (var f in Wspolne.FiltryDokumentu(ESlownik.TypyDokZakupu).Where(x => NaglowekBezTypu(x.Id))) yield return f;
            foreach (var f in Wspolne.FiltryKontrahenta()) yield return f;
            foreach (var f in Wspolne.FiltryTowaru()) yield return f;
        }

        private static void KonfigurujCenyZakupu()
        {
            // Default grouping by goods, sorted by zmiana_kw, with tiles for the change
            // percentage, the impact and the raise and cut counts.
            KatalogRaportow.Znajdz("ZAK-02")
                .Agregat(Zrodla.ZakupCeny)
                .Miary_(MiaryCenZakupu())
                .Wymiary_(WymiaryCenZakupu())
                .Filtry_(FiltryCenZakupu())
                .Domyslnie("towar")
                .SortujPo("zmiana_kw")
                .Kafle(MiaraZmianyProc, "zmiana_kw", "podwyzki_n", "obnizki_n")
                .SpadekDobry(MiaraZmianyProc, "zmiana_kw", "podwyzki_n", "max_podwyzka_proc", "sr_cena", "cena_max", "rozpietosc_proc")
                .Wykres(EWykres.Slupki)
                .Drazenie_(EDrazenie.Dokumenty)
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Porownanie_(EPorownanie.Brak)
                .Potem(NaglowekZmianCen)
                .Objasnij(
                    "To nie jest historia cen, tylko ranking podwyżek w okresie: każda dostawa (pozycja " +
                    "faktury zakupu FZ) z okresu u góry jest porównana z poprzednim zakupem tego samego " +
                    "towaru — u dowolnego dostawcy, także sprzed okresu raportu. „Wpływ zmian cen (zł)” = " +
                    "Σ (cena − poprzednia cena) × ilość, czyli ile więcej zapłaciliśmy przez podwyżki (albo " +
                    "mniej przez obniżki); na górze listy są towary, na których podwyżki kosztowały " +
                    "najwięcej. Grupuj po „Dostawca”, żeby zobaczyć, kto podnosi ceny. Historię ceny jednego " +
                    "towaru lub grupy pokazuje raport „Historia cen zakupu towaru” — prawy przycisk na " +
                    "wierszu towaru → „Historia ceny zakupu tego towaru”. Dwuklik → faktury, z których " +
                    "policzono wiersz. Ceny w PLN; korekty KFZ nie są liczone.");
        }

        /// <summary>
        /// Sets the ZAK-02 header. The result's own period wins over the requested one, and if both
        /// are null, concatenating the null string inserts nothing.
        /// </summary>
        private static void NaglowekZmianCen(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            w.Naglowek = "Każda dostawa z okresu " + ((w.Okres ?? par.Okres)?.ToString()) +
                         " porównana z poprzednim zakupem tego samego towaru (u dowolnego dostawcy, także sprzed okresu). " +
                         "Historia ceny towaru lub grupy: raport „Historia cen zakupu towaru”.";
        }

        // === ZAM-05: zamówienia porównane z fakturami ===
        private static IEnumerable<Miara> MiaryRealizacji()
        {
            // Measures of ZAM-05; each count tests one rz.rodzaj code from RodzajeRoznicy.
            yield return new Miara("roznica_wart", "Różnica wartości (faktury − zamówienie)", "SUM(ro.roznica_wart)", EFormat.Kwota, ESumowanie.Suma, true,
                "Wartość na fakturach minus ta sama ilość w cenach z zamówienia (0 przy zgodnej cenie); " +
                "pozycje dopisane liczą się całą wartością. Dodatnia na ZD = zapłacono więcej, niż zamówiono.");
            // The denominator repeats the wart_real_zam expression, the second input in Przelicz,
            // so the two must stay identical. Example: 10 invoiced units ordered at 4.00 give a
            // base of 40, and a difference of 2 gives 5%. Rows with x.il_zam = 0 are left out of
            // the base.
            yield return new Miara("roznica_proc", "Różnica ceny % (ważona)", "SUM(ro.roznica_wart) / NULLIF(SUM(CASE WHEN x.il_zam > 0 THEN x.il_real * ce.cena_zam ELSE 0 END), 0) * 100", EFormat.Procent, ESumowanie.Przelicz, true,
                    "Różnica wartości / faktury w cenach zamówienia × 100.")
                .Przelicz("roznica_wart", "wart_real_zam");
            yield return new Miara("poz_drozsze", "Drożej niż zamówiono", "SUM(CASE WHEN rz.rodzaj = 2 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true,
                "Pozycje (zamówienie × towar) z ceną na fakturze wyższą niż na zamówieniu — " +
                "ponad tolerancję z parametrów.");
            yield return new Miara("poz_tansze", "Taniej niż zamówiono", "SUM(CASE WHEN rz.rodzaj = 3 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true, null);
            yield return new Miara("poz_brak", "Brak na fakturze", "SUM(CASE WHEN rz.rodzaj = 4 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true,
                "Towar zamówiony, którego nie ma na żadnym dokumencie z tego zamówienia " +
                "(jeszcze niezrealizowany albo pominięty).");
            yield return new Miara("poz_dopisane", "Dopisane do faktury", "SUM(CASE WHEN rz.rodzaj = 5 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true,
                "Towar na fakturze, którego nie było na zamówieniu.");
            yield return new Miara("poz_inna_ilosc", "Inna ilość", "SUM(CASE WHEN rz.rodzaj = 6 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true,
                "Cena zgodna, ilość inna niż zamówiona (częściowa realizacja albo nadwyżka).");
            yield return new Miara("poz_zgodne", "Zgodne", "SUM(CASE WHEN rz.rodzaj = 1 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, false, null);
            yield return new Miara("pozycje", "Pozycje (zamówienie × towar)", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false, null);
            // Distinct order ids are not additive across rows, hence ESumowanie.Brak.
            yield return new Miara("zamowienia", "Zamówienia", "COUNT(DISTINCT d.dok_Id)", EFormat.Liczba, ESumowanie.Brak, true,
                "Zamówienia z co najmniej jednym dokumentem wystawionym z nich.");

            yield return new Miara("max_roznica_proc", "Największa różnica ceny %", "MAX(ro.roznica_proc)", EFormat.Procent, ESumowanie.Max, false, null);
            yield return new Miara("il_zam", "Ilość zamówiona", "SUM(x.il_zam)", EFormat.Ilosc, ESumowanie.Suma, true,
                "Ilość towaru na zamówieniu (ZK / ZD).");
            yield return new Miara("il_real", "Ilość na fakturach", "SUM(x.il_real)", EFormat.Ilosc, ESumowanie.Suma, true,
                "Ilość tego towaru na dokumentach wystawionych z zamówienia.");
            // Negative when less was invoiced than ordered: 100 ordered and 80 invoiced give −20.
            yield return new Miara("il_roznica", "Różnica ilości", "SUM(x.il_real - x.il_zam)", EFormat.Ilosc, ESumowanie.Suma, false,
                "Faktury − zamówienie (ujemna = nie wszystko zafakturowano).");
            yield return new Miara("wart_zam", "Wartość zamówienia netto", "SUM(x.w_zam)", EFormat.Kwota, ESumowanie.Suma, true, null);
            yield return new Miara("wart_real", "Wartość na fakturach netto", "SUM(x.w_real)", EFormat.Kwota, ESumowanie.Suma, true, null);
            // Uses the same x.il_zam > 0 condition as the roznica_proc denominator.
            yield return new Miara("wart_real_zam", "Faktury w cenach zamówienia", "SUM(CASE WHEN x.il_zam > 0 THEN x.il_real * ce.cena_zam ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, false,
                "Ilość z faktur × cena z zamówienia — podstawa różnicy %.");
        }

        private static IEnumerable<Wymiar> WymiaryRealizacji()
        {
            // Label from EtykietaRodzaju; codes outside RodzajeRoznicy show as '(brak)'.
            yield return new Wymiar("rodzaj", "Rodzaj różnicy", "rz.rodzaj", EtykietaRodzaju, EGranulacja.Brak);
            // Type numbers not listed fall through to their own number as text via CONVERT.
            yield return new Wymiar("typdok", "Typ (ZK / ZD)", "d.dok_Typ",
                "CASE d.dok_Typ WHEN 1 THEN 'FZ' WHEN 2 THEN CASE d.dok_Podtyp WHEN 1 THEN 'FSd' WHEN 2 THEN 'FSz' WHEN 3 THEN 'FSzal' WHEN 4 THEN 'FSzc' WHEN 5 THEN 'FSzk' ELSE 'FS' END " +
                // 15 ZD zamówienie do dostawcy, 16 ZK zamówienie od klienta
                "WHEN 3 THEN 'RZ' WHEN 4 THEN 'RS' WHEN 5 THEN 'KFZ' WHEN 6 THEN 'KFS' WHEN 9 THEN 'MM' WHEN 10 THEN 'PZ' WHEN 11 THEN 'WZ' WHEN 12 THEN 'PW' WHEN 13 THEN 'RW' WHEN 14 THEN 'ZW' WHEN 15 THEN 'ZD' WHEN 16 THEN 'ZK' WHEN 21 THEN CASE d.dok_Podtyp WHEN 2 THEN 'PAi' ELSE 'PA' END WHEN 29 THEN 'IW' WHEN 35 THEN 'ZPZ' WHEN 36 THEN 'ZWZ' WHEN 51 THEN 'TS' WHEN 62 THEN 'FM' WHEN 67 THEN 'KFM' WHEN 72 THEN 'ZM' ELSE CONVERT(varchar(10), d.dok_Typ) END",
                EGranulacja.Brak);
            // Keys 1–3 and label prefixes "1.", "2.", "3." follow the same order, so sorting by
            // key or by label agrees. The partial test is reached only when the first branch did
            // not match.
            yield return new Wymiar("status", "Status realizacji zamówienia",
                // status 5, 6, 7 = niezrealizowane; dok_StatusEx 1, 2 = zrealizowane częściowo
                "CASE WHEN d.dok_Status IN (5, 6, 7) THEN 1 WHEN d.dok_StatusEx IN (1, 2) THEN 2 ELSE 3 END",
                "CASE WHEN d.dok_Status IN (5, 6, 7) THEN '1. niezrealizowane' WHEN d.dok_StatusEx IN (1, 2) THEN '2. zrealizowane częściowo' ELSE '3. zrealizowane całkowicie' END",
                EGranulacja.Brak);
            foreach (var w in Wspolne.Kontrahent("Kontrahent")) yield return w;
            foreach (var w in Wspolne.Towar()) yield return w;
            foreach (var w in Wspolne.Czas()) yield return w;
            // Shared header dimensions without "typdok", which the dimension above replaces.
            foreach (var w in Wspolne.Dokument().Where(x => NaglowekBezTypu(x.Id))) yield return w;
        }

        private static IEnumerable<DefinicjaFiltru> FiltryRealizacji()
        {
            // Values 16 and 15 are the ZK and ZD codes that the typdok label above also maps.
            yield return new DefinicjaFiltru("typdok", "Typ zamówienia", ESlownik.Brak, "d.dok_Typ IN ({in})")
                { Pozycje = new List<PozycjaSlownika> { new PozycjaSlownika("16", "ZK — od klientów (FS, PA)"), new PozycjaSlownika("15", "ZD — do dostawców (FZ)") } }
                .Wierzch();
            yield return new DefinicjaFiltru("rodzaj", "Rodzaj różnicy", ESlownik.Brak, "rz.rodzaj IN ({in})") { Pozycje = Pozycje(RodzajeRoznicy) };
            // A parameter like the purchase tolerance: no SQL condition of its own, default "0".
            yield return new DefinicjaFiltru("tolerancja", "Tolerancja różnicy ceny (%)", ETypFiltru.Liczba, null, "0")
                .Parametr()
                .ZOpisem("Różnica ceny do tego progu (w % ceny z zamówienia, znak bez znaczenia) liczy się jako " +
                         "zgodna; 0 = każda różnica poza zaokrągleniem do grosza.");
            // Drops code 1 of RodzajeRoznicy, 'zgodna'.
            yield return new DefinicjaFiltru("tylko_roznice", "Tylko pozycje z różnicą", ETypFiltru.Przelacznik, "rz.rodzaj <> 1", "0");
            // Excludes dok_StatusEx 1 and 2, the same values the status dimension labels as
            // partial.
            yield return new DefinicjaFiltru("tylko_zrealizowane", "Tylko zamówienia zrealizowane całkowicie", ETypFiltru.Przelacznik, "d.dok_Status = 8 AND d.dok_StatusEx NOT IN (1, 2)", "0")
                .ZOpisem("Pomija zamówienia otwarte i częściowe, w których „brak na fakturze” i „inna ilość” " +
                         "są naturalne.");
            yield return new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "d.dok_MagId IN ({in})");
            yield return new DefinicjaFiltru("wystawil", "Wystawił", ESlownik.Wystawiajacy, "d.dok_Wystawil IN ({in})")
                .Tekstowy();
            yield return new DefinicjaFiltru("numer_txt", "Numer zamówienia", ETypFiltru.Tekst, "d.dok_NrPelny LIKE {p}", null);
            foreach (var f in Wspolne.FiltryKontrahenta()) yield return f;
            foreach (var f in Wspolne.FiltryTowaru()) yield return f;
        }

        private static void KonfigurujZamowieniaAFaktury()
        {
            // Default grouping by contractor, sorted by roznica_wart. Unlike the purchase-price
            // reports, this one sets no comparison mode and registers no post-processing step.
            KatalogRaportow.Znajdz("ZAM-05")
                .Agregat(Zrodla.ZamowieniaRealizacja)
                .Miary_(MiaryRealizacji())
                .Wymiary_(WymiaryRealizacji())
                .Filtry_(FiltryRealizacji())
                .Domyslnie("kontrahent")
                .SortujPo("roznica_wart")
                .Kafle("roznica_wart", "roznica_proc", "poz_drozsze", "poz_tansze")
                .SpadekDobry("roznica_wart", "roznica_proc", "poz_drozsze", "poz_tansze", "poz_brak", "poz_dopisane", "poz_inna_ilosc", "max_roznica_proc")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Dokumenty)
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Objasnij(
                    "Zamówienia (ZK od klientów, ZD do dostawców), z których w Subiekcie wystawiono " +
                    "dokument („Realizuj zamówienie”: FS lub PA dla ZK, FZ dla ZD), porównane towar po " +
                    "towarze z tym, co trafiło na faktury — ilość i średnia cena. Rodzaje różnic: drożej / " +
                    "taniej niż zamówiono (cena), brak na fakturze (zamówiony towar bez pozycji na " +
                    "dokumencie), dopisana (towar na fakturze, którego nie było na zamówieniu), inna ilość " +
                    "(cena zgodna, ilość nie). Co zrobić: ustaw „Typ zamówienia” na ZD, grupuj po " +
                    "dostawcy albo towarze i sprawdź „Różnica wartości” — dodatnia na ZD znaczy, że " +
                    "zapłacono więcej, niż uzgodniono w zamówieniu; dwuklik → zamówienia i towary z " +
                    "różnicą, potem pozycje zamówienia. Zamówienia otwarte lub częściowo zrealizowane " +
                    "naturalnie mają „brak na fakturze” i „inną ilość” — włącz „Tylko zamówienia " +
                    "zrealizowane całkowicie”, żeby zostały same nieprawidłowości; tolerancja (w %) pomija " +
                    "drobne różnice z przeliczeń. Zamówienia bez żadnego dokumentu są w raporcie " +
                    "„Zamówienia od klientów — lejek realizacji”; korekty (KFS/KFZ) do faktur nie są " +
                    "uwzględniane.");
        }
    }
}
