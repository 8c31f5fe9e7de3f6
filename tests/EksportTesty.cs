/*
 * Tests exporting one report result to an .xlsx workbook, a CSV file and clipboard text, all built
 * from the same Wynik fixture. The workbook test reopens the saved file with ClosedXML and checks
 * the title, the subtitle, the headers, the data rows and the totals row by cell position. The CSV
 * test parses the file with Komorki and requires the same cells as the tab-split clipboard text.
 * Each test writes to a GUID-named temp file and deletes it in finally, even when an assertion
 * fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using BI.Dane.Eksport;
using BI.Dane.Raporty;
using ClosedXML.Excel;
using Xunit;

namespace BI.Testy
{
    /// <summary>Eksport wyniku raportu: skoroszyt, CSV i schowek.</summary>
    public class EksportTesty
    {
        /// <summary>Dwa wiersze: ukryty klucz, etykieta, data, kwoty i marża % liczona w sumie z sum.</summary>
        private static WynikRaportu Wynik()
        {
            var t = new DataTable();
            // kontrahent_k is marked Ukryta in the column list, so every export must drop it: five
            // visible columns, with Kontrahent moved to the first position.
            t.Columns.Add("kontrahent_k", typeof(int));
            t.Columns.Add("kontrahent", typeof(string));
            t.Columns.Add("ostatni", typeof(DateTime));
            t.Columns.Add("netto", typeof(decimal));
            t.Columns.Add("marza", typeof(decimal));
            t.Columns.Add("marza_proc", typeof(decimal));
            // The first label holds a comma, doubled quotes and a semicolon, so the CSV writer has
            // to quote it whichever list separator the culture uses. Per row, marza_proc is 25/100
            // and 150/300, which gives 25 and 50.
            t.Rows.Add(7, "Alfa, \"sp\"; k", new DateTime(2026, 6, 1), 100m, 25m, 25m);
            t.Rows.Add(8, "Beta", new DateTime(2026, 6, 19), 300m, 150m, 50m);
            // marza_proc uses Przelicz with marza over netto, so its total is recomputed from the
            // column sums: 175 / 400 gives 43.75 %, not the 37.5 average of the row values 25 and
            // 50.
            return new WynikRaportu
            {
                Tabela = t,
                Kolumny = new List<KolumnaWyniku>
                {
                    new KolumnaWyniku { Nazwa = "kontrahent_k", Naglowek = "Id", Ukryta = true, Wymiar = true },
                    new KolumnaWyniku { Nazwa = "kontrahent", Naglowek = "Kontrahent", Wymiar = true },
                    new KolumnaWyniku { Nazwa = "ostatni", Naglowek = "Ostatni zakup", Format = EFormat.Data, Sumowanie = ESumowanie.Max },
                    new KolumnaWyniku { Nazwa = "netto", Naglowek = "Netto", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma },
                    new KolumnaWyniku { Nazwa = "marza", Naglowek = "Marża", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma },
                    new KolumnaWyniku { Nazwa = "marza_proc", Naglowek = "Marża %", Format = EFormat.Procent, Sumowanie = ESumowanie.Przelicz, LicznikId = "marza", MianownikId = "netto" }
                }
            };
        }

        [Fact]
        public void SkoroszytMaTytulNaglowkiWierszeISumy()
        {
            // A fresh GUID name stops parallel runs from sharing the file.
            string plik = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            try
            {
                EksportExcel.Zapisz(plik, "KH-01 · Ranking", "Okres: czerwiec", Wynik(), null);
                using var wb = new XLWorkbook(plik);
                // Layout checked below: title in row 1, subtitle in row 2, headers in row 4, the
                // two data rows in rows 5 and 6, totals in row 7 and nothing in row 8.
                var ws = wb.Worksheet(1);
                Assert.Equal("KH-01 · Ranking", ws.Cell(1, 1).GetString());
                Assert.Equal("Okres: czerwiec", ws.Cell(2, 1).GetString());
                Assert.Equal(new[] { "Kontrahent", "Ostatni zakup", "Netto", "Marża", "Marża %" },
                    Enumerable.Range(1, 5).Select(c => ws.Cell(4, c).GetString()));
                Assert.True(ws.Cell(4, 6).IsEmpty());
                // The date sits in column 2 because the hidden key column is gone and Kontrahent
                // takes column 1.
                Assert.Equal(new DateTime(2026, 6, 1), ws.Cell(5, 2).GetDateTime());
                Assert.Equal(300, ws.Cell(6, 3).GetDouble());
                // Suma: Razem, najpóźniejsza data, sumy kwot, marża % z sum (175 / 400), nie z wierszy.
                Assert.Equal("Razem", ws.Cell(7, 1).GetString());
                // Max summing puts the later of the two row dates in the totals row.
                Assert.Equal(new DateTime(2026, 6, 19), ws.Cell(7, 2).GetDateTime());
                Assert.Equal(400, ws.Cell(7, 3).GetDouble());
                Assert.Equal(175, ws.Cell(7, 4).GetDouble());
                // Compared to six decimal places because the cell is read back as a double.
                Assert.Equal(43.75, ws.Cell(7, 5).GetDouble(), 6);
                Assert.True(ws.Cell(8, 1).IsEmpty());
            }
            finally { File.Delete(plik); }
        }

        [Fact]
        public void CsvISchowekMajaTeSameKomorki()
        {
            string plik = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            try
            {
                var wynik = Wynik();
                EksportCsv.Zapisz(plik, wynik);
                // The CSV separator follows the current culture's list separator, so the parser is
                // given that same separator and not a fixed comma.
                string sep = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                var csv = File.ReadAllLines(plik).Select(l => Komorki(l, sep)).ToList();
                // Clipboard rows end in CRLF and cells are tab-separated; RemoveEmptyEntries drops
                // any empty piece, such as the one after a final line break.
                var schowek = EksportCsv.DoSchowka(wynik).Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Split('\t')).ToList();

                // Four lines: the header, two data rows and the totals row.
                Assert.Equal(4, csv.Count);
                Assert.Equal(csv, schowek);
                Assert.Equal(new[] { "Kontrahent", "Ostatni zakup", "Netto", "Marża", "Marża %" }, csv[0]);
                Assert.Equal("Alfa, \"sp\"; k", csv[1][0]);
                Assert.Equal("2026-06-01", csv[1][1]);
                // Amounts are expected as the current culture formats them with two decimals and
                // the percentage as plain decimal text, so the test holds on any machine's decimal
                // separator.
                Assert.Equal(new[] { "Razem", "2026-06-19", 400m.ToString("0.00"), 175m.ToString("0.00"), 43.75m.ToString() }, csv[3]);
            }
            finally { File.Delete(plik); }
        }

        /// <summary>Linia CSV na komórki (pola w cudzysłowie z podwojonym cudzysłowem).</summary>
        private static string[] Komorki(string linia, string sep)
        {
            var wynik = new List<string>();
            var sb = new System.Text.StringBuilder();
            // wCudz is true inside a quoted field, where separators are kept as text. With
            // separator ';' the line "a;b";c gives the cells a;b and c.
            bool wCudz = false;
            for (int i = 0; i < linia.Length; i++)
            {
                if (wCudz)
                {
                    // Inside quotes, a doubled quote adds one quote and skips its twin; a lone
                    // quote closes the field.
                    if (linia[i] != '"') sb.Append(linia[i]);
                    else if (i + 1 < linia.Length && linia[i + 1] == '"') { sb.Append('"'); i++; }
                    else wCudz = false;
                }
                else if (linia[i] == '"') wCudz = true;
                else if (string.CompareOrdinal(linia, i, sep, 0, sep.Length) == 0) { wynik.Add(sb.ToString()); sb.Clear(); i += sep.Length - 1; }
                else sb.Append(linia[i]);
            }
            // The last cell has no separator after it, so it is added after the loop; an empty
            // line therefore gives one empty cell.
            wynik.Add(sb.ToString());
            return wynik.ToArray();
        }
    }
}
