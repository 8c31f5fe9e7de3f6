namespace AnalizyBI.Okna
{
    /// <summary>
    /// Rodzaj zgłoszenia.
    /// </summary>
    public enum ERodzajZgloszenia
    {
        /// <summary>
        /// Kind chosen when the user sends a report: an error or a suggestion.
        /// </summary>
        Blad,
        Sugestia
    }
}
