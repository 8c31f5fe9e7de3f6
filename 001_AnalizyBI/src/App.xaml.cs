using System;
using System.Windows;
using AnalizyBI.UI_UserSettings;

namespace AnalizyBI
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Ustawienia muszą być wczytane przed MainWindow — jego konstruktor od razu czyta profil.
            try
            {
                UIManager.Wczytaj();
            }
            catch (Exception ex)
            {
                // Po nieudanym Wczytaj() UIManager.Zapisz() nic nie zapisuje, więc program działa na
                // ustawieniach domyślnych, a plik zostaje nietknięty.
                MessageBox.Show("Nie udało się wczytać ustawień:\n\n" + ex.Message + "\n\n" +
                    "Program działa na ustawieniach domyślnych i nie zapisze zmian, aby nie nadpisać pliku:\n" + UIManager.SciezkaPliku,
                    "Ustawienia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            if (UIManager.OstatnieOstrzezenieWczytania != null)
            {
                MessageBox.Show(UIManager.OstatnieOstrzezenieWczytania, "Ustawienia",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            new MainWindow().Show();
        }
    }
}
