namespace BI.Dane.Raporty
{
    /// <summary>Kolumna raportu-rejestru; kolumna wyniku nazywa się jak Id.</summary>
    public class KolumnaRejestru
    {
        /// <param name="wymiar">kolumna kategorii — można po niej grupować.</param>
        /// <param name="domyslna">to samo co <paramref name="wymiar"/> (część definicji podaje flagę pod tą nazwą); podana — wygrywa.</param>
        public KolumnaRejestru(string id, string naglowek, string sql, EFormat format = EFormat.Tekst,
            ESumowanie sumowanie = ESumowanie.Brak, bool wymiar = true, bool? domyslna = null)
        {
            Id = id;
            Nazwa = naglowek;
            Sql = sql;
            Format = format;
            Sumowanie = sumowanie;
            Grupowalna = domyslna ?? wymiar;
        }

        public string Id { get; }
        public string Nazwa { get; }
        public string Sql { get; }
        public EFormat Format { get; }
        public ESumowanie Sumowanie { get; set; }
        public bool Grupowalna { get; }
        public bool Ukryta { get; private set; }
        public string Opis { get; private set; }
        /// <summary>Aliasy joinów źródła potrzebne kolumnie; null = żadne.</summary>
        public string[] Joiny { get; private set; }

        public KolumnaRejestru Wymaga(params string[] aliasy)
        {
            Joiny = aliasy;
            return this;
        }

        public KolumnaRejestru Ukryj()
        {
            Ukryta = true;
            return this;
        }

        public KolumnaRejestru ZOpisem(string opis)
        {
            Opis = opis;
            return this;
        }
    }
}
