/*
 * A settings container that passes profile reload and save-to-model calls on to its general view.
 * Each call does nothing while that view is null.
 */
using AnalizyBI.UI_UserSettings;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BI.Dane;

namespace AnalizyBI.Ustawienia
{
    public partial class Ustawienia
    {
        public Ustawienia()
        {
            InitializeComponent();
        }

        public void PrzeladujZProfilu()
        {
            // Widok może jeszcze nie istnieć — stąd odwołanie odporne na null.
            Ustawienia_OgolneView?.PrzeladujZProfilu();
        }

        public void ZapiszDoModelu()
        {
            Ustawienia_OgolneView?.ZapiszDoModelu();
        }
    }
}
