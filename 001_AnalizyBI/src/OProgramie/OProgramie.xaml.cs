using System;
using System.Windows.Controls;
using System.Windows.Media;
using BI.Dane;

namespace AnalizyBI.OProgramie
{
    /// <summary>Zakładka „O programie”: nazwa, wersja zainstalowana i najnowsza, link do pobrania.</summary>
    public partial class OProgramie : UserControl
    {
        public OProgramie()
        {
            InitializeComponent();
            textBlockNazwa.Text = PolaczenieSubiekta.NazwaAplikacji;
            // Błędny link z ustawień zostawia odnośnik bez celu.
            try { hyperlinkPobierz.NavigateUri = new Uri(UstawieniaGlobalne.LinkPobierz); } catch { }
            OdswiezWersje();
        }

        /// <summary>Pokazuje wersje po sprawdzeniu wersji (UstawieniaGlobalne.InfoOWersji); bez odpowiedzi serwera najnowsza jest nieznana.</summary>
        public void OdswiezWersje()
        {
            textBlockWersja.Text = UstawieniaGlobalne.Wersja;
            string[] info = UstawieniaGlobalne.InfoOWersji;
            bool znana = info != null && info.Length > 0 && !string.IsNullOrWhiteSpace(info[0]);
            textBlockNajnowsza.Text = znana ? info[0].Trim() : "nieznana";
            textBlockNajnowsza.Foreground = !znana ? Brushes.Gray
                : UstawieniaGlobalne.CzyJestNowszaWersja() ? UstawieniaGlobalne.KolorBlad : UstawieniaGlobalne.KolorSukces;
        }

        private void hyperlinkPobierz_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            if (e.Uri != null)
                FunkcjeUI.OtworzAdres(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
