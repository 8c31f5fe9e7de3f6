namespace BI.Dane.Raporty
{
    /// <summary>Miara raportu — wyrażenie agregujące SQL; kolumna wyniku nazywa się jak Id.</summary>
    public class Miara
    {
        /// <param name="sql">wyrażenie agregujące; może zawierać {p:idFiltra}, @dzis, @od, @do, @dni.</param>
        /// <param name="domyslna">liczona, gdy parametry nie wskazują miar.</param>
        public Miara(string id, string nazwa, string sql, EFormat format = EFormat.Liczba,
            ESumowanie sumowanie = ESumowanie.Brak, bool domyslna = false, string opis = null)
        {
            Id = id;
            Nazwa = nazwa;
            Sql = sql;
            Format = format;
            Sumowanie = sumowanie;
            Domyslna = domyslna;
            Opis = opis;
        }

        public string Id { get; }
        public string Nazwa { get; }
        public string Sql { get; }
        public EFormat Format { get; }
        public ESumowanie Sumowanie { get; }
        public bool Domyslna { get; set; }
        public string Opis { get; private set; }
        /// <summary>Aliasy joinów źródła potrzebne miarze; null = żadne.</summary>
        public string[] Joiny { get; private set; }
        /// <summary>Id miary licznika sumy (<see cref="ESumowanie.Przelicz"/>).</summary>
        public string Licznik { get; private set; }
        /// <summary>Id miary mianownika sumy (<see cref="ESumowanie.Przelicz"/>).</summary>
        public string Mianownik { get; private set; }

        public Miara Wymaga(params string[] aliasy)
        {
            Joiny = aliasy;
            return this;
        }

        /// <summary>
        /// Suma liczona z sum dwóch miar: licznik / mianownik (× 100 dla procentu), null przy zerowym
        /// mianowniku — nigdy sumą ani średnią wierszy. Obie miary są liczone, nawet gdy nie są pokazywane.
        /// </summary>
        public Miara Przelicz(string licznik, string mianownik)
        {
            Licznik = licznik;
            Mianownik = mianownik;
            return this;
        }

        public Miara ZOpisem(string opis)
        {
            Opis = opis;
            return this;
        }
    }
}
