namespace BI.Dane.Raporty
{
    /// <summary>Wymiar raportu — wyrażenie grupowania (klucz) i jego etykieta.</summary>
    public class Wymiar
    {
        /// <param name="sqlKlucz">wyrażenie klucza; „{data}” = kolumna daty źródła wg typu daty.</param>
        /// <param name="sqlEtykieta">wyrażenie etykiety; null = pokazywany jest klucz.</param>
        /// <param name="granulacja">ziarno czasu, w które zaokrąglany jest klucz; Brak = wymiar nie jest czasem.</param>
        public Wymiar(string id, string nazwa, string sqlKlucz, string sqlEtykieta, EGranulacja granulacja = EGranulacja.Brak)
        {
            Id = id;
            Nazwa = nazwa;
            SqlKlucz = sqlKlucz;
            SqlEtykieta = sqlEtykieta;
            Granulacja = granulacja;
        }

        public string Id { get; }
        public string Nazwa { get; }
        public string SqlKlucz { get; }
        public string SqlEtykieta { get; }
        public EGranulacja Granulacja { get; }
        /// <summary>Aliasy joinów źródła potrzebne wymiarowi; null = żadne.</summary>
        public string[] Joiny { get; private set; }
        public string Opis { get; private set; }
        /// <summary>Join wymiaru mnoży wiersze, więc miary addytywne mogą się zawyżać.</summary>
        public bool RyzykoPodwojnegoZliczenia { get; private set; }
        public bool Kropka { get; private set; } = true;
        public bool Widoczny { get; private set; } = true;

        public Wymiar Wymaga(params string[] aliasy)
        {
            Joiny = aliasy;
            return this;
        }

        public Wymiar ZOpisem(string opis, bool ryzykoPodwojnegoZliczenia = false, bool kropka = true, bool widoczny = true)
        {
            Opis = opis;
            RyzykoPodwojnegoZliczenia = ryzykoPodwojnegoZliczenia;
            Kropka = kropka;
            Widoczny = widoczny;
            return this;
        }
    }
}
