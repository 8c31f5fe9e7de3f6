namespace AnalizyBI.Serwis
{
    /// <summary>
    /// Pośrednik komunikatów dla widoków i podokien — zastępuje bezpośrednie zależności od <see cref="MainWindow"/>.
    /// </summary>
    public interface IPowiadomienia
    {
        /// <summary>Komunikat informacyjny na panelu info.</summary>
        void Informacja(string tresc, string tytul = "Informacja");
        /// <summary>Ostrzeżenie na panelu info.</summary>
        void Ostrzezenie(string tresc, string tytul = "Ostrzeżenie");
        /// <summary>Komunikat o błędzie.</summary>
        void Blad(string tresc, string tytul = "Błąd");
        /// <summary>Zwraca <c>true</c>, gdy użytkownik wybierze „Tak”.</summary>
        bool Pytanie(string tresc, string tytul = "Pytanie");
    }
}
