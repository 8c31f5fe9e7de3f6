using System;
using System.Diagnostics;
using System.Windows;

namespace AnalizyBI
{
    public static class FunkcjeUI
    {
        /// <summary>
        /// Otwiera adres internetowy, katalog albo plik programem domyślnym Windows.
        /// Błąd pokazuje sam — wołający go nie łapią.
        /// </summary>
        public static void OtworzAdres(string adres)
        {
            if (string.IsNullOrWhiteSpace(adres)) return;
            try
            {
                using (Process.Start(new ProcessStartInfo(adres) { UseShellExecute = true })) { }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Nie udało się otworzyć:\n" + adres + "\n\n" + ex.Message, "Błąd",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
