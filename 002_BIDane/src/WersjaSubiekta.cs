// Od jakiej wersji Subiekta GT program liczy raporty prawidłowo.

using System;
using System.Text.RegularExpressions;

namespace BI.Dane
{
    /// <summary>
    /// Minimalna wersja Subiekta GT, dla której program liczy raporty prawidłowo, oraz porównywanie
    /// wersji zapisanych w postaci takiej jak „1.92.11 SP1 HF1” czy „1.89”.
    /// </summary>
    public static class WersjaSubiekta
    {
        /// <summary>Najniższa obsługiwana wersja Subiekta GT — „1.89”.</summary>
        public const string Minimum = "1.89";

        /// <summary>
        /// The pattern is anchored only at the start, so trailing text is ignored: "1.92.11 SP1
        /// HF1" gives 1, 92, 0, 0, because after "92" the pattern looks for SP right away and the
        /// ".11" stops that. "1.92 SP2 HF1" gives 1, 92, 2, 1.
        /// </summary>
        private static readonly Regex Wzor = new Regex(
            @"^\s*(\d+)\.(\d+)(?:\s*SP\s*(\d+))?(?:\s*HF\s*(\d+))?",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>Wersja jako cztery liczby: główna, podrzędna, SP i HF; brakujące miejsca to zera; <c>null</c>, gdy nieczytelna.</summary>
        public static int[] Rozloz(string wersja)
        {
            if (string.IsNullOrWhiteSpace(wersja)) return null;
            Match m = Wzor.Match(wersja);
            if (!m.Success) return null;
            var cyfry = new int[4];
            // Group i+1 maps to array slot i; an unmatched SP or HF group becomes 0, so "1.89" and
            // "1.89 SP0" compare as equal.
            for (int i = 0; i < 4; i++)
                cyfry[i] = m.Groups[i + 1].Success
                    ? int.Parse(m.Groups[i + 1].Value, System.Globalization.CultureInfo.InvariantCulture)
                    : 0;
            return cyfry;
        }

        /// <summary>Porządek dodatni, gdy <paramref name="a"/> jest nowsza; zero, gdy to ta sama wersja.</summary>
        public static int Porownaj(string a, string b)
        {
            int[] u = Rozloz(a), v = Rozloz(b);
            // Throws for an unreadable version; Ocen checks readability first, so it never reaches
            // this throw.
            if (u == null || v == null)
                throw new ArgumentException("Wersja nieczytelna: „" +
                    (u == null ? a : b) + "”.");
            for (int i = 0; i < 4; i++)
                if (u[i] != v[i]) return u[i].CompareTo(v[i]);
            return 0;
        }

        /// <summary>Jak wypada dana wersja wobec najniższej obsługiwanej; <c>Nieznana</c>, gdy brak wersji.</summary>
        public static EStanWersji Ocen(string wersja)
        {
            if (Rozloz(wersja) == null) return EStanWersji.Nieznana;
            // Anything equal to or newer than Minimum is Zgodna; for example "1.88 SP5" is Starsza
            // and "1.89" is Zgodna.
            return Porownaj(wersja, Minimum) < 0 ? EStanWersji.Starsza : EStanWersji.Zgodna;
        }

        /// <summary>Komunikat do okna, gdy wersja nie daje pewności; <c>null</c>, gdy jest zgodna.</summary>
        public static string Komunikat(string wersja)
        {
            switch (Ocen(wersja))
            {
                case EStanWersji.Starsza:
                    // wersja is non-null here, because Starsza is only returned for a string that
                    // parsed.
                    return "Program jest zgodny z Subiektem GT od wersji 1.89. Wykryto wersję " +
                           wersja.Trim() + " — raporty mogą liczyć błędnie. Zaktualizuj Subiekta.";
                case EStanWersji.Nieznana:
                    return "Nie udało się ustalić wersji Subiekta GT w tej bazie (brak właściwości „nwer”). " +
                           "Program jest zgodny z Subiektem GT od wersji 1.89 — jeśli masz starszą, " +
                           "raporty mogą liczyć błędnie.";
                default:
                    return null;
            }
        }
    }
}
