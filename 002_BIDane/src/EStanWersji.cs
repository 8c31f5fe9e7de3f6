namespace BI.Dane
{
    /// <summary>Jak wypada wersja Subiekta GT wobec najniższej obsługiwanej.</summary>
    public enum EStanWersji
    {
        Zgodna,
        Starsza,
        Nieznana
    }
}
