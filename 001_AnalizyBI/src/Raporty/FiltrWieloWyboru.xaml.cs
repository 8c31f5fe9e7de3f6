using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BI.Dane.Raporty;

namespace AnalizyBI.Raporty
{
    /// <summary>
    /// Filtr wielokrotnego wyboru: etykieta i rozwijana lista pozycji z polami wyboru oraz wyszukiwaniem.
    /// Nic nie zaznaczone = bez zawężenia. <see cref="Zmieniono"/> zgłasza tylko zmianę zrobioną przez
    /// użytkownika — po zamknięciu listy, gdy wybór jest inny niż przy jej otwarciu.
    /// </summary>
    public partial class FiltrWieloWyboru : UserControl
    {
        /// <summary>Pozycja listy z polem wyboru.</summary>
        private sealed class PozycjaWyboru : INotifyPropertyChanged
        {
            private readonly FiltrWieloWyboru _filtr;
            public PozycjaWyboru(FiltrWieloWyboru filtr, PozycjaSlownika p) { _filtr = filtr; Klucz = p.Klucz; Nazwa = p.Nazwa; }
            public string Klucz { get; }
            public string Nazwa { get; }
            public bool Zaznaczona
            {
                get => _filtr._wybrane.Contains(Klucz);
                set
                {
                    if (value == Zaznaczona) return;
                    if (value) _filtr._wybrane.Add(Klucz);
                    else _filtr._wybrane.Remove(Klucz);
                    _filtr.OdswiezOpis();
                    Zmieniona();
                }
            }
            public void Zmieniona() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Zaznaczona)));
            public event PropertyChangedEventHandler PropertyChanged;
        }

        // Klucze wybranych pozycji w kolejności zaznaczania. Wybór przetrwa wczytanie nowej listy,
        // także gdy klucza na niej nie ma — parametry raportu nie zmieniają się bez wiedzy użytkownika.
        private readonly List<string> _wybrane = new List<string>();
        private List<PozycjaWyboru> _pozycje = new List<PozycjaWyboru>();
        private List<string> _wybranePrzyOtwarciu;
        private bool _laduje;

        public FiltrWieloWyboru()
        {
            InitializeComponent();
            OdswiezOpis();
        }

        /// <summary>Id filtra w definicji raportu.</summary>
        public string FiltrId { get; set; }

        /// <summary>Etykieta nad listą.</summary>
        public string Nazwa
        {
            get => textBlockNazwa.Text;
            set => textBlockNazwa.Text = value;
        }

        /// <summary>Lista jest wczytywana — przycisk pokazuje „wczytywanie…” i jest nieaktywny.</summary>
        public bool Laduje
        {
            get => _laduje;
            set { _laduje = value; buttonLista.IsEnabled = !value; OdswiezOpis(); }
        }

        /// <summary>Pozycje listy (null = pusta). Wybór zostaje.</summary>
        public void UstawPozycje(IEnumerable<PozycjaSlownika> pozycje)
        {
            _pozycje = (pozycje ?? Enumerable.Empty<PozycjaSlownika>()).Select(p => new PozycjaWyboru(this, p)).ToList();
            var widok = new ListCollectionView(_pozycje) { Filter = PasujeDoSzukania };
            listaPozycji.ItemsSource = widok;
            textBlockPusto.Visibility = _pozycje.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            OdswiezOpis();
        }

        /// <summary>Klucze wybranych pozycji (kopia); pusta lista = bez zawężenia. Ustawienie nie zgłasza <see cref="Zmieniono"/>.</summary>
        public List<string> Wybrane
        {
            get => new List<string>(_wybrane);
            set
            {
                _wybrane.Clear();
                if (value != null) _wybrane.AddRange(value.Where(k => k != null).Distinct());
                foreach (var p in _pozycje) p.Zmieniona();
                OdswiezOpis();
            }
        }

        /// <summary>Nazwy wybranych pozycji; klucz, którego nie ma na liście, podany wprost.</summary>
        public IEnumerable<string> WybraneNazwy => _wybrane.Select(k => _pozycje.FirstOrDefault(p => p.Klucz == k)?.Nazwa ?? k).ToList();

        /// <summary>Użytkownik zmienił wybór.</summary>
        public event EventHandler Zmieniono;

        private void OdswiezOpis()
        {
            textBlockWybor.Text = _laduje ? "wczytywanie…"
                : _wybrane.Count == 0 ? "(wszystkie)"
                : _wybrane.Count == 1 ? WybraneNazwy.First()
                : _wybrane.Count + " wybrane";
            textBlockWybor.Foreground = _wybrane.Count == 0 || _laduje ? System.Windows.Media.Brushes.Gray : System.Windows.Media.Brushes.Black;
        }

        private bool PasujeDoSzukania(object o)
        {
            string tekst = textSzukaj.Text.Trim();
            return tekst.Length == 0 || (o is PozycjaWyboru p && (p.Nazwa ?? "").IndexOf(tekst, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        private void buttonLista_Checked(object sender, RoutedEventArgs e)
        {
            _wybranePrzyOtwarciu = new List<string>(_wybrane);
            textSzukaj.Text = "";
            textSzukaj.Focus();
        }

        private void textSzukaj_TextChanged(object sender, TextChangedEventArgs e)
        {
            (listaPozycji.ItemsSource as ICollectionView)?.Refresh();
        }

        private void linkWyczysc_Click(object sender, RoutedEventArgs e)
        {
            Wybrane = null;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            popup.IsOpen = false;
        }

        private void popup_Closed(object sender, EventArgs e)
        {
            // Raport liczony jest raz, po zamknięciu listy — a nie po każdym kliknięciu pola wyboru.
            var przed = _wybranePrzyOtwarciu;
            _wybranePrzyOtwarciu = null;
            if (przed != null && !(przed.Count == _wybrane.Count && !przed.Except(_wybrane).Any()))
                Zmieniono?.Invoke(this, EventArgs.Empty);
        }
    }
}
