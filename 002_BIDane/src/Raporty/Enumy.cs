namespace BI.Dane.Raporty
{
    /// <summary>Źródło pozycji filtra wielokrotnego wyboru (<see cref="SlownikiPodmiotu"/>).</summary>
    public enum ESlownik
    {
        Brak,
        Magazyny,
        Kategorie,
        Uzytkownicy,
        Opiekunowie,
        Wystawiajacy,
        GrupyTowarow,
        CechyTowarow,
        GrupyKontrahentow,
        CechyKontrahentow,
        Wojewodztwa,
        Panstwa,
        Producenci,
        Dostawcy,
        Waluty,
        StawkiVat,
        FormyPlatnosci,
        Branze,
        Regiony,
        ZrodlaPozyskania,
        PoziomyCen,
        TypyDokSprzedazy,
        TypyDokZakupu,
        TypyDokMagazynowych,
        RodzajeTowaru,
        StatusyZK,
        PrzedzialyWieku
    }

    /// <summary>Ziarno wymiaru czasu; Brak = wymiar nie jest czasem.</summary>
    public enum EGranulacja
    {
        Brak,
        Dzien,
        Tydzien,
        Miesiac,
        Kwartal,
        Rok
    }

    /// <summary>
    /// „Okresy w kolumnach” (<see cref="ParametryRaportu.Przestawna"/>) to <see cref="EGranulacja"/>;
    /// część definicji porównuje ją z EPrzestawna.Brak — to ta sama wartość.
    /// </summary>
    public static class EPrzestawna
    {
        public const EGranulacja Brak = EGranulacja.Brak;
    }

    public enum EFormat
    {
        Tekst,
        Liczba,
        Kwota,
        Ilosc,
        Procent,
        Data,
        Dni
    }

    /// <summary>Jak liczyć wiersz sumy kolumny.</summary>
    public enum ESumowanie
    {
        /// <summary>Bez sumy.</summary>
        Brak,
        Suma,
        /// <summary>Suma przeliczona z sum licznika i mianownika (<see cref="Miara.Przelicz"/>).</summary>
        Przelicz,
        Max,
        Min,
        /// <summary>Liczba różnych wartości — sumuje się jak zwykła liczba.</summary>
        Unikalna
    }

    /// <summary>
    /// Rodzaj filtra. Definicje tworzą filtry dat jako Data, ekran raportu obsługuje je jako Daty —
    /// to ta sama wartość.
    /// </summary>
    public enum ETypFiltru
    {
        Wielowybor,
        Tekst,
        Liczba,
        Przelacznik,
        Data,
        /// <summary>Wartość z kodu ({p} = Obiekt).</summary>
        Wartosc,
        /// <summary>Zakres z kodu ({p} = Obiekt, {p2} = Obiekt2).</summary>
        Zakres,
        Daty = Data
    }

    public enum ERodzajRaportu
    {
        /// <summary>Grupowanie i sumy miar (<see cref="DefinicjaRaportu.Agregat"/>).</summary>
        Analityczny,
        /// <summary>Lista dokumentów lub kartotek (<see cref="DefinicjaRaportu.Rejestr"/>).</summary>
        Rejestr,
        /// <summary>Raport specjalny (<see cref="DefinicjaRaportu.Specjalnie"/>).</summary>
        Zestawienie
    }

    /// <summary>Co otwiera dwuklik w wierszu raportu.</summary>
    public enum EDrazenie
    {
        Brak,
        Dokumenty,
        Towary,
        Dostawy,
        Partie,
        Rozrachunki,
        Splaty,
        PozycjeDokumentu,
        RuchyDostawy,
        DostawyTowaru,
        SplatyRozrachunku
    }

    /// <summary>Gotowe okresy — w kolejności listy okresów na ekranie raportu.</summary>
    public enum EPresetOkresu
    {
        Miesiac,
        Ostatnie30Dni,
        Ostatnie90Dni,
        Ostatnie180Dni,
        Ostatnie365Dni,
        Wlasny
    }

    /// <summary>Z czym porównać kafle: bez porównania, poprzedni taki sam okres, ten sam okres rok wcześniej.</summary>
    public enum EPorownanie
    {
        Brak,
        Okres,
        Roczne
    }

    /// <summary>Data, według której liczy się okres.</summary>
    public enum ETypDaty
    {
        DataWystawienia,
        DataSprzedazy
    }
}
