/*
 * Builds the shared catalogue of report dimensions, filters and measures as SQL text fragments
 * wrapped in Wymiar, DefinicjaFiltru and Miara objects. Each definition carries a key, a label and
 * SQL for the grouping value and its display text (or a filter predicate or aggregate), plus,
 * through Wymaga, the table aliases that SQL reads. Most members are lazy iterators, so every
 * enumeration builds fresh objects, and the sales aggregates chain them in a fixed order: time,
 * document, contractor, goods, VAT. The cost expression appears twice as literal text, in
 * PrzedzialMarzy and MiarySprzedazy, so both copies must change together. KluczWiersza turns a
 * DataRow's chosen columns into one string key.
 */
using System.Collections.Generic;
using System.Linq;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>
    /// Wymiary, filtry i miary wspólne dla wielu katalogów raportów — żeby dwa raporty o tej samej nazwie nie używały
    /// rozjeżdżających się definicji.
    /// </summary>
    public static class Wspolne
    {
        /// <summary>Separator „kod · nazwa” w wymiarach symbolowych.</summary>
        public const string SeparatorSymbolu = " · ";

        #region Wymiary — przekrojowe

        /// <summary>Wymiary czasu: dzień, tydzień, miesiąc, kwartał, rok.</summary>
        public static IEnumerable<Wymiar> Czas()
        {
            // The five time dimensions share the "{data}" placeholder and have no separate label
            // expression; only the EGranulacja value tells them apart, so the grouping by day,
            // week and so on depends on how that placeholder is expanded with the granulation.
            yield return new Wymiar("dzien", "Dzień", "{data}", null, EGranulacja.Dzien);
            yield return new Wymiar("tydzien", "Tydzień", "{data}", null, EGranulacja.Tydzien);
            yield return new Wymiar("miesiac", "Miesiąc", "{data}", null, EGranulacja.Miesiac);
            yield return new Wymiar("kwartal", "Kwartał", "{data}", null, EGranulacja.Kwartal);
            yield return new Wymiar("rok", "Rok", "{data}", null, EGranulacja.Rok);
        }

        /// <summary>Wymiary nagłówka dokumentu.</summary>
        public static IEnumerable<Wymiar> Dokument()
        {
            // The alias passed to Wymaga matches the one the label SQL reads (m for m.mag_Nazwa);
            // a dimension whose label uses another table must list that alias the same way.
            yield return new Wymiar("magazyn", "Magazyn", "d.dok_MagId", "m.mag_Nazwa").Wymaga("m");
            // The key packs type and subtype into one integer so subtypes of one type form
            // separate groups, e.g. type 2 subtype 3 gives 2 * 65536 + 3 = 131075. The label uses
            // a nested CASE only for types 2 and 21, and any unlisted type falls back to its
            // number as text.
            yield return new Wymiar("typdok", "Typ dokumentu", "d.dok_Typ * 65536 + d.dok_Podtyp",
                "CASE d.dok_Typ WHEN 1 THEN 'FZ' WHEN 2 THEN CASE d.dok_Podtyp WHEN 1 THEN 'FSd' WHEN 2 THEN 'FSz' " +
                "WHEN 3 THEN 'FSzal' WHEN 4 THEN 'FSzc' WHEN 5 THEN 'FSzk' ELSE 'FS' END WHEN 3 THEN 'RZ' WHEN 4 THEN 'RS' " +
                "WHEN 5 THEN 'KFZ' WHEN 6 THEN 'KFS' WHEN 9 THEN 'MM' WHEN 10 THEN 'PZ' WHEN 11 THEN 'WZ' WHEN 12 THEN 'PW' " +
                "WHEN 13 THEN 'RW' WHEN 14 THEN 'ZW' WHEN 15 THEN 'ZD' WHEN 16 THEN 'ZK' " +
                "WHEN 21 THEN CASE d.dok_Podtyp WHEN 2 THEN 'PAi' ELSE 'PA' END WHEN 29 THEN 'IW' WHEN 35 THEN 'ZPZ' " +
                "WHEN 36 THEN 'ZWZ' WHEN 51 THEN 'TS' WHEN 62 THEN 'FM' WHEN 67 THEN 'KFM' WHEN 72 THEN 'ZM' " +
                "ELSE CONVERT(varchar(10), d.dok_Typ) END");
            // The label reads the kat alias, so kat is listed as required, the same pattern as for
            // magazyn.
            yield return new Wymiar("kategoria", "Kategoria dokumentu", "d.dok_KatId", "kat.kat_Nazwa").Wymaga("kat");
            // Key and label are the same text column, so grouping is by the exact string typed
            // into the document.
            yield return new Wymiar("wystawil", "Handlowiec (wystawił)", "d.dok_Wystawil", "d.dok_Wystawil")
                .ZOpisem("Osoba z pola „Wystawił” dokumentu (dok_Wystawil) — Subiekt wpisuje tam operatora, użytkownik może zmienić.");
            // Grouping is by the personnel id, while the label joins first and last name; when
            // both are null the concatenation is a single space, trimmed to '', turned into NULL
            // by NULLIF and shown as '(brak)'.
            yield return new Wymiar("operator", "Operator (zalogowany)", "d.dok_PersonelId",
                "ISNULL(NULLIF(RTRIM(LTRIM(ISNULL(u.uz_Imie, '') + ' ' + ISNULL(u.uz_Nazwisko, ''))), ''), '(brak)')").Wymaga("u")
                .ZOpisem("Operator Subiekta zalogowany przy zapisie dokumentu (dok_PersonelId).");
            // Both key and label are the raw currency column, with no join needed.
            yield return new Wymiar("waluta", "Waluta dokumentu", "d.dok_Waluta", "d.dok_Waluta");
            // Level 0 is labelled 'kartotekowa', levels 1 to 10 take the configured name from twp
            // or fall back to 'Poziom n', and any higher level is built from its number, e.g. 12
            // gives 'Poziom 12'.
            yield return new Wymiar("poziomcen", "Poziom cen dokumentu", "d.dok_CenyPoziom",
                "CASE d.dok_CenyPoziom WHEN 0 THEN 'kartotekowa' WHEN 1 THEN ISNULL(twp.twp_NazwaCeny1, 'Poziom 1') " +
                "WHEN 2 THEN ISNULL(twp.twp_NazwaCeny2, 'Poziom 2') WHEN 3 THEN ISNULL(twp.twp_NazwaCeny3, 'Poziom 3') " +
                "WHEN 4 THEN ISNULL(twp.twp_NazwaCeny4, 'Poziom 4') WHEN 5 THEN ISNULL(twp.twp_NazwaCeny5, 'Poziom 5') " +
                "WHEN 6 THEN ISNULL(twp.twp_NazwaCeny6, 'Poziom 6') WHEN 7 THEN ISNULL(twp.twp_NazwaCeny7, 'Poziom 7') " +
                "WHEN 8 THEN ISNULL(twp.twp_NazwaCeny8, 'Poziom 8') WHEN 9 THEN ISNULL(twp.twp_NazwaCeny9, 'Poziom 9') " +
                "WHEN 10 THEN ISNULL(twp.twp_NazwaCeny10, 'Poziom 10') ELSE 'Poziom ' + CONVERT(varchar(5), d.dok_CenyPoziom) END")
                .Wymaga("twp");
        }

        /// <summary>
        /// Wymiary kontrahenta z jego kartoteki
        /// </summary>
        public static IEnumerable<Wymiar> Kontrahent(string nazwaRoli = "Kontrahent")
        {
            // nazwaRoli changes only this first dimension's label; the sales aggregate passes
            // "Kontrahent (płatnik)". A missing address name is shown as '(brak)', while the group
            // stays keyed by kh_Id.
            yield return new Wymiar("kontrahent", nazwaRoli, "k.kh_Id", "ISNULL(ak.adr_Nazwa, '(brak)')").Wymaga("k", "ak");
            // Every contractor dimension requires k, and those reading the address also require
            // ak, as the aliases in their SQL show.
            yield return new Wymiar("grupakh", "Grupa kontrahentów", "k.kh_IdGrupa", "gk.grk_Nazwa").Wymaga("k", "gk");
            // The key comes from the feature table, so one contractor with several features
            // appears in several groups; the flag passed here marks that risk.
            yield return new Wymiar("cechakh", "Cecha kontrahenta", "ckh.ckh_Id", "ckh.ckh_Nazwa").Wymaga("k", "ckh")
                .ZOpisem("Kontrahent z kilkoma cechami liczy się w każdej z nich — sumy wierszy mogą przekraczać sumę raportu.",
                         ryzykoPodwojnegoZliczenia: true);
            // Region and country names need both the address alias ak and their own dictionary
            // alias.
            yield return new Wymiar("wojewodztwo", "Województwo", "ak.adr_IdWojewodztwo", "woj.woj_Nazwa").Wymaga("k", "ak", "woj");
            // Same shape as the province dimension, with pan for the country name.
            yield return new Wymiar("panstwo", "Państwo", "ak.adr_IdPanstwo", "pan.pa_Nazwa").Wymaga("k", "ak", "pan");
            // The town name is both key and label, so spelling variants form separate groups.
            yield return new Wymiar("miejscowosc", "Miejscowość", "ak.adr_Miejscowosc", "ak.adr_Miejscowosc").Wymaga("k", "ak");
            // Same name-building rule as the operator dimension, but over the op alias for the
            // account manager.
            yield return new Wymiar("opiekun", "Opiekun klienta", "k.kh_IdOpiekun", "ISNULL(NULLIF(RTRIM(LTRIM(ISNULL(op.uz_Imie, '') + ' ' + ISNULL(op.uz_Nazwisko, ''))), ''), '(brak)')").Wymaga("k", "op");
            // Industry name read through the bra alias, grouped by the industry id stored on the
            // contractor.
            yield return new Wymiar("branza", "Branża", "k.kh_IdBranza", "bra.bra_Nazwa").Wymaga("k", "bra");
            // Region name read through the reg alias, grouped by the region id stored on the
            // contractor.
            yield return new Wymiar("region", "Region", "k.kh_IdRegion", "reg.reg_Nazwa").Wymaga("k", "reg");
            // Acquisition source name read through the zpo alias, grouped by the source id stored
            // on the contractor.
            yield return new Wymiar("zrodlo", "Źródło pozyskania", "k.kh_IdPozyskany", "zpo.zpo_Nazwa").Wymaga("k", "zpo");
            // Only a value of exactly 1 is labelled 'osoba'; any other value is labelled 'firma'.
            yield return new Wymiar("osoba", "Osoba / firma", "k.kh_Osoba", "CASE WHEN k.kh_Osoba = 1 THEN 'osoba' ELSE 'firma' END").Wymaga("k");
            // ISNULL puts a null flag in the same group as 0, and the label agrees because NULL =
            // 1 is not true, so both show 'hurtowy'.
            yield return new Wymiar("detal", "Odbiorca detaliczny", "ISNULL(k.kh_OdbDet, 0)",
                "CASE WHEN k.kh_OdbDet = 1 THEN 'detaliczny' ELSE 'hurtowy' END").Wymaga("k")
                .ZOpisem("Znacznik „odbiorca detaliczny” z kartoteki kontrahenta (kh_OdbDet).");
            // Emits eight dimensions, kh_pole1 to kh_pole8, each grouping and labelling by the raw
            // custom field of the same number.
            for (var n = 1; n <= 8; n++)
            {
                // The number is appended both to the key and to the column name, so the key suffix
                // always matches the column read.
                yield return new Wymiar("kh_pole" + n, "Pole własne kontrahenta " + n, "k.kh_Pole" + n, "k.kh_Pole" + n).Wymaga("k");
            }
        }

        /// <summary>
        /// Wymiary towaru z jego kartoteki
        /// </summary>
        public static IEnumerable<Wymiar> Towar()
        {
            // The label joins symbol and name with the same " · " text as SeparatorSymbolu,
            // written inline inside the SQL; a null part becomes empty, e.g. symbol 'A1' with no
            // name gives 'A1 · '.
            yield return new Wymiar("towar", "Towar", "t.tw_Id", "ISNULL(t.tw_Symbol, '') + ' · ' + ISNULL(t.tw_Nazwa, '')");
            // Group name comes through gt and is listed as required; the t alias itself is never
            // passed to Wymaga in this method.
            yield return new Wymiar("grupatw", "Grupa towarów", "t.tw_IdGrupa", "gt.grt_Nazwa").Wymaga("gt");
            // As with contractor features, a product with several features is counted in each,
            // hence the flag.
            yield return new Wymiar("cechatw", "Cecha towaru", "ctw.ctw_Id", "ctw.ctw_Nazwa").Wymaga("ctw")
                .ZOpisem("Towar z kilkoma cechami liczy się w każdej z nich — sumy wierszy mogą przekraczać sumę raportu.",
                         ryzykoPodwojnegoZliczenia: true);
            // Producer and supplier both read a name from an address table, each through its own
            // alias, prod or dost.
            yield return new Wymiar("producent", "Producent", "t.tw_IdProducenta", "prod.adr_Nazwa").Wymaga("prod");
            yield return new Wymiar("dostawca", "Dostawca podstawowy", "t.tw_IdPodstDostawca", "dost.adr_Nazwa").Wymaga("dost");
            // Only the listed kind codes get a name; every other value, including null, is
            // labelled 'inny'.
            yield return new Wymiar("rodzajtw", "Rodzaj pozycji", "t.tw_Rodzaj",
                "CASE t.tw_Rodzaj WHEN 1 THEN 'towar' WHEN 2 THEN 'usługa' WHEN 4 THEN 'opakowanie' WHEN 8 THEN 'komplet' WHEN 16 THEN 'opłata' ELSE 'inny' END");
            // This is the VAT rate stored in the product card, read through the vat alias, unlike
            // the line rate in VatPozycji.
            yield return new Wymiar("vattw", "Stawka VAT (kartoteka)", "t.tw_IdVatSp", "vat.vat_Nazwa").Wymaga("vat");
            // The PKWiU code is both key and label, so no join is needed.
            yield return new Wymiar("pkwiu", "PKWiU", "t.tw_PKWiU", "t.tw_PKWiU");
            // Reads the product's default category through katt, a separate alias from the
            // document category kat.
            yield return new Wymiar("kategoriatw", "Kategoria domyślna towaru", "t.tw_DomyslnaKategoria", "katt.kat_Nazwa").Wymaga("katt")
                .ZOpisem("Kategoria z kartoteki towaru (tw_DomyslnaKategoria), nie kategoria dokumentu.");
            // Same pattern as the contractor custom fields: eight dimensions, tw_pole1 to
            // tw_pole8.
            for (var n = 1; n <= 8; n++)
            {
                // Key suffix and column number come from the same n, so they always match.
                yield return new Wymiar("tw_pole" + n, "Pole własne towaru " + n, "t.tw_Pole" + n, "t.tw_Pole" + n);
            }
        }

        /// <summary>Przedział marży pozycji od przychodu — koszt jak w mierze „Koszt własny” (dla pozycji bez ruchu magazynowego z ceny zakupu w kartotece). Pozycje o zerowej wartości netto trafiają do „bez wartości”.</summary>
        public static Wymiar PrzedzialMarzy()
        {
            // Kind 4 costs 0, a line with a warehouse document uses its warehouse value, kinds 1
            // and 8 without one use the card purchase price times quantity, and anything else
            // costs 0. This text must stay identical to the copy in MiarySprzedazy so the bands
            // match the cost measure.
            const string koszt = "CASE WHEN p.ob_TowRodzaj = 4 THEN 0 WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag "
                + "WHEN p.ob_TowRodzaj IN (1, 8) THEN ISNULL(c.tc_CenaNetto0, 0) * p.ob_IloscMag ELSE 0 END";
            // NULLIF turns a zero net value into NULL, so the percentage is NULL instead of a
            // division error and lands in band 0. Example: net 100, cost 92 gives (100 − 92) / 100
            // * 100 = 8.
            var marza = "((p.ob_WartNetto - " + koszt + ") / NULLIF(p.ob_WartNetto, 0) * 100)";
            // Key and label use the same thresholds with strict less-than, so 8 falls in key 3
            // '5–10 %' and exactly 30 in key 6. The digit prefix on each label keeps text sorting
            // in band order. A zero-cost line, such as a service, gives 100 and lands in key 6.
            return new Wymiar("przedzial_marzy", "Przedział marży % pozycji",
                "CASE WHEN " + marza + " IS NULL THEN 0 WHEN " + marza + " < 0 THEN 1 WHEN " + marza + " < 5 THEN 2 " +
                "WHEN " + marza + " < 10 THEN 3 WHEN " + marza + " < 20 THEN 4 WHEN " + marza + " < 30 THEN 5 ELSE 6 END",
                "CASE WHEN " + marza + " IS NULL THEN '0. bez wartości' WHEN " + marza + " < 0 THEN '1. poniżej kosztu' " +
                "WHEN " + marza + " < 5 THEN '2. 0–5 %' WHEN " + marza + " < 10 THEN '3. 5–10 %' WHEN " + marza + " < 20 THEN '4. 10–20 %' " +
                "WHEN " + marza + " < 30 THEN '5. 20–30 %' ELSE '6. ponad 30 %' END")
                .Wymaga("c")
                .ZOpisem("Marża % każdej pozycji (od przychodu); usługi bez kosztu trafiają do „ponad 30 %”. Grupuj, żeby zobaczyć, jaka część sprzedaży idzie z niską marżą.");
        }

        /// <summary>Przedział rabatu pozycji (ob_Rabat) — bez uzależnienia od kosztu.</summary>
        public static Wymiar PrzedzialRabatu()
        {
            // Unlike the margin bands, upper bounds here are inclusive: a 5 discount gives key 2
            // '2. do 5 %', 5.01 gives key 3, and a null, zero or negative discount gives key 1.
            // Only the c-free line table is read, so nothing is listed as required.
            return new Wymiar("przedzial_rabatu", "Przedział rabatu pozycji",
                "CASE WHEN ISNULL(p.ob_Rabat, 0) <= 0 THEN 1 WHEN ISNULL(p.ob_Rabat, 0) <= 5 THEN 2 " +
                "WHEN ISNULL(p.ob_Rabat, 0) <= 10 THEN 3 WHEN ISNULL(p.ob_Rabat, 0) <= 20 THEN 4 WHEN ISNULL(p.ob_Rabat, 0) <= 30 THEN 5 ELSE 6 END",
                "CASE WHEN ISNULL(p.ob_Rabat, 0) <= 0 THEN '1. bez rabatu' WHEN ISNULL(p.ob_Rabat, 0) <= 5 THEN '2. do 5 %' " +
                "WHEN ISNULL(p.ob_Rabat, 0) <= 10 THEN '3. 5–10 %' WHEN ISNULL(p.ob_Rabat, 0) <= 20 THEN '4. 10–20 %' " +
                "WHEN ISNULL(p.ob_Rabat, 0) <= 30 THEN '5. 20–30 %' ELSE '6. ponad 30 %' END")
                .ZOpisem("Rabat pozycji (ob_Rabat) w przedziałach — ile sprzedaży idzie z jakim rabatem.");
        }

        /// <summary>Stawka VAT z pozycji dokumentu (ob_VatProc) — „jaka część sprzedaży to towary opodatkowane 23 / 8 / 5 / 0 %”.</summary>
        public static Wymiar VatPozycji()
        {
            // The key keeps the raw rate; the label converts it to int for display, so 23.00 is
            // shown as '23 %'.
            return new Wymiar("vat", "Stawka VAT pozycji", "p.ob_VatProc",
                "CONVERT(varchar(10), CONVERT(int, p.ob_VatProc)) + ' %'");
        }

        #endregion

        #region Filtry

        /// <summary>Filtry nagłówka dokumentu; <paramref name="typyDok"/> — slownik typów właściwy katalogowi (sprzedaż/zakup/towarowe/magazynowe).</summary>
        public static IEnumerable<DefinicjaFiltru> FiltryDokumentu(ESlownik typyDok = ESlownik.TypyDokSprzedazy)
        {
            // Each filter predicate uses the "{in}" placeholder for the list of chosen values, and
            // each filter key matches the key of the dimension on the same column.
            yield return new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "d.dok_MagId IN ({in})");
            // The SQL is the same for every catalogue; only the dictionary supplying the
            // selectable types comes from typyDok.
            yield return new DefinicjaFiltru("typdok", "Typ dokumentu", typyDok, "d.dok_Typ IN ({in})");
            yield return new DefinicjaFiltru("kategoria", "Kategoria", ESlownik.Kategorie, "d.dok_KatId IN ({in})");
            yield return new DefinicjaFiltru("operator", "Operator", ESlownik.Uzytkownicy, "d.dok_PersonelId IN ({in})");
            // Marked with Tekstowy, as is the currency filter below, unlike the id-based filters
            // above.
            yield return new DefinicjaFiltru("wystawil", "Wystawił", ESlownik.Wystawiajacy, "d.dok_Wystawil IN ({in})").Tekstowy();
            yield return new DefinicjaFiltru("waluta", "Waluta", ESlownik.Waluty, "d.dok_Waluta IN ({in})").Tekstowy();
            yield return new DefinicjaFiltru("poziomcen", "Poziom cen dokumentu", ESlownik.PoziomyCen, "d.dok_CenyPoziom IN ({in})")
                .ZOpisem("Poziom cen, z którego wystawiono dokument (nazwy poziomów z parametrów kartoteki).");
        }

        /// <summary>Filtry kontrahenta z jego kartoteki (działają po wymiarach kontrahenta i adresu ak.*).</summary>
        public static IEnumerable<DefinicjaFiltru> FiltryKontrahenta()
        {
            // One "{p}" value is tested against name, tax number and full name with LIKE; the
            // (string)null cast picks the constructor overload that takes a string as its last
            // argument.
            yield return new DefinicjaFiltru("kontrahent_txt", "Kontrahent (nazwa/NIP)", ETypFiltru.Tekst,
                "(ak.adr_Nazwa LIKE {p} OR ak.adr_NIP LIKE {p} OR ak.adr_NazwaPelna LIKE {p})", (string)null).Wymaga("k", "ak");
            // Filters on the group id stored on the contractor, so only k is required.
            yield return new DefinicjaFiltru("grupakh", "Grupa kontrahentów", ESlownik.GrupyKontrahentow, "k.kh_IdGrupa IN ({in})").Wymaga("k");
            // EXISTS filters contractors without joining the feature table, so rows are not
            // multiplied the way the cechakh dimension multiplies them, and only k is required.
            yield return new DefinicjaFiltru("cechakh", "Cecha kontrahenta", ESlownik.CechyKontrahentow,
                "EXISTS (SELECT 1 FROM dbo.kh_CechaKh cf WHERE cf.ck_IdKhnt = k.kh_Id AND cf.ck_IdCecha IN ({in}))").Wymaga("k");
            // Province and country filters read the address, so they also require ak.
            yield return new DefinicjaFiltru("wojewodztwo", "Województwo", ESlownik.Wojewodztwa, "ak.adr_IdWojewodztwo IN ({in})").Wymaga("k", "ak");
            yield return new DefinicjaFiltru("panstwo", "Państwo", ESlownik.Panstwa, "ak.adr_IdPanstwo IN ({in})").Wymaga("k", "ak");
            // Account manager, industry and region filters read ids straight from the contractor
            // row, so only k is required.
            yield return new DefinicjaFiltru("opiekun", "Opiekun klienta", ESlownik.Opiekunowie, "k.kh_IdOpiekun IN ({in})").Wymaga("k");
            yield return new DefinicjaFiltru("branza", "Branża", ESlownik.Branze, "k.kh_IdBranza IN ({in})").Wymaga("k");
            yield return new DefinicjaFiltru("region", "Region", ESlownik.Regiony, "k.kh_IdRegion IN ({in})").Wymaga("k");
        }

        #endregion

        /// <summary>Klucz wiersza złożony z wartości podanych kolumn.</summary>
        public static string KluczWiersza(System.Data.DataRow r, IList<string> kolumny)
        {
            return string.Join("\u001F", kolumny.Select(k => r[k] == System.DBNull.Value ? "" : System.Convert.ToString(r[k], System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>Filtry towaru z jego kartoteki (grupa, cecha, producent, dostawca, rodzaj, stawka VAT).</summary>
        public static IEnumerable<DefinicjaFiltru> FiltryTowaru()
        {
            // The same "{p}" value is matched against symbol and name; no alias is passed to
            // Wymaga for any product filter.
            yield return new DefinicjaFiltru("towar_txt", "Towar (symbol/nazwa)", ETypFiltru.Tekst, "(t.tw_Symbol LIKE {p} OR t.tw_Nazwa LIKE {p})", (string)null);
            yield return new DefinicjaFiltru("grupatw", "Grupa towarów", ESlownik.GrupyTowarow, "t.tw_IdGrupa IN ({in})");
            // EXISTS on the feature table keeps one row per product, unlike the cechatw dimension.
            yield return new DefinicjaFiltru("cechatw", "Cecha towaru", ESlownik.CechyTowarow,
                "EXISTS (SELECT 1 FROM dbo.tw_CechaTw cf WHERE cf.cht_IdTowar = t.tw_Id AND cf.cht_IdCecha IN ({in}))");
            yield return new DefinicjaFiltru("producent", "Producent", ESlownik.Producenci, "t.tw_IdProducenta IN ({in})");
            yield return new DefinicjaFiltru("dostawca", "Dostawca podstawowy", ESlownik.Dostawcy, "t.tw_IdPodstDostawca IN ({in})");
            yield return new DefinicjaFiltru("rodzajtw", "Rodzaj pozycji", ESlownik.RodzajeTowaru, "t.tw_Rodzaj IN ({in})");
            // Filters on the product card's VAT rate id, not the line rate used by VatPozycji.
            yield return new DefinicjaFiltru("vattw", "Stawka VAT (kartoteka)", ESlownik.StawkiVat, "t.tw_IdVatSp IN ({in})")
                .ZOpisem("Stawka VAT sprzedaży z kartoteki towaru (tw_IdVatSp), nie z pozycji dokumentu.");
        }

        #region Miary — pozycje sprzedaży

        /// <summary>
        /// Wartości netto, brutto i VAT, koszt własny z wartości magazynowej (ob_WartMag; pozycje bez ruchu magazynowego:
        /// z ceny zakupu w kartotece), marża, narzut, ilości, liczba dokumentów/klientów, rabaty. Korekty i zwroty ze znakiem z.znak.
        /// </summary>
        public static IEnumerable<Miara> MiarySprzedazy()
        {
            // Every sum multiplies by z.znak so corrections and returns lower the totals.
            const string netto = "SUM(p.ob_WartNetto * z.znak)";
            // Same cost rule as in PrzedzialMarzy, reused by the cost, margin and markup measures
            // below.
            const string koszt = "CASE WHEN p.ob_TowRodzaj = 4 THEN 0 WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag "
                + "WHEN p.ob_TowRodzaj IN (1, 8) THEN ISNULL(c.tc_CenaNetto0, 0) * p.ob_IloscMag ELSE 0 END";
            // Fixed arguments are key, label, SQL, format, summing mode, a boolean and a
            // description.
            yield return new Miara("netto", "Sprzedaż netto", netto, EFormat.Kwota, ESumowanie.Suma, true,
                "Wartość netto pozycji sprzedaży w PLN; korekty (KFS) i zwroty (ZW) ze znakiem ujemnym.");
            yield return new Miara("brutto", "Sprzedaż brutto", "SUM(p.ob_WartBrutto * z.znak)", EFormat.Kwota, ESumowanie.Suma, false, null);
            yield return new Miara("vatkw", "VAT", "SUM(p.ob_WartVat * z.znak)", EFormat.Kwota, ESumowanie.Suma, false, null);
            // The cost expression reads c.tc_CenaNetto0, so every measure containing it requires
            // c.
            yield return new Miara("koszt", "Koszt własny", "SUM(" + koszt + " * z.znak)", EFormat.Kwota, ESumowanie.Suma, true,
                "Wartość magazynowa wydanego towaru (ob_WartMag). Pozycje bez ruchu magazynowego: szacunek z ceny kartotekowej zakupu — patrz „Koszt szacowany %”.")
                .Wymaga("c");
            yield return new Miara("marza", "Marża", "SUM((p.ob_WartNetto - " + koszt + ") * z.znak)", EFormat.Kwota, ESumowanie.Suma, true,
                "Sprzedaż netto − koszt własny.").Wymaga("c");
            // CASE without ELSE yields NULL when net sales are 0. Przelicz names the two measures
            // the ratio is rebuilt from. Example: net 1000, cost 750 gives margin 250 and 25 %.
            yield return new Miara("marza_proc", "Marża %",
                "CASE WHEN SUM(p.ob_WartNetto * z.znak) <> 0 THEN SUM((p.ob_WartNetto - " + koszt + ") * z.znak) "
                + "/ SUM(p.ob_WartNetto * z.znak) * 100 END", EFormat.Procent, ESumowanie.Przelicz, true, "Marża / sprzedaż netto × 100 (od przychodu).")
                .Przelicz("marza", "netto").Wymaga("c");
            // Same margin divided by cost: with net 1000 and cost 750 it gives 250 / 750 * 100 ≈
            // 33.33; cost 0 gives NULL.
            yield return new Miara("narzut_proc", "Narzut %",
                "CASE WHEN SUM(" + koszt + " * z.znak) <> 0 THEN SUM((p.ob_WartNetto - " + koszt + ") * z.znak) "
                + "/ SUM(" + koszt + " * z.znak) * 100 END", EFormat.Procent, ESumowanie.Przelicz, false, "Marża / koszt własny × 100 (od kosztu).")
                .Przelicz("marza", "koszt").Wymaga("c");
            yield return new Miara("ilosc", "Ilość", "SUM(p.ob_IloscMag * z.znak)", EFormat.Ilosc, ESumowanie.Suma, true,
                "Ilość w jednostce podstawowej towaru.");
            // Distinct counts use ESumowanie.Brak because a document in several rows would be
            // counted again if summed.
            yield return new Miara("dokumenty", "Dokumenty", "COUNT(DISTINCT d.dok_Id)", EFormat.Liczba, ESumowanie.Brak, true,
                "Liczba różnych dokumentów (suma wierszy może być większa niż liczba dokumentów raportu).");
            // Counts distinct payers, with the same no-summing rule as the document count.
            yield return new Miara("klienci", "Klienci", "COUNT(DISTINCT d.dok_PlatnikId)", EFormat.Liczba, ESumowanie.Brak, true,
                "Liczba różnych kontrahentów (płatników).");
            yield return new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false, null);
            // Average is rebuilt from netto and dokumenty; no documents gives NULL.
            yield return new Miara("sredni_dok", "Średnia wartość dokumentu", "CASE WHEN COUNT(DISTINCT d.dok_Id) > 0 THEN SUM(p.ob_WartNetto * z.znak) "
                + "/ COUNT(DISTINCT d.dok_Id) END", EFormat.Kwota, ESumowanie.Przelicz, false, "Sprzedaż netto / liczba dokumentów.")
                .Przelicz("netto", "dokumenty");
            // A line counts as estimated when it is of kind 1 or 8 and has no warehouse document,
            // the same branch that prices it from the card in the cost rule.
            yield return new Miara("szac", "Pozycje z kosztem szacowanym", "SUM(CASE WHEN p.ob_DokMagId IS NULL AND p.ob_TowRodzaj IN (1, 8) THEN 1 ELSE 0 END)",
                EFormat.Liczba, ESumowanie.Suma, false,
                "Pozycje towarowe bez ruchu magazynowego (np. FS bez WZ) — koszt policzony z ceny kartotekowej zakupu.");
            // Multiplying by 100.0 forces decimal division, so 3 estimated lines out of 12 give
            // 25, not an integer-truncated value.
            yield return new Miara("szac_proc", "Koszt szacowany %", "CASE WHEN COUNT(*) > 0 THEN SUM(CASE WHEN p.ob_DokMagId IS NULL AND p.ob_TowRodzaj IN (1, 8) THEN 1 ELSE 0 END) * 100.0 / COUNT(*) END", EFormat.Procent, ESumowanie.Przelicz, false,
                "Udział pozycji z kosztem szacowanym — im wyższy, tym mniej pewna marża.")
                .Przelicz("szac", "pozycje");
            // The pre-discount value is net / (1 − discount / 100): 80 at 20 % gives 100.
            // Discounts of 100 or more keep the net value, avoiding a division by zero.
            yield return new Miara("przedrabatem", "Wartość przed rabatem", "SUM(CASE WHEN ISNULL(p.ob_Rabat, 0) < 100 "
                + "THEN p.ob_WartNetto / (1 - ISNULL(p.ob_Rabat, 0) / 100.0) ELSE p.ob_WartNetto END * z.znak)", EFormat.Kwota, ESumowanie.Suma, false,
                "Wartość netto pozycji bez rabatu pozycji (ob_Rabat).");
            // Difference between the pre-discount value and net, e.g. 100 − 80 = 20.
            yield return new Miara("rabat", "Rabat", "SUM((CASE WHEN ISNULL(p.ob_Rabat, 0) < 100 THEN p.ob_WartNetto / (1 - ISNULL(p.ob_Rabat, 0) / 100.0) "
                + "ELSE p.ob_WartNetto END - p.ob_WartNetto) * z.znak)", EFormat.Kwota, ESumowanie.Suma, false,
                "Wartość udzielonych rabatów pozycji (przed rabatem − netto).");
            // Weighted rate is total discount over total pre-discount value, e.g. 20 / 100 * 100 =
            // 20; a zero denominator gives NULL.
            yield return new Miara("rabat_proc", "Rabat % (ważony)", "CASE WHEN SUM(CASE WHEN ISNULL(p.ob_Rabat, 0) < 100 "
                + "THEN p.ob_WartNetto / (1 - ISNULL(p.ob_Rabat, 0) / 100.0) ELSE p.ob_WartNetto END * z.znak) <> 0 "
                + "THEN SUM((CASE WHEN ISNULL(p.ob_Rabat, 0) < 100 THEN p.ob_WartNetto / (1 - ISNULL(p.ob_Rabat, 0) / 100.0) "
                + "ELSE p.ob_WartNetto END - p.ob_WartNetto) * z.znak) / SUM(CASE WHEN ISNULL(p.ob_Rabat, 0) < 100 "
                + "THEN p.ob_WartNetto / (1 - ISNULL(p.ob_Rabat, 0) / 100.0) ELSE p.ob_WartNetto END * z.znak) * 100 END",
                EFormat.Procent, ESumowanie.Przelicz, false,
                "Rabat / wartość przed rabatem × 100 (ważony wartością).")
                .Przelicz("rabat", "przedrabatem");
        }

        /// <summary>Wszystkie wymiary analizy sprzedaży = przekrojowe czas/dokument + kontrahent + towar + VAT pozycji.</summary>
        public static IEnumerable<Wymiar> WymiarySprzedazy()
        {
            // Dimensions are yielded in a fixed order: time, document, payer, product, then line
            // VAT.
            foreach (var w in Czas()) yield return w;
            foreach (var w in Dokument()) yield return w;
            // Passes the payer label so the first contractor dimension reads "Kontrahent
            // (płatnik)".
            foreach (var w in Kontrahent("Kontrahent (płatnik)")) yield return w;
            foreach (var w in Towar()) yield return w;
            yield return VatPozycji();
        }

        /// <summary>Filtry analizy sprzedaży: dokument (typy dok. sprzedaży), kontrahent, towar.</summary>
        public static IEnumerable<DefinicjaFiltru> FiltrySprzedazy()
        {
            // Filters come in the same order as the dimensions, with document types drawn from the
            // sales dictionary.
            foreach (var f in FiltryDokumentu(ESlownik.TypyDokSprzedazy)) yield return f;
            foreach (var f in FiltryKontrahenta()) yield return f;
            foreach (var f in FiltryTowaru()) yield return f;
        }

        #endregion
    }
}
