using System;
using System.Collections.Generic;
using System.Data;

namespace BI.Dane.Raporty
{
    /// <summary>Wynik raportu: tabela z opisem kolumn, kafle, ostrzeżenia i okres.</summary>
    public class WynikRaportu
    {
        public DataTable Tabela { get; set; }
        /// <summary>Wykonany SQL — do podglądu.</summary>
        public string Sql { get; set; }
        /// <summary>Wszystkie kolumny tabeli, także ukryte.</summary>
        public List<KolumnaWyniku> Kolumny { get; set; } = new List<KolumnaWyniku>();
        /// <summary>Kolumny grupowania w kolejności poziomów.</summary>
        public List<KolumnaWyniku> KolumnyWymiarow { get; set; } = new List<KolumnaWyniku>();
        public List<Kpi> Kpi { get; } = new List<Kpi>();
        public List<string> Ostrzezenia { get; } = new List<string>();
        /// <summary>Okres raportu; null dla raportów bez okresu.</summary>
        public Okres Okres { get; set; }
        public Okres OkresPorownania { get; set; }
        /// <summary>Pogrubiony nagłówek nad kaflami.</summary>
        public string Naglowek { get; set; }
        /// <summary>Miara wykresu zamiast tej z definicji.</summary>
        public string MiaraWykresu { get; set; }
        /// <summary>Niepuste = raport nie był liczony; tekst zastępuje „Brak danych”.</summary>
        public string KomunikatPusto { get; set; }
        public long CzasMs { get; set; }

        public KolumnaWyniku Kolumna(string nazwa) => Kolumny.Find(k => string.Equals(k.Nazwa, nazwa, StringComparison.Ordinal));
    }

    /// <summary>
    /// Opis kolumny wyniku. Miara daje kolumnę o nazwie swojego Id; wymiar z etykietą — ukrytą kolumnę
    /// klucza „id_k” i widoczną „id”; wymiar czasu — jedną kolumnę z początkiem okresu (DateTime).
    /// </summary>
    public class KolumnaWyniku
    {
        public string Nazwa { get; set; }
        public string Naglowek { get; set; }
        public EFormat Format { get; set; }
        public ESumowanie Sumowanie { get; set; }
        /// <summary>Kolumna wymiaru (etykieta lub klucz), nie wartość.</summary>
        public bool Wymiar { get; set; }
        public string Opis { get; set; }
        public string WymiarId { get; set; }
        /// <summary>Kolumna z surowym kluczem; null = <see cref="Nazwa"/>.</summary>
        public string KolumnaKlucza { get; set; }
        public bool Ukryta { get; set; }
        public EGranulacja Granulacja { get; set; }
        /// <summary>Dla <see cref="ESumowanie.Przelicz"/>: suma = suma(LicznikId) / suma(MianownikId).</summary>
        public string LicznikId { get; set; }
        public string MianownikId { get; set; }
    }

    /// <summary>Kafel wskaźnika z porównaniem.</summary>
    public class Kpi
    {
        /// <summary>Id miary, z której policzono kafel.</summary>
        public string Id { get; set; }
        public string Nazwa { get; set; }
        public decimal? Wartosc { get; set; }
        public decimal? Poprzednia { get; set; }
        public EFormat Format { get; set; }
        /// <summary>false — spadek jest dobrą wiadomością.</summary>
        public bool WzrostDobry { get; set; } = true;
        public string Opis { get; set; }
        /// <summary>„słowa (zakres)” — ekran pokazuje część przed nawiasem.</summary>
        public string OpisPorownania { get; set; }
        /// <summary>Okres porównania bez dokumentów — zmiana nie jest liczona.</summary>
        public bool PorownanieBezDanych { get; set; }

        public decimal? Delta => Wartosc - Poprzednia;

        /// <summary>Zmiana w % wobec wartości bezwzględnej poprzedniej; null przy braku lub zerze.</summary>
        public decimal? DeltaProc => Poprzednia.HasValue && Poprzednia.Value != 0 && Wartosc.HasValue
            ? (Wartosc.Value - Poprzednia.Value) / Math.Abs(Poprzednia.Value) * 100 : (decimal?)null;
    }
}
