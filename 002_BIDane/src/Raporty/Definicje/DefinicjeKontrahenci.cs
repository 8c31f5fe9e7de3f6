/*
 * Configures the customer reports in the report catalog and implements the customer reports that
 * are computed in code rather than by a single query. Konfiguruj looks up each report id in
 * KatalogRaportow and fills it through fluent calls: data source, measures, dimensions, filters,
 * defaults, tiles, chart and explanation. Rfm and Churn clone the caller's parameters and run an
 * aggregate on a helper definition that is built once and cached in a static field. They then
 * score and classify the rows in C# and return a newly shaped result. KartaKlienta resolves one
 * customer and fills a flat section/item table from a series of direct SQL queries. It reuses Rfm
 * and Churn, through EtykietyKlienta, to label that customer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using BI.Dane.Raporty;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>Raporty kontrahentów (KH-01…KH-18): definicje oraz raporty specjalne (RFM, churn, karta klienta).</summary>
    public static class DefinicjeKontrahenci
    {
        /// <summary>
        /// WHERE fragment that picks the sales documents counted in direct SQL, by status, type and
        /// subtype. It expects the document table under the alias d. Its outer parentheses keep the
        /// inner ORs grouped when it is ANDed with payer and date conditions. Because it is a
        /// const, it can be concatenated into other const strings, as in OstatnioKupowane.
        /// </summary>
        private const string SprzedazWhere =
            "d.dok_Status = 1 AND ((d.dok_Typ = 2 AND (d.dok_Podtyp IN (0, 2, 5) OR (d.dok_Podtyp = 3 AND d.dok_StatusEx = 1))) OR d.dok_Typ IN (4, 62) OR (d.dok_Typ IN (6, 67) AND d.dok_Podtyp IN (0, 1)) OR (d.dok_Typ = 21 AND d.dok_Podtyp IN (0, 1, 2, 3)) OR (d.dok_Typ = 14 AND d.dok_Podtyp IN (0, 1)))";

        /// <summary>
        /// Helper definition for Rfm, created on the first RfmDef call and then reused for every
        /// later call.
        /// </summary>
        private static DefinicjaRaportu _rfmDef;
        /// <summary>
        /// Helper definition for Churn, created on the first ChurnDef call and then reused.
        /// </summary>
        private static DefinicjaRaportu _churnDef;

        // ------------------------------------------------------------------ audyt kartoteki kontrahentów (KH-17)

        /// <summary>Liczba problemów jednego kontrahenta (do filtra i sortowania).</summary>
        private const string AudytKhFlagi =
            "CASE WHEN k.kh_Osoba = 0 AND ISNULL(ak.adr_NIP, '') = '' THEN 1 ELSE 0 END" +
            " + CASE WHEN ISNULL(dupl_nip.n, 0) > 1 THEN 1 ELSE 0 END" +
            " + CASE WHEN ISNULL(k.kh_EMail, '') = '' THEN 1 ELSE 0 END" +
            " + CASE WHEN k.kh_IdGrupa IS NULL THEN 1 ELSE 0 END" +
            " + CASE WHEN k.kh_IdOpiekun IS NULL THEN 1 ELSE 0 END" +
            " + CASE WHEN k.kh_Zablokowany = 1 AND ISNULL(nal.saldo, 0) > 0 THEN 1 ELSE 0 END" +
            " + CASE WHEN obr.ostatni IS NOT NULL AND obr.ostatni < DATEADD(year, -2, @dzis) THEN 1 ELSE 0 END" +
            " + CASE WHEN ISNULL(ak.adr_IdPanstwo, 1) = 1 AND (ISNULL(ak.adr_Kod, '') NOT LIKE '[0-9][0-9]-[0-9][0-9][0-9]' OR ak.adr_IdWojewodztwo IS NULL) THEN 1 ELSE 0 END" +
            " + CASE WHEN k.kh_PlatOdroczone = 1 AND k.kh_IdFormaP IS NULL THEN 1 ELSE 0 END" +
            " + CASE WHEN k.kh_PlatOdroczone = 1 AND ISNULL(k.kh_MaxWartKred, 0) = 0 THEN 1 ELSE 0 END";

        /// <summary>
        /// Parenthesised form of the flag sum, so it stays one term when used as a column
        /// expression. Each CASE adds 0 or 1, so the result is between 0 and 10. For example, a
        /// company with no NIP and no e-mail scores 2.
        /// </summary>
        private const string AudytKhLiczba = "(" + AudytKhFlagi + ")";

        /// <summary>
        /// Builds the text list of problems from the same ten conditions as AudytKhFlagi, in the
        /// same order. Each condition that holds appends ", description", and STUFF(...,1,2,'')
        /// removes the leading comma and space. For example, "no e-mail" plus "no group" gives ",
        /// bez e-maila, bez grupy", which becomes "bez e-maila, bez grupy". A change to one
        /// condition has to be copied to AudytKhFlagi and to the matching single-issue filter, or
        /// the count and the text will disagree.
        /// </summary>
        private const string AudytKhOpis =
            "STUFF(CASE WHEN k.kh_Osoba = 0 AND ISNULL(ak.adr_NIP, '') = '' THEN ', firma bez NIP' ELSE '' END" +
            " + CASE WHEN ISNULL(dupl_nip.n, 0) > 1 THEN ', zdublowany NIP' ELSE '' END" +
            " + CASE WHEN ISNULL(k.kh_EMail, '') = '' THEN ', bez e-maila' ELSE '' END" +
            " + CASE WHEN k.kh_IdGrupa IS NULL THEN ', bez grupy' ELSE '' END" +
            " + CASE WHEN k.kh_IdOpiekun IS NULL THEN ', bez opiekuna' ELSE '' END" +
            " + CASE WHEN k.kh_Zablokowany = 1 AND ISNULL(nal.saldo, 0) > 0 THEN ', zablokowany z należnościami' ELSE '' END" +
            " + CASE WHEN obr.ostatni IS NOT NULL AND obr.ostatni < DATEADD(year, -2, @dzis) THEN ', nieaktywny ponad 2 lata' ELSE '' END" +
            " + CASE WHEN ISNULL(ak.adr_IdPanstwo, 1) = 1 AND (ISNULL(ak.adr_Kod, '') NOT LIKE '[0-9][0-9]-[0-9][0-9][0-9]' OR ak.adr_IdWojewodztwo IS NULL) THEN ', zły kod pocztowy lub brak województwa' ELSE '' END" +
            " + CASE WHEN k.kh_PlatOdroczone = 1 AND k.kh_IdFormaP IS NULL THEN ', płatność odroczona bez formy płatności' ELSE '' END" +
            " + CASE WHEN k.kh_PlatOdroczone = 1 AND ISNULL(k.kh_MaxWartKred, 0) = 0 THEN ', płatność odroczona bez limitu kredytu' ELSE '' END, 1, 2, '')";

        /// <summary>
        /// Payment-delay measure taken from the joined value opl.sr_opoznienie. Wrapping it in MAX
        /// lets a per-row joined value appear in a grouped query. Wymaga("opl") asks the query
        /// builder for that join. A new instance is created on each call, so KH-07 and KH-11 each
        /// hold their own object.
        /// </summary>
        private static Miara MiaraOpoznienia()
        {
            return new Miara("opoznienie", "Śr. opóźnienie płatności (dni)",
                "MAX(opl.sr_opoznienie)", EFormat.Dni, ESumowanie.Max, true,
                "Średnie opóźnienie spłat należności tego kontrahenta z ostatnich 365 dni, ważone kwotą (jak KH-12); ujemne = płaci przed terminem; puste = brak spłat.").Wymaga("opl");
        }

        /// <summary>
        /// Turns the same delay into a letter grade using the thresholds 0, 7 and 30 days;
        /// KartaKlienta uses the same thresholds. For example, a delay of -2 gives A, 5 gives B, 12
        /// gives C and 45 gives D. NULL, meaning no repayments, gives an empty string.
        /// </summary>
        private static Miara MiaraScoringu()
        {
            return new Miara("scoring", "Scoring płatniczy",
                "CASE WHEN MAX(opl.sr_opoznienie) IS NULL THEN '' WHEN MAX(opl.sr_opoznienie) <= 0 THEN 'A' WHEN MAX(opl.sr_opoznienie) <= 7 THEN 'B' WHEN MAX(opl.sr_opoznienie) <= 30 THEN 'C' ELSE 'D' END",
                EFormat.Tekst, ESumowanie.Brak, true,
                "A ≤ 0 dni, B ≤ 7, C ≤ 30, D > 30 (średnie opóźnienie spłat z 365 dni, jak w KH-12).").Wymaga("opl");
        }

        /// <summary>
        /// Chains the shared dimension sets in a fixed order: customer (labelled as payer), time,
        /// document, product. The iterator is lazy, so the Wspolne factories run again each time
        /// the sequence is enumerated.
        /// </summary>
        private static IEnumerable<Wymiar> WymiaryKlienta()
        {
            foreach (var w in Wspolne.Kontrahent("Kontrahent (płatnik)")) yield return w;
            foreach (var w in Wspolne.Czas()) yield return w;
            foreach (var w in Wspolne.Dokument()) yield return w;
            foreach (var w in Wspolne.Towar()) yield return w;
        }

        /// <summary>
        /// Measure set for the sales-based customer reports: the extended document measures plus
        /// customer-specific ones. The measures created here are new instances on every
        /// enumeration, so KH-01, KH-03, KH-07 and KH-08 do not share them.
        /// </summary>
        private static IEnumerable<Miara> MiaryKlienta()
        {
            foreach (var m in DefinicjeDokumenty.MiaryRozszerzone()) yield return m;
            yield return new Miara("ostatni", "Ostatni zakup", "MAX(d.dok_DataWyst)", EFormat.Data, ESumowanie.Max, true,
                "Data ostatniego dokumentu sprzedaży w okresie.");
            yield return new Miara("pierwszy", "Pierwszy zakup", "MIN(d.dok_DataWyst)", EFormat.Data, ESumowanie.Min, false, null);
            // Average turnover per customer: net sales divided by the number of distinct payers.
            // The CASE leaves the value NULL instead of dividing by zero. For example, 100 000 net
            // over 4 payers gives 25 000. A quotient cannot be added across rows, so its total
            // mode is Przelicz, with netto and klienci named as the measures behind it.
            yield return new Miara("sr_na_klienta", "Średni obrót na klienta", "CASE WHEN COUNT(DISTINCT d.dok_PlatnikId) > 0 THEN SUM(p.ob_WartNetto * z.znak) / COUNT(DISTINCT d.dok_PlatnikId) END",
                EFormat.Kwota, ESumowanie.Przelicz, false, "Sprzedaż netto / liczba klientów.").Przelicz("netto", "klienci");
            // E-mail uses MAX because the query is grouped. The value only makes sense when the
            // report is grouped by customer, since otherwise MAX picks one address from many.
            yield return new Miara("email", "E-mail", "MAX(k.kh_EMail)", EFormat.Tekst, ESumowanie.Brak, false, "Z kartoteki kontrahenta (tylko przy grupowaniu po kontrahencie).").Wymaga("k");
            // The phone number comes from the head-office address join ak, which needs the
            // customer join k as well; hence both aliases in Wymaga.
            yield return new Miara("telefon", "Telefon", "MAX(ak.adr_Telefon)", EFormat.Tekst, ESumowanie.Brak, false, "Z adresu siedziby.").Wymaga("k", "ak");
        }

        /// <summary>
        /// Fills catalog entries that Znajdz returns by id; each fluent chain changes that
        /// definition in place. Reports whose SQL is built by the engine get a source and
        /// measure/dimension lists. KH-17 and KH-18 are registers with fixed columns, and KH-02,
        /// KH-04 and KH-09 hand their computation to a method through Specjalnie. The KH-11 switch
        /// "tylko_przekroczenia" keeps a customer whose summed open receivables exceed
        /// kh_MaxWartKred, or whose age w.wiek exceeds kh_MaxDniSp.
        /// </summary>
        public static void Konfiguruj()
        {
            // Customer ranking with a Pareto chart and ABC classes. Potem(Koncentracja) registers
            // a step that runs on the finished result and adds the Top-N concentration tiles.
            KatalogRaportow.Znajdz("KH-01")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(MiaryKlienta())
                .Wymiary_(WymiaryKlienta())
                .Filtry_(Wspolne.FiltrySprzedazy())
                .Domyslnie("kontrahent").Kafle("netto", "marza", "klienci", "dokumenty")
                .Wykres(EWykres.Pareto).ABC()
                .Drazenie_(EDrazenie.Dokumenty).Potem(Koncentracja)
                .Objasnij("ABC klientów: A = klienci dający łącznie 80 % obrotu, B = kolejne 15 %, C = reszta. Kafle „Top 5/10/20 = X %” to wskaźnik koncentracji: gdy 5 klientów robi ponad połowę obrotu, utrata jednego z nich to kryzys — warto zadbać o ich obsługę i jednocześnie rozwijać klasę B. Zmień miarę główną na „Marża”, żeby zobaczyć, kto naprawdę zarabia dla firmy.");

            // Same measures and dimensions as KH-01, but grouped by customer and month by default,
            // so each customer shows as a collapsible group of months.
            KatalogRaportow.Znajdz("KH-03")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(MiaryKlienta())
                .Wymiary_(WymiaryKlienta())
                .Filtry_(Wspolne.FiltrySprzedazy())
                .Domyslnie("kontrahent", "miesiac").Kafle("netto", "marza", "klienci", "sredni_dok").Wykres(EWykres.Slupki)
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Obrót i marża klienta w miesiącach (grupy zwijane; nagłówek grupy = suma klienta). Włącz „Okresy w kolumnach: miesiące”, żeby dostać tabelę klient × miesiąc i od razu widzieć, kto rośnie, a kto gaśnie. Porównanie w kaflach: „rok do roku”.");

            // Profitability view: the payment-delay and scoring measures are added after the
            // shared set. The "prog" filter has no SQL expression and is marked Parametr, so it
            // only carries a value, with default 5. SpadekDobry lists measures where a fall counts
            // as an improvement.
            KatalogRaportow.Znajdz("KH-07")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(MiaryKlienta())
                .Miara(MiaraOpoznienia())
                .Miara(MiaraScoringu())
                .Wymiary_(WymiaryKlienta())
                .Filtry_(Wspolne.FiltrySprzedazy())
                .Filtr(new DefinicjaFiltru("prog", "Próg marży % (alarm)", ETypFiltru.Liczba, null, "5").Parametr())
                .Domyslnie("kontrahent").Kafle("netto", "marza_proc", "rabat_proc", "korekty").SpadekDobry("rabat", "rabat_proc", "korekty", "korekty_wart", "poz_ponizej").Wykres(EWykres.Punktowy).Udzial()
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Kto jest rentowny: obrót obok marży %, rabatu %, korekt i opóźnień płatności (średnie opóźnienie spłat z 365 dni i scoring A/B/C/D jak w KH-12). Wykres punktowy: każdy klient to punkt (obrót w poziomie, marża % w pionie), ćwiartki dzieli mediana obrotu i średnia marża raportu. Duży obrót + wysoka marża = perły; duży obrót + niska marża = „duzi, ale tani” (negocjuj warunki, ogranicz rabaty); mały obrót + niska marża + korekty + opóźnienia = „drodzy w obsłudze”. Najedź na punkt, żeby zobaczyć nazwę; kliknij, żeby otworzyć dokumenty klienta. Sortuj po „Marża %” rosnąco, żeby zobaczyć, komu dokładamy.");
            // Marks extra measures as shown by default. This has to run after the chain above,
            // because it searches the Miary list that the chain just filled. An id that is not
            // present is simply not matched.
            foreach (var id in new[] { "rabat_proc", "korekty", "korekty_wart", "poz_ponizej", "sredni_dok" })
                foreach (var m in KatalogRaportow.Znajdz("KH-07").Miary)
                    if (m.Id == id) m.Domyslna = true;

            // Segmentation by customer attributes, grouped by customer group (grupakh) by default
            // and drawn as a pie chart with shares.
            KatalogRaportow.Znajdz("KH-08")
                .Agregat(Zrodla.Sprzedaz)
                .Miary_(MiaryKlienta())
                .Wymiary_(WymiaryKlienta())
                .Filtry_(Wspolne.FiltrySprzedazy())
                .Domyslnie("grupakh").Kafle("netto", "marza", "klienci", "sr_na_klienta").Wykres(EWykres.Kolowy).Udzial()
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Segmenty klientów wg atrybutów kartoteki: grupa, cecha (klient z kilkoma cechami liczy się w każdej), województwo, państwo, branża, region, źródło pozyskania, opiekun, osoba/firma, pola własne 1–8. „Średni obrót na klienta” = sprzedaż / liczba klientów segmentu.");
            // Shows the per-customer average by default for KH-08, after its measures have been
            // attached.
            foreach (var m in KatalogRaportow.Znajdz("KH-08").Miary) if (m.Id == "sr_na_klienta") m.Domyslna = true;

            // --------------------------------------------------------- 1. Aging należności
            KatalogRaportow.Znajdz("KH-11")
                .Agregat(Zrodla.Rozrachunki)
                .Staly("typRoz", 39)
                .Miary_(DefinicjeFinanse.MiaryAging("Dłużnicy"))
                .Miara(new Miara("limit", "Limit kredytowy", "MAX(ISNULL(k.kh_MaxWartKred, 0))", EFormat.Kwota, ESumowanie.Max, true, "Maksymalna wartość kredytu z kartoteki (kh_MaxWartKred); 0 = brak limitu."))
                .Miara(new Miara("wykorzystanie", "Wykorzystanie limitu %", "CASE WHEN MAX(ISNULL(k.kh_MaxWartKred, 0)) > 0 THEN SUM(f.nzf_Wartosc) / MAX(k.kh_MaxWartKred) * 100 END",
                    EFormat.Procent, ESumowanie.Przelicz, true, "Saldo / limit × 100 (tylko przy grupowaniu po kontrahencie).").Przelicz("saldo", "limit"))
                .Miara(new Miara("przekroczenie", "Przekroczenie limitu", "CASE WHEN MAX(ISNULL(k.kh_MaxWartKred, 0)) > 0 AND SUM(f.nzf_Wartosc) > MAX(k.kh_MaxWartKred) THEN SUM(f.nzf_Wartosc) - MAX(k.kh_MaxWartKred) ELSE 0 END",
                    EFormat.Kwota, ESumowanie.Suma, true, "O ile saldo przekracza limit."))
                .Miara(new Miara("max_dni_dozw", "Dozwolone dni spóźnienia", "MAX(ISNULL(k.kh_MaxDniSp, 0))", EFormat.Dni, ESumowanie.Max, true, "kh_MaxDniSp z kartoteki."))
                .Miara(MiaraOpoznienia()).Miara(MiaraScoringu())
                .Wymiary_(DefinicjeFinanse.WymiaryRozrachunku("Kontrahent (dłużnik)"))
                .Filtry_(DefinicjeFinanse.FiltryRozrachunku())
                .Filtr(new DefinicjaFiltru("tylko_przekroczenia", "Tylko przekroczenia limitu lub dni", ETypFiltru.Przelacznik,
                    "((k.kh_MaxWartKred > 0 AND (SELECT SUM(x.nzf_Wartosc) FROM dbo.nz__Finanse x WHERE x.nzf_Typ = 39 AND x.nzf_TypObiektu = 1 " +
                    "AND x.nzf_IdObiektu = k.kh_Id AND x.nzf_WartoscWaluta > 0 AND ISNULL(x.nzf_Status, 1) <> 2) > k.kh_MaxWartKred) OR (k.kh_MaxDniSp > 0 AND w.wiek > k.kh_MaxDniSp))", "0"))
                .Domyslnie("kontrahent").Kafle("saldo", "po_terminie", "przekroczenie", "dluznicy").SpadekDobry("saldo", "po_terminie", "udzial_przeterm", "najstarsza", "przekroczenie", "sr_wiek", "dokumenty", "dluznicy")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Rozrachunki)
                .Objasnij("Saldo należności klienta wobec limitu kredytowego z kartoteki (Subiekt: kontrahent → Handlowe → kredyt kupiecki). „Przekroczenie” = saldo ponad limit; „Dozwolone dni spóźnienia” vs „Najstarsza (dni po terminie)”; „Scoring płatniczy” z historii spłat (365 dni, jak KH-12) — klient D z dużym saldem to pierwszy do wstrzymania. Przełącznik „Tylko przekroczenia” daje listę alarmową — komu wstrzymać sprzedaż z odroczonym terminem. Dwuklik → dokumenty i spłaty.");

            // --------------------------------------------------------- 2. Terminowość płatności (DSO)
            KatalogRaportow.Znajdz("KH-12")
                .Agregat(Zrodla.Splaty)
                .Miary_(DefinicjeFinanse.MiarySplat())
                .Wymiary_(DefinicjeFinanse.WymiarySplat("Kontrahent"))
                .Filtry_(DefinicjeFinanse.FiltrySplat())
                .Domyslnie("kontrahent").SortujPo("kwota")
                .Kafle("kwota", "sr_opoznienie", "po_terminie_proc", "max_opoznienie").SpadekDobry("sr_opoznienie", "po_terminie_proc", "max_opoznienie", "po_terminie_n", "po_terminie_kw").Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Splaty)
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Objasnij("Opóźnienie = data spłaty − termin płatności (ujemne = zapłacił przed terminem), ważone kwotą. Scoring: A ≤ 0 dni (płaci w terminie), B ≤ 7, C ≤ 30, D > 30 dni. Rekomendacja: A — można wydłużyć termin/limit, B — bez zmian, C — skrócić termin, przypominać przed terminem, D — przedpłata lub gotówka. Liczone z rozliczonych spłat w okresie; otwarte należności są w raporcie „Należności i limity”. Dwuklik → spłaty klienta.");

            // --------------------------------------------------------- 3. Ranking dostawców
            KatalogRaportow.Znajdz("KH-13")
                .Agregat(Zrodla.Zakup)
                .Miary_(MiaryZakupuDostawcy())
                .Wymiary_(Wspolne.Kontrahent("Dostawca"))
                .Wymiary_(Wspolne.Czas()).Wymiary_(Wspolne.Towar()).Wymiary_(Wspolne.Dokument())
                .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokZakupu)).Filtry_(Wspolne.FiltryKontrahenta()).Filtry_(Wspolne.FiltryTowaru())
                .Domyslnie("kontrahent").Kafle("netto", "dokumenty", "zobowiazania", "zob_po_terminie").SpadekDobry("zobowiazania", "zob_po_terminie", "korekty", "korekty_wart").Wykres(EWykres.Pareto).ABC()
                .Drazenie_(EDrazenie.Dokumenty)
                .Objasnij("Ranking dostawców (zakupy netto z faktur FZ i KFZ — jak „Zakup wg kontrahentów” w Subiekcie; przyjęcia bez faktury są osobno w raporcie „Przyjęcia niezafakturowane”), ABC, udział, liczba towarów, dla których dostawca jest podstawowy w kartotece, oraz otwarte zobowiązania (stan na dziś — niezależnie od okresu). Korekty KFZ = reklamacje/pomyłki. Terminowość dostaw (ZD → PZ) wymaga realizacji zamówień do dostawców przez ZD. Zmiany cen zakupu per towar i dostawca — raport „Ceny zakupu w czasie”; zgodność faktur z zamówieniami ZD — raport „Zamówienia a faktury”.");

            // ---------------------------------------------------- 7. Audyt kartoteki kontrahentów (sterownia CRM)
            KatalogRaportow.Znajdz("KH-17")
                .Rejestr(Zrodla.Kontrahenci)
                .Kolumna(new KolumnaRejestru("kh_id", "Id", "k.kh_Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
                .Kolumna(new KolumnaRejestru("symbol", "Symbol", "k.kh_Symbol", EFormat.Tekst, ESumowanie.Brak, false))
                .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "ak.adr_Nazwa", EFormat.Tekst, ESumowanie.Brak, false))
                .Kolumna(new KolumnaRejestru("typ", "Typ", "CASE WHEN k.kh_Osoba = 1 THEN 'osoba' ELSE 'firma' END", EFormat.Tekst, ESumowanie.Brak, true))
                .Kolumna(new KolumnaRejestru("problemy_n", "Liczba problemów", AudytKhLiczba, EFormat.Liczba, ESumowanie.Suma, false).Wymaga("obr", "nal", "dupl_nip", "woj"))
                .Kolumna(new KolumnaRejestru("problemy", "Problemy", AudytKhOpis, EFormat.Tekst, ESumowanie.Brak, false).Wymaga("obr", "nal", "dupl_nip", "woj").ZOpisem("Bez NIP → e-faktury i JPK; zdublowany NIP → obrót klienta rozbity na dwie kartoteki; bez e-maila → brak wysyłki dokumentów; bez grupy/opiekuna → puste „(brak)” w raportach; zablokowany z należnościami → pilnuj spłaty; nieaktywny > 2 lata → kandydat do archiwum; zły kod pocztowy/województwo → błędna mapa."))
                .Kolumna(new KolumnaRejestru("nip", "NIP", "ak.adr_NIP", EFormat.Tekst, ESumowanie.Brak, false))
                .Kolumna(new KolumnaRejestru("email", "E-mail", "k.kh_EMail", EFormat.Tekst, ESumowanie.Brak, false))
                .Kolumna(new KolumnaRejestru("kod", "Kod pocztowy", "ak.adr_Kod", EFormat.Tekst, ESumowanie.Brak, false))
                .Kolumna(new KolumnaRejestru("miejscowosc", "Miejscowość", "ak.adr_Miejscowosc", EFormat.Tekst, ESumowanie.Brak, false))
                .Kolumna(new KolumnaRejestru("grupa", "Grupa", "gk.grk_Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("gk"))
                .Kolumna(new KolumnaRejestru("opiekun", "Opiekun", "RTRIM(LTRIM(ISNULL(op.uz_Imie, '') + ' ' + ISNULL(op.uz_Nazwisko, '')))", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("op"))
                .Kolumna(new KolumnaRejestru("ostatni", "Ostatni zakup", "obr.ostatni", EFormat.Data, ESumowanie.Brak, false).Wymaga("obr"))
                .Kolumna(new KolumnaRejestru("saldo", "Należności", "ISNULL(nal.saldo, 0)", EFormat.Kwota, ESumowanie.Suma, false).Wymaga("nal"))
                .Kolumna(new KolumnaRejestru("zablokowany", "Zablokowany", "CASE WHEN k.kh_Zablokowany = 1 THEN 'tak' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, false))
                .Filtry_(Wspolne.FiltryKontrahenta())
                .Filtr(new DefinicjaFiltru("tylko_problemy", "Tylko z problemami", ETypFiltru.Przelacznik, "(" + AudytKhFlagi + ") > 0", "1").Wymaga("obr", "nal", "dupl_nip", "woj"))
                .Filtr(new DefinicjaFiltru("f_nip", "Firma bez NIP", ETypFiltru.Przelacznik, "k.kh_Osoba = 0 AND ISNULL(ak.adr_NIP, '') = ''", "0"))
                .Filtr(new DefinicjaFiltru("f_dupl", "Zdublowany NIP", ETypFiltru.Przelacznik, "ISNULL(dupl_nip.n, 0) > 1", "0").Wymaga("dupl_nip"))
                .Filtr(new DefinicjaFiltru("f_email", "Bez e-maila", ETypFiltru.Przelacznik, "ISNULL(k.kh_EMail, '') = ''", "0"))
                .Filtr(new DefinicjaFiltru("f_grupa", "Bez grupy", ETypFiltru.Przelacznik, "k.kh_IdGrupa IS NULL", "0"))
                .Filtr(new DefinicjaFiltru("f_opiekun", "Bez opiekuna", ETypFiltru.Przelacznik, "k.kh_IdOpiekun IS NULL", "0"))
                .Filtr(new DefinicjaFiltru("f_zablok", "Zablokowany z należnościami", ETypFiltru.Przelacznik, "k.kh_Zablokowany = 1 AND ISNULL(nal.saldo, 0) > 0", "0").Wymaga("nal"))
                .Filtr(new DefinicjaFiltru("f_nieakt", "Nieaktywny ponad 2 lata", ETypFiltru.Przelacznik, "obr.ostatni IS NOT NULL AND obr.ostatni < DATEADD(year, -2, @dzis)", "0").Wymaga("obr"))
                .Filtr(new DefinicjaFiltru("f_kod", "Zły kod pocztowy / brak województwa (PL)", ETypFiltru.Przelacznik,
                    "(ISNULL(ak.adr_IdPanstwo, 1) = 1 AND (ISNULL(ak.adr_Kod, '') NOT LIKE '[0-9][0-9]-[0-9][0-9][0-9]' OR ak.adr_IdWojewodztwo IS NULL))", "0"))
                .Filtr(new DefinicjaFiltru("f_forma", "Płatność odroczona bez formy płatności", ETypFiltru.Przelacznik,
                    "k.kh_PlatOdroczone = 1 AND k.kh_IdFormaP IS NULL", "0").ZOpisem("Kontrahent może płacić z odroczeniem, ale nie ma ustawionej odroczonej formy płatności (kh_IdFormaP) — dokumenty dostają domyślną."))
                .Filtr(new DefinicjaFiltru("f_limit", "Płatność odroczona bez limitu kredytu", ETypFiltru.Przelacznik,
                    "k.kh_PlatOdroczone = 1 AND ISNULL(k.kh_MaxWartKred, 0) = 0", "0").ZOpisem("Odroczony termin bez limitu kredytowego = kredyt kupiecki bez górnej granicy."))
                .Sortuj("(" + AudytKhFlagi + ") DESC, ak.adr_Nazwa")
                .Objasnij("Higiena kartoteki kontrahentów: każdy wiersz to kontrahent z co najmniej jednym problemem i wyjaśnieniem, dlaczego to szkodzi. Przełączniki zawężają do jednego rodzaju. Uzupełnij w Subiekcie NIP, e-mail, grupę, opiekuna; scal duplikaty; kontrahentów nieaktywnych ponad 2 lata bez należności można zablokować (archiwum).");

            // ------------------------------------------------- 8. Kartoteka kontrahentów z obrotem (jak Subiekt)
            {
                // The definition is held in a local because the loop after the chain adds eight
                // more columns to the same object. The braces limit khob to this block.
                var khob = KatalogRaportow.Znajdz("KH-18");
                // The register's columns read per-period turnover (ok), full purchase history
                // (obr) and open receivables (nal) from the KontrahenciZObrotem source. Wymaga on
                // a column names the joins it needs. The "poziom" column maps kh_Cena 1–5 to the
                // named price levels in twp, falls back to the digit itself, and prints any other
                // value as a number.
                khob.Rejestr(Zrodla.KontrahenciZObrotem)
                    .Kolumna(new KolumnaRejestru("kh_id", "Id", "k.kh_Id", EFormat.Liczba, ESumowanie.Brak, false).Ukryj())
                    .Kolumna(new KolumnaRejestru("symbol", "Symbol", "k.kh_Symbol", EFormat.Tekst, ESumowanie.Brak, false))
                    .Kolumna(new KolumnaRejestru("nazwa", "Nazwa", "ak.adr_Nazwa", EFormat.Tekst, ESumowanie.Brak, false))
                    .Kolumna(new KolumnaRejestru("typ", "Typ", "CASE WHEN k.kh_Osoba = 1 THEN 'osoba' ELSE 'firma' END", EFormat.Tekst, ESumowanie.Brak, true))
                    .Kolumna(new KolumnaRejestru("nip", "NIP", "ak.adr_NIP", EFormat.Tekst, ESumowanie.Brak, false))
                    .Kolumna(new KolumnaRejestru("miejscowosc", "Miejscowość", "ak.adr_Miejscowosc", EFormat.Tekst, ESumowanie.Brak, true))
                    .Kolumna(new KolumnaRejestru("wojewodztwo", "Województwo", "woj.woj_Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("woj"))
                    .Kolumna(new KolumnaRejestru("panstwo", "Państwo", "pan.pa_Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("pan"))
                    .Kolumna(new KolumnaRejestru("grupa", "Grupa", "gk.grk_Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("gk"))
                    .Kolumna(new KolumnaRejestru("cechy", "Cechy", "cechy.lista", EFormat.Tekst, ESumowanie.Brak, false).Wymaga("cechy"))
                    .Kolumna(new KolumnaRejestru("opiekun", "Opiekun", "RTRIM(LTRIM(ISNULL(op.uz_Imie, '') + ' ' + ISNULL(op.uz_Nazwisko, '')))", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("op"))
                    .Kolumna(new KolumnaRejestru("branza", "Branża", "bra.bra_Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("bra"))
                    .Kolumna(new KolumnaRejestru("region", "Region", "reg.reg_Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("reg"))
                    .Kolumna(new KolumnaRejestru("zrodlo", "Źródło pozyskania", "zpo.zpo_Nazwa", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("zpo"))
                    .Kolumna(new KolumnaRejestru("email", "E-mail", "k.kh_EMail", EFormat.Tekst, ESumowanie.Brak, false))
                    .Kolumna(new KolumnaRejestru("telefon", "Telefon", "ak.adr_Telefon", EFormat.Tekst, ESumowanie.Brak, false))
                    .Kolumna(new KolumnaRejestru("poziom", "Poziom cen", "CASE k.kh_Cena WHEN 1 THEN ISNULL(twp.twp_NazwaCeny1, '1') WHEN 2 THEN ISNULL(twp.twp_NazwaCeny2, '2') WHEN 3 THEN ISNULL(twp.twp_NazwaCeny3, '3') WHEN 4 THEN ISNULL(twp.twp_NazwaCeny4, '4') WHEN 5 THEN ISNULL(twp.twp_NazwaCeny5, '5') ELSE CONVERT(varchar(5), k.kh_Cena) END", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("twp"))
                    .Kolumna(new KolumnaRejestru("rabat", "Rabat %", "rab.rt_Procent", EFormat.Procent, ESumowanie.Brak, false).Wymaga("rab"))
                    .Kolumna(new KolumnaRejestru("limit", "Limit kredytowy", "k.kh_MaxWartKred", EFormat.Kwota, ESumowanie.Brak, false))
                    .Kolumna(new KolumnaRejestru("max_dni", "Dozwolone dni spóźnienia", "k.kh_MaxDniSp", EFormat.Dni, ESumowanie.Brak, false))
                    .Kolumna(new KolumnaRejestru("forma_odr", "Odroczona forma / termin", "CASE WHEN k.kh_PlatOdroczone = 1 THEN ISNULL(fp.fp_Nazwa, '(bez formy)') + ' (' + CONVERT(varchar(5), ISNULL(fp.fp_Termin, 0)) + ' dni)' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("fp")
                        .ZOpisem("Odroczona forma płatności z kartoteki (kh_IdFormaP → słownik form) i jej termin w dniach; pusty = kontrahent bez płatności odroczonych."))
                    .Kolumna(new KolumnaRejestru("netto", "Obrót netto (okres)", "ISNULL(ok.netto, 0)", EFormat.Kwota, ESumowanie.Suma, false))
                    .Kolumna(new KolumnaRejestru("marza", "Marża (okres)", "ISNULL(ok.marza, 0)", EFormat.Kwota, ESumowanie.Suma, false))
                    .Kolumna(new KolumnaRejestru("dokumenty", "Dokumenty (okres)", "ISNULL(ok.dokumenty, 0)", EFormat.Liczba, ESumowanie.Suma, false))
                    .Kolumna(new KolumnaRejestru("ostatni", "Ostatni zakup (historia)", "obr.ostatni", EFormat.Data, ESumowanie.Brak, false).Wymaga("obr"))
                    .Kolumna(new KolumnaRejestru("saldo", "Należności", "ISNULL(nal.saldo, 0)", EFormat.Kwota, ESumowanie.Suma, false).Wymaga("nal"))
                    .Kolumna(new KolumnaRejestru("po_terminie", "Po terminie", "ISNULL(nal.po_terminie, 0)", EFormat.Kwota, ESumowanie.Suma, false).Wymaga("nal"))
                    .Kolumna(new KolumnaRejestru("zablokowany", "Zablokowany", "CASE WHEN k.kh_Zablokowany = 1 THEN 'tak' ELSE '' END", EFormat.Tekst, ESumowanie.Brak, true))
                    .Filtry_(Wspolne.FiltryKontrahenta())
                    .Filtr(new DefinicjaFiltru("tylko_z_obrotem", "Tylko z obrotem w okresie", ETypFiltru.Przelacznik, "ISNULL(ok.netto, 0) <> 0", "0"))
                    .Filtr(new DefinicjaFiltru("bez_zablokowanych", "Bez zablokowanych", ETypFiltru.Przelacznik, "k.kh_Zablokowany = 0", "1"))
                    .Sortuj("ISNULL(ok.netto, 0) DESC, ak.adr_Nazwa")
                    .Objasnij("Kartoteka z warunkami handlowymi, obrotem i marżą w wybranym okresie, saldem należności i ostatnim zakupem. Pokazywane jest najwyżej 5000 kontrahentów — zawęź filtrami.");
                // Appends custom fields 1–8 after all other columns. For example, i = 3 gives the
                // id "pole3" and the expression k.kh_Pole3.
                for (var i = 1; i <= 8; i++)
                    khob.Kolumna(new KolumnaRejestru("pole" + i, "Pole własne " + i, "k.kh_Pole" + i, EFormat.Tekst, ESumowanie.Brak, true));
            }

            // ------------------------------------------------- 9. RFM, churn i karta klienta
            KatalogRaportow.Znajdz("KH-02")
                .Agregat(Zrodla.Sprzedaz)
                .Wymiary_(Wspolne.Kontrahent("Kontrahent (płatnik)"))
                .Filtry_(Wspolne.FiltrySprzedazy())
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Drazenie_(EDrazenie.Dokumenty)
                .Specjalnie(Rfm)
                .Objasnij("RFM: R = dni od ostatniego zakupu, F = liczba dokumentów w oknie (okres raportu, domyślnie 365 dni), M = obrót netto. Każda ocena 1–5 (kwintyle wśród klientów z oknem). Segmenty: Mistrzowie (R≥4, F≥4), Lojalni (F≥4), Obiecujący nowi (R≥4, F≤2), Zagrożeni (R≤2, F≥3), Straceni (R=1), Uśpieni (R=2), Wymagają uwagi (reszta). Kolumna „Etykieta” to segment jednym słowem (VIP · Aktywny · Nowy · Spada · Uśpiony · Utracony — ⓘ przy kolumnie mówi, skąd się bierze; to samo słowo widać w karcie klienta). Kolumna „Co zrobić” podpowiada akcję; grupy są zwinięte per segment — rozwiń „Zagrożeni” i eksportuj listę z telefonem i e-mailem.");

            // Churn report. Both filters are parameters without SQL: "tylko_zagrozeni" defaults to
            // on ("1") and "min_zakupow" defaults to 3. Churn reads both, and raises "min_zakupow"
            // to at least 2.
            KatalogRaportow.Znajdz("KH-04")
                .Agregat(Zrodla.Sprzedaz)
                .Wymiary_(Wspolne.Kontrahent("Kontrahent (płatnik)"))
                .Filtry_(Wspolne.FiltryKontrahenta()).Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokSprzedazy))
                .Filtr(new DefinicjaFiltru("tylko_zagrozeni", "Tylko zagrożeni i utraceni", ETypFiltru.Przelacznik, null, "1").Parametr())
                .Filtr(new DefinicjaFiltru("min_zakupow", "Minimalna liczba zakupów", ETypFiltru.Liczba, null, "3").Parametr()
                    .ZOpisem("Rytm zakupów liczymy tylko dla klientów z co najmniej tyloma dniami zakupowymi w okresie."))
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Drazenie_(EDrazenie.Dokumenty)
                .Specjalnie(Churn)
                .Objasnij("Typowy rytm = mediana odstępu (dni) między dniami zakupowymi klienta w okresie. „Spóźnienie” = dni od ostatniego zakupu / rytm: powyżej 2 → zagrożony, powyżej 4 → utracony (kolumna „Etykieta”: w rytmie = Aktywny, zagrożony = Spada, utracony = Utracony — to samo słowo widać w karcie klienta). „Utracony potencjał” = średni miesięczny obrót klienta w okresie. Lista „do telefonu dziś”: sortuj po potencjale, rozwiń zagrożonych, weź telefon/e-mail. Rozszerz okres do 2 lat (zakres własny), żeby objąć klientów kupujących rzadziej.");

            // One-customer card. The free-text parameter picks the customer, RozwinGrupy shows the
            // sections expanded, and KartaKlienta builds the whole result.
            KatalogRaportow.Znajdz("KH-09")
                .Agregat(Zrodla.Sprzedaz)
                .Filtr(new DefinicjaFiltru("kontrahent_txt", "Kontrahent (nazwa, symbol lub NIP)", ETypFiltru.Tekst, null, null).Parametr()
                    .ZOpisem("Wpisz fragment nazwy — gdy pasuje kilku, program pokaże listę do doprecyzowania."))
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .RozwinGrupy()
                .Specjalnie(KartaKlienta)
                .Objasnij("Wszystko o jednym kliencie przed telefonem: dane i warunki handlowe, obrót i marża po miesiącach (2 lata wstecz od końca okresu), należności i płatności, ostatnie dokumenty, top towary z okresu, towary, których przestał kupować (kupował w poprzednim okresie tej samej długości, teraz nie), zamówienia w toku i WZ bez faktury. Okres raportu = okno „teraz”. Eksport do Excela daje jednostronicową kartę.");
        }

        /// <summary>
        /// Purchase measures for the supplier ranking (KH-13). Amounts are multiplied by z.znak so
        /// the sign comes from the source's sign alias.
        /// </summary>
        private static IEnumerable<Miara> MiaryZakupuDostawcy()
        {
            yield return new Miara("netto", "Zakupy netto", "SUM(p.ob_WartNetto * z.znak)", EFormat.Kwota, ESumowanie.Suma, true);
            yield return new Miara("brutto", "Zakupy brutto", "SUM(p.ob_WartBrutto * z.znak)", EFormat.Kwota, ESumowanie.Suma, false);
            // Counts distinct documents, not item rows, so a document with many lines counts once.
            yield return new Miara("dokumenty", "Dokumenty", "COUNT(DISTINCT d.dok_Id)", EFormat.Liczba);
            yield return new Miara("towary", "Towary kupowane", "COUNT(DISTINCT p.ob_TowId)", EFormat.Liczba);
            // Number of product cards that list the supplier as primary. MAX over the joined tg.n
            // keeps the value from being multiplied by the number of item rows.
            yield return new Miara("tow_glowny", "Towary z tym dostawcą jako głównym", "MAX(ISNULL(tg.n, 0))", EFormat.Liczba, ESumowanie.Suma, true,
                "Kartoteki z tw_IdPodstDostawca = dostawca (przy grupowaniu po dostawcy).").Wymaga("tg");
            // The CASE has no ELSE, so rows of other types give NULL, which COUNT ignores; only
            // documents of type 5 are counted.
            yield return new Miara("korekty", "Korekty KFZ (dok.)", "COUNT(DISTINCT CASE WHEN d.dok_Typ = 5 THEN d.dok_Id END)", EFormat.Liczba, ESumowanie.Brak, true);
            // Signed net value of the same type-5 documents; rows of other types add 0.
            yield return new Miara("korekty_wart", "Korekty KFZ (wartość)", "SUM(CASE WHEN d.dok_Typ = 5 THEN p.ob_WartNetto * z.znak ELSE 0 END)", EFormat.Kwota, ESumowanie.Suma, false);
            // Open liabilities from the zob join, taken with MAX so the per-supplier balance is
            // not added once per item row. The value does not depend on the report period.
            yield return new Miara("zobowiazania", "Zobowiązania otwarte", "MAX(ISNULL(zob.saldo, 0))", EFormat.Kwota, ESumowanie.Suma, true,
                "Stan na dziś (nz__Finanse typ 40), niezależnie od okresu; poprawne przy grupowaniu po dostawcy.").Wymaga("zob");
            // Overdue part of the same joined balance, also taken with MAX for the same reason.
            yield return new Miara("zob_po_terminie", "Zobowiązania po terminie", "MAX(ISNULL(zob.po_terminie, 0))", EFormat.Kwota, ESumowanie.Suma, true).Wymaga("zob");
            // Average document value: signed net divided by distinct documents, NULL when there
            // are no documents. For example, 30 000 over 12 documents gives 2 500. Its total mode
            // is Przelicz, with netto and dokumenty named.
            yield return new Miara("sredni_dok", "Średnia wartość dokumentu", "CASE WHEN COUNT(DISTINCT d.dok_Id) > 0 THEN SUM(p.ob_WartNetto * z.znak) / COUNT(DISTINCT d.dok_Id) END",
                EFormat.Kwota, ESumowanie.Przelicz, false).Przelicz("netto", "dokumenty");
            // Latest issue date among the supplier's documents in the period.
            yield return new Miara("ostatni", "Ostatni zakup", "MAX(d.dok_DataWyst)", EFormat.Data, ESumowanie.Max, true);
        }

        /// <summary>Kafle koncentracji obrotu (Top 5/10/20) i liczba klientów klasy A.</summary>
        private static void Koncentracja(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            // Adds tiles only when the table exists, has an udzial column and is grouped by
            // exactly one dimension. With two dimensions the rows are not single customers and a
            // Top-N sum would mean nothing.
            if (w.Tabela == null || !w.Tabela.Columns.Contains("udzial") || w.KolumnyWymiarow.Count != 1) return;
            // Reads each row's udzial in the current table order, with DBNull counted as 0.
            // Take(n) therefore equals the top-n share only when the rows are already sorted by
            // the main measure, largest first.
            var udzialy = w.Tabela.Rows.Cast<DataRow>()
                .Select(r => r["udzial"] is DBNull ? 0m : Convert.ToDecimal(r["udzial"], CultureInfo.InvariantCulture)).ToList();
            // One tile for each of 5, 10 and 20 rows. For example, shares 30, 20, 10, 5, 5, 4 give
            // Top 5 = 70. With fewer rows than n, Take returns all of them.
            foreach (var n in new[] { 5, 10, 20 })
                w.Kpi.Add(new Kpi
                {
                    Id = "top" + n, Nazwa = "Top " + n + " = % obrotu", Wartosc = udzialy.Take(n).Sum(), Format = EFormat.Procent,
                    Opis = "Udział " + n + " największych wierszy w sumie miary głównej — wskaźnik koncentracji (zależności od kilku klientów)."
                });
            // Counts rows whose abc value is "A". The guard above does not check for an abc
            // column, so this step relies on the table having one.
            w.Kpi.Add(new Kpi { Id = "klasaA", Nazwa = "Klasa A (liczba)", Wartosc = w.Tabela.Rows.Cast<DataRow>().Count(r => Convert.ToString(r["abc"]) == "A"), Format = EFormat.Liczba });
        }

        /// <summary>
        /// Helper aggregate definition for Rfm: it returns the last purchase date, document count,
        /// net turnover, margin and contact fields per customer. The margin subtracts a cost chosen
        /// by a CASE on item kind and on whether a warehouse document is linked; the cost price
        /// needs the c join.
        /// </summary>
        private static DefinicjaRaportu RfmDef()
        {
            // Returns the cached definition after the first build.
            if (_rfmDef != null) return _rfmDef;
            return _rfmDef = new DefinicjaRaportu("KH-02#", EModul.Kontrahenci, "", "RFM (pomocniczy)", "", false).Agregat(Zrodla.Sprzedaz)
                .Miara(new Miara("ostatni", "Ostatni zakup", "MAX(d.dok_DataWyst)", EFormat.Data, ESumowanie.Max))
                .Miara(new Miara("f", "Zakupy (dokumenty)", "COUNT(DISTINCT d.dok_Id)"))
                .Miara(new Miara("m", "Obrót netto", "SUM(p.ob_WartNetto * z.znak)", EFormat.Kwota, ESumowanie.Suma))
                .Miara(new Miara("marza", "Marża", "SUM((p.ob_WartNetto - CASE WHEN p.ob_TowRodzaj = 4 THEN 0 WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag WHEN p.ob_TowRodzaj IN (1, 8) THEN ISNULL(c.tc_CenaNetto0, 0) * p.ob_IloscMag ELSE 0 END) * z.znak)", EFormat.Kwota, ESumowanie.Suma).Wymaga("c"))
                .Miara(new Miara("email", "E-mail", "MAX(k.kh_EMail)", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k"))
                .Miara(new Miara("telefon", "Telefon", "MAX(ak.adr_Telefon)", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k", "ak"))
                .Miara(new Miara("opiekun", "Opiekun", "MAX(RTRIM(LTRIM(ISNULL(op.uz_Imie, '') + ' ' + ISNULL(op.uz_Nazwisko, ''))))", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k", "op"))
                .Wymiary_(Wspolne.Kontrahent("Kontrahent (płatnik)"))
                .Filtry_(Wspolne.FiltrySprzedazy());
        }

        private static WynikRaportu Rfm(KontekstRaportu ctx, ParametryRaportu par, CancellationToken ct)
        {
            // Works on a clone so the overrides below are not written into the caller's par.
            // EtykietyKlienta relies on this, because it reuses its own parameter object for Churn
            // afterwards.
            var prm = par.Klon();
            prm.Wymiary = new List<string> { "kontrahent" };
            prm.Miary = new List<string> { "ostatni", "f", "m", "marza", "email", "telefon", "opiekun" };
            prm.Porownanie = EPorownanie.Brak;
            prm.Przestawna = EGranulacja.Brak;
            // Runs the engine with one dimension and a fixed measure list, without comparison or
            // pivot, so the table has one row per customer.
            var baza = SilnikRaportow.WykonajAgregat(RfmDef(), prm, ctx, ct);
            var tabela = baza.Tabela;
            // Score and label columns added to the engine's table. They are filled only for the
            // rows kept in wiersze below.
            tabela.Columns.Add("r", typeof(int));
            tabela.Columns.Add("r_s", typeof(int));
            tabela.Columns.Add("f_s", typeof(int));
            tabela.Columns.Add("m_s", typeof(int));
            tabela.Columns.Add("segment", typeof(string));
            tabela.Columns.Add("akcja", typeof(string));
            tabela.Columns.Add("etykieta", typeof(string));
            // Only rows with a real last-purchase date are scored. Any other row, such as a DBNull
            // date, is left out here and also dropped from the final table, because only wiersze
            // are imported.
            var wiersze = tabela.Rows.Cast<DataRow>().Where(r => r["ostatni"] is DateTime).ToList();
            // R is the number of whole calendar days from the last purchase to ctx.Dzis. A
            // purchase 10 days ago gives 10, a purchase today gives 0.
            foreach (var r in wiersze) r["r"] = (int)(ctx.Dzis.Date - ((DateTime)r["ostatni"]).Date).TotalDays;
            // R is negated because Kwintyle gives higher scores to larger keys. After negation the
            // most recent buyers sort last and get 5.
            Kwintyle(wiersze, r => -Convert.ToDecimal(r["r"]), "r_s");
            Kwintyle(wiersze, r => Convert.ToDecimal(r["f"]), "f_s");
            // M is scored on signed net turnover, so customers with net returns get the lowest
            // scores.
            Kwintyle(wiersze, r => Convert.ToDecimal(r["m"], CultureInfo.InvariantCulture), "m_s");
            // Counts of customers per segment index 0–6. The index is shared with SegmentyRfm and
            // AkcjeRfm.
            var liczby = new int[7];
            foreach (var r in wiersze)
            {
                // Only the R and F scores decide the segment; the M score is shown but not used
                // here.
                int rs = (int)r["r_s"], fs = (int)r["f_s"];
                int seg;
                // The first matching branch wins, so the order matters. rs=5, fs=4 is a champion,
                // not merely loyal. rs=1, fs=3 is "at risk" rather than "lost", because that test
                // comes first. rs=4, fs=3 and rs=3, fs=3 fall through to "needs attention".
                if (rs >= 4 && fs >= 4) seg = 0;             // Mistrzowie
                else if (fs >= 4) seg = 1;                   // Lojalni
                else if (rs >= 4 && fs <= 2) seg = 2;        // Obiecujący nowi
                else if (rs <= 2 && fs >= 3) seg = 4;        // Zagrożeni
                else if (rs == 1) seg = 6;                   // Straceni
                else if (rs == 2) seg = 5;                   // Uśpieni
                else seg = 3;                                // Wymagają uwagi
                // Name, suggested action and one-word label all come from the same index. The
                // label is derived from the segment text, so renaming a segment affects
                // EtykietaKlienta.DlaSegmentuRfm.
                r["segment"] = SegmentyRfm[seg];
                r["akcja"] = AkcjeRfm[seg];
                r["etykieta"] = EtykietaKlienta.DlaSegmentuRfm(SegmentyRfm[seg]);
                liczby[seg]++;
            }
            // DataTable.Clone copies the schema without rows, and ImportRow copies each scored
            // row. The segment names start with "1."–"7.", so sorting the strings gives segment
            // order; within a segment, M decides, highest first.
            var posortowana = tabela.Clone();
            foreach (var r in wiersze.OrderBy(r => (string)r["segment"]).ThenByDescending(r => Convert.ToDecimal(r["m"], CultureInfo.InvariantCulture)))
                posortowana.ImportRow(r);
            baza.Tabela = posortowana;
            // The column list is rebuilt from scratch. The segment comes first as a dimension
            // keyed by its own text, so rows group per segment. Then come the engine's dimension
            // columns, the label and the RFM values.
            var kol = new List<KolumnaWyniku>();
            kol.Add(new KolumnaWyniku { Nazwa = "segment", Naglowek = "Segment", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "segment", KolumnaKlucza = "segment" });
            kol.AddRange(baza.Kolumny.Where(k => k.Wymiar));
            kol.Add(KolumnaEtykiety());
            kol.Add(new KolumnaWyniku { Nazwa = "r", Naglowek = "R — dni od zakupu", Format = EFormat.Dni, Sumowanie = ESumowanie.Min, Opis = "Dni od ostatniego dokumentu sprzedaży." });
            kol.Add(new KolumnaWyniku { Nazwa = "f", Naglowek = "F — zakupy", Format = EFormat.Liczba, Sumowanie = ESumowanie.Suma, Opis = "Liczba dokumentów w oknie." });
            kol.Add(new KolumnaWyniku { Nazwa = "m", Naglowek = "M — obrót netto", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
            kol.Add(new KolumnaWyniku { Nazwa = "marza", Naglowek = "Marża", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
            kol.Add(new KolumnaWyniku { Nazwa = "r_s", Naglowek = "R", Format = EFormat.Liczba, Sumowanie = ESumowanie.Brak, Opis = "Ocena świeżości 1–5 (5 = kupował niedawno)." });
            kol.Add(new KolumnaWyniku { Nazwa = "f_s", Naglowek = "F", Format = EFormat.Liczba, Sumowanie = ESumowanie.Brak, Opis = "Ocena częstotliwości 1–5." });
            kol.Add(new KolumnaWyniku { Nazwa = "m_s", Naglowek = "M", Format = EFormat.Liczba, Sumowanie = ESumowanie.Brak, Opis = "Ocena wartości 1–5." });
            kol.Add(new KolumnaWyniku { Nazwa = "akcja", Naglowek = "Co zrobić", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            kol.Add(new KolumnaWyniku { Nazwa = "telefon", Naglowek = "Telefon", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            kol.Add(new KolumnaWyniku { Nazwa = "email", Naglowek = "E-mail", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            kol.Add(new KolumnaWyniku { Nazwa = "opiekun", Naglowek = "Opiekun", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            baza.Kolumny = kol;
            // Grouping dimensions are the segment plus the first visible column with WymiarId
            // "kontrahent". First throws if the engine returned no such column.
            baza.KolumnyWymiarow = new List<KolumnaWyniku> { kol[0], kol.First(k => k.WymiarId == "kontrahent" && !k.Ukryta) };
            // The engine's tiles are replaced by customer counts. Only four of the seven segments
            // get a tile, plus the total in the window.
            baza.Kpi.Clear();
            baza.Kpi.Add(new Kpi { Id = "n", Nazwa = "Klienci w oknie", Wartosc = wiersze.Count, Format = EFormat.Liczba });
            baza.Kpi.Add(new Kpi { Id = "s0", Nazwa = "Mistrzowie", Wartosc = liczby[0], Format = EFormat.Liczba });
            baza.Kpi.Add(new Kpi { Id = "s1", Nazwa = "Lojalni", Wartosc = liczby[1], Format = EFormat.Liczba });
            baza.Kpi.Add(new Kpi { Id = "s4", Nazwa = "Zagrożeni", Wartosc = liczby[4], Format = EFormat.Liczba, WzrostDobry = false });
            baza.Kpi.Add(new Kpi { Id = "s6", Nazwa = "Straceni", Wartosc = liczby[6], Format = EFormat.Liczba, WzrostDobry = false });
            // Reports the caller's period, not the clone's.
            baza.Okres = par.Okres;
            return baza;
        }

        /// <summary>Kolumna jednym słowem mówiąca, skąd klient jest w RFM i w rytmie zakupów (KH-04).</summary>
        private static KolumnaWyniku KolumnaEtykiety() => new KolumnaWyniku
        {
            Nazwa = "etykieta", Naglowek = "Etykieta", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak,
            Opis = "Jedno słowo zamiast segmentu: VIP = Mistrzowie RFM (kupuje często i niedawno); Aktywny = Lojalni RFM albo w rytmie zakupów (KH-04); " +
                   "Nowy = Obiecujący nowi (niedawno, jeszcze rzadko); Spada = Wymagają uwagi lub Zagrożeni RFM albo spóźnienie ponad 2× rytm (KH-04); " +
                   "Uśpiony = Uśpieni RFM (dawno nie kupował); Utracony = Straceni RFM albo spóźnienie ponad 4× rytm (KH-04)."
        };

        /// <summary>Dodaje kolumnę z kwintylową oceną 1 (słabo) – 5 (świetnie).</summary>
        private static void Kwintyle(List<DataRow> wiersze, Func<DataRow, decimal> klucz, string kolumna)
        {
            // Sorts the rows by key, ascending. OrderBy is stable, so rows with equal keys keep
            // their original order.
            var posortowane = wiersze.Select(r => new { R = r, K = klucz(r) }).OrderBy(x => x.K).ToList();
            int n = posortowane.Count;
            for (int i = 0; i < n; i++)
            {
                // Score = 1 + floor(i·5/n), capped at 5. With n = 10, positions 0–1 get 1, 2–3 get
                // 2 and so on up to 8–9, which get 5. With n = 3 the scores are 1, 2, 4, so small
                // groups skip values. Math.Max guards the division, though the loop does not run
                // when n is 0.
                int ocena = Math.Min(5, 1 + i * 5 / Math.Max(1, n));
                // A row with the same key as the previous one copies that row's score, which was
                // just written in this pass, so a whole run of ties gets the score of its first
                // position. For example, keys 1, 1, 1, 1, 2 with n = 5 score 1, 1, 1, 1, 5.
                if (i > 0 && posortowane[i].K == posortowane[i - 1].K) ocena = (int)posortowane[i - 1].R[kolumna]; // remis → ta sama ocena
                posortowane[i].R[kolumna] = ocena;
            }
        }

        /// <summary>
        /// Segment names with a numeric prefix so that sorting the text follows this order. The
        /// index has to match the seg values in Rfm and the entries in AkcjeRfm.
        /// </summary>
        private static readonly string[] SegmentyRfm = { "1. Mistrzowie", "2. Lojalni", "3. Obiecujący nowi", "4. Wymagają uwagi", "5. Zagrożeni", "6. Uśpieni", "7. Straceni" };
        /// <summary>
        /// Suggested actions, parallel to SegmentyRfm: seven entries in the same order.
        /// </summary>
        private static readonly string[] AkcjeRfm = {
            "Dbaj: priorytet obsługi, program lojalnościowy, pytaj o polecenia.",
            "Utrzymuj kontakt, proponuj nowości i wyższy koszyk (cross-sell).",
            "Zadzwoń po 2. zakupie: oferta powitalna, poznaj potrzeby.",
            "Przypomnij o sobie: promocja na to, co kupował najczęściej.",
            "Pilny telefon: zapytaj, co się zmieniło; oferta ratunkowa.",
            "Kampania reaktywacyjna (mail/SMS), niski koszt.",
            "Zamknij rozsądnie: jedna próba kontaktu, potem nie inwestuj."
        };

        // --- KH-04 Churn ---------------------------------------------------------------------

        private static DefinicjaRaportu ChurnDef()
        {
            // Returns the cached churn definition after the first build.
            if (_churnDef != null) return _churnDef;
            // Helper definition that includes the time dimensions, so Churn can request "dzien"
            // and get one row per customer and day with its net turnover and contact fields.
            return _churnDef = new DefinicjaRaportu("KH-04#", EModul.Kontrahenci, "", "Churn (pomocniczy)", "", false).Agregat(Zrodla.Sprzedaz)
                .Miara(new Miara("netto", "Obrót netto", "SUM(p.ob_WartNetto * z.znak)", EFormat.Kwota, ESumowanie.Suma))
                .Miara(new Miara("email", "E-mail", "MAX(k.kh_EMail)", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k"))
                .Miara(new Miara("telefon", "Telefon", "MAX(ak.adr_Telefon)", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k", "ak"))
                .Miara(new Miara("opiekun", "Opiekun", "MAX(RTRIM(LTRIM(ISNULL(op.uz_Imie, '') + ' ' + ISNULL(op.uz_Nazwisko, ''))))", EFormat.Tekst, ESumowanie.Brak, true).Wymaga("k", "op"))
                .Wymiary_(Wspolne.Kontrahent("Kontrahent (płatnik)")).Wymiary_(Wspolne.Czas())
                .Filtry_(Wspolne.FiltryKontrahenta()).Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokSprzedazy));
        }

        /// <summary>
        /// Detects customers falling out of their usual buying rhythm. It gathers each customer's
        /// distinct purchase days in the period, takes the median gap between them, and divides the
        /// days since the last purchase by that median. The result is a new table with status,
        /// rhythm, lateness, monthly potential and recent products, sorted by potential.
        /// </summary>
        private static WynikRaportu Churn(KontekstRaportu ctx, ParametryRaportu par, CancellationToken ct)
        {
            var prm = par.Klon();
            // Grouping by customer and day makes each table row one purchase day of one customer.
            prm.Wymiary = new List<string> { "kontrahent", "dzien" };
            prm.Miary = new List<string> { "netto", "email", "telefon", "opiekun" };
            prm.Porownanie = EPorownanie.Brak;
            prm.Przestawna = EGranulacja.Brak;
            var baza = SilnikRaportow.WykonajAgregat(ChurnDef(), prm, ctx, ct);
            // An empty value or "1" switches to "only at risk and lost"; any other text, such as
            // the "0" set by EtykietyKlienta, lists every customer.
            var filtr = par.Filtr("tylko_zagrozeni").Tekst;
            bool tylkoZagrozeni = string.IsNullOrWhiteSpace(filtr) || filtr == "1";
            // Reads the minimum number of purchase days, with default 3, and raises it to at least
            // 2 because a gap needs two days. For example, a parameter of 1 becomes 2.
            int minZakupow = (int)Math.Max(2, BudowniczyZapytania.ParametrLiczbowy(KatalogRaportow.Znajdz("KH-04"), par, "min_zakupow", 3));
            // Builds its own table instead of reshaping the engine's, because the result has one
            // row per customer, not per day.
            var tab = new DataTable();
            tab.Columns.Add("status", typeof(string));
            tab.Columns.Add("kontrahent_k", typeof(int));
            tab.Columns.Add("kontrahent", typeof(string));
            tab.Columns.Add("ostatni", typeof(DateTime));
            tab.Columns.Add("dni_od", typeof(int));
            tab.Columns.Add("rytm", typeof(int));
            tab.Columns.Add("spoznienie", typeof(decimal));
            tab.Columns.Add("zakupy", typeof(int));
            tab.Columns.Add("netto", typeof(decimal));
            tab.Columns.Add("potencjal", typeof(decimal));
            tab.Columns.Add("telefon", typeof(string));
            tab.Columns.Add("email", typeof(string));
            tab.Columns.Add("opiekun", typeof(string));
            tab.Columns.Add("ostatnio", typeof(string));
            tab.Columns.Add("etykieta", typeof(string));
            // Product names per customer, fetched by a separate query over the same period and
            // keyed by customer id.
            var ostatnioMapa = OstatnioKupowane(ctx, par, ct); // trzy najświeższe towary per klient
            // Counters indexed by status: 0 active, 1 at risk, 2 lost.
            var licznikStatus = new int[3];
            // Only rows with a real date are used. Customer keys are grouped as invariant-culture
            // strings.
            foreach (var grupa in baza.Tabela.Rows.Cast<DataRow>().Where(r => r["dzien"] is DateTime).GroupBy(r => Convert.ToString(r["kontrahent_k"], CultureInfo.InvariantCulture)))
            {
                // Groups whose key is not an integer, such as an empty key, are skipped.
                if (!int.TryParse(grupa.Key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int kid)) continue;
                // Distinct purchase days in date order, so several documents on one day count
                // once.
                var dni = grupa.Select(r => (DateTime)r["dzien"]).Distinct().OrderBy(d => d).ToList();
                if (dni.Count < minZakupow) continue;
                var odstepy = new List<int>();
                // Gaps in days between consecutive purchase days; n days give n−1 gaps.
                for (int i = 1; i < dni.Count; i++) odstepy.Add((int)(dni[i] - dni[i - 1]).TotalDays);
                odstepy.Sort();
                // Median gap; with an even count, the two middle gaps are averaged using integer
                // division. Gaps 7, 10, 14 give 10; 7, 10, 14, 30 give 12; 5, 6 give 5.
                int rytm = odstepy.Count % 2 == 1 ? odstepy[odstepy.Count / 2] : (odstepy[odstepy.Count / 2 - 1] + odstepy[odstepy.Count / 2]) / 2;
                // Keeps the divisor at least 1. A gap shorter than a whole day truncates to 0 in
                // the cast above.
                if (rytm < 1) rytm = 1;
                var ostatni = dni.Last();
                // Days from the last purchase day to ctx.Dzis.
                int dniOd = (int)(ctx.Dzis.Date - ostatni).TotalDays;
                // The lateness ratio is rounded to two decimals before the status test. With a
                // rhythm of 10: 45 days gives 4.50 (lost), 25 gives 2.50 (at risk), and 20 gives
                // exactly 2.00 (still active, since the test is strictly greater).
                decimal spoznienie = Math.Round((decimal)dniOd / rytm, 2);
                // Above 4 is lost (status 2), above 2 is at risk (status 1), otherwise active
                // (status 0).
                int status = spoznienie > (decimal)2 * 2 ? 2 : spoznienie > (decimal)2 ? 1 : 0;
                // With the switch on, active customers are counted for the "Aktywni" tile and
                // skipped before a row is built.
                if (tylkoZagrozeni && status == 0) { licznikStatus[0]++; continue; }
                // Net turnover over all the customer's purchase days in the period, with DBNull
                // counted as 0.
                decimal netto = grupa.Sum(r => r["netto"] is DBNull ? 0m : Convert.ToDecimal(r["netto"], CultureInfo.InvariantCulture));
                // Length of activity in months: days from the first to the last purchase divided
                // by 30.4, plus 1, and never below 1. About 121.6 days gives 5 months, so 50 000
                // net gives a potential of 10 000.
                double miesiace = Math.Max(1, (dni.Last() - dni.First()).TotalDays / 30.4 + 1);
                // Name and contact fields are read from the group's first row.
                var any = grupa.First();
                var nt = tab.NewRow();
                // Status texts start with a digit so they sort in severity order. The label is
                // derived from that text.
                nt["status"] = status == 2 ? "3. utracony" : status == 1 ? "2. zagrożony" : "1. aktywny";
                nt["etykieta"] = EtykietaKlienta.DlaStatusuChurn((string)nt["status"]);
                nt["kontrahent_k"] = kid;
                nt["kontrahent"] = Convert.ToString(any["kontrahent"]);
                nt["ostatni"] = ostatni;
                nt["dni_od"] = dniOd;
                nt["rytm"] = rytm;
                nt["spoznienie"] = spoznienie;
                nt["zakupy"] = dni.Count;
                nt["netto"] = netto;
                nt["potencjal"] = Math.Round(netto / (decimal)miesiace, 2);
                nt["telefon"] = any["telefon"]; nt["email"] = any["email"]; nt["opiekun"] = any["opiekun"];
                // Customers missing from the map get an empty string.
                nt["ostatnio"] = ostatnioMapa.TryGetValue(kid, out var lista) ? lista : "";
                tab.Rows.Add(nt);
                // Counts the customers that got a row; active customers are counted here only when
                // the switch is off.
                licznikStatus[status]++;
            }
            // Highest monthly potential first, with status text deciding ties.
            var posortowana = tab.Clone();
            foreach (var r in tab.Rows.Cast<DataRow>().OrderByDescending(r => (decimal)r["potencjal"]).ThenBy(r => (string)r["status"]))
                posortowana.ImportRow(r);
            // Sums the potential of non-active rows only. With the switch on, the table holds no
            // active rows anyway.
            decimal potTotal = 0m;
            foreach (DataRow r in tab.Rows)
                if ((string)r["status"] != "1. aktywny") potTotal += (decimal)r["potencjal"];
            // The engine's SQL is passed on with the new table.
            var wynik = new WynikRaportu { Tabela = posortowana, Sql = baza.Sql, Okres = par.Okres };
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "status", Naglowek = "Status", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "status", KolumnaKlucza = "status" });
            // Hidden id column carrying the customer dimension, so drill-down can find the
            // customer by id.
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "kontrahent_k", Naglowek = "Id", Format = EFormat.Liczba, Wymiar = true, Ukryta = true, WymiarId = "kontrahent" });
            // Visible name column keyed by the hidden id column, so two customers with the same
            // name stay apart.
            var kolKh = new KolumnaWyniku { Nazwa = "kontrahent", Naglowek = "Kontrahent", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "kontrahent", KolumnaKlucza = "kontrahent_k" };
            wynik.Kolumny.Add(kolKh);
            wynik.Kolumny.Add(KolumnaEtykiety());
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "ostatni", Naglowek = "Ostatni zakup", Format = EFormat.Data, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "dni_od", Naglowek = "Dni od zakupu", Format = EFormat.Dni, Sumowanie = ESumowanie.Max });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "rytm", Naglowek = "Rytm (dni)", Format = EFormat.Dni, Sumowanie = ESumowanie.Brak, Opis = "Mediana odstępu między dniami zakupowymi." });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "spoznienie", Naglowek = "Spóźnienie (× rytm)", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Brak, Opis = "Dni od zakupu / rytm; > 2 zagrożony, > 4 utracony." });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "zakupy", Naglowek = "Dni zakupowe", Format = EFormat.Liczba, Sumowanie = ESumowanie.Suma });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "netto", Naglowek = "Obrót netto (okres)", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "potencjal", Naglowek = "Utracony potencjał (mies.)", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma, Opis = "Średni miesięczny obrót w okresie aktywności." });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "telefon", Naglowek = "Telefon", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "email", Naglowek = "E-mail", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "opiekun", Naglowek = "Opiekun", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "ostatnio", Naglowek = "Ostatnio kupowane", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak, Opis = "Trzy towary z ostatnich zakupów w okresie (od najświeższego) — o co zapytać przy telefonie." });
            // Groups by status and then by customer.
            wynik.KolumnyWymiarow = new List<KolumnaWyniku> { wynik.Kolumny[0], kolKh };
            // The tiles come from the counters; "Aktywni" includes customers that were counted but
            // hidden by the switch.
            wynik.Kpi.Add(new Kpi { Id = "zagr", Nazwa = "Zagrożeni", Wartosc = licznikStatus[1], Format = EFormat.Liczba, WzrostDobry = false });
            wynik.Kpi.Add(new Kpi { Id = "utr", Nazwa = "Utraceni", Wartosc = licznikStatus[2], Format = EFormat.Liczba, WzrostDobry = false });
            wynik.Kpi.Add(new Kpi { Id = "pot", Nazwa = "Utracony potencjał (mies.)", Wartosc = potTotal, Format = EFormat.Kwota, WzrostDobry = false });
            wynik.Kpi.Add(new Kpi { Id = "akt", Nazwa = "Aktywni (w rytmie)", Wartosc = licznikStatus[0], Format = EFormat.Liczba });
            // Tells the user that active customers were counted but not listed.
            if (tylkoZagrozeni) wynik.Ostrzezenia.Add("Pokazani tylko zagrożeni i utraceni (przełącznik w parametrach); aktywni policzeni w kaflu.");
            return wynik;
        }

        /// <summary>Trzy ostatnio kupowane unikalne towary per klient w okresie (od najświeższego) — sklejane przez FOR XML PATH.</summary>
        private static Dictionary<int, string> OstatnioKupowane(KontekstRaportu ctx, ParametryRaportu par, CancellationToken ct)
        {
            // Half-open period [od, do), the same bounds used in the query below.
            var prm = new Dictionary<string, object> { ["od"] = par.Okres.Od, ["do"] = par.Okres.Do };
            // For each payer with sales in the period, OUTER APPLY takes the three product names
            // with the latest purchase, with higher net breaking ties. FOR XML PATH('') with TYPE
            // and .value joins them as plain text without XML escaping, and STUFF removes the
            // leading ", ". Products are grouped by name, so two products with the same name merge
            // into one.
            const string sql =
                "SELECT k.kh, x.lista\n" +
                "FROM (SELECT DISTINCT d.dok_PlatnikId AS kh FROM dbo.dok__Dokument d WHERE " + SprzedazWhere + " AND d.dok_PlatnikId IS NOT NULL AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do) k\n" +
                "OUTER APPLY (SELECT STUFF((SELECT ', ' + q.nazwa FROM (SELECT TOP 3 t.tw_Nazwa AS nazwa, MAX(d.dok_DataWyst) AS ost, SUM(p.ob_WartNetto) AS netto\n       FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId\n       WHERE d.dok_PlatnikId = k.kh AND " + SprzedazWhere + " AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do\n       GROUP BY t.tw_Nazwa ORDER BY MAX(d.dok_DataWyst) DESC, SUM(p.ob_WartNetto) DESC) q\n       FOR XML PATH(''), TYPE).value('.', 'varchar(max)'), 1, 2, '') AS lista) x";
            // Runs the text with the named parameters through the context.
            var tab = ctx.Wykonaj(sql, prm, ct);
            var wynik = new Dictionary<int, string>();
            // Rows without a payer id or without a list are skipped; the id is the dictionary key.
            foreach (DataRow r in tab.Rows)
                if (!(r["kh"] is DBNull) && !(r["lista"] is DBNull))
                    wynik[Convert.ToInt32(r["kh"], CultureInfo.InvariantCulture)] = Convert.ToString(r["lista"]);
            return wynik;
        }

        // --------------------------------------------------------- 9. Karta klienta

        private static WynikRaportu KartaKlienta(KontekstRaportu ctx, ParametryRaportu par, CancellationToken ct)
        {
            // Delay thresholds for the payment grade: 7 days (B/C boundary) and 30 days (C/D
            // boundary).
            const int progAnn = 7, progOstatnia = 30;
            // Search text with spaces trimmed; null becomes empty.
            var szukany = (par.Filtr("kontrahent_txt").Tekst ?? "").Trim();
            // One flat table holds every section: section name, item, text, two optional amounts
            // and an optional date.
            var t = new DataTable();
            t.Columns.Add("sekcja", typeof(string)); t.Columns.Add("pozycja", typeof(string)); t.Columns.Add("wartosc", typeof(string));
            t.Columns.Add("kwota", typeof(decimal)); t.Columns.Add("kwota2", typeof(decimal)); t.Columns.Add("data", typeof(DateTime));
            var wynik = new WynikRaportu { Tabela = t, Okres = par.Okres };
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "sekcja", Naglowek = "Sekcja", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "sekcja", KolumnaKlucza = "sekcja" });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "pozycja", Naglowek = "Pozycja", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "wartosc", Naglowek = "Wartość / opis", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "kwota", Naglowek = "Kwota", Format = EFormat.Kwota, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "kwota2", Naglowek = "Kwota 2", Format = EFormat.Kwota, Sumowanie = ESumowanie.Brak });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "data", Naglowek = "Data", Format = EFormat.Data, Sumowanie = ESumowanie.Brak });
            // Groups the rows by section and item.
            wynik.KolumnyWymiarow = new List<KolumnaWyniku> { wynik.Kolumny[0], wynik.Kolumny[1] };
            // Appends one row; null amounts and dates are stored as DBNull and a null text as "".
            // The sections are added in numbered order.
            Action<string, string, string, decimal?, decimal?, DateTime?> dodaj = (s, p, v, k1, k2, d) =>
            {
                var r = t.NewRow();
                r["sekcja"] = s; r["pozycja"] = p; r["wartosc"] = v ?? "";
                r["kwota"] = k1.HasValue ? (object)k1.Value : DBNull.Value;
                r["kwota2"] = k2.HasValue ? (object)k2.Value : DBNull.Value;
                r["data"] = d.HasValue ? (object)d.Value : DBNull.Value;
                t.Rows.Add(r);
            };
            // Fewer than two characters produces only an instruction row, with no database query.
            if (szukany.Length < 2)
            {
                dodaj("0. Wybór klienta", "Wpisz w parametrach nazwę, symbol lub NIP kontrahenta (co najmniej 2 znaki) i naciśnij Enter.", "", null, null, null);
                return wynik;
            }
            // Text of the form "#123" searches by exact customer id. The id is parsed again when
            // the query parameters are built.
            bool jestId = szukany.StartsWith("#", StringComparison.Ordinal) && int.TryParse(szukany.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int szukId);
            // „Jednorazowy” ukrywa listę roboczą (ekrany Subiekta zapisują w niej karty szukania); wprost po nazwie nadal da się znaleźć.
            var znalezieni = ctx.Wykonaj(
                "SELECT TOP 30 k.kh_Id, k.kh_Symbol, a.adr_Nazwa, a.adr_NIP, a.adr_Miejscowosc FROM dbo.kh__Kontrahent k\nLEFT JOIN dbo.adr__Ewid a ON a.adr_IdObiektu = k.kh_Id AND a.adr_TypAdresu = 1\n" +
                "WHERE " + (jestId ? "k.kh_Id = @id" : "ISNULL(k.kh_Jednorazowy, 0) = 0 AND (a.adr_Nazwa LIKE @s OR k.kh_Symbol LIKE @s OR a.adr_NIP LIKE @s OR a.adr_NazwaPelna LIKE @s)") + "\n" +
                "ORDER BY CASE WHEN a.adr_Nazwa = @dokl OR k.kh_Symbol = @dokl OR a.adr_NIP = @dokl THEN 0 ELSE 1 END, a.adr_Nazwa",
                new Dictionary<string, object> { ["s"] = BazaSubiekta.TekstVarChar("%" + BudowniczyZapytania.Like(szukany) + "%", 260), ["dokl"] = BazaSubiekta.TekstVarChar(szukany, 255), ["id"] = jestId ? (object)int.Parse(szukany.Substring(1), CultureInfo.InvariantCulture) : (object)DBNull.Value }, ct);
            // No match produces a single message row and an early return.
            if (znalezieni.Rows.Count == 0)
            {
                dodaj("0. Wybór klienta", "Nie znaleziono kontrahenta pasującego do „" + szukany + "”.", "", null, null, null);
                return wynik;
            }
            // Several matches, where the first one is not an exact match on name, symbol or NIP,
            // produce a list of up to 30 candidates. Because the query sorts exact matches first,
            // typing "ABC" when both "ABC" and "ABCD" exist picks "ABC" directly. Name and symbol
            // are compared ignoring case in the current culture; NIP is compared ignoring case,
            // ordinally.
            if (znalezieni.Rows.Count > 1 && !string.Equals(Convert.ToString(znalezieni.Rows[0]["adr_Nazwa"]), szukany, StringComparison.CurrentCultureIgnoreCase)
                && !string.Equals(Convert.ToString(znalezieni.Rows[0]["kh_Symbol"]), szukany, StringComparison.CurrentCultureIgnoreCase)
                && !string.Equals(Convert.ToString(znalezieni.Rows[0]["adr_NIP"]), szukany, StringComparison.OrdinalIgnoreCase))
            {
                // Each candidate shows its symbol, NIP and town so the user can type a unique
                // value.
                foreach (DataRow r in znalezieni.Rows)
                    dodaj("0. Wybór klienta — doprecyzuj (wpisz symbol lub NIP)", Convert.ToString(r["adr_Nazwa"]),
                        "symbol " + r["kh_Symbol"] + " · NIP " + r["adr_NIP"] + " · " + r["adr_Miejscowosc"], null, null, null);
                return wynik;
            }
            // From here on, every query is limited to this one customer id.
            int khId = Convert.ToInt32(znalezieni.Rows[0]["kh_Id"]);
            // od2 is the start of the previous window with the same length as the period: for a
            // 90-day period it is 90 days before od. od24 is 24 months before the end of the
            // period and is used for turnover, payments, discounts and returns.
            var prm = new Dictionary<string, object> { ["kh"] = khId, ["dzis"] = ctx.Dzis, ["od"] = par.Okres.Od, ["do"] = par.Okres.Do, ["od2"] = par.Okres.Od.AddDays(-par.Okres.LiczbaDni), ["od24"] = par.Okres.Do.AddMonths(-24) };
            // --- kartoteka ---
            var kh = ctx.Wykonaj(
                "SELECT k.kh_Symbol, a.adr_Nazwa, a.adr_NazwaPelna, a.adr_NIP, a.adr_Ulica, a.adr_NrDomu, a.adr_NrLokalu, a.adr_Kod, a.adr_Miejscowosc, a.adr_Telefon, k.kh_EMail,\n" +
                "       gk.grk_Nazwa, RTRIM(LTRIM(ISNULL(op.uz_Imie, '') + ' ' + ISNULL(op.uz_Nazwisko, ''))) AS opiekun, k.kh_MaxWartKred, k.kh_MaxDniSp, k.kh_Cena, rab.rt_Nazwa, rab.rt_Procent, k.kh_Zablokowany, k.kh_DataDodania, k.kh_Osoba,\n" +
                "       woj.woj_Nazwa, bra.bra_Nazwa, reg.reg_Nazwa, zpo.zpo_Nazwa, k.kh_ZgodaEMail, k.kh_ZgodaMark, k.kh_EFakturyZgoda, cechy.lista AS cechy\n" +
                "FROM dbo.kh__Kontrahent k LEFT JOIN dbo.adr__Ewid a ON a.adr_IdObiektu = k.kh_Id AND a.adr_TypAdresu = 1\n" +
                "OUTER APPLY (SELECT STUFF((SELECT ', ' + sc.ckh_Nazwa FROM dbo.kh_CechaKh ck JOIN dbo.sl_CechaKh sc ON sc.ckh_Id = ck.ck_IdCecha WHERE ck.ck_IdKhnt = k.kh_Id ORDER BY sc.ckh_Nazwa FOR XML PATH(''), TYPE).value('.', 'varchar(max)'), 1, 2, '') AS lista) cechy\n" +
                "LEFT JOIN dbo.sl_GrupaKh gk ON gk.grk_Id = k.kh_IdGrupa LEFT JOIN dbo.pd_Uzytkownik op ON op.uz_Id = k.kh_IdOpiekun LEFT JOIN dbo.sl_Rabat rab ON rab.rt_id = k.kh_IdRabat\n" +
                "LEFT JOIN dbo.sl_Wojewodztwo woj ON woj.woj_Id = a.adr_IdWojewodztwo LEFT JOIN dbo.sl_CrmBranza bra ON bra.bra_Id = k.kh_IdBranza LEFT JOIN dbo.sl_CrmRegion reg ON reg.reg_Id = k.kh_IdRegion LEFT JOIN dbo.sl_CrmZrodloPozyskania zpo ON zpo.zpo_Id = k.kh_IdPozyskany\n" +
                "WHERE k.kh_Id = @kh", prm, ct).Rows[0];
            // Section 1: master data and trading terms from the customer card.
            const string A1 = "1. Dane i warunki";
            // Uses the full name, or the short name when the full name is empty.
            dodaj(A1, "Nazwa", Tx(kh["adr_NazwaPelna"], Tx(kh["adr_Nazwa"], "")), null, null, null);
            dodaj(A1, "Symbol / NIP", Tx(kh["kh_Symbol"], "") + " / " + Tx(kh["adr_NIP"], "") + (Convert.ToBoolean(kh["kh_Osoba"]) ? " (osoba)" : ""), null, null, null);
            // Builds the address; the flat number is added after "/" only when present, and the
            // province in brackets only when known.
            dodaj(A1, "Adres", (Tx(kh["adr_Ulica"], "") + " " + Tx(kh["adr_NrDomu"], "") + (Tx(kh["adr_NrLokalu"], "") != "" ? "/" + Tx(kh["adr_NrLokalu"], "") : "") + ", " + Tx(kh["adr_Kod"], "") + " " + Tx(kh["adr_Miejscowosc"], "") + (Tx(kh["woj_Nazwa"], "") != "" ? " (" + Tx(kh["woj_Nazwa"], "") + ")" : "")).Trim(), null, null, null);
            dodaj(A1, "Telefon / e-mail", Tx(kh["adr_Telefon"], "") + " / " + Tx(kh["kh_EMail"], ""), null, null, null);
            dodaj(A1, "Grupa / cechy / opiekun", Tx(kh["grk_Nazwa"], "(brak grupy)") + " · cechy: " + Tx(kh["cechy"], "(brak)") + " · opiekun: " + Tx(kh["opiekun"], "(brak)"), null, null, null);
            // Only a boxed true gives "tak"; DBNull or false gives "nie".
            dodaj(A1, "Zgody", "e-mail: " + Zgoda(kh["kh_ZgodaEMail"]) + " · marketing: " + Zgoda(kh["kh_ZgodaMark"]) + " · e-faktura: " + Zgoda(kh["kh_EFakturyZgoda"]), null, null, null);
            dodaj(A1, "Branża / region / źródło", Tx(kh["bra_Nazwa"], "-") + " / " + Tx(kh["reg_Nazwa"], "-") + " / " + Tx(kh["zpo_Nazwa"], "-"), null, null, null);
            // Runs the whole Rfm and Churn computation for every customer in the period, then
            // picks out this customer's labels.
            dodaj(A1, "Etykieta (segment)", EtykietyKlienta(ctx, par, khId, ct), null, null, null);
            // Kartoteka to stan bieżący — poziom cen i rabat w karcie są dzisiejsze.
            dodaj(A1, "Warunki handlowe", "poziom cen " + Tx(kh["kh_Cena"], "") + ", rabat " + Tx(kh["rt_Nazwa"], "brak") + (kh["rt_Procent"] is DBNull ? "" : " " + Convert.ToDecimal(kh["rt_Procent"]).ToString("0.##", CultureInfo.CurrentCulture) + " %") + ", limit kredytu " + (kh["kh_MaxWartKred"] is DBNull ? "brak" : Convert.ToDecimal(kh["kh_MaxWartKred"]).ToString("N2", CultureInfo.CurrentCulture)) + ", dozwolone spóźnienie " + Tx(kh["kh_MaxDniSp"], "0") + " dni" + (Convert.ToBoolean(kh["kh_Zablokowany"]) ? " · ZABLOKOWANY" : ""),
                kh["kh_MaxWartKred"] is DBNull ? null : (decimal?)Convert.ToDecimal(kh["kh_MaxWartKred"]), null, kh["kh_DataDodania"] is DateTime ? (DateTime?)kh["kh_DataDodania"] : null);
            // --- obrót i marża miesięcznie ---
            var miesiace = ctx.Wykonaj(
                "SELECT DATEADD(month, DATEDIFF(month, 0, d.dok_DataWyst), 0) AS m, SUM(p.ob_WartNetto * z.znak) AS netto,\n" +
                "       SUM((p.ob_WartNetto - CASE WHEN p.ob_TowRodzaj = 4 THEN 0 WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag WHEN p.ob_TowRodzaj IN (1, 8) THEN ISNULL(c.tc_CenaNetto0, 0) * p.ob_IloscMag ELSE 0 END) * z.znak) AS marza, COUNT(DISTINCT d.dok_Id) AS n\n" +
                "FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id\n" +
                "CROSS APPLY (SELECT CASE WHEN d.dok_Typ = 14 THEN -p.ob_Znak ELSE p.ob_Znak END AS znak) z LEFT JOIN dbo.tw_Cena c ON c.tc_IdTowar = p.ob_TowId\n" +
                "WHERE d.dok_PlatnikId = @kh AND " + SprzedazWhere + " AND d.dok_DataWyst >= @od24 AND d.dok_DataWyst < @do\n" +
                "GROUP BY DATEADD(month, DATEDIFF(month, 0, d.dok_DataWyst), 0) ORDER BY 1", prm, ct);
            // Section 2: one row per calendar month; DATEADD/DATEDIFF in the query cuts each date
            // to the first of its month.
            const string A2 = "2. Obrót i marża po miesiącach (24 mies.)";
            // Running totals for the summary row and the KPI tiles.
            decimal laczObr = 0m, laczMarza = 0m;
            foreach (DataRow r in miesiace.Rows)
            {
                decimal netto = Convert.ToDecimal(r["netto"]), marza = Convert.ToDecimal(r["marza"]);
                laczObr += netto; laczMarza += marza;
                // The margin % is shown only when the month's net is not 0. For example, 20 000
                // net with 5 000 margin gives 25.0 %.
                dodaj(A2, ((DateTime)r["m"]).ToString("yyyy-MM", CultureInfo.InvariantCulture), r["n"] + " dok., marża " + (netto != 0 ? (marza / netto * 100).ToString("0.0", CultureInfo.CurrentCulture) + " %" : "-"),
                    netto, marza, (DateTime)r["m"]);
            }
            // The summary row shows the total margin % only when total net is not 0.
            dodaj(A2, "RAZEM 24 mies.", "netto / marża" + (laczObr != 0 ? " (" + (laczMarza / laczObr * 100).ToString("0.0", CultureInfo.CurrentCulture) + " %)" : ""), laczObr, laczMarza, null);
            // --- należności i płatności ---
            var nal = ctx.Wykonaj(
                "SELECT ISNULL(SUM(nzf_Wartosc), 0) AS saldo, ISNULL(SUM(CASE WHEN nzf_TerminPlatnosci < @dzis THEN nzf_Wartosc ELSE 0 END), 0) AS po, MAX(DATEDIFF(day, nzf_TerminPlatnosci, @dzis)) AS najst, COUNT(*) AS n\n" +
                "FROM dbo.nz__Finanse WHERE nzf_Typ = 39 AND nzf_TypObiektu = 1 AND nzf_IdObiektu = @kh AND nzf_WartoscWaluta > 0 AND ISNULL(nzf_Status, 1) <>2", prm, ct).Rows[0];
            // Payment history since od24. The average delay is weighted by amount: SUM(days ×
            // amount) / SUM(amount), using the PLN value unless it is 0, in which case the
            // currency value. For example, 1 000 paid 10 days late and 3 000 paid 2 days early
            // give (10 000 − 6 000) / 4 000 = 1 day. NULLIF makes it NULL when there are no
            // payments.
            var spl = ctx.Wykonaj(
                "SELECT COUNT(*) AS n, SUM(CASE WHEN sp.nzs_Data > f.nzf_TerminPlatnosci THEN 1 ELSE 0 END) AS po,\n" +
                "       SUM(DATEDIFF(day, f.nzf_TerminPlatnosci, sp.nzs_Data) * ISNULL(NULLIF(sp.nzs_WartoscSplatyPLN, 0), sp.nzs_WartoscWaluta)) / NULLIF(SUM(ISNULL(NULLIF(sp.nzs_WartoscSplatyPLN, 0), sp.nzs_WartoscWaluta)), 0) AS sr, MAX(DATEDIFF(day, f.nzf_TerminPlatnosci, sp.nzs_Data)) AS mx\n" +
                "FROM dbo.nz_FinanseSplata sp JOIN dbo.nz__Finanse f ON f.nzf_Id = sp.nzs_IdDlugu AND f.nzf_Typ = 39 AND f.nzf_TypObiektu = 1\n" +
                "WHERE f.nzf_IdObiektu = @kh AND sp.nzs_Data >= @od24", prm, ct).Rows[0];
            // Section 3. The open receivables query above sums the balance and the part with a due
            // date before today, and returns the largest number of days past the due date.
            const string A3 = "3. Należności i płatności";
            // "Oldest" is shown only when it is more than 0 days past due.
            dodaj(A3, "Należności otwarte", nal["n"] + " rozrachunków, po terminie " + Convert.ToDecimal(nal["po"]).ToString("N2", CultureInfo.CurrentCulture) + (nal["najst"] is DBNull || Convert.ToInt32(nal["najst"]) <= 0 ? "" : ", najstarsza " + nal["najst"] + " dni po terminie"),
                Convert.ToDecimal(nal["saldo"]), Convert.ToDecimal(nal["po"]), null);
            decimal? sr = spl["sr"] is DBNull ? (decimal?)null : Convert.ToDecimal(spl["sr"]);
            // Grades the average delay with the same thresholds as the scoring measure. For
            // example, 12 days gives C. No payments give a separate text.
            string rekomendacja = sr.HasValue ? (sr <= 0 ? "A — płaci w terminie" : sr <= progAnn ? "B — drobne opóźnienia" : sr <= progOstatnia ? "C — spóźnia się" : "D — chronicznie po terminie") : "brak spłat w 24 mies.";
            dodaj(A3, "Terminowość (24 mies.)", spl["n"] + " spłat, " + spl["po"] + " po terminie; średnie opóźnienie " + (sr.HasValue ? sr.Value.ToString("0", CultureInfo.CurrentCulture) + " dni" : "-") + (spl["mx"] is DBNull ? "" : ", maks. " + spl["mx"] + " dni") + " → " + rekomendacja, sr, null, null);
            // --- wykorzystanie limitu kredytowego (saldo / limit, jak KH-11) ---
            decimal? limitCredyt = kh["kh_MaxWartKred"] is DBNull ? (decimal?)null : Convert.ToDecimal(kh["kh_MaxWartKred"]);
            // Open balance, used in the credit-limit ratio.
            decimal saldoKarta = Convert.ToDecimal(nal["saldo"]);
            // A null limit makes the lifted comparison "> 0" false, so no limit and a limit of 0
            // both give "brak limitu". For example, a balance of 12 000 against a limit of 10 000
            // gives 120 % and PRZEKROCZONY.
            dodaj(A3, "Wykorzystanie limitu kredytu",
                limitCredyt > 0 ? (saldoKarta / limitCredyt.Value * 100).ToString("0", CultureInfo.CurrentCulture) + " % (saldo " + saldoKarta.ToString("N2", CultureInfo.CurrentCulture) + " / limit " + limitCredyt.Value.ToString("N2", CultureInfo.CurrentCulture) + ")" + (saldoKarta > limitCredyt.Value ? " — PRZEKROCZONY" : "") : "brak limitu w kartotece",
                limitCredyt > 0 ? Math.Round(saldoKarta / limitCredyt.Value * 100, 1) : (decimal?)null, null, null);
            // Gets the same parameter dictionary, so its query can use @kh, @od24 and @do.
            SekcjeDodatkowe(ctx, prm, ct, dodaj);
            // Adds the returns section for this customer over the same 24-month window.
            DefinicjeZwrotow.SekcjaKarty(ctx, khId, new Okres(par.Okres.Do.AddMonths(-24), par.Okres.Do), ct, dodaj);
            // --- ostatnie dokumenty ---
            var ostatnie = ctx.Wykonaj(
                "SELECT TOP 10 d.dok_NrPelny, CASE d.dok_Typ WHEN 1 THEN 'FZ' WHEN 2 THEN CASE d.dok_Podtyp WHEN 1 THEN 'FSd' WHEN 2 THEN 'FSz' WHEN 3 THEN 'FSzal' WHEN 4 THEN 'FSzc' WHEN 5 THEN 'FSzk' ELSE 'FS' END WHEN 3 THEN 'RZ' WHEN 4 THEN 'RS' WHEN 5 THEN 'KFZ' WHEN 6 THEN 'KFS' WHEN 9 THEN 'MM' WHEN 10 THEN 'PZ' WHEN 11 THEN 'WZ' WHEN 12 THEN 'PW' WHEN 13 THEN 'RW' WHEN 14 THEN 'ZW' WHEN 15 THEN 'ZD' WHEN 16 THEN 'ZK' WHEN 21 THEN CASE d.dok_Podtyp WHEN 2 THEN 'PAi' ELSE 'PA' END WHEN 29 THEN 'IW' WHEN 35 THEN 'ZPZ' WHEN 36 THEN 'ZWZ' WHEN 51 THEN 'TS' WHEN 62 THEN 'FM' WHEN 67 THEN 'KFM' WHEN 72 THEN 'ZM' ELSE CONVERT(varchar(10), d.dok_Typ) END AS typ, d.dok_DataWyst, d.dok_WartNetto, d.dok_WartBrutto, d.dok_KwDoZaplaty, d.dok_Wystawil\n" +
                "FROM dbo.dok__Dokument d WHERE d.dok_PlatnikId = @kh AND " + SprzedazWhere + " ORDER BY d.dok_DataWyst DESC, d.dok_Id DESC", prm, ct);
            // The ten latest sales documents regardless of the report period. A document with
            // nothing left to pay is shown as settled.
            foreach (DataRow r in ostatnie.Rows)
                dodaj("4. Ostatnie dokumenty", r["typ"] + " " + r["dok_NrPelny"], "wystawił " + Tx(r["dok_Wystawil"], "") + (Convert.ToDecimal(r["dok_KwDoZaplaty"]) != 0 ? ", do zapłaty " + Convert.ToDecimal(r["dok_KwDoZaplaty"]).ToString("N2", CultureInfo.CurrentCulture) : ", rozliczony"),
                    Convert.ToDecimal(r["dok_WartNetto"]), Convert.ToDecimal(r["dok_WartBrutto"]), (DateTime)r["dok_DataWyst"]);
            // --- towary w okresie i te, których przestał kupować ---
            var topTow = ctx.Wykonaj(
                "SELECT TOP 10 t.tw_Symbol, t.tw_Nazwa, SUM(p.ob_IloscMag * z.znak) AS il, SUM(p.ob_WartNetto * z.znak) AS netto, MAX(d.dok_DataWyst) AS ost\n" +
                "FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId\n" +
                "CROSS APPLY (SELECT CASE WHEN d.dok_Typ = 14 THEN -p.ob_Znak ELSE p.ob_Znak END AS znak) z\n" +
                "WHERE d.dok_PlatnikId = @kh AND " + SprzedazWhere + " AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do\n" +
                "GROUP BY t.tw_Symbol, t.tw_Nazwa ORDER BY SUM(p.ob_WartNetto * z.znak) DESC", prm, ct);
            // Top ten products by signed net within [od, do).
            foreach (DataRow r in topTow.Rows)
                dodaj("5. Top towary (okres)", r["tw_Symbol"] + " · " + r["tw_Nazwa"], "ilość " + Convert.ToDecimal(r["il"]).ToString("#,##0.###", CultureInfo.CurrentCulture),
                    Convert.ToDecimal(r["netto"]), null, (DateTime)r["ost"]);
            // Products bought in the previous window [od2, od) but not in the current one. The
            // current-window check uses dok_Status = 1 and types 2, 21, 4, 62 instead of
            // SprzedazWhere.
            var stracone = ctx.Wykonaj(
                "SELECT TOP 15 t.tw_Symbol, t.tw_Nazwa, SUM(p.ob_WartNetto * z.znak) AS netto, MAX(d.dok_DataWyst) AS ost\n" +
                "FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId\n" +
                "CROSS APPLY (SELECT CASE WHEN d.dok_Typ = 14 THEN -p.ob_Znak ELSE p.ob_Znak END AS znak) z\n" +
                "WHERE d.dok_PlatnikId = @kh AND " + SprzedazWhere + " AND d.dok_DataWyst >= @od2 AND d.dok_DataWyst < @od\n" +
                "  AND NOT EXISTS (SELECT 1 FROM dbo.dok__Dokument d2 JOIN dbo.dok_Pozycja p2 ON p2.ob_DokHanId = d2.dok_Id WHERE d2.dok_PlatnikId = @kh AND d2.dok_Status = 1 AND d2.dok_Typ IN (2, 21, 4, 62) AND p2.ob_TowId = t.tw_Id AND d2.dok_DataWyst >= @od AND d2.dok_DataWyst < @do)\n" +
                "GROUP BY t.tw_Symbol, t.tw_Nazwa ORDER BY SUM(p.ob_WartNetto * z.znak) DESC", prm, ct);
            // Shows the date of the last purchase in the earlier window.
            foreach (DataRow r in stracone.Rows)
                dodaj("6. Przestał kupować (kupował w poprzednim okresie)", r["tw_Symbol"] + " · " + r["tw_Nazwa"], "ostatnio " + ((DateTime)r["ost"]).ToString("d", CultureInfo.CurrentCulture),
                    Convert.ToDecimal(r["netto"]), null, (DateTime)r["ost"]);
            // --- oczekuje (zamówienia, wydania) ---
            var oczek = ctx.Wykonaj(
                "SELECT CASE WHEN d.dok_Status IN (5, 6, 7) THEN 'ZK' ELSE 'ZK (częściowo)' END AS co, d.dok_NrPelny, d.dok_DataWyst, d.dok_WartNetto, d.dok_TerminRealizacji AS termin FROM dbo.dok__Dokument d WHERE d.dok_PlatnikId = @kh AND d.dok_Typ = 16 AND (d.dok_Status IN (5, 6, 7) OR d.dok_StatusEx IN (1, 2))\n" +
                "UNION ALL SELECT 'WZ bez faktury', d.dok_NrPelny, d.dok_DataWyst, d.dok_WartNetto, NULL FROM dbo.dok__Dokument d WHERE d.dok_PlatnikId = @kh AND d.dok_Typ = 11 AND d.dok_Podtyp = 0 AND d.dok_Status = 1 AND d.dok_DoDokId IS NULL\n" +
                "  AND NOT EXISTS (SELECT 1 FROM dbo.dok_Pozycja p WHERE p.ob_DokMagId = d.dok_Id AND p.ob_DokHanId IS NOT NULL)\nORDER BY 3 DESC", prm, ct);
            // Open orders and dispatches without an invoice. An order past its completion date
            // compared with ctx.Dzis is flagged; a dispatch has no date and reads "do
            // zafakturowania".
            foreach (DataRow r in oczek.Rows)
                dodaj("7. W toku (zamówienia, wydania bez faktury)", r["co"] + " " + r["dok_NrPelny"], r["termin"] is DateTime ? "termin realizacji " + ((DateTime)r["termin"]).ToString("d", CultureInfo.CurrentCulture) + ((DateTime)r["termin"] < ctx.Dzis ? " — PO TERMINIE" : "") : "do zafakturowania",
                    Convert.ToDecimal(r["dok_WartNetto"]), null, (DateTime)r["dok_DataWyst"]);
            // Adds a "brak" row so the section still appears when nothing is pending.
            if (oczek.Rows.Count == 0)
                dodaj("7. W toku (zamówienia, wydania bez faktury)", "brak", "", null, null, null);
            // The tiles reuse the 24-month totals and the open-receivable sums computed above.
            wynik.Kpi.Add(new Kpi { Id = "obr", Nazwa = "Obrót netto 24 mies.", Wartosc = laczObr, Format = EFormat.Kwota });
            wynik.Kpi.Add(new Kpi { Id = "mar", Nazwa = "Marża 24 mies.", Wartosc = laczMarza, Format = EFormat.Kwota });
            wynik.Kpi.Add(new Kpi { Id = "nal", Nazwa = "Należności otwarte", Wartosc = Convert.ToDecimal(nal["saldo"]), Format = EFormat.Kwota, WzrostDobry = false });
            wynik.Kpi.Add(new Kpi { Id = "po", Nazwa = "Po terminie", Wartosc = Convert.ToDecimal(nal["po"]), Format = EFormat.Kwota, WzrostDobry = false });
            // Header line with name, NIP, town, symbol and a blocked marker.
            wynik.Naglowek = "Klient: " + Tx(kh["adr_NazwaPelna"], Tx(kh["adr_Nazwa"], "")) + " · NIP " + Tx(kh["adr_NIP"], "brak") + " · " + Tx(kh["adr_Miejscowosc"], "") + " · symbol " + Tx(kh["kh_Symbol"], "") + (Convert.ToBoolean(kh["kh_Zablokowany"]) ? " · ZABLOKOWANY" : "");
            // Notes that sections use different windows: the period for 5–7 and 24 months for
            // turnover and payments.
            wynik.Ostrzezenia.Add("Sekcje 5–7 liczone dla okresu " + par.Okres + ", obrót i płatności 24 miesiące wstecz.");
            return wynik;
        }

        /// <summary>Etykieta jednym słowem w karcie klienta: segment RFM (KH-02) + rytm zakupów (Churn, KH-04).</summary>
        private static string EtykietyKlienta(KontekstRaportu ctx, ParametryRaportu par, int khId, CancellationToken ct)
        {
            // A new parameter object copies only the period fields and the date type, so the
            // card's search text and other filters do not reach Rfm and Churn.
            var prm = new ParametryRaportu { Preset = par.Preset, OkresOd = par.OkresOd, OkresDo = par.OkresDo, TypDaty = par.TypDaty, Porownanie = EPorownanie.Brak };
            // Finds this customer by comparing ids as invariant-culture strings. It returns null
            // when the customer had no dated purchase in the period.
            var rfm = Rfm(ctx, prm, ct).Tabela.Rows.Cast<DataRow>()
                .FirstOrDefault(r => Convert.ToString(r["kontrahent_k"], CultureInfo.InvariantCulture) == khId.ToString(CultureInfo.InvariantCulture));
            prm.Filtr("tylko_zagrozeni").Tekst = "0"; // w karcie widzimy każdy rytm, nie tylko „do telefonu”
            // Churn's table stores the id as int, so it is compared directly. The result is null
            // when there were too few purchase days.
            var churn = Churn(ctx, prm, ct).Tabela.Rows.Cast<DataRow>().FirstOrDefault(r => (int)r["kontrahent_k"] == khId);
            // Gives a dash and a reason when the customer is missing from the RFM result.
            string napiszRfm = rfm != null ? (string)rfm["etykieta"] + " (RFM: " + (string)rfm["segment"] + ")" : "— (poza oknem RFM — brak zakupów w okresie)";
            string napiszChurn = churn != null
                ? (string)churn["etykieta"] + " (rytm " + churn["rytm"] + " dni, spóźnienie " + Convert.ToDecimal(churn["spoznienie"]).ToString("0.0", CultureInfo.CurrentCulture) + "×)"
                : "— (za mało dni zakupowych, żeby policzyć rytm)";
            // Joins both labels into one line for the card.
            return "RFM: " + napiszRfm + " · rytm zakupów: " + napiszChurn;
        }

        /// <summary>Sekcja 8: rabaty udzielone i korekty w karcie klienta.</summary>
        private static void SekcjeDodatkowe(KontekstRaportu ctx, Dictionary<string, object> prm, CancellationToken ct, Action<string, string, string, decimal?, decimal?, DateTime?> dodaj)
        {
            // Discounts and returns since od24. The price before discount is net / (1 −
            // discount/100), and the discount is that price minus net. For example, 90 net at 10 %
            // gives 100 and a discount of 10. At a discount of 100 % or more, net is used as is,
            // which avoids dividing by zero and adds 0 discount.
            var dod = ctx.Wykonaj(
                "SELECT ISNULL(SUM((CASE WHEN ISNULL(p.ob_Rabat, 0) < 100 THEN p.ob_WartNetto / (1 - ISNULL(p.ob_Rabat, 0) / 100.0) ELSE p.ob_WartNetto END - p.ob_WartNetto) * z.znak), 0) AS rabat,\n" +
                "       ISNULL(SUM(CASE WHEN ISNULL(p.ob_Rabat, 0) < 100 THEN p.ob_WartNetto / (1 - ISNULL(p.ob_Rabat, 0) / 100.0) ELSE p.ob_WartNetto END * z.znak), 0) AS przed_rabatem,\n" +
                "       COUNT(DISTINCT CASE WHEN d.dok_Typ IN (6, 67, 14) THEN d.dok_Id END) AS korekty_n,\n" +
                "       ISNULL(SUM(CASE WHEN d.dok_Typ IN (6, 67, 14) THEN p.ob_WartNetto * z.znak ELSE 0 END), 0) AS korekty\n" +
                "FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id\n" +
                "CROSS APPLY (SELECT CASE WHEN d.dok_Typ = 14 THEN -p.ob_Znak ELSE p.ob_Znak END AS znak) z\n" +
                "WHERE d.dok_PlatnikId = @kh AND " + SprzedazWhere + " AND d.dok_DataWyst >= @od24 AND d.dok_DataWyst < @do", prm, ct).Rows[0];
            // ISNULL in the query keeps these values non-null even without sales.
            decimal rabat = Convert.ToDecimal(dod["rabat"]), przedRab = Convert.ToDecimal(dod["przed_rabatem"]), korekty = Convert.ToDecimal(dod["korekty"]);
            const string ROd = "8. Rabaty i korekty (24 mies.)";
            // The percentage is shown only when the value before discount is positive; otherwise
            // the text says there were no sales.
            dodaj(ROd, "Rabaty udzielone", przedRab > 0 ? (rabat / przedRab * 100).ToString("0.0", CultureInfo.CurrentCulture) + " % wartości przed rabatem" : "brak sprzedaży",
                rabat, przedRab, null);
            // Return documents are counted distinct and their value is kept with its sign.
            dodaj(ROd, "Korekty i zwroty", Convert.ToInt32(dod["korekty_n"]) + " dok. (KFS/KFM/ZW), wartość ze znakiem", korekty, null, null);
        }

        /// <summary>
        /// Only a boxed true gives "tak"; false, DBNull and any other value give "nie".
        /// </summary>
        private static string Zgoda(object o) => o is bool b && b ? "tak" : "nie";

        /// <summary>
        /// Returns the fallback for null, DBNull or whitespace, and otherwise the trimmed text.
        /// Current culture is used, so numbers such as kh_Cena print in local format.
        /// </summary>
        private static string Tx(object o, string domyslnie = "") =>
            (o == null || o == DBNull.Value || string.IsNullOrWhiteSpace(Convert.ToString(o, CultureInfo.CurrentCulture).Trim())) ? domyslnie : Convert.ToString(o, CultureInfo.CurrentCulture).Trim();
    }
}
