namespace BI.Dane.Wyszukiwarka
{
    /// <summary>Jeden znaleziony raport. Lista wyników nie ma szablonu — wiersz listy to <see cref="ToString"/>.</summary>
    public class WynikWyszukiwania
    {
        internal WynikWyszukiwania(DefinicjaRaportu raport)
        {
            Raport = raport;
        }

        public DefinicjaRaportu Raport { get; private set; }

        /// <summary>„MAG-02 · Wydania niezafakturowane (WZ bez faktury) — Dokumenty › Magazyn”.</summary>
        public override string ToString()
        {
            string miejsce = KatalogRaportow.NazwaModulu(Raport.Modul)
                             + (string.IsNullOrEmpty(Raport.Sekcja) ? "" : " › " + Raport.Sekcja);
            return Raport.Id + " · " + Raport.Nazwa + " — " + miejsce;
        }
    }
}
