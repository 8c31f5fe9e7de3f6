/*
 * Tests the connection layer against the SerwerTestowy server: listing databases, reading the
 * company record and versions, translating connection errors into Polish messages, and how a query
 * timeout and a cancellation surface. The last two run a heavy cross join, so the limit or the
 * token fires while the query is still running.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using BI.Dane;
using Xunit;

namespace BI.Testy
{
    /// <summary>Test połączenia, odczyt podmiotu i komunikaty błędów — przez zastępczy serwer SQL.</summary>
    public class PolaczenieTesty
    {
        [Fact]
        public void ListaPodmiotowBezBazSystemowychIInnychProgramow()
        {
            // NiePodmiot is expected in the list even though it has no company data; the next test
            // shows that reading it fails.
            var lista = PolaczenieSubiekta.ListaPodmiotow(SerwerTestowy.Dane());
            Assert.Equal(new[] { SerwerTestowy.Podmiot, SerwerTestowy.Podmiot2, SerwerTestowy.NiePodmiot }, lista);
        }

        [Fact]
        public void InfoPodmiotuZWlasnejFirmyIWersji()
        {
            var info = PolaczenieSubiekta.PobierzInfoPodmiotu(SerwerTestowy.Dane());
            Assert.Equal(("Demo Handel", "6792854123", "Kraków", "1.92 SP1", "1.92.1.5", false),
                (info.NazwaSkrocona, info.NIP, info.Miejscowosc, info.WersjaGT, info.WersjaBazy, info.CzyPodmiotInsERT));
            // A listed database without company data raises InvalidOperationException instead of
            // returning empty fields.
            var ex = Assert.Throws<InvalidOperationException>(() => PolaczenieSubiekta.PobierzInfoPodmiotu(SerwerTestowy.Dane(SerwerTestowy.NiePodmiot)));
            Assert.Contains("nie zawiera danych własnej firmy", ex.Message);
        }

        [Theory]
        [InlineData("haslo", "Serwer SQL odrzucił logowanie użytkownika „bi”")]
        [InlineData("baza", "Nie można otworzyć bazy „BI_Brak”")]
        [InlineData("serwer", "Nie można nawiązać połączenia z serwerem SQL „127.0.0.1,1”")]
        public void BladPolaczeniaOpisanyPoPolsku(string co, string poczatek)
        {
            // Each case breaks one thing: the password, the database name or the server address,
            // where port 1 on loopback gives a server that does not answer.
            var dane = SerwerTestowy.Dane(co == "baza" ? "BI_Brak" : SerwerTestowy.Podmiot);
            if (co == "haslo") dane.Haslo = "zle";
            if (co == "serwer") dane.Serwer = "127.0.0.1,1";
            // serwer, który nie odpowiada: ten sam opis, ale bez czekania pełnych 30 s na połączenie
            var ex = Assert.ThrowsAny<Exception>(() =>
            {
                // For the unreachable server the test opens the connection itself with a
                // one-second timeout; OpiszBlad needs only the exception and the connection data.
                if (co == "serwer") new SqlConnection(dane.ConnectionString(1)).Open();
                else PolaczenieSubiekta.PobierzInfoPodmiotu(dane);
            });
            Assert.StartsWith(poczatek, PolaczenieSubiekta.OpiszBlad(ex, dane));
        }

        // Zapytanie, które na próbce trwa kilka sekund (ok. 120 mln wierszy iloczynu).
        private const string KilkaSekund = "SELECT COUNT(*) FROM dbo.dok_Pozycja a CROSS JOIN dbo.dok_Pozycja b CROSS JOIN dbo.tw__Towar c";

        [Fact]
        public void PrzekroczonyLimitCzasuToBlad2()
        {
            // A one-second command limit on a query that runs for several seconds ends in
            // SqlException with Number -2, the number SqlClient uses for a timeout.
            var ex = Assert.Throws<SqlException>(() => BazaSubiekta.WykonajTabele(SerwerTestowy.Dane(), KilkaSekund, null, 1, CancellationToken.None));
            Assert.Equal(-2, ex.Number);
        }

        [Fact]
        public async Task AnulowanieWTrakcieZapytaniaToOperationCanceled()
        {
            // The token fires after 300 ms while the command limit is 60 s, so only cancellation
            // can end the query; Task.Run moves the blocking call off the test thread.
            using var anulowanie = new CancellationTokenSource(300);
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Task.Run(() =>
                BazaSubiekta.WykonajTabele(SerwerTestowy.Dane(), KilkaSekund, null, 60, anulowanie.Token)));
        }
    }
}
