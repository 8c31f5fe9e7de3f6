using System;
using System.Globalization;

namespace BI.Dane.Raporty
{
    /// <summary>Okres półotwarty [Od, Do): Od to pierwszy dzień, Do — dzień po ostatnim.</summary>
    public class Okres
    {
        /// <summary>Najwcześniejsza data do wyboru (mieści się w SQL datetime).</summary>
        public static readonly DateTime MinWyboru = new DateTime(1900, 1, 1);
        /// <summary>Najpóźniejsza data do wyboru (mieści się w SQL datetime).</summary>
        public static readonly DateTime MaxWyboru = new DateTime(2999, 12, 31);

        public Okres(DateTime od, DateTime @do)
        {
            Od = od;
            Do = @do;
        }

        public DateTime Od { get; }
        public DateTime Do { get; }

        /// <summary>Ostatni dzień okresu.</summary>
        public DateTime DoWlacznie => Do.AddDays(-1);

        public int LiczbaDni => (int)(Do - Od).TotalDays;

        /// <summary>Okres z gotowego ustawienia liczony od dnia <paramref name="dzis"/>; ostatnie N dni kończą się dziś.</summary>
        public static Okres ZPresetu(EPresetOkresu preset, DateTime dzis)
        {
            var d = dzis.Date;
            switch (preset)
            {
                case EPresetOkresu.Ostatnie30Dni: return new Okres(d.AddDays(-29), d.AddDays(1));
                case EPresetOkresu.Ostatnie90Dni: return new Okres(d.AddDays(-89), d.AddDays(1));
                case EPresetOkresu.Ostatnie180Dni: return new Okres(d.AddDays(-179), d.AddDays(1));
                case EPresetOkresu.Ostatnie365Dni: return new Okres(d.AddDays(-364), d.AddDays(1));
                // Bieżący miesiąc; Wlasny nie ma własnych dat — zaczyna od bieżącego miesiąca.
                default:
                    var pierwszy = new DateTime(d.Year, d.Month, 1);
                    return new Okres(pierwszy, pierwszy.AddMonths(1));
            }
        }

        public static string NazwaPresetu(EPresetOkresu preset)
        {
            switch (preset)
            {
                case EPresetOkresu.Miesiac: return "bieżący miesiąc";
                case EPresetOkresu.Ostatnie30Dni: return "ostatnie 30 dni";
                case EPresetOkresu.Ostatnie90Dni: return "ostatnie 90 dni";
                case EPresetOkresu.Ostatnie180Dni: return "ostatnie 180 dni";
                case EPresetOkresu.Ostatnie365Dni: return "ostatnie 365 dni";
                default: return "własny zakres";
            }
        }

        /// <summary>
        /// Okres, z którym porównuje się kafle; null bez porównania. Poprzedni okres ma tę samą długość —
        /// dla pełnych miesięcy tyle samo miesięcy wstecz, inaczej tyle samo dni.
        /// </summary>
        public Okres DoPorownania(EPorownanie porownanie)
        {
            switch (porownanie)
            {
                case EPorownanie.Roczne:
                    return new Okres(Od.AddYears(-1), Do.AddYears(-1));
                case EPorownanie.Okres:
                    if (Od.Day == 1 && Do.Day == 1 && Od.TimeOfDay == TimeSpan.Zero && Do.TimeOfDay == TimeSpan.Zero)
                    {
                        int miesiace = (Do.Year - Od.Year) * 12 + Do.Month - Od.Month;
                        return new Okres(Od.AddMonths(-miesiace), Od);
                    }
                    return new Okres(Od.AddDays(-LiczbaDni), Od);
                default:
                    return null;
            }
        }

        public override string ToString()
        {
            string od = Od.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            string doW = DoWlacznie.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            return od == doW ? od : od + " – " + doW;
        }
    }
}
