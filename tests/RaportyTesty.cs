/*
 * Runs catalogue reports through SilnikRaportow on the sample company, with the defaults the
 * report screen would use, and recomputes chosen numbers with direct SQL over the sample tables.
 * Domyslne builds the parameters, Raport runs a report after an optional change, Sql evaluates a
 * scalar over the same period and today, and Kafel, Suma and Wiersz pick the engine value to
 * compare. The queries are assembled from the fragments Sprz, Zn, Nal, Zob and Partie. Later
 * sections cover reports with their own rules, drill-down from rows and documents, and filter
 * lists built from a query.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using BI.Dane;
using BI.Dane.Raporty;
using Xunit;
using static BI.Testy.SerwerTestowy;

namespace BI.Testy
{
    /// <summary>
    /// Raporty katalogu na firmie przykładowej serwera zastępczego: każdy liczony silnikiem z domyślnymi parametrami
    /// ekranu raportu, a jego liczba porównana z tą samą liczbą policzoną prostym SQL wprost z tabel próbki.
    /// </summary>
    public class RaportyTesty
    {
        /// <summary>
        /// One shared context for every test; all periods are computed from its Dzis, so results do
        /// not depend on the machine clock.
        /// </summary>
        private static readonly KontekstRaportu Ctx = Kontekst();

        // Pozycje sprzedaży (FS, PA, KFS, ZW) w okresie; znak jak w zestawieniach: ZW wbrew ob_Znak.
        private const string Sprz = " FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id"
            + " WHERE d.dok_Status = 1 AND d.dok_Typ IN (2, 6, 14, 21) AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do";
        /// <summary>
        /// Multiplying an amount by this sign makes corrections and returns count negative; type 14
        /// flips the stored sign, and every other type keeps ob_Znak as stored.
        /// </summary>
        private const string Zn = "(CASE WHEN d.dok_Typ = 14 THEN -p.ob_Znak ELSE p.ob_Znak END)";
        // Otwarte rozrachunki typu 39 / 40.
        private const string Nal = " FROM dbo.nz__Finanse f WHERE f.nzf_Typ = 39 AND f.nzf_WartoscWaluta > 0 AND ISNULL(f.nzf_Status, 1) <> 2";
        /// <summary>
        /// Same open-item conditions as Nal, but for type 40 items.
        /// </summary>
        private const string Zob = " FROM dbo.nz__Finanse f WHERE f.nzf_Typ = 40 AND f.nzf_WartoscWaluta > 0 AND ISNULL(f.nzf_Status, 1) <> 2";
        // Pozostałe partie dziś towarów niezablokowanych.
        private const string Partie = " FROM dbo.dok_MagRuch r JOIN dbo.tw__Towar t ON t.tw_Id = r.mr_TowId"
            + " WHERE r.mr_MagId IS NOT NULL AND r.mr_Pozostalo > 0 AND t.tw_Zablokowany = 0 AND t.tw_Usuniety = 0";

        /// <summary>Parametry jak <c>RaportView.DomyslneParametry</c>, z okresem liczonym od dnia próbki.</summary>
        private static ParametryRaportu Domyslne(DefinicjaRaportu d)
        {
            // The period comes from the report's default preset at the sample's today, and OkresDo
            // takes DoWlacznie because the parameters hold an inclusive end date.
            var p = new ParametryRaportu { Preset = d.DomyslnyOkres };
            if (d.DomyslnePorownanie.HasValue) p.Porownanie = d.DomyslnePorownanie.Value;
            var okres = Okres.ZPresetu(p.Preset, Ctx.Dzis);
            p.OkresOd = okres.Od; p.OkresDo = okres.DoWlacznie;
            p.Wymiary = new List<string>(d.DomyslneWymiary);
            // Only multi-select filters with a default get a selection; the default is split on
            // commas and trimmed, so "1, 2" becomes 1 and 2.
            foreach (var f in d.Filtry)
                if (f.Typ == ETypFiltru.Wielowybor && !string.IsNullOrEmpty(f.Domyslna))
                    p.Filtr(f.Id).Wybrane = f.Domyslna.Split(',').Select(x => x.Trim()).ToList();
            return p;
        }

        /// <summary>
        /// The definition is looked up in the catalogue, then given the defaults and any change
        /// from zmien before the engine runs; a null zmien keeps the defaults as they are.
        /// </summary>
        private static WynikRaportu Raport(string id, Action<ParametryRaportu> zmien = null)
        {
            var def = KatalogRaportow.Znajdz(id);
            var p = Domyslne(def);
            zmien?.Invoke(p);
            return SilnikRaportow.Wykonaj(def, p, Ctx, CancellationToken.None);
        }

        /// <summary>Liczba z SQL na próbce; @od/@do = domyślny okres raportu, @dzis = dzień próbki.</summary>
        private static decimal Sql(string id, string sql, Dictionary<string, object> dodatkowe = null, Okres okres = null)
        {
            // Without an explicit period the SQL uses the report's default preset at Ctx.Dzis, the
            // same half-open range that Domyslne gives the report.
            var o = okres ?? Okres.ZPresetu(KatalogRaportow.Znajdz(id).DomyslnyOkres, Ctx.Dzis);
            var p = new Dictionary<string, object> { ["od"] = o.Od, ["do"] = o.Do, ["dzis"] = Ctx.Dzis };
            // Extra parameters are added, or replace od, do or dzis when they use the same key.
            if (dodatkowe != null) foreach (var kv in dodatkowe) p[kv.Key] = kv.Value;
            return Skalar(Ctx, sql, p);
        }

        /// <summary>
        /// A KPI with no value counts as 0.
        /// </summary>
        private static decimal Kafel(WynikRaportu w, string id) => w.Kpi.Single(k => k.Id == id).Wartosc ?? 0m;

        /// <summary>Kafel miary, a gdy miara nie jest kaflem — suma jej kolumny.</summary>
        private static decimal Suma(WynikRaportu w, string id) =>
            w.Kpi.FirstOrDefault(k => k.Id == id)?.Wartosc ?? w.Tabela.Rows.Cast<DataRow>().Sum(r => Dec(r[id]));

        /// <summary>Wiersz wyniku o kluczu <paramref name="klucz"/> w kolumnie grupowania (albo kolumnie rejestru) <paramref name="wymiar"/>.</summary>
        private static DataRow Wiersz(WynikRaportu w, string wymiar, string klucz)
        {
            // When no dimension has this WymiarId, the name is used as a plain column, as for
            // register reports; otherwise the key column is preferred over the label. Keys compare
            // as invariant-culture strings, and Single fails on zero or several matches.
            var kol = w.KolumnyWymiarow.FirstOrDefault(k => k.WymiarId == wymiar);
            string nazwa = kol == null ? wymiar : kol.KolumnaKlucza ?? kol.Nazwa;
            return w.Tabela.Rows.Cast<DataRow>().Single(r => Convert.ToString(r[nazwa], CultureInfo.InvariantCulture) == klucz);
        }

        /// <summary>
        /// Both values are rounded to two decimal places before comparing.
        /// </summary>
        private static void Rowne(decimal oczekiwana, decimal wartosc) => Assert.Equal(Math.Round(oczekiwana, 2), Math.Round(wartosc, 2));

        // ---------------------------------------------------------------- kafle = SQL na próbce

        [Theory]
        [InlineData("SPR-02", "dokumenty", "SELECT COUNT(DISTINCT d.dok_Id)" + Sprz)]
        [InlineData("SPR-03", "marza", "SELECT SUM((p.ob_WartNetto - CASE WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag ELSE 0 END) * " + Zn + ")" + Sprz)]
        [InlineData("SPR-04", "nowi_klienci", "SELECT COUNT(*) FROM (SELECT d.dok_PlatnikId FROM dbo.dok__Dokument d WHERE d.dok_Typ IN (2, 21) AND d.dok_Status = 1"
            + " GROUP BY d.dok_PlatnikId HAVING MIN(d.dok_DataWyst) >= @od AND MIN(d.dok_DataWyst) < @do) x", "2025-10-01")]
        [InlineData("SPR-05", "koszt", "SELECT SUM(CASE WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag ELSE 0 END * " + Zn + ")" + Sprz)]
        [InlineData("SPR-06", "rabat", "SELECT SUM((p.ob_WartNetto / (1 - p.ob_Rabat / 100.0) - p.ob_WartNetto) * " + Zn + ")" + Sprz)]
        [InlineData("ZAK-01", "netto", "SELECT SUM(p.ob_WartNetto * p.ob_Znak) FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id"
            + " WHERE d.dok_Typ IN (1, 5) AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do")]
        [InlineData("ZAK-02", "zmiana_kw", "SELECT SUM((x.c - x.pc) * x.il) FROM (SELECT p.ob_CenaNetto AS c, p.ob_IloscMag AS il, (SELECT TOP 1 p2.ob_CenaNetto"
            + " FROM dbo.dok__Dokument d2 JOIN dbo.dok_Pozycja p2 ON p2.ob_DokHanId = d2.dok_Id WHERE d2.dok_Typ = 1 AND p2.ob_TowId = p.ob_TowId"
            + " AND (d2.dok_DataWyst < d.dok_DataWyst OR d2.dok_DataWyst = d.dok_DataWyst AND p2.ob_Id < p.ob_Id) ORDER BY d2.dok_DataWyst DESC, p2.ob_Id DESC) AS pc"
            + " FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id WHERE d.dok_Typ = 1 AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do) x")]
        [InlineData("ZAM-01", "niezreal_n", "SELECT COUNT(*) FROM dbo.dok__Dokument d WHERE d.dok_Typ = 16 AND d.dok_Status IN (5, 6, 7) AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do")]
        [InlineData("ZAM-05", "il_zam", "SELECT SUM(p.ob_IloscMag) FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id WHERE d.dok_Typ IN (15, 16)"
            + " AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do AND EXISTS (SELECT 1 FROM dbo.dok__Dokument r WHERE r.dok_DoDokId = d.dok_Id AND r.dok_Typ IN (1, 2, 21))")]
        [InlineData("MAG-01", "saldo", "SELECT SUM(p.ob_WartMag * CASE WHEN d.dok_Typ IN (10, 12) THEN 1 WHEN d.dok_Typ IN (9, 11, 13) THEN -1 ELSE p.ob_Znak END)"
            + " FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokMagId = d.dok_Id WHERE d.dok_Status = 1 AND d.dok_Typ IN (9, 10, 11, 12, 13, 29)"
            + " AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do")]
        [InlineData("MAG-02", "wartosc", "SELECT SUM(p.ob_WartNetto) FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokMagId = d.dok_Id"
            + " WHERE d.dok_Typ = 11 AND d.dok_Podtyp = 0 AND d.dok_DoDokId IS NULL AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do")]
        [InlineData("MAG-06", "dokumenty", "SELECT COUNT(*) FROM dbo.dok__Dokument d WHERE d.dok_Typ = 10 AND d.dok_Podtyp = 0 AND d.dok_DoDokId IS NULL"
            + " AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do")]
        [InlineData("DST-02", "ilosc", "SELECT SUM(CASE WHEN r.mr_MagId IS NULL THEN r.mr_Ilosc ELSE -r.mr_Ilosc END) FROM dbo.dok_MagRuch r"
            + " JOIN dbo.dok_Pozycja p ON p.ob_Id = r.mr_PozId JOIN dbo.dok__Dokument d ON d.dok_Id = p.ob_DokHanId WHERE d.dok_DataWyst >= @od AND d.dok_DataWyst < @do"
            + " AND (d.dok_Typ IN (2, 21) AND r.mr_MagId IS NULL OR d.dok_Typ IN (6, 14) AND r.mr_MagId IS NOT NULL)")]
        [InlineData("ZWR-01", "zwroty_netto", "SELECT SUM(p.ob_WartNetto)" + Sprz + " AND d.dok_Typ IN (6, 14) AND " + Zn + " < 0 AND p.ob_IloscMag > 0")]
        [InlineData("ZWR-04", "zwroty", "SELECT SUM(r.mr_Ilosc) FROM dbo.dok_MagRuch r JOIN dbo.dok_Pozycja p ON p.ob_Id = r.mr_PozId JOIN dbo.dok__Dokument d ON d.dok_Id = p.ob_DokHanId"
            + " JOIN dbo.dok_MagRuch a ON a.mr_Id = r.mr_SeriaId WHERE r.mr_MagId IS NOT NULL AND d.dok_Typ IN (6, 14) AND a.mr_Data >= @od AND a.mr_Data < @do")]
        [InlineData("FIN-01", "po_terminie", "SELECT SUM(f.nzf_Wartosc)" + Nal + " AND f.nzf_TerminPlatnosci < @dzis")]
        [InlineData("FIN-02", "do_7", "SELECT SUM(f.nzf_Wartosc)" + Zob + " AND f.nzf_TerminPlatnosci >= @dzis AND f.nzf_TerminPlatnosci <= DATEADD(day, 7, @dzis)")]
        [InlineData("FIN-03", "kwota", "SELECT SUM(s.nzs_WartoscSplatyPLN) FROM dbo.nz_FinanseSplata s JOIN dbo.nz__Finanse f ON f.nzf_Id = s.nzs_IdDlugu"
            + " WHERE f.nzf_Typ = 39 AND s.nzs_Data >= @od AND s.nzs_Data < @do")]
        [InlineData("KH-12", "max_opoznienie", "SELECT MAX(DATEDIFF(day, f.nzf_TerminPlatnosci, s.nzs_Data)) FROM dbo.nz_FinanseSplata s JOIN dbo.nz__Finanse f ON f.nzf_Id = s.nzs_IdDlugu"
            + " WHERE f.nzf_Typ = 39 AND s.nzs_Data >= @od AND s.nzs_Data < @do")]
        [InlineData("TOW-05", "wartosc", "SELECT SUM(ROUND(r.mr_Pozostalo * r.mr_Cena, 2))" + Partie)]
        [InlineData("TOW-06", "braki_n", "SELECT COUNT(*) FROM dbo.tw_Stan s JOIN dbo.tw__Towar t ON t.tw_Id = s.st_TowId WHERE t.tw_Zablokowany = 0 AND t.tw_Usuniety = 0"
            + " AND (CASE WHEN s.st_StanMin > 0 THEN s.st_StanMin ELSE ISNULL(t.tw_StanMin, 0) END) > s.st_Stan")]
        [InlineData("TOW-03", "koszt_sprz", "SELECT SUM(CASE WHEN p.ob_DokMagId IS NOT NULL THEN p.ob_WartMag ELSE 0 END * " + Zn + ")" + Sprz
            + " AND EXISTS (SELECT 1 FROM dbo.tw_Stan s JOIN dbo.tw__Towar t ON t.tw_Id = s.st_TowId WHERE s.st_TowId = p.ob_TowId AND s.st_MagId = d.dok_MagId"
            + " AND s.st_Stan > 0 AND t.tw_Zablokowany = 0 AND t.tw_Usuniety = 0)")]
        [InlineData("TOW-08", "poz_ponizej", "SELECT COUNT(*)" + Sprz + " AND p.ob_DokMagId IS NOT NULL AND " + Zn + " > 0 AND p.ob_WartNetto < p.ob_WartMag")]
        public void KafelJakWProbce(string raport, string kafel, string sql, string miesiac = null)
        {
            // Miesiąc podany zamiast domyślnego okresu — gdy liczba w okresie domyślnym nie sprawdza reguły (np. nikt nowy).
            var od = miesiac == null ? (DateTime?)null : DateTime.ParseExact(miesiac, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // With a month given, the report gets a custom period from the first to the last day
            // of that month.
            var w = Raport(raport, od == null ? null : (Action<ParametryRaportu>)(p => { p.Preset = EPresetOkresu.Wlasny; p.OkresOd = od; p.OkresDo = od.Value.AddMonths(1).AddDays(-1); }));
            var wartosc = Suma(w, kafel);
            // The SQL gets the matching half-open range, ending on the first day of the next
            // month.
            var oczekiwana = Sql(raport, sql, null, od == null ? null : new Okres(od.Value, od.Value.AddMonths(1)));
            Rowne(oczekiwana, wartosc);
            // A non-zero value keeps a zero-equals-zero match from passing as a real check.
            Assert.NotEqual(0m, wartosc);
        }

        // ---------------------------------------------------------------- wiersz = SQL na próbce

        [Theory]
        [InlineData("KH-03", "kontrahent", "1", "netto", "SELECT SUM(p.ob_WartNetto * " + Zn + ")" + Sprz + " AND d.dok_PlatnikId = 1")]
        [InlineData("KH-07", "kontrahent", "1", "opoznienie", "SELECT SUM(DATEDIFF(day, f.nzf_TerminPlatnosci, s.nzs_Data) * s.nzs_WartoscSplatyPLN) / SUM(s.nzs_WartoscSplatyPLN)"
            + " FROM dbo.nz_FinanseSplata s JOIN dbo.nz__Finanse f ON f.nzf_Id = s.nzs_IdDlugu WHERE f.nzf_Typ = 39 AND f.nzf_IdObiektu = 1 AND s.nzs_Data >= DATEADD(day, -365, @dzis)")]
        [InlineData("KH-08", "grupakh", "1", "sr_na_klienta", "SELECT SUM(p.ob_WartNetto * " + Zn + ") / COUNT(DISTINCT d.dok_PlatnikId)" + Sprz
            + " AND d.dok_PlatnikId IN (SELECT kh_Id FROM dbo.kh__Kontrahent WHERE kh_IdGrupa = 1)")]
        [InlineData("KH-11", "kontrahent", "8", "przekroczenie", "SELECT SUM(f.nzf_Wartosc) - 1000" + Nal + " AND f.nzf_IdObiektu = 8")]
        [InlineData("KH-13", "kontrahent", "17", "zobowiazania", "SELECT SUM(f.nzf_Wartosc)" + Zob + " AND f.nzf_IdObiektu = 17")]
        [InlineData("KH-18", "kh_id", "1", "netto", "SELECT SUM(p.ob_WartNetto * " + Zn + ")" + Sprz + " AND d.dok_PlatnikId = 1")]
        [InlineData("TOW-04", "towar", "21", "wartosc", "SELECT SUM(ROUND(r.mr_Pozostalo * r.mr_Cena, 2))" + Partie + " AND r.mr_TowId = 21")]
        [InlineData("TOW-11", "grupatw", "1", "stan", "SELECT SUM(s.st_Stan) FROM dbo.tw_Stan s JOIN dbo.tw__Towar t ON t.tw_Id = s.st_TowId WHERE t.tw_IdGrupa = 1")]
        [InlineData("TOW-20", "tw_id", "21", "stan", "SELECT SUM(st_Stan) FROM dbo.tw_Stan WHERE st_TowId = 21")]
        [InlineData("ZWR-03", "kontrahent", "", "zwroty_netto", "SELECT SUM(p.ob_WartNetto)" + Sprz + " AND d.dok_Typ = 14 AND d.dok_PlatnikId IS NULL")]
        [InlineData("ZWR-02", "towar", "1", "zwroty_il", "SELECT SUM(p.ob_IloscMag)" + Sprz + " AND d.dok_Typ IN (6, 14) AND " + Zn + " < 0 AND p.ob_TowId = 1")]
        public void WierszJakWProbce(string raport, string wymiar, string klucz, string kolumna, string sql)
        {
            var w = Raport(raport);
            // An empty key matches a row whose key cell converts to an empty string, such as a
            // DBNull payer, because Convert.ToString turns DBNull into an empty string.
            Rowne(Sql(raport, sql), Dec(Wiersz(w, wymiar, klucz)[kolumna]));
        }
        // ---------------------------------------------------------------- liczba wierszy rejestru = SQL

        [Theory]
        [InlineData("SPR-12", "SELECT COUNT(*) FROM dbo.dok__Dokument d WHERE d.dok_Status = 1 AND d.dok_Typ IN (2, 6, 14, 21) AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do")]
        [InlineData("ZAK-05", "SELECT COUNT(*) FROM dbo.dok__Dokument d WHERE d.dok_Typ IN (1, 5, 15) AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do")]
        [InlineData("ZAM-04", "SELECT COUNT(*) FROM dbo.dok__Dokument d WHERE d.dok_Typ IN (15, 16) AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do")]
        [InlineData("TOW-20", "SELECT COUNT(*) FROM dbo.tw__Towar WHERE tw_Zablokowany = 0 AND tw_Usuniety = 0")]
        [InlineData("KH-18", "SELECT COUNT(*) FROM dbo.kh__Kontrahent WHERE kh_Zablokowany = 0 AND kh_Jednorazowy = 0")]
        public void WierszeRejestruJakWProbce(string raport, string sql)
        {
            // A register report has one row per record, so its row count must equal the SQL count;
            // the int count is compared as a decimal.
            Assert.Equal(Sql(raport, sql), Raport(raport).Tabela.Rows.Count);
        }

        // ---------------------------------------------------------------- raporty z własną regułą

        [Fact]
        public void SprzedazWMiesiacachZKorektamiUjemnie()
        {
            // Trzy pełne miesiące: każdy wiersz = suma pozycji FS, PA minus KFS i ZW tego miesiąca.
            var w = Raport("SPR-01", p => { p.Preset = EPresetOkresu.Wlasny; p.OkresOd = new DateTime(2026, 3, 1); p.OkresDo = new DateTime(2026, 5, 31); });
            // A custom range of three whole months gives one row per month.
            Assert.Equal(3, w.Tabela.Rows.Count);
            foreach (DataRow r in w.Tabela.Rows)
            {
                var od = (DateTime)r["miesiac"];
                // Each row is checked against the signed sum over its own month, from the first of
                // the month to the first of the next.
                var sql = Skalar(Ctx, "SELECT SUM(p.ob_WartNetto * " + Zn + ")" + Sprz, new Dictionary<string, object> { ["od"] = od, ["do"] = od.AddMonths(1) });
                Rowne(sql, Dec(r["netto"]));
            }
            // This check confirms that the three months contain type 6 or 14 positions at all, so
            // the negative-sign path is really exercised.
            Assert.True(Sql("SPR-01", "SELECT SUM(p.ob_WartNetto)" + Sprz.Replace("@od", "'2026-03-01'").Replace("@do", "'2026-06-01'") + " AND d.dok_Typ IN (6, 14)") > 0);
        }

        [Theory]
        [InlineData("TOW-01", "towar", "p.ob_TowId")]
        [InlineData("KH-01", "kontrahent", "d.dok_PlatnikId")]
        public void KlasyAbcOdNajwiekszejSprzedazy(string raport, string wymiar, string klucz)
        {
            var w = Raport(raport);
            var o = Okres.ZPresetu(EPresetOkresu.Miesiac, Ctx.Dzis);
            // Net sales per key, sorted in descending order; the loop replays the ABC split in
            // that order.
            var t = Ctx.Wykonaj("SELECT " + klucz + " AS k, SUM(p.ob_WartNetto * " + Zn + ") AS n" + Sprz + " GROUP BY " + klucz + " ORDER BY 2 DESC",
                new Dictionary<string, object> { ["od"] = o.Od, ["do"] = o.Do }, CancellationToken.None);
            decimal suma = t.Rows.Cast<DataRow>().Sum(r => Dec(r["n"])), skum = 0m;
            foreach (DataRow r in t.Rows)
            {
                // A key's class depends on the cumulative share before it is added: below 80 is A,
                // below 95 is B, otherwise C. For shares 70, 15, 10 and 5 this gives A, A, B, C,
                // because the totals before each key are 0, 70, 85 and 95.
                string klasa = skum < 80m ? "A" : skum < 95m ? "B" : "C";
                skum += Dec(r["n"]) / suma * 100m;
                Assert.Equal(klasa, Wiersz(w, wymiar, Convert.ToString(r["k"], CultureInfo.InvariantCulture))["abc"]);
            }
            // Every key with sales is a report row, and there are no extra rows.
            Assert.Equal(t.Rows.Count, w.Tabela.Rows.Count);
        }

        [Fact]
        public void PulpitToTeSameLiczbyCoRaporty()
        {
            // Each PUL-01 figure must match the KPI of its source report, which runs with its own
            // defaults.
            var w = Raport("PUL-01");
            Assert.Equal(Kafel(Raport("SPR-01"), "netto"), Kafel(w, "netto_mies"));
            Assert.Equal(Kafel(Raport("FIN-01"), "saldo"), Kafel(w, "naleznosci"));
            Assert.Equal(Kafel(Raport("FIN-02"), "do_7"), Kafel(w, "zob_7dni"));
            Rowne(Sql("TOW-05", "SELECT SUM(ROUND(r.mr_Pozostalo * r.mr_Cena, 2))" + Partie), Kafel(w, "magazyn"));
            // Today's sales reuse the sales SQL, with the period replaced by today up to the next
            // day.
            Rowne(Sql("PUL-01", "SELECT SUM(p.ob_WartNetto * " + Zn + ")" + Sprz.Replace("@od", "@dzis").Replace("@do", "DATEADD(day, 1, @dzis)")), Kafel(w, "netto_dzis"));
            // The dashboard report must have exactly ten rows.
            Assert.Equal(10, w.Tabela.Rows.Count);
        }

        [Fact]
        public void PrognozaZHistoriiIZapotrzebowanie()
        {
            // Poziom 1000, trend 10 miesięcznie × sezonowość: grudzień dwa razy więcej, reszta po równo. Prognoza kolejnego roku
            // odtwarza ten wzór z dokładnością do 10% (sezonowość ze średnich miesięcy zawiera trochę trendu); bez trendu
            // odchyłka przekracza 13% w każdym miesiącu, bez sezonowości grudzień wychodzi o połowę za mały.
            Func<int, decimal> wzor = i => (1000 + 10 * i) * (i % 12 == 11 ? 2 : 1);
            // A forecast of 12 months from 24 months of pattern history; each month must lie
            // within ±10 % of the pattern continued. For index 35, a December, the pattern gives
            // (1000 + 350) × 2 = 2700, so the allowed range is 2430 to 2970.
            var f = BI.Dane.Raporty.Definicje.PrognozaSprzedazy.Prognozuj(Enumerable.Range(0, 24).Select(wzor).ToList(), 1, 12);
            for (int k = 0; k < 12; k++)
                Assert.InRange(f[k], 0.9m * wzor(24 + k), 1.1m * wzor(24 + k));

            var w = Raport("SPR-13");
            // Exactly three rows are labelled as forecast.
            Assert.Equal(3, w.Tabela.Rows.Cast<DataRow>().Count(r => (string)r["rodzaj"] == "3. prognoza"));
            // A past month's row must hold actual sales, equal to the signed SQL sum for that
            // month.
            var maj = w.Tabela.Rows.Cast<DataRow>().Single(r => (DateTime)r["miesiac"] == new DateTime(2026, 5, 1));
            Rowne(Sql("SPR-13", "SELECT SUM(p.ob_WartNetto * " + Zn + ")" + Sprz.Replace("@od", "'2026-05-01'").Replace("@do", "'2026-06-01'")), Dec(maj["netto"]));
            // The blad KPI must not be null.
            Assert.NotNull(w.Kpi.Single(k => k.Id == "blad").Wartosc);

            // With po_towarach set to 1 the rows are per product, and do_zamowienia equals max(0,
            // prognoza − dostepne − w_drodze): 10 − 4 − 3 gives 3, while 10 − 8 − 5 gives 0.
            var tw = Raport("SPR-13", p => p.Filtr("po_towarach").Tekst = "1");
            foreach (DataRow r in tw.Tabela.Rows)
                Assert.Equal(Math.Max(0m, Dec(r["prognoza"]) - Dec(r["dostepne"]) - Dec(r["w_drodze"])), Dec(r["do_zamowienia"]));
            // For product 1, dostepne is stock minus reserved stock, summed over its tw_Stan rows.
            Rowne(Sql("SPR-13", "SELECT SUM(st_Stan - st_StanRez) FROM dbo.tw_Stan WHERE st_TowId = 1"), Dec(Wiersz(tw, "towar", "1")["dostepne"]));
        }

        [Fact]
        public void HistoriaCenWymagaTowaru()
        {
            // Without a product the report must give a message for the empty result.
            Assert.NotNull(Raport("ZAK-06").KomunikatPusto);
            // The filter text "=KAB-01" must select the product with id 7 that the SQL uses.
            var w = Raport("ZAK-06", p => p.Filtr("towar_txt").Tekst = "=KAB-01");
            Rowne(Sql("ZAK-06", "SELECT SUM(p.ob_WartNetto) / SUM(p.ob_IloscMag) FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id"
                + " WHERE d.dok_Typ = 1 AND p.ob_TowId = 7 AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do"), Kafel(w, "sr_cena"));
        }

        [Fact]
        public void WartoscMagazynuNaKoniecMiesiecy()
        {
            var w = Raport("MAG-07");
            var wiersze = w.Tabela.Rows.Cast<DataRow>().OrderBy(r => (DateTime)r["miesiac"]).ToList();
            // Thirteen rows: the current month and the twelve months before it, ordered by month.
            Assert.Equal(13, wiersze.Count);
            // Bieżący miesiąc = stan dziś (pozostałe partie); zmiana m/m = różnica z poprzednim miesiącem.
            Rowne(Sql("MAG-07", "SELECT SUM(ROUND(r.mr_Pozostalo * r.mr_Cena, 2))" + Partie), Dec(wiersze[12]["wartosc"]));
            // delta is the difference between a month's value and the previous month's value.
            Assert.Equal(Dec(wiersze[12]["wartosc"]) - Dec(wiersze[11]["wartosc"]), Dec(wiersze[12]["delta"]));
            // Stan na dzień z TOW-05 to ten sam remanent co koniec maja.
            var maj = Raport("TOW-05", p => p.Filtr("dzien").Tekst = "2026-05-31");
            // The stock-on-day value from TOW-05 must equal the month-end value one row before the
            // current month.
            Assert.Equal(Dec(wiersze[11]["wartosc"]), Kafel(maj, "wartosc"));
        }

        [Fact]
        public void RozchodDostawZamykaSieNaStanie()
        {
            // Przyjęto − wszystkie wydania + zwroty = zostało dziś (przesunięcia MM nie są rozchodem).
            var w = Raport("DST-01", p => p.Filtr("wszystkie_wydania").Tekst = "1");
            // With wszystikie_wydania set to 1, rozchod counts every issue, so what was received
            // minus what was issued must equal what remains.
            Assert.Equal(Kafel(w, "przyjeto") - Kafel(w, "rozchod"), Kafel(w, "pozostalo"));
            // The SQL sums the remaining quantity of lots whose series head row has no mr_DoId and
            // comes from a type 10, 12 or 29 document in the period.
            Rowne(Sql("DST-01", "SELECT SUM(r.mr_Pozostalo) FROM dbo.dok_MagRuch r JOIN dbo.dok_MagRuch a ON a.mr_Id = r.mr_SeriaId AND a.mr_DoId IS NULL"
                + " JOIN dbo.dok_Pozycja pa ON pa.ob_Id = a.mr_PozId JOIN dbo.dok__Dokument d ON d.dok_Id = pa.ob_DokMagId"
                + " WHERE r.mr_MagId IS NOT NULL AND d.dok_Typ IN (10, 12, 29) AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do"), Kafel(w, "pozostalo"));
        }

        [Fact]
        public void PropozycjaZamowieniaWidziOtwarteZd()
        {
            // With tylko_do_zam set to 0 all products are listed, so zamowione covers every open
            // order line.
            var w = Raport("TOW-07", p => p.Filtr("tylko_do_zam").Tekst = "0");
            Rowne(Sql("TOW-07", "SELECT SUM(p.ob_IloscMag) FROM dbo.dok__Dokument d JOIN dbo.dok_Pozycja p ON p.ob_DokHanId = d.dok_Id"
                + " JOIN dbo.tw_Stan s ON s.st_TowId = p.ob_TowId AND s.st_MagId = d.dok_MagId JOIN dbo.tw__Towar t ON t.tw_Id = p.ob_TowId"
                + " WHERE d.dok_Typ = 15 AND d.dok_Status IN (5, 6, 7) AND t.tw_Zablokowany = 0 AND t.tw_Usuniety = 0"), Kafel(w, "zamowione"));
            // With the default filter, only products with a positive quantity to order appear.
            Assert.All(Raport("TOW-07").Tabela.Rows.Cast<DataRow>(), r => Assert.True(Dec(r["do_zamowienia"]) > 0));
        }

        [Theory]
        [InlineData("TOW-19", "tw_id", "21", "problemy", "nigdy niesprzedany")]
        [InlineData("TOW-19", "tw_id", "16", "problemy", "cena sprzedaży poniżej zakupu")]
        [InlineData("KH-17", "kh_id", "9", "problemy", "zdublowany NIP")]
        [InlineData("KH-17", "kh_id", "13", "problemy", "zły kod pocztowy")]
        [InlineData("KH-02", "kontrahent", "13", "segment", "Obiecujący nowi")]
        [InlineData("KH-04", "kontrahent", "5", "status", "utracony")]
        public void AudytISegmentyZnajdujaWzorcowePrzypadki(string raport, string wymiar, string klucz, string kolumna, string tekst)
        {
            // Convert.ToString turns a DBNull cell into an empty string, so a missing value fails
            // Contains and does not throw.
            Assert.Contains(tekst, Convert.ToString(Wiersz(Raport(raport), wymiar, klucz)[kolumna]));
        }

        [Fact]
        public void ChurnLiczyAktywnychTakzeGdyUkryci()
        {
            // Active clients counted with the at-risk-only filter off must equal the akt KPI under
            // default filters, so the KPI does not depend on which rows are shown.
            var wszyscy = Raport("KH-04", p => p.Filtr("tylko_zagrozeni").Tekst = "0");
            int aktywni = wszyscy.Tabela.Rows.Cast<DataRow>().Count(r => (string)r["status"] == "1. aktywny");
            Assert.True(aktywni > 0);
            Assert.Equal(aktywni, Kafel(Raport("KH-04"), "akt"));
        }

        [Fact]
        public void KartaKlienta()
        {
            var w = Raport("KH-09", p => p.Filtr("kontrahent_txt").Tekst = "Budmax");
            var nal = w.Tabela.Rows.Cast<DataRow>().Single(r => (string)r["pozycja"] == "Należności otwarte");
            // The open receivables row of the client card must equal the open type 39 items of
            // client 1.
            Rowne(Sql("KH-09", "SELECT SUM(f.nzf_Wartosc)" + Nal + " AND f.nzf_IdObiektu = 1"), Dec(nal["kwota"]));
        }

        // ---------------------------------------------------------------- drążenie i listy z zapytania

        [Fact]
        public void DrazenieWierszaIDokumentu()
        {
            var def = KatalogRaportow.Znajdz("SPR-03");
            var w = Raport("SPR-03");
            var sklep = Wiersz(w, "magazyn", "2");
            // Drilling into the warehouse 2 row with the same default parameters lists one row per
            // document, and their netto must add up to the row's netto.
            var lista = Drazenie.Lista(def, Domyslne(def), w, sklep, Ctx, CancellationToken.None);
            Assert.Equal(Sql("SPR-03", "SELECT COUNT(DISTINCT d.dok_Id)" + Sprz + " AND d.dok_MagId = 2"), lista.Tabela.Rows.Count);
            Rowne(Dec(sklep["netto"]), lista.Tabela.Rows.Cast<DataRow>().Sum(r => Dec(r["netto"])));

            // The first listed document's positions are fetched next and counted against
            // dok_Pozycja.
            int dok = Convert.ToInt32(lista.Tabela.Rows[0]["dok_id"]);
            var poz = Drazenie.PozycjeDokumentu(dok, Ctx, CancellationToken.None);
            Assert.Equal(Sql("SPR-03", "SELECT COUNT(*) FROM dbo.dok_Pozycja WHERE ob_DokHanId = @dok", new Dictionary<string, object> { ["dok"] = dok }), poz.Tabela.Rows.Count);
        }

        [Fact]
        public void DostawyIRuchyDostawy()
        {
            var dostawy = Drazenie.DostawyTowaru(1, Ctx, CancellationToken.None);
            // The pozostalo column of product 1's deliveries must sum to the remaining quantity of
            // its movement rows that have a warehouse.
            Rowne(Sql("TOW-05", "SELECT SUM(mr_Pozostalo) FROM dbo.dok_MagRuch WHERE mr_TowId = 1 AND mr_MagId IS NOT NULL"), dostawy.Tabela.Rows.Cast<DataRow>().Sum(r => Dec(r["pozostalo"])));
            // Dostawa z przesunięciem MM i sprzedażą: suma ruchów ze znakiem = to, co z niej zostało dziś.
            int mr = (int)Sql("TOW-05", "SELECT MIN(a.mr_SeriaId) FROM dbo.dok_MagRuch a JOIN dbo.dok_Pozycja p ON p.ob_Id = a.mr_PozId JOIN dbo.dok__Dokument d ON d.dok_Id = p.ob_DokMagId"
                + " WHERE d.dok_Typ = 9 AND EXISTS (SELECT 1 FROM dbo.dok_MagRuch r WHERE r.mr_SeriaId = a.mr_SeriaId AND r.mr_MagId IS NULL)");
            // mr is the smallest series from a type 9 document that also has a movement without a
            // warehouse; the signed movement quantities of that series must sum to what is left of
            // it.
            var ruchy = Drazenie.RuchyDostawy(mr, Ctx, CancellationToken.None);
            Rowne(Sql("TOW-05", "SELECT SUM(mr_Pozostalo) FROM dbo.dok_MagRuch WHERE mr_SeriaId = @mr AND mr_MagId IS NOT NULL", new Dictionary<string, object> { ["mr"] = mr }),
                ruchy.Tabela.Rows.Cast<DataRow>().Sum(r => Dec(r["ilosc"])));
        }

        [Fact]
        public void SplatyRozrachunku()
        {
            // Sql returns a decimal, so the smallest debt id with a payment is cast to int.
            int nzf = (int)Sql("FIN-03", "SELECT MIN(nzs_IdDlugu) FROM dbo.nz_FinanseSplata");
            // The listed payments of that debt must sum to its total in nz_FinanseSplata.
            var w = Drazenie.SplatyRozrachunku(nzf, Ctx, CancellationToken.None);
            Rowne(Sql("FIN-03", "SELECT SUM(nzs_WartoscSplatyPLN) FROM dbo.nz_FinanseSplata WHERE nzs_IdDlugu = @id", new Dictionary<string, object> { ["id"] = nzf }),
                w.Tabela.Rows.Cast<DataRow>().Sum(r => Dec(r["kwota"])));
        }

        [Fact]
        public void ListaDostawZawezanaFiltrami()
        {
            var def = KatalogRaportow.Znajdz("DST-01");
            var filtr = def.Filtry.Single(f => f.Id == "dok_przyjecia");
            var par = Domyslne(def);
            // The preset changes to Wlasny, but OkresOd and OkresDo keep the dates from Domyslne,
            // so the list uses the default month range that the SQL also uses.
            par.Preset = EPresetOkresu.Wlasny;
            // Without a rov selection the list must hold every receipt document in the period that
            // has a series head movement.
            var wszystkie = SlownikiPodmiotu.ZZapytania(def, filtr, par, Ctx, CancellationToken.None);
            Assert.Equal(Sql("DST-01", "SELECT COUNT(*) FROM dbo.dok__Dokument d WHERE d.dok_Typ IN (10, 12, 29) AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do"
                + " AND EXISTS (SELECT 1 FROM dbo.dok_Pozycja p JOIN dbo.dok_MagRuch a ON a.mr_PozId = p.ob_Id AND a.mr_DoId IS NULL WHERE p.ob_DokMagId = d.dok_Id)"), wszystkie.Count);
            // Rodzaj transakcji WNT (2): tylko przyjęcia do faktur dostawcy z Niemiec.
            par.Filtr("rov").Wybrane = new List<string> { "2" };
            // Selecting rov value 2 narrows the list; every remaining entry must name the same
            // supplier.
            var wnt = SlownikiPodmiotu.ZZapytania(def, filtr, par, Ctx, CancellationToken.None);
            Assert.NotEmpty(wnt);
            Assert.All(wnt, x => Assert.Contains("Elektro Import", x.Nazwa));
        }
    }
}
