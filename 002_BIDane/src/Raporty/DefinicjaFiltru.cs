using System.Collections.Generic;

namespace BI.Dane.Raporty
{
    /// <summary>Filtr albo parametr raportu; wartość w <see cref="ParametryRaportu.Filtr"/> pod tym samym Id.</summary>
    public class DefinicjaFiltru
    {
        /// <summary>Lista wielokrotnego wyboru; <paramref name="sql"/> z {in} = wybrane klucze (bez warunku, gdy nic nie wybrano).</summary>
        public DefinicjaFiltru(string id, string nazwa, ESlownik slownik, string sql)
        {
            Id = id;
            Nazwa = nazwa;
            Typ = ETypFiltru.Wielowybor;
            Slownik = slownik;
            Sql = sql;
        }

        /// <summary>Filtr jednej wartości; w <paramref name="sql"/> {p} (i {p2}) to parametry, nigdy wklejany tekst.</summary>
        public DefinicjaFiltru(string id, string nazwa, ETypFiltru typ, string sql = null, string domyslnaWartosc = null)
        {
            Id = id;
            Nazwa = nazwa;
            Typ = typ;
            Sql = sql;
            Domyslna = domyslnaWartosc;
        }

        public string Id { get; }
        public string Nazwa { get; }
        public ETypFiltru Typ { get; }
        public ESlownik Slownik { get; }
        public string Sql { get; }
        /// <summary>
        /// Wartość domyślna: klucze po przecinku (Wielowybor), "1"/"0" (Przelacznik), liczba;
        /// dla daty null = dziś, a wartość podana = pole startuje puste.
        /// </summary>
        public string Domyslna { get; set; }
        /// <summary>Stała lista pozycji zamiast słownika podmiotu.</summary>
        public List<PozycjaSlownika> Pozycje { get; set; }
        /// <summary>Pokazywany w głównym panelu raportu.</summary>
        public bool NaWierzchu { get; set; }
        public string Opis { get; set; }
        /// <summary>Parametr: nie dodaje warunku WHERE — wartość czyta {p:id}, źródło albo kod.</summary>
        public bool TylkoParametr { get; private set; }
        /// <summary>Klucze {in} wiązane jako tekst, nie jako liczby.</summary>
        public bool CzyTekstowy { get; private set; }
        /// <summary>Aliasy joinów źródła potrzebne, gdy filtr działa; null = żadne.</summary>
        public string[] Joiny { get; private set; }
        /// <summary>Zapytanie listy pozycji (klucz, etykieta); {filtry} = warunki filtrów z <see cref="FiltryZawezajace"/>, @od, @do.</summary>
        public string SqlPozycji { get; private set; }
        public string[] FiltryZawezajace { get; private set; }

        public DefinicjaFiltru Wymaga(params string[] aliasy)
        {
            Joiny = aliasy;
            return this;
        }

        public DefinicjaFiltru Tekstowy()
        {
            CzyTekstowy = true;
            return this;
        }

        public DefinicjaFiltru ZOpisem(string opis)
        {
            Opis = opis;
            return this;
        }

        public DefinicjaFiltru Parametr()
        {
            TylkoParametr = true;
            return this;
        }

        public DefinicjaFiltru Wierzch()
        {
            NaWierzchu = true;
            return this;
        }

        public DefinicjaFiltru ZZapytania(string sql, params string[] filtryZawezajace)
        {
            SqlPozycji = sql;
            FiltryZawezajace = filtryZawezajace;
            return this;
        }
    }
}
