namespace BI.Dane.Raporty
{
    /// <summary>
    /// Źródła danych raportów: tabela faktów (zapytanie bazowe) i joiny, które raport dociąga przez Wymaga.
    /// Sql każdego źródła to klauzula FROM — tabele faktów z aliasami i ich stałe złączenia; warunki
    /// zestawu wierszy siedzą w ON i w podzapytaniach, więc źródło nie ma własnego WHERE. Silnik dopisuje
    /// po nim potrzebne joiny (w kolejności Join, z zależnościami), potem WHERE z okresem i filtrami.
    /// Parametry: @od, @do, @dzis, @dni (silnik), @typRoz (Staly), {p:id} — wartość filtra-parametru.
    /// </summary>
    public static class Zrodla
    {
        // ------------------------------------------------------------------ wspólne fragmenty

        /// <summary>
        /// Dokumenty sprzedaży — ten sam zestaw co warunek sprzedaży karty klienta (DefinicjeKontrahenci):
        /// FS bez faktur do paragonów (FSd) i zaliczkowe tylko rozliczone, RS, FM, KFS/KFM, PA, ZW.
        /// </summary>
        private const string WarunekSprzedazy =
            "d.dok_Status = 1 AND ((d.dok_Typ = 2 AND (d.dok_Podtyp IN (0, 2, 5) OR (d.dok_Podtyp = 3 AND d.dok_StatusEx = 1))) OR d.dok_Typ IN (4, 62) OR (d.dok_Typ IN (6, 67) AND d.dok_Podtyp IN (0, 1)) OR (d.dok_Typ = 21 AND d.dok_Podtyp IN (0, 1, 2, 3)) OR (d.dok_Typ = 14 AND d.dok_Podtyp IN (0, 1)))";

        /// <summary>Znak pozycji sprzedaży: ZW wchodzi z minusem wbrew ob_Znak, korekty KFS/KFM — ze znakiem pozycji.</summary>
        private const string ZnakSprzedazy = "CASE WHEN d.dok_Typ = 14 THEN -p.ob_Znak ELSE p.ob_Znak END";

        /// <summary>Korekty i zwroty sprzedaży (KFS, ZW, KFM) — pomijane przy „bez korekt”.</summary>
        private const string BezKorektSprzedazy = "d.dok_Typ NOT IN (6, 14, 67)";

        /// <summary>
        /// Sprzedaż w okresie per towar × magazyn (alias sp w źródle rotacji): ilość, netto i koszt własny
        /// ze znakiem korekt, liczba dokumentów.
        /// </summary>
        private const string SprzedazWOkresie =
            "LEFT JOIN (SELECT p.ob_TowId AS tw, d.dok_MagId AS mag, SUM(p.ob_IloscMag * z.znak) AS ilosc, SUM(p.ob_WartNetto * z.znak) AS netto,\n"
            + "       SUM(" + SqlWspolne.KosztPozycji + " * z.znak) AS koszt, COUNT(DISTINCT d.dok_Id) AS dokumenty\n"
            + "       FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id LEFT JOIN dbo.tw_Cena c ON c.tc_IdTowar = p.ob_TowId\n"
            + "       CROSS APPLY (SELECT " + ZnakSprzedazy + " AS znak) z\n"
            + "       WHERE " + WarunekSprzedazy + " AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do\n"
            + "       GROUP BY p.ob_TowId, d.dok_MagId) sp ON sp.tw = s.st_TowId AND sp.mag = s.st_MagId";

        /// <summary>
        /// Partie (zapisy dok_MagRuch z magazynem: przyjęcie, przesunięcie MM, zwrot) z pozostałą ilością
        /// dziś: wartość z ceną partii, każda partia zaokrąglona do grosza; liczba, najstarsza i najnowsza.
        /// Korelowane z aliasem st (tw_Stan).
        /// </summary>
        private const string PartieDzis =
            "OUTER APPLY (SELECT SUM(ROUND(r.mr_Pozostalo * r.mr_Cena, 2)) AS wartosc, COUNT(*) AS dostawy, MIN(r.mr_Data) AS najstarsza, MAX(r.mr_Data) AS ostatnia_dostawa\n"
            + "       FROM dbo.dok_MagRuch r WHERE r.mr_TowId = st.st_TowId AND r.mr_MagId = st.st_MagId AND r.mr_Pozostalo > 0) dw";

        /// <summary>
        /// Stan dziś per towar × magazyn (tw_Stan) z wartością partii; minimum i maksimum z magazynu,
        /// a gdy nieustawione — z kartoteki.
        /// </summary>
        private const string StanDzis =
            "SELECT st.st_TowId, st.st_MagId, st.st_Stan, st.st_StanRez, ISNULL(dw.wartosc, 0) AS wartosc, ISNULL(dw.dostawy, 0) AS dostawy,\n"
            + "       dw.najstarsza, dw.ostatnia_dostawa,\n"
            + "       CASE WHEN ISNULL(st.st_StanMin, 0) > 0 THEN st.st_StanMin ELSE ISNULL(tt.tw_StanMin, 0) END AS minimum,\n"
            + "       CASE WHEN ISNULL(st.st_StanMax, 0) > 0 THEN st.st_StanMax ELSE ISNULL(tt.tw_StanMaks, 0) END AS maksimum,\n"
            + "       st.st_Stan AS stan_do_limitu\n"
            + "FROM dbo.tw_Stan st JOIN dbo.tw__Towar tt ON tt.tw_Id = st.st_TowId\n"
            + PartieDzis;

        /// <summary>
        /// Stan odtworzony na koniec dnia <paramref name="dzien"/> z dostaw i wydań: każda partia (zapis
        /// z magazynem do tego dnia) minus zapisy z niej pobrane do tego dnia (wydania i przesunięcia MM,
        /// mr_DoId = partia), w cenie partii; towar × magazyn z niezerowym stanem.
        /// </summary>
        private static string StanNaDzien(string dzien, string warunek) =>
            "SELECT r.mr_TowId AS st_TowId, r.mr_MagId AS st_MagId, SUM(q.ilosc) AS st_Stan, 0 AS st_StanRez,\n"
            + "       SUM(ROUND(q.ilosc * r.mr_Cena, 2)) AS wartosc, SUM(CASE WHEN q.ilosc > 0 THEN 1 ELSE 0 END) AS dostawy,\n"
            + "       MIN(CASE WHEN q.ilosc > 0 THEN r.mr_Data END) AS najstarsza\n"
            + "FROM dbo.dok_MagRuch r\n"
            + "CROSS APPLY (SELECT r.mr_Ilosc - ISNULL((SELECT SUM(w.mr_Ilosc) FROM dbo.dok_MagRuch w WHERE w.mr_DoId = r.mr_Id AND w.mr_Data < DATEADD(day, 1, " + dzien + ")), 0) AS ilosc) q\n"
            + "WHERE " + warunek + "r.mr_MagId IS NOT NULL AND r.mr_Data < DATEADD(day, 1, " + dzien + ")\n"
            + "GROUP BY r.mr_TowId, r.mr_MagId HAVING SUM(q.ilosc) <> 0";

        /// <summary>Otwarte zamówienia do dostawców (ZD niezrealizowane) per towar × magazyn — „w drodze”.</summary>
        private const string ZamowioneUDostawcow =
            "LEFT JOIN (SELECT pz.ob_TowId AS tw, dz.dok_MagId AS mag, SUM(pz.ob_IloscMag) AS ilosc FROM dbo.dok__Dokument dz JOIN dbo.dok_Pozycja pz ON pz.ob_DokHanId = dz.dok_Id\n"
            + "       WHERE dz.dok_Typ = 15 AND dz.dok_Status IN (5, 6, 7) GROUP BY pz.ob_TowId, dz.dok_MagId) zd ON zd.tw = s.st_TowId AND zd.mag = s.st_MagId";

        /// <summary>Pierwsza i ostatnia sprzedaż towaru w całej historii (bez korekt i zwrotów).</summary>
        private const string SprzedazTowaruHistoria =
            "LEFT JOIN (SELECT p.ob_TowId AS tw, MAX(d.dok_DataWyst) AS ostatnia, MIN(d.dok_DataWyst) AS pierwsza FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id\n"
            + "       WHERE " + WarunekSprzedazy + " AND " + BezKorektSprzedazy + " GROUP BY p.ob_TowId) ls ON ls.tw = t.tw_Id";

        /// <summary>Ostatnia sprzedaż kontrahenta w całej historii.</summary>
        private const string OstatniZakupKontrahenta =
            "LEFT JOIN (SELECT d.dok_PlatnikId AS kh, MAX(d.dok_DataWyst) AS ostatni FROM dbo.dok__Dokument d WHERE " + WarunekSprzedazy
            + " GROUP BY d.dok_PlatnikId) obr ON obr.kh = k.kh_Id";

        /// <summary>Otwarte rozrachunki typu <paramref name="typ"/> (39 należności, 40 zobowiązania) per kontrahent — stan na dziś.</summary>
        private static string SaldoRozrachunkow(string alias, int typ, string kolumnaKh) =>
            "LEFT JOIN (SELECT x.nzf_IdObiektu AS kh, SUM(x.nzf_Wartosc) AS saldo, SUM(CASE WHEN x.nzf_TerminPlatnosci < @dzis THEN x.nzf_Wartosc ELSE 0 END) AS po_terminie\n"
            + "       FROM dbo.nz__Finanse x WHERE x.nzf_Typ = " + typ + " AND x.nzf_TypObiektu = 1 AND x.nzf_WartoscWaluta > 0 AND ISNULL(x.nzf_Status, 1) <> 2\n"
            + "       GROUP BY x.nzf_IdObiektu) " + alias + " ON " + alias + ".kh = " + kolumnaKh;

        /// <summary>Nazwy poziomów cen (jeden wiersz parametrów kartoteki).</summary>
        private const string NazwyPoziomowCen =
            "OUTER APPLY (SELECT TOP 1 twp_NazwaCeny1, twp_NazwaCeny2, twp_NazwaCeny3, twp_NazwaCeny4, twp_NazwaCeny5, twp_NazwaCeny6, twp_NazwaCeny7, twp_NazwaCeny8, twp_NazwaCeny9, twp_NazwaCeny10 FROM dbo.tw_Parametr) twp";

        /// <summary>Joiny kontrahenta (k, adres ak i słowniki) dla kolumny id kontrahenta; ak bez k, bo listy drążenia proszą o samo ak.</summary>
        private static ZrodloDanych JoinyKontrahenta(ZrodloDanych z, string kh, bool zK = true)
        {
            var k = zK ? new[] { "k" } : new string[0];
            if (zK) z.Join("k", "LEFT JOIN dbo.kh__Kontrahent k ON k.kh_Id = " + kh);
            return z.Join("ak", "LEFT JOIN dbo.adr__Ewid ak ON ak.adr_IdObiektu = " + kh + " AND ak.adr_TypAdresu = 1")
                .Join("gk", "LEFT JOIN dbo.sl_GrupaKh gk ON gk.grk_Id = k.kh_IdGrupa", k)
                // Cecha mnoży wiersze — kontrahent liczy się w każdej swojej cesze.
                .Join("ckh", "LEFT JOIN dbo.kh_CechaKh ckk ON ckk.ck_IdKhnt = " + kh + " LEFT JOIN dbo.sl_CechaKh ckh ON ckh.ckh_Id = ckk.ck_IdCecha")
                .Join("woj", "LEFT JOIN dbo.sl_Wojewodztwo woj ON woj.woj_Id = ak.adr_IdWojewodztwo", "ak")
                .Join("pan", "LEFT JOIN dbo.sl_Panstwo pan ON pan.pa_Id = ak.adr_IdPanstwo", "ak")
                .Join("op", "LEFT JOIN dbo.pd_Uzytkownik op ON op.uz_Id = k.kh_IdOpiekun", k)
                .Join("bra", "LEFT JOIN dbo.sl_CrmBranza bra ON bra.bra_Id = k.kh_IdBranza", k)
                .Join("reg", "LEFT JOIN dbo.sl_CrmRegion reg ON reg.reg_Id = k.kh_IdRegion", k)
                .Join("zpo", "LEFT JOIN dbo.sl_CrmZrodloPozyskania zpo ON zpo.zpo_Id = k.kh_IdPozyskany", k);
        }

        /// <summary>Joiny nagłówka dokumentu d: magazyn, kategoria, operator.</summary>
        private static ZrodloDanych JoinyNaglowka(ZrodloDanych z)
        {
            return z.Join("m", "LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = d.dok_MagId")
                .Join("kat", "LEFT JOIN dbo.sl_Kategoria kat ON kat.kat_Id = d.dok_KatId")
                .Join("u", "LEFT JOIN dbo.pd_Uzytkownik u ON u.uz_Id = d.dok_PersonelId");
        }

        /// <summary>Joiny nagłówka dokumentu d (<see cref="JoinyNaglowka"/>) i nazwy poziomów cen.</summary>
        private static ZrodloDanych JoinyDokumentu(ZrodloDanych z)
        {
            return JoinyNaglowka(z).Join("twp", NazwyPoziomowCen);
        }

        /// <summary>Joiny kartoteki towaru t: grupa, cecha, producent, dostawca, VAT, kategoria, cennik (c).</summary>
        private static ZrodloDanych JoinyTowaru(ZrodloDanych z)
        {
            return z.Join("gt", "LEFT JOIN dbo.sl_GrupaTw gt ON gt.grt_Id = t.tw_IdGrupa")
                // Cecha mnoży wiersze — towar liczy się w każdej swojej cesze.
                .Join("ctw", "LEFT JOIN dbo.tw_CechaTw ctt ON ctt.cht_IdTowar = t.tw_Id LEFT JOIN dbo.sl_CechaTw ctw ON ctw.ctw_Id = ctt.cht_IdCecha")
                .Join("prod", "LEFT JOIN dbo.adr__Ewid prod ON prod.adr_IdObiektu = t.tw_IdProducenta AND prod.adr_TypAdresu = 1")
                .Join("dost", "LEFT JOIN dbo.adr__Ewid dost ON dost.adr_IdObiektu = t.tw_IdPodstDostawca AND dost.adr_TypAdresu = 1")
                .Join("vat", "LEFT JOIN dbo.sl_StawkaVAT vat ON vat.vat_Id = t.tw_IdVatSp")
                .Join("katt", "LEFT JOIN dbo.sl_Kategoria katt ON katt.kat_Id = t.tw_DomyslnaKategoria")
                .Join("c", "LEFT JOIN dbo.tw_Cena c ON c.tc_IdTowar = t.tw_Id");
        }

        /// <summary>
        /// Koszt własny całego dokumentu d ze znakiem pozycji, jak jego kwoty (kosz.koszt), i pozycje z kosztem
        /// szacowanym (kosz.szac).
        /// </summary>
        private const string KosztDokumentu =
            "OUTER APPLY (SELECT SUM(" + SqlWspolne.KosztPozycji + " * p.ob_Znak) AS koszt, SUM(" + SqlWspolne.KosztSzacowany + ") AS szac\n"
            + "       FROM dbo.dok_Pozycja p LEFT JOIN dbo.tw_Cena c ON c.tc_IdTowar = p.ob_TowId WHERE p.ob_DokHanId = d.dok_Id) kosz";

        /// <summary>Lista cech (tekst po przecinku) dla kolumny id obiektu.</summary>
        private static string ListaCech(string tabela, string kolObiektu, string kolCechy, string slownik, string kolId, string kolNazwa, string id) =>
            "OUTER APPLY (SELECT STUFF((SELECT ', ' + sc." + kolNazwa + " FROM dbo." + tabela + " ck JOIN dbo." + slownik + " sc ON sc." + kolId + " = ck." + kolCechy
            + " WHERE ck." + kolObiektu + " = " + id + " ORDER BY sc." + kolNazwa + " FOR XML PATH(''), TYPE).value('.', 'varchar(max)'), 1, 2, '') AS lista) cechy";

        // ------------------------------------------------------------------ sprzedaż i zakupy

        /// <summary>
        /// Pozycje dokumentów sprzedaży (FS, PA, RS, FM, KFS, KFM, ZW — bez FSd); z.znak = znak pozycji,
        /// korekty i zwroty ujemne. Okres: data wystawienia albo data sprzedaży (dok_DataMag).
        /// </summary>
        public static readonly ZrodloDanych Sprzedaz = JoinyTowaru(JoinyKontrahenta(JoinyDokumentu(
            new ZrodloDanych("sprzedaz", @"
FROM dbo.dok__Dokument d
JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id AND " + WarunekSprzedazy + @"
JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId
CROSS APPLY (SELECT " + ZnakSprzedazy + @" AS znak) z")
            .Daty("d.dok_DataWyst", "d.dok_DataMag")
            .BezKorekt(BezKorektSprzedazy)
            // Pierwszy dokument sprzedaży (FS/PA) płatnika w całej bazie — „nowi klienci”.
            .Join("pk", "LEFT JOIN (SELECT d1.dok_PlatnikId AS kh, MIN(d1.dok_DataWyst) AS pierwszy FROM dbo.dok__Dokument d1 WHERE d1.dok_Status = 1 AND d1.dok_Typ IN (2, 21) GROUP BY d1.dok_PlatnikId) pk ON pk.kh = d.dok_PlatnikId")
            .Join("opl", SqlWspolne.OpoznieniePlatnosci("d.dok_PlatnikId"))), "d.dok_PlatnikId"));

        /// <summary>
        /// Nagłówki dokumentów sprzedaży (ten sam zestaw co pozycje). Kwoty korekt KFS/KFM są zapisane ze znakiem
        /// różnicy, kwoty ZW — dodatnio, więc z.znak = −1 tylko dla ZW (jak w DSO raportu terminowości).
        /// </summary>
        public static readonly ZrodloDanych SprzedazNaglowki = JoinyKontrahenta(JoinyDokumentu(
            new ZrodloDanych("sprzedaz_nag", @"
FROM dbo.dok__Dokument d
CROSS APPLY (SELECT CASE WHEN d.dok_Typ = 14 THEN -1 ELSE 1 END AS znak WHERE " + WarunekSprzedazy + @") z")
            .Daty("d.dok_DataWyst", "d.dok_DataMag")
            .BezKorekt(BezKorektSprzedazy)
            .Join("ao", "LEFT JOIN dbo.adr__Ewid ao ON ao.adr_IdObiektu = d.dok_OdbiorcaId AND ao.adr_TypAdresu = 1")
            .Join("dd", "LEFT JOIN dbo.dok__Dokument dd ON dd.dok_Id = d.dok_DoDokId")
            .Join("kosz", KosztDokumentu)), "d.dok_PlatnikId");

        /// <summary>Pozycje faktur zakupu FZ i korekt KFZ (z.znak = znak pozycji, KFZ ujemne); PZ bez faktury nie wchodzą.</summary>
        public static readonly ZrodloDanych Zakup = JoinyTowaru(JoinyKontrahenta(JoinyDokumentu(
            new ZrodloDanych("zakup", @"
FROM dbo.dok__Dokument d
JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id AND d.dok_Status = 1 AND d.dok_Typ IN (1, 5)
JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId
CROSS APPLY (SELECT p.ob_Znak AS znak) z")
            .Daty("d.dok_DataWyst", "ISNULL(d.dok_DataOtrzym, d.dok_DataMag)")
            .BezKorekt("d.dok_Typ <> 5")
            // Kartoteki z tym kontrahentem jako dostawcą podstawowym.
            .Join("tg", "LEFT JOIN (SELECT t2.tw_IdPodstDostawca AS kh, COUNT(*) AS n FROM dbo.tw__Towar t2 WHERE t2.tw_IdPodstDostawca IS NOT NULL GROUP BY t2.tw_IdPodstDostawca) tg ON tg.kh = d.dok_PlatnikId")
            .Join("zob", SaldoRozrachunkow("zob", 40, "d.dok_PlatnikId"))), "d.dok_PlatnikId"));

        /// <summary>Nagłówki FZ, KFZ (kwoty KFZ zapisane ze znakiem różnicy, z.znak = 1) i zamówień do dostawców ZD.</summary>
        public static readonly ZrodloDanych ZakupNaglowki = JoinyKontrahenta(JoinyDokumentu(
            new ZrodloDanych("zakup_nag", @"
FROM dbo.dok__Dokument d
CROSS APPLY (SELECT 1 AS znak WHERE (d.dok_Typ IN (1, 5) AND d.dok_Status = 1) OR d.dok_Typ = 15) z")
            .Daty("d.dok_DataWyst", "ISNULL(d.dok_DataOtrzym, d.dok_DataMag)")
            .BezKorekt("d.dok_Typ <> 5")
            .Join("dd", "LEFT JOIN dbo.dok__Dokument dd ON dd.dok_Id = d.dok_DoDokId")), "d.dok_PlatnikId");

        // ------------------------------------------------------------------ zamówienia

        /// <summary>
        /// Zamówienia od klientów (ZK) i do dostawców (ZD); zreal = pierwszy i liczba dokumentów
        /// wystawionych z zamówienia (FS, PA, WZ dla ZK; FZ, PZ dla ZD — dok_DoDokId = zamówienie).
        /// </summary>
        public static readonly ZrodloDanych Zamowienia = JoinyKontrahenta(JoinyDokumentu(
            new ZrodloDanych("zam", @"
FROM dbo.dok__Dokument d
CROSS APPLY (SELECT 1 AS znak WHERE d.dok_Typ IN (15, 16)) z")
            .Daty("d.dok_DataWyst", "d.dok_DataMag")
            .Join("zreal", "OUTER APPLY (SELECT MIN(r.dok_DataWyst) AS pierwsza, COUNT(*) AS n FROM dbo.dok__Dokument r WHERE r.dok_DoDokId = d.dok_Id AND r.dok_Typ IN (1, 2, 10, 11, 21)) zreal")
            .Join("ao", "LEFT JOIN dbo.adr__Ewid ao ON ao.adr_IdObiektu = d.dok_OdbiorcaId AND ao.adr_TypAdresu = 1")), "d.dok_PlatnikId");

        /// <summary>
        /// Zamówienie × towar z co najmniej jednym dokumentem wystawionym z zamówienia (FS/PA z ZK, FZ z ZD):
        /// ilość i wartość zamówiona (x.il_zam, x.w_zam) wobec pozycji tych dokumentów (x.il_real, x.w_real),
        /// średnie ceny (ce), różnica (ro) i jej rodzaj (rz, z tolerancją {p:tolerancja} w % ceny z zamówienia).
        /// </summary>
        public static readonly ZrodloDanych ZamowieniaRealizacja = JoinyTowaru(JoinyKontrahenta(JoinyNaglowka(
            new ZrodloDanych("zam_realizacja", @"
FROM dbo.dok__Dokument d
CROSS APPLY (SELECT COUNT(*) AS n, MIN(dr.dok_DataWyst) AS pierwsza, MIN(dr.dok_NrPelny) AS nr FROM dbo.dok__Dokument dr
             WHERE dr.dok_DoDokId = d.dok_Id AND dr.dok_Status = 1 AND ((d.dok_Typ = 16 AND dr.dok_Typ IN (2, 21)) OR (d.dok_Typ = 15 AND dr.dok_Typ = 1))) rd
CROSS APPLY (SELECT qs.tw, qs.il_zam, qs.il_real, qs.w_zam, qs.w_real, rd.nr AS nr_real, rd.n AS dok_real, rd.pierwsza
             FROM (SELECT q.tw, SUM(q.il_zam) AS il_zam, SUM(q.il_real) AS il_real, SUM(q.w_zam) AS w_zam, SUM(q.w_real) AS w_real
             FROM (SELECT pz.ob_TowId AS tw, pz.ob_IloscMag AS il_zam, 0 AS il_real, pz.ob_WartNetto AS w_zam, 0 AS w_real FROM dbo.dok_Pozycja pz WHERE pz.ob_DokHanId = d.dok_Id
                   UNION ALL
                   SELECT pr.ob_TowId, 0, pr.ob_IloscMag, 0, pr.ob_WartNetto FROM dbo.dok__Dokument dr JOIN dbo.dok_Pozycja pr ON pr.ob_DokHanId = dr.dok_Id
                   WHERE dr.dok_DoDokId = d.dok_Id AND dr.dok_Status = 1 AND ((d.dok_Typ = 16 AND dr.dok_Typ IN (2, 21)) OR (d.dok_Typ = 15 AND dr.dok_Typ = 1))) q
             GROUP BY q.tw) qs) x
JOIN dbo.tw__Towar t ON t.tw_Id = x.tw AND d.dok_Typ IN (15, 16) AND rd.n > 0
CROSS APPLY (SELECT ROUND(x.w_zam * 1.0 / NULLIF(x.il_zam, 0), 6) AS cena_zam, ROUND(x.w_real * 1.0 / NULLIF(x.il_real, 0), 6) AS cena_real) ce
CROSS APPLY (SELECT CASE WHEN x.il_zam > 0 THEN x.w_real - x.il_real * ce.cena_zam ELSE x.w_real END AS roznica_wart,
                    (ce.cena_real - ce.cena_zam) / NULLIF(ce.cena_zam, 0) * 100 AS roznica_proc) ro
CROSS APPLY (SELECT CASE WHEN x.il_real = 0 THEN 4 WHEN x.il_zam = 0 THEN 5
                         WHEN ABS(ce.cena_real - ce.cena_zam) >= 0.005 AND ABS(ce.cena_real - ce.cena_zam) * 100 > ABS(ce.cena_zam) * {p:tolerancja}
                              THEN CASE WHEN ce.cena_real > ce.cena_zam THEN 2 ELSE 3 END
                         WHEN x.il_real <> x.il_zam THEN 6 ELSE 1 END AS rodzaj) rz")
            .Daty("d.dok_DataWyst", "d.dok_DataMag")), "d.dok_PlatnikId"));

        // ------------------------------------------------------------------ magazyn

        /// <summary>Pozycje dokumentów magazynowych: PZ, PW (+), WZ, RW, MM (−), IW wg znaku pozycji.</summary>
        public static readonly ZrodloDanych DokMagazynowe = JoinyTowaru(JoinyKontrahenta(JoinyDokumentu(
            new ZrodloDanych("dokmag", @"
FROM dbo.dok__Dokument d
JOIN dbo.dok_Pozycja p ON p.ob_DokMagId = d.dok_Id AND d.dok_Status = 1 AND d.dok_Typ IN (9, 10, 11, 12, 13, 29)
JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId
CROSS APPLY (SELECT CASE WHEN d.dok_Typ IN (10, 12) THEN 1 WHEN d.dok_Typ IN (9, 11, 13) THEN -1 ELSE p.ob_Znak END AS znak) z")
            .Daty("d.dok_DataWyst", "d.dok_DataMag")
            // Magazyn docelowy MM (dok_OdbiorcaId).
            .Join("mdo", "LEFT JOIN dbo.sl_Magazyn mdo ON mdo.mag_Id = d.dok_OdbiorcaId AND d.dok_Typ = 9")), "d.dok_PlatnikId"));

        /// <summary>
        /// Pozycje dokumentu magazynowego typu <paramref name="typ"/> o statusie z <paramref name="statusy"/> (PZ także 4,
        /// jak na liście dostaw), wystawionego samodzielnie (podtyp 0),
        /// niepołączonego z fakturą (brak dok_DoDokId i pozycji z dokumentem handlowym); z.wiek = dni od
        /// wystawienia do @dzis, z.znak = 1.
        /// </summary>
        private static ZrodloDanych BezFaktury(string id, int typ, string statusy) => JoinyTowaru(JoinyKontrahenta(JoinyDokumentu(
            new ZrodloDanych(id, @"
FROM dbo.dok__Dokument d
JOIN dbo.dok_Pozycja p ON p.ob_DokMagId = d.dok_Id AND d.dok_Typ = " + typ + @" AND d.dok_Podtyp = 0 AND d.dok_Status IN (" + statusy + @") AND d.dok_DoDokId IS NULL
     AND NOT EXISTS (SELECT 1 FROM dbo.dok_Pozycja ph WHERE ph.ob_DokMagId = d.dok_Id AND ph.ob_DokHanId IS NOT NULL)
JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId
CROSS APPLY (SELECT DATEDIFF(day, d.dok_DataWyst, @dzis) AS wiek, 1 AS znak) z")
            .Daty("d.dok_DataWyst", "d.dok_DataMag")), "d.dok_PlatnikId"));

        /// <summary>WZ bez faktury (wydania niezafakturowane).</summary>
        public static readonly ZrodloDanych WzBezFaktury = BezFaktury("wz_bez_faktury", 11, "1");

        /// <summary>PZ bez faktury zakupu (przyjęcia niezafakturowane; status 1 albo 4).</summary>
        public static readonly ZrodloDanych PzBezFaktury = BezFaktury("pz_bez_faktury", 10, "1, 4");

        /// <summary>
        /// Stan i wartość magazynu na koniec każdego miesiąca okresu (pe.koniec; bieżący miesiąc — ostatni
        /// dzień okresu), odtworzone z dostaw i wydań do tego dnia jak „remanent na dzień dowolny”;
        /// najwyżej 120 miesięcy. Okres wybiera końce miesięcy, nie filtruje faktów.
        /// </summary>
        public static readonly ZrodloDanych WartoscWCzasie = JoinyTowaru(
            new ZrodloDanych("wartosc_w_czasie", @"
FROM (SELECT CASE WHEN DATEADD(day, -1, DATEADD(month, mi.n + 12 * ro.n + 1, DATEADD(month, DATEDIFF(month, 0, @od), 0))) < DATEADD(day, -1, @do)
                  THEN DATEADD(day, -1, DATEADD(month, mi.n + 12 * ro.n + 1, DATEADD(month, DATEDIFF(month, 0, @od), 0))) ELSE DATEADD(day, -1, @do) END AS koniec
      FROM (VALUES (0), (1), (2), (3), (4), (5), (6), (7), (8), (9), (10), (11)) mi (n)
      CROSS JOIN (VALUES (0), (1), (2), (3), (4), (5), (6), (7), (8), (9)) ro (n)
      WHERE DATEADD(month, mi.n + 12 * ro.n, DATEADD(month, DATEDIFF(month, 0, @od), 0)) < @do) pe
CROSS APPLY (" + StanNaDzien("pe.koniec", "") + @") s
JOIN dbo.tw__Towar t ON t.tw_Id = s.st_TowId")
            .Daty("pe.koniec", "pe.koniec")
            .OkresWPodzapytaniu()
            .Join("m", "LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = s.st_MagId"));

        // ------------------------------------------------------------------ stany

        /// <summary>Stan dziś per towar × magazyn (tw_Stan), wartość z pozostałych partii; zd = zamówione u dostawców.</summary>
        public static readonly ZrodloDanych Stany = JoinyTowaru(
            new ZrodloDanych("stany", @"
FROM (" + StanDzis + @") s
JOIN dbo.tw__Towar t ON t.tw_Id = s.st_TowId")
            .BezOkresu()
            .Join("zd", ZamowioneUDostawcow)
            .Join("m", "LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = s.st_MagId"));

        /// <summary>
        /// Stan na dzień {p:dzien}: dziś (albo pusty) — tw_Stan z rezerwacjami; dzień wcześniejszy — stan
        /// odtworzony z partii i wydań do końca tego dnia, bez rezerwacji.
        /// </summary>
        public static readonly ZrodloDanych StanyNaDzien = JoinyTowaru(
            new ZrodloDanych("stany_na_dzien", @"
FROM (SELECT CASE WHEN {p:dzien} < @dzis THEN {p:dzien} END AS dzien) dz
CROSS APPLY (SELECT s1.st_TowId, s1.st_MagId, s1.st_Stan, s1.st_StanRez, s1.wartosc, s1.dostawy, s1.najstarsza FROM (" + StanDzis + @") s1 WHERE dz.dzien IS NULL
             UNION ALL
             " + StanNaDzien("dz.dzien", "dz.dzien IS NOT NULL AND ") + @") s
JOIN dbo.tw__Towar t ON t.tw_Id = s.st_TowId")
            .BezOkresu()
            .Join("m", "LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = s.st_MagId"));

        /// <summary>Stan dziś per towar × magazyn obok sprzedaży z okresu (sp — tylko tu działa okres).</summary>
        public static readonly ZrodloDanych StanyRotacja = JoinyTowaru(
            new ZrodloDanych("stany_rotacja", @"
FROM (" + StanDzis + @") s
JOIN dbo.tw__Towar t ON t.tw_Id = s.st_TowId
" + SprzedazWOkresie)
            .OkresWPodzapytaniu()
            .Join("ls", SprzedazTowaruHistoria)
            .Join("zd", ZamowioneUDostawcow)
            .Join("m", "LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = s.st_MagId"));

        /// <summary>
        /// Kartoteka towarów: s = stan i rezerwacje (wszystkie magazyny), w = wartość pozostałych partii
        /// i najnowsza partia; ls, duplikaty nazwy i kodu kreskowego, cechy — na żądanie.
        /// </summary>
        public static readonly ZrodloDanych Towary = JoinyTowaru(
            new ZrodloDanych("towary", @"
FROM dbo.tw__Towar t
LEFT JOIN (SELECT st.st_TowId AS tw, SUM(st.st_Stan) AS stan, SUM(st.st_StanRez) AS rez FROM dbo.tw_Stan st GROUP BY st.st_TowId) s ON s.tw = t.tw_Id
LEFT JOIN (SELECT r.mr_TowId AS tw, SUM(ROUND(r.mr_Pozostalo * r.mr_Cena, 2)) AS wartosc, MAX(r.mr_Data) AS ostatnia_dostawa FROM dbo.dok_MagRuch r
           WHERE r.mr_MagId IS NOT NULL AND r.mr_Pozostalo > 0 GROUP BY r.mr_TowId) w ON w.tw = t.tw_Id")
            .BezOkresu()
            .Join("ls", SprzedazTowaruHistoria)
            .Join("dupl", "LEFT JOIN (SELECT t2.tw_Nazwa AS nazwa, COUNT(*) AS n FROM dbo.tw__Towar t2 WHERE t2.tw_Usuniety = 0 GROUP BY t2.tw_Nazwa) dupl ON dupl.nazwa = t.tw_Nazwa")
            .Join("dupl_ean", "LEFT JOIN (SELECT t2.tw_PodstKodKresk AS ean, COUNT(*) AS n FROM dbo.tw__Towar t2 WHERE t2.tw_Usuniety = 0 AND ISNULL(t2.tw_PodstKodKresk, '') <> '' GROUP BY t2.tw_PodstKodKresk) dupl_ean ON dupl_ean.ean = t.tw_PodstKodKresk")
            .Join("cechy", ListaCech("tw_CechaTw", "cht_IdTowar", "cht_IdCecha", "sl_CechaTw", "ctw_Id", "ctw_Nazwa", "t.tw_Id")));

        // ------------------------------------------------------------------ dostawy

        /// <summary>Rodzaj przyjęcia dostawy (RodzajePrzyjecia): 1 z FZ, 2 PZ bez faktury, 3 PW, 4 zwrot od klienta, 5 inne (IW).</summary>
        public static string RodzajPrzyjecia(string dok, string han) =>
            "CASE WHEN " + dok + ".dok_Typ = 12 THEN 3 WHEN " + dok + ".dok_Typ = 29 THEN 5"
            + " WHEN EXISTS (SELECT 1 FROM dbo.dok__Dokument zr WHERE zr.dok_Id = " + dok + ".dok_DoDokId AND zr.dok_Typ IN (6, 14, 67)) THEN 4"
            + " WHEN " + han + ".dok_Id IS NOT NULL THEN 1 ELSE 2 END";

        /// <summary>
        /// Rodzaj transakcji VAT dostawy (RodzajeTransakcji): z faktury zakupu, a bez niej z PZ
        /// (dok_TransakcjaId, brak = krajowy 0); produkcja, inwentaryzacja i zwroty klientów — −1.
        /// </summary>
        public static string RodzajTransakcjiDostawy(string dok, string han) =>
            "CASE WHEN " + dok + ".dok_Typ <> 10"
            + " OR EXISTS (SELECT 1 FROM dbo.dok__Dokument zt WHERE zt.dok_Id = " + dok + ".dok_DoDokId AND zt.dok_Typ IN (6, 14, 67)) THEN -1"
            + " ELSE ISNULL(" + han + ".dok_TransakcjaId, ISNULL(" + dok + ".dok_TransakcjaId, 0)) END";

        /// <summary>
        /// Dostawy (zapis przyjęcia a z dokumentu PZ/PW/IW, faktura zakupu df) i co z nich zeszło: zapisy
        /// tej samej serii (mr_SeriaId) sklasyfikowane jak w Drazenie.RuchyDostawy — sprzedaż (FS, RS, PA, FM),
        /// WZ bez faktury, RW, inne wydania, zwroty klientów (KFS, ZW, KFM; data sprzedaży, której dotyczą);
        /// rozchód w oknie {p:rozchod_od}..{p:rozchod_do} (data faktury/paragonu, bez niej — data wydania),
        /// y.rozchod wg {p:wszystkie_wydania} i {p:odejmij_zwroty} (raport bez tych przełączników — jak wyłączone);
        /// pozostało — dziś, na wszystkich magazynach.
        /// </summary>
        public static readonly ZrodloDanych DostawyRozchod = JoinyTowaru(JoinyKontrahenta(JoinyNaglowka(
            new ZrodloDanych("dostawy_rozchod", @"
FROM dbo.dok_MagRuch a
JOIN dbo.dok_Pozycja pa ON pa.ob_Id = a.mr_PozId AND a.mr_DoId IS NULL
JOIN dbo.dok__Dokument d ON d.dok_Id = pa.ob_DokMagId AND d.dok_Typ IN (10, 12, 29) AND d.dok_Status IN (1, 4)
JOIN dbo.tw__Towar t ON t.tw_Id = a.mr_TowId
LEFT JOIN dbo.dok__Dokument df ON df.dok_Id = d.dok_DoDokId AND df.dok_Typ = 1
CROSS APPLY (SELECT " + RodzajPrzyjecia("d", "df") + " AS rodzaj_prz, " + RodzajTransakcjiDostawy("d", "df") + @" AS rov) x
CROSS APPLY (SELECT ISNULL(SUM(CASE WHEN kl.rodzaj = 1 AND kl.w_oknie = 1 THEN r.mr_Ilosc ELSE 0 END), 0) AS sprzedano,
                    ISNULL(SUM(CASE WHEN kl.rodzaj = 2 AND kl.w_oknie = 1 THEN r.mr_Ilosc ELSE 0 END), 0) AS wz,
                    ISNULL(SUM(CASE WHEN kl.rodzaj = 3 AND kl.w_oknie = 1 THEN r.mr_Ilosc ELSE 0 END), 0) AS rw,
                    ISNULL(SUM(CASE WHEN kl.rodzaj = 4 AND kl.w_oknie = 1 THEN r.mr_Ilosc ELSE 0 END), 0) AS inne,
                    ISNULL(SUM(CASE WHEN kl.rodzaj = 5 AND kl.w_oknie = 1 THEN r.mr_Ilosc ELSE 0 END), 0) AS zwroty,
                    ISNULL(SUM(CASE WHEN r.mr_MagId IS NOT NULL THEN r.mr_Pozostalo ELSE 0 END), 0) AS pozostalo,
                    ISNULL(SUM(CASE WHEN r.mr_MagId IS NOT NULL THEN ROUND(r.mr_Pozostalo * r.mr_Cena, 2) ELSE 0 END), 0) AS wart_pozostala,
                    ISNULL(SUM(CASE WHEN kl.rodzaj = 1 AND kl.w_oknie = 1 THEN pr.ob_WartNetto * r.mr_Ilosc / NULLIF(pr.ob_IloscMag, 0) ELSE 0 END), 0) AS sprzedaz_netto,
                    MAX(CASE WHEN kl.rodzaj BETWEEN 1 AND 4 AND kl.w_oknie = 1 THEN kl.data END) AS ostatni_rozchod
             FROM dbo.dok_MagRuch r
             LEFT JOIN dbo.dok_Pozycja pr ON pr.ob_Id = r.mr_PozId
             LEFT JOIN dbo.dok__Dokument dh ON dh.dok_Id = pr.ob_DokHanId
             LEFT JOIN dbo.dok__Dokument dm ON dm.dok_Id = pr.ob_DokMagId
             LEFT JOIN dbo.dok__Dokument ds ON ds.dok_Id = dh.dok_DoDokId AND dh.dok_Typ IN (6, 14, 67)
             CROSS APPLY (SELECT CASE WHEN r.mr_Id = r.mr_SeriaId THEN 0
                                      WHEN r.mr_MagId IS NULL AND dh.dok_Typ IN (2, 4, 21, 62) THEN 1
                                      WHEN r.mr_MagId IS NULL AND dm.dok_Typ = 11 AND dh.dok_Id IS NULL THEN 2
                                      WHEN r.mr_MagId IS NULL AND dm.dok_Typ = 13 THEN 3
                                      WHEN r.mr_MagId IS NULL THEN 4
                                      WHEN dh.dok_Typ IN (6, 14, 67) THEN 5 ELSE 6 END AS rodzaj,
                                 CASE WHEN r.mr_MagId IS NOT NULL AND dh.dok_Typ IN (6, 14, 67) THEN ISNULL(ds.dok_DataWyst, dh.dok_DataWyst)
                                      ELSE ISNULL(dh.dok_DataWyst, r.mr_Data) END AS data) kl0
             CROSS APPLY (SELECT kl0.rodzaj, kl0.data, CASE WHEN kl0.data >= {p:rozchod_od} AND kl0.data < DATEADD(day, 1, {p:rozchod_do}) THEN 1 ELSE 0 END AS w_oknie) kl
             WHERE r.mr_SeriaId = a.mr_Id) s
CROSS APPLY (SELECT s.sprzedano + CASE WHEN CONVERT(int, {p:wszystkie_wydania}) = 1 THEN s.wz + s.rw + s.inne ELSE 0 END
                    - CASE WHEN CONVERT(int, {p:odejmij_zwroty}) = 1 THEN s.zwroty ELSE 0 END AS rozchod) y")
            .Daty("d.dok_DataWyst", "a.mr_Data")), "d.dok_PlatnikId"));

        /// <summary>
        /// Sprzedaż z dostaw: wydania r z pozycji faktur i paragonów (z.znak = 1) i zwroty klientów na stan
        /// (KFS, ZW, KFM; z.znak = −1), każde z dostawą a (mr_SeriaId), jej dokumentem przyjęcia dp i fakturą
        /// zakupu dpf; z.udzial = część ilości pozycji z tej dostawy, z.wiek = dni od przyjęcia do sprzedaży.
        /// </summary>
        public static readonly ZrodloDanych DostawySprzedaz = JoinyTowaru(JoinyKontrahenta(JoinyDokumentu(
            new ZrodloDanych("dostawy_sprzedaz", @"
FROM dbo.dok_MagRuch r
JOIN dbo.dok_Pozycja p ON p.ob_Id = r.mr_PozId
JOIN dbo.dok__Dokument d ON d.dok_Id = p.ob_DokHanId AND " + WarunekSprzedazy + @"
     AND ((r.mr_MagId IS NULL AND d.dok_Typ NOT IN (6, 14, 67)) OR (r.mr_MagId IS NOT NULL AND d.dok_Typ IN (6, 14, 67)))
JOIN dbo.dok_MagRuch a ON a.mr_Id = r.mr_SeriaId
JOIN dbo.dok_Pozycja pa ON pa.ob_Id = a.mr_PozId
JOIN dbo.dok__Dokument dp ON dp.dok_Id = pa.ob_DokMagId
LEFT JOIN dbo.dok__Dokument dpf ON dpf.dok_Id = dp.dok_DoDokId AND dpf.dok_Typ = 1
JOIN dbo.tw__Towar t ON t.tw_Id = r.mr_TowId
CROSS APPLY (SELECT CASE WHEN r.mr_MagId IS NULL THEN 1 ELSE -1 END AS znak, ROUND(r.mr_Ilosc * 1.0 / NULLIF(p.ob_IloscMag, 0), 8) AS udzial,
                    DATEDIFF(day, a.mr_Data, d.dok_DataWyst) AS wiek) z
CROSS APPLY (SELECT " + RodzajPrzyjecia("dp", "dpf") + " AS rodzaj_prz, " + RodzajTransakcjiDostawy("dp", "dpf") + @" AS rov) x")
            .Daty("d.dok_DataWyst", "d.dok_DataMag")
            .BezKorekt(BezKorektSprzedazy)
            // Dostawca dostawy (płatnik dokumentu przyjęcia).
            .Join("kd", "LEFT JOIN dbo.adr__Ewid kd ON kd.adr_IdObiektu = dp.dok_PlatnikId AND kd.adr_TypAdresu = 1")), "d.dok_PlatnikId"));

        // ------------------------------------------------------------------ finanse

        /// <summary>
        /// Otwarte rozrachunki wobec kontrahentów typu @typRoz (39 należności, 40 zobowiązania) z pozostałą
        /// kwotą — stan na dziś; w.wiek = dni po terminie (≤ 0 = w terminie); d = dokument rozrachunku.
        /// </summary>
        public static readonly ZrodloDanych Rozrachunki = JoinyKontrahenta(
            new ZrodloDanych("rozrachunki", @"
FROM dbo.nz__Finanse f
CROSS APPLY (SELECT DATEDIFF(day, f.nzf_TerminPlatnosci, @dzis) AS wiek
             WHERE f.nzf_Typ = @typRoz AND f.nzf_TypObiektu = 1 AND f.nzf_WartoscWaluta > 0 AND ISNULL(f.nzf_Status, 1) <> 2) w
LEFT JOIN dbo.kh__Kontrahent k ON k.kh_Id = f.nzf_IdObiektu
LEFT JOIN dbo.dok__Dokument d ON d.dok_Id = f.nzf_IdDokumentAuto")
            .BezOkresu()
            .Join("u", "LEFT JOIN dbo.pd_Uzytkownik u ON u.uz_Id = d.dok_PersonelId")
            .Join("m", "LEFT JOIN dbo.sl_Magazyn m ON m.mag_Id = d.dok_MagId")
            .Join("opl", SqlWspolne.OpoznieniePlatnosci("f.nzf_IdObiektu")), "f.nzf_IdObiektu", false);

        /// <summary>
        /// Spłaty należności od kontrahentów (bez przedpłat), data spłaty w okresie: w.kwota w PLN,
        /// w.opoznienie = data spłaty − termin płatności.
        /// </summary>
        public static readonly ZrodloDanych Splaty = JoinyKontrahenta(
            new ZrodloDanych("splaty", @"
FROM dbo.nz_FinanseSplata sp
JOIN dbo.nz__Finanse f ON f.nzf_Id = sp.nzs_IdDlugu AND f.nzf_Typ = 39 AND f.nzf_TypObiektu = 1
CROSS APPLY (SELECT DATEDIFF(day, f.nzf_TerminPlatnosci, sp.nzs_Data) AS opoznienie,
                    ISNULL(NULLIF(sp.nzs_WartoscSplatyPLN, 0), sp.nzs_WartoscWaluta * ISNULL(NULLIF(f.nzf_Kurs, 0), 1)) AS kwota
             WHERE ISNULL(sp.nzs_Przedplata, 0) = 0 AND ISNULL(NULLIF(sp.nzs_WartoscSplatyPLN, 0), sp.nzs_WartoscWaluta * ISNULL(NULLIF(f.nzf_Kurs, 0), 1)) > 0) w
LEFT JOIN dbo.kh__Kontrahent k ON k.kh_Id = f.nzf_IdObiektu
LEFT JOIN dbo.dok__Dokument d ON d.dok_Id = f.nzf_IdDokumentAuto")
            .Daty("sp.nzs_Data", "sp.nzs_Data"), "f.nzf_IdObiektu", false);

        // ------------------------------------------------------------------ kontrahenci

        /// <summary>Kartoteka kontrahentów (bez jednorazowych) z adresem głównym; stan na dziś.</summary>
        private const string KartotekaKontrahentow = @"
FROM dbo.kh__Kontrahent k
JOIN dbo.adr__Ewid ak ON ak.adr_IdObiektu = k.kh_Id AND ak.adr_TypAdresu = 1 AND ISNULL(k.kh_Jednorazowy, 0) = 0";

        /// <summary>Kontrahenci z liczbą kartotek o tym samym NIP (dupl_nip), ostatnim zakupem i należnościami.</summary>
        public static readonly ZrodloDanych Kontrahenci = new ZrodloDanych("kontrahenci", KartotekaKontrahentow)
            .BezOkresu()
            .Join("obr", OstatniZakupKontrahenta)
            .Join("nal", SaldoRozrachunkow("nal", 39, "k.kh_Id"))
            .Join("dupl_nip", "LEFT JOIN (SELECT REPLACE(a2.adr_NIP, '-', '') AS nip, COUNT(*) AS n FROM dbo.adr__Ewid a2 JOIN dbo.kh__Kontrahent k2 ON k2.kh_Id = a2.adr_IdObiektu AND ISNULL(k2.kh_Jednorazowy, 0) = 0\n"
                + "       WHERE a2.adr_TypAdresu = 1 AND ISNULL(a2.adr_NIP, '') <> '' GROUP BY REPLACE(a2.adr_NIP, '-', '')) dupl_nip ON dupl_nip.nip = REPLACE(ak.adr_NIP, '-', '')")
            .Join("woj", "LEFT JOIN dbo.sl_Wojewodztwo woj ON woj.woj_Id = ak.adr_IdWojewodztwo")
            .Join("gk", "LEFT JOIN dbo.sl_GrupaKh gk ON gk.grk_Id = k.kh_IdGrupa")
            .Join("op", "LEFT JOIN dbo.pd_Uzytkownik op ON op.uz_Id = k.kh_IdOpiekun");

        /// <summary>
        /// Kartoteka kontrahentów z warunkami handlowymi i obrotem w okresie (ok: netto, marża, dokumenty —
        /// okres działa tylko w tym podzapytaniu), saldem i ostatnim zakupem.
        /// </summary>
        public static readonly ZrodloDanych KontrahenciZObrotem = new ZrodloDanych("kontrahenci_obrot", KartotekaKontrahentow + @"
LEFT JOIN (SELECT d.dok_PlatnikId AS kh, SUM(p.ob_WartNetto * z.znak) AS netto, SUM((p.ob_WartNetto - " + SqlWspolne.KosztPozycji + @") * z.znak) AS marza,
                  COUNT(DISTINCT d.dok_Id) AS dokumenty
           FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id LEFT JOIN dbo.tw_Cena c ON c.tc_IdTowar = p.ob_TowId
           CROSS APPLY (SELECT " + ZnakSprzedazy + @" AS znak) z
           WHERE " + WarunekSprzedazy + @" AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do
           GROUP BY d.dok_PlatnikId) ok ON ok.kh = k.kh_Id")
            .OkresWPodzapytaniu()
            .Join("woj", "LEFT JOIN dbo.sl_Wojewodztwo woj ON woj.woj_Id = ak.adr_IdWojewodztwo")
            .Join("pan", "LEFT JOIN dbo.sl_Panstwo pan ON pan.pa_Id = ak.adr_IdPanstwo")
            .Join("gk", "LEFT JOIN dbo.sl_GrupaKh gk ON gk.grk_Id = k.kh_IdGrupa")
            .Join("cechy", ListaCech("kh_CechaKh", "ck_IdKhnt", "ck_IdCecha", "sl_CechaKh", "ckh_Id", "ckh_Nazwa", "k.kh_Id"))
            .Join("op", "LEFT JOIN dbo.pd_Uzytkownik op ON op.uz_Id = k.kh_IdOpiekun")
            .Join("bra", "LEFT JOIN dbo.sl_CrmBranza bra ON bra.bra_Id = k.kh_IdBranza")
            .Join("reg", "LEFT JOIN dbo.sl_CrmRegion reg ON reg.reg_Id = k.kh_IdRegion")
            .Join("zpo", "LEFT JOIN dbo.sl_CrmZrodloPozyskania zpo ON zpo.zpo_Id = k.kh_IdPozyskany")
            .Join("twp", NazwyPoziomowCen)
            .Join("rab", "LEFT JOIN dbo.sl_Rabat rab ON rab.rt_Id = k.kh_IdRabat")
            .Join("fp", "LEFT JOIN dbo.sl_FormaPlatnosci fp ON fp.fp_Id = k.kh_IdFormaP")
            .Join("obr", OstatniZakupKontrahenta)
            .Join("nal", SaldoRozrachunkow("nal", 39, "k.kh_Id"));

        // ------------------------------------------------------------------ ceny zakupu i zwroty

        /// <summary>
        /// Pozycje faktur zakupu FZ (bez KFZ), każda z ceną poprzedniego zakupu tego towaru u dowolnego
        /// dostawcy, także sprzed okresu (pp.cena_poprz); z.zmiana_proc = zmiana ceny w %; zk.kierunek:
        /// 0 pierwszy zakup, 1 podwyżka, 2 obniżka, 3 bez zmian (zmiana do {p:tolerancja} % włącznie).
        /// </summary>
        public static readonly ZrodloDanych ZakupCeny = JoinyTowaru(JoinyKontrahenta(JoinyNaglowka(
            new ZrodloDanych("zakup_ceny", @"
FROM dbo.dok__Dokument d
JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id AND d.dok_Status = 1 AND d.dok_Typ = 1
JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId
OUTER APPLY (SELECT TOP 1 p2.ob_CenaNetto AS cena_poprz FROM dbo.dok_Pozycja p2 JOIN dbo.dok__Dokument d2 ON d2.dok_Id = p2.ob_DokHanId
             WHERE p2.ob_TowId = p.ob_TowId AND d2.dok_Status = 1 AND d2.dok_Typ = 1
               AND (d2.dok_DataWyst < d.dok_DataWyst OR (d2.dok_DataWyst = d.dok_DataWyst AND (d2.dok_Id < d.dok_Id OR (d2.dok_Id = d.dok_Id AND p2.ob_Id < p.ob_Id))))
             ORDER BY d2.dok_DataWyst DESC, d2.dok_Id DESC, p2.ob_Id DESC) pp
CROSS APPLY (SELECT 1 AS znak, (p.ob_CenaNetto - pp.cena_poprz) * 1.0 / NULLIF(pp.cena_poprz, 0) * 100 AS zmiana_proc) z
CROSS APPLY (SELECT CASE WHEN pp.cena_poprz IS NULL THEN 0
                         WHEN p.ob_CenaNetto = pp.cena_poprz OR ABS(p.ob_CenaNetto - pp.cena_poprz) * 100 <= ABS(pp.cena_poprz) * {p:tolerancja} THEN 3
                         WHEN p.ob_CenaNetto > pp.cena_poprz THEN 1 ELSE 2 END AS kierunek) zk")
            .Daty("d.dok_DataWyst", "ISNULL(d.dok_DataOtrzym, d.dok_DataMag)")), "d.dok_PlatnikId"));

        /// <summary>
        /// Zwroty od klientów: pozycje KFS, KFM i ZW zmniejszające ilość (korekty samej ceny nie wchodzą);
        /// x.il, x.netto, x.brutto dodatnie, x.koszt = wartość magazynowa przyjęta z powrotem, x.dni = dni od
        /// dokumentu sprzedaży ds (dok_DoDokId) do zwrotu.
        /// </summary>
        public static readonly ZrodloDanych Zwroty = JoinyTowaru(JoinyKontrahenta(JoinyDokumentu(
            new ZrodloDanych("zwroty", @"
FROM dbo.dok__Dokument d
JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id AND d.dok_Status = 1 AND d.dok_Typ IN (6, 14, 67) AND d.dok_Podtyp IN (0, 1)
JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId
LEFT JOIN dbo.dok__Dokument ds ON ds.dok_Id = d.dok_DoDokId
CROSS APPLY (SELECT p.ob_IloscMag AS il, p.ob_WartNetto AS netto, p.ob_WartBrutto AS brutto,
                    CASE WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag ELSE 0 END AS koszt, DATEDIFF(day, ds.dok_DataWyst, d.dok_DataWyst) AS dni
             WHERE " + ZnakSprzedazy + @" < 0 AND p.ob_IloscMag > 0) x")
            .Daty("d.dok_DataWyst", "d.dok_DataMag")
            .Join("prz", "LEFT JOIN dbo.sl_PrzyczynaKorekty prz ON prz.pkr_Id = p.ob_PrzyczynaKorektyId")), "d.dok_PlatnikId"));
    }
}
