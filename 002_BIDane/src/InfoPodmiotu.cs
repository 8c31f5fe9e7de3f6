/*
 * Holds descriptive data of one company database: its names, NIP, town, version texts and a flag.
 */
namespace BI.Dane
{
    /// <summary>
    /// Informacje o podmiocie (bazie).
    /// </summary>
    public class InfoPodmiotu
    {
        public string Baza { get; set; }
        public string NazwaSkrocona { get; set; }
        public string NazwaPelna { get; set; }
        public string NIP { get; set; }
        public string Miejscowosc { get; set; }

        /// <summary>Wersja aplikacji Subiekt GT.</summary>
        public string WersjaGT { get; set; }

        /// <summary>Wersja bazy danych.</summary>
        public string WersjaBazy { get; set; }

        public bool CzyPodmiotInsERT { get; set; }

        /// <summary>
        /// Uses the short name if it is not blank, then the full name, then Baza, then empty text.
        /// A full name that is empty but not null is still returned.
        /// </summary>
        public string NazwaDoTytulu => !string.IsNullOrWhiteSpace(NazwaSkrocona) ? NazwaSkrocona : (NazwaPelna ?? Baza ?? "");
    }
}
