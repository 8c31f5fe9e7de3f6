/*
 * Tests report periods: preset ranges relative to a fixed today, custom ranges built from
 * inclusive dates, comparison periods derived from a range, and cloning of report parameters.
 * Periods are half-open [Od, Do), and DoWlacznie is the last day included.
 */
using System;
using System.Globalization;
using BI.Dane.Raporty;
using Xunit;

namespace BI.Testy
{
    /// <summary>Okresy raportu: gotowe ustawienia, okres własny i okresy porównania kafli.</summary>
    public class OkresTesty
    {
        /// <summary>
        /// A fixed today keeps every expected date in the theory data stable.
        /// </summary>
        private static readonly DateTime Dzis = new DateTime(2026, 6, 20);

        private static DateTime D(string s) => DateTime.ParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        [Theory]
        // preset, [od, do), poprzedni taki sam okres od, ten sam okres rok wcześniej od
        [InlineData(EPresetOkresu.Miesiac, "2026-06-01", "2026-07-01", "2026-05-01", "2025-06-01")]
        [InlineData(EPresetOkresu.Ostatnie30Dni, "2026-05-22", "2026-06-21", "2026-04-22", "2025-05-22")]
        [InlineData(EPresetOkresu.Ostatnie90Dni, "2026-03-23", "2026-06-21", "2025-12-23", "2025-03-23")]
        [InlineData(EPresetOkresu.Ostatnie180Dni, "2025-12-23", "2026-06-21", "2025-06-26", "2024-12-23")]
        [InlineData(EPresetOkresu.Ostatnie365Dni, "2025-06-21", "2026-06-21", "2024-06-21", "2024-06-21")]
        public void PresetIPorownania(EPresetOkresu preset, string od, string @do, string poprzedniOd, string rokWczesniejOd)
        {
            // The 15 added hours check that the preset uses only the date: Do is still the
            // midnight after today, and DoWlacznie is one day before Do.
            var o = Okres.ZPresetu(preset, Dzis.AddHours(15));
            Assert.Equal((D(od), D(@do)), (o.Od, o.Do));
            Assert.Equal(D(@do).AddDays(-1), o.DoWlacznie);

            // Month presets step back one whole month, and day presets step back their own length:
            // the 90-day range's previous period starts 90 days before its start and ends at it.
            var p = o.DoPorownania(EPorownanie.Okres);
            Assert.Equal((D(poprzedniOd), o.Od), (p.Od, p.Do));
            // The yearly comparison moves both ends back a year; for the 365-day preset this gives
            // the same start as the previous period.
            var r = o.DoPorownania(EPorownanie.Roczne);
            Assert.Equal((D(rokWczesniejOd), o.Do.AddYears(-1)), (r.Od, r.Do));
            // Brak means no comparison and gives null, not an empty period.
            Assert.Null(o.DoPorownania(EPorownanie.Brak));
        }

        [Theory]
        // okres własny (dni włącznie) → [od, do) i poprzedni okres: pełne miesiące cofają się o miesiące, inne o dni
        [InlineData("2026-03-05", "2026-03-14", "2026-03-15", 10, "2026-02-23")]
        [InlineData("2026-01-01", "2026-03-31", "2026-04-01", 90, "2025-10-01")]
        [InlineData("2026-03-14", "2026-03-14", "2026-03-15", 1, "2026-03-13")]
        public void OkresWlasny(string od, string doWlacznie, string @do, int dni, string poprzedniOd)
        {
            // OkresDo is inclusive here and becomes an exclusive Do one day later, so a range that
            // starts and ends on the same day has LiczbaDni 1.
            var par = new ParametryRaportu { Preset = EPresetOkresu.Wlasny, OkresOd = D(od), OkresDo = D(doWlacznie) };
            var o = par.Okres;
            Assert.Equal((D(od), D(@do), dni), (o.Od, o.Do, o.LiczbaDni));
            // A range of whole months steps back by months (three months back for a quarter); any
            // other range steps back by its day count (ten days back for ten days).
            var p = o.DoPorownania(EPorownanie.Okres);
            Assert.Equal((D(poprzedniOd), o.Od), (p.Od, p.Do));
        }

        [Fact]
        public void KlonNieDzieliFiltrow()
        {
            // The collection initializer adds to the list that the constructor creates.
            var par = new ParametryRaportu { Wymiary = { "towar" } };
            par.Filtr("magazyn").Wybrane = new System.Collections.Generic.List<string> { "1" };
            // Changing the clone's selection, adding a dr0 filter and clearing its dimensions must
            // leave the original untouched, so Klon must copy these lists and not share them.
            var k = par.Klon();
            k.Filtr("magazyn").Wybrane.Add("2");
            k.Filtr("dr0").Obiekt = 5;
            k.Wymiary.Clear();
            // Wartości drążenia na klonie nie wracają do parametrów raportu (Drazenie.Lista).
            Assert.Single(par.Filtr("magazyn").Wybrane);
            Assert.DoesNotContain(par.Filtry, f => f.Id == "dr0");
            Assert.Equal(new[] { "towar" }, par.Wymiary);
        }
    }
}
