using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace AnalizyBI.UI_UserSettings
{
    /// <summary>Zawartość pliku Ustawienia.xml: profile, aktywny profil, geometria okna, adresy serwerów.</summary>
    public class UstawieniaAplikacji
    {
        public List<Profil> Profile { get; set; } = new List<Profil>();

        public string AktywnyProfilNazwa { get; set; } = "";

        /// <summary>
        /// Profil o nazwie AktywnyProfilNazwa, a bez takiego — pierwszy. Nigdy null: bez profili
        /// dodaje domyślny. Za każdym razem ten sam obiekt (okno główne porównuje referencje).
        /// </summary>
        [XmlIgnore]
        public Profil Aktywny
        {
            get
            {
                if (Profile == null)
                    Profile = new List<Profil>();
                if (Profile.Count == 0)
                    Profile.Add(new Profil());
                return Profile.Find(p => p.NazwaProfilu == AktywnyProfilNazwa) ?? Profile[0];
            }
        }

        /// <summary>Czy jest już profil o tej nazwie (bez względu na wielkość liter).</summary>
        public bool CzyIstniejeProfil(string nazwa)
        {
            return Profile != null && Profile.Exists(p => string.Equals(p.NazwaProfilu, nazwa, StringComparison.OrdinalIgnoreCase));
        }

        // Geometria okna (wspólna dla wszystkich profili)
        public bool Window_StateMaxim { get; set; }

        public double Window_height { get; set; }

        public double Window_width { get; set; }

        public double Window_posX { get; set; }

        public double Window_posY { get; set; }

        // Adresy serwerów licencji, wersji i logu użycia oraz linki stron; puste — program się z nimi nie łączy.
        public string Serwer_Licencji { get; set; } = "";

        public string Serwer_Wersji { get; set; } = "";

        public string Serwer_LogUzycia { get; set; } = "";

        public string Link_Pobierz { get; set; } = "";

        public string Link_AllInclusive { get; set; } = "";
    }
}
