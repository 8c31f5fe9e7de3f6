using System;

namespace AnalizyBI
{
    /// <summary>
    /// Wynik odświeżenia licencji: licencja podstawowa programu i pakiet All Inclusive.
    /// W tej postaci (XML) odpowiada też serwer licencji.
    /// </summary>
    public class StanLicencji
    {
        public StatusLicencji Podstawowa { get; set; }

        public StatusLicencji AllIn { get; set; }
    }

    /// <summary>Stan jednej licencji; pusty obiekt oznacza licencję nieaktywną.</summary>
    public class StatusLicencji
    {
        public bool Wazna { get; set; }

        public bool Bezterminowa { get; set; }

        /// <summary>Ostatni dzień ważności (null, gdy bezterminowa albo nieznana).</summary>
        public DateTime? WaznaDo { get; set; }

        /// <summary>Nie udało się pobrać licencji z serwera.</summary>
        public bool BladPobrania { get; set; }

        public bool Zablokowana { get; set; }

        /// <summary>Powód blokady podany przez serwer.</summary>
        public string Powod { get; set; }

        public bool Wygasla { get; set; }
    }
}
