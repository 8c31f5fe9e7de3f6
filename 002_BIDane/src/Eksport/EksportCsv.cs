using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BI.Dane.Raporty;

namespace BI.Dane.Eksport
{
    /// <summary>
    /// Wynik raportu jako tekst: plik CSV i tekst do schowka (wklejany w Excelu).
    /// Widoczne kolumny w kolejności wyniku, nagłówki, wiersze i wiersz „Razem” tam, gdzie kolumna się sumuje.
    /// </summary>
    public static class EksportCsv
    {
        /// <summary>Etykieta wiersza sum w pierwszej kolumnie bez sumy.</summary>
        internal const string Razem = "Razem";

        /// <param name="wiersze">wiersze do zapisu; null = wszystkie wiersze tabeli</param>
        public static void Zapisz(string sciezka, WynikRaportu wynik, IEnumerable<DataRow> wiersze = null)
        {
            // Separator listy z ustawień regionalnych — ten sam, którego Excel użyje przy otwarciu pliku
            // (w polskich ustawieniach średnik, bo przecinek jest separatorem dziesiętnym).
            var kultura = CultureInfo.CurrentCulture;
            string sep = kultura.TextInfo.ListSeparator;
            var sb = new StringBuilder();
            foreach (var linia in Komorki(wynik, wiersze, kultura))
                sb.Append(string.Join(sep, linia.Select(k => Cytuj(k, sep)))).Append("\r\n");
            // BOM, żeby Excel rozpoznał UTF-8 i nie zepsuł polskich znaków.
            File.WriteAllText(sciezka, sb.ToString(), new UTF8Encoding(true));
        }

        /// <summary>Tekst rozdzielany tabulatorami, z wierszem nagłówków — do wklejenia w arkusz.</summary>
        public static string DoSchowka(WynikRaportu wynik)
        {
            var sb = new StringBuilder();
            foreach (var linia in Komorki(wynik, null, CultureInfo.CurrentCulture))
                sb.Append(string.Join("\t", linia.Select(k => k.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ')))).Append("\r\n");
            return sb.ToString();
        }

        /// <summary>Nagłówki, wiersze i ewentualny wiersz sum jako teksty komórek.</summary>
        private static IEnumerable<string[]> Komorki(WynikRaportu wynik, IEnumerable<DataRow> wiersze, CultureInfo kultura)
        {
            var kolumny = Widoczne(wynik);
            var lista = Wiersze(wynik, wiersze);
            yield return kolumny.Select(k => k.Naglowek ?? k.Nazwa).ToArray();
            foreach (var r in lista)
                yield return kolumny.Select(k => Tekst(r[k.Nazwa], k.Format, kultura)).ToArray();
            var sumy = Sumy(wynik, kolumny, lista);
            if (sumy != null)
                yield return sumy.Select((s, i) => s is string t ? t : Tekst(s, kolumny[i].Format, kultura)).ToArray();
        }

        /// <summary>Kolumny do eksportu: opisane w wyniku, obecne w tabeli i nieukryte.</summary>
        internal static List<KolumnaWyniku> Widoczne(WynikRaportu wynik) =>
            wynik.Kolumny.Where(k => !k.Ukryta && wynik.Tabela.Columns.Contains(k.Nazwa)).ToList();

        internal static List<DataRow> Wiersze(WynikRaportu wynik, IEnumerable<DataRow> wiersze) =>
            (wiersze ?? wynik.Tabela.Rows.Cast<DataRow>()).ToList();

        /// <summary>
        /// Wartości wiersza sum dla kolumn (null = pusta komórka), z „Razem” w pierwszej kolumnie bez sumy.
        /// null, gdy nie ma wierszy albo żadna kolumna się nie sumuje — pusta tabela nie dostaje wiersza zer.
        /// </summary>
        internal static object[] Sumy(WynikRaportu wynik, List<KolumnaWyniku> kolumny, List<DataRow> wiersze)
        {
            if (wiersze.Count == 0) return null;
            var sumy = kolumny.Select(k => Suma(wynik.Tabela, k, wiersze)).ToArray();
            if (sumy.All(s => s == null)) return null;
            int wolna = Array.IndexOf(sumy, null);
            if (wolna >= 0) sumy[wolna] = Razem;
            return sumy;
        }

        private static object Suma(DataTable tab, KolumnaWyniku k, List<DataRow> wiersze)
        {
            var wartosci = wiersze.Select(r => r[k.Nazwa]).Where(v => v != null && v != DBNull.Value).ToList();
            switch (k.Sumowanie)
            {
                case ESumowanie.Suma:
                case ESumowanie.Unikalna:
                    return SumaKolumny(wiersze, k.Nazwa);
                case ESumowanie.Max:
                    return wartosci.Count > 0 ? wartosci.Cast<IComparable>().Max() : null;
                case ESumowanie.Min:
                    return wartosci.Count > 0 ? wartosci.Cast<IComparable>().Min() : null;
                case ESumowanie.Przelicz:
                    // Suma z sum licznika i mianownika, nigdy z dodawania procentów wierszy.
                    if (k.LicznikId == null || k.MianownikId == null
                        || !tab.Columns.Contains(k.LicznikId) || !tab.Columns.Contains(k.MianownikId)) return null;
                    decimal l = SumaKolumny(wiersze, k.LicznikId), m = SumaKolumny(wiersze, k.MianownikId);
                    if (m == 0) return null;
                    return l / m * (k.Format == EFormat.Procent ? 100 : 1);
                default:
                    return null;
            }
        }

        private static decimal SumaKolumny(List<DataRow> wiersze, string kolumna) =>
            wiersze.Select(r => r[kolumna]).Where(Liczba).Sum(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture));

        internal static bool Liczba(object v) =>
            v is decimal || v is double || v is float || v is int || v is long || v is short || v is byte;

        /// <summary>Tekst komórki: liczby bez separatora tysięcy, daty jako rrrr-mm-dd.</summary>
        internal static string Tekst(object v, EFormat format, CultureInfo kultura)
        {
            if (v == null || v == DBNull.Value) return "";
            if (v is DateTime d)
                return d.ToString(d.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (Liczba(v))
                return ((IFormattable)v).ToString(format == EFormat.Kwota ? "0.00" : "0.##########", kultura);
            return Convert.ToString(v, kultura);
        }

        private static string Cytuj(string tekst, string sep)
        {
            if (tekst.Contains(sep) || tekst.Contains('"') || tekst.Contains('\r') || tekst.Contains('\n'))
                return "\"" + tekst.Replace("\"", "\"\"") + "\"";
            return tekst;
        }
    }
}
