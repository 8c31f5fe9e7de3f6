/*
 * Attaches SQL fragments to the reports in KatalogRaportow. Each report is looked up by its code
 * and given measures, dimensions, filters or register columns through chained builder calls.
 * Shared pieces come from Wspolne and from the private iterator helpers above Konfiguruj. The
 * fragments read table aliases such as d, p and z, and any extra alias a fragment reads is
 * declared with Wymaga. Ustaw and the SPR-06 loop change default flags only after a report's
 * measures are attached. MAG-07 registers DoliczZmianeMiesieczna through Potem, which adds
 * month-over-month columns and rebuilds the KPI tiles on the finished result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BI.Dane.Raporty.Motor;
using BI.Dane.Raporty.Raporty;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>
    /// Holds no state of its own. Every report definition it touches is fetched again from
    /// KatalogRaportow.Znajdz, so the configuration lives in the catalogue objects and not in this
    /// class.
    /// </summary>
    public static class DefinicjeDokumenty
    {
        /// <summary>Faktury korygujące / zwroty: KFS 6, ZW 14, KFM 67.</summary>
        public const string KorektaTyp = "d.dok_Typ IN (6, 67, 14)";

        /// <summary>
        /// Yields every Wspolne.MiarySprzedazy measure first and then appends the extra ones, so
        /// the common measures keep their position ahead of these. SPR-04, SPR-05 and SPR-06 use
        /// this set. Each enumeration constructs new Miara objects for the extra measures.
        /// </summary>
        public static IEnumerable<Miara> MiaryRozszerzone()
        {
            foreach (var m in Wspolne.MiarySprzedazy()) yield return m;
            // CASE returns NULL for documents outside KorektaTyp, and COUNT(DISTINCT) skips NULLs.
            // A correction with three lines therefore counts once. ESumowanie.Brak is used because
            // one document can fall into several groups, so group counts cannot be added into a
            // total.
            yield return new Miara("korekty", "Korekty i zwroty (dok.)",
                "COUNT(DISTINCT CASE WHEN " + KorektaTyp + " THEN d.dok_Id END)",
                EFormat.Liczba, ESumowanie.Brak, false, "Liczba dokumentów KFS/KFM/ZW w grupie.");
            // Non-correction lines contribute 0, and correction lines are multiplied by z.znak.
            // The result follows the sign that the source gives those documents, so it can be
            // added to sales net to net them down.
            yield return new Miara("korekty_wart", "Korekty i zwroty (wartość)",
                "SUM(CASE WHEN " + KorektaTyp + " THEN p.ob_WartNetto * z.znak ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, false, "Wartość netto korekt i zwrotów (ujemna = pomniejsza sprzedaż).");
            // Counts a payer only when pk.pierwszy lies in the half-open range [@od, @do). A
            // customer who bought in the period but whose first document is earlier is not
            // counted. Wymaga("pk") declares the alias that supplies pierwszy.
            yield return new Miara("nowi_klienci", "Nowi klienci",
                "COUNT(DISTINCT CASE WHEN pk.pierwszy >= @od AND pk.pierwszy < @do THEN d.dok_PlatnikId END)",
                EFormat.Liczba, ESumowanie.Brak, false,
                "Kontrahenci, których pierwszy dokument sprzedaży (FS/PA) w całej bazie przypada w wybranym okresie.")
                .Wymaga("pk");
            // Counts only lines with a warehouse movement (ob_DokMagId not NULL), where the cost
            // is real and not estimated. z.znak > 0 excludes negative-sign documents such as
            // corrections. For example, a line with net 80 and warehouse value 100 counts 1.
            yield return new Miara("poz_ponizej", "Pozycje poniżej kosztu",
                "SUM(CASE WHEN p.ob_DokMagId IS NOT NULL AND z.znak > 0 AND p.ob_WartNetto < p.ob_WartMag THEN 1 ELSE 0 END)",
                EFormat.Liczba, ESumowanie.Suma, false, "Pozycje sprzedane taniej niż koszt magazynowy (tylko z ruchem magazynowym, bez korekt).");
            // Uses the same filter as poz_ponizej but sums the shortfall instead of counting. Net
            // 80 against warehouse value 100 adds −20, so the total is negative or zero.
            yield return new Miara("strata_ponizej", "Strata na pozycjach poniżej kosztu",
                "SUM(CASE WHEN p.ob_DokMagId IS NOT NULL AND z.znak > 0 AND p.ob_WartNetto < p.ob_WartMag THEN p.ob_WartNetto - p.ob_WartMag ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, false, "Suma ujemnych marż tych pozycji.");
            // {p:prog} is replaced with the value of the parameter named prog, which SPR-05
            // defines with default 5. NULLIF turns a zero net into NULL, so the comparison is
            // unknown and the line falls to ELSE 0. For example, net 100 and warehouse value 97
            // give a 3 % margin, which is below 5 and counts 1.
            yield return new Miara("poz_ponizej_progu", "Pozycje poniżej progu marży",
                "SUM(CASE WHEN p.ob_DokMagId IS NOT NULL AND z.znak > 0 AND (p.ob_WartNetto - p.ob_WartMag) / NULLIF(p.ob_WartNetto, 0) * 100 < {p:prog} THEN 1 ELSE 0 END)",
                EFormat.Liczba, ESumowanie.Suma, false, "Pozycje z marżą % poniżej progu podanego w parametrach (domyślnie 5 %).");
            // A NULL ob_Rabat is treated as no discount.
            yield return new Miara("poz_z_rabatem", "Pozycje z rabatem",
                "SUM(CASE WHEN ISNULL(p.ob_Rabat, 0) > 0 THEN 1 ELSE 0 END)",
                EFormat.Liczba, ESumowanie.Suma, false, null);
            // The CASE guard returns NULL for an empty group instead of dividing by zero. 100.0
            // forces decimal arithmetic, which keeps fractions that integer division would drop.
            // Totals are recomputed from the poz_z_rabatem and pozycje measures rather than by
            // adding percentages. For example, 3 discounted lines out of 12 give 25.0.
            yield return new Miara("udzial_z_rabatem", "Pozycje z rabatem %",
                "CASE WHEN COUNT(*) > 0 THEN SUM(CASE WHEN ISNULL(p.ob_Rabat, 0) > 0 THEN 1 ELSE 0 END) * 100.0 / COUNT(*) END",
                EFormat.Procent, ESumowanie.Przelicz, false, "Udział pozycji z rabatem w liczbie pozycji.")
                .Przelicz("poz_z_rabatem", "pozycje");
        }

        // ===================================================================
        // Zakupy
        // ===================================================================

        private static IEnumerable<Wymiar> WymiaryZakupu()
        {
            // Builds the purchase dimensions by concatenating the shared time, document,
            // contractor, product and line-VAT dimensions. The contractor dimension is labelled
            // "Dostawca".
            foreach (var w in Wspolne.Czas()) yield return w;
            // Shared document dimensions.
            foreach (var w in Wspolne.Dokument()) yield return w;
            // The same contractor dimension set as sales, relabelled for suppliers.
            foreach (var w in Wspolne.Kontrahent("Dostawca")) yield return w;
            // Shared product dimensions.
            foreach (var w in Wspolne.Towar()) yield return w;
            // Single VAT-rate dimension on the purchase line.
            yield return Wspolne.VatPozycji();
        }

        /// <summary>
        /// Purchase measures for ZAK-01. Value and quantity are multiplied by z.znak, so documents
        /// with a negative sign reduce the totals instead of adding to them.
        /// </summary>
        private static IEnumerable<Miara> MiaryZakupu()
        {
            // The main measure of ZAK-01, used as the numerator of sredni_dok and sr_cena when
            // they are recomputed in totals.
            yield return new Miara("netto", "Zakupy netto", "SUM(p.ob_WartNetto * z.znak)",
                EFormat.Kwota, ESumowanie.Suma, true, "Wartość netto pozycji FZ; KFZ ze znakiem (jak „Zakup wg kontrahentów” w Subiekcie).");
            // Gross counterpart of netto with the same sign handling.
            yield return new Miara("brutto", "Zakupy brutto", "SUM(p.ob_WartBrutto * z.znak)",
                EFormat.Kwota, ESumowanie.Suma, false);
            // Uses ob_IloscMag, the base-unit quantity, so lines in different units can be added
            // together.
            yield return new Miara("ilosc", "Ilość", "SUM(p.ob_IloscMag * z.znak)",
                EFormat.Ilosc, ESumowanie.Suma, true, "Ilość w jednostce podstawowej.");
            // Distinct document count. It is not additive across groups, hence ESumowanie.Brak.
            yield return new Miara("dokumenty", "Dokumenty", "COUNT(DISTINCT d.dok_Id)",
                EFormat.Liczba, ESumowanie.Brak, true);
            // Line count. Every line belongs to exactly one group row, so totals can be summed.
            yield return new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false);
            // Distinct payers. This is non-additive for the same reason as dokumenty.
            yield return new Miara("dostawcy", "Dostawcy", "COUNT(DISTINCT d.dok_PlatnikId)",
                EFormat.Liczba, ESumowanie.Brak, true);
            // Distinct products. This is also non-additive.
            yield return new Miara("towary", "Towary", "COUNT(DISTINCT p.ob_TowId)",
                EFormat.Liczba, ESumowanie.Brak, false);
            // Net per distinct document, guarded against a zero count. Totals are recomputed as
            // netto / dokumenty. For example, 10 000 over 4 documents gives 2 500, which averaging
            // the group averages would not reproduce.
            yield return new Miara("sredni_dok", "Średnia wartość dokumentu",
                "CASE WHEN COUNT(DISTINCT d.dok_Id) > 0 THEN SUM(p.ob_WartNetto * z.znak) / COUNT(DISTINCT d.dok_Id) END",
                EFormat.Kwota, ESumowanie.Przelicz, true).Przelicz("netto", "dokumenty");
            // dok_Typ 5 is labelled KFZ by the type CASE in KolumnyNaglowka. Other documents yield
            // NULL and are ignored by COUNT(DISTINCT).
            yield return new Miara("korekty", "Korekty KFZ (dok.)",
                "COUNT(DISTINCT CASE WHEN d.dok_Typ = 5 THEN d.dok_Id END)", EFormat.Liczba, ESumowanie.Brak, false);
            // Signed net value of type-5 lines only. Every other line adds 0.
            yield return new Miara("korekty_wart", "Korekty KFZ (wartość)",
                "SUM(CASE WHEN d.dok_Typ = 5 THEN p.ob_WartNetto * z.znak ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, false);
            // The divisor is the signed quantity, which can cancel to zero (10 received, 10
            // returned), so the CASE yields NULL instead of dividing. Weighted example: 10 at 5
            // and 30 at 7 give 260 / 40 = 6.5. Totals are recomputed as netto / ilosc.
            yield return new Miara("sr_cena", "Średnia cena zakupu",
                "CASE WHEN SUM(p.ob_IloscMag * z.znak) <> 0 THEN SUM(p.ob_WartNetto * z.znak) / SUM(p.ob_IloscMag * z.znak) END",
                EFormat.Kwota, ESumowanie.Przelicz, false, "Netto / ilość (ważona).").Przelicz("netto", "ilosc");
        }

        /// <summary>
        /// Purchase filters: document filters bound to the purchase document-type dictionary, plus
        /// shared contractor and product filters.
        /// </summary>
        private static IEnumerable<DefinicjaFiltru> FiltryZakupu()
        {
            // The dictionary argument limits which document types the user can pick.
            foreach (var f in Wspolne.FiltryDokumentu(ESlownik.TypyDokZakupu)) yield return f;
            // Shared contractor filters.
            foreach (var f in Wspolne.FiltryKontrahenta()) yield return f;
            // Shared product filters.
            foreach (var f in Wspolne.FiltryTowaru()) yield return f;
        }

        // ===================================================================
        // Magazyn
        // ===================================================================

        // PZ/WZ wystawione samodzielnie (nie do faktury), do których nie powstała jeszcze faktura zbiorcza.
        // Kolumny grupowania i kafle wspólne dla MAG-02 (wydania) i MAG-06 (przyjęcia).

        private static IEnumerable<Wymiar> WymiaryBezFaktury()
        {
            // Grouping by warehouse id but showing m.mag_Nazwa. The alias m is declared through
            // Wymaga.
            yield return new Wymiar("magazyn", "Magazyn", "d.dok_MagId", "m.mag_Nazwa", EGranulacja.Brak).Wymaga("m");
            // Groups and labels by the free-text issuer field itself.
            yield return new Wymiar("wystawil", "Wystawił", "d.dok_Wystawil", "d.dok_Wystawil", EGranulacja.Brak);
            // Joins first and last name with a space, trims, and maps an empty result to '(brak)'.
            // When both name parts are NULL, ISNULL gives ' ', trimming gives '', NULLIF gives
            // NULL, and the outer ISNULL gives '(brak)'.
            yield return new Wymiar("operator", "Operator", "d.dok_PersonelId",
                "ISNULL(NULLIF(RTRIM(LTRIM(ISNULL(u.uz_Imie, '') + ' ' + ISNULL(u.uz_Nazwisko, ''))), ''), '(brak)')", EGranulacja.Brak).Wymaga("u");
            // Document category by id, named from the kat alias.
            yield return new Wymiar("kategoria", "Kategoria dokumentu", "d.dok_KatId", "kat.kat_Nazwa", EGranulacja.Brak).Wymaga("kat");
            // Shared time dimensions, then product dimensions. The contractor dimension is added
            // by each caller with its own label.
            foreach (var w in Wspolne.Czas()) yield return w;
            foreach (var w in Wspolne.Towar()) yield return w;
        }

        /// <summary>
        /// Applies the tile, chart, drill-down and period settings shared by MAG-02 and MAG-06, and
        /// returns the same definition so the caller can chain Objasnij. The ids it names (wartosc,
        /// najstarszy, wart_mag, sr_wiek and others) must exist as measures in both reports. The
        /// default grouping kontrahent comes from the Wspolne.Kontrahent dimensions the callers
        /// add. SpadekDobry lists the measures where a decrease is the desired direction.
        /// </summary>
        private static DefinicjaRaportu UstawieniaBezFaktury(DefinicjaRaportu r)
        {
            return r.Domyslnie("kontrahent")
                .Kafle("wartosc", "dokumenty", "najstarszy", "wart_mag")
                .SpadekDobry("wartosc", "wart_mag", "dokumenty", "pozycje", "ilosc", "najstarszy", "sr_wiek")
                .Wykres(EWykres.SlupkiPoziome).Drazenie_(EDrazenie.Dokumenty)
                .Okres(EPresetOkresu.Ostatnie365Dni);
        }

        /// <summary>
        /// Filters shared by the WZ-without-invoice and PZ-without-invoice reports. Only the
        /// category description differs, passed in as opisKategorii.
        /// </summary>
        private static IEnumerable<DefinicjaFiltru> FiltryBezFaktury(string opisKategorii)
        {
            // {in} is replaced with the list of selected warehouse ids.
            yield return new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "d.dok_MagId IN ({in})");
            // The category filter carries the caller's text telling the user which categories to
            // select.
            yield return new DefinicjaFiltru("kategoria", "Kategoria", ESlownik.Kategorie, "d.dok_KatId IN ({in})").ZOpisem(opisKategorii);
            // Tekstowy marks the values as text, because dok_Wystawil is a free-text field and not
            // an id.
            yield return new DefinicjaFiltru("wystawil", "Wystawił", ESlownik.Wystawiajacy, "d.dok_Wystawil IN ({in})").Tekstowy();
            // Default "0" gives z.wiek >= 0. Raising it keeps only documents at least that many
            // days old.
            yield return new DefinicjaFiltru("min_wiek", "Starsze niż (dni)", ETypFiltru.Liczba, "z.wiek >= {p}", "0");
            // Shared contractor and product filters follow the report-specific ones.
            foreach (var f in Wspolne.FiltryKontrahenta()) yield return f;
            foreach (var f in Wspolne.FiltryTowaru()) yield return f;
        }

        // ===================================================================
        // Zamówienia i ogólne
        // ===================================================================

        private static IEnumerable<KolumnaRejestru> KolumnyNaglowka(bool sprzedaz)
        {
            // Carries the document id as a hidden column.
            yield return new KolumnaRejestru("dok_id", "Id", "d.dok_Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj();
            // Full document number as text, not aggregated.
            yield return new KolumnaRejestru("numer", "Numer", "d.dok_NrPelny", EFormat.Tekst, ESumowanie.Brak, false);
            // Turns dok_Typ, and dok_Podtyp for types 2 and 21, into a short label. Unknown types
            // fall back to the number as text. The same CASE is repeated in the ZAM-01 and MAG-01
            // typdok dimensions, so a new type code has to be added in all three places.
            yield return new KolumnaRejestru("typ", "Typ", "CASE d.dok_Typ WHEN 1 THEN 'FZ' WHEN 2 THEN CASE d.dok_Podtyp WHEN 1 THEN 'FSd' WHEN 2 THEN 'FSz' WHEN 3 THEN 'FSzal' WHEN 4 THEN 'FSzc' WHEN 5 THEN 'FSzk' ELSE 'FS' END WHEN 3 THEN 'RZ' WHEN 4 THEN 'RS' WHEN 5 THEN 'KFZ' WHEN 6 THEN 'KFS' WHEN 9 THEN 'MM' WHEN 10 THEN 'PZ' WHEN 11 THEN 'WZ' WHEN 12 THEN 'PW' WHEN 13 THEN 'RW' WHEN 14 THEN 'ZW' WHEN 15 THEN 'ZD' WHEN 16 THEN 'ZK' WHEN 21 THEN CASE d.dok_Podtyp WHEN 2 THEN 'PAi' ELSE 'PA' END WHEN 29 THEN 'IW' WHEN 35 THEN 'ZPZ' WHEN 36 THEN 'ZWZ' WHEN 51 THEN 'TS' WHEN 62 THEN 'FM' WHEN 67 THEN 'KFM' WHEN 72 THEN 'ZM' ELSE CONVERT(varchar(10), d.dok_Typ) END", EFormat.Tekst, ESumowanie.Brak, true);
            // Issue date, shown for both sales and purchases.
            yield return new KolumnaRejestru("data", "Data wystawienia", "d.dok_DataWyst", EFormat.Data, ESumowanie.Brak, false);
            // Sales show dok_DataMag. Purchases prefer dok_DataOtrzym and fall back to dok_DataMag
            // when the receipt date is NULL.
            yield return new KolumnaRejestru("data_mag", sprzedaz ? "Data sprzedaży" : "Data otrzymania",
                sprzedaz ? "d.dok_DataMag" : "ISNULL(d.dok_DataOtrzym, d.dok_DataMag)", EFormat.Data, ESumowanie.Brak, false);
            // Contractor name from the ak alias, which in turn needs k. A document with no
            // matching address shows '(brak)' rather than an empty cell.
            yield return new KolumnaRejestru("kontrahent",
                sprzedaz ? "Kontrahent" : "Dostawca", "ISNULL(ak.adr_Nazwa, '(brak)')", EFormat.Tekst, ESumowanie.Brak, true)
                .Wymaga("k", "ak");
            // NIP from the same contractor address join.
            yield return new KolumnaRejestru("nip", "NIP", "ak.adr_NIP", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("k", "ak");
            // Only sales headers get a separate recipient column.
            if (sprzedaz)
            {
                // Odbiorca z dok_OdbiorcaId: pusty, gdy odbiorca = płatnik (inaczej powtarzałby kontrahenta).
                yield return new KolumnaRejestru("odbiorca", "Odbiorca",
                    "CASE WHEN d.dok_OdbiorcaId = d.dok_PlatnikId THEN '' ELSE ISNULL(ao.adr_Nazwa, '') END", EFormat.Tekst, ESumowanie.Brak, true)
                    .Wymaga("ao").ZOpisem("Odbiorca towaru z dokumentu (dok_OdbiorcaId), gdy inny niż płatnik; pusty = ten sam, co płatnik.");
            }
            // Town and warehouse name, each relying on its own declared join.
            yield return new KolumnaRejestru("miejscowosc", "Miejscowość", "ak.adr_Miejscowosc", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k", "ak");
            // Warehouse name comes from the m alias, so Wymaga("m") is required.
            yield return new KolumnaRejestru("magazyn", "Magazyn", "m.mag_Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("m");
            // Category name comes from the kat alias.
            yield return new KolumnaRejestru("kategoria", "Kategoria", "kat.kat_Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("kat");
            // Issuer text, groupable like the other text columns.
            yield return new KolumnaRejestru("wystawil", "Wystawił", "d.dok_Wystawil", EFormat.Tekst, ESumowanie.Brak, true);
        }

        // Kwoty dokumentu ze znakiem dokumentu (KFS/KFM/KFZ/ZW ujemne), jak zestawienia Subiekta.
        private static IEnumerable<KolumnaRejestru> KolumnyKwot()
        {
            // Amount and payment columns shared by the sales and purchase registers. Net, VAT and
            // gross are multiplied by z.znak, while due and payment amounts are shown raw. The
            // form-of-payment column checks, for each medium in turn, whether the other three
            // amounts sum to zero. For example, cash 100 and card 0 give 'gotówka', while cash 60
            // and card 40 match no WHEN and give 'mieszana'. When all four sum to zero the result
            // is '(brak kwot)'.
            yield return new KolumnaRejestru("netto", "Netto", "d.dok_WartNetto * z.znak", EFormat.Kwota, ESumowanie.Suma, false);
            // VAT with the same document sign as net.
            yield return new KolumnaRejestru("vat", "VAT", "d.dok_WartVat * z.znak", EFormat.Kwota, ESumowanie.Suma, false);
            // Gross with the same document sign.
            yield return new KolumnaRejestru("brutto", "Brutto", "d.dok_WartBrutto * z.znak", EFormat.Kwota, ESumowanie.Suma, false);
            // Currency code, groupable.
            yield return new KolumnaRejestru("waluta", "Waluta", "d.dok_Waluta", EFormat.Tekst, ESumowanie.Brak, true);
            // Exchange rate shown with quantity formatting and not summed.
            yield return new KolumnaRejestru("kurs", "Kurs", "d.dok_WalutaKurs", EFormat.Ilosc, ESumowanie.Brak, false);
            // Payment due date, which rozliczenie compares with @dzis.
            yield return new KolumnaRejestru("termin", "Termin płatności", "d.dok_PlatTermin", EFormat.Data, ESumowanie.Brak, false);
            // Rozliczenie dokumentu — dok_KwDoZaplaty to kwota pozostała do zapłaty (0 = rozliczony).
            yield return new KolumnaRejestru("do_zaplaty", "Do zapłaty", "d.dok_KwDoZaplaty", EFormat.Kwota, ESumowanie.Suma, false)
                .ZOpisem("Kwota pozostała do zapłaty wg dokumentu (0 = rozliczony).");
            // The WHEN order matters. A zero or NULL outstanding amount reads 'rozliczony' even
            // when the term has passed. A past term reads 'po terminie' only for unsettled
            // documents. A NULL term makes the comparison unknown and falls to 'nierozliczony'.
            yield return new KolumnaRejestru("rozliczenie", "Rozliczenie",
                "CASE WHEN ISNULL(d.dok_KwDoZaplaty, 0) = 0 THEN 'rozliczony' WHEN d.dok_PlatTermin < @dzis THEN 'po terminie' ELSE 'nierozliczony' END", EFormat.Tekst, ESumowanie.Brak, true);
            // Cash, card and transfer amounts, summed in group rows.
            yield return new KolumnaRejestru("gotowka", "Gotówka", "d.dok_KwGotowka", EFormat.Kwota, ESumowanie.Suma, false);
            // Card amount, one of the four media that the form-of-payment column tests.
            yield return new KolumnaRejestru("karta", "Karta", "d.dok_KwKarta", EFormat.Kwota, ESumowanie.Suma, false);
            // Transfer amount, the third of the four media.
            yield return new KolumnaRejestru("przelew", "Przelew", "d.dok_KwPrzelew", EFormat.Kwota, ESumowanie.Suma, false);
            // Kwota kredytu = dok_KwKredyt (kredyt kupiecki / ratalny).
            yield return new KolumnaRejestru("kredyt", "Kredyt", "d.dok_KwKredyt", EFormat.Kwota, ESumowanie.Suma, false)
                .ZOpisem("Kwota płatności kredytem kupieckim / ratalnym (dok_KwKredyt).");
            // Forma płatności z kwot dokumentu (Subiekt GT nie ma osobnego pola formy — dok_PlatId to termin płatności).
            // Suma wszystkich nośników <> 0 i żaden nie wyczerpuje sumy = mieszana.
            yield return new KolumnaRejestru("forma", "Forma płatności",
                "CASE WHEN ISNULL(d.dok_KwGotowka, 0) + ISNULL(d.dok_KwKarta, 0) + ISNULL(d.dok_KwPrzelew, 0) + ISNULL(d.dok_KwKredyt, 0) = 0 THEN '(brak kwot)' WHEN ISNULL(d.dok_KwKarta, 0) + ISNULL(d.dok_KwPrzelew, 0) + ISNULL(d.dok_KwKredyt, 0) = 0 THEN 'gotówka' WHEN ISNULL(d.dok_KwGotowka, 0) + ISNULL(d.dok_KwPrzelew, 0) + ISNULL(d.dok_KwKredyt, 0) = 0 THEN 'karta' WHEN ISNULL(d.dok_KwGotowka, 0) + ISNULL(d.dok_KwKarta, 0) + ISNULL(d.dok_KwKredyt, 0) = 0 THEN 'przelew' WHEN ISNULL(d.dok_KwGotowka, 0) + ISNULL(d.dok_KwKarta, 0) + ISNULL(d.dok_KwPrzelew, 0) = 0 THEN 'kredyt' ELSE 'mieszana' END", EFormat.Tekst, ESumowanie.Brak, true)
                .ZOpisem("Z kwot dokumentu: gotówka, karta, przelew, kredyt albo mieszana (Subiekt nie ma jednego pola formy — dok_PlatId to termin płatności); „(brak kwot)” = dokument bez rozpisanej płatności.");
            // Number of the linked document through the dd alias. It is empty when there is no
            // linked document.
            yield return new KolumnaRejestru("powiazany", "Dokument powiązany", "dd.dok_NrPelny", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("dd");
            // Free-text remarks, not groupable.
            yield return new KolumnaRejestru("uwagi", "Uwagi", "d.dok_Uwagi", EFormat.Tekst, ESumowanie.Brak, false);
        }

        /// <summary>
        /// Builds the reports section by section. Every report is fetched with Znajdz, and Agregat
        /// or Rejestr picks its data source before measures, dimensions and filters are chained on.
        /// Ustaw calls must follow the definition they modify, because they look measures up by id
        /// in the list just attached. ZAM-01 is also set up here. It buckets orders by dok_Status
        /// (5 or 6 open, 7 open with reservation) and then dok_StatusEx (1 or 2 partial, otherwise
        /// complete). Its average lead time is recomputed in totals as czas_suma / zreal_pow.
        /// </summary>
        public static void Konfiguruj()
        {
            // ===============================================================
            // Sprzedaż
            // ===============================================================

            KatalogRaportow.Znajdz("SPR-01")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(Wspolne.MiarySprzedazy()).Wymiary_(Wspolne.WymiarySprzedazy()).Filtry_(Wspolne.FiltrySprzedazy())
                .Domyslnie("miesiac")
                .Kafle("netto", "marza", "marza_proc", "dokumenty")
                .Wykres(EWykres.Slupki)
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Sprzedaż = faktury (FS), paragony (PA), rachunki, faktury marża oraz korekty (KFS) i zwroty (ZW) ze znakiem ujemnym — ten sam zestaw dokumentów co zestawienie „Sprzedaż wg kontrahentów” w Subiekcie GT. Faktury detaliczne do paragonów (FSd) są pominięte, bo paragony już są policzone; opakowania zwrotne (kaucje) są liczone jak w zestawieniach Subiekta. Koszt własny to wartość magazynowa wydanego towaru; gdy dokument nie ma ruchu magazynowego, koszt jest szacowany z ceny kartotekowej (kolumna „Koszt szacowany %”).");

            // Same measures, dimensions and filters as SPR-01, but grouped by document type.
            // Udzial shows each row as a share of the result.
            KatalogRaportow.Znajdz("SPR-02")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(Wspolne.MiarySprzedazy()).Wymiary_(Wspolne.WymiarySprzedazy()).Filtry_(Wspolne.FiltrySprzedazy())
                .Domyslnie("typdok")
                .Kafle("netto", "brutto", "marza_proc", "dokumenty")
                .Wykres(EWykres.Kolowy).Udzial()
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Udział % liczony w obrębie wyniku (miara główna). Zmień grupowanie na „Kategoria dokumentu”, żeby zobaczyć podział Hurt/Detal/Serwis, albo dodaj „Miesiąc” jako drugi poziom, żeby śledzić zmiany struktury w czasie.");

            // Grouped by the document's warehouse, with share display and the average-document
            // tile.
            KatalogRaportow.Znajdz("SPR-03")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(Wspolne.MiarySprzedazy()).Wymiary_(Wspolne.WymiarySprzedazy()).Filtry_(Wspolne.FiltrySprzedazy())
                .Domyslnie("magazyn")
                .Kafle("netto", "marza", "dokumenty", "sredni_dok")
                .Wykres(EWykres.Slupki).Udzial()
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Magazyn dokumentu sprzedaży (dok_MagId) — w Subiekcie zwykle odpowiada sklepowi/oddziałowi. Dodaj „Miesiąc” jako drugi poziom albo włącz „Okresy w kolumnach”, żeby porównać trend magazynów.");

            // Uses MiaryRozszerzone, so the correction, new-customer and below-cost measures are
            // available here. Default grouping is the issuer.
            KatalogRaportow.Znajdz("SPR-04")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(MiaryRozszerzone()).Wymiary_(Wspolne.WymiarySprzedazy()).Filtry_(Wspolne.FiltrySprzedazy())
                .Domyslnie("wystawil")
                .Kafle("netto", "marza_proc", "klienci", "nowi_klienci")
                .Wykres(EWykres.SlupkiPoziome).Udzial()
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Handlowiec = osoba z pola „Wystawił” dokumentu (Subiekt wpisuje tam nazwę operatora; można ją zmienić na dokumencie). Alternatywnie grupuj po „Operator (zalogowany)” = konto, na którym zapisano dokument. Włącz kolumny „Rabat % (ważony)”, „Korekty i zwroty” i „Nowi klienci” (Miary), żeby zobaczyć, kto sprzedaje dużo, ale tanio, i kto generuje korekty. Nowy klient = pierwszy dokument sprzedaży w bazie przypada w wybranym okresie.");
            // Switches on measures as defaults for this report. rabat_proc and sredni_dok come
            // from the shared sales set, and an id that no measure has is ignored.
            Ustaw("SPR-04", "rabat_proc", true);
            // Correction count for the salesperson report.
            Ustaw("SPR-04", "korekty", true);
            // New customers count, which relies on the pk join declared by its measure.
            Ustaw("SPR-04", "nowi_klienci", true);
            // Average document value from the shared sales measures.
            Ustaw("SPR-04", "sredni_dok", true);

            // The prog filter has a null SQL condition and is marked Parametr. It adds no WHERE
            // clause and only supplies the {p:prog} value for poz_ponizej_progu, with default 5.
            // The margin-range dimension is added on top of the shared ones.
            KatalogRaportow.Znajdz("SPR-05")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(MiaryRozszerzone()).Wymiary_(Wspolne.WymiarySprzedazy()).Filtry_(Wspolne.FiltrySprzedazy())
                .Filtr(new DefinicjaFiltru("prog", "Próg marży % (alarm)", ETypFiltru.Liczba, null, "5")
                    .Parametr().ZOpisem("Pozycje z marżą poniżej tego progu liczy kolumna „Pozycje poniżej progu marży”."))
                .Wymiar(Wspolne.PrzedzialMarzy())
                .Domyslnie("grupatw").SortujPo("marza")
                .Kafle("netto", "koszt", "marza", "marza_proc")
                .Wykres(EWykres.Slupki)
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Marża = sprzedaż netto − koszt własny (wartość magazynowa wydanego towaru wg FIFO Subiekta). Marża % liczona od przychodu, narzut % od kosztu. Usługi nie mają kosztu magazynowego — ich marża to cała wartość; grupuj po „Rodzaj pozycji”, żeby oddzielić towary od usług. Kolumna „Koszt szacowany %” mówi, jaka część pozycji nie miała ruchu magazynowego (koszt z ceny kartotekowej — szacunek). Co zrobić: sprawdź „Pozycje poniżej kosztu” i „poniżej progu” (dwuklik = dokumenty), ustal, czy to celowe promocje, błędne ceny zakupu na PZ, czy rabaty handlowca.");
            // Default columns for the margin report: markup, estimated-cost share and the three
            // below-cost and below-threshold measures.
            Ustaw("SPR-05", "narzut_proc", true);
            // szac_proc comes from the shared sales measures.
            Ustaw("SPR-05", "szac_proc", true);
            // The below-cost count defined in MiaryRozszerzone.
            Ustaw("SPR-05", "poz_ponizej", true);
            // Loss on below-cost lines.
            Ustaw("SPR-05", "strata_ponizej", true);
            // Threshold-based count driven by the prog parameter.
            Ustaw("SPR-05", "poz_ponizej_progu", true);

            // Discount report. It sorts by the rabat measure, and SpadekDobry marks falling
            // discounts as an improvement.
            KatalogRaportow.Znajdz("SPR-06")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(MiaryRozszerzone()).Wymiary_(Wspolne.WymiarySprzedazy()).Filtry_(Wspolne.FiltrySprzedazy())
                .Wymiar(Wspolne.PrzedzialRabatu())
                .Domyslnie("kontrahent").SortujPo("rabat")
                .Kafle("rabat", "rabat_proc", "netto", "udzial_z_rabatem")
                .SpadekDobry("rabat", "rabat_proc", "udzial_z_rabatem", "poz_z_rabatem")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Rabat pozycji (ob_Rabat) w % od ceny; „Wartość przed rabatem” = netto / (1 − rabat). Rabat zł = przed rabatem − netto, czyli marża oddana klientowi 1:1. Rabat dokumentu (dok_RabatProc) nie jest tu doliczany osobno — w Subiekcie jest już rozpisany na pozycje. Grupuj po handlowcu, żeby zobaczyć, kto rozdaje najwięcej; po towarze — które produkty „nie sprzedają się” bez rabatu.");
            // Overwrites Domyslna for every measure of SPR-06. Listed ids become true and all
            // others false, including measures that were default elsewhere. A measure added later
            // only shows by default here if its id is added to this list.
            foreach (var m in KatalogRaportow.Znajdz("SPR-06").Miary)
                m.Domyslna = m.Id == "przedrabatem" || m.Id == "rabat" || m.Id == "rabat_proc"
                    || m.Id == "netto" || m.Id == "marza" || m.Id == "marza_proc"
                    || m.Id == "poz_z_rabatem" || m.Id == "udzial_z_rabatem" || m.Id == "dokumenty";

            // ===============================================================
            // Rejestry
            // ===============================================================

            var rejSprzedazy = KatalogRaportow.Znajdz("SPR-12")
                .Rejestr(Zrodla.SprzedazNaglowki)
                .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokSprzedazy)).Filtry_(Wspolne.FiltryKontrahenta())
                .Filtr(new DefinicjaFiltru("numer_txt", "Numer dokumentu", ETypFiltru.Tekst, "d.dok_NrPelny LIKE {p}", null))
                .Filtr(new DefinicjaFiltru("nierozliczone", "Tylko nierozliczone", ETypFiltru.Przelacznik, "ISNULL(d.dok_KwDoZaplaty, 0) <> 0", "0"))
                .Sortuj("d.dok_DataWyst DESC, d.dok_Id DESC")
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Lista dokumentów sprzedaży (ten sam zestaw co w raportach sprzedaży). Dwuklik = pozycje dokumentu. Kolumny „Grupuj według” zwijają listę w grupy z sumami. Pokazywane jest najwyżej 5000 najnowszych dokumentów — zawęź okres, jeśli pojawi się ostrzeżenie.");
            // KolumnyNaglowka(true) adds the sales labels and the recipient column. The amount
            // columns follow, and the cost and margin columns are appended after them.
            foreach (var k in KolumnyNaglowka(true)) rejSprzedazy.Kolumna(k);
            // Shared amount and payment columns with document sign applied.
            foreach (var k in KolumnyKwot()) rejSprzedazy.Kolumna(k);
            // Cost columns read the kosz alias. ISNULL makes a document without cost data show
            // cost 0, and so a margin equal to its net. Marża % is left empty when net is zero.
            rejSprzedazy
                .Kolumna(new KolumnaRejestru("koszt", "Koszt własny", "ISNULL(kosz.koszt, 0) * z.znak", EFormat.Kwota, ESumowanie.Suma, false).Wymaga("kosz"))
                .Kolumna(new KolumnaRejestru("marza", "Marża", "(d.dok_WartNetto - ISNULL(kosz.koszt, 0)) * z.znak", EFormat.Kwota, ESumowanie.Suma, false).Wymaga("kosz"))
                .Kolumna(new KolumnaRejestru("marza_proc", "Marża %",
                    "CASE WHEN d.dok_WartNetto <> 0 THEN (d.dok_WartNetto - ISNULL(kosz.koszt, 0)) / d.dok_WartNetto * 100 END",
                    EFormat.Procent, ESumowanie.Brak, false).Wymaga("kosz"))
                .Kolumna(new KolumnaRejestru("poz_szac", "Pozycje z kosztem szacowanym", "ISNULL(kosz.szac, 0)", EFormat.Liczba, ESumowanie.Suma, false).Wymaga("kosz"));
            // Find returns null if no column has this id, so the line relies on the marza_proc
            // column appended just above.
            rejSprzedazy.KolumnyRejestru.Find(k => k.Id == "marza_proc").Sumowanie = ESumowanie.Brak;

            // ===============================================================
            // Zakupy
            // ===============================================================

            KatalogRaportow.Znajdz("ZAK-01")
                .Agregat(Zrodla.Zakup)
                .Miary_(MiaryZakupu()).Wymiary_(WymiaryZakupu()).Filtry_(FiltryZakupu())
                .Domyslnie("kontrahent")
                .Kafle("netto", "dokumenty", "dostawcy", "sredni_dok")
                .Wykres(EWykres.Pareto).ABC()
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Zakupy = faktury zakupu (FZ), KFZ ze znakiem ujemnym — dokładnie jak zestawienie Subiekta „Zakup wg kontrahentów”. Przyjęcia zewnętrzne bez faktury (PZ samodzielne) nie są tu liczone: zobacz raport „Przyjęcia niezafakturowane (PZ bez faktury)” w sekcji Magazyn. Pareto i klasa ABC dostawców pokazują koncentrację zakupów: gdy kilku dostawców klasy A ma ponad 80 % zakupów, firma jest od nich zależna. Grupuj po „Miesiąc”, żeby zobaczyć trend, po „Towar” — co i po jakiej średniej cenie kupujemy.");
            // Turns on the average purchase price column for ZAK-01, which is defined in
            // MiaryZakupu.
            Ustaw("ZAK-01", "sr_cena", true);

            // Purchase register. The number filter uses {p} twice, so one typed pattern matches
            // either the own number or the supplier's original number.
            var rejZakupu = KatalogRaportow.Znajdz("ZAK-05")
                .Rejestr(Zrodla.ZakupNaglowki)
                .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokZakupu)).Filtry_(Wspolne.FiltryKontrahenta())
                .Filtr(new DefinicjaFiltru("numer_txt", "Numer dokumentu", ETypFiltru.Tekst, "(d.dok_NrPelny LIKE {p} OR d.dok_NrPelnyOryg LIKE {p})", null))
                .Filtr(new DefinicjaFiltru("nierozliczone", "Tylko nierozliczone", ETypFiltru.Przelacznik, "ISNULL(d.dok_KwDoZaplaty, 0) <> 0", "0"))
                .Sortuj("d.dok_DataWyst DESC, d.dok_Id DESC")
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("FZ, KFZ i zamówienia do dostawców (ZD) — jak w Subiekcie; przyjęcia bez faktury (PZ samodzielne) są w raporcie „Przyjęcia niezafakturowane (PZ bez faktury)”. „Numer oryginalny” to numer z faktury dostawcy. Dwuklik = pozycje.");
            // Purchase labels and no recipient column, because KolumnyNaglowka(false) skips it.
            foreach (var k in KolumnyNaglowka(false)) rejZakupu.Kolumna(k);
            // The original number is inserted between the header and amount columns.
            rejZakupu.Kolumna(new KolumnaRejestru("nr_oryg", "Numer oryginalny", "d.dok_NrPelnyOryg", EFormat.Tekst, ESumowanie.Brak, false));
            // Amount and payment columns follow the original number.
            foreach (var k in KolumnyKwot()) rejZakupu.Kolumna(k);
            // Type 15 (labelled ZD by the type CASE) reads its realisation from dok_Status 8.
            // Every other document type is shown as 'wykonany'.
            rejZakupu.Kolumna(new KolumnaRejestru("status", "Status",
                "CASE WHEN d.dok_Typ = 15 THEN CASE WHEN d.dok_Status = 8 THEN 'zrealizowane' ELSE 'niezrealizowane' END ELSE 'wykonany' END",
                EFormat.Tekst, ESumowanie.Brak, true));

            // ===============================================================
            // Zamówienia
            // ===============================================================

            KatalogRaportow.Znajdz("ZAM-01")
                .Agregat(Zrodla.Zamowienia)
                .Miara(new Miara("liczba", "Zamówienia", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, true, null))
                .Miara(new Miara("wartosc", "Wartość netto", "SUM(d.dok_WartNetto)", EFormat.Kwota, ESumowanie.Suma, true, null))
                .Miara(new Miara("niezreal", "Niezrealizowane (wartość)", "SUM(CASE WHEN d.dok_Status IN (5, 6, 7) THEN d.dok_WartNetto ELSE 0 END)",
                    EFormat.Kwota, ESumowanie.Suma, true, "ZK o statusie „nie zrealizowane” (5/6/7)."))
                .Miara(new Miara("niezreal_n", "Niezrealizowane (liczba)", "SUM(CASE WHEN d.dok_Status IN (5, 6, 7) THEN 1 ELSE 0 END)",
                    EFormat.Liczba, ESumowanie.Suma, true, null))
                .Miara(new Miara("rezerw_n", "Z rezerwacją", "SUM(CASE WHEN d.dok_Status = 7 THEN 1 ELSE 0 END)",
                    EFormat.Liczba, ESumowanie.Suma, false, "Niezrealizowane z rezerwacją towaru (status 7)."))
                .Miara(new Miara("czesc_n", "Zrealizowane częściowo", "SUM(CASE WHEN d.dok_Status = 8 AND d.dok_StatusEx IN (1, 2) THEN 1 ELSE 0 END)",
                    EFormat.Liczba, ESumowanie.Suma, true, null))
                .Miara(new Miara("zreal_n", "Zrealizowane całkowicie", "SUM(CASE WHEN d.dok_Status = 8 AND d.dok_StatusEx NOT IN (1, 2) THEN 1 ELSE 0 END)",
                    EFormat.Liczba, ESumowanie.Suma, true, null))
                .Miara(new Miara("zreal", "Zrealizowane (wartość)", "SUM(CASE WHEN d.dok_Status = 8 THEN d.dok_WartNetto ELSE 0 END)",
                    EFormat.Kwota, ESumowanie.Suma, false, null))
                .Miara(new Miara("opoznione_n", "Opóźnione (po terminie)",
                    "SUM(CASE WHEN d.dok_Status IN (5, 6, 7) AND d.dok_TerminRealizacji < @dzis THEN 1 ELSE 0 END)",
                    EFormat.Liczba, ESumowanie.Suma, true, "Niezrealizowane z terminem realizacji przed dzisiaj."))
                .Miara(new Miara("opoznione", "Opóźnione (wartość)",
                    "SUM(CASE WHEN d.dok_Status IN (5, 6, 7) AND d.dok_TerminRealizacji < @dzis THEN d.dok_WartNetto ELSE 0 END)",
                    EFormat.Kwota, ESumowanie.Suma, true, null))
                .Miara(new Miara("sr_czas", "Średni czas realizacji (dni)",
                    "AVG(CASE WHEN zreal.pierwsza IS NOT NULL THEN DATEDIFF(day, d.dok_DataWyst, zreal.pierwsza) * 1.0 END)",
                    EFormat.Dni, ESumowanie.Przelicz, true, "Od daty ZK do pierwszego dokumentu realizującego (FS/WZ/PA z powiązaniem do ZK).")
                    .Przelicz("czas_suma", "zreal_pow").Wymaga("zreal"))
                .Miara(new Miara("czas_suma", "Σ dni realizacji",
                    "SUM(CASE WHEN zreal.pierwsza IS NOT NULL THEN DATEDIFF(day, d.dok_DataWyst, zreal.pierwsza) ELSE 0 END)",
                    EFormat.Liczba, ESumowanie.Suma, false, null).Wymaga("zreal"))
                .Miara(new Miara("zreal_pow", "Z dokumentem realizującym", "SUM(CASE WHEN zreal.pierwsza IS NOT NULL THEN 1 ELSE 0 END)",
                    EFormat.Liczba, ESumowanie.Suma, false, null).Wymaga("zreal"))
                .Miara(new Miara("w_terminie_proc", "Zrealizowane w terminie %",
                    "CASE WHEN SUM(CASE WHEN zreal.pierwsza IS NOT NULL THEN 1 ELSE 0 END) > 0 THEN SUM(CASE WHEN zreal.pierwsza IS NOT NULL AND zreal.pierwsza <= d.dok_TerminRealizacji THEN 1 ELSE 0 END) * 100.0 / SUM(CASE WHEN zreal.pierwsza IS NOT NULL THEN 1 ELSE 0 END) END",
                    EFormat.Procent, ESumowanie.Przelicz, true, "Pierwszy dokument realizujący nie później niż termin realizacji ZK.")
                    .Przelicz("w_terminie_n", "zreal_pow").Wymaga("zreal"))
                .Miara(new Miara("w_terminie_n", "Zrealizowane w terminie",
                    "SUM(CASE WHEN zreal.pierwsza IS NOT NULL AND zreal.pierwsza <= d.dok_TerminRealizacji THEN 1 ELSE 0 END)",
                    EFormat.Liczba, ESumowanie.Suma, false, null).Wymaga("zreal"))
                .Wymiar(new Wymiar("status", "Status realizacji",
                    "CASE WHEN d.dok_Status IN (5, 6) THEN 1 WHEN d.dok_Status = 7 THEN 2 WHEN d.dok_StatusEx IN (1, 2) THEN 3 ELSE 4 END",
                    "CASE WHEN d.dok_Status IN (5, 6) THEN '1. niezrealizowane' WHEN d.dok_Status = 7 THEN '2. niezrealizowane z rezerwacją' WHEN d.dok_StatusEx IN (1, 2) THEN '3. zrealizowane częściowo' ELSE '4. zrealizowane całkowicie' END",
                    EGranulacja.Brak))
                .Wymiar(new Wymiar("wiek", "Wiek niezrealizowanych",
                    "CASE WHEN d.dok_Status = 8 THEN 0 WHEN DATEDIFF(day, d.dok_DataWyst, @dzis) <= 7 THEN 1 WHEN DATEDIFF(day, d.dok_DataWyst, @dzis) <= 14 THEN 2 ELSE 3 END",
                    "CASE WHEN d.dok_Status = 8 THEN '0. zrealizowane' WHEN DATEDIFF(day, d.dok_DataWyst, @dzis) <= 7 THEN '1. 0–7 dni' WHEN DATEDIFF(day, d.dok_DataWyst, @dzis) <= 14 THEN '2. 8–14 dni' ELSE '3. ponad 14 dni' END",
                    EGranulacja.Brak))
                .Wymiar(new Wymiar("typdok", "Typ (ZK / ZD)", "d.dok_Typ",
                    "CASE d.dok_Typ WHEN 1 THEN 'FZ' WHEN 2 THEN CASE d.dok_Podtyp WHEN 1 THEN 'FSd' WHEN 2 THEN 'FSz' WHEN 3 THEN 'FSzal' WHEN 4 THEN 'FSzc' WHEN 5 THEN 'FSzk' ELSE 'FS' END WHEN 3 THEN 'RZ' WHEN 4 THEN 'RS' WHEN 5 THEN 'KFZ' WHEN 6 THEN 'KFS' WHEN 9 THEN 'MM' WHEN 10 THEN 'PZ' WHEN 11 THEN 'WZ' WHEN 12 THEN 'PW' WHEN 13 THEN 'RW' WHEN 14 THEN 'ZW' WHEN 15 THEN 'ZD' WHEN 16 THEN 'ZK' WHEN 21 THEN CASE d.dok_Podtyp WHEN 2 THEN 'PAi' ELSE 'PA' END WHEN 29 THEN 'IW' WHEN 35 THEN 'ZPZ' WHEN 36 THEN 'ZWZ' WHEN 51 THEN 'TS' WHEN 62 THEN 'FM' WHEN 67 THEN 'KFM' WHEN 72 THEN 'ZM' ELSE CONVERT(varchar(10), d.dok_Typ) END",
                    EGranulacja.Brak))
                .Wymiary_(Wspolne.Czas())
                .Wymiar(new Wymiar("termin_t", "Tydzień terminu realizacji", "d.dok_TerminRealizacji", null, EGranulacja.Tydzien))
                .Wymiar(new Wymiar("magazyn", "Magazyn", "d.dok_MagId", "m.mag_Nazwa", EGranulacja.Brak).Wymaga("m"))
                .Wymiar(new Wymiar("wystawil", "Handlowiec (wystawił)", "d.dok_Wystawil", "d.dok_Wystawil", EGranulacja.Brak))
                .Wymiar(new Wymiar("operator", "Operator", "d.dok_PersonelId",
                    "ISNULL(NULLIF(RTRIM(LTRIM(ISNULL(u.uz_Imie, '') + ' ' + ISNULL(u.uz_Nazwisko, ''))), ''), '(brak)')", EGranulacja.Brak).Wymaga("u"))
                .Wymiary_(Wspolne.Kontrahent("Kontrahent"))
                .Filtr(new DefinicjaFiltru("typdok", "Typ zamówienia", ESlownik.Brak, "d.dok_Typ IN ({in})")
                {
                    Domyslna = "16",
                    Pozycje = new List<PozycjaSlownika>
                    {
                        new PozycjaSlownika("16", "ZK — od klientów"),
                        new PozycjaSlownika("15", "ZD — do dostawców")
                    }
                })
                .Filtr(new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "d.dok_MagId IN ({in})"))
                .Filtr(new DefinicjaFiltru("wystawil", "Wystawił", ESlownik.Wystawiajacy, "d.dok_Wystawil IN ({in})").Tekstowy())
                .Filtr(new DefinicjaFiltru("tylko_niezreal", "Tylko niezrealizowane", ETypFiltru.Przelacznik, "d.dok_Status IN (5, 6, 7)", "0"))
                .Filtry_(Wspolne.FiltryKontrahenta())
                .Domyslnie("status").SortujPo("niezreal")
                .Kafle("niezreal", "niezreal_n", "opoznione", "sr_czas")
                .SpadekDobry("niezreal", "niezreal_n", "opoznione", "opoznione_n", "sr_czas", "rezerw_n")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Dokumenty)
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Objasnij("Lejek: ile zamówień (i za ile) czeka, ile jest w trakcie, ile zamknięto. „Opóźnione” = niezrealizowane z minionym terminem realizacji (kolumna termin na ZK). Czas realizacji liczony do pierwszego dokumentu wystawionego z ZK (FS, WZ, PA z powiązaniem). Co zrobić: dwuklik na „opóźnione” → lista ZK do kontaktu z klientem lub do anulowania; wiersz „z rezerwacją” blokuje towar na magazynie — sprawdź, czy rezerwacje są jeszcze potrzebne.");

            // Order register over the same source as ZAM-01 and with the same type list. Unlike
            // ZAM-01's filter, this one sets no Domyslna, so no order type is preselected.
            var rejZamowien = KatalogRaportow.Znajdz("ZAM-04")
                .Rejestr(Zrodla.Zamowienia)
                .Filtr(new DefinicjaFiltru("typdok", "Typ zamówienia", ESlownik.Brak, "d.dok_Typ IN ({in})")
                {
                    Pozycje = new List<PozycjaSlownika>
                    {
                        new PozycjaSlownika("16", "ZK — od klientów"),
                        new PozycjaSlownika("15", "ZD — do dostawców")
                    }
                })
                .Filtr(new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "d.dok_MagId IN ({in})"))
                .Filtr(new DefinicjaFiltru("wystawil", "Wystawił", ESlownik.Wystawiajacy, "d.dok_Wystawil IN ({in})").Tekstowy())
                .Filtr(new DefinicjaFiltru("tylko_niezreal", "Tylko niezrealizowane", ETypFiltru.Przelacznik, "d.dok_Status IN (5, 6, 7)", "0"))
                .Filtr(new DefinicjaFiltru("numer_txt", "Numer dokumentu", ETypFiltru.Tekst, "d.dok_NrPelny LIKE {p}", null))
                .Filtry_(Wspolne.FiltryKontrahenta())
                .Sortuj("d.dok_DataWyst DESC, d.dok_Id DESC")
                .Drazenie_(EDrazenie.Dokumenty)
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Objasnij("Zamówienia od klientów (ZK) i do dostawców (ZD) ze statusem realizacji i dniami po terminie. Dwuklik = pozycje.");
            // Header columns use the sales labels even for ZD rows, including the recipient
            // column.
            foreach (var k in KolumnyNaglowka(true)) rejZamowien.Kolumna(k);
            // The status column uses the same bucket order as the ZAM-01 status dimension.
            // dni_po_terminie is filled only for open orders past their term and is NULL
            // otherwise. Group rows use Max, so they show the most overdue order. An order whose
            // term was 10 days ago shows 10.
            rejZamowien
                .Kolumna(new KolumnaRejestru("termin_real", "Termin realizacji", "d.dok_TerminRealizacji", EFormat.Data, ESumowanie.Brak, false))
                .Kolumna(new KolumnaRejestru("status", "Status",
                    "CASE WHEN d.dok_Status IN (5, 6) THEN 'niezrealizowane' WHEN d.dok_Status = 7 THEN 'niezrealizowane (rezerwacja)' WHEN d.dok_StatusEx IN (1, 2) THEN 'zrealizowane częściowo' ELSE 'zrealizowane' END",
                    EFormat.Tekst, ESumowanie.Brak, true))
                .Kolumna(new KolumnaRejestru("dni_po_terminie", "Dni po terminie",
                    "CASE WHEN d.dok_Status IN (5, 6, 7) AND d.dok_TerminRealizacji < @dzis THEN DATEDIFF(day, d.dok_TerminRealizacji, @dzis) END",
                    EFormat.Dni, ESumowanie.Max, false))
                .Kolumna(new KolumnaRejestru("netto", "Netto", "d.dok_WartNetto", EFormat.Kwota, ESumowanie.Suma, false))
                .Kolumna(new KolumnaRejestru("brutto", "Brutto", "d.dok_WartBrutto", EFormat.Kwota, ESumowanie.Suma, false))
                .Kolumna(new KolumnaRejestru("waluta", "Waluta", "d.dok_Waluta", EFormat.Tekst, ESumowanie.Brak, true))
                .Kolumna(new KolumnaRejestru("realizacja", "Pierwsza realizacja", "zreal.pierwsza", EFormat.Data, ESumowanie.Brak, false).Wymaga("zreal"))
                .Kolumna(new KolumnaRejestru("dok_real", "Dokumenty realizujące", "ISNULL(zreal.n, 0)", EFormat.Liczba, ESumowanie.Suma, false).Wymaga("zreal"))
                .Kolumna(new KolumnaRejestru("uwagi", "Uwagi", "d.dok_Uwagi", EFormat.Tekst, ESumowanie.Brak, false));

            // ===============================================================
            // Magazyn
            // ===============================================================

            KatalogRaportow.Znajdz("MAG-01")
                .Agregat(Zrodla.DokMagazynowe)
                .Miara(new Miara("dokumenty", "Dokumenty", "COUNT(DISTINCT d.dok_Id)", EFormat.Liczba, ESumowanie.Brak, true, null))
                .Miara(new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, true, null))
                .Miara(new Miara("przychod_il", "Przyjęto (ilość)", "SUM(CASE WHEN z.znak > 0 THEN p.ob_IloscMag ELSE 0 END)",
                    EFormat.Ilosc, ESumowanie.Suma, true, "PZ, PW, IW (+)."))
                .Miara(new Miara("rozchod_il", "Wydano (ilość)", "SUM(CASE WHEN z.znak < 0 THEN p.ob_IloscMag ELSE 0 END)",
                    EFormat.Ilosc, ESumowanie.Suma, true, "WZ, RW, MM (−)."))
                .Miara(new Miara("przychod", "Przyjęto (wartość mag.)", "SUM(CASE WHEN z.znak > 0 THEN p.ob_WartMag ELSE 0 END)",
                    EFormat.Kwota, ESumowanie.Suma, true, "Wartość magazynowa pozycji przyjęć."))
                .Miara(new Miara("rozchod", "Wydano (wartość mag.)", "SUM(CASE WHEN z.znak < 0 THEN p.ob_WartMag ELSE 0 END)",
                    EFormat.Kwota, ESumowanie.Suma, true, "Wartość magazynowa pozycji wydań."))
                .Miara(new Miara("saldo", "Saldo (wartość mag.)", "SUM(p.ob_WartMag * z.znak)", EFormat.Kwota, ESumowanie.Suma, true, "Przyjęto − wydano."))
                .Miara(new Miara("saldo_il", "Saldo (ilość)", "SUM(p.ob_IloscMag * z.znak)", EFormat.Ilosc, ESumowanie.Suma, false, null))
                .Wymiary_(Wspolne.Czas())
                .Wymiar(new Wymiar("magazyn", "Magazyn", "d.dok_MagId", "m.mag_Nazwa", EGranulacja.Brak).Wymaga("m"))
                .Wymiar(new Wymiar("typdok", "Typ dokumentu", "d.dok_Typ * 65536 + d.dok_Podtyp",
                    "CASE d.dok_Typ WHEN 1 THEN 'FZ' WHEN 2 THEN CASE d.dok_Podtyp WHEN 1 THEN 'FSd' WHEN 2 THEN 'FSz' WHEN 3 THEN 'FSzal' WHEN 4 THEN 'FSzc' WHEN 5 THEN 'FSzk' ELSE 'FS' END WHEN 3 THEN 'RZ' WHEN 4 THEN 'RS' WHEN 5 THEN 'KFZ' WHEN 6 THEN 'KFS' WHEN 9 THEN 'MM' WHEN 10 THEN 'PZ' WHEN 11 THEN 'WZ' WHEN 12 THEN 'PW' WHEN 13 THEN 'RW' WHEN 14 THEN 'ZW' WHEN 15 THEN 'ZD' WHEN 16 THEN 'ZK' WHEN 21 THEN CASE d.dok_Podtyp WHEN 2 THEN 'PAi' ELSE 'PA' END WHEN 29 THEN 'IW' WHEN 35 THEN 'ZPZ' WHEN 36 THEN 'ZWZ' WHEN 51 THEN 'TS' WHEN 62 THEN 'FM' WHEN 67 THEN 'KFM' WHEN 72 THEN 'ZM' ELSE CONVERT(varchar(10), d.dok_Typ) END + CASE WHEN d.dok_Podtyp = 1 AND d.dok_Typ IN (10, 11) THEN ' (auto)' ELSE '' END",
                    EGranulacja.Brak)
                    .ZOpisem("„(auto)” = dokument magazynowy wystawiony automatycznie do faktury.", false))
                .Wymiar(new Wymiar("kierunek", "Kierunek", "CASE WHEN z.znak > 0 THEN 1 ELSE 2 END",
                    "CASE WHEN z.znak > 0 THEN 'przychód' ELSE 'rozchód' END", EGranulacja.Brak))
                .Wymiar(new Wymiar("kategoria", "Kategoria dokumentu", "d.dok_KatId", "kat.kat_Nazwa", EGranulacja.Brak).Wymaga("kat"))
                .Wymiar(new Wymiar("wystawil", "Wystawił", "d.dok_Wystawil", "d.dok_Wystawil", EGranulacja.Brak))
                .Wymiar(new Wymiar("operator", "Operator", "d.dok_PersonelId",
                    "ISNULL(NULLIF(RTRIM(LTRIM(ISNULL(u.uz_Imie, '') + ' ' + ISNULL(u.uz_Nazwisko, ''))), ''), '(brak)')", EGranulacja.Brak).Wymaga("u"))
                .Wymiar(new Wymiar("mag_do", "Magazyn docelowy (MM)", "d.dok_OdbiorcaId", "mdo.mag_Nazwa", EGranulacja.Brak).Wymaga("mdo"))
                .Wymiary_(Wspolne.Towar())
                .Wymiary_(Wspolne.Kontrahent("Kontrahent"))
                .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokMagazynowych))
                .Filtr(new DefinicjaFiltru("bez_auto", "Bez dokumentów automatycznych (do FS/FZ)", ETypFiltru.Przelacznik,
                    "NOT (d.dok_Podtyp = 1 AND d.dok_Typ IN (10, 11))", "0"))
                .Filtry_(Wspolne.FiltryTowaru())
                .Filtry_(Wspolne.FiltryKontrahenta())
                .Domyslnie("miesiac")
                .Kafle("dokumenty", "przychod", "rozchod", "saldo")
                .Wykres(EWykres.Slupki)
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Dokumenty magazynowe: PZ i PW (+), WZ, RW i MM (−), IW wg znaku pozycji. Wartość magazynowa = koszt wg FIFO Subiekta, nie cena sprzedaży. MM jest liczone jako rozchód z magazynu źródłowego (kolumna „Magazyn docelowy (MM)” pokazuje, dokąd). Przełącznik „Bez dokumentów automatycznych” zostawia tylko ruchy wystawione ręcznie (WZ/PZ samodzielne, PW, RW, MM, IW).");

            // Warehouse issues without an invoice. sr_wiek weights age by net value, and totals
            // are recomputed as wiek_kw / wartosc. For example, 1 000 aged 10 days and 3 000 aged
            // 30 days give 100 000 / 4 000 = 25. The age bucket maps 7 days to 1, 8 to 2, and 61
            // to 5. najstarszy uses Max so group rows keep the oldest age.
            KatalogRaportow.Znajdz("MAG-02")
                .Agregat(Zrodla.WzBezFaktury)
                .Miara(new Miara("wartosc", "Wartość netto (ceny z WZ)", "SUM(p.ob_WartNetto)", EFormat.Kwota, ESumowanie.Suma, true,
                    "Wartość pozycji WZ w cenach sprzedaży z dokumentu — tyle jest do zafakturowania."))
                .Miara(new Miara("wart_mag", "Wartość magazynowa", "SUM(p.ob_WartMag)", EFormat.Kwota, ESumowanie.Suma, true,
                    "Koszt wydanego towaru."))
                .Miara(new Miara("dokumenty", "WZ bez faktury", "COUNT(DISTINCT d.dok_Id)", EFormat.Liczba, ESumowanie.Brak, true))
                .Miara(new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false))
                .Miara(new Miara("ilosc", "Ilość", "SUM(p.ob_IloscMag)", EFormat.Ilosc, ESumowanie.Suma, true))
                .Miara(new Miara("najstarszy", "Najstarsze (dni)", "MAX(z.wiek)", EFormat.Dni, ESumowanie.Max, true,
                    "Dni od daty wydania najstarszej WZ w grupie."))
                .Miara(new Miara("sr_wiek", "Średni wiek (dni, ważony)",
                    "CASE WHEN SUM(p.ob_WartNetto) <> 0 THEN SUM(z.wiek * p.ob_WartNetto) / SUM(p.ob_WartNetto) END",
                    EFormat.Dni, ESumowanie.Przelicz, false)
                    .Przelicz("wiek_kw", "wartosc"))
                .Miara(new Miara("wiek_kw", "Σ dni × wartość", "SUM(z.wiek * p.ob_WartNetto)", EFormat.Liczba, ESumowanie.Suma, false))
                .Wymiar(new Wymiar("wiek", "Wiek wydania",
                    "CASE WHEN z.wiek <= 7 THEN 1 WHEN z.wiek <= 14 THEN 2 WHEN z.wiek <= 30 THEN 3 WHEN z.wiek <= 60 THEN 4 ELSE 5 END",
                    "CASE WHEN z.wiek <= 7 THEN '1. 0–7 dni' WHEN z.wiek <= 14 THEN '2. 8–14 dni' WHEN z.wiek <= 30 THEN '3. 15–30 dni' WHEN z.wiek <= 60 THEN '4. 31–60 dni' ELSE '5. ponad 60 dni' END",
                    EGranulacja.Brak))
                .Wymiary_(Wspolne.Kontrahent("Kontrahent")).Wymiary_(WymiaryBezFaktury())
                .Filtry_(FiltryBezFaktury("Wybierz kategorie, które MAJĄ być liczone; WZ celowo niefakturowane oznaczaj w Subiekcie osobną kategorią i jej tu nie zaznaczaj."));
            // Shared settings are applied after the measures exist. Objasnij is chained on the
            // definition that UstawieniaBezFaktury returns.
            UstawieniaBezFaktury(KatalogRaportow.Znajdz("MAG-02"))
                .Objasnij("WZ wystawione samodzielnie (nie do faktury), do których nie powstała jeszcze faktura zbiorcza — towar wyszedł, pieniądze nie zostały zafakturowane. Po wystawieniu FS z WZ Subiekt łączy dokumenty i WZ znika z listy. Co zrobić: dwuklik na kliencie → lista WZ → w Subiekcie „Wystaw fakturę do WZ”. WZ celowo niefakturowane (np. użyczenia) oznacz w Subiekcie kategorią i odfiltruj ją tutaj. Sprawdź „Najstarsze (dni)”: wydania starsze niż termin płatności to realne ryzyko nieściągalności.");

            // Mirrors MAG-02 over the PZ-without-invoice source. It has the same measures and age
            // buckets, with the contractor labelled "Dostawca" and its own category hint.
            KatalogRaportow.Znajdz("MAG-06")
                .Agregat(Zrodla.PzBezFaktury)
                .Miara(new Miara("wartosc", "Wartość netto (ceny z PZ)", "SUM(p.ob_WartNetto)", EFormat.Kwota, ESumowanie.Suma, true,
                    "Wartość pozycji PZ w cenach zakupu z dokumentu — tyle dostawca może jeszcze zafakturować."))
                .Miara(new Miara("wart_mag", "Wartość magazynowa", "SUM(p.ob_WartMag)", EFormat.Kwota, ESumowanie.Suma, true,
                    "Wartość, po jakiej towar wszedł na magazyn."))
                .Miara(new Miara("dokumenty", "PZ bez faktury", "COUNT(DISTINCT d.dok_Id)", EFormat.Liczba, ESumowanie.Brak, true))
                .Miara(new Miara("pozycje", "Pozycje", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false))
                .Miara(new Miara("ilosc", "Ilość", "SUM(p.ob_IloscMag)", EFormat.Ilosc, ESumowanie.Suma, true))
                .Miara(new Miara("najstarszy", "Najstarsze (dni)", "MAX(z.wiek)", EFormat.Dni, ESumowanie.Max, true,
                    "Dni od daty przyjęcia najstarszego PZ w grupie."))
                .Miara(new Miara("sr_wiek", "Średni wiek (dni, ważony)",
                    "CASE WHEN SUM(p.ob_WartNetto) <> 0 THEN SUM(z.wiek * p.ob_WartNetto) / SUM(p.ob_WartNetto) END",
                    EFormat.Dni, ESumowanie.Przelicz, false)
                    .Przelicz("wiek_kw", "wartosc"))
                .Miara(new Miara("wiek_kw", "Σ dni × wartość", "SUM(z.wiek * p.ob_WartNetto)", EFormat.Liczba, ESumowanie.Suma, false))
                .Wymiar(new Wymiar("wiek", "Wiek przyjęcia",
                    "CASE WHEN z.wiek <= 7 THEN 1 WHEN z.wiek <= 14 THEN 2 WHEN z.wiek <= 30 THEN 3 WHEN z.wiek <= 60 THEN 4 ELSE 5 END",
                    "CASE WHEN z.wiek <= 7 THEN '1. 0–7 dni' WHEN z.wiek <= 14 THEN '2. 8–14 dni' WHEN z.wiek <= 30 THEN '3. 15–30 dni' WHEN z.wiek <= 60 THEN '4. 31–60 dni' ELSE '5. ponad 60 dni' END",
                    EGranulacja.Brak))
                .Wymiary_(Wspolne.Kontrahent("Dostawca")).Wymiary_(WymiaryBezFaktury())
                .Filtry_(FiltryBezFaktury("Wybierz kategorie, które MAJĄ być liczone; PZ celowo bez faktury (np. depozyt, użyczenie) oznacz w Subiekcie kategorią i tu ją pomiń."));
            // Same shared tiles and settings as MAG-02, followed by the PZ description.
            UstawieniaBezFaktury(KatalogRaportow.Znajdz("MAG-06"))
                .Objasnij("PZ wystawione samodzielnie (nie do faktury zakupu), do których nie powstała jeszcze FZ — towar jest na magazynie, ale faktury od dostawcy nie ma, więc koszt i VAT naliczony nie są zaksięgowane, a zobowiązanie nie widnieje w rozrachunkach. Zestawienie Subiekta „Zakup wg kontrahentów” tych PZ nie liczy — dlatego nie ma ich też w raportach zakupów BI (osobna lista tutaj). Po wystawieniu FZ do PZ Subiekt łączy dokumenty i PZ znika z listy. Co zrobić: dwuklik na dostawcy → lista PZ → upomnij się o fakturę albo w Subiekcie „Wystaw FZ do PZ”. PZ celowo bez faktury (depozyt, użyczenie) oznacz kategorią i odfiltruj ją tutaj.");

            // Month-end stock value. All measures use ESumowanie.Brak because values from
            // different days cannot be added. The months come from pe.koniec at month granularity.
            // The lock filter is on by default ("1"). The tiles are built by
            // DoliczZmianeMiesieczna, registered through Potem, which clears the KPI list and adds
            // its own four.
            KatalogRaportow.Znajdz("MAG-07")
                .Agregat(Zrodla.WartoscWCzasie)
                .Miara(new Miara("wartosc", "Wartość magazynu", "SUM(s.wartosc)", EFormat.Kwota, ESumowanie.Brak, true,
                    "Stan na ostatni dzień miesiąca: pozostałe ilości partii × cena serii z tego dnia (jak „Remanent na dzień dowolny” w Subiekcie). Wiersz sumy pusty — wartości z różnych dni się nie sumują."))
                .Miara(new Miara("stan", "Stan (ilość)", "SUM(s.st_Stan)", EFormat.Ilosc, ESumowanie.Brak, true,
                    "Ilość na magazynie na koniec miesiąca."))
                .Miara(new Miara("sku", "Pozycje (towary)", "COUNT(DISTINCT s.st_TowId)", EFormat.Liczba, ESumowanie.Brak, true,
                    "Towary ze stanem na koniec miesiąca."))
                .Miara(new Miara("partie", "Partie (dostawy)", "SUM(s.dostawy)", EFormat.Liczba, ESumowanie.Brak, false,
                    "Dostawy z pozostałą ilością na koniec miesiąca."))
                .Wymiar(new Wymiar("miesiac", "Miesiąc", "pe.koniec", null, EGranulacja.Miesiac)
                    .ZOpisem("Stan na ostatni dzień miesiąca (miesiące okresu raportu).", false))
                .Wymiar(new Wymiar("magazyn", "Magazyn", "s.st_MagId", "m.mag_Nazwa", EGranulacja.Brak).Wymaga("m"))
                .Wymiary_(Wspolne.Towar())
                .Filtr(new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "s.st_MagId IN ({in})"))
                .Filtry_(Wspolne.FiltryTowaru())
                .Filtr(new DefinicjaFiltru("bez_zablokowanych", "Bez zablokowanych i usuniętych", ETypFiltru.Przelacznik,
                    "t.tw_Zablokowany = 0 AND t.tw_Usuniety = 0", "1"))
                .Domyslnie("miesiac")
                .Kafle("_liczy_DoliczZmianeMiesieczna")
                .Wykres(EWykres.Linia).Okres(EPresetOkresu.Ostatnie365Dni)
                .Drazenie_(EDrazenie.Dostawy)
                .Potem(DoliczZmianeMiesieczna)
                .Objasnij("Ile kapitału było zamrożone w magazynie na koniec każdego miesiąca okresu — stan odtworzony z dostaw i wydań do tego dnia, w cenach serii z tego dnia, tak jak liczy „Remanent na dzień dowolny” w Subiekcie (ale dla wszystkich miesięcy naraz). Dodaj „Magazyn” albo „Grupa towarów” jako drugi poziom, żeby zobaczyć, gdzie zapas rośnie; „Δ m/m” to zmiana wobec poprzedniego miesiąca tego samego wiersza. Kafle: wartość na początek i koniec okresu, zmiana, najwyższy miesiąc. Wiersz sumy jest pusty, bo wartości z różnych dni nie wolno dodawać. Dwuklik na miesiącu → towary ze stanem tego dnia, potem partie (lista partii pokazuje stan dzisiejszy). Okres dłuższy niż 10 lat ucinany do 120 miesięcy.");
        }

        // MAG-07: zmiana miesiąc do miesiąca (delta) i kafle KPI.
        private static void DoliczZmianeMiesieczna(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            // Takes the first grouping dimension with a time granularity as the month column.
            var czas = w.KolumnyWymiarow.FirstOrDefault(k => k.Granulacja != EGranulacja.Brak);
            // Uses the key column when one is defined, otherwise the column name.
            var kolCzasu = czas?.KolumnaKlucza ?? czas?.Nazwa;
            // Without a time dimension, month-end values from different months would be added
            // together.
            if (czas == null)
            {
                // Warns the user when no month grouping is present.
                w.Ostrzezenia.Add("Dodaj „Miesiąc” do grupowania — bez niego wartości z końców miesięcy sumują się i nic nie znaczą.");
                // Stops here, leaving the table and KPIs untouched.
                return;
            }
            // Runs only on a flat result that contains wartosc. With pivoting on, or without that
            // column, nothing is added.
            if (!w.Tabela.Columns.Contains("wartosc") || par.Przestawna != EPrzestawna.Brak) return;

            // The remaining dimension columns identify a series (for example one warehouse).
            // Deltas are computed within each series separately.
            var poza = w.KolumnyWymiarow.Where(k => k != czas).Select(k => k.KolumnaKlucza ?? k.Nazwa).ToList();
            // Decimal delta columns are added before rows are filled. Cells stay DBNull where no
            // earlier month exists.
            w.Tabela.Columns.Add("delta", typeof(decimal));
            // Percentage change column, filled only where the previous value is non-zero.
            w.Tabela.Columns.Add("delta_proc", typeof(decimal));
            // Last seen value per series key, compared ordinally.
            var poprzednie = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Skips rows whose month cell is not a DateTime. The rest are sorted ascending, so the
            // value stored for a key is always the previous month of that series.
            foreach (var r in w.Tabela.Rows.Cast<System.Data.DataRow>().Where(r => r[kolCzasu] is DateTime).OrderBy(r => (DateTime)r[kolCzasu]))
            {
                // Builds the series key from the non-time columns of this row.
                var klucz = Wspolne.KluczWiersza(r, poza);
                // DBNull values count as 0.
                var wart = Wartosc(r);
                // Holds the series' previous value when one exists.
                decimal poprz;
                // The first month of a series has no predecessor, so its delta cells stay empty.
                if (poprzednie.TryGetValue(klucz, out poprz))
                {
                    // Change from 1 000 to 1 200 gives 200.
                    r["delta"] = wart - poprz;
                    // Dividing by Math.Abs keeps the sign meaningful for negative values. From
                    // −200 to −100 gives 100 / 200 × 100 = 50 %. A previous value of 0 leaves the
                    // percentage empty.
                    if (poprz != 0) r["delta_proc"] = (wart - poprz) / Math.Abs(poprz) * 100m;
                }
                // Stores the current value as the previous one for the next row of this series.
                poprzednie[klucz] = wart;
            }
            // Registers display metadata for the new columns. Neither is summed.
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "delta", Naglowek = "Δ m/m", Format = EFormat.Kwota, Sumowanie = ESumowanie.Brak,
                Opis = "Zmiana wartości wobec poprzedniego miesiąca tego samego wiersza (magazynu, grupy); pusta w pierwszym miesiącu okresu." });
            // Percentage column metadata, likewise not summed.
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "delta_proc", Naglowek = "Δ m/m %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak,
                Opis = "Zmiana m/m w procentach poprzedniego miesiąca." });

            // Totals wartosc per month across all series, ordered by month, as the basis for the
            // tiles.
            var miesiace = w.Tabela.Rows.Cast<System.Data.DataRow>().Where(r => r[kolCzasu] is DateTime)
                .GroupBy(r => (DateTime)r[kolCzasu]).OrderBy(g => g.Key)
                .Select(g => new { Miesiac = g.Key, Suma = g.Sum(r => Wartosc(r)) }).ToList();
            // With no dated rows, the method returns before Clear, so the existing KPIs stay.
            if (miesiace.Count == 0) return;
            // Earliest month of the period.
            var pierwszy = miesiace[0];
            // Latest month of the period.
            var ostatni = miesiace[miesiace.Count - 1];
            // OrderByDescending is stable, so on equal totals the earliest month is chosen as the
            // maximum.
            var maks = miesiace.OrderByDescending(x => x.Suma).First();
            // Replaces any tiles produced earlier with the four computed here.
            w.Kpi.Clear();
            // The end-of-period tile carries the first month's total as Poprzednia, so the
            // comparison is against the start of the period.
            w.Kpi.Add(new Kpi { Id = "koniec", Nazwa = "Na koniec okresu (" + Mies(ostatni.Miesiac) + ")", Wartosc = ostatni.Suma, Poprzednia = pierwszy.Suma, Format = EFormat.Kwota, OpisPorownania = "początek okresu (" + Mies(pierwszy.Miesiac) + ")" });
            // Start-of-period total.
            w.Kpi.Add(new Kpi { Id = "poczatek", Nazwa = "Na początek okresu (" + Mies(pierwszy.Miesiac) + ")", Wartosc = pierwszy.Suma, Format = EFormat.Kwota });
            // Highest monthly total and the month it occurred in.
            w.Kpi.Add(new Kpi { Id = "maks", Nazwa = "Najwyższa wartość (" + Mies(maks.Miesiac) + ")", Wartosc = maks.Suma, Format = EFormat.Kwota });
            // Number of distinct months found in the result.
            w.Kpi.Add(new Kpi { Id = "miesiace", Nazwa = "Miesięcy w okresie", Wartosc = miesiace.Count, Format = EFormat.Liczba });
        }

        /// <summary>
        /// Reads wartosc as a decimal, with DBNull treated as 0. Invariant culture keeps the
        /// conversion independent of the machine's locale.
        /// </summary>
        private static decimal Wartosc(System.Data.DataRow r)
        {
            // Convert.ToDecimal throws if the cell holds a value that cannot be converted.
            return r["wartosc"] is DBNull ? 0m : Convert.ToDecimal(r["wartosc"], System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Formats a month as four-digit year, dash, two-digit month for tile captions.
        /// </summary>
        private static string Mies(DateTime d)
        {
            // Invariant culture keeps the output the same on every machine locale.
            return d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sets the Domyslna flag of one measure in one report. It must run after that report's
        /// measures are attached.
        /// </summary>
        private static void Ustaw(string raport, string miara, bool domyslna)
        {
            // Find returns null for an unknown measure id.
            var m = KatalogRaportow.Znajdz(raport).Miary.Find(x => x.Id == miara);
            // A missing measure is ignored without error, so a mistyped id changes nothing.
            if (m != null) m.Domyslna = domyslna;
        }
    }
}
