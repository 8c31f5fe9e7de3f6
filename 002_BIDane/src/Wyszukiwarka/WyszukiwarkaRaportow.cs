using System;
using System.Collections.Generic;
using System.Linq;

namespace BI.Dane.Wyszukiwarka
{
    /// <summary>
    /// Wyszukiwarka raportów we wszystkich zakładkach: po symbolu (np. TOW-04), nazwie, opisie, hasłach
    /// ze <see cref="SlownikWyszukiwarki"/>, miarach, wymiarach i kolumnach raportu.
    /// </summary>
    /// <remarks>
    /// Każde słowo zapytania (bez słów funkcyjnych) dostaje najlepsze dopasowanie w raporcie: waga pola ×
    /// zgodność słowa (ta sama forma, ten sam rdzeń, rdzeń będący początkiem drugiego). Synonim słowa liczy się
    /// za pół. Suma słów jest mnożona przez udział słów, które coś znalazły, a hasło lub nazwa pokryte
    /// w całości przez zapytanie dostają premię.
    /// </remarks>
    public static class WyszukiwarkaRaportow
    {
        private const double WagaId = 20;
        private const double WagaNazwy = 3;
        private const double WagaHasla = 3;
        private const double WagaOpisu = 1.5;
        private const double WagaKolumny = 1;
        private const double WagaSynonimu = 0.5;
        private const double PremiaFrazy = 2;

        private const double TaSamaForma = 1;
        private const double TenSamRdzen = 0.8;
        private const double PoczatekRdzenia = 0.6;
        /// <summary>Krótszy rdzeń musi mieć tyle liter, by liczył się jako początek dłuższego.</summary>
        private const int MinPoczatek = 5;

        /// <summary>Fraza raportu: słowa jednego pola (nazwy, hasła, opisu, kolumny) z wagą tego pola.</summary>
        private class Fraza
        {
            public double Waga;
            public List<Slowo> Slowa;
        }

        private class Pola
        {
            public DefinicjaRaportu Raport;
            public string Id;
            public List<Fraza> Frazy;
        }

        // Katalog jest stały przez cały czas działania programu, więc słowa raportów liczone są raz.
        private static readonly Lazy<List<Pola>> Indeks = new Lazy<List<Pola>>(ZbudujIndeks);

        private static readonly Lazy<List<KeyValuePair<Slowo, List<Slowo>>>> Synonimy =
            new Lazy<List<KeyValuePair<Slowo, List<Slowo>>>>(() => SlownikWyszukiwarki.Synonimy
                .Select(s => new KeyValuePair<Slowo, List<Slowo>>(
                    new Slowo(s.Key, TekstSzukania.Normalizuj(s.Key)), TekstSzukania.Slowa(s.Value)))
                .ToList());

        /// <summary>Raporty pasujące do zapytania, najlepszy pierwszy; puste zapytanie — pusta lista.</summary>
        public static List<WynikWyszukiwania> Szukaj(string zapytanie)
        {
            var slowa = TekstSzukania.Slowa(zapytanie);
            if (slowa.Count == 0) return new List<WynikWyszukiwania>();

            var warianty = slowa.Select(s => Synonimy.Value
                .Where(p => Zgodnosc(s, p.Key) >= TenSamRdzen)
                .SelectMany(p => p.Value).ToList()).ToList();

            // OrderByDescending jest stabilne: przy równej trafności zostaje kolejność katalogu.
            return Indeks.Value
                .Select(p => new { p.Raport, Trafnosc = Ocena(p, slowa, warianty) })
                .Where(x => x.Trafnosc > 0)
                .OrderByDescending(x => x.Trafnosc)
                .Select(x => new WynikWyszukiwania(x.Raport))
                .ToList();
        }

        private static double Ocena(Pola p, List<Slowo> slowa, List<List<Slowo>> warianty)
        {
            double suma = 0;
            int trafione = 0;
            for (int i = 0; i < slowa.Count; i++)
            {
                double najlepsza = slowa[i].Norm == p.Id ? WagaId : 0;
                foreach (var f in p.Frazy)
                    foreach (var w in f.Slowa)
                    {
                        najlepsza = Math.Max(najlepsza, f.Waga * Zgodnosc(slowa[i], w));
                        foreach (var syn in warianty[i])
                            najlepsza = Math.Max(najlepsza, WagaSynonimu * f.Waga * Zgodnosc(syn, w));
                    }
                suma += najlepsza;
                if (najlepsza > 0) trafione++;
            }
            if (trafione == 0) return 0;

            // Hasło lub nazwa z co najmniej dwóch słów, których rdzenie są wszystkie w zapytaniu („marża klienta”).
            if (p.Frazy.Any(f => f.Waga >= WagaHasla && f.Slowa.Count >= 2
                                 && f.Slowa.All(w => slowa.Any(s => Zgodnosc(s, w) >= TenSamRdzen))))
                suma += PremiaFrazy;

            return suma * trafione / slowa.Count;
        }

        private static double Zgodnosc(Slowo a, Slowo b)
        {
            if (a.Norm == b.Norm) return TaSamaForma;
            if (a.Rdzen == b.Rdzen) return TenSamRdzen;
            string krotszy = a.Rdzen.Length <= b.Rdzen.Length ? a.Rdzen : b.Rdzen;
            string dluzszy = ReferenceEquals(krotszy, a.Rdzen) ? b.Rdzen : a.Rdzen;
            return krotszy.Length >= MinPoczatek && dluzszy.StartsWith(krotszy, StringComparison.Ordinal) ? PoczatekRdzenia : 0;
        }

        private static List<Pola> ZbudujIndeks()
        {
            var lista = new List<Pola>();
            foreach (var r in KatalogRaportow.Wszystkie)
            {
                var frazy = new List<Fraza>();
                Dodaj(frazy, WagaNazwy, r.Nazwa);
                if (SlownikWyszukiwarki.Hasla.TryGetValue(r.Id, out string hasla))
                    foreach (var h in hasla.Split(','))
                        Dodaj(frazy, WagaHasla, h);
                Dodaj(frazy, WagaOpisu, r.Opis);
                foreach (var m in r.Miary) Dodaj(frazy, WagaKolumny, m.Nazwa);
                foreach (var w in r.Wymiary) Dodaj(frazy, WagaKolumny, w.Nazwa);
                foreach (var k in r.KolumnyRejestru) Dodaj(frazy, WagaKolumny, k.Nazwa);
                lista.Add(new Pola { Raport = r, Id = TekstSzukania.Normalizuj(r.Id), Frazy = frazy });
            }
            return lista;
        }

        private static void Dodaj(List<Fraza> frazy, double waga, string tekst)
        {
            var slowa = TekstSzukania.Slowa(tekst);
            if (slowa.Count > 0) frazy.Add(new Fraza { Waga = waga, Slowa = slowa });
        }
    }
}
