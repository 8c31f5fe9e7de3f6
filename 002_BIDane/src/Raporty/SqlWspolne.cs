namespace BI.Dane.Raporty
{
    /// <summary>
    /// Wspólne fragmenty SQL używane przez raporty: etykieta typu dokumentu, nazwy kontrahenta
    /// i użytkownika oraz obliczenia pochodne.
    /// </summary>
    public static class SqlWspolne
    {
        /// <summary>
        /// Only types 2 and 21 are split by subtype. Any unlisted type shows as its number in text
        /// form.
        /// </summary>
        public const string TypDokumentu =
            "CASE d.dok_Typ WHEN 1 THEN 'FZ' WHEN 2 THEN CASE d.dok_Podtyp WHEN 1 THEN 'FSd' WHEN 2 THEN 'FSz' WHEN 3 THEN 'FSzal' WHEN 4 THEN 'FSzc' WHEN 5 THEN 'FSzk' ELSE 'FS' END "
            + "WHEN 3 THEN 'RZ' WHEN 4 THEN 'RS' WHEN 5 THEN 'KFZ' WHEN 6 THEN 'KFS' WHEN 9 THEN 'MM' WHEN 10 THEN 'PZ' WHEN 11 THEN 'WZ' WHEN 12 THEN 'PW' WHEN 13 THEN 'RW' "
            + "WHEN 14 THEN 'ZW' WHEN 15 THEN 'ZD' WHEN 16 THEN 'ZK' WHEN 21 THEN CASE d.dok_Podtyp WHEN 2 THEN 'PAi' ELSE 'PA' END WHEN 29 THEN 'IW' "
            + "WHEN 35 THEN 'ZPZ' WHEN 36 THEN 'ZWZ' WHEN 51 THEN 'TS' WHEN 62 THEN 'FM' WHEN 67 THEN 'KFM' WHEN 72 THEN 'ZM' ELSE CONVERT(varchar(10), d.dok_Typ) END";

        public const string NazwaKontrahenta = "ISNULL(ak.adr_Nazwa, '(brak)')";

        public const string NazwaUzytkownika =
            "ISNULL(NULLIF(RTRIM(LTRIM(ISNULL(u.uz_Imie, '') + ' ' + ISNULL(u.uz_Nazwisko, ''))), ''), '(brak)')";

        /// <summary>
        /// Koszt pozycji: wartość magazynowa (ob_WartMag), gdy pozycja ma dokument magazynowy;
        /// w przeciwnym razie dla rodzajów 1 i 8 szacunek z ceny netto towaru razy ilość.
        /// Rodzaj 4 i pozostałe: 0.
        /// </summary>
        public const string KosztPozycji =
            "CASE WHEN p.ob_TowRodzaj = 4 THEN 0 WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag "
            + "WHEN p.ob_TowRodzaj IN (1, 8) THEN ISNULL(c.tc_CenaNetto0, 0) * p.ob_IloscMag ELSE 0 END";

        /// <summary>1, gdy koszt wyceniony szacunkowo (brak dokumentu magazynowego).</summary>
        public const string KosztSzacowany =
            "CASE WHEN p.ob_DokMagId IS NULL AND p.ob_TowRodzaj IN (1, 8) THEN 1 ELSE 0 END";

        /// <summary>
        /// This reverses the percentage discount. Net 80 with a 20 discount gives 80 / 0.8 = 100.
        /// At 100 or above the divisor would be zero or negative, so the net value is returned
        /// unchanged.
        /// </summary>
        public const string WartoscPrzedRabatem =
            "CASE WHEN ISNULL(p.ob_Rabat, 0) < 100 THEN p.ob_WartNetto / (1 - ISNULL(p.ob_Rabat, 0) / 100.0) ELSE p.ob_WartNetto END";

        /// <summary>
        /// NULLIF makes the margin NULL instead of raising a division error when the net value is
        /// zero. This embeds KosztPozycji, so the query must expose the aliases p and c.
        /// </summary>
        public const string MarzaProcPozycji =
            "((p.ob_WartNetto - " + KosztPozycji + ") / NULLIF(p.ob_WartNetto, 0) * 100)";

        /// <summary>
        /// Forma płatności dokumentu wyznaczona z kwot nagłówka (gotówka/karta/przelew/kredyt);
        /// kilka niezerowych kwot daje "mieszana", brak kwot — "(brak kwot)".
        /// </summary>
        public const string FormaPlatnosciZKwot =
            "CASE WHEN ISNULL(d.dok_KwGotowka, 0) + ISNULL(d.dok_KwKarta, 0) + ISNULL(d.dok_KwPrzelew, 0) + ISNULL(d.dok_KwKredyt, 0) = 0 THEN '(brak kwot)' "
            + "WHEN ISNULL(d.dok_KwKarta, 0) + ISNULL(d.dok_KwPrzelew, 0) + ISNULL(d.dok_KwKredyt, 0) = 0 THEN 'gotówka' "
            + "WHEN ISNULL(d.dok_KwGotowka, 0) + ISNULL(d.dok_KwPrzelew, 0) + ISNULL(d.dok_KwKredyt, 0) = 0 THEN 'karta' "
            + "WHEN ISNULL(d.dok_KwGotowka, 0) + ISNULL(d.dok_KwKarta, 0) + ISNULL(d.dok_KwKredyt, 0) = 0 THEN 'przelew' "
            + "WHEN ISNULL(d.dok_KwGotowka, 0) + ISNULL(d.dok_KwKarta, 0) + ISNULL(d.dok_KwPrzelew, 0) = 0 THEN 'kredyt' "
            + "ELSE 'mieszana' END";

        /// <summary>
        /// LEFT JOIN ze średnią, ważoną kwotą liczbą dni opóźnienia spłat względem terminu płatności,
        /// dla długów typu 39 (obiekt 1), ze spłat z ostatnich 365 dni przed @dzis, bez przedpłat.
        /// </summary>
        public static string OpoznieniePlatnosci(string kolumnaKh) =>
            "LEFT JOIN (SELECT f.nzf_IdObiektu, "
            + "SUM(w.opoznienie * w.kwota) / NULLIF(SUM(w.kwota), 0) AS sr_opoznienie\n       "
            + "FROM dbo.nz_FinanseSplata sp JOIN dbo.nz__Finanse f ON f.nzf_Id = sp.nzs_IdDlugu AND f.nzf_Typ = 39 AND f.nzf_TypObiektu = 1\n       "
            + "CROSS APPLY (SELECT DATEDIFF(day, f.nzf_TerminPlatnosci, sp.nzs_Data) AS opoznienie, "
            + "ISNULL(NULLIF(sp.nzs_WartoscSplatyPLN, 0), sp.nzs_WartoscWaluta * ISNULL(NULLIF(f.nzf_Kurs, 0), 1)) AS kwota) w\n       "
            + "WHERE ISNULL(sp.nzs_Przedplata, 0) = 0 AND w.kwota > 0 AND sp.nzs_Data >= DATEADD(day, -365, @dzis) "
            + "GROUP BY f.nzf_IdObiektu) opl ON opl.nzf_IdObiektu = " + kolumnaKh;

        /// <summary>Wyrażenie początku okresu dla wyrażenia daty <paramref name="kolumnaDaty"/>.</summary>
        public static string Okres(EGranulacja g, string kolumnaDaty)
        {
            switch (g)
            {
                // Converting to date removes the time, and converting back keeps the type as
                // datetime, matching the other branches.
                case EGranulacja.Dzien:   return "CONVERT(datetime, CONVERT(date, " + kolumnaDaty + "))";
                // Weeks start on Monday whatever @@DATEFIRST is set to. With DATEFIRST 7, Monday
                // has weekday 2, so (2+7-2)%7 gives 0 days back. Sunday has weekday 1, so
                // (1+7-2)%7 gives 6, which steps back to the previous Monday. The time of day is
                // dropped first.
                case EGranulacja.Tydzien: return "DATEADD(day, -((DATEPART(weekday, " + kolumnaDaty + ") + @@DATEFIRST - 2) % 7), CONVERT(datetime, CONVERT(date, " + kolumnaDaty + ")))";
                // Day 0 is 1900-01-01, so this counts whole months since then and adds them back.
                // For example, 2024-05-17 14:30 becomes 2024-05-01 00:00. Quarter and year follow
                // the same pattern.
                case EGranulacja.Miesiac: return "DATEADD(month, DATEDIFF(month, 0, " + kolumnaDaty + "), 0)";
                case EGranulacja.Kwartal: return "DATEADD(quarter, DATEDIFF(quarter, 0, " + kolumnaDaty + "), 0)";
                case EGranulacja.Rok:     return "DATEADD(year, DATEDIFF(year, 0, " + kolumnaDaty + "), 0)";
                // An unhandled granularity groups by the raw date expression, so each distinct
                // timestamp becomes its own period.
                default:                  return kolumnaDaty;
            }
        }
    }
}
