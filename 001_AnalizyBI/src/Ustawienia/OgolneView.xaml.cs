/*
 * Shows the active profile's report time limit and register limit in the controls, writes them
 * back, and opens the settings and log folders. The profile is always read through
 * UIManager.Ustawienia.Aktywny. Controls are filled on the first Loaded event and then only
 * through explicit PrzeladujZProfilu calls. ZapiszDoModelu does nothing until a fill has happened.
 * The save button checks the limit, copies the controls into the profile and then has
 * UIManager.Zapisz write the file.
 */
using AnalizyBI.Serwis;
using AnalizyBI.UI_UserSettings;
using BI.Dane.Raporty;
using System;
using System.Windows;

namespace AnalizyBI.Ustawienia
{
    public partial class OgolneView
    {
        /// <summary>
        /// Set by the first fill. It keeps a repeated Loaded event from overwriting unsaved edits,
        /// and keeps ZapiszDoModelu from copying unfilled controls into the profile.
        /// </summary>
        private bool _wczytano;

        /// <summary>
        /// Read on every access, so it follows the object in UIManager.Ustawienia even after that
        /// object is replaced by a new load.
        /// </summary>
        private Profil Aktywny { get { return UIManager.Ustawienia.Aktywny; } }

        public OgolneView()
        {
            InitializeComponent();
            runKatalogDanych.Text = UstawieniaGlobalne.FolderUstawienUI;

            Loaded += (s, e) =>
            {
                if (!_wczytano)
                    PrzeladujZProfilu();
            };
        }

        /// <summary>Pobiera wartości z aktywnego profilu i wstawia je do kontrolek. Wywoływane po załadowaniu widoku oraz po zmianie aktywnego profilu.</summary>
        public void PrzeladujZProfilu()
        {
            // Uses the same invariant culture that SprobujOdczytacLimit uses to parse the text
            // back.
            textBoxLimitCzasu.Text = Aktywny.Raporty_LimitCzasuSek
                .ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Domyślnie pierwsza pozycja; potem pozycja, której Tag równa się limitowi z profilu.
            comboLimitRejestru.SelectedIndex = 0;
            // There is no break, so if several items share a tag the last match wins. A null Tag
            // converts to 0.
            foreach (System.Windows.Controls.ComboBoxItem it in comboLimitRejestru.Items)
            {
                var tag = Convert.ToInt32(it.Tag, System.Globalization.CultureInfo.InvariantCulture);
                if (tag == Aktywny.Raporty_LimitRejestru)
                    comboLimitRejestru.SelectedItem = it;
            }
            _wczytano = true;
        }

        /// <summary>Zapisuje wartość z kontrolek do modelu danych (bez zapisu na dysk).</summary>
        public void ZapiszDoModelu()
        {
            // Before the first fill the controls hold no profile data.
            if (!_wczytano)
                return;

            // Text that is out of range or not a number leaves the stored limit unchanged.
            if (SprobujOdczytacLimit(out var limitSek))
                Aktywny.Raporty_LimitCzasuSek = limitSek;

            if (comboLimitRejestru.SelectedItem is System.Windows.Controls.ComboBoxItem it)
                Aktywny.Raporty_LimitRejestru = Convert.ToInt32(it.Tag, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts 10 to 3600 inclusive after trimming. For example, " 60 " gives 60, while "5" and
        /// "1e3" fail, because NumberStyles.Integer allows only whitespace and a sign.
        /// </summary>
        private bool SprobujOdczytacLimit(out int limit)
        {
            var tekst = (textBoxLimitCzasu.Text ?? "").Trim();
            return int.TryParse(tekst, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out limit)
                   && limit >= 10 && limit <= 3600;
        }

        private void buttonZapisz_Click(object sender, RoutedEventArgs e)
        {
            // Checking first means nothing reaches the model or the file when the value is
            // invalid.
            if (!SprobujOdczytacLimit(out _))
            {
                MessageBox.Show("Limit czasu raportu musi być liczbą całkowitą z zakresu 10–3600 sekund.",
                                "Nieprawidłowa wartość", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                textBoxLimitCzasu.Focus();
                return;
            }
            // UIManager.Zapisz handles IOException itself. Other exceptions, such as access
            // errors, reach this catch.
            try
            {
                ZapiszDoModelu();
                UIManager.Zapisz();
                MessageBox.Show("Ustawienia zostały zapisane.", "Sukces", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zapisywania ustawień:\n\n" + ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void hyperlinkKatalogDanych_Click(object sender, RoutedEventArgs e)
        {
            OtworzKatalog(UstawieniaGlobalne.FolderUstawienUI);
        }

        private void hyperlinkKatalogLogow_Click(object sender, RoutedEventArgs e)
        {
            OtworzKatalog(UstawieniaGlobalne.SciezkaLogow);
        }

        /// <summary>
        /// A failure to create the folder is ignored, and opening is still attempted.
        /// </summary>
        private static void OtworzKatalog(string sciezka)
        {
            // Folder mógł zniknąć — tworzymy go przed otwarciem.
            try { System.IO.Directory.CreateDirectory(sciezka); } catch { }
            FunkcjeUI.OtworzAdres(sciezka);
        }

    }
}
