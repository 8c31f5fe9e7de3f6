/*
 * Checks that each dashboard tile from Pulpit.Kafle agrees with the report it opens. Licz finds a
 * tile by Id and computes it with the given context. Otworz runs the tile's report from the
 * catalogue with a clone of the tile's parameters. The two results are compared with each other
 * and with plain SQL run through Skalar. KPI tiles, top lists, the sales chart, the 12-month chart
 * and alerts are covered, and the last test checks Polish plural forms of a count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using BI.Dane;
using BI.Dane.Raporty;
using Xunit;
using static BI.Testy.SerwerTestowy;

namespace BI.Testy
{
    /// <summary>
    /// Kafle pulpitu na firmie przykładowej, liczone tak jak woła je pulpit (<c>Pulpit.Kafle</c> → <c>Licz</c>):
    /// liczby kafla = liczby raportu, który kafel otwiera z tytułu (z parametrami kafla), i próbki.
    /// </summary>
    public class PulpitTesty
    {
        /// <summary>
        /// Single throws when the Id is absent or repeated, so a renamed tile fails the test at
        /// once.
        /// </summary>
        private static WynikKafla Licz(string id, KontekstRaportu ctx) =>
            Pulpit.Kafle.Single(k => k.Id == id).Licz(ctx, CancellationToken.None);

        /// <summary>Raport otwarty z kafla lub alertu: definicja z katalogu i klon parametrów (jak PulpitView.OtworzRaport).</summary>
        private static WynikRaportu Otworz(string raportId, ParametryRaportu par, KontekstRaportu ctx) =>
            SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz(raportId), par?.Klon() ?? new ParametryRaportu(), ctx, CancellationToken.None);

        [Theory]
        [InlineData("naleznosci", "FIN-01", "po_terminie", "SELECT SUM(nzf_Wartosc) FROM dbo.nz__Finanse WHERE nzf_Typ = 39 AND nzf_TypObiektu = 1 AND nzf_WartoscWaluta > 0 AND ISNULL(nzf_Status, 1) <> 2 AND nzf_TerminPlatnosci < @dzis")]
        [InlineData("zobowiazania", "FIN-02", "saldo", "SELECT SUM(nzf_Wartosc) FROM dbo.nz__Finanse WHERE nzf_Typ = 40 AND nzf_TypObiektu = 1 AND nzf_WartoscWaluta > 0 AND ISNULL(nzf_Status, 1) <> 2")]
        [InlineData("magazyn", "TOW-05", "sku", "SELECT COUNT(DISTINCT s.st_TowId) FROM dbo.tw_Stan s JOIN dbo.tw__Towar t ON t.tw_Id = s.st_TowId WHERE s.st_Stan > 0 AND t.tw_Zablokowany = 0 AND t.tw_Usuniety = 0")]
        [InlineData("zamowienia", "ZAM-01", "niezreal_n", "SELECT COUNT(*) FROM dbo.dok__Dokument WHERE dok_Typ = 16 AND dok_Status IN (5, 6, 7) AND dok_DataWyst >= @od AND dok_DataWyst < @do")]
        [InlineData("wz", "MAG-02", "dokumenty", "SELECT COUNT(*) FROM dbo.dok__Dokument d WHERE d.dok_Typ = 11 AND d.dok_Podtyp = 0 AND d.dok_Status = 1 AND d.dok_DoDokId IS NULL AND d.dok_DataWyst >= @od AND d.dok_DataWyst < @do AND NOT EXISTS (SELECT 1 FROM dbo.dok_Pozycja p WHERE p.ob_DokMagId = d.dok_Id AND p.ob_DokHanId IS NOT NULL)")]
        public void WskaznikiKaflaToKafleRaportu(string kafel, string raport, string miara, string sql)
        {
            var ctx = Kontekst();
            var w = Licz(kafel, ctx);
            Assert.Equal(raport, w.RaportId);
            var r = Otworz(raport, w.Parametry, ctx);
            // KPIs are compared as Id=value strings in order, so the tile must show the same KPIs
            // as the report, in the same order.
            Assert.Equal(r.Kpi.Select(k => k.Id + "=" + k.Wartosc), w.Wskazniki.Select(k => k.Id + "=" + k.Wartosc));
            var okres = w.Parametry.Okres;
            // The sample SQL gets the same today and the tile's own period, so it measures the
            // same slice of data as the tile.
            var p = new Dictionary<string, object> { ["dzis"] = ctx.Dzis, ["od"] = okres.Od, ["do"] = okres.Do };
            decimal probka = Skalar(ctx, sql, p);
            // A positive sample keeps the check from passing when both sides are zero.
            Assert.True(probka > 0);
            Assert.Equal(probka, w.Wskazniki.Single(k => k.Id == miara).Wartosc);
        }

        [Theory]
        [InlineData("top_klienci", "KH-01", "netto")]
        [InlineData("aging", "FIN-01", "saldo")]
        public void ListaKaflaToWierszeRaportu(string kafel, string raport, string wartosc)
        {
            var ctx = Kontekst();
            var w = Licz(kafel, ctx);
            var r = Otworz(raport, w.Parametry, ctx);
            // The label is the last dimension column of the tile's result; rows are compared as
            // label=value strings.
            string etykieta = w.Wynik.KolumnyWymiarow.Last().Nazwa;
            Func<DataRow, string> wiersz = x => x[etykieta] + "=" + Dec(x[wartosc]);
            var lista = w.Wynik.Tabela.Rows.Cast<DataRow>().ToList();
            var zRaportu = r.Tabela.Rows.Cast<DataRow>().ToList();
            // The tile's first visible amount column must be the value column named in the theory
            // data.
            Assert.Equal(wartosc, w.Wynik.Kolumny.First(k => !k.Wymiar && !k.Ukryta && k.Format == EFormat.Kwota).Nazwa);
            if (kafel == "aging")
            {
                // Wszystkie przedziały, w kolejności wieku; razem saldo raportu.
                Assert.Equal(zRaportu.Select(wiersz).OrderBy(x => x, StringComparer.Ordinal), lista.Select(wiersz));
                Assert.Equal(r.Kpi.Single(k => k.Id == "saldo").Wartosc, lista.Sum(x => Dec(x["saldo"])));
                Assert.StartsWith("1. w terminie", (string)lista[0][etykieta]);
            }
            else
            {
                // Dziesięć największych wierszy raportu, od największego.
                Assert.Equal(10, lista.Count);
                // The tile rows must equal the report rows sorted by value in descending order and
                // cut to ten.
                Assert.Equal(zRaportu.OrderByDescending(x => Dec(x[wartosc])).Take(10).Select(wiersz), lista.Select(wiersz));
            }
        }

        [Fact]
        public void SprzedazToPul01ISpr01()
        {
            var ctx = Kontekst();
            var w = Licz("sprzedaz", ctx);
            var pul = Otworz("PUL-01", w.Parametry, ctx);
            // Only the KPIs the tile shows are compared, each with its current and previous value;
            // the tile may show fewer KPIs than PUL-01, but not different numbers.
            Assert.Equal(pul.Kpi.Where(k => w.Wskazniki.Any(x => x.Id == k.Id)).Select(k => k.Id + "=" + k.Wartosc + "/" + k.Poprzednia),
                w.Wskazniki.Select(k => k.Id + "=" + k.Wartosc + "/" + k.Poprzednia));
            Assert.Contains(w.Wskazniki, k => k.Id == "netto_mies");
            // Wykres: dziś, miesiąc, rok — dokumenty i netto z SPR-01 wobec poprzedniego okresu tej samej długości.
            var dzis = ctx.Dzis;
            // Start dates of the three chart rows: today, the first of this month and the first of
            // this year; each range ends today.
            var od = new[] { dzis, new DateTime(dzis.Year, dzis.Month, 1), new DateTime(dzis.Year, 1, 1) };
            var t = w.Wynik.Tabela;
            Assert.Equal(new[] { "Dziś", "Miesiąc", "Rok" }, t.Rows.Cast<DataRow>().Select(x => (string)x["etykieta"]));
            for (int i = 0; i < 3; i++)
            {
                var par = Wlasny(od[i], dzis);
                // With no dimensions SPR-01 gives only totals, and the Okres comparison gives the
                // previous period of the same length for each row.
                par.Porownanie = EPorownanie.Okres; par.Wymiary = new List<string>();
                var s = Otworz("SPR-01", par, ctx);
                var dok = s.Kpi.Single(k => k.Id == "dokumenty");
                var netto = s.Kpi.Single(k => k.Id == "netto");
                // By assertion order, biez_n and poprz_n hold the current and previous document
                // counts, and biez and poprz the current and previous net sales.
                Assert.Equal(new[] { dok.Wartosc, dok.Poprzednia, netto.Wartosc, netto.Poprzednia },
                    new[] { "biez_n", "poprz_n", "biez", "poprz" }.Select(k => (decimal?)Dec(t.Rows[i][k])));
                Assert.True(dok.Wartosc > 0);
            }
        }

        [Fact]
        public void Wykres12MiesiecyZRokiemWczesniej()
        {
            var ctx = Kontekst();
            var w = Licz("wykres12", ctx);
            Assert.Equal("SPR-01", w.RaportId);
            var wiersze = w.Wynik.Tabela.Rows.Cast<DataRow>().ToList();
            // The first of the current month minus 11 months gives twelve months ending with the
            // current one.
            var pierwszy = new DateTime(ctx.Dzis.Year, ctx.Dzis.Month, 1).AddMonths(-11);
            Assert.Equal(Enumerable.Range(0, 12).Select(i => pierwszy.AddMonths(i).ToString("yyyy-MM")), wiersze.Select(x => (string)x["miesiac_e"]));
            // Miesiące raportu otwartego z kafla (SPR-01 po miesiącach, porównanie roczne) i te same miesiące rok wcześniej.
            var r = Otworz("SPR-01", w.Parametry, ctx);
            // The clone covers the same twelve months one year earlier, ending on the last day of
            // the current month a year back.
            var rok = w.Parametry.Klon();
            rok.OkresOd = pierwszy.AddYears(-1);
            rok.OkresDo = pierwszy.AddMonths(12).AddYears(-1).AddDays(-1);
            var rr = Otworz("SPR-01", rok, ctx);
            // miesiac sums netto over every row with that month, so several rows per month are
            // allowed.
            Func<WynikRaportu, DateTime, decimal> miesiac = (x, m) => x.Tabela.Rows.Cast<DataRow>().Where(y => (DateTime)y["miesiac"] == m).Sum(y => Dec(y["netto"]));
            Assert.Equal(wiersze.Select((x, i) => miesiac(r, pierwszy.AddMonths(i))), wiersze.Select(x => Dec(x["netto"])));
            // Index i - 12 maps chart month i to the same month a year earlier in pierwszy's
            // terms, which the earlier report covers.
            Assert.Equal(wiersze.Select((x, i) => miesiac(rr, pierwszy.AddMonths(i - 12))), wiersze.Select(x => Dec(x["netto_rok"])));
            // The opened report's previous value under the yearly comparison must equal the sum of
            // the chart's year-ago column.
            Assert.Equal(r.Kpi.Single(k => k.Id == "netto").Poprzednia, wiersze.Sum(x => Dec(x["netto_rok"])));
            Assert.Contains(wiersze, x => Dec(x["netto_rok"]) > 0);
            Assert.Contains(wiersze, x => !(x["marza_proc"] is DBNull));
        }

        [Fact]
        public void AlertyZWarunkowRaportow()
        {
            var demo = Kontekst();
            var w = Licz("alerty", demo);
            // Każdy alert otwiera raport, który z parametrami alertu pokazuje ten warunek.
            Assert.All(w.Alerty, a => Assert.NotEmpty(Otworz(a.RaportId, a.Parametry, demo).Tabela.Rows));
            // Single requires exactly one below-cost alert, and its report must show at least one
            // such position.
            var ponizej = w.Alerty.Single(a => a.RaportId == "TOW-08");
            Assert.True(Otworz("TOW-08", ponizej.Parametry, demo).Kpi.Single(k => k.Id == "poz_ponizej").Wartosc > 0);
            Assert.Contains(w.Alerty, a => a.RaportId == "FIN-01" && a.Poziom == 2);
            // Druga firma nie sprzedała nic poniżej kosztu; wcześniej niż próbka — nic po terminie.
            Assert.DoesNotContain(Licz("alerty", Kontekst(SerwerTestowy.Druga)).Alerty, a => a.RaportId == "TOW-08");
            var dawno = Kontekst();
            // Moving today before the sample data must remove the FIN-01, MAG-02 and TOW-08
            // alerts.
            dawno.Dzis = new DateTime(2020, 1, 1);
            var bez = Licz("alerty", dawno).Alerty;
            Assert.DoesNotContain(bez, a => a.RaportId == "FIN-01" || a.RaportId == "MAG-02" || a.RaportId == "TOW-08");
        }

        [Theory]
        [InlineData(1, "1 raport")]
        [InlineData(3, "3 raporty")]
        [InlineData(5, "5 raportów")]
        [InlineData(12, "12 raportów")]
        [InlineData(22, "22 raporty")]
        [InlineData(0, "0 raportów")]
        public void LiczbaRaportowPoPolsku(int n, string tekst)
        {
            // Polish plurals: 1 takes the first form, counts ending in 2 to 4 such as 3 and 22
            // take the second, and 0, 5 and the teens such as 12 take the third, even though 12
            // ends in 2.
            Assert.Equal(tekst, Pulpit.Licz(n, "raport", "raporty", "raportów"));
        }
    }
}
