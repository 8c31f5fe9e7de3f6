// Zastępuje do samej kompilacji (poza Windows) pakiet NuGet LiveChartsCore.SkiaSharpView.WPF 2.0.0-rc5.4,
// którego tu nie ma. Trzyma tylko te składowe CartesianChart i PieChart, których używa AnalizyBI;
// niczego nie rysuje. Na Windows projekt bierze prawdziwy pakiet.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using LiveChartsCore.Kernel.Events;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;

// Zdarzenia zastępczych wykresów nigdy nie zachodzą.
#pragma warning disable CS0067

namespace LiveChartsCore.SkiaSharpView.WPF
{
    /// <summary>Zastępczy wykres kartezjański (słupki, linie, punkty).</summary>
    public class CartesianChart : UserControl
    {
        public event ChartPointsHandler DataPointerDown;

        public IEnumerable<ISeries> Series { get; set; }

        public IEnumerable<ICartesianAxis> XAxes { get; set; }

        public IEnumerable<ICartesianAxis> YAxes { get; set; }

        public LegendPosition LegendPosition { get; set; }

        public TooltipPosition TooltipPosition { get; set; }

        public ZoomAndPanMode ZoomMode { get; set; }

        public TimeSpan AnimationsSpeed { get; set; }

        public Chart CoreChart => null;
    }

    /// <summary>Zastępczy wykres kołowy.</summary>
    public class PieChart : UserControl
    {
        public event ChartPointsHandler DataPointerDown;

        public IEnumerable<ISeries> Series { get; set; }
    }
}
