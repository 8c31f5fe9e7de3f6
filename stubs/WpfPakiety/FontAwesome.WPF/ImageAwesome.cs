// Zastępuje do samej kompilacji (poza Windows) pakiet NuGet FontAwesome.WPF 4.7.0.9, którego tu nie ma.
// Trzyma tylko to, czego używa AnalizyBI: ImageAwesome (Icon, Spin, SpinDuration, Foreground)
// i ikonę Spinner; niczego nie rysuje. Na Windows projekt bierze prawdziwy pakiet.
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    /// <summary>Ikony używane w programie.</summary>
    public enum FontAwesomeIcon
    {
        Spinner
    }

    /// <summary>Zastępczy obrazek ikony.</summary>
    public class ImageAwesome : Image
    {
        public FontAwesomeIcon Icon { get; set; }

        public bool Spin { get; set; }

        public double SpinDuration { get; set; }

        public Brush Foreground { get; set; }
    }
}
