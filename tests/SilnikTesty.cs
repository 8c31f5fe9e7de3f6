/*
 * Runs catalogue reports through the report engine against the stub server's sample company and
 * checks both the generated SQL text and the resulting tables and KPI tiles. Every test goes
 * through Raport, which builds custom-period parameters, lets a lambda adjust them and executes
 * the report on one shared context. Kafel and Suma then read a tile or total a column. Many
 * assertions compare two runs of the same report with different parameters, so they do not depend
 * on specific sample amounts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BI.Dane;
using BI.Dane.Raporty;
using Xunit;
using static BI.Testy.SerwerTestowy;

namespace BI.Testy
{
    /// <summary>Reguły silnika raportów, każda na raporcie katalogu liczonym na firmie przykładowej serwera zastępczego.</summary>
    public class SilnikTesty
    {
        /// <summary>
        /// Created once for the whole class, carrying the sample's fixed "today", so every default
        /// period ends at Dzis.
        /// </summary>
        private static readonly KontekstRaportu Ctx = Kontekst();

        /// <summary>
        /// The period defaults to 1 January 2026 through Dzis. zmien runs after the period is set,
        /// so any change it makes overrides these defaults.
        /// </summary>
        private static WynikRaportu Raport(string id, Action<ParametryRaportu> zmien = null, DateTime? od = null, DateTime? @do = null)
        {
            var p = Wlasny(od ?? new DateTime(2026, 1, 1), @do ?? Dzis);
            zmien?.Invoke(p);
            return SilnikRaportow.Wykonaj(KatalogRaportow.Znajdz(id), p, Ctx, CancellationToken.None);
        }

        /// <summary>
        /// First throws when no tile has this id, and Value throws on an empty tile, so tests that
        /// expect an empty tile read Wartosc directly.
        /// </summary>
        private static decimal Kafel(WynikRaportu w, string id) => w.Kpi.First(k => k.Id == id).Wartosc.Value;
        /// <summary>
        /// Dec turns NULL cells into 0, so empty cells do not break the sum.
        /// </summary>
        private static decimal Suma(WynikRaportu w, string kol) => w.Tabela.Rows.Cast<DataRow>().Sum(r => Dec(r[kol]));

        [Fact]
        public void JoinTylkoDlaUzytychWymiarow()
        {
            var joiny = KatalogRaportow.Znajdz("SPR-01").Zrodlo.Joiny.ToDictionary(j => j.Key, j => j.Value);
            var poMiesiacu = Raport("SPR-01", p => p.Wymiary = new List<string> { "miesiac" });
            var poWojewodztwie = Raport("SPR-01", p => p.Wymiary = new List<string> { "wojewodztwo" });
            // A month breakdown needs neither the woj nor the ak join. A voivodeship breakdown
            // needs woj, with ak placed earlier in the text, but still not gk.
            Assert.DoesNotContain(joiny["woj"], poMiesiacu.Sql);
            Assert.DoesNotContain(joiny["ak"], poMiesiacu.Sql);
            Assert.Contains(joiny["woj"], poWojewodztwie.Sql);
            Assert.True(poWojewodztwie.Sql.IndexOf(joiny["ak"], StringComparison.Ordinal) < poWojewodztwie.Sql.IndexOf(joiny["woj"], StringComparison.Ordinal));
            Assert.DoesNotContain(joiny["gk"], poWojewodztwie.Sql);
            // Equal net totals show that adding joins neither duplicates nor drops rows.
            Assert.Equal(Suma(poMiesiacu, "netto"), Suma(poWojewodztwie, "netto"));
        }

        [Fact]
        public void FiltryIOkresJakoParametry()
        {
            // Lista: wybrany magazyn = jego wiersz w podziale na magazyny.
            var mag = Raport("SPR-01", p => p.Filtr("magazyn").Wybrane = new List<string> { "2" });
            var wgMag = Raport("SPR-03", p => p.Wymiary = new List<string> { "magazyn" });
            // The selected list value "2" must match the rows whose magazyn_k equals 2 in the
            // per-warehouse breakdown.
            Assert.Equal(wgMag.Tabela.Rows.Cast<DataRow>().Where(r => Dec(r["magazyn_k"]) == 2).Sum(r => Dec(r["netto"])), Kafel(mag, "netto"));
            Assert.Contains("@od", mag.Sql);
            // The period reaches the server only as the @od parameter, never as a year literal in
            // the SQL.
            Assert.DoesNotContain("2026", mag.Sql);

            // Tekst: fragment dopasowany dosłownie — % i apostrof nie są znakami SQL.
            Assert.True(Kafel(Raport("SPR-01", p => p.Filtr("kontrahent_txt").Tekst = "Dom i Ogród"), "netto") > 0);
            // A literal % matches no contractor, so the tile stays empty instead of acting as a
            // wildcard.
            Assert.Null(Raport("SPR-01", p => p.Filtr("kontrahent_txt").Tekst = "Dom%Ogród").Kpi.First(k => k.Id == "netto").Wartosc);
            var apostrof = Raport("SPR-01", p => p.Filtr("kontrahent_txt").Tekst = "Ogród' OR 'a' = 'a");
            Assert.Null(apostrof.Kpi.First(k => k.Id == "netto").Wartosc);
            // The apostrophe input matches nothing and never appears in the SQL text.
            Assert.DoesNotContain("OR 'a'", apostrof.Sql);

            // Przełącznik i parametr {p:id} (bufor w punkcie zamówienia).
            var nierozliczone = Raport("SPR-12", p => p.Filtr("nierozliczone").Tekst = "1");
            // The toggle keeps only rows with a nonzero amount due, which must leave fewer rows
            // than the unfiltered run.
            Assert.All(nierozliczone.Tabela.Rows.Cast<DataRow>(), r => Assert.NotEqual(0m, Dec(r["do_zaplaty"])));
            Assert.True(nierozliczone.Tabela.Rows.Count < Raport("SPR-12").Tabela.Rows.Count);
            var bufor0 = Raport("TOW-07", p => p.Filtr("bufor").Tekst = "0");
            Assert.Contains("@bufor", bufor0.Sql);
            // Buffer 0 is sent as @bufor and yields a smaller to-order value than the default.
            Assert.True(Kafel(bufor0, "do_zamowienia") < Kafel(Raport("TOW-07"), "do_zamowienia"));
        }

        [Fact]
        public void BezKorekt()
        {
            Action<ParametryRaportu> miary = p => p.Miary = new List<string> { "netto", "korekty_wart" };
            var z = Raport("SPR-04", miary);
            var bez = Raport("SPR-04", p => { miary(p); p.ZKorektami = false; });
            Assert.Contains(KatalogRaportow.Znajdz("SPR-04").Zrodlo.SqlBezKorekt, bez.Sql);
            decimal korekty = Dec(z.Tabela.Rows[0]["korekty_wart"]);
            Assert.True(korekty < 0);
            // Without corrections, net equals net with corrections minus the corrections, e.g.
            // 1000 − (−50) = 1050.
            Assert.Equal(Kafel(z, "netto") - korekty, Kafel(bez, "netto"));
            Assert.Equal(0m, Dec(bez.Tabela.Rows[0]["korekty_wart"]));
        }

        [Fact]
        public void SumyWgRodzajuSumowania()
        {
            var w = Raport("SPR-01", p => p.Wymiary = new List<string> { "magazyn" });
            Assert.Equal(Suma(w, "netto"), Kafel(w, "netto"));
            // The margin % tile is total margin divided by total net × 100, not a sum of row
            // percentages.
            Assert.Equal(Math.Round(Suma(w, "marza") / Suma(w, "netto") * 100, 6), Math.Round(Kafel(w, "marza_proc"), 6));
            // Liczba różnych dokumentów nie sumuje się po wierszach — kafel z zapytania całości.
            Assert.True(Kafel(w, "dokumenty") <= Suma(w, "dokumenty"));

            var mag02 = Raport("MAG-02", p => p.Wymiary = new List<string> { "kontrahent" }, new DateTime(2025, 6, 1));
            // A maximum-type column's tile is the largest row value.
            Assert.Equal(mag02.Tabela.Rows.Cast<DataRow>().Max(r => Dec(r["najstarszy"])), Kafel(mag02, "najstarszy"));
            // Składnik sumy przeliczanej jest liczony, choć nie jest pokazywany.
            var tow07 = Raport("TOW-07");
            // Rows with zero daily sales are left out so the check below never divides by zero.
            var zeSprzedaza = tow07.Tabela.Rows.Cast<DataRow>().Where(r => Dec(r["sr_dzienna"]) > 0).ToList();
            Assert.NotEmpty(zeSprzedaza);
            // Days to depletion equal available plus ordered divided by daily sales, e.g. 30 / 1.5
            // = 20, even though the numerator column is only computed.
            Assert.All(zeSprzedaza, r => Assert.Equal(Math.Round(Dec(r["dostepne_i_zd"]) / Dec(r["sr_dzienna"]), 4), Math.Round(Dec(r["dni_do_wyczerpania"]), 4)));
        }

        [Fact]
        public void OkresyWKolumnach()
        {
            var w = Raport("SPR-03", p => { p.Wymiary = new List<string> { "magazyn" }; p.Przestawna = EGranulacja.Miesiac; });
            var okresy = w.Kolumny.Where(k => k.Nazwa.StartsWith("netto_", StringComparison.Ordinal)).ToList();
            // January through June 20 gives six monthly net columns, and each row's monthly values
            // must add up to its net.
            Assert.Equal(new[] { "2026-01", "2026-02", "2026-03", "2026-04", "2026-05", "2026-06" }, okresy.Select(k => k.Naglowek));
            foreach (DataRow r in w.Tabela.Rows)
                Assert.Equal(Dec(r["netto"]), okresy.Sum(k => Dec(r[k.Nazwa])));
        }

        [Fact]
        public void KafleZPorownaniem()
        {
            // Bez ustawienia porównania: poprzedni okres tej samej długości.
            var czerwiec = Raport("SPR-06", null, new DateTime(2026, 6, 1));
            var maj = Raport("SPR-06", null, new DateTime(2026, 5, 12), new DateTime(2026, 5, 31));
            // 1–20 June is 20 days, so the previous period of the same length is 12–31 May.
            Assert.Equal(new DateTime(2026, 5, 12), czerwiec.OkresPorownania.Od);
            Assert.Equal(Kafel(maj, "netto"), czerwiec.Kpi.First(k => k.Id == "netto").Poprzednia);

            // Rok wcześniej próbka nie ma dokumentów.
            var pusty = Raport("SPR-06", p => p.Porownanie = EPorownanie.Roczne, new DateTime(2025, 6, 1), new DateTime(2025, 6, 30));
            // With no documents in the comparison year, every tile is flagged and its previous
            // value is null rather than 0.
            Assert.All(pusty.Kpi, k => { Assert.True(k.PorownanieBezDanych); Assert.Null(k.Poprzednia); });
        }

        [Fact]
        public void RejestrUcinaWierszeZOstrzezeniem()
        {
            var w = Raport("SPR-12", p => p.LimitWierszy = 5);
            Assert.Equal(5, w.Tabela.Rows.Count);
            Assert.Single(w.Ostrzezenia);
            // A limit of 5 cuts the register to exactly 5 rows with one warning, while the default
            // run has none.
            Assert.Empty(Raport("SPR-12").Ostrzezenia);
        }
    }
}
