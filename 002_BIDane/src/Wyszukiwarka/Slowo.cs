// Słowo zapytania wyszukiwarki.


namespace BI.Dane.Wyszukiwarka
{
    /// <summary>Jedno słowo z zapytania: oryginał, forma do szukania, rdzeń do porównywania.</summary>
    public class Slowo
    {
        public Slowo(string oryginal, string norm)
        {
            Oryginal = oryginal;
            Norm = norm;
            // Rdzen is computed once from Norm at construction time, so the two stay consistent
            // because neither has a public setter.
            Rdzen = TekstSzukania.Rdzen(norm);
        }

        /// <summary>Tak, jak wpisał użytkownik.</summary>
        public string Oryginal { get; private set; }

        /// <summary>Forma do szukania.</summary>
        public string Norm { get; private set; }

        /// <summary>Rdzeń formy do szukania.</summary>
        public string Rdzen { get; private set; }
    }
}
