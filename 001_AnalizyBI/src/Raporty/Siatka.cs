using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Tabela wyniku raportu (DataGrid): kolumny z formatem, widok z grupami, sortowanie i tekst sum.
    /// </summary>
    public static class Siatka
    {
        /// <summary>
        /// Sortuje widok tabeli po klikniętej kolumnie (najpierw rosnąco, potem malejąco). Grupy widoku
        /// zostają. Gdy kolumny nie da się posortować, kierunek jest zdejmowany, a opis trafia do
        /// <paramref name="ostrzezenie"/>.
        /// </summary>
        public static void Sortuj(DataGrid grid, DataGridSortingEventArgs e, Action<string> ostrzezenie)
        {
            e.Handled = true;
            var kolumna = e.Column;
            string nazwa = kolumna.SortMemberPath;
            string naglowek = Convert.ToString((kolumna.Header as TextBlock)?.Text ?? kolumna.Header, CultureInfo.CurrentCulture);
            var widok = grid.Items;
            if (string.IsNullOrEmpty(nazwa) || !widok.CanSort)
            {
                ostrzezenie?.Invoke("Sortowanie: kolumna „" + naglowek + "” nie daje się sortować.");
                return;
            }
            var kierunek = kolumna.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            try
            {
                using (widok.DeferRefresh())
                {
                    widok.SortDescriptions.Clear();
                    widok.SortDescriptions.Add(new SortDescription(nazwa, kierunek));
                }
            }
            catch (Exception ex)
            {
                // np. kolumna z wartościami różnych typów — tabela wraca do kolejności z raportu
                try { widok.SortDescriptions.Clear(); } catch { }
                kolumna.SortDirection = null;
                ostrzezenie?.Invoke("Sortowanie po kolumnie „" + naglowek + "” nieudane: " + ex.Message);
                return;
            }
            foreach (var k in grid.Columns)
                if (k != kolumna) k.SortDirection = null;
            kolumna.SortDirection = kierunek;
        }

        /// <summary>
        /// Sumy kolumn wartości dla podanych wierszy, np. „Netto: 1 234,50  ·  Marża %: 21,3 %”.
        /// Każda kolumna według swojego <see cref="ESumowanie"/>; <paramref name="maks"/> &gt; 0 ogranicza liczbę pozycji.
        /// </summary>
        public static string TekstSum(DataTable t, List<KolumnaWyniku> kolumny, IEnumerable<DataRow> wiersze, int maks = 0)
        {
            if (t == null || kolumny == null) return "";
            var lista = wiersze.ToList();
            var czesci = new List<string>();
            foreach (var k in kolumny)
            {
                if (maks > 0 && czesci.Count >= maks) break;
                if (k.Ukryta || k.Wymiar || k.Sumowanie == ESumowanie.Brak || !t.Columns.Contains(k.Nazwa)) continue;
                decimal? suma = Suma(t, k, lista);
                if (suma.HasValue) czesci.Add((k.Naglowek ?? k.Nazwa) + ": " + Sformatuj(suma.Value, k.Format));
            }
            return string.Join("  ·  ", czesci);
        }

        private static decimal? Suma(DataTable t, KolumnaWyniku k, List<DataRow> wiersze)
        {
            try
            {
                switch (k.Sumowanie)
                {
                    case ESumowanie.Max:
                    case ESumowanie.Min:
                        var wartosci = wiersze.Select(r => r[k.Nazwa]).Where(v => v != DBNull.Value).Select(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture)).ToList();
                        if (wartosci.Count == 0) return null;
                        return k.Sumowanie == ESumowanie.Max ? wartosci.Max() : wartosci.Min();
                    case ESumowanie.Przelicz:
                        // suma(licznik) / suma(mianownik), a nie suma wartości wierszy; dla procentów × 100
                        if (k.LicznikId == null || k.MianownikId == null || !t.Columns.Contains(k.LicznikId) || !t.Columns.Contains(k.MianownikId)) return null;
                        decimal mianownik = SumaKolumny(k.MianownikId, wiersze);
                        if (mianownik == 0) return null;
                        return SumaKolumny(k.LicznikId, wiersze) / mianownik * (k.Format == EFormat.Procent ? 100m : 1m);
                    default:
                        return SumaKolumny(k.Nazwa, wiersze);
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return null; // kolumna nie jest liczbowa
            }
        }

        private static decimal SumaKolumny(string nazwa, List<DataRow> wiersze) =>
            wiersze.Select(r => r[nazwa]).Where(v => v != DBNull.Value).Sum(v => Convert.ToDecimal(v, CultureInfo.InvariantCulture));

        /// <summary>
        /// Kolumny tabeli z opisu wyniku: nagłówek, wartość sformatowana według <see cref="EFormat"/>,
        /// liczby wyrównane do prawej; kolumny ukryte pomijane.
        /// </summary>
        public static void ZbudujKolumny(DataGrid grid, WynikRaportu w, Style komorkaLiczba, Style naglowekLiczba = null)
        {
            grid.Columns.Clear();
            foreach (var k in w.Kolumny)
            {
                if (k.Ukryta || !w.Tabela.Columns.Contains(k.Nazwa)) continue;
                bool liczba = k.Format != EFormat.Tekst && k.Format != EFormat.Data && !k.Wymiar;
                var kol = new DataGridTextColumn
                {
                    Header = string.IsNullOrEmpty(k.Opis) ? (object)(k.Naglowek ?? k.Nazwa) : new TextBlock { Text = k.Naglowek ?? k.Nazwa, ToolTip = k.Opis },
                    // cały wiersz do konwertera — nazwa kolumny nie musi być poprawną ścieżką wiązania
                    Binding = new Binding { Mode = BindingMode.OneWay, Converter = new KonwerterKomorki(k) },
                    SortMemberPath = k.Nazwa
                };
                if (liczba)
                {
                    kol.ElementStyle = komorkaLiczba;
                    if (naglowekLiczba != null) kol.HeaderStyle = naglowekLiczba;
                }
                grid.Columns.Add(kol);
            }
        }

        /// <summary>
        /// Widok wierszy wyniku dla tabeli; z grupowaniem po kolumnach wymiarów. Raport analityczny
        /// zostawia ostatni wymiar jako wiersze (3 wymiary = 2 poziomy grup), rejestr grupuje od pierwszego
        /// (3 wymiary = 3 poziomy).
        /// </summary>
        public static IEnumerable ZbudujWidok(WynikRaportu w, bool grupuj, bool rejestr)
        {
            var widok = new BindingListCollectionView(new DataView(w.Tabela));
            if (grupuj)
            {
                int poziomy = rejestr ? w.KolumnyWymiarow.Count : w.KolumnyWymiarow.Count - 1;
                foreach (var k in w.KolumnyWymiarow.Take(poziomy))
                    widok.GroupDescriptions.Add(new GrupaKolumny(k));
            }
            return widok;
        }

        /// <summary>Wartość do pokazania według formatu; null i DBNull dają pusty tekst.</summary>
        public static string Sformatuj(object wartosc, EFormat format)
        {
            if (wartosc == null || wartosc == DBNull.Value) return "";
            var kultura = CultureInfo.CurrentCulture;
            if (wartosc is DateTime data) return data.ToString(data.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", kultura);
            if (format == EFormat.Tekst || format == EFormat.Data || !(wartosc is IConvertible) || wartosc is string || wartosc is bool)
                return Convert.ToString(wartosc, kultura);
            decimal d;
            try { d = Convert.ToDecimal(wartosc, CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return Convert.ToString(wartosc, kultura); }
            switch (format)
            {
                case EFormat.Kwota: return d.ToString("N2", kultura);
                case EFormat.Procent: return d.ToString("N1", kultura) + " %";
                case EFormat.Ilosc: return d.ToString("#,##0.###", kultura);
                case EFormat.Dni: return d.ToString("N0", kultura);
                default: return d.ToString(d == decimal.Truncate(d) ? "N0" : "#,##0.##", kultura);
            }
        }

        /// <summary>Tekst wartości kolumny; wymiar czasu (początek okresu) jako miesiąc, kwartał lub rok.</summary>
        internal static string Tekst(object wartosc, KolumnaWyniku k)
        {
            if (wartosc is DateTime d)
                switch (k.Granulacja)
                {
                    case EGranulacja.Miesiac: return d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                    case EGranulacja.Kwartal: return d.Year + " Q" + ((d.Month + 2) / 3);
                    case EGranulacja.Rok: return d.Year.ToString(CultureInfo.InvariantCulture);
                }
            return Sformatuj(wartosc, k.Format);
        }

        /// <summary>Komórka: wartość kolumny z wiersza, sformatowana.</summary>
        private sealed class KonwerterKomorki : IValueConverter
        {
            private readonly KolumnaWyniku _k;
            public KonwerterKomorki(KolumnaWyniku k) { _k = k; }

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
                value is DataRowView r && r.Row.Table.Columns.Contains(_k.Nazwa) ? Tekst(r[_k.Nazwa], _k) : "";

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }

        /// <summary>Grupa tabeli: wartość kolumny wymiaru w wierszu (pusta = „(brak)”).</summary>
        private sealed class GrupaKolumny : GroupDescription
        {
            private readonly KolumnaWyniku _k;
            public GrupaKolumny(KolumnaWyniku k) { _k = k; }

            public override object GroupNameFromItem(object item, int level, CultureInfo culture)
            {
                var v = item is DataRowView r ? r[_k.Nazwa] : null;
                var tekst = v == null || v == DBNull.Value ? "" : Tekst(v, _k);
                return tekst.Length == 0 ? "(brak)" : tekst;
            }
        }
    }
}
