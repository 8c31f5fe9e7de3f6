/*
 * Defines the finance reports for aging of open receivables and payables and for payment
 * punctuality, as measures, dimensions and filters built from SQL fragments. The Miary, Wymiary
 * and Filtry methods yield definitions lazily. Their SQL uses the alias f for nz__Finanse columns,
 * w for the computed age or delay, k and d for the contractor and the document, and the joined
 * lookup aliases named in Wymaga. Konfiguruj attaches these sets to the catalogue entries FIN-01,
 * FIN-02 and FIN-03, found by id, and adds tiles, sorting, charts and drill-down. It also
 * registers DoliczDso, which appends company-wide KPIs to FIN-03 after its main query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>
    /// Obszar Finanse: wiekowanie należności i zobowiązań oraz terminowość płatności.
    /// </summary>
    public static class DefinicjeFinanse
    {
        /// <summary>
        /// Sort key for the age bucket, where w.wiek is days past the due date and zero or below
        /// counts as on time. Each WHEN is checked in order, so each bucket's lower bound is
        /// implied by the one before it. For example, wiek 10 fails &lt;= 7 and passes &lt;= 14,
        /// giving 3, and wiek -5 gives 1.
        /// </summary>
        public const string PrzedzialKlucz =
            "CASE WHEN w.wiek <= 0 THEN 1 WHEN w.wiek <= 7 THEN 2 WHEN w.wiek <= 14 THEN 3 " +
            "WHEN w.wiek <= 30 THEN 4 WHEN w.wiek <= 60 THEN 5 WHEN w.wiek <= 90 THEN 6 ELSE 7 END";

        /// <summary>
        /// Must keep the same thresholds as PrzedzialKlucz so that each key maps to exactly one
        /// label. The numeric prefixes make the labels sort in the same order as the keys.
        /// </summary>
        public const string PrzedzialEtykieta =
            "CASE WHEN w.wiek <= 0 THEN '1. w terminie' WHEN w.wiek <= 7 THEN '2. 1–7 dni' WHEN w.wiek <= 14 THEN '3. 8–14 dni' " +
            "WHEN w.wiek <= 30 THEN '4. 15–30 dni' WHEN w.wiek <= 60 THEN '5. 31–60 dni' WHEN w.wiek <= 90 THEN '6. 61–90 dni' " +
            "ELSE '7. ponad 90 dni' END";

        /// <summary>
        /// kto becomes the caption of the distinct-contractor count, so FIN-01 and FIN-02 can label
        /// it as debtors or creditors while sharing the same SQL.
        /// </summary>
        public static IEnumerable<Miara> MiaryAging(string kto)
        {
            // saldo is the denominator of udzial_przeterm and sr_wiek, so renaming its id breaks
            // their Przelicz links and the Kafle and SpadekDobry lists in Konfiguruj.
            yield return new Miara("saldo", "Saldo", "SUM(f.nzf_Wartosc)", EFormat.Kwota, ESumowanie.Suma, true,
                "Kwota pozostała do zapłaty w PLN (nzf_Wartosc).");
            // w_terminie and po_terminie split on wiek 0 with no overlap. On any row their sum
            // equals saldo.
            yield return new Miara("w_terminie", "W terminie", "SUM(CASE WHEN w.wiek <= 0 THEN f.nzf_Wartosc ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true,
                "Termin płatności jeszcze nie minął.");
            yield return new Miara("po_terminie", "Po terminie", "SUM(CASE WHEN w.wiek > 0 THEN f.nzf_Wartosc ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true,
                "Termin płatności minął (przeterminowane).");
            // The six overdue buckets match PrzedzialKlucz ranges 2–7 and together add up to
            // po_terminie. This relies on wiek being a whole number of days, since BETWEEN bounds
            // are inclusive.
            yield return new Miara("p1_7", "1–7 dni", "SUM(CASE WHEN w.wiek BETWEEN 1 AND 7 THEN f.nzf_Wartosc ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true);
            yield return new Miara("p8_14", "8–14 dni", "SUM(CASE WHEN w.wiek BETWEEN 8 AND 14 THEN f.nzf_Wartosc ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true);
            yield return new Miara("p15_30", "15–30 dni", "SUM(CASE WHEN w.wiek BETWEEN 15 AND 30 THEN f.nzf_Wartosc ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true);
            yield return new Miara("p31_60", "31–60 dni", "SUM(CASE WHEN w.wiek BETWEEN 31 AND 60 THEN f.nzf_Wartosc ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true);
            yield return new Miara("p61_90", "61–90 dni", "SUM(CASE WHEN w.wiek BETWEEN 61 AND 90 THEN f.nzf_Wartosc ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true);
            yield return new Miara("p90", "ponad 90 dni", "SUM(CASE WHEN w.wiek > 90 THEN f.nzf_Wartosc ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, true);
            // The CASE has no ELSE, so a zero balance yields NULL instead of a division by zero.
            // The total is marked Przelicz and linked to po_terminie and saldo, the numerator and
            // denominator of this SQL, instead of being summed. For example, 300 overdue of 1200
            // gives 25.
            yield return new Miara("udzial_przeterm", "Przeterminowane %",
                "CASE WHEN SUM(f.nzf_Wartosc) <> 0 THEN SUM(CASE WHEN w.wiek > 0 THEN f.nzf_Wartosc ELSE 0 END) / SUM(f.nzf_Wartosc) * 100 END",
                EFormat.Procent, ESumowanie.Przelicz, true, "Po terminie / saldo × 100.")
                .Przelicz("po_terminie", "saldo");
            yield return new Miara("dokumenty", "Rozrachunki", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, true, "Liczba otwartych rozrachunków (dokumentów).");
            // Marked ESumowanie.Brak because distinct counts cannot be added across groups: one
            // contractor with documents in two buckets would be counted twice.
            yield return new Miara("dluznicy", kto, "COUNT(DISTINCT f.nzf_IdObiektu)", EFormat.Liczba, ESumowanie.Brak, true);
            yield return new Miara("najstarsza", "Najstarsza (dni po terminie)", "MAX(w.wiek)", EFormat.Dni, ESumowanie.Max, true,
                "Największa liczba dni po terminie w grupie.");
            // Amount-weighted mean age. For example, 100 at 10 days and 300 at -2 days gives (1000
            // - 600) / 400 = 1. It returns NULL on a zero balance and is linked through Przelicz
            // to wiek_kw and saldo.
            yield return new Miara("sr_wiek", "Średni wiek (dni, ważony)",
                "CASE WHEN SUM(f.nzf_Wartosc) <> 0 THEN SUM(w.wiek * f.nzf_Wartosc) / SUM(f.nzf_Wartosc) END",
                EFormat.Dni, ESumowanie.Przelicz, false, "Średnia liczba dni po terminie ważona kwotą (ujemna = średnio przed terminem).")
                .Przelicz("wiek_kw", "saldo");
            // Helper numerator for sr_wiek. It is not shown by default but must stay in the set,
            // because the Przelicz link refers to it by id.
            yield return new Miara("wiek_kw", "Σ dni × kwota", "SUM(w.wiek * f.nzf_Wartosc)", EFormat.Liczba, ESumowanie.Suma, false);
        }

        /// <summary>
        /// kto is the caption of the contractor dimension. The two aging reports share every other
        /// dimension.
        /// </summary>
        public static IEnumerable<Wymiar> WymiaryRozrachunku(string kto)
        {
            // Uses the shared bucket constants, so the grouping key and the label stay consistent
            // with the bucket measures.
            yield return new Wymiar("przedzial", "Przedział wieku", PrzedzialKlucz, PrzedzialEtykieta, EGranulacja.Brak)
                .ZOpisem("Dni po terminie płatności (stan na dziś): w terminie, 1–7, 8–14, 15–30, 31–60, 61–90, ponad 90.", false);
            // Groups by contractor id and shows the address name, or '(brak)' when the joined
            // address has no name. Wymaga names the aliases that the expressions refer to.
            yield return new Wymiar("kontrahent", kto, "k.kh_Id", "ISNULL(ak.adr_Nazwa, '(brak)')", EGranulacja.Brak).Wymaga("ak");
            yield return new Wymiar("grupakh", "Grupa kontrahentów", "k.kh_IdGrupa", "gk.grk_Nazwa", EGranulacja.Brak).Wymaga("gk");
            yield return new Wymiar("cechakh", "Cecha kontrahenta", "ckh.ckh_Id", "ckh.ckh_Nazwa", EGranulacja.Brak).Wymaga("ckh")
                .ZOpisem("Kontrahent z kilkoma cechami liczy się w każdej z nich.", true);
            // Joins first and last name, trims them, and turns an empty result into NULL through
            // NULLIF, so a guardian without a name shows '(brak)'. Grouping stays on the id.
            yield return new Wymiar("opiekun", "Opiekun klienta", "k.kh_IdOpiekun",
                "ISNULL(NULLIF(RTRIM(LTRIM(ISNULL(op.uz_Imie, '') + ' ' + ISNULL(op.uz_Nazwisko, ''))), ''), '(brak)')", EGranulacja.Brak).Wymaga("op");
            yield return new Wymiar("wystawil", "Handlowiec (wystawił dokument)", "d.dok_Wystawil", "d.dok_Wystawil", EGranulacja.Brak);
            yield return new Wymiar("operator", "Operator dokumentu", "d.dok_PersonelId", "ISNULL(NULLIF(RTRIM(LTRIM(ISNULL(u.uz_Imie, '') + ' ' + ISNULL(u.uz_Nazwisko, ''))), ''), '(brak)')", EGranulacja.Brak).Wymaga("u");
            yield return new Wymiar("magazyn", "Magazyn dokumentu", "d.dok_MagId", "m.mag_Nazwa", EGranulacja.Brak).Wymaga("m");
            yield return new Wymiar("wojewodztwo", "Województwo", "ak.adr_IdWojewodztwo", "woj.woj_Nazwa", EGranulacja.Brak).Wymaga("ak", "woj");
            yield return new Wymiar("branza", "Branża", "k.kh_IdBranza", "bra.bra_Nazwa", EGranulacja.Brak).Wymaga("bra");
            yield return new Wymiar("region", "Region", "k.kh_IdRegion", "reg.reg_Nazwa", EGranulacja.Brak).Wymaga("reg");
            yield return new Wymiar("waluta", "Waluta", "f.nzf_IdWaluty", "f.nzf_IdWaluty", EGranulacja.Brak);
            // NULL Podtyp is treated as 1 in both the key and the label. This matches the rodzaj
            // filter, so grouping and filtering agree on uncategorised rows.
            yield return new Wymiar("rodzaj", "Rodzaj należności / zobowiązania", "ISNULL(f.nzf_Podtyp, 1)",
                "CASE ISNULL(f.nzf_Podtyp, 1) WHEN 1 THEN 'wobec kontrahenta' WHEN 4 THEN 'karta (centrum kart)' WHEN 5 THEN 'kredyt ratalny' WHEN 6 THEN 'cesja' WHEN 7 THEN 'szybka płatność' ELSE 'inny' END", EGranulacja.Brak);
            // Reduces nzf_Korekta to 0 or 1, with NULL and any value other than 1 becoming 0. The
            // korekta filter uses the same expression, and its 0/1 positions match.
            yield return new Wymiar("korekta", "Z korekty", "CASE WHEN ISNULL(f.nzf_Korekta, 0) = 1 THEN 1 ELSE 0 END",
                "CASE WHEN ISNULL(f.nzf_Korekta, 0) = 1 THEN 'z korekty (KFS/KFZ)' ELSE 'z dokumentu' END", EGranulacja.Brak)
                .ZOpisem("Rozrachunek powstały z korekty faktury (np. KFS = zwrot dla klienta) albo ze zwykłego dokumentu.", false);
            // Date dimensions pass no label expression; the granulation value selects month or
            // week bucketing of the due date.
            yield return new Wymiar("termin_m", "Miesiąc terminu płatności", "f.nzf_TerminPlatnosci", null, EGranulacja.Miesiac);
            yield return new Wymiar("termin_t", "Tydzień terminu płatności", "f.nzf_TerminPlatnosci", null, EGranulacja.Tydzien);
        }

        /// <summary>
        /// Filter conditions are SQL templates: {in} marks where a list of chosen values goes and
        /// {p} where a typed value goes. Wymaga names the aliases the condition needs.
        /// </summary>
        public static IEnumerable<DefinicjaFiltru> FiltryRozrachunku()
        {
            // rodzaj rozrachunku (nz__Finanse NZF_Podtyp): 1 = wobec kontrahenta, 4 = karta (centrum kart), 5 = kredyt ratalny, 6 = cesja, 7 = szybka płatność
            yield return new DefinicjaFiltru("rodzaj", "Rodzaj należności / zobowiązania", ESlownik.Brak, "ISNULL(f.nzf_Podtyp, 1) IN ({in})") { Pozycje = SlownikiPodmiotu.RodzajeRozrachunku }
                .ZOpisem("Domyślnie wszystkie rodzaje — jak „Podliczenie finansów na dzień” w Subiekcie. Płatności kartą to należności od centrum kart, kredyt ratalny — od instytucji kredytowej; do windykacji klientów zostaw tylko „wobec kontrahenta”.");
            // The same {p} appears twice, so one typed value is matched against both the name and
            // the tax id.
            yield return new DefinicjaFiltru("kontrahent_txt", "Kontrahent (nazwa/NIP)", ETypFiltru.Tekst, "(ak.adr_Nazwa LIKE {p} OR ak.adr_NIP LIKE {p})").Wymaga("ak");
            yield return new DefinicjaFiltru("grupakh", "Grupa kontrahentów", ESlownik.GrupyKontrahentow, "k.kh_IdGrupa IN ({in})");
            // Uses EXISTS instead of a join, so a contractor with several matching features still
            // yields each finance row once and sums stay correct.
            yield return new DefinicjaFiltru("cechakh", "Cecha kontrahenta", ESlownik.CechyKontrahentow, "EXISTS (SELECT 1 FROM dbo.kh_CechaKh cf WHERE cf.ck_IdKhnt = k.kh_Id AND cf.ck_IdCecha IN ({in}))");
            yield return new DefinicjaFiltru("opiekun", "Opiekun klienta", ESlownik.Opiekunowie, "k.kh_IdOpiekun IN ({in})");
            yield return new DefinicjaFiltru("wojewodztwo", "Województwo", ESlownik.Wojewodztwa, "ak.adr_IdWojewodztwo IN ({in})").Wymaga("ak");
            yield return new DefinicjaFiltru("magazyn", "Magazyn dokumentu", ESlownik.Magazyny, "d.dok_MagId IN ({in})");
            yield return new DefinicjaFiltru("operator", "Operator dokumentu", ESlownik.Uzytkownicy, "d.dok_PersonelId IN ({in})");
            yield return new DefinicjaFiltru("waluta", "Waluta", ESlownik.Waluty, "f.nzf_IdWaluty IN ({in})").Tekstowy();
            // The positions are given inline with keys "0" and "1", which must match the CASE
            // output used in the korekta dimension.
            yield return new DefinicjaFiltru("korekta", "Z korekty", ESlownik.Brak, "CASE WHEN ISNULL(f.nzf_Korekta, 0) = 1 THEN 1 ELSE 0 END IN ({in})")
            { Pozycje = new List<PozycjaSlownika> { new PozycjaSlownika("0", "z dokumentu"), new PozycjaSlownika("1", "z korekty (KFS/KFZ)") } }
                .ZOpisem("Domyślnie oba rodzaje — jak „Podliczenie finansów na dzień”. Wybierz „z dokumentu”, gdy chcesz pominąć zwroty z korekt.");
            // A switch with default "0", meaning off; its condition keeps only rows with wiek
            // above zero.
            yield return new DefinicjaFiltru("tylko_po_terminie", "Tylko po terminie", ETypFiltru.Przelacznik, "w.wiek > 0", "0");
            yield return new DefinicjaFiltru("min_kwota", "Minimalna kwota (PLN)", ETypFiltru.Liczba, "f.nzf_Wartosc >= {p}", "0");
        }

        /// <summary>
        /// Measures for the payments source, where w.kwota is the paid amount and w.opoznienie the
        /// days between the due date and the payment.
        /// </summary>
        public static IEnumerable<Miara> MiarySplat()
        {
            yield return new Miara("splaty", "Spłaty", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, true, "Liczba rozliczeń spłat należności w okresie (data spłaty).");
            yield return new Miara("kwota", "Kwota spłat (PLN)", "SUM(w.kwota)", EFormat.Kwota, ESumowanie.Suma, true);
            // A weighted delay that returns NULL when the total paid is zero. It is linked to
            // op_kw and kwota so totals are recomputed from sums. For example, 1000 paid 10 days
            // late and 1000 paid 2 days early gives (10000 - 2000) / 2000 = 4.
            yield return new Miara("sr_opoznienie", "Średnie opóźnienie (dni, ważone)",
                "CASE WHEN SUM(w.kwota) <> 0 THEN SUM(w.opoznienie * w.kwota) / SUM(w.kwota) END",
                EFormat.Dni, ESumowanie.Przelicz, true, "Σ (dni po terminie × kwota) / Σ kwota; ujemne = przed terminem.")
                .Przelicz("op_kw", "kwota");
            yield return new Miara("op_kw", "Σ dni × kwota", "SUM(w.opoznienie * w.kwota)", EFormat.Liczba, ESumowanie.Suma, false);
            yield return new Miara("max_opoznienie", "Maks. opóźnienie (dni)", "MAX(w.opoznienie)", EFormat.Dni, ESumowanie.Max, true);
            yield return new Miara("po_terminie_n", "Spłaty po terminie", "SUM(CASE WHEN w.opoznienie > 0 THEN 1 ELSE 0 END)", EFormat.Liczba, ESumowanie.Suma, true);
            yield return new Miara("po_terminie_kw", "Kwota po terminie", "SUM(CASE WHEN w.opoznienie > 0 THEN w.kwota ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, false);
            // Multiplies by 100.0 so the integer count ratio is not truncated, and checks COUNT(*)
            // before dividing. For example, 3 late out of 12 gives 25.0.
            yield return new Miara("po_terminie_proc", "Po terminie %",
                "CASE WHEN COUNT(*) > 0 THEN SUM(CASE WHEN w.opoznienie > 0 THEN 1 ELSE 0 END) * 100.0 / COUNT(*) END",
                EFormat.Procent, ESumowanie.Przelicz, true, "Udział spłat po terminie w liczbie spłat.").Przelicz("po_terminie_n", "splaty");
            // Checks SUM(w.kwota) = 0 first to avoid dividing by zero, then grades the weighted
            // delay. For example, 5 days gives 'B — do 7 dni' and 31 gives 'D — ponad 30 dni'. The
            // grade cannot be summed, so it uses Brak.
            yield return new Miara("scoring", "Scoring",
                "CASE WHEN SUM(w.kwota) = 0 THEN '' WHEN SUM(w.opoznienie * w.kwota) / SUM(w.kwota) <= 0 THEN 'A — w terminie' WHEN SUM(w.opoznienie * w.kwota) / SUM(w.kwota) <= 7 THEN 'B — do 7 dni' WHEN SUM(w.opoznienie * w.kwota) / SUM(w.kwota) <= 30 THEN 'C — do 30 dni' ELSE 'D — ponad 30 dni' END",
                EFormat.Tekst, ESumowanie.Brak, true, "A ≤ 0 dni, B ≤ 7, C ≤ 30, D > 30 (średnie opóźnienie ważone kwotą).");
            // Uses the same thresholds as scoring, so each grade A–D maps to one recommendation.
            // Any threshold change must be made in both expressions.
            yield return new Miara("rekomendacja", "Rekomendacja",
                "CASE WHEN SUM(w.kwota) = 0 THEN '' WHEN SUM(w.opoznienie * w.kwota) / SUM(w.kwota) <= 0 THEN 'można wydłużyć termin / podnieść limit' WHEN SUM(w.opoznienie * w.kwota) / SUM(w.kwota) <= 7 THEN 'bez zmian' WHEN SUM(w.opoznienie * w.kwota) / SUM(w.kwota) <= 30 THEN 'skróć termin, przypominaj przed terminem' ELSE 'przedpłata lub gotówka' END",
                EFormat.Tekst, ESumowanie.Brak, true);
            yield return new Miara("dluznicy", "Klienci", "COUNT(DISTINCT f.nzf_IdObiektu)", EFormat.Liczba, ESumowanie.Brak, false);
        }

        /// <summary>
        /// The payments dimensions reuse the contractor-related expressions from the aging set,
        /// without the age bucket.
        /// </summary>
        public static IEnumerable<Wymiar> WymiarySplat(string kto)
        {
            yield return new Wymiar("kontrahent", kto, "k.kh_Id", "ISNULL(ak.adr_Nazwa, '(brak)')", EGranulacja.Brak).Wymaga("ak");
            yield return new Wymiar("grupakh", "Grupa kontrahentów", "k.kh_IdGrupa", "gk.grk_Nazwa", EGranulacja.Brak).Wymaga("gk");
            yield return new Wymiar("opiekun", "Opiekun klienta", "k.kh_IdOpiekun",
                "ISNULL(NULLIF(RTRIM(LTRIM(ISNULL(op.uz_Imie, '') + ' ' + ISNULL(op.uz_Nazwisko, ''))), ''), '(brak)')", EGranulacja.Brak).Wymaga("op");
            yield return new Wymiar("wystawil", "Handlowiec (wystawił dokument)", "d.dok_Wystawil", "d.dok_Wystawil", EGranulacja.Brak);
            yield return new Wymiar("wojewodztwo", "Województwo", "ak.adr_IdWojewodztwo", "woj.woj_Nazwa", EGranulacja.Brak).Wymaga("ak", "woj");
            // Its own five delay buckets are coarser than the aging ones: 8–30 is a single bucket
            // here. The key and label CASEs must keep the same thresholds.
            yield return new Wymiar("przedzial", "Przedział opóźnienia",
                "CASE WHEN w.opoznienie <= 0 THEN 1 WHEN w.opoznienie <= 7 THEN 2 WHEN w.opoznienie <= 30 THEN 3 WHEN w.opoznienie <= 60 THEN 4 ELSE 5 END",
                "CASE WHEN w.opoznienie <= 0 THEN '1. w terminie' WHEN w.opoznienie <= 7 THEN '2. 1–7 dni' WHEN w.opoznienie <= 30 THEN '3. 8–30 dni' WHEN w.opoznienie <= 60 THEN '4. 31–60 dni' ELSE '5. ponad 60 dni' END",
                EGranulacja.Brak);
            // {data} is a placeholder rather than a column, so the payment-date column is supplied
            // where this template is used, and the granulation picks month, quarter or year.
            yield return new Wymiar("miesiac", "Miesiąc spłaty", "{data}", null, EGranulacja.Miesiac);
            yield return new Wymiar("kwartal", "Kwartał spłaty", "{data}", null, EGranulacja.Kwartal);
            yield return new Wymiar("rok", "Rok spłaty", "{data}", null, EGranulacja.Rok);
        }

        /// <summary>
        /// Filters for the payments report; sp is the alias of the payment-settlement row that
        /// bez_auto reads.
        /// </summary>
        public static IEnumerable<DefinicjaFiltru> FiltrySplat()
        {
            yield return new DefinicjaFiltru("kontrahent_txt", "Kontrahent (nazwa/NIP)", ETypFiltru.Tekst, "(ak.adr_Nazwa LIKE {p} OR ak.adr_NIP LIKE {p})").Wymaga("ak");
            yield return new DefinicjaFiltru("grupakh", "Grupa kontrahentów", ESlownik.GrupyKontrahentow, "k.kh_IdGrupa IN ({in})");
            yield return new DefinicjaFiltru("opiekun", "Opiekun klienta", ESlownik.Opiekunowie, "k.kh_IdOpiekun IN ({in})");
            // When switched on, this excludes settlements flagged nzs_Auto. NULL is treated as not
            // automatic, so such rows stay.
            yield return new DefinicjaFiltru("bez_auto", "Bez rozliczonych przy wystawieniu (gotówka/karta)", ETypFiltru.Przelacznik, "ISNULL(sp.nzs_Auto, 0) = 0", "0")
                .ZOpisem("Spłaty automatyczne przy wystawianiu dokumentu (zapłata gotówką/kartą) zawsze są „w terminie” i zawyżają scoring.");
            yield return new DefinicjaFiltru("min_kwota", "Minimalna kwota spłaty", ETypFiltru.Liczba, "w.kwota >= {p}", "0");
        }

        /// <summary>
        /// Builds the finance catalogue entries by chaining setters on the objects returned by
        /// KatalogRaportow.Znajdz. Every id passed to Kafle, SortujPo, Domyslnie and SpadekDobry
        /// must be a measure or dimension id yielded above.
        /// </summary>
        public static void Konfiguruj()
        {
            // FIN-01 fixes typRoz to 39 and labels the count and contractor as debtors. The
            // SpadekDobry list names measures where a fall is an improvement.
            KatalogRaportow.Znajdz("FIN-01").Agregat(Zrodla.Rozrachunki).Staly("typRoz", 39)
                .Miary_(MiaryAging("Dłużnicy")).Wymiary_(WymiaryRozrachunku("Kontrahent (dłużnik)")).Filtry_(FiltryRozrachunku()).Domyslnie("kontrahent").SortujPo("po_terminie")
                .Kafle("saldo", "po_terminie", "udzial_przeterm", "dluznicy")
                .SpadekDobry("saldo", "po_terminie", "udzial_przeterm", "najstarsza", "p1_7", "p8_14", "p15_30", "p31_60", "p61_90", "p90", "sr_wiek", "dokumenty", "dluznicy")
                .Wykres(EWykres.SlupkiPoziome).Drazenie_(EDrazenie.Rozrachunki)
                .Objasnij("Struktura wiekowa (aging) dzieli otwarte należności według liczby dni po terminie płatności — stan na dziś, z rozrachunków Subiekta (nz__Finanse, należności z pozostałą kwotą). Saldo obejmuje wszystkie rodzaje należności, jak „Podliczenie finansów na dzień”: od klientów, od centrum kart (płatności kartą) i od instytucji kredytowej (raty) — grupuj „Rodzaj należności” albo w filtrze zostaw tylko „wobec kontrahenta”, gdy chcesz listę do windykacji. Im dalej w prawo (61–90, ponad 90 dni), tym mniejsza szansa odzyskania pieniędzy: co zrobić — należności 1–14 dni to zwykle opóźnienie w księgowaniu (przypomnienie), 15–60 dni wymaga telefonu i wstrzymania odroczonych terminów, ponad 90 dni to sprawa do windykacji. Dwuklik na wierszu pokazuje dokumenty, z których policzono kwotę.");
            // FIN-02 fixes typRoz to 40 and adds the schedule measures. Its tiles do_7 and
            // ten_miesiac exist only because of that second Miary_ call.
            KatalogRaportow.Znajdz("FIN-02").Agregat(Zrodla.Rozrachunki).Staly("typRoz", 40)
                .Miary_(MiaryAging("Wierzyciele")).Miary_(MiaryHarmonogramu())
                .Wymiary_(WymiaryRozrachunku("Kontrahent (wierzyciel)")).Filtry_(FiltryRozrachunku()).Domyslnie("kontrahent").SortujPo("po_terminie")
                .Kafle("saldo", "po_terminie", "do_7", "ten_miesiac")
                .SpadekDobry("saldo", "po_terminie", "udzial_przeterm", "najstarsza", "p1_7", "p8_14", "p15_30", "p31_60", "p61_90", "p90", "sr_wiek", "dokumenty", "dluznicy", "do_7", "do_30", "ten_tydzien", "ten_miesiac")
                .Wykres(EWykres.SlupkiPoziome).Drazenie_(EDrazenie.Rozrachunki)
                .Objasnij("Ile i komu musimy zapłacić: otwarte zobowiązania (nz__Finanse typ 40, także z korekt sprzedaży KFS — jak „Podliczenie finansów na dzień”; grupuj „Z korekty”, żeby je odróżnić) z podziałem na dni po terminie oraz harmonogram: „do 7 dni” i „do 30 dni” = termin mija w tym oknie (bez przeterminowanych), „ten tydzień” / „ten miesiąc” = termin w bieżącym tygodniu (pon.–niedz.) lub miesiącu, także już po terminie. Kalendarz płatności: grupuj „Tydzień terminu płatności” — wykres pokazuje, ile gotówki potrzeba w kolejnych tygodniach. Dwuklik → dokumenty i spłaty.");
            // Runs after the FIN-02 chain and looks the entry up again to hide the four middle
            // buckets by default. It must stay below the Miary_ calls, or there are no measures to
            // change.
            foreach (var m in KatalogRaportow.Znajdz("FIN-02").Miary)
                if (m.Id == "p8_14" || m.Id == "p15_30" || m.Id == "p31_60" || m.Id == "p61_90") m.Domyslna = false;

            // FIN-03 defaults to a monthly trend over the last 365 days. Potem registers
            // DoliczDso, whose signature matches the post-step it is passed to.
            KatalogRaportow.Znajdz("FIN-03").Agregat(Zrodla.Splaty)
                .Miary_(MiarySplat()).Wymiary_(WymiarySplat("Klient")).Filtry_(FiltrySplat()).Domyslnie("miesiac")
                .Kafle("kwota", "sr_opoznienie", "po_terminie_proc", "max_opoznienie")
                .SpadekDobry("sr_opoznienie", "po_terminie_proc", "max_opoznienie", "po_terminie_n", "po_terminie_kw")
                .Wykres(EWykres.Linia).Drazenie_(EDrazenie.Splaty).Okres(EPresetOkresu.Ostatnie365Dni).Potem(DoliczDso)
                .Objasnij("Terminowość liczona ze spłat należności zaksięgowanych w okresie: opóźnienie = data spłaty − termin płatności (ujemne = klient zapłacił przed terminem), średnia ważona kwotą. Trend miesięczny pokazuje, czy klienci płacą coraz później; grupuj „Klient” dla scoringu A/B/C/D i rankingu najgorzej płacących. DSO (Days Sales Outstanding) = ile dni średnio czekamy na pieniądze: otwarte należności dziś / sprzedaż brutto ostatnich 365 dni × 365 — liczone dla całej firmy, niezależnie od filtrów. Kafle „na dziś” obejmują też niezapłacone dokumenty (opóźnienie otwarte, liczone do dziś), których w tabeli spłat nie ma. Co zrobić: klienci C/D → krótszy termin, przypomnienie przed terminem, przedpłata; DSO rosnące miesiąc do miesiąca → przegląd limitów kredytowych (raport „Należności i limity”).");
        }

        // ----- harmonogram płatności -----

        /// <summary>Miary harmonogramu: kwoty, których termin płatności mieści się w danym oknie czasowym.</summary>
        public static IEnumerable<Miara> MiaryHarmonogramu()
        {
            // With wiek as days past due, the range -7 to 0 means due today or within the next 7
            // days. Overdue rows are excluded, so this is not a subset of po_terminie.
            yield return new Miara("do_7", "Do zapłaty w 7 dni",
                "SUM(CASE WHEN w.wiek BETWEEN -7 AND 0 THEN f.nzf_Wartosc ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Termin płatności w ciągu najbliższych 7 dni (bez przeterminowanych).");
            // Contains do_7, since -30..0 includes -7..0, so the two values must not be added
            // together.
            yield return new Miara("do_30", "Do zapłaty w 30 dni",
                "SUM(CASE WHEN w.wiek BETWEEN -30 AND 0 THEN f.nzf_Wartosc ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Termin płatności w ciągu najbliższych 30 dni (bez przeterminowanych).");
            // The SQL expression from SqlWspolne.Okres for the week of @dzis is the inclusive
            // start. Start plus 7 days is the exclusive end, so time-of-day values on the last day
            // still fall inside.
            string tydzDo = SqlWspolne.Okres(EGranulacja.Tydzien, "@dzis");
            yield return new Miara("ten_tydzien", "Ten tydzień",
                "SUM(CASE WHEN f.nzf_TerminPlatnosci >= " + tydzDo + " AND f.nzf_TerminPlatnosci < DATEADD(day, 7, " + tydzDo + ") THEN f.nzf_Wartosc ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, false, "Termin w bieżącym tygodniu (poniedziałek–niedziela), także już minione dni.");
            // DATEDIFF(month, 0, @dzis) counts months from day zero, and adding them back gives
            // the first day of the current month. The same with +1 gives the first day of the next
            // month, used as an exclusive upper bound.
            yield return new Miara("ten_miesiac", "Ten miesiąc",
                "SUM(CASE WHEN f.nzf_TerminPlatnosci >= DATEADD(month, DATEDIFF(month, 0, @dzis), 0) AND f.nzf_TerminPlatnosci < DATEADD(month, DATEDIFF(month, 0, @dzis) + 1, 0) THEN f.nzf_Wartosc ELSE 0 END)",
                EFormat.Kwota, ESumowanie.Suma, true, "Termin w bieżącym miesiącu kalendarzowym, także już minione dni.");
        }

        /// <summary>Doklejenie KPI: DSO, całkowite otwarte należności i opóźnienie otwarte — liczone na bieżąco
        /// (stan na dziś) dla całej firmy, bez filtrów raportu.</summary>
        public static void DoliczDso(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            // Both queries take parameters from ctx.Dzis, and od365 lies exactly 365 days earlier,
            // so the DSO window matches the × 365 factor.
            var p = new Dictionary<string, object> { ["dzis"] = ctx.Dzis, ["od365"] = ctx.Dzis.AddDays(-365) };
            // Ignores report filters on purpose, per its summary, and reads nz__Finanse directly
            // with the same type 39 used by FIN-01. An aggregate without GROUP BY returns one row,
            // so Rows[0] exists. sr_po divides by NULLIF(..., 0), giving NULL instead of an error
            // when nothing is overdue.
            DataRow dok = ctx.Wykonaj(
                "SELECT ISNULL(SUM(nzf_Wartosc), 0) AS saldo, " +
                "ISNULL(SUM(CASE WHEN nzf_TerminPlatnosci < @dzis THEN nzf_Wartosc ELSE 0 END), 0) AS po, " +
                "SUM(CASE WHEN nzf_TerminPlatnosci < @dzis THEN DATEDIFF(day, nzf_TerminPlatnosci, @dzis) * nzf_Wartosc ELSE 0 END) " +
                "/ NULLIF(SUM(CASE WHEN nzf_TerminPlatnosci < @dzis THEN nzf_Wartosc ELSE 0 END), 0) AS sr_po " +
                "FROM dbo.nz__Finanse WHERE nzf_Typ = 39 AND nzf_TypObiektu = 1 AND nzf_WartoscWaluta > 0 AND ISNULL(nzf_Status, 1) <>2", p, ct).Rows[0];
            // Gross sales for the window. Documents of type 14 are multiplied by -1 and reduce the
            // total. The upper bound is the day after dzis, exclusive, so documents timed later
            // today are included.
            DataRow bru = ctx.Wykonaj(
                "SELECT ISNULL(SUM(dok_WartBrutto * CASE WHEN dok_Typ = 14 THEN -1 ELSE 1 END), 0) AS brutto FROM dbo.dok__Dokument " +
                "WHERE dok_Status = 1 AND ((dok_Typ = 2 AND dok_Podtyp IN (0, 2, 5)) OR dok_Typ IN (21, 4, 62) " +
                "OR (dok_Typ = 14 AND dok_Podtyp IN (0, 1))) " +
                "AND dok_DataWyst >= @od365 AND dok_DataWyst < DATEADD(day, 1, @dzis)", p, ct).Rows[0];
            // The ISNULL wrappers in the SQL keep saldo, po and brutto from being DBNull, so
            // Convert.ToDecimal can be called directly.
            decimal saldo = Convert.ToDecimal(dok["saldo"]);
            decimal po = Convert.ToDecimal(dok["po"]);
            decimal brutto = Convert.ToDecimal(bru["brutto"]);
            // DSO equals the open balance over the yearly gross, times 365, rounded to one
            // decimal. For example, 50000 / 365000 × 365 = 50.0. When gross is zero or negative,
            // it stays null and the KPI description says so.
            decimal? dso = brutto > 0 ? Math.Round(saldo / brutto * 365m, 1) : (decimal?)null;
            w.Kpi.Add(new Kpi
            {
                Id = "dso",
                Nazwa = "DSO (dni, na dziś)",
                Wartosc = dso,
                Format = EFormat.Dni,
                WzrostDobry = false,
                Opis = "Otwarte należności / sprzedaż brutto ostatnich 365 dni × 365 — dla całej firmy" + (dso == null ? " (brak sprzedaży w ostatnich 365 dniach)" : "") + "."
            });
            w.Kpi.Add(new Kpi { Id = "nal_otw", Nazwa = "Należności otwarte (dziś)", Wartosc = saldo, Format = EFormat.Kwota, WzrostDobry = false,
                Opis = "Cała firma, wszystkie rodzaje należności (kontrahent, karta, raty) — jak „Podliczenie finansów na dzień”." });
            w.Kpi.Add(new Kpi { Id = "nal_po", Nazwa = "Otwarte po terminie (dziś)", Wartosc = po, Format = EFormat.Kwota, WzrostDobry = false });
            // sr_po is DBNull when nothing is overdue, so the KPI value becomes null. Otherwise it
            // is rounded to whole days.
            w.Kpi.Add(new Kpi { Id = "nal_sr", Nazwa = "Śr. opóźnienie otwartych (dni)",
                Wartosc = dok["sr_po"] is DBNull ? (decimal?)null : Math.Round(Convert.ToDecimal(dok["sr_po"]), 0),
                Format = EFormat.Dni, WzrostDobry = false, Opis = "Dni po terminie niezapłaconych należności, ważone kwotą (opóźnienie otwarte, liczone do dziś)." });
        }
    }
}
