/*
 * Tests library parts that need no database server: the version message, connection strings built
 * from login data, and the no-results search log with its once-per-session rule and trimming. The
 * log test uses its own temporary directory and deletes it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using BI.Dane;
using BI.Dane.Wyszukiwarka;
using Xunit;

namespace BI.Testy
{
    /// <summary>Zadania biblioteki, które nie potrzebują serwera: wersja, połączenie, log wyszukiwarki.</summary>
    public class PodstawyTesty
    {
        [Theory]
        [InlineData("1.88 SP5", "Wykryto wersję 1.88 SP5")]
        [InlineData("", "brak właściwości „nwer”")]
        [InlineData("abc", "brak właściwości „nwer”")]
        [InlineData("1.89", null)]
        [InlineData("1.92 SP2 HF1", null)]
        public void KomunikatOWersji(string wersja, string fragment)
        {
            // Null means no message. Here 1.88 SP5 gets a message naming the version, 1.89 and
            // 1.92 get none, and an empty or unparsable string gets the missing-property text.
            string komunikat = WersjaSubiekta.Komunikat(wersja);
            if (fragment == null) Assert.Null(komunikat);
            else Assert.Contains(fragment, komunikat);
        }

        [Fact]
        public void ConnectionStringZaleznyOdLogowania()
        {
            // The server is given with surrounding spaces to show it is trimmed in Data Source;
            // Opis must not expose the password.
            var sql = new DanePolaczenia { Serwer = "  SRV\\SQL ", Uzytkownik = "sa", Haslo = "tajne", Baza = "Firma" };
            string cs = sql.ConnectionString(15);
            Assert.Contains("Data Source=SRV\\SQL;", cs);
            Assert.Contains("Initial Catalog=Firma", cs);
            Assert.Contains("Password=tajne", cs);
            Assert.Contains("Connect Timeout=15", cs);
            Assert.DoesNotContain("tajne", sql.Opis());

            // With Windows authentication the user and password are left out even though they are
            // set, and a blank database name drops Initial Catalog.
            var win = new DanePolaczenia { Serwer = "SRV", AutentykacjaWindows = true, Uzytkownik = "sa", Haslo = "tajne", Baza = " " };
            string csWin = win.ConnectionString();
            Assert.Contains("Integrated Security=True", csWin);
            Assert.DoesNotContain("tajne", csWin);
            Assert.DoesNotContain("User ID", csWin);
            Assert.DoesNotContain("Initial Catalog", csWin);
        }

        [Fact]
        public void LogBezWynikowRazNaSesjeIPrzycinanie()
        {
            string katalog = Path.Combine(Path.GetTempPath(), "bi-log-" + Guid.NewGuid().ToString("N"));
            try
            {
                var log = new LogBezWynikow(katalog);
                // Zapisz reports whether a line was written. The same phrase again, differing only
                // in letter case and spacing, is rejected within the session, and " ab " is not
                // logged.
                Assert.True(log.Zapisz("Martwy  towar", "Firma"));
                Assert.False(log.Zapisz("MARTWY TOWAR", "Firma"));
                Assert.False(log.Zapisz(" ab ", "Firma"));
                Assert.Single(File.ReadAllLines(log.Sciezka));

                // Plik ponad limit: przy następnym zapisie zostaje ostatnie 500 linii i nowa.
                File.WriteAllLines(log.Sciezka, Enumerable.Range(0, 20000).Select(i => "linia " + i + new string('x', 30)));
                Assert.True(log.Zapisz("kto nam nie zapłacił", "Firma"));
                string[] linie = File.ReadAllLines(log.Sciezka);
                Assert.Equal(LogBezWynikow.ZostawLinii + 1, linie.Length);
                Assert.StartsWith("linia 19500", linie[0]);
                Assert.Contains("kto nam nie zapłacił", linie[^1]);
            }
            finally
            {
                // The recursive delete also removes the log file; the check covers a run where the
                // directory was never created.
                if (Directory.Exists(katalog)) Directory.Delete(katalog, true);
            }
        }
    }
}
