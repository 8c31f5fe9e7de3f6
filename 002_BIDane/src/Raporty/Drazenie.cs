/*
 * Builds the detail lists that open when a user drills into a report row. Lista makes a temporary
 * copy of the report definition with the same source, filters and fixed parameters, and sets its
 * filter values on par.Klon() rather than on par. It turns each dimension value of the chosen row
 * into an extra filter, picks source-specific columns through KolumnyListy, and runs the result
 * through SilnikRaportow.Wykonaj with a row cap. KolumnyListy also sets which next drill-down
 * (Drazenie) the list offers. The four special methods each run a fixed SQL query with one id
 * parameter through ctx.Wykonaj and return the table together with that SQL text and column
 * metadata.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BI.Dane.Raporty
{
    /// <summary>
    /// Drążenie — z wiersza raportu wyznacza filtry i pokazuje listę pozycji, które go tworzą.
    /// </summary>
    public static class Drazenie
    {
        /// <summary>
        /// Row cap for detail lists: Lista writes it into LimitWierszy on its parameter copy, so
        /// one drill-down can return at most this many rows.
        /// </summary>
        public const int Limit = 2000;

        /// <summary>
        /// T-SQL expression that turns d.dok_Typ into a short text code, also looking at
        /// d.dok_Podtyp for types 2 and 21. A type not listed falls back to its number as
        /// varchar(10), so the Typ column is never NULL for a non-NULL type. It reads alias d, so
        /// it only works in queries that alias the document table as d. KolumnyListy uses it bare
        /// in per-document lists and wraps it in MAX() in lists grouped by d.dok_Id.
        /// </summary>
        private const string TypDokumentuSql =
            "CASE d.dok_Typ WHEN 1 THEN 'FZ' WHEN 2 THEN CASE d.dok_Podtyp WHEN 1 THEN 'FSd' WHEN 2 THEN 'FSz' WHEN 3 THEN 'FSzal' WHEN 4 THEN 'FSzc' WHEN 5 THEN 'FSzk' ELSE 'FS' END WHEN 3 THEN 'RZ' WHEN 4 THEN 'RS' WHEN 5 THEN 'KFZ' WHEN 6 THEN 'KFS' WHEN 9 THEN 'MM' WHEN 10 THEN 'PZ' WHEN 11 THEN 'WZ' WHEN 12 THEN 'PW' WHEN 13 THEN 'RW' WHEN 14 THEN 'ZW' WHEN 15 THEN 'ZD' WHEN 16 THEN 'ZK' WHEN 21 THEN CASE d.dok_Podtyp WHEN 2 THEN 'PAi' ELSE 'PA' END WHEN 29 THEN 'IW' WHEN 35 THEN 'ZPZ' WHEN 36 THEN 'ZWZ' WHEN 51 THEN 'TS' WHEN 62 THEN 'FM' WHEN 67 THEN 'KFM' WHEN 72 THEN 'ZM' ELSE CONVERT(varchar(10), d.dok_Typ) END";

        /// <summary>
        /// wynik gives the dimension columns of the summary and wiersz is the clicked row. When
        /// either is null, no row filters are added and the list is limited only by the copied
        /// definition filters and the values in par.
        /// </summary>
        public static WynikRaportu Lista(DefinicjaRaportu def, ParametryRaportu par, WynikRaportu wynik,
            DataRow wiersz, KontekstRaportu ctx, CancellationToken anulowanie)
        {
            // A definition without Zrodlo has no registry to rebuild a row-level query from. Such
            // reports are drilled through the dedicated methods further down instead.
            if (def.Zrodlo == null)
                throw new InvalidOperationException("Raport specjalny nie obsługuje drążenia.");

            // The temporary definition gets the source id with "#lista" appended and the title
            // "Szczegóły". Its columns come only from KolumnyListy, so the summary's own column
            // set is not carried over.
            var tmp = new DefinicjaRaportu(def.Id + "#lista", def.Modul, "", "Szczegóły", "", false);
            tmp.Rejestr(def.Zrodlo);
            // Copying the definition filters means any filter the user had set on the summary
            // still narrows the detail list. The drill filters added below are stacked on top of
            // them.
            tmp.Filtry_(def.Filtry);
            // Fixed parameters are copied key by key. A key already present in tmp is overwritten
            // by the value from def.
            foreach (var kv in def.StaleParametry) tmp.StaleParametry[kv.Key] = kv.Value;

            // Every drill filter value, the row cap and the dimension list below are set on the
            // object returned by Klon. par itself is read again only for Okres at the end.
            var parLokalne = par.Klon();

            if (wiersz != null && wynik != null)
            {
                // Filter ids are "dr0", "dr1" and so on. The counter moves only after a column has
                // passed the dimension and key-column checks. A date column that is then skipped
                // still uses up its number, so the ids can have gaps, for example dr0 and dr2.
                int i = 0;
                foreach (var kol in wynik.KolumnyWymiarow)
                {
                    // Summary columns are matched to dimensions by WymiarId. A column whose
                    // dimension is not in def.Wymiary adds no filter.
                    var wym = def.Wymiary.FirstOrDefault(w => w.Id == kol.WymiarId);
                    if (wym == null) continue;
                    // The key column (for example an id) is preferred over the displayed name, so
                    // the filter compares keys. When the key column is not set, the display column
                    // is used instead.
                    var klucz = kol.KolumnaKlucza ?? kol.Nazwa;
                    // If the row's table lacks that column, the dimension is skipped instead of
                    // letting wiersz[klucz] throw.
                    if (!wiersz.Table.Columns.Contains(klucz)) continue;
                    var wart = wiersz[klucz];
                    string fid = "dr" + (i++).ToString(CultureInfo.InvariantCulture);

                    // For a date-grained dimension the row holds the start of its period. The
                    // filter becomes a half-open range: from that start (inclusive) up to the
                    // start of the next period (exclusive).
                    if (wym.Granulacja != EGranulacja.Brak)
                    {
                        // A period value that is not a DateTime, such as DBNull, gives no filter
                        // for this dimension.
                        if (!(wart is DateTime od)) continue;
                        // The exclusive end comes from KoniecOkresu. For example, the first day of
                        // a month with EGranulacja.Miesiac gives the first day of the following
                        // month.
                        DateTime ddo = KoniecOkresu(od, wym.Granulacja);
                        // The filter compares the same bucketed expression that SqlWspolne.Okres
                        // builds over SqlKlucz. A record therefore matches when its period start
                        // lies in [od, ddo).
                        string expr = SqlWspolne.Okres(wym.Granulacja, wym.SqlKlucz);
                        // {p} and {p2} are bound from the filter value's Obiekt and Obiekt2, set
                        // just below. Wymaga passes on the dimension's joins, or an empty array
                        // when it has none, so the tables the expression needs are joined in.
                        var f = new DefinicjaFiltru(fid, wym.Nazwa, ETypFiltru.Zakres,
                                expr + " >= {p} AND " + expr + " < {p2}")
                            .Wymaga(wym.Joiny ?? new string[0]);
                        tmp.Filtr(f);
                        // The value slot is looked up by the same fid given to the filter
                        // definition. The id in tmp and the id in parLokalne must stay in step.
                        var val = parLokalne.Filtr(fid);
                        val.Obiekt = od;
                        val.Obiekt2 = ddo;
                    }
                    else if (wart == null || wart == DBNull.Value ||
                             (wart is string sw && sw == "(brak)" && klucz == kol.Nazwa &&
                              kol.KolumnaKlucza == kol.Nazwa))
                    {
                        // wartość pusta — drążymy filtrem „puste”
                        var f = new DefinicjaFiltru(fid, wym.Nazwa, ETypFiltru.Przelacznik,
                                wym.SqlKlucz + " IS NULL", "1").Wymaga(wym.Joiny ?? new string[0]);
                        // This branch handles empty values: NULL, DBNull, or the "(brak)"
                        // placeholder when the key column is the display column itself. When a
                        // separate key column exists, "(brak)" is only a label and the key is used
                        // instead. The IS NULL switch filter is created with "1" in its
                        // definition, and no value is written to parLokalne for it.
                        tmp.Filtr(f);
                    }
                    else
                    {
                        // Any other value gives an exact-match filter on the dimension's SQL key.
                        var f = new DefinicjaFiltru(fid, wym.Nazwa, ETypFiltru.Wartosc,
                                wym.SqlKlucz + " = {p}").Wymaga(wym.Joiny ?? new string[0]);
                        tmp.Filtr(f);
                        // A string value is wrapped with TekstVarChar(s, 255) before binding.
                        // Numbers and other values are bound as they come from the row.
                        parLokalne.Filtr(fid).Obiekt = wart is string s
                            ? BazaSubiekta.TekstVarChar(s, 255) : wart;
                    }
                }
            }

            // Columns are chosen by the source id. For a source not handled there, an exception is
            // thrown before any query runs.
            KolumnyListy(tmp, def.Zrodlo.Id);
            parLokalne.LimitWierszy = Limit;
            // This replaces the dimension selection copied from par, so the summary's grouping
            // choice is not carried into the list query.
            parLokalne.Wymiary = new List<string>(); // lista bez agregacji
            var l = SilnikRaportow.Wykonaj(tmp, parLokalne, ctx, anulowanie);
            // The period is copied from the caller's original parameters, and only when the
            // definition uses a period. Otherwise Okres stays null.
            l.Okres = def.MaOkres ? par.Okres : null;
            return l;
        }

        private static DateTime KoniecOkresu(DateTime od, EGranulacja g)
        {
            // Returns the exclusive end of a period that starts at od. For example, Tydzien adds 7
            // days, Kwartal adds 3 months, and a granulation not listed falls back to one day.
            switch (g)
            {
                case EGranulacja.Dzien: return od.AddDays(1);
                case EGranulacja.Tydzien: return od.AddDays(7);
                case EGranulacja.Miesiac: return od.AddMonths(1);
                case EGranulacja.Kwartal: return od.AddMonths(3);
                case EGranulacja.Rok: return od.AddYears(1);
                default: return od.AddDays(1);
            }
        }

        /// <summary>Kolumny listy szczegółów dla danego źródła.</summary>
        private static void KolumnyListy(DefinicjaRaportu tmp, string zrodlo)
        {
            // Each case adds the columns of one source and usually sets Drazenie, which tells the
            // UI which special method the next drill-down uses. Column expressions use table
            // aliases (d, p, z, ak, m, c and others) that the source's query must provide; Wymaga
            // asks for the optional joins.
            switch (zrodlo)
            {
                // These sources are built from position rows and grouped to one row per document
                // by d.dok_Id. Text columns are wrapped in MAX and amounts use SUM(... * z.znak),
                // so z.znak sets the sign of each position. Pozycje counts the positions per
                // document.
                case "sprzedaz":
                case "zakup":
                case "dokmag":
                case "wz_bez_faktury":
                case "pz_bez_faktury":
                case "zakup_ceny":
                    // The hidden dok_id column, excluded from dimensions, carries the document id
                    // that the Dokumenty drill-down opens. Koszt per position is: 0 for
                    // ob_TowRodzaj 4; else ob_WartMag when ob_DokMagId is set; else tc_CenaNetto0
                    // × quantity for rodzaj 1 or 8 (0 with no price); otherwise 0. The result is
                    // multiplied by z.znak.
                    tmp.Kolumna(new KolumnaRejestru("dok_id", "Id", "d.dok_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("numer", "Numer", "MAX(d.dok_NrPelny)"))
                       .Kolumna(new KolumnaRejestru("typ", "Typ", "MAX(" + TypDokumentuSql + ")"))
                       .Kolumna(new KolumnaRejestru("data", "Data wyst.", "MAX(d.dok_DataWyst)", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("kontrahent", "Kontrahent", "MAX(ISNULL(ak.adr_Nazwa, '(brak)'))").Wymaga("ak"))
                       .Kolumna(new KolumnaRejestru("magazyn", "Magazyn", "MAX(m.mag_Nazwa)").Wymaga("m"))
                       .Kolumna(new KolumnaRejestru("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false))
                       .Kolumna(new KolumnaRejestru("ilosc", "Ilość", "SUM(p.ob_IloscMag * z.znak)", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("netto", "Netto", "SUM(p.ob_WartNetto * z.znak)", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("brutto", "Brutto", "SUM(p.ob_WartBrutto * z.znak)", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("koszt", "Koszt własny",
                            "SUM(CASE WHEN p.ob_TowRodzaj = 4 THEN 0 WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag WHEN p.ob_TowRodzaj IN (1, 8) THEN ISNULL(c.tc_CenaNetto0, 0) * p.ob_IloscMag ELSE 0 END * z.znak)",
                            EFormat.Kwota, ESumowanie.Suma).Wymaga("c"))
                       .Kolumna(new KolumnaRejestru("wystawil", "Wystawił", "MAX(d.dok_Wystawil)"))
                       .Grupuj("d.dok_Id").Sortuj("MAX(d.dok_DataWyst) DESC, MAX(d.dok_NrPelny)");
                    // Rows of this list drill into PozycjeDokumentu through dok_id.
                    tmp.Drazenie = EDrazenie.Dokumenty;
                    break;
                // Header-level sources already give one row per document, so there is no GROUP BY
                // or MAX. Amounts come from the document's own dok_WartNetto and dok_WartBrutto,
                // with the sign from z.znak.
                case "sprzedaz_nag":
                case "zakup_nag":
                case "zam":
                    tmp.Kolumna(new KolumnaRejestru("dok_id", "Id", "d.dok_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("numer", "Numer", "d.dok_NrPelny"))
                       .Kolumna(new KolumnaRejestru("typ", "Typ", TypDokumentuSql))
                       .Kolumna(new KolumnaRejestru("data", "Data wyst.", "d.dok_DataWyst", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("kontrahent", "Kontrahent", "ISNULL(ak.adr_Nazwa, '(brak)')").Wymaga("ak"))
                       .Kolumna(new KolumnaRejestru("magazyn", "Magazyn", "m.mag_Nazwa").Wymaga("m"))
                       .Kolumna(new KolumnaRejestru("netto", "Netto", "d.dok_WartNetto * z.znak", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("brutto", "Brutto", "d.dok_WartBrutto * z.znak", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("termin", "Termin płatn.", "d.dok_PlatTermin", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("wystawil", "Wystawił", "d.dok_Wystawil"))
                       .Sortuj("d.dok_DataWyst DESC, d.dok_NrPelny");
                    tmp.Drazenie = EDrazenie.Dokumenty;
                    break;
                // One row per order line compared with its invoices. The columns read aliases x,
                // ce, ro and t from the source query, and the difference label comes from
                // DefinicjeKontrolaCen.EtykietaRodzaju. Dokumenty shows the first invoice number
                // plus " (+n)" with n = dok_real − 1; for example, dok_real 3 gives "(+2)". Rows
                // are sorted by absolute value difference, largest first.
                case "zam_realizacja":
                    tmp.Kolumna(new KolumnaRejestru("dok_id", "Id", "d.dok_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("numer", "Zamówienie", "d.dok_NrPelny"))
                       .Kolumna(new KolumnaRejestru("typ", "Typ", TypDokumentuSql))
                       .Kolumna(new KolumnaRejestru("data", "Data zamówienia", "d.dok_DataWyst", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("kontrahent", "Kontrahent", "ISNULL(ak.adr_Nazwa, '(brak)')").Wymaga("ak"))
                       .Kolumna(new KolumnaRejestru("towar", "Towar", "ISNULL(t.tw_Symbol, '') + ' · ' + ISNULL(t.tw_Nazwa, '')"))
                       .Kolumna(new KolumnaRejestru("rodzaj", "Rodzaj różnicy", Definicje.DefinicjeKontrolaCen.EtykietaRodzaju))
                       .Kolumna(new KolumnaRejestru("il_zam", "Ilość zamówiona", "x.il_zam", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("il_real", "Ilość na fakturach", "x.il_real", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("cena_zam", "Cena z zamówienia", "ce.cena_zam", EFormat.Kwota))
                       .Kolumna(new KolumnaRejestru("cena_real", "Cena na fakturze", "ce.cena_real", EFormat.Kwota))
                       .Kolumna(new KolumnaRejestru("roznica_proc", "Różnica ceny %", "ro.roznica_proc", EFormat.Procent))
                       .Kolumna(new KolumnaRejestru("roznica_wart", "Różnica wartości", "ro.roznica_wart", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("dokumenty", "Dokumenty z zamówienia",
                            "ISNULL(x.nr_real, '') + CASE WHEN x.dok_real > 1 THEN ' (+' + CONVERT(varchar(10), x.dok_real - 1) + ')' ELSE '' END"))
                       .Kolumna(new KolumnaRejestru("pierwsza", "Pierwszy dokument", "x.pierwsza", EFormat.Data))
                       .Sortuj("ABS(ro.roznica_wart) DESC, d.dok_DataWyst DESC");
                    tmp.Drazenie = EDrazenie.Dokumenty;
                    break;
                // One row per receipt movement a.mr_Id. The receipt document shows df's number
                // plus " / " in front when df exists. Wydano adds the wz, rw and inne quantities.
                // The hidden mr_id feeds the Partie drill-down, which is handled by RuchyDostawy.
                case "dostawy_rozchod":
                    tmp.Kolumna(new KolumnaRejestru("mr_id", "Id", "a.mr_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("data", "Przyjęto dnia", "a.mr_Data", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("dokument", "Dokument przyjęcia",
                            "CASE WHEN df.dok_Id IS NOT NULL THEN df.dok_NrPelny + ' / ' ELSE '' END + d.dok_NrPelny"))
                       .Kolumna(new KolumnaRejestru("kod", "Kod dostawy", "pa.ob_NumerSeryjny"))
                       .Kolumna(new KolumnaRejestru("opis", "Opis dostawy", "pa.ob_Opis"))
                       .Kolumna(new KolumnaRejestru("towar", "Towar", "ISNULL(t.tw_Symbol, '') + ' · ' + ISNULL(t.tw_Nazwa, '')"))
                       .Kolumna(new KolumnaRejestru("dostawca", "Dostawca", "ISNULL(ak.adr_Nazwa, '(brak)')").Wymaga("ak"))
                       .Kolumna(new KolumnaRejestru("przyjeto", "Przyjęto", "a.mr_Ilosc", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("sprzedano", "Sprzedano", "s.sprzedano", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("zwroty", "Zwroty", "s.zwroty", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("wydano", "WZ / RW / inne", "s.wz + s.rw + s.inne", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("pozostalo", "Na stanie dziś", "s.pozostalo", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("wartosc", "Wartość na stanie", "s.wart_pozostala", EFormat.Kwota, ESumowanie.Suma))
                       .Sortuj("a.mr_Data DESC, a.mr_Id DESC");
                    tmp.Drazenie = EDrazenie.Partie;
                    break;
                // Sales documents grouped by d.dok_Id. Kody shows the smallest delivery code,
                // followed by " (+k)" when there are several distinct codes, where k is the
                // distinct count minus one; three codes give "MIN (+2)". Netto is scaled by
                // z.udzial, while koszt uses the delivery price mr_Cena times the movement
                // quantity.
                case "dostawy_sprzedaz":
                    tmp.Kolumna(new KolumnaRejestru("dok_id", "Id", "d.dok_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("numer", "Numer", "MAX(d.dok_NrPelny)"))
                       .Kolumna(new KolumnaRejestru("typ", "Typ", "MAX(" + TypDokumentuSql + ")"))
                       .Kolumna(new KolumnaRejestru("data", "Data wyst.", "MAX(d.dok_DataWyst)", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("kontrahent", "Klient", "MAX(ISNULL(ak.adr_Nazwa, '(brak)'))").Wymaga("ak"))
                       .Kolumna(new KolumnaRejestru("kody", "Kody dostaw",
                            "CASE WHEN COUNT(DISTINCT pa.ob_NumerSeryjny) > 1 THEN MIN(pa.ob_NumerSeryjny) + ' (+' + CONVERT(varchar(10), COUNT(DISTINCT pa.ob_NumerSeryjny) - 1) + ')' ELSE MIN(pa.ob_NumerSeryjny) END"))
                       .Kolumna(new KolumnaRejestru("ilosc", "Ilość", "SUM(r.mr_Ilosc * z.znak)", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("netto", "Netto", "SUM(p.ob_WartNetto * z.udzial * z.znak)", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("koszt", "Koszt (cena dostawy)", "SUM(r.mr_Ilosc * r.mr_Cena * z.znak)", EFormat.Kwota, ESumowanie.Suma))
                       .Grupuj("d.dok_Id").Sortuj("MAX(d.dok_DataWyst) DESC, MAX(d.dok_NrPelny)");
                    tmp.Drazenie = EDrazenie.Dokumenty;
                    break;
                // Return documents grouped by d.dok_Id, with the linked sales document and reason.
                // Quantity and value are sums of the x rows, and Dni is the largest day count
                // among the positions.
                case "zwroty":
                    tmp.Kolumna(new KolumnaRejestru("dok_id", "Id", "d.dok_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("numer", "Numer", "MAX(d.dok_NrPelny)"))
                       .Kolumna(new KolumnaRejestru("typ", "Typ", "MAX(" + TypDokumentuSql + ")"))
                       .Kolumna(new KolumnaRejestru("data", "Data zwrotu", "MAX(d.dok_DataWyst)", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("kontrahent", "Klient", "MAX(ISNULL(ak.adr_Nazwa, '(brak)'))").Wymaga("ak"))
                       .Kolumna(new KolumnaRejestru("dok_sprzedazy", "Do dokumentu", "MAX(ds.dok_NrPelny)"))
                       .Kolumna(new KolumnaRejestru("przyczyna", "Przyczyna", "MAX(prz.pkr_Nazwa)").Wymaga("prz"))
                       .Kolumna(new KolumnaRejestru("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("ilosc", "Zwrócono (ilość)", "SUM(x.il)", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("netto", "Wartość netto", "SUM(x.netto)", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("dni", "Dni od sprzedaży", "MAX(x.dni)", EFormat.Dni))
                       .Grupuj("d.dok_Id").Sortuj("MAX(d.dok_DataWyst) DESC, MAX(d.dok_NrPelny)");
                    tmp.Drazenie = EDrazenie.Dokumenty;
                    break;
                // One row per settlement entry. The hidden nzf_id feeds the Splaty drill-down
                // (SplatyRozrachunku), and the hidden dok_id holds nzf_IdDokumentAuto. Rows are
                // sorted by days overdue, then by remaining PLN amount, both descending.
                case "rozrachunki":
                    tmp.Kolumna(new KolumnaRejestru("nzf_id", "Id", "f.nzf_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("dok_id", "IdDok", "f.nzf_IdDokumentAuto", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("numer", "Dokument", "f.nzf_NumerPelny"))
                       .Kolumna(new KolumnaRejestru("kontrahent", "Kontrahent", "ISNULL(ak.adr_Nazwa, '(brak)')").Wymaga("ak"))
                       .Kolumna(new KolumnaRejestru("data", "Data", "f.nzf_Data", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("termin", "Termin płatności", "f.nzf_TerminPlatnosci", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("wiek", "Dni po terminie", "w.wiek", EFormat.Dni))
                       .Kolumna(new KolumnaRejestru("pierwotna", "Wartość dokumentu", "f.nzf_WartoscPierwotna", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("pozostalo", "Pozostało (PLN)", "f.nzf_Wartosc", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("waluta", "Waluta", "f.nzf_IdWaluty"))
                       .Kolumna(new KolumnaRejestru("pozostalo_wal", "Pozostało (waluta)", "f.nzf_WartoscWaluta", EFormat.Kwota))
                       .Sortuj("w.wiek DESC, f.nzf_Wartosc DESC");
                    tmp.Drazenie = EDrazenie.Splaty;
                    break;
                // This branch adds no hidden id and does not set Drazenie, so the list keeps
                // whatever drill-down setting tmp already had.
                case "splaty":
                    tmp.Kolumna(new KolumnaRejestru("numer", "Dokument", "f.nzf_NumerPelny"))
                       .Kolumna(new KolumnaRejestru("kontrahent", "Kontrahent", "ISNULL(ak.adr_Nazwa, '(brak)')").Wymaga("ak"))
                       .Kolumna(new KolumnaRejestru("termin", "Termin płatności", "f.nzf_TerminPlatnosci", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("data_splaty", "Data spłaty", "sp.nzs_Data", EFormat.Data))
                       .Kolumna(new KolumnaRejestru("opoznienie", "Opóźnienie (dni)", "w.opoznienie", EFormat.Dni))
                       .Kolumna(new KolumnaRejestru("kwota", "Kwota spłaty (PLN)", "sp.nzs_WartoscSplatyPLN", EFormat.Kwota, ESumowanie.Suma))
                       .Sortuj("sp.nzs_Data DESC");
                    break;
                // Stock-based sources share one row-per-stock-record layout sorted by value. The
                // hidden tw_id feeds the Dostawy drill-down, which is handled by DostawyTowaru.
                case "stany":
                case "stany_na_dzien":
                case "wartosc_w_czasie":
                case "stany_rotacja":
                    tmp.Kolumna(new KolumnaRejestru("tw_id", "Id", "t.tw_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("symbol", "Symbol", "t.tw_Symbol"))
                       .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "t.tw_Nazwa"))
                       .Kolumna(new KolumnaRejestru("magazyn", "Magazyn", "m.mag_Nazwa").Wymaga("m"))
                       .Kolumna(new KolumnaRejestru("stan", "Stan", "s.st_Stan", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("rez", "Rezerwacje", "s.st_StanRez", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("wartosc", "Wartość", "s.wartosc", EFormat.Kwota, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("najstarsza", "Najstarsza dostawa", "s.najstarsza", EFormat.Data))
                       .Sortuj("s.wartosc DESC");
                    tmp.Drazenie = EDrazenie.Dostawy;
                    break;
                // The ISNULL wrappers show 0 for items that have no stock or value row in the
                // source query.
                case "towary":
                    tmp.Kolumna(new KolumnaRejestru("tw_id", "Id", "t.tw_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("symbol", "Symbol", "t.tw_Symbol"))
                       .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "t.tw_Nazwa"))
                       .Kolumna(new KolumnaRejestru("stan", "Stan", "ISNULL(s.stan, 0)", EFormat.Ilosc, ESumowanie.Suma))
                       .Kolumna(new KolumnaRejestru("wartosc", "Wartość", "ISNULL(w.wartosc, 0)", EFormat.Kwota, ESumowanie.Suma))
                       .Sortuj("t.tw_Nazwa");
                    break;
                // Contractor list with name and tax data from the ak address join. Drazenie is not
                // set here.
                case "kontrahenci":
                    tmp.Kolumna(new KolumnaRejestru("kh_id", "Id", "k.kh_Id", EFormat.Liczba, wymiar: false).Ukryj())
                       .Kolumna(new KolumnaRejestru("symbol", "Symbol", "k.kh_Symbol"))
                       .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "ak.adr_Nazwa"))
                       .Kolumna(new KolumnaRejestru("nip", "NIP", "ak.adr_NIP"))
                       .Kolumna(new KolumnaRejestru("miejscowosc", "Miejscowość", "ak.adr_Miejscowosc"))
                       .Sortuj("ak.adr_Nazwa");
                    break;
                // The source id is quoted in the message. Lista reaches this after it has built
                // its filters but before it executes anything.
                default:
                    throw new InvalidOperationException("Źródło „" + zrodlo + "” nie ma listy szczegółów.");
            }
        }

        // ---------------- raporty specjalne ----------------

        /// <summary>Pozycje jednego dokumentu (drążenie z listy dokumentów).</summary>
        public static WynikRaportu PozycjeDokumentu(int dokId, KontekstRaportu ctx, CancellationToken anulowanie)
        {
            // The WHERE clause accepts either kind of id. Positions whose trade-document id equals
            // dokId match, and so do positions that have no trade document and whose
            // warehouse-document id equals dokId. Quantities and values are multiplied by ob_Znak.
            // Koszt and marza are filled only when the position has a warehouse document,
            // otherwise they are NULL, which the koszt column note explains. Order is trade Lp,
            // falling back to warehouse Lp, then ob_Id.
            DataTable t = ctx.Wykonaj(@"
SELECT p.ob_DokHanLp AS lp, t.tw_Symbol AS symbol, t.tw_Nazwa AS nazwa, p.ob_Jm AS jm, p.ob_Ilosc * p.ob_Znak AS ilosc,
       p.ob_CenaNetto AS cena, ISNULL(p.ob_Rabat, 0) AS rabat, p.ob_WartNetto * p.ob_Znak AS netto, p.ob_WartBrutto * p.ob_Znak AS brutto,
       CASE WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag * p.ob_Znak END AS koszt,
       CASE WHEN p.ob_DokMagId IS NOT NULL THEN (p.ob_WartNetto - p.ob_WartMag) * p.ob_Znak END AS marza,
       p.ob_VatProc AS vat, CASE p.ob_Status WHEN 1 THEN 'korygowana' WHEN 2 THEN 'po korekcie' ELSE '' END AS status
FROM dbo.dok_Pozycja p
JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId
WHERE p.ob_DokHanId = @dok OR (p.ob_DokHanId IS NULL AND p.ob_DokMagId = @dok)
ORDER BY ISNULL(p.ob_DokHanLp, p.ob_DokMagLp), p.ob_Id",
                new Dictionary<string, object> { { "dok", dokId } }, anulowanie);
            // The Sql text repeats the executed query verbatim, so an edit must be made in both
            // places. Each KolumnaWyniku.Nazwa must equal a column alias in the query.
            return new WynikRaportu
            {
                Tabela = t,
                Sql = @"
SELECT p.ob_DokHanLp AS lp, t.tw_Symbol AS symbol, t.tw_Nazwa AS nazwa, p.ob_Jm AS jm, p.ob_Ilosc * p.ob_Znak AS ilosc,
       p.ob_CenaNetto AS cena, ISNULL(p.ob_Rabat, 0) AS rabat, p.ob_WartNetto * p.ob_Znak AS netto, p.ob_WartBrutto * p.ob_Znak AS brutto,
       CASE WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag * p.ob_Znak END AS koszt,
       CASE WHEN p.ob_DokMagId IS NOT NULL THEN (p.ob_WartNetto - p.ob_WartMag) * p.ob_Znak END AS marza,
       p.ob_VatProc AS vat, CASE p.ob_Status WHEN 1 THEN 'korygowana' WHEN 2 THEN 'po korekcie' ELSE '' END AS status
FROM dbo.dok_Pozycja p
JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId
WHERE p.ob_DokHanId = @dok OR (p.ob_DokHanId IS NULL AND p.ob_DokMagId = @dok)
ORDER BY ISNULL(p.ob_DokHanLp, p.ob_DokMagLp), p.ob_Id",
                Kolumny = {
                    new KolumnaWyniku{ Nazwa="lp", Naglowek="Lp", Format=EFormat.Liczba },
                    new KolumnaWyniku{ Nazwa="symbol", Naglowek="Symbol", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="nazwa", Naglowek="Nazwa", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="jm", Naglowek="Jm", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="ilosc", Naglowek="Ilość", Format=EFormat.Ilosc, Sumowanie=ESumowanie.Suma },
                    new KolumnaWyniku{ Nazwa="cena", Naglowek="Cena netto", Format=EFormat.Kwota },
                    new KolumnaWyniku{ Nazwa="rabat", Naglowek="Rabat %", Format=EFormat.Procent },
                    new KolumnaWyniku{ Nazwa="netto", Naglowek="Netto", Format=EFormat.Kwota, Sumowanie=ESumowanie.Suma },
                    new KolumnaWyniku{ Nazwa="brutto", Naglowek="Brutto", Format=EFormat.Kwota, Sumowanie=ESumowanie.Suma },
                    new KolumnaWyniku{ Nazwa="koszt", Naglowek="Koszt własny", Format=EFormat.Kwota, Sumowanie=ESumowanie.Suma, Opis="Puste = pozycja bez ruchu magazynowego (koszt nieznany)." },
                    new KolumnaWyniku{ Nazwa="marza", Naglowek="Marża", Format=EFormat.Kwota, Sumowanie=ESumowanie.Suma },
                    new KolumnaWyniku{ Nazwa="vat", Naglowek="VAT %", Format=EFormat.Procent },
                    new KolumnaWyniku{ Nazwa="status", Naglowek="Status", Format=EFormat.Tekst, Wymiar=true }
                }
            };
        }

        /// <summary>Dostawy towaru, z których coś jeszcze zostało na stanie (drążenie z raportu stanów).</summary>
        public static WynikRaportu DostawyTowaru(int twId, KontekstRaportu ctx, CancellationToken anulowanie)
        {
            // Lists receipt movements of one item that still have quantity left and a warehouse
            // assigned. Wartosc is remaining × price, so 4 units left at 2.50 gives 10.00. Wiek
            // counts days from mr_Data to ctx.Dzis, which is passed as @dzis rather than taken
            // from the server clock. The document number comes from the warehouse document,
            // falling back to the trade document.
            DataTable t = ctx.Wykonaj(@"
SELECT r.mr_Data AS data, m.mag_Nazwa AS magazyn, d.dok_NrPelny AS dokument, r.mr_Ilosc AS ilosc, r.mr_Pozostalo AS pozostalo,
       r.mr_Cena AS cena, r.mr_Pozostalo * r.mr_Cena AS wartosc, r.mr_Termin AS termin, DATEDIFF(day, r.mr_Data, @dzis) AS wiek
FROM dbo.dok_MagRuch r
LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = r.mr_MagId
LEFT JOIN dbo.dok_Pozycja p ON p.ob_Id = r.mr_PozId
LEFT JOIN dbo.dok__Dokument d ON d.dok_Id = ISNULL(p.ob_DokMagId, p.ob_DokHanId)
WHERE r.mr_TowId = @tw AND r.mr_Pozostalo > 0 AND r.mr_MagId IS NOT NULL
ORDER BY r.mr_Data",
                new Dictionary<string, object> { { "tw", twId }, { "dzis", ctx.Dzis } }, anulowanie);
            // As in PozycjeDokumentu, the Sql string duplicates the query passed to ctx.Wykonaj,
            // and the column names must match its aliases.
            return new WynikRaportu
            {
                Tabela = t,
                Sql = @"
SELECT r.mr_Data AS data, m.mag_Nazwa AS magazyn, d.dok_NrPelny AS dokument, r.mr_Ilosc AS ilosc, r.mr_Pozostalo AS pozostalo,
       r.mr_Cena AS cena, r.mr_Pozostalo * r.mr_Cena AS wartosc, r.mr_Termin AS termin, DATEDIFF(day, r.mr_Data, @dzis) AS wiek
FROM dbo.dok_MagRuch r
LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = r.mr_MagId
LEFT JOIN dbo.dok_Pozycja p ON p.ob_Id = r.mr_PozId
LEFT JOIN dbo.dok__Dokument d ON d.dok_Id = ISNULL(p.ob_DokMagId, p.ob_DokHanId)
WHERE r.mr_TowId = @tw AND r.mr_Pozostalo > 0 AND r.mr_MagId IS NOT NULL
ORDER BY r.mr_Data",
                Kolumny = {
                    new KolumnaWyniku{ Nazwa="data", Naglowek="Data dostawy", Format=EFormat.Data, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="magazyn", Naglowek="Magazyn", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="dokument", Naglowek="Dokument", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="ilosc", Naglowek="Przyjęto", Format=EFormat.Ilosc, Sumowanie=ESumowanie.Suma },
                    new KolumnaWyniku{ Nazwa="pozostalo", Naglowek="Pozostało", Format=EFormat.Ilosc, Sumowanie=ESumowanie.Suma },
                    new KolumnaWyniku{ Nazwa="cena", Naglowek="Cena dostawy", Format=EFormat.Kwota },
                    new KolumnaWyniku{ Nazwa="wartosc", Naglowek="Wartość", Format=EFormat.Kwota, Sumowanie=ESumowanie.Suma },
                    new KolumnaWyniku{ Nazwa="termin", Naglowek="Termin ważności", Format=EFormat.Data },
                    new KolumnaWyniku{ Nazwa="wiek", Naglowek="Wiek (dni)", Format=EFormat.Dni }
                }
            };
        }

        /// <summary>Wszystkie ruchy z jednej dostawy — z raportu dostaw (sprzedaż, WZ, RW, zwroty).</summary>
        public static WynikRaportu RuchyDostawy(int mrId, KontekstRaportu ctx, CancellationToken anulowanie)
        {
            // ruch bez mr_MagId bierze magazyn z dokumentu magazynowego (dok_MagId)
            const string sql = @"
SELECT r.mr_Data AS data, CASE k.rodzaj WHEN 0 THEN 'przyjęcie' WHEN 1 THEN 'sprzedaż' WHEN 2 THEN 'wydanie bez faktury (WZ)' WHEN 3 THEN 'rozchód wewnętrzny (RW)'
         WHEN 4 THEN 'inne wydanie' WHEN 5 THEN 'zwrot od klienta' ELSE 'przesunięcie (MM)' END AS ruch,
       ISNULL(dh.dok_NrPelny, dm.dok_NrPelny) AS dokument, ISNULL(ak.adr_Nazwa, '') AS kontrahent, m.mag_Nazwa AS magazyn,
       CASE WHEN k.rodzaj IN (0, 5) THEN r.mr_Ilosc WHEN k.rodzaj BETWEEN 1 AND 4 THEN -r.mr_Ilosc ELSE 0 END AS ilosc,
       r.mr_Ilosc AS ilosc_ruchu, CASE WHEN r.mr_MagId IS NOT NULL THEN r.mr_Pozostalo END AS pozostalo, ISNULL(dh.dok_Id, dm.dok_Id) AS dok_id
FROM dbo.dok_MagRuch r
JOIN dbo.dok_Pozycja pr ON pr.ob_Id = r.mr_PozId
LEFT JOIN dbo.dok__Dokument dh ON dh.dok_Id = pr.ob_DokHanId
LEFT JOIN dbo.dok__Dokument dm ON dm.dok_Id = pr.ob_DokMagId
LEFT JOIN dbo.adr__Ewid ak ON ak.adr_IdObiektu = ISNULL(dh.dok_PlatnikId, dm.dok_PlatnikId) AND ak.adr_TypAdresu = 1
LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = ISNULL(r.mr_MagId, dm.dok_MagId)
CROSS APPLY (SELECT CASE WHEN r.mr_Id = r.mr_SeriaId THEN 0
                              WHEN r.mr_MagId IS NULL AND dh.dok_Typ IN (2, 4, 21, 62) THEN 1
                              WHEN r.mr_MagId IS NULL AND dm.dok_Typ = 11 AND dh.dok_Id IS NULL THEN 2
                              WHEN r.mr_MagId IS NULL AND dm.dok_Typ = 13 THEN 3
                              WHEN r.mr_MagId IS NULL THEN 4
                              WHEN dh.dok_Typ IN (6, 14, 67) THEN 5 ELSE 6 END AS rodzaj) k
WHERE r.mr_SeriaId = @mr
ORDER BY r.mr_Data, r.mr_Id";

            // Every movement whose mr_SeriaId is mrId is returned. CROSS APPLY sorts each row into
            // a rodzaj. 0 is the series' own row (mr_Id = mr_SeriaId). 1–4 are rows without
            // mr_MagId, told apart by document type. 5 is rows with mr_MagId and trade type 6, 14
            // or 67. Anything else is 6. Ilosc is signed: + for 0 and 5, − for 1–4, 0 for 6. A
            // receipt of 10, a sale of 3 and an MM of 2 therefore sum to 7. Pozostalo is filled
            // only for rows with mr_MagId.
            DataTable tab = ctx.Wykonaj(sql, new Dictionary<string, object> { { "mr", mrId } }, anulowanie);
            // Here the same constant serves as both the executed and the displayed SQL, so the two
            // cannot drift apart. The hidden dok_id column holds the trade or warehouse document
            // id of each movement.
            return new WynikRaportu
            {
                Tabela = tab,
                Sql = sql,
                Kolumny = {
                    new KolumnaWyniku{ Nazwa="data", Naglowek="Data", Format=EFormat.Data, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="ruch", Naglowek="Ruch", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="dokument", Naglowek="Dokument", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="kontrahent", Naglowek="Kontrahent", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="magazyn", Naglowek="Magazyn", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="ilosc", Naglowek="Ilość (+ / −)", Format=EFormat.Ilosc, Sumowanie=ESumowanie.Suma,
                        Opis="+ przyjęcie i zwrot, − sprzedaż i wydania; przesunięcie MM = 0 (towar zostaje na stanie). Suma = na stanie dziś." },
                    new KolumnaWyniku{ Nazwa="ilosc_ruchu", Naglowek="Ilość ruchu", Format=EFormat.Ilosc, Sumowanie=ESumowanie.Brak },
                    new KolumnaWyniku{ Nazwa="pozostalo", Naglowek="Zostało z tego zapisu", Format=EFormat.Ilosc, Sumowanie=ESumowanie.Suma },
                    new KolumnaWyniku{ Nazwa="dok_id", Naglowek="Id", Format=EFormat.Liczba, Ukryta=true }
                }
            };
        }

        /// <summary>Płatności rozliczane przez jeden dokument (drążenie z raportu rozrachunków).</summary>
        public static WynikRaportu SplatyRozrachunku(int nzfId, KontekstRaportu ctx, CancellationToken anulowanie)
        {
            // Returns every repayment booked against settlement nzfId, ordered by date. Opoznienie
            // is the day count from the debt's due date to the repayment date: a due day of 10 and
            // a payment on day 13 give 3, and early payments give negative numbers. The LEFT JOIN
            // keeps payments that have no linked repayment document, with an empty dokument value.
            DataTable t = ctx.Wykonaj(@"
SELECT sp.nzs_Data AS data, s.nzf_NumerPelny AS dokument, sp.nzs_WartoscSplatyPLN AS kwota, sp.nzs_IdWaluty AS waluta,
       DATEDIFF(day, f.nzf_TerminPlatnosci, sp.nzs_Data) AS opoznienie
FROM dbo.nz_FinanseSplata sp
JOIN dbo.nz__Finanse f ON f.nzf_Id = sp.nzs_IdDlugu
LEFT JOIN dbo.nz__Finanse s ON s.nzf_Id = sp.nzs_IdSplaty
WHERE sp.nzs_IdDlugu = @id
ORDER BY sp.nzs_Data",
                new Dictionary<string, object> { { "id", nzfId } }, anulowanie);
            // The Sql text duplicates the executed query, so both copies must change together, and
            // the column names must match its aliases.
            return new WynikRaportu
            {
                Tabela = t,
                Sql = @"
SELECT sp.nzs_Data AS data, s.nzf_NumerPelny AS dokument, sp.nzs_WartoscSplatyPLN AS kwota, sp.nzs_IdWaluty AS waluta,
       DATEDIFF(day, f.nzf_TerminPlatnosci, sp.nzs_Data) AS opoznienie
FROM dbo.nz_FinanseSplata sp
JOIN dbo.nz__Finanse f ON f.nzf_Id = sp.nzs_IdDlugu
LEFT JOIN dbo.nz__Finanse s ON s.nzf_Id = sp.nzs_IdSplaty
WHERE sp.nzs_IdDlugu = @id
ORDER BY sp.nzs_Data",
                Kolumny = {
                    new KolumnaWyniku{ Nazwa="data", Naglowek="Data spłaty", Format=EFormat.Data, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="dokument", Naglowek="Dokument spłaty", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="kwota", Naglowek="Kwota (PLN)", Format=EFormat.Kwota, Sumowanie=ESumowanie.Suma },
                    new KolumnaWyniku{ Nazwa="waluta", Naglowek="Waluta", Format=EFormat.Tekst, Wymiar=true },
                    new KolumnaWyniku{ Nazwa="opoznienie", Naglowek="Opóźnienie (dni)", Format=EFormat.Dni }
                }
            };
        }
    }
}
