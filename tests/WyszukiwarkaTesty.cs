/*
 * Tests WyszukiwarkaRaportow.Szukaj against the real report catalog. Sample queries must rank
 * their report first, an upper-case query without Polish letters must return the same ordered list
 * as its accented form, and queries made only of function words or whitespace must return nothing.
 */
using System.Linq;
using BI.Dane.Wyszukiwarka;
using Xunit;

namespace BI.Testy
{
    /// <summary>Wyszukiwarka raportów (Ctrl+F) na prawdziwym katalogu.</summary>
    public class WyszukiwarkaTesty
    {
        /// <summary>Przykłady z ekranu wyszukiwarki: pierwszy wynik to raport, na który wskazują ich słowa.</summary>
        [Theory]
        [InlineData("kto nam nie zapłacił", "FIN-01")]
        [InlineData("co zamówić", "TOW-07")]
        [InlineData("marża na klientach", "KH-07")]
        [InlineData("martwy towar", "TOW-04")]
        [InlineData("WZ bez faktury", "MAG-02")]
        [InlineData("TOW-01", "TOW-01")]
        public void PrzykladZnajdujeSwojRaportPierwszy(string zapytanie, string id)
        {
            // First() throws on an empty result, so finding nothing fails this test just as a
            // wrong top report does.
            Assert.Equal(id, WyszukiwarkaRaportow.Szukaj(zapytanie).First().Raport.Id);
        }

        [Fact]
        public void BezPolskichZnakowZnajdujeToSamo()
        {
            var z = WyszukiwarkaRaportow.Szukaj("dłużnicy").Select(w => w.Raport.Id).ToList();
            var bez = WyszukiwarkaRaportow.Szukaj("DLUZNICY").Select(w => w.Raport.Id).ToList();
            Assert.Equal("FIN-01", z.First());
            // List equality also compares order, so "DLUZNICY" must give the same ranking, not
            // just the same reports.
            Assert.Equal(z, bez);
        }

        [Theory]
        [InlineData("co")]
        [InlineData("kto nam")]
        [InlineData("  ")]
        public void SameSlowaFunkcyjneNicNieZnajduja(string zapytanie)
        {
            Assert.Empty(WyszukiwarkaRaportow.Szukaj(zapytanie));
        }
    }
}
