using System.Data;
using BI.Dane;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Ograniczenia wersji demo: prawdziwe są tylko pierwsze trzy wiersze wyniku, w dalszych teksty
    /// zastępuje napis „demo”. Dotyczy wersji demo i raportów z pakietu All Inclusive bez tego pakietu.
    /// </summary>
    public static class Demo
    {
        /// <summary>Ile pierwszych wierszy zostaje prawdziwych.</summary>
        public const int PrawdziweWiersze = 3;

        public const string Napis = "demo";

        /// <summary>Program działa w wersji demo (brak ważnej licencji).</summary>
        public static bool Aktywne => UstawieniaGlobalne.Demo;

        /// <summary>Czy ograniczenia obowiązują dla tego raportu.</summary>
        public static bool AktywneDla(DefinicjaRaportu def)
        {
            return Aktywne || (def != null && def.WymagaAllInclusive && !UstawieniaGlobalne.AllInclusive);
        }

        /// <summary>Krótki powód ograniczeń dla raportu.</summary>
        public static string Powod(DefinicjaRaportu def)
        {
            return Aktywne ? "Wersja demo" : "Raport z pakietu All Inclusive";
        }

        /// <summary>
        /// Zastępuje teksty od czwartego wiersza napisem „demo”; liczby zostają (sumy są prawdziwe).
        /// Nic nie robi, gdy ograniczenia nie obowiązują. Bez definicji (kafle pulpitu) liczy się tylko wersja demo.
        /// </summary>
        public static void Zastosuj(WynikRaportu wynik, DefinicjaRaportu def = null)
        {
            if (!AktywneDla(def) || wynik == null || wynik.Tabela == null)
                return;
            DataTable t = wynik.Tabela;
            foreach (DataColumn kol in t.Columns)
            {
                if (kol.DataType != typeof(string)) continue;
                // Kolumna z bazy może być tylko do odczytu albo krótsza niż napis.
                kol.ReadOnly = false;
                if (kol.MaxLength >= 0 && kol.MaxLength < Napis.Length) kol.MaxLength = -1;
                for (int i = PrawdziweWiersze; i < t.Rows.Count; i++)
                    t.Rows[i][kol] = Napis;
            }
        }
    }
}
