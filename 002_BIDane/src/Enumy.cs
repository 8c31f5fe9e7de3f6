namespace BI.Dane
{
    /// <summary>Zakładka programu, w której raport jest na liście.</summary>
    public enum EModul
    {
        Start,
        Pulpit,
        Dokumenty,
        Towary,
        Kontrahenci,
        Finanse,
        Magazyn
    }

    /// <summary>
    /// Rodzaj wykresu. Definicje raportów i ekran raportu nazywają te same wykresy inaczej
    /// (Slupki/Slupkowy, Linia/Liniowy, SlupkiPoziome/SlupkowyPoziomy) — to ta sama wartość.
    /// </summary>
    public enum EWykres
    {
        Domyslny,
        Slupkowy,
        Liniowy,
        SlupkowyPoziomy,
        Kolowy,
        Pareto,
        Punktowy,
        Slupki = Slupkowy,
        Linia = Liniowy,
        SlupkiPoziome = SlupkowyPoziomy
    }

    /// <summary>Rozszerzenie, do którego należy raport.</summary>
    public enum ERozszerzenie
    {
        Brak,
        CRM
    }
}
