/*
 * Maps RFM segment names and churn statuses to one-word customer labels through two fixed
 * dictionaries. Lookups are exact and ordinal, and a null or unknown input gives the dash label
 * Brak.
 */
using System;
using System.Collections.Generic;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>
    /// Jedno słowo opisujące klienta, wyznaczane z segmentu RFM albo ze statusu zakupów (KH-04).
    /// </summary>
    /// <remarks>Etykieta jest zawsze JEDNYM słowem bez zmiennych — to kolumna tabeli i filtr, nie zdanie.</remarks>
    public static class EtykietaKlienta
    {
        public const string VIP = "VIP";
        public const string Aktywny = "Aktywny";
        public const string Spada = "Spada";
        public const string Uspiony = "Uśpiony";
        public const string Utracony = "Utracony";
        public const string Nowy = "Nowy";
        /// <summary>Brak etykiety (nieznany segment lub status).</summary>
        public const string Brak = "—";

        /// <summary>
        /// Display text describing how each label is assigned; it is not used by the lookups below.
        /// </summary>
        public const string Objasnienie =
            "Jedno słowo zamiast segmentu: VIP = Mistrzowie RFM (kupuje często i niedawno); " +
            "Aktywny = Lojalni RFM albo w rytmie zakupów (KH-04); Nowy = Obiecujący nowi (niedawno, jeszcze rzadko); " +
            "Spada = Wymagają uwagi lub Zagrożeni RFM albo spóźnienie ponad 2× rytm (KH-04); " +
            "Uśpiony = Uśpieni RFM (dawno nie kupował); Utracony = Straceni RFM albo spóźnienie ponad 4× rytm (KH-04).";

        /// <summary>
        /// Holds the six real labels; Brak is not among them.
        /// </summary>
        public static readonly string[] Wszystkie =
            { VIP, Aktywny, Spada, Uspiony, Utracony, Nowy };

        /// <summary>Segment RFM → etykieta; nieznany segment daje „—".</summary>
        public static readonly IReadOnlyDictionary<string, string> ZSegmentuRfm =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["1. Mistrzowie"] = VIP,
                ["2. Lojalni"] = Aktywny,
                ["3. Obiecujący nowi"] = Nowy,
                ["4. Wymagają uwagi"] = Spada,
                ["5. Zagrożeni"] = Spada,
                ["6. Uśpieni"] = Uspiony,
                ["7. Straceni"] = Utracony,
            };

        /// <summary>Status churn → etykieta.</summary>
        public static readonly IReadOnlyDictionary<string, string> ZeStatusuChurn =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["1. aktywny"] = Aktywny,
                ["2. zagrożony"] = Spada,
                ["3. utracony"] = Utracony,
            };

        /// <summary>
        /// The null check is needed because Dictionary.TryGetValue throws on a null key. Keys must
        /// match exactly, including the number prefix and case, so "1. mistrzowie" gives "—".
        /// </summary>
        public static string DlaSegmentuRfm(string segment) =>
            segment != null && ZSegmentuRfm.TryGetValue(segment, out var etykieta) ? etykieta : Brak;

        /// <summary>
        /// Behaves the same way for churn statuses; for example, "2. zagrożony" gives Spada.
        /// </summary>
        public static string DlaStatusuChurn(string status) =>
            status != null && ZeStatusuChurn.TryGetValue(status, out var etykieta) ? etykieta : Brak;
    }
}
