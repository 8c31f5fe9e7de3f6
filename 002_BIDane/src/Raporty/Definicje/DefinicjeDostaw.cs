/*
 * Defines three delivery reports (DST-01 delivery outflow, DST-02 sales by delivery and ZWR-04
 * returns by delivery) by handing each catalog entry a data source and lists of measures,
 * dimensions and filters. Every such piece is a SQL fragment that names table aliases: d/df for
 * the outflow and returns reports, dp/dpf for sales, plus shared ones such as pa, a, s, x, m, kat
 * and kd. The alias pair is passed into the shared builders, so one builder serves both alias
 * sets. Konfiguruj is the single entry point, and it runs the three report setups in turn.
 */
namespace BI.Dane.Raporty.Definicje
{
    using System.Collections.Generic;
    using System.Linq;

    // Raporty dostaw: co z konkretnych dostaw przyszło, co zeszło i ile zostało.
    // Subiekt zapamiętuje, z której dostawy wydał towar (FIFO), więc liczby
    // dotyczą dokładnie tej dostawy.
    // Aliasy: d / df = dokument przyjęcia i jego faktura zakupu w raporcie
    // rozchodu, dp / dpf = to samo w raporcie sprzedaży.
    public static class DefinicjeDostaw
    {
        /// <summary>
        /// Each step looks up its own report code in the catalog and configures only that entry.
        /// </summary>
        public static void Konfiguruj()
        {
            KonfigurujRozchod();
            KonfigurujSprzedaz();
            KonfigurujZwrotyWgDostaw();
        }

        /// <summary>
        /// NULLIF turns an empty code into NULL, so ISNULL gives NULL and '' the same label; a
        /// position with code '' is grouped as '(bez kodu)', exactly like one with no code at all.
        /// </summary>
        private const string KodSql = "ISNULL(NULLIF(pa.ob_NumerSeryjny, ''), '(bez kodu)')";

        /// <summary>
        /// Same NULL-or-empty folding as KodSql, applied to the delivery description.
        /// </summary>
        private const string OpisSql = "ISNULL(NULLIF(pa.ob_Opis, ''), '(bez opisu)')";

        // Lista dostaw do wyboru konkretnych: jeden wpis = jeden dokument przyjęcia
        // (FZ / PZ / PW) z kontrahentem. Okres: w raporcie rozchodu — data
        // dokumentu z okresu raportu; w raporcie sprzedaży — także do 24 miesięcy
        // przed okresem.
        private static string SqlListyDostaw(string dok, string han)
        {
            // The dok alias also picks the date window: with "d" the receipt date must fall inside
            // [@od, @do); with any other alias the lower bound moves back 24 months, so receipts
            // sold later from older stock can still be picked.
            var od = dok == "d"
                ? dok + ".dok_DataWyst >= @od AND " + dok + ".dok_DataWyst < @do"
                : dok + ".dok_DataWyst >= DATEADD(month, -24, @od) AND " + dok + ".dok_DataWyst < @do";
            // The list query returns an id plus one label per receipt. The label is the purchase
            // invoice number with " / " if one is linked, then the receipt number, its date in
            // style 23 (yyyy-mm-dd), the contractor, the transaction tag and the return tag. The
            // warehouse name is appended only in the fallback branch, when there is no contractor
            // name. TOP 5000 with newest-first ordering drops the oldest receipts beyond that
            // count. CROSS APPLY computes x.rodzaj_prz and x.rov once per row so that filters
            // inserted at {filtry} can use them. EXISTS keeps only receipts with at least one
            // position whose movement row has no mr_DoId.
            return "SELECT TOP 5000 " + dok + @".dok_Id,
       CASE WHEN " + han + @".dok_Id IS NOT NULL THEN " + han + ".dok_NrPelny + ' / ' ELSE '' END + " + dok + ".dok_NrPelny + ' · ' + CONVERT(char(10), " + dok + @".dok_DataWyst, 23)
       + ' · ' + ISNULL(ak.adr_Nazwa, CASE WHEN " + dok + @".dok_Typ = 12 THEN 'produkcja' ELSE '(bez kontrahenta)' END + ' (' + ISNULL(m.mag_Nazwa, '') + ')')
       + CASE x.rov WHEN 1 THEN ' · import' WHEN 7 THEN ' · import' WHEN 2 THEN ' · WNT' WHEN 3 THEN ' · trójstronna' ELSE '' END
       + CASE WHEN zw.dok_Id IS NOT NULL THEN ' · zwrot od klienta' ELSE '' END
FROM dbo.dok__Dokument " + dok + @"
LEFT JOIN dbo.dok__Dokument " + han + " ON " + han + ".dok_Id = " + dok + ".dok_DoDokId AND " + han + @".dok_Typ = 1
LEFT JOIN dbo.dok__Dokument zw ON zw.dok_Id = " + dok + @".dok_DoDokId AND zw.dok_Typ IN (6, 14, 67)
LEFT JOIN dbo.kh__Kontrahent k ON k.kh_Id = " + dok + @".dok_PlatnikId
LEFT JOIN dbo.adr__Ewid ak ON ak.adr_IdObiektu = k.kh_Id AND ak.adr_TypAdresu = 1
LEFT JOIN dbo.adr__Ewid kd ON kd.adr_IdObiektu = k.kh_Id AND kd.adr_TypAdresu = 1
LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = " + dok + @".dok_MagId
CROSS APPLY (SELECT " + Zrodla.RodzajPrzyjecia(dok, han) + " AS rodzaj_prz, " + Zrodla.RodzajTransakcjiDostawy(dok, han) + @" AS rov) x
WHERE " + dok + ".dok_Typ IN (10, 12, 29) AND " + dok + ".dok_Status IN (1, 4) AND " + od + @"
  AND EXISTS (SELECT 1 FROM dbo.dok_Pozycja p JOIN dbo.dok_MagRuch a ON a.mr_PozId = p.ob_Id AND a.mr_DoId IS NULL WHERE p.ob_DokMagId = " + dok + @".dok_Id)
  {filtry}
ORDER BY " + dok + ".dok_DataWyst DESC, " + dok + ".dok_Id DESC";
        }

        // Filtry raportu, które zawężają też listę dostaw do wyboru.
        private static string[] FiltryZawezajaceListe(string dok)
        {
            // These ids mark which of the report's filters also narrow the pick list. The outflow
            // report ("d") narrows by contractor, document and warehouse filters; the sales report
            // narrows only by transaction type, receipt kind and supplier text, because its other
            // filters describe the sale rather than the receipt.
            return dok == "d"
                ? new[] { "kontrahent_txt", "grupakh", "cechakh", "wojewodztwo", "panstwo", "opiekun", "branza", "region", "rov", "rodzaj_prz", "magazyn", "kategoria", "operator", "wystawil" }
                : new[] { "rov", "rodzaj_prz", "dostawca_dost_txt" };
        }

        // Wymiary dostawy wspólne dla raportów dostaw (dok = dokument przyjęcia,
        // han = powiązana faktura zakupu).
        private static IEnumerable<Wymiar> WymiaryDostawy(string dok, string han)
        {
            // The receipt dimensions are built from the dok/han aliases, so the same five
            // dimensions work over d/df and dp/dpf.
            yield return new Wymiar("kod", "Kod dostawy", KodSql, null, EGranulacja.Brak).ZOpisem("Kod dostawy z pozycji dokumentu przyjęcia (FZ/PZ/PW) — Subiekt przenosi go na każdy rozchód z tej dostawy.");
            // Groups on the folded description from OpisSql; empty and missing descriptions share
            // one group.
            yield return new Wymiar("opis_dostawy", "Opis dostawy", OpisSql, null, EGranulacja.Brak);
            // Groups by receipt id but labels with the same invoice-prefix and number text as the
            // pick list, using ' z ' before the date instead of separators.
            yield return new Wymiar("dok_przyjecia", "Dokument przyjęcia", dok + ".dok_Id", "CASE WHEN " + han + ".dok_Id IS NOT NULL THEN " + han + ".dok_NrPelny + ' / ' ELSE '' END + " + dok + @".dok_NrPelny + ' z ' + CONVERT(char(10), " + dok + @".dok_DataWyst, 23)", EGranulacja.Brak).ZOpisem("Faktura zakupu / PZ albo PW z datą — jedna dostawa może mieć kilka towarów.");
            // The group key is the numeric code from the CROSS APPLY; the label is a CASE built
            // from RodzajePrzyjecia.
            yield return new Wymiar("rodzaj_prz", "Rodzaj przyjęcia", "x.rodzaj_prz", DefinicjeKontrolaCen.EtykietaCase("x.rodzaj_prz", RodzajePrzyjecia), EGranulacja.Brak);
            // Labels come from RodzajeTransakcji, where "-1" stands for receipts with no purchase
            // VAT transaction.
            yield return new Wymiar("rov", "Rodzaj transakcji dostawy", "x.rov", DefinicjeKontrolaCen.EtykietaCase("x.rov", RodzajeTransakcji), EGranulacja.Brak).ZOpisem("Rodzaj transakcji VAT z faktury zakupu (import, WNT, krajowy…); produkcja i inne przyjęcia — „nie dotyczy”.");
        }

        /// <summary>
        /// The same filter set serves both alias pairs; only the pick-list query and the
        /// description text depend on dok.
        /// </summary>
        private static IEnumerable<DefinicjaFiltru> FiltryDostawy(string dok, string han)
        {
            // The chosen receipt ids are substituted into IN ({in}). The description's extra "and
            // 24 months before it" is added for every alias except "d", matching the date window
            // in SqlListyDostaw.
            yield return new DefinicjaFiltru("dok_przyjecia", "Dokumenty przyjęcia", ESlownik.Brak, dok + ".dok_Id IN ({in})")
                .ZZapytania(SqlListyDostaw(dok, han),
                    FiltryZawezajaceListe(dok))
                .Wierzch()
                .ZOpisem(
                    "Zaznacz dostawy (FZ / PZ / PW), które mają wejść do raportu — lista z okresu u góry" + (dok == "d" ? "" : " i 24 miesięcy przed nim") + ", zawężona pozostałymi filtrami "
                    + "(dostawca, rodzaj transakcji, rodzaj przyjęcia…) po „Pokaż raport”; szukajka w liście zawęża po numerze, dostawcy lub słowie „import”, a „Wszystkie” zaznacza widoczne. Puste = wszystkie dostawy.");
            // The items come from RodzajePrzyjecia, so the filter codes match the x.rodzaj_prz
            // values used by the dimension.
            yield return new DefinicjaFiltru("rodzaj_prz", "Rodzaj przyjęcia", ESlownik.Brak, "x.rodzaj_prz IN ({in})")
            { Pozycje = DefinicjeKontrolaCen.Pozycje(RodzajePrzyjecia) }.Wierzch()
                .ZOpisem("Zakup z faktury (FZ), PZ bez faktury, produkcja (PW) — np. tylko produkcja własna albo tylko zakupy.");
            // The items come from RodzajeTransakcji; ticking "import towarów" and the simplified
            // import gives IN (1, 7).
            yield return new DefinicjaFiltru("rov", "Rodzaj transakcji", ESlownik.Brak, "x.rov IN ({in})")
            { Pozycje = DefinicjeKontrolaCen.Pozycje(RodzajeTransakcji) }.Wierzch()
                .ZOpisem("Np. „import towarów” i „nabycie wewnątrzwspólnotowe (WNT)” = towar przyjęty z importu.");
            // A free-text LIKE on the raw code column, not on the '(bez kodu)' label.
            yield return new DefinicjaFiltru("kod_txt", "Kod dostawy", ETypFiltru.Tekst, "pa.ob_NumerSeryjny LIKE {p}");
            // Also a LIKE on the raw column, so typing the '(bez opisu)' placeholder will not
            // match empty descriptions.
            yield return new DefinicjaFiltru("opis_txt", "Opis dostawy", ETypFiltru.Tekst, "pa.ob_Opis LIKE {p}");
            // Checks both the full and the original number on the receipt and on the linked
            // invoice. With no invoice the han columns are NULL, so those two LIKEs fail and the
            // receipt matches only by its own numbers.
            yield return new DefinicjaFiltru("numer_txt", "Numer dokumentu przyjęcia", ETypFiltru.Tekst, "(" + dok + ".dok_NrPelny LIKE {p} OR " + dok + ".dok_NrPelnyOryg LIKE {p} OR " + han + ".dok_NrPelny LIKE {p} OR " + han + ".dok_NrPelnyOryg LIKE {p})")
                .ZOpisem("Numer FZ, PZ albo PW — albo numer faktury dostawcy (numer oryginalny).");
            // Off by default. When on, ISNULL makes NULL and empty codes both fail the <> '' test.
            yield return new DefinicjaFiltru("tylko_z_kodem", "Tylko dostawy z kodem dostawy", ETypFiltru.Przelacznik, "ISNULL(pa.ob_NumerSeryjny, '') <> ''", "0");
        }

        // Filtry okresu rozchodu. zeSposobem = false dla raportu zwrotów —
        // bez przełączników sposobu liczenia rozchodu.
        private static IEnumerable<DefinicjaFiltru> FiltryRozchodu(bool zeSposobem)
        {
            // The defaults 1900-01-01 and 2999-12-31 act as open bounds, so an empty field covers
            // the whole history from receipt onward.
            yield return new DefinicjaFiltru("rozchod_od", "Rozchód od", ETypFiltru.Data, null, "1900-01-01").Parametr()
                .ZOpisem("Początek okresu sprzedaży i wydań z przyjętych dostaw (data faktury/paragonu, a bez niej — data wydania). Puste = od przyjęcia.");
            yield return new DefinicjaFiltru("rozchod_do", "Rozchód do", ETypFiltru.Data, null, "2999-12-31").Parametr()
                .ZOpisem("Koniec okresu sprzedaży i wydań. Puste = do dziś (bez ograniczenia). „Na stanie dziś” nie zależy od tego okresu.");
            // The returns report stops here and gets only the two date bounds.
            if (!zeSposobem) yield break;
            // Off by default, so outflow counts sales documents only.
            yield return new DefinicjaFiltru("wszystkie_wydania", "Rozchód = wszystkie wydania", ETypFiltru.Przelacznik, null, "0").Parametr()
                .ZOpisem("Wyłączone: rozchód = sprzedaż (faktury, paragony). Włączone: także WZ bez faktury, RW (zużycie, produkcja) i inne wydania.");
            // On by default, so returns are subtracted from outflow unless the user switches it
            // off.
            yield return new DefinicjaFiltru("odejmij_zwroty", "Odejmij zwroty od rozchodu", ETypFiltru.Przelacznik, null, "1").Parametr()
                .ZOpisem("Towar zwrócony przez klienta (KFS, ZW) wraca na stan tej samej dostawy — odjęty, rozchód pokazuje, ile naprawdę zeszło.");
        }

        /// <summary>
        /// Takes the shared purchase-document filters and drops three ids; an id that is not
        /// present is simply not removed, and the rest pass through unchanged.
        /// </summary>
        private static IEnumerable<DefinicjaFiltru> FiltryDokumentuBezTypu()
        {
            return Wspolne.FiltryDokumentu(ESlownik.TypyDokZakupu)
                .Where(f => f.Id != "typdok" && f.Id != "poziomcen" && f.Id != "waluta");
        }

        // Miary raportu rozchodu dostaw.
        private static IEnumerable<Miara> MiaryRozchodu()
        {
            // The columns come from aliases a (receipt movement), pa (receipt position), y and s
            // (per-delivery outflow figures), which the DostawyRozchod source has to provide.
            yield return new Miara("przyjeto", "Przyjęto (ilość)", "SUM(a.mr_Ilosc)", EFormat.Ilosc, ESumowanie.Suma, true, "Ilość przyjęta dostawą (FZ/PZ/PW) w jednostce podstawowej.");
            yield return new Miara("rozchod", "Rozchód (ilość)", "SUM(y.rozchod)", EFormat.Ilosc, ESumowanie.Suma, true, "Sprzedaż z tych dostaw w okresie rozchodu (faktury, paragony); z „Rozchód = wszystkie wydania” także WZ bez faktury, RW i inne; z „Odejmij zwroty” — minus zwroty klientów.");
            // Worked example: rozchod 30 and przyjeto 120 give 30 / 120 × 100 = 25. When przyjeto
            // sums to 0, NULLIF gives NULL instead of a division error. Przelicz names the same
            // two measures, so totals can be recomputed as a ratio of sums rather than added up.
            yield return new Miara("rozchod_proc", "Rozchód % przyjęcia", "SUM(y.rozchod) / NULLIF(SUM(a.mr_Ilosc), 0) * 100", EFormat.Procent, ESumowanie.Przelicz, true, "Jaka część przyjętej ilości zeszła (rozchód / przyjęto × 100).").Przelicz("rozchod", "przyjeto");
            yield return new Miara("pozostalo", "Na stanie dziś", "SUM(s.pozostalo)", EFormat.Ilosc, ESumowanie.Suma, true, "Ile z tych dostaw jest dziś na magazynach (także po przesunięciu MM do innego magazynu).");
            // Uses the same ratio pattern as rozchod_proc; with przyjeto 120 and pozostalo 90 it
            // gives 75.
            yield return new Miara("pozostalo_proc", "Na stanie % przyjęcia", "SUM(s.pozostalo) / NULLIF(SUM(a.mr_Ilosc), 0) * 100", EFormat.Procent, ESumowanie.Przelicz, false).Przelicz("pozostalo", "przyjeto");
            yield return new Miara("sprzedano", "Sprzedano (FS, PA)", "SUM(s.sprzedano)", EFormat.Ilosc, ESumowanie.Suma, true, "Wydania na fakturach i paragonach w okresie rozchodu (przed zwrotami).");
            yield return new Miara("zwroty", "Zwroty od klientów", "SUM(s.zwroty)", EFormat.Ilosc, ESumowanie.Suma, true, "Towar z tych dostaw zwrócony przez klientów (KFS, ZW) — ze sprzedaży z okresu rozchodu (także gdy zwrot przyszedł później).");
            yield return new Miara("wydano_wz", "Wydano WZ bez faktury", "SUM(s.wz)", EFormat.Ilosc, ESumowanie.Suma, false);
            yield return new Miara("zuzyto_rw", "Zużyto (RW)", "SUM(s.rw)", EFormat.Ilosc, ESumowanie.Suma, false, "Rozchód wewnętrzny — zużycie, komponenty do produkcji.");
            yield return new Miara("inne", "Inne wydania", "SUM(s.inne)", EFormat.Ilosc, ESumowanie.Suma, false, "Np. zwrot do dostawcy (KFZ).");
            yield return new Miara("wart_przyjecia", "Wartość przyjęcia", "SUM(pa.ob_WartMag)", EFormat.Kwota, ESumowanie.Suma, false, "Wartość magazynowa pozycji przyjęcia (PLN).");
            // The rounding per batch is described, not computed here; this line only sums
            // s.wart_pozostala.
            yield return new Miara("wart_pozostala", "Wartość na stanie dziś", "SUM(s.wart_pozostala)", EFormat.Kwota, ESumowanie.Suma, true, "Pozostała ilość × aktualna cena dostawy (po korektach), każda partia zaokrąglona do grosza — jak wartość magazynu w Subiekcie.");
            yield return new Miara("sprzedaz_netto", "Sprzedaż netto (z tych dostaw)", "SUM(s.sprzedaz_netto)", EFormat.Kwota, ESumowanie.Suma, false, "Wartość netto faktur i paragonów przypadająca na towar z tych dostaw (pozycja z kilku dostaw — proporcjonalnie do ilości).");
            // Counts the rows after grouping, so each receipt position counts once.
            yield return new Miara("dostawy", "Dostawy (partie)", "COUNT(*)", EFormat.Liczba, ESumowanie.Suma, false, "Liczba pozycji przyjęcia (dostawa × towar).");
            yield return new Miara("ostatni_rozchod", "Ostatni rozchód", "MAX(s.ostatni_rozchod)", EFormat.Data, ESumowanie.Max, false);
            // DATEDIFF against @dzis, and MAX keeps the oldest receipt in the group; receipts 10
            // and 200 days old give 200.
            yield return new Miara("dni_od_przyjecia", "Dni od przyjęcia (najstarsza)", "MAX(DATEDIFF(day, a.mr_Data, @dzis))", EFormat.Dni, ESumowanie.Max, false);
        }

        /// <summary>
        /// Receipt dimensions use the d/df aliases and the contractor dimensions are labelled
        /// "Dostawca", because this report is keyed by the receipt.
        /// </summary>
        private static IEnumerable<Wymiar> WymiaryRozchodu()
        {
            foreach (var z in WymiaryDostawy("d", "df")) yield return z;
            foreach (var z in Wspolne.Towar()) yield return z;
            foreach (var z in Wspolne.Kontrahent("Dostawca")) yield return z;
            // The label reads m.mag_Nazwa, and m is the alias named in Wymaga.
            yield return new Wymiar("magazyn", "Magazyn przyjęcia", "d.dok_MagId", "m.mag_Nazwa", EGranulacja.Brak).Wymaga("m");
            yield return new Wymiar("kategoria", "Kategoria dokumentu przyjęcia", "d.dok_KatId", "kat.kat_Nazwa", EGranulacja.Brak).Wymaga("kat");
            // Takes the invoice currency when an invoice is linked and falls back to the receipt's
            // currency otherwise.
            yield return new Wymiar("waluta_zakupu", "Waluta zakupu", "ISNULL(df.dok_Waluta, d.dok_Waluta)", null, EGranulacja.Brak);
            foreach (var z in Wspolne.Czas()) yield return z;
        }

        private static IEnumerable<DefinicjaFiltru> FiltryRozchoduDostaw()
        {
            foreach (var z in FiltryDostawy("d", "df")) yield return z;
            foreach (var f in FiltryRozchodu(true)) yield return f;
            // Compares the per-delivery s.pozostalo, so only rows with stock still left today
            // pass; off by default.
            yield return new DefinicjaFiltru("tylko_ze_stanem", "Tylko dostawy, z których coś zostało", ETypFiltru.Przelacznik, "s.pozostalo > 0", "0");
            foreach (var z in FiltryDokumentuBezTypu()) yield return z;
            foreach (var z in Wspolne.FiltryKontrahenta()) yield return z;
            foreach (var z in Wspolne.FiltryTowaru()) yield return z;
        }

        private static void KonfigurujRozchod()
        {
            // This chain fixes the DST-01 setup: the DostawyRozchod source, default grouping kod
            // then towar, sorting by przyjeto, four tiles and batch drill-down.
            KatalogRaportow.Znajdz("DST-01")
                .Agregat(Zrodla.DostawyRozchod)
                .Miary_(MiaryRozchodu())
                .Wymiary_(WymiaryRozchodu())
                .Filtry_(FiltryRozchoduDostaw())
                .Domyslnie("kod", "towar")
                .SortujPo("przyjeto")
                .Kafle("przyjeto", "rozchod", "rozchod_proc", "pozostalo")
                .Wykres(EWykres.Slupki)
                .Drazenie_(EDrazenie.Partie)
                .Okres(EPresetOkresu.Ostatnie365Dni).AllInclusive()
                .Objasnij("Okres u góry = kiedy towar PRZYJĘTO (data FZ / PZ / PW). Dla każdej dostawy raport pokazuje, ile przyjęto, ile z niej sprzedano (faktury i paragony), ile wróciło od klientów i ile zostało dziś na magazynach — Subiekt zapamiętuje, z której dostawy wydał towar (FIFO), więc liczby dotyczą dokładnie tej dostawy, a nie całego towaru. „Rozchód od / do” ogranicza sprzedaż do wybranego okresu (np. dostawa w styczniu, sprzedaż w lipcu); puste = cała historia. Które dostawy liczyć, wskazujesz w „Dokumenty przyjęcia” (lista FZ / PZ / PW z okresu) — do ich wyboru pomagają filtry: „Rodzaj transakcji” (import towarów, WNT…), „Rodzaj przyjęcia” (zakup, PZ bez faktury, produkcja PW), dostawca, kod dostawy. Zużyte komponenty produkcji (RW) — raport „Ruch magazynowy w czasie” z typem RW. Grupowanie: kod dostawy → towar; zmień na „Dokument przyjęcia” albo „Dostawca”. Dwuklik → dostawy wiersza, potem każdy ruch z dostawy (sprzedaż, zwrot, MM, RW) z dokumentem i klientem.");
        }

        private static IEnumerable<Miara> MiarySprzedazy()
        {
            // z.znak sets the sign of each movement; returns count negatively, so 10 sold and 2
            // returned give 8.
            yield return new Miara("ilosc", "Ilość sprzedana", "SUM(r.mr_Ilosc * z.znak)", EFormat.Ilosc, ESumowanie.Suma, true, "Ilość wydana klientom z tych dostaw; zwroty (KFS, ZW) z minusem.");
            // z.udzial splits a sales position's net value across deliveries, proportionally to
            // quantity as the description says. A 100-net position with 4 units from one delivery
            // and 6 from another gives 40 and 60.
            yield return new Miara("netto", "Sprzedaż netto", "SUM(p.ob_WartNetto * z.udzial * z.znak)", EFormat.Kwota, ESumowanie.Suma, true, "Wartość netto pozycji faktur i paragonów przypadająca na tę dostawę (pozycja z kilku dostaw — proporcjonalnie do ilości).");
            // Cost uses r.mr_Cena, the price of the specific delivery, so the same product can
            // carry different costs per batch.
            yield return new Miara("koszt", "Koszt (cena dostawy)", "SUM(r.mr_Ilosc * r.mr_Cena * z.znak)", EFormat.Kwota, ESumowanie.Suma, true, "Ilość × cena zakupu / wytworzenia z tej dostawy.");
            yield return new Miara("marza", "Marża", "SUM(p.ob_WartNetto * z.udzial * z.znak - r.mr_Ilosc * r.mr_Cena * z.znak)", EFormat.Kwota, ESumowanie.Suma, true);
            // Margin divided by net: net 200 and cost 150 give margin 50 and 50 / 200 × 100 = 25.
            // Zero net gives NULL through NULLIF.
            yield return new Miara("marza_proc", "Marża %", "SUM(p.ob_WartNetto * z.udzial * z.znak - r.mr_Ilosc * r.mr_Cena * z.znak) / NULLIF(SUM(p.ob_WartNetto * z.udzial * z.znak), 0) * 100", EFormat.Procent, ESumowanie.Przelicz, true).Przelicz("marza", "netto");
            // Distinct counts: a document spread over two groups counts once in each, so group
            // values need not add up to the total.
            yield return new Miara("dokumenty", "Dokumenty sprzedaży", "COUNT(DISTINCT d.dok_Id)", EFormat.Liczba, ESumowanie.Brak, true);
            yield return new Miara("klienci", "Klienci", "COUNT(DISTINCT d.dok_PlatnikId)", EFormat.Liczba, ESumowanie.Brak, false);
            yield return new Miara("dostawy", "Dostawy (partie)", "COUNT(DISTINCT a.mr_Id)", EFormat.Liczba, ESumowanie.Brak, false, "Z ilu dostaw pochodził sprzedany towar.");
            yield return new Miara("wiek_il", "Σ dni × ilość", "SUM(z.wiek * r.mr_Ilosc * z.znak)", EFormat.Liczba, ESumowanie.Suma, false);
            // Quantity-weighted mean age: 10 units at 20 days plus 30 units at 60 days give (200 +
            // 1800) / 40 = 50. wiek_il and ilosc are the sums it is recomputed from.
            yield return new Miara("sr_wiek", "Średni wiek towaru przy sprzedaży (dni)", "SUM(z.wiek * r.mr_Ilosc * z.znak) / NULLIF(SUM(r.mr_Ilosc * z.znak), 0)", EFormat.Dni, ESumowanie.Przelicz, true, "Ile dni (średnio, ważone ilością) minęło od przyjęcia dostawy do sprzedaży.").Przelicz("wiek_il", "ilosc");
            yield return new Miara("max_wiek", "Najstarsza sprzedana dostawa (dni)", "MAX(z.wiek)", EFormat.Dni, ESumowanie.Max, false);
        }

        /// <summary>
        /// Uses the dp/dpf aliases, and the contractor dimensions are labelled "Klient", because
        /// rows here are sales.
        /// </summary>
        private static IEnumerable<Wymiar> WymiarySprzedazy()
        {
            foreach (var z in WymiaryDostawy("dp", "dpf")) yield return z;
            // The supplier of the receipt comes from dp.dok_PlatnikId, with the name taken from
            // the kd address join.
            yield return new Wymiar("dostawca_dost", "Dostawca (dostawy)", "dp.dok_PlatnikId", "kd.adr_Nazwa", EGranulacja.Brak).Wymaga("kd");
            // Month granulation of the receipt movement date, so sales are grouped by when their
            // delivery arrived.
            yield return new Wymiar("miesiac_dostawy", "Miesiąc przyjęcia dostawy", "a.mr_Data", null, EGranulacja.Miesiac);
            // Buckets z.wiek at the boundaries 30, 90, 180 and 365 days. An age of 45 falls in
            // bucket 2, 365 in bucket 4 and 366 in bucket 5. The numbered labels keep their text
            // order the same as the bucket order.
            yield return new Wymiar("wiek_dostawy", "Wiek dostawy przy sprzedaży", "CASE WHEN z.wiek <= 30 THEN 1 WHEN z.wiek <= 90 THEN 2 WHEN z.wiek <= 180 THEN 3 WHEN z.wiek <= 365 THEN 4 ELSE 5 END", "CASE WHEN z.wiek <= 30 THEN '1. do 30 dni' WHEN z.wiek <= 90 THEN '2. 31–90 dni' WHEN z.wiek <= 180 THEN '3. 91–180 dni' WHEN z.wiek <= 365 THEN '4. 181–365 dni' ELSE '5. ponad rok' END", EGranulacja.Brak);
            foreach (var z in Wspolne.Kontrahent("Klient")) yield return z;
            foreach (var z in Wspolne.Towar()) yield return z;
            foreach (var z in Wspolne.Czas()) yield return z;
            // Shared document dimensions are added without the price-level one.
            foreach (var z in Wspolne.Dokument().Where(x => x.Id != "poziomcen")) yield return z;
        }

        private static IEnumerable<DefinicjaFiltru> FiltrySprzedazy()
        {
            foreach (var z in FiltryDostawy("dp", "dpf")) yield return z;
            // Matches the supplier's name or NIP; this filter id is also one of those that narrow
            // the sales pick list.
            yield return new DefinicjaFiltru("dostawca_dost_txt", "Dostawca dostawy (nazwa/NIP)", ETypFiltru.Tekst, "(kd.adr_Nazwa LIKE {p} OR kd.adr_NIP LIKE {p})").Wymaga("kd");
            foreach (var z in Wspolne.FiltrySprzedazy()) yield return z;
        }

        private static void KonfigurujSprzedaz()
        {
            // This chain fixes the DST-02 setup: the DostawySprzedaz source, default grouping kod
            // then kontrahent, sorting by ilosc and document drill-down.
            KatalogRaportow.Znajdz("DST-02")
                .Agregat(Zrodla.DostawySprzedaz)
                .Miary_(MiarySprzedazy())
                .Wymiary_(WymiarySprzedazy())
                .Filtry_(FiltrySprzedazy())
                .Domyslnie("kod", "kontrahent")
                .SortujPo("ilosc")
                .Kafle("ilosc", "netto", "marza", "sr_wiek")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Dokumenty)
                .Okres(EPresetOkresu.Ostatnie365Dni).AllInclusive()
                .Objasnij("Okres u góry = kiedy SPRZEDANO (data faktury / paragonu). Każda sprzedana sztuka ma przypisaną dostawę, z której Subiekt ją wydał, więc widać, z której dostawy (kod, dokument przyjęcia, miesiąc przyjęcia) pochodziła sprzedaż i komu ją sprzedano — np. sprzedaż z lipca z dostawy styczniowej. Konkretne dostawy wskazujesz w „Dokumenty przyjęcia” (lista z 24 miesięcy przed okresem). Przydaje się przy reklamacji partii: zaznacz dostawę albo wpisz kod dostawy i grupuj po kliencie. Marża liczona od ceny tej konkretnej dostawy. Zwroty (KFS, ZW) odejmują się automatycznie — odznacz „z korektami i zwrotami”, żeby zobaczyć sprzedaż przed zwrotami. Ile z dostawy w ogóle zeszło i ile zostało — raport „Rozchód dostaw”.");
        }

        // Zwroty wg dostaw: to samo źródło co rozchód dostaw, część miar
        // z MiaryRozchodu plus wskaźnik zwrotów.
        private static void KonfigurujZwrotyWgDostaw()
        {
            // MiaryRozchodu builds new Miara objects on every call, so the measures taken here are
            // separate instances from DST-01's. ToDictionary needs the ids to be unique (they
            // are), and a missing key in the lookups below would throw.
            var miara = MiaryRozchodu().ToDictionary(m => m.Id);
            // Reuses the DostawyRozchod source and the d/df dimensions, then adds measures picked
            // by id together with a new return rate.
            KatalogRaportow.Znajdz("ZWR-04")
                .Agregat(Zrodla.DostawyRozchod)
                .Miara(miara["zwroty"]).Miara(miara["sprzedano"])
                .Miara(new Miara("zwroty_proc", "Zwroty % sprzedaży", "SUM(s.zwroty) / NULLIF(SUM(s.sprzedano), 0) * 100", EFormat.Procent, ESumowanie.Przelicz, true, "Ile sztuk z tej dostawy wróciło na 100 sprzedanych — dostawa z wysokim wskaźnikiem to kandydat na reklamację u dostawcy.").Przelicz("zwroty", "sprzedano"))
                .Miara(miara["przyjeto"]).Miara(miara["pozostalo"]).Miara(miara["dostawy"])
                .Wymiary_(WymiaryRozchodu())
                .Filtry_(FiltryDostawy("d", "df"))
                .Filtry_(FiltryRozchodu(false))
                .Filtr(new DefinicjaFiltru("tylko_ze_zwrotami", "Tylko dostawy ze zwrotami", ETypFiltru.Przelacznik, "s.zwroty > 0", "1"))
                .Filtry_(FiltryDokumentuBezTypu())
                .Filtry_(Wspolne.FiltryKontrahenta())
                .Filtry_(Wspolne.FiltryTowaru())
                .Domyslnie("kod", "towar")
                .SortujPo("zwroty")
                .Kafle("zwroty", "sprzedano", "zwroty_proc", "przyjeto")
                .SpadekDobry("zwroty", "zwroty_proc")
                .Wykres(EWykres.SlupkiPoziome)
                .Drazenie_(EDrazenie.Partie)
                .Okres(EPresetOkresu.Ostatnie365Dni).AllInclusive()
                .Objasnij("Które dostawy (kody dostaw, dokumenty przyjęcia, dostawcy) wracają od klientów: zwroty (KFS, ZW) policzone dla dostawy, z której towar był sprzedany, i wskaźnik zwrotów = zwroty / sprzedaż z tej dostawy. Wysoki wskaźnik jednej dostawy przy niskim innych dostaw tego samego towaru = wadliwa partia — argument w reklamacji u dostawcy. Okres u góry = data przyjęcia dostawy; „Rozchód od / do” zawęża sprzedaż i zwroty. Dwuklik → dostawy wiersza, potem każdy ruch z dostawy. Zwroty wg towaru, klienta i przyczyny — pozostałe raporty sekcji „Zwroty”.");
        }

        // ROV: 0 krajowy, 1 import towarów, 2 WNT, 3 trójstronna, 4 import usług,
        // 6/8/21 odwrotne obciążenie, 7 import uproszczony, 12 nabycie poza
        // krajem, 19/20 WNT środków transportu i paliw. Rodzaj przyjęcia:
        // 1 zakup z faktury, 2 PZ bez faktury, 3 produkcja, 4 zwrot od klienta
        // (nowa dostawa), 5 inne (IW…).
        private static readonly KeyValuePair<string, string>[] RodzajePrzyjecia =
        {
            new KeyValuePair<string, string>("1", "zakup z faktury (FZ)"),
            new KeyValuePair<string, string>("2", "przyjęcie bez faktury (PZ)"),
            new KeyValuePair<string, string>("3", "produkcja (PW)"),
            new KeyValuePair<string, string>("4", "zwrot od klienta (nowa dostawa)"),
            new KeyValuePair<string, string>("5", "inne (IW…)")
        };

        /// <summary>
        /// Supplies both the label CASE of the rov dimension and the item list of the rov filter,
        /// so a code added here shows up in both. The pick-list label in SqlListyDostaw spells out
        /// only codes 1, 7, 2 and 3 by itself.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] RodzajeTransakcji =
        {
            new KeyValuePair<string, string>("0", "zakup krajowy"),
            new KeyValuePair<string, string>("1", "import towarów"),
            new KeyValuePair<string, string>("7", "import towarów (procedura uproszczona)"),
            new KeyValuePair<string, string>("2", "nabycie wewnątrzwspólnotowe (WNT)"),
            new KeyValuePair<string, string>("3", "transakcja trójstronna"),
            new KeyValuePair<string, string>("4", "import usług"),
            new KeyValuePair<string, string>("6", "odwrotne obciążenie"),
            new KeyValuePair<string, string>("8", "odwrotne obciążenie (art. 17 ust. 1 pkt 5)"),
            new KeyValuePair<string, string>("12", "nabycie poza terytorium kraju"),
            new KeyValuePair<string, string>("19", "WNT środków transportu"),
            new KeyValuePair<string, string>("20", "WNT paliw silnikowych"),
            new KeyValuePair<string, string>("21", "odwrotne obciążenie — usługi"),
            new KeyValuePair<string, string>("-1", "nie dotyczy (produkcja, inne)")
        };
    }
}
