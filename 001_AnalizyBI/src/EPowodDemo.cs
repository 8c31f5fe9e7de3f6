namespace AnalizyBI
{
    /// <summary>
    /// Powód wersji demonstracyjnej (klucza aktywacyjnego).
    /// </summary>
    public enum EPowodDemo
    {
        /// <summary>Jest poprawna licencja dla tego numeru NIP i programu.</summary>
        Licencjonowany,
        /// <summary>Brak pliku klucza aktywacyjnego albo pusty czytelny numer NIP.</summary>
        BrakKluczaLubNip,
        /// <summary>Nie udało się pobrać klucza aktywacyjnego.</summary>
        BladPobrania,
        /// <summary>Podpis klucza nie zgadza się z czytelnym numerem NIP.</summary>
        BlednyKlucz,
        /// <summary>Klucz aktywacyjny jest na liście zablokowanych.</summary>
        Zablokowana,
        /// <summary>Data ważności klucza minęła.</summary>
        Wygasla,
        /// <summary>Klucz nie obejmuje tego programu i numeru NIP.</summary>
        BrakLicencji,
        /// <summary>Klucz nie jest na ten podmiot.</summary>
        NiezgodnyNip
    }
}
