using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView.Painting;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Legenda wykresu budowana osobno pod wykresem: kolor i nazwa każdej serii; kliknięcie pozycji
    /// ukrywa lub pokazuje serię.
    /// </summary>
    public static class Legenda
    {
        /// <summary>
        /// Wypełnia <paramref name="panel"/> pozycjami serii. Nazwy ukrytych serii są w <paramref name="ukryte"/>
        /// (może być null): seria o takiej nazwie startuje ukryta, a kliknięcie dopisuje ją lub usuwa.
        /// </summary>
        public static void Zbuduj(Panel panel, IEnumerable<ISeries> serie, HashSet<string> ukryte)
        {
            panel.Children.Clear();
            if (serie == null) return;
            foreach (var s in serie)
            {
                if (string.IsNullOrEmpty(s.Name) || !s.IsVisibleAtLegend) continue;
                var seria = s;
                if (ukryte != null && ukryte.Contains(seria.Name)) seria.IsVisible = false;

                var pozycja = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 2), Background = Brushes.Transparent, Cursor = Cursors.Hand,
                    ToolTip = "Kliknij, aby ukryć lub pokazać serię na wykresie" };
                pozycja.Children.Add(new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = Kolor(seria), Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center });
                pozycja.Children.Add(new TextBlock { Text = seria.Name, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
                pozycja.Opacity = seria.IsVisible ? 1 : 0.4;
                pozycja.MouseLeftButtonUp += (o, e) =>
                {
                    seria.IsVisible = !seria.IsVisible;
                    pozycja.Opacity = seria.IsVisible ? 1 : 0.4;
                    if (ukryte != null)
                    {
                        if (seria.IsVisible) ukryte.Remove(seria.Name);
                        else ukryte.Add(seria.Name);
                    }
                    e.Handled = true;
                };
                panel.Children.Add(pozycja);
            }
        }

        /// <summary>Kolor wypełnienia serii (linia: kolor kreski); bez jednolitego koloru — szary.</summary>
        private static Brush Kolor(ISeries s)
        {
            SolidColorPaint farba;
            try
            {
                // Fill i Stroke mają serie LiveCharts różnych klas bazowych — szukane po nazwie
                var typ = s.GetType();
                farba = (typ.GetProperty("Fill")?.GetValue(s) ?? typ.GetProperty("Stroke")?.GetValue(s)) as SolidColorPaint;
            }
            catch (System.Reflection.AmbiguousMatchException) { farba = null; }
            if (farba == null) return Brushes.Gray;
            var c = farba.Color;
            return new SolidColorBrush(Color.FromArgb(c.Alpha, c.Red, c.Green, c.Blue));
        }
    }
}
