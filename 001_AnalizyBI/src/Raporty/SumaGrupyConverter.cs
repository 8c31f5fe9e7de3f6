using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Sumy wierszy grupy w nagłówku grupy tabeli (jak wiersz „Razem”, tylko dla tej grupy).
    /// Kolumny i tabelę ustawia ekran raportu przed zbudowaniem widoku.
    /// </summary>
    public class SumaGrupyConverter : IValueConverter
    {
        /// <summary>Ile sum mieści nagłówek grupy.</summary>
        private const int MaksSum = 6;

        public List<KolumnaWyniku> Kolumny { get; set; }
        public DataTable Tabela { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is CollectionViewGroup grupa) || Tabela == null || Kolumny == null) return "";
            return Siatka.TekstSum(Tabela, Kolumny, Wiersze(grupa).Select(r => r.Row), MaksSum);
        }

        private static IEnumerable<DataRowView> Wiersze(CollectionViewGroup g)
        {
            foreach (var item in g.Items)
            {
                if (item is CollectionViewGroup podgrupa)
                    foreach (var w in Wiersze(podgrupa)) yield return w;
                else if (item is DataRowView r)
                    yield return r;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}
