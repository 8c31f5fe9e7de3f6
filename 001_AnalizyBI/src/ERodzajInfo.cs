namespace AnalizyBI
{
    /// <summary>Rodzaj komunikatu wyświetlanego na panelu info okna głównego.</summary>
    public enum ERodzajInfo
    {
        /// <summary>
        /// Values are distinct kinds of message; Zwykly is the default for ILog.Loguj.
        /// </summary>
        Blad,
        Ostrzezenie,
        Sukces,
        Naglowek,
        Zwykly
    }
}
