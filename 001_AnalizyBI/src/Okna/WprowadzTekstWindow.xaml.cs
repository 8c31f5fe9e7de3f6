using System.Windows;

namespace AnalizyBI.Okna
{
    /// <summary>Okno z pytaniem i jednym polem tekstowym; ShowDialog() == true to OK.</summary>
    public partial class WprowadzTekstWindow : Window
    {
        public WprowadzTekstWindow(string pytanie, string domyslna)
        {
            InitializeComponent();
            textBlockPytanie.Text = pytanie;
            textBoxOdpowiedz.Text = domyslna ?? "";
            textBoxOdpowiedz.SelectAll();
        }

        /// <summary>Wpisany tekst.</summary>
        public string Odpowiedz => textBoxOdpowiedz.Text;

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }
    }
}
