using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using BI.Dane.Raporty;
using ClosedXML.Excel;

namespace BI.Dane.Eksport
{
    /// <summary>
    /// Wynik raportu jako skoroszyt .xlsx: tytuł i podtytuł nad tabelą, nagłówki, wiersze i wiersz sum.
    /// Liczby i daty trafiają do komórek jako liczby i daty, z formatem kolumny.
    /// </summary>
    public static class EksportExcel
    {
        /// <summary>Wiersz nagłówków: pod tytułem, podtytułem i pustą linią.</summary>
        private const int WierszNaglowka = 4;

        /// <summary>Szerokości kolumn liczone z tylu wierszy — przy dużych tabelach pełny pomiar trwa zbyt długo.</summary>
        private const int WierszyDoSzerokosci = 500;

        /// <param name="wiersze">wiersze do zapisu; null = wszystkie wiersze tabeli</param>
        public static void Zapisz(string sciezka, string tytul, string podtytul, WynikRaportu wynik, IEnumerable<DataRow> wiersze = null)
        {
            var kolumny = EksportCsv.Widoczne(wynik);
            var lista = EksportCsv.Wiersze(wynik, wiersze);

            using (var wb = new XLWorkbook())
            {
                var ws = wb.Worksheets.Add("Raport");
                ws.Cell(1, 1).Value = tytul ?? "";
                ws.Cell(1, 1).Style.Font.Bold = true;
                ws.Cell(1, 1).Style.Font.FontSize = 14;
                ws.Cell(2, 1).Value = podtytul ?? "";
                ws.Cell(2, 1).Style.Font.FontColor = XLColor.Gray;

                for (int c = 0; c < kolumny.Count; c++)
                {
                    var kom = ws.Cell(WierszNaglowka, c + 1);
                    kom.Value = kolumny[c].Naglowek ?? kolumny[c].Nazwa;
                    kom.Style.Font.Bold = true;
                    kom.Style.Fill.BackgroundColor = XLColor.FromArgb(0xDD, 0xEB, 0xF7);
                    ws.Column(c + 1).Style.NumberFormat.Format = FormatLiczby(kolumny[c].Format);
                }

                int w = WierszNaglowka;
                foreach (var r in lista)
                {
                    w++;
                    for (int c = 0; c < kolumny.Count; c++)
                        Ustaw(ws.Cell(w, c + 1), r[kolumny[c].Nazwa]);
                }

                var sumy = EksportCsv.Sumy(wynik, kolumny, lista);
                if (sumy != null)
                {
                    w++;
                    for (int c = 0; c < kolumny.Count; c++)
                        Ustaw(ws.Cell(w, c + 1), sumy[c]);
                    ws.Row(w).Style.Font.Bold = true;
                    ws.Range(w, 1, w, Math.Max(1, kolumny.Count)).Style.Border.TopBorder = XLBorderStyleValues.Thin;
                }

                ws.SheetView.FreezeRows(WierszNaglowka);
                if (kolumny.Count > 0)
                    ws.Columns(1, kolumny.Count).AdjustToContents(WierszNaglowka, Math.Min(w, WierszNaglowka + WierszyDoSzerokosci));
                wb.SaveAs(sciezka);
            }
        }

        private static void Ustaw(IXLCell kom, object v)
        {
            if (v == null || v == DBNull.Value) return;
            if (v is DateTime d)
            {
                kom.Value = d;
                // Data bez godziny — sama data; format kolumny liczbowej nie pasuje do daty.
                kom.Style.NumberFormat.Format = d.TimeOfDay == TimeSpan.Zero ? "yyyy-mm-dd" : "yyyy-mm-dd hh:mm";
            }
            else if (EksportCsv.Liczba(v)) kom.Value = Convert.ToDouble(v, CultureInfo.InvariantCulture);
            else if (v is bool b) kom.Value = b;
            else kom.Value = Convert.ToString(v, CultureInfo.CurrentCulture);
        }

        /// <summary>Format liczb kolumny; procenty są w wyniku liczbą procent (12,5 = 12,5 %), nie ułamkiem.</summary>
        private static string FormatLiczby(EFormat f)
        {
            switch (f)
            {
                case EFormat.Kwota:   return "#,##0.00";
                case EFormat.Procent: return "0.0\" %\"";
                case EFormat.Dni:     return "0";
                case EFormat.Data:    return "yyyy-mm-dd";
                default:              return "General";
            }
        }
    }
}
