using System.Linq;
using System.Threading;
using BI.Dane.Raporty;
using Xunit;

namespace BI.Testy
{
    /// <summary>Słowniki filtrów (SlownikiPodmiotu.Wczytaj) z firmy przykładowej serwera zastępczego.</summary>
    public class SlownikiTesty
    {
        private static string Pozycje(SlownikiPodmiotu s, ESlownik slownik)
            => string.Join("; ", s.Pobierz(slownik).Select(p => p.Klucz + "=" + p.Nazwa));

        [Fact]
        public void ListyZFirmyINazwyZParametrow()
        {
            var s = SlownikiPodmiotu.Wczytaj(SerwerTestowy.Dane(SerwerTestowy.Demo), 10, CancellationToken.None, wymus: true);
            Assert.Empty(s.Bledy);
            Assert.Equal("1=Magazyn główny; 2=Sklep Kraków", Pozycje(s, ESlownik.Magazyny));
            Assert.Equal("2=Piotr Kowalski (PKOWAL); 1=Anna Nowak (ANOWAK); 3=Maria Wiśniewska (MWISNIA); 4=Tomasz Zieliński (SZEF)",
                Pozycje(s, ESlownik.Uzytkownicy));
            Assert.Equal("4=Dostawcy; 1=Hurtownie; 3=Klienci detaliczni; 2=Sklepy", Pozycje(s, ESlownik.GrupyKontrahentow));
            // tylko kategorie użyte w dokumentach, tylko opiekunowie przypisani kontrahentom
            Assert.Equal("2=Detal; 1=Hurt; 4=Zakup towarów", Pozycje(s, ESlownik.Kategorie));
            Assert.DoesNotContain("SZEF", Pozycje(s, ESlownik.Opiekunowie));
            // tekst wystawiającego i kod waluty są kluczem i nazwą
            Assert.Equal("EUR=EUR; PLN=PLN", Pozycje(s, ESlownik.Waluty));

            // nazwy pól własnych i poziomów cen z tw_Parametr
            Assert.StartsWith("1=Detaliczna (1); 2=Hurtowa (2); 3=Specjalna (3)", Pozycje(s, ESlownik.PoziomyCen));
            Assert.Equal("Kolor (pole 1)", s.NazwaPola("tw_pole1", "Pole 1"));
            Assert.Equal("Hurtowa (cena 2)", s.NazwaPola("cena2", "Cena 2"));
            Assert.Equal("Pole 9", s.NazwaPola("tw_pole9", "Pole 9"));
            Assert.Equal("x", s.NazwaPola("tw_pole 3", "x"));
            // listy stałe nie pochodzą z bazy
            Assert.Contains("21=PA — paragon", Pozycje(s, ESlownik.TypyDokSprzedazy));
        }

        [Fact]
        public void BladListyZapisanyAPozostaleLiczoneDalej()
        {
            // W bazie bez tabel programu każde zapytanie się nie udaje: każdy błąd jest zapisany osobno,
            // lista zostaje pusta (bez list stałych w zastępstwie), a wczytywanie idzie do końca.
            var s = SlownikiPodmiotu.Wczytaj(SerwerTestowy.Dane("master"), 10, CancellationToken.None, wymus: true);
            Assert.Equal(20, s.Bledy.Count);
            Assert.Contains(s.Bledy, b => b.StartsWith("Magazyny: ") && b.Contains("sl_Magazyn"));
            Assert.Contains(s.Bledy, b => b.StartsWith("tw_Parametr: "));
            Assert.Empty(s.Pobierz(ESlownik.Magazyny));
            Assert.Empty(s.Pobierz(ESlownik.PoziomyCen));
            Assert.Equal("Pole 1", s.NazwaPola("tw_pole1", "Pole 1"));
            Assert.NotEmpty(s.Pobierz(ESlownik.TypyDokSprzedazy));
        }

        [Fact]
        public void PamiecPodrecznaDziesieciominutowa()
        {
            var dane = SerwerTestowy.Dane(SerwerTestowy.Druga);
            var pierwszy = SlownikiPodmiotu.Wczytaj(dane, 10, CancellationToken.None, wymus: true);
            Assert.Same(pierwszy, SlownikiPodmiotu.Wczytaj(dane, 10, CancellationToken.None));
            Assert.NotSame(pierwszy, SlownikiPodmiotu.Wczytaj(dane, 10, CancellationToken.None, wymus: true));
        }
    }
}
