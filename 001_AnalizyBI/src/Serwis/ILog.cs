namespace AnalizyBI.Serwis
{
    /// <summary>Rejestrator zdarzeń widoków i podokien — niezależny od <see cref="MainWindow"/>.</summary>
    public interface ILog
    {
        /// <summary>Zapisuje zdarzenie do dziennika.</summary>
        void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly);
    }
}
