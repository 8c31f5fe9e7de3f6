/*
 * Turns a report result table into LiveCharts series for either a cartesian chart or a pie chart.
 * Zbuduj is the entry point: it picks the measure columns through KolumnaMiary, shows one of the
 * two chart controls and hides the other, and cuts the row indices with LimitSlupkow. It then
 * builds point names with Etykiety and fills the series and axes for the chosen chart kind. The
 * returned Opis maps each chart point index back to a table row so a click can open details. Dbl,
 * Kompakt and Etykieciarz convert cell values and format axis labels, while Siatka.Sformatuj and
 * Siatka.Tekst supply the tooltip and label text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using BI.Dane;
using BI.Dane.Raporty;
using LiveChartsCore;
using LiveChartsCore.Kernel;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Wykres raportu z tabeli wyniku: słupki, linia, słupki poziome, koło, Pareto i punktowy.
    /// Punkty wykresu wskazują wiersze tabeli (<see cref="Opis.Wiersze"/>, <see cref="Punkt.Wiersz"/>) — kliknięcie otwiera szczegóły.
    /// </summary>
    public static class Wykres
    {
        /// <summary>Co narysowano.</summary>
        public class Opis
        {
            /// <summary>Wiersze tabeli narysowane każdy osobno.</summary>
            public int Pokazane { get; set; }
            /// <summary>Wiersze poza limitem: zsumowane w „pozostałe” (koło, Pareto) albo tylko w tabeli.</summary>
            public int Pozostale { get; set; }
            /// <summary>Indeks punktu wykresu → wiersz tabeli; null = zsumowane „pozostałe”.</summary>
            public List<int?> Wiersze { get; } = new List<int?>();
            /// <summary>Kolumna narysowanej miary (null, gdy nie było czego rysować).</summary>
            public string Miara { get; set; }
        }

        /// <summary>Punkt niosący numer wiersza tabeli (wycinek koła, punkt wykresu punktowego); -1 = „pozostałe”.</summary>
        public class Punkt
        {
            /// <summary>
            /// Row index in the result table; Zbuduj sets -1 only on the summed pie slice.
            /// </summary>
            public int Wiersz { get; set; }
            /// <summary>
            /// Point name from Etykiety, shown as the pie series name and in the scatter tooltip.
            /// </summary>
            public string Etykieta { get; set; }
            /// <summary>
            /// Read only by the scatter mapping; pie slices leave it at zero.
            /// </summary>
            public double X { get; set; }
            /// <summary>
            /// Pie slices map to (slice index, Y), and scatter points map to (X, Y).
            /// </summary>
            public double Y { get; set; }
        }

        /// <summary>
        /// Fill or stroke of the single measure series in column, row, line and scatter charts.
        /// </summary>
        private static readonly SKColor KolorGlowny = new SKColor(0x0D, 0x5D, 0x95);
        /// <summary>
        /// Stroke of the second-axis line, for the cumulative share or the margin.
        /// </summary>
        private static readonly SKColor KolorDrugi = new SKColor(0xF1, 0x93, 0x09);
        /// <summary>
        /// Fill of the summed "remaining" pie slice, so it stands apart from the palette colors.
        /// </summary>
        private static readonly SKColor KolorPozostale = new SKColor(0xAA, 0xAA, 0xAA);
        private static readonly SKColor KolorEtykiet = new SKColor(0x46, 0x46, 0x46);
        /// <summary>
        /// Pie slice colors, picked by slice index modulo the palette length. With the pie limit of
        /// 9, slices 0–8 use entries 0–8 and any tenth slice is the "remaining" one, so the modulo
        /// never wraps.
        /// </summary>
        private static readonly SKColor[] Paleta =
        {
            new SKColor(0x0D, 0x5D, 0x95), new SKColor(0xF1, 0x93, 0x09), new SKColor(0x1E, 0x7B, 0x34), new SKColor(0xC0, 0x39, 0x2B),
            new SKColor(0x6C, 0x3D, 0x91), new SKColor(0x16, 0x9F, 0xB0), new SKColor(0x8C, 0x5A, 0x2B), new SKColor(0xD8, 0x4C, 0x9A),
            new SKColor(0x5B, 0x8C, 0x1F), new SKColor(0x2C, 0x3E, 0x50)
        };
        /// <summary>
        /// Zbuduj appends the count of summed rows, e.g. "pozostałe (12)".
        /// </summary>
        private const string NazwaPozostale = "pozostałe";
        /// <summary>
        /// Height assumed for the row-bar limit while ActualHeight is still 0, before the chart is
        /// measured.
        /// </summary>
        private const double WysokoscDomyslna = 250;

        /// <summary>
        /// Rysuje miarę <paramref name="miara"/> dla wierszy <paramref name="wiersze"/> (null = wszystkie) w wykresie
        /// kartezjańskim albo kołowym i pokazuje właściwy z nich. <paramref name="miara2"/> (marża %) — druga seria na
        /// drugiej osi; w wykresie punktowym to oś Y.
        /// </summary>
        public static Opis Zbuduj(CartesianChart chart, PieChart pie, WynikRaportu wynik, EWykres rodzaj, string miara, string miara2, List<int> wiersze)
        {
            // Returned even when nothing is drawn; then Miara stays null and both counts stay 0.
            var opis = new Opis();
            var t = wynik.Tabela;
            var kol = KolumnaMiary(wynik, miara);
            var kol2 = miara2 != null && t.Columns.Contains(miara2) ? (wynik.Kolumna(miara2) ?? new KolumnaWyniku { Nazwa = miara2, Naglowek = miara2, Format = EFormat.Procent }) : null;
            // A second measure equal to the main one is dropped, so a scatter request with the
            // same column twice falls back to bars on the next line.
            if (kol2 != null && kol != null && kol2.Nazwa == kol.Nazwa) kol2 = null;
            // punktowy (obrót × marża %) bez drugiej miary nie ma osi Y — rysowane są słupki
            if (rodzaj == EWykres.Punktowy && kol2 == null) rodzaj = EWykres.Slupkowy;

            // The visibility switch and the clearing of both series run before any early return,
            // so no series from an earlier report stays on screen.
            bool kolo = rodzaj == EWykres.Kolowy;
            pie.Visibility = kolo ? Visibility.Visible : Visibility.Collapsed;
            chart.Visibility = kolo ? Visibility.Collapsed : Visibility.Visible;
            chart.Series = new ISeries[0];
            pie.Series = new ISeries[0];

            // Out-of-range indices are skipped without notice; duplicates and caller order are
            // kept.
            var indeksy = (wiersze ?? Enumerable.Range(0, t.Rows.Count)).Where(i => i >= 0 && i < t.Rows.Count).ToList();
            if (kol == null || indeksy.Count == 0) return opis;
            opis.Miara = kol.Nazwa;

            // ActualHeight matters only for horizontal bars; the other kinds use fixed limits.
            int limit = LimitSlupkow(rodzaj, chart.ActualHeight);
            var pokazane = indeksy.Take(limit).ToList();
            var reszta = indeksy.Skip(limit).ToList();
            opis.Pokazane = pokazane.Count;
            opis.Pozostale = reszta.Count;
            // Only pie and Pareto add a summed point. Example: a pie with 14 rows gives 9 slices
            // plus one "remaining" slice worth the sum of the other 5, and Wiersze holds 10
            // entries with null last.
            bool zPozostalymi = reszta.Count > 0 && (rodzaj == EWykres.Kolowy || rodzaj == EWykres.Pareto);
            foreach (var i in pokazane) opis.Wiersze.Add(i);
            if (zPozostalymi) opis.Wiersze.Add(null);

            // Labels are built for all indices, not only the drawn ones, so the constant-column
            // test in Etykiety sees every row.
            var etykiety = Etykiety(wynik, indeksy);
            var nazwyPunktow = pokazane.Select(i => etykiety[i]).ToList();
            if (zPozostalymi) nazwyPunktow.Add(NazwaPozostale + " (" + reszta.Count.ToString("N0", CultureInfo.CurrentCulture) + ")");
            // Through Dbl, empty or non-numeric cells become 0 in bars and pie slices.
            var wartosci = pokazane.Select(i => Dbl(t.Rows[i][kol.Nazwa])).ToList();
            if (zPozostalymi) wartosci.Add(reszta.Sum(i => Dbl(t.Rows[i][kol.Nazwa])));
            string naglowek = kol.Naglowek ?? kol.Nazwa;

            switch (rodzaj)
            {
                case EWykres.Kolowy:
                {
                    // Only positive values are summed, matching slices clamped to 0 below.
                    // Example: values 30, 10 and -5 give a total of 40, so the 30 slice shows 75.0
                    // %.
                    double razem = wartosci.Where(v => v > 0).Sum();
                    var serie = new List<ISeries>();
                    for (int p = 0; p < wartosci.Count; p++)
                    {
                        bool pozostale = zPozostalymi && p == wartosci.Count - 1;
                        var punkt = new Punkt { Wiersz = pozostale ? -1 : pokazane[p], Etykieta = nazwyPunktow[p], Y = Math.Max(0, wartosci[p]) };
                        // Each slice is its own series, so it gets its own Name and Fill, which
                        // Legenda reads to build one entry per slice.
                        serie.Add(new PieSeries<Punkt>
                        {
                            Values = new[] { punkt },
                            Mapping = (pt, idx) => new Coordinate(idx, pt.Y),
                            Name = punkt.Etykieta,
                            Fill = new SolidColorPaint(pozostale ? KolorPozostale : Paleta[p % Paleta.Length]),
                            ToolTipLabelFormatter = cp => Siatka.Sformatuj(cp.Model.Y, kol.Format)
                                + (razem > 0 ? " (" + (cp.Model.Y / razem * 100).ToString("0.0", CultureInfo.CurrentCulture) + " %)" : "")
                        });
                    }
                    pie.Series = serie;
                    break;
                }
                case EWykres.Punktowy:
                {
                    // kol2 is non-null here because a scatter without a second measure was
                    // switched to bars earlier.
                    var punkty = pokazane.Select(i => new Punkt { Wiersz = i, Etykieta = etykiety[i], X = Dbl(t.Rows[i][kol.Nazwa]), Y = Dbl(t.Rows[i][kol2.Nazwa]) }).ToList();
                    chart.Series = new ISeries[]
                    {
                        new ScatterSeries<Punkt>
                        {
                            Values = punkty,
                            Mapping = (pt, idx) => new Coordinate(pt.X, pt.Y),
                            Name = naglowek + " × " + (kol2.Naglowek ?? kol2.Nazwa),
                            Fill = new SolidColorPaint(KolorGlowny.WithAlpha(0xA0)),
                            GeometrySize = 10,
                            YToolTipLabelFormatter = cp => cp.Model.Etykieta + ": " + Siatka.Sformatuj(cp.Model.X, kol.Format) + " · " + Siatka.Sformatuj(cp.Model.Y, kol2.Format)
                        }
                    };
                    // The main measure lies on X and the second measure on Y, each labeled by its
                    // own format.
                    chart.XAxes = new[] { new Axis { Name = naglowek, NameTextSize = 11, TextSize = 11, Labeler = Etykieciarz(kol.Format), LabelsPaint = new SolidColorPaint(KolorEtykiet) } };
                    chart.YAxes = new[] { new Axis { Name = kol2.Naglowek ?? kol2.Nazwa, NameTextSize = 11, TextSize = 11, Labeler = Etykieciarz(kol2.Format), LabelsPaint = new SolidColorPaint(KolorEtykiet) } };
                    break;
                }
                case EWykres.SlupkowyPoziomy:
                {
                    chart.Series = new ISeries[]
                    {
                        new RowSeries<double> { Values = wartosci, Name = naglowek, Fill = new SolidColorPaint(KolorGlowny), MaxBarWidth = 18,
                            XToolTipLabelFormatter = cp => Siatka.Sformatuj(cp.Coordinate.PrimaryValue, kol.Format) }
                    };
                    // pierwszy wiersz tabeli u góry
                    chart.YAxes = new[] { new Axis { Labels = nazwyPunktow, IsInverted = true, TextSize = 11, MinStep = 1, LabelsPaint = new SolidColorPaint(KolorEtykiet) } };
                    // MinLimit keeps zero on the axis unless a value is negative. wartosci is
                    // never empty here because the limit is at least 3 and indeksy is non-empty.
                    chart.XAxes = new[] { new Axis { Labeler = Etykieciarz(kol.Format), MinLimit = Math.Min(0, wartosci.Min()), TextSize = 11 } };
                    break;
                }
                default:
                {
                    // Covers plain columns, line and Pareto; Pareto draws columns plus the
                    // cumulative line.
                    var serie = new List<ISeries>();
                    // The line series maps empty cells to null, which leaves a gap; columns use
                    // wartosci, where empty cells are 0.
                    if (rodzaj == EWykres.Liniowy)
                        serie.Add(new LineSeries<double?>
                        {
                            Values = pokazane.Select(i => t.Rows[i][kol.Nazwa] is DBNull ? (double?)null : Dbl(t.Rows[i][kol.Nazwa])).ToList(),
                            Name = naglowek, Fill = null, Stroke = new SolidColorPaint(KolorGlowny, 2), GeometrySize = 6, LineSmoothness = 0,
                            GeometryStroke = new SolidColorPaint(KolorGlowny, 2), GeometryFill = new SolidColorPaint(SKColors.White),
                            YToolTipLabelFormatter = cp => Siatka.Sformatuj(cp.Coordinate.PrimaryValue, kol.Format)
                        });
                    else
                        serie.Add(new ColumnSeries<double> { Values = wartosci, Name = naglowek, Fill = new SolidColorPaint(KolorGlowny), MaxBarWidth = 40,
                            YToolTipLabelFormatter = cp => Siatka.Sformatuj(cp.Coordinate.PrimaryValue, kol.Format) });

                    // druga oś: udział skumulowany (Pareto) albo marża %
                    KolumnaWyniku kolOs2 = rodzaj == EWykres.Pareto ? (wynik.Kolumna("skum") ?? new KolumnaWyniku { Nazwa = "skum", Naglowek = "Udział skumulowany", Format = EFormat.Procent }) : kol2;
                    // For Pareto kolOs2 is never null; otherwise the second line exists only when
                    // a second measure survived above.
                    if (kolOs2 != null)
                    {
                        var wartosci2 = pokazane.Select(i => t.Rows[i][kolOs2.Nazwa] is DBNull ? (double?)null : Dbl(t.Rows[i][kolOs2.Nazwa])).ToList();
                        // „pozostałe” kończą krzywą Pareto udziałem skumulowanym ostatniego wiersza
                        if (zPozostalymi) wartosci2.Add(reszta.Select(i => Dbl(t.Rows[i][kolOs2.Nazwa])).Max());
                        // ScalesYAt = 1 ties this line to the second Y axis created below, so
                        // percentages do not share the scale of the amounts.
                        serie.Add(new LineSeries<double?>
                        {
                            Values = wartosci2, Name = kolOs2.Naglowek ?? kolOs2.Nazwa, ScalesYAt = 1, Fill = null, GeometrySize = 5, LineSmoothness = 0,
                            Stroke = new SolidColorPaint(KolorDrugi, 2), GeometryStroke = new SolidColorPaint(KolorDrugi, 2), GeometryFill = new SolidColorPaint(SKColors.White),
                            YToolTipLabelFormatter = cp => Siatka.Sformatuj(cp.Coordinate.PrimaryValue, kolOs2.Format)
                        });
                    }
                    chart.Series = serie;
                    // Labels tilt 45 degrees once there are more than 8 points.
                    chart.XAxes = new[] { new Axis { Labels = nazwyPunktow, LabelsRotation = nazwyPunktow.Count > 8 ? 45 : 0, TextSize = 11, MinStep = 1,
                        LabelsPaint = new SolidColorPaint(KolorEtykiet) } };
                    var osY = new Axis { Labeler = Etykieciarz(kol.Format), MinLimit = Math.Min(0, wartosci.Min()), TextSize = 11 };
                    // The second axis sits at the end of the chart without separator lines, so the
                    // grid follows the main axis only.
                    chart.YAxes = kolOs2 == null
                        ? new[] { osY }
                        : new[] { osY, new Axis { Labeler = Etykieciarz(kolOs2.Format), Position = AxisPosition.End, ShowSeparatorLines = false, TextSize = 11 } };
                    break;
                }
            }
            return opis;
        }

        /// <summary>
        /// Ile wierszy rysować osobno. Słupki poziome — tyle, ile mieści wysokość wykresu (przed pomiarem: jak dla 250 px);
        /// koło i Pareto resztę sumują w „pozostałe”, pozostałe rodzaje zostawiają ją tylko w tabeli.
        /// </summary>
        public static int LimitSlupkow(EWykres rodzaj, double wysokosc)
        {
            // Example for horizontal bars: a height of 300 gives (300-40)/22 = 11.8, so 11 rows;
            // before measurement 250 gives 9; a height of 80 gives 1, raised to the minimum of 3.
            switch (rodzaj)
            {
                case EWykres.SlupkowyPoziomy:
                    double h = wysokosc > 0 ? wysokosc : WysokoscDomyslna;
                    return Math.Max(3, (int)((h - 40) / 22));
                case EWykres.Kolowy: return 9;
                case EWykres.Pareto: return 25;
                case EWykres.Liniowy: return 366;
                case EWykres.Punktowy: return 2000;
                default: return 30;
            }
        }

        /// <summary>Wartość komórki jako double; DBNull, null i tekst nieliczbowy = 0.</summary>
        public static double Dbl(object v)
        {
            // Null and DBNull return 0 before conversion is tried.
            if (v == null || v == DBNull.Value) return 0;
            // Invariant culture, so a text cell such as "1,5" does not parse as 1.5; failed
            // conversions also return 0.
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return 0; }
        }

        /// <summary>Krótki zapis liczby na osi, np. 1 250 000 → „1,3 mln”, 45 300 → „45,3 tys.”.</summary>
        public static string Kompakt(double v)
        {
            // Current culture sets the decimal separator, e.g. "1,3 mln" under Polish settings.
            var kultura = CultureInfo.CurrentCulture;
            // Thresholds use the absolute value, so negatives shorten the same way and keep their
            // sign.
            double a = Math.Abs(v);
            if (a >= 1e9) return (v / 1e9).ToString("0.#", kultura) + " mld";
            if (a >= 1e6) return (v / 1e6).ToString("0.#", kultura) + " mln";
            // Rounding happens after the threshold check, so 999 950 gives "1000 tys." rather than
            // moving up to millions.
            if (a >= 1e3) return (v / 1e3).ToString("0.#", kultura) + " tys.";
            return v.ToString("0.##", kultura);
        }

        /// <summary>
        /// Percent axes show the value as given, with one decimal and a % sign and no scaling;
        /// other formats use Kompakt.
        /// </summary>
        private static Func<double, string> Etykieciarz(EFormat format) =>
            format == EFormat.Procent ? (Func<double, string>)(v => v.ToString("0.#", CultureInfo.CurrentCulture) + " %") : Kompakt;

        /// <summary>Kolumna miary: podana, jeśli jest w tabeli; inaczej pierwsza widoczna sumowalna kolumna wartości.</summary>
        private static KolumnaWyniku KolumnaMiary(WynikRaportu w, string miara)
        {
            var t = w.Tabela;
            // A requested column present in the table but missing from the result description gets
            // a plain number description.
            var k = miara != null && t.Columns.Contains(miara) ? w.Kolumna(miara) ?? new KolumnaWyniku { Nazwa = miara, Naglowek = miara, Format = EFormat.Liczba } : null;
            if (k != null) return k;
            // Candidates are visible, numeric, non-dimension columns present in the table.
            var wartosci = w.Kolumny.Where(c => !c.Ukryta && !c.Wymiar && c.Format != EFormat.Tekst && c.Format != EFormat.Data && t.Columns.Contains(c.Nazwa)).ToList();
            // Columns summed with Suma or Unikalna come first; otherwise the first candidate is
            // used, or null when there is none, which makes Zbuduj draw nothing.
            return wartosci.FirstOrDefault(c => c.Sumowanie == ESumowanie.Suma || c.Sumowanie == ESumowanie.Unikalna) ?? wartosci.FirstOrDefault();
        }

        /// <summary>
        /// Podpis punktu: wartości kolumn wymiarów, bez tych, które są takie same we wszystkich rysowanych wierszach
        /// (np. grupa, do której zawężono wykres). Bez wymiarów — pierwsza widoczna kolumna tekstowa.
        /// </summary>
        private static Dictionary<int, string> Etykiety(WynikRaportu w, List<int> indeksy)
        {
            var t = w.Tabela;
            // Only dimension columns that exist in the table take part.
            var kolumny = w.KolumnyWymiarow.Where(k => t.Columns.Contains(k.Nazwa)).ToList();
            if (kolumny.Count == 0)
            {
                // Falls back to a visible column marked as a dimension but not listed among the
                // dimension columns, then to the first visible text or date column.
                var k = w.Kolumny.FirstOrDefault(c => !c.Ukryta && c.Wymiar && t.Columns.Contains(c.Nazwa))
                     ?? w.Kolumny.FirstOrDefault(c => !c.Ukryta && (c.Format == EFormat.Tekst || c.Format == EFormat.Data) && t.Columns.Contains(c.Nazwa));
                if (k != null) kolumny.Add(k);
            }
            // Example: rows narrowed to region "North" with a product column, so every label would
            // start "North · …". The region is dropped, and the labels become the product alone.
            if (kolumny.Count > 1)
            {
                var zmienne = kolumny.Where(k => indeksy.Select(i => t.Rows[i][k.Nazwa]).Distinct().Skip(1).Any()).ToList();
                // When every column is constant across the rows, all of them are kept so labels
                // are not empty.
                if (zmienne.Count > 0) kolumny = zmienne;
            }
            var wynik = new Dictionary<int, string>();
            foreach (var i in indeksy)
            {
                // An empty value shows as "(brak)", the same text the table uses for empty groups.
                var czesci = kolumny.Select(k => Siatka.Tekst(t.Rows[i][k.Nazwa], k)).Select(s => s.Length == 0 ? "(brak)" : s).ToList();
                // With no label column, the point is named by its 1-based row number.
                wynik[i] = czesci.Count == 0 ? (i + 1).ToString(CultureInfo.CurrentCulture) : string.Join(" · ", czesci);
            }
            return wynik;
        }
    }
}
