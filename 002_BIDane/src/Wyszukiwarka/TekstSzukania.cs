using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BI.Dane.Wyszukiwarka
{
    /// <summary>
    /// Tekst wyszukiwarki: forma do szukania (małe litery, bez polskich znaków — tak, jak zapisane są
    /// <see cref="SlownikWyszukiwarki.Pomijane"/>), podział na słowa i rdzeń słowa.
    /// </summary>
    public static class TekstSzukania
    {
        /// <summary>Rdzeń nie jest krótszy — „cena”, „ceny”, „cen” dają „cen”, ale „kpi” zostaje sobą.</summary>
        private const int MinRdzen = 3;

        /// <summary>
        /// Końcówki fleksyjne (bez polskich znaków), od najdłuższej: odcinana jest pierwsza pasująca.
        /// Proste cięcie końcówek, bez słownika — wystarcza, by „klientach”, „klienta” i „klientów” miały wspólny rdzeń.
        /// </summary>
        private static readonly string[] Koncowki = new[]
        {
            "owaniami", "owaniach", "owanie", "owania", "owaniu", "eniami", "eniach", "aniami", "aniach",
            "ienia", "ienie", "ieniu", "ionych", "iony", "iona", "ione", "ien",
            "enia", "enie", "eniu", "ania", "anie", "aniu", "owac", "owal", "owie", "owych", "owego",
            "owemu", "owymi", "owej", "owym", "owa", "owe", "owy", "owi", "ami", "ach", "ego", "emu",
            "ymi", "imi", "ych", "ich", "ila", "ilo", "ili", "ala", "alo", "ali", "one", "ona", "ony",
            "ow", "om", "em", "ie", "ia", "iu", "ej", "ym", "im", "ic", "yc", "ac", "ec", "il", "yl", "al",
            "a", "e", "i", "o", "u", "y"
        }.OrderByDescending(k => k.Length).ToArray();

        private static readonly Regex WzorSlowa = new Regex(@"[\p{L}\p{N}]+(?:-[\p{L}\p{N}]+)*", RegexOptions.Compiled);

        /// <summary>Małe litery bez znaków diakrytycznych: „Zapłacił” → „zaplacil”, „TOW-04” → „tow-04”.</summary>
        public static string Normalizuj(string tekst)
        {
            if (string.IsNullOrEmpty(tekst)) return "";
            string rozlozony = tekst.ToLowerInvariant().Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(rozlozony.Length);
            foreach (char c in rozlozony)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                // „ł” nie rozkłada się na literę i znak — trzeba ją zamienić wprost.
                sb.Append(c == 'ł' ? 'l' : c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>Słowa tekstu bez słów funkcyjnych; łącznik zostaje w słowie („tow-04”, „e-mail”).</summary>
        public static List<Slowo> Slowa(string tekst)
        {
            var wynik = new List<Slowo>();
            if (string.IsNullOrEmpty(tekst)) return wynik;
            foreach (Match m in WzorSlowa.Matches(tekst))
            {
                string norm = Normalizuj(m.Value);
                if (!SlownikWyszukiwarki.Pomijane.Contains(norm))
                    wynik.Add(new Slowo(m.Value, norm));
            }
            return wynik;
        }

        /// <summary>Rdzeń słowa w formie do szukania: forma bez końcówki fleksyjnej.</summary>
        public static string Rdzen(string norm)
        {
            if (string.IsNullOrEmpty(norm)) return "";
            foreach (var k in Koncowki)
                if (norm.Length - k.Length >= MinRdzen && norm.EndsWith(k, StringComparison.Ordinal))
                    return norm.Substring(0, norm.Length - k.Length);
            return norm;
        }
    }
}
