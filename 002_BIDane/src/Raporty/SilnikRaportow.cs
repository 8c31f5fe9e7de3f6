using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BI.Dane.Raporty.Motor;

namespace BI.Dane.Raporty
{
    /// <summary>
    /// Silnik raportów: z definicji, parametrów użytkownika i kontekstu buduje zapytanie na źródle,
    /// wykonuje je i składa wynik — kolumny, sumy, kafle z porównaniem, udział i ABC, okresy w kolumnach.
    /// </summary>
    public static class SilnikRaportow
    {
        /// <summary>Dozwolone limity wierszy rejestru (Ustawienia → Ogólne).</summary>
        public static readonly int[] LimityRejestru = { 5000, 10000, 20000, 50000 };

        private const string KolumnaOkresu = "okres_kol";
        private const string KolumnaLiczby = "kafle_n";

        /// <summary>
        /// Pełne wykonanie na wątku puli. Anulowanie kończy się <see cref="OperationCanceledException"/>,
        /// błąd serwera przechodzi jako sam <see cref="System.Data.SqlClient.SqlException"/>.
        /// </summary>
        public static Task<WynikRaportu> WykonajAsync(DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
            => Task.Run(() => Wykonaj(def, par, ctx, ct), ct);

        /// <summary>Raport specjalny, rejestr albo raport analityczny, potem obróbka z definicji (Potem).</summary>
        public static WynikRaportu Wykonaj(DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            var stoper = Stopwatch.StartNew();
            ct.ThrowIfCancellationRequested();
            WynikRaportu w;
            if (def.Funkcja != null)
                w = def.Funkcja(ctx, par, ct);
            else if (def.FiltryWymagane != null && !def.FiltryWymagane.Any(id => MaWartosc(par, id)))
                // Raport nie jest liczony, dopóki nie ustawiono żadnego z filtrów zakresu.
                return new WynikRaportu { Tabela = new DataTable(), KomunikatPusto = def.KomunikatWymagania, Okres = def.MaOkres ? OkresRaportu(par, ctx) : null };
            else
            {
                w = def.Rodzaj == ERodzajRaportu.Rejestr ? Rejestr(def, par, ctx, ct) : Agregat(def, par, ctx, ct);
                def.PoWykonaniu?.Invoke(w, par, ctx, ct);
            }
            w.CzasMs = stoper.ElapsedMilliseconds;
            return w;
        }

        /// <summary>
        /// Sam przebieg agregujący z podanymi wymiarami i miarami — bez raportu specjalnego i bez Potem
        /// (wywołują go same obróbki). Bez wymiarów zwraca jeden wiersz sum.
        /// </summary>
        public static WynikRaportu WykonajAgregat(DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            var stoper = Stopwatch.StartNew();
            var w = Agregat(def, par, ctx, ct);
            w.CzasMs = stoper.ElapsedMilliseconds;
            return w;
        }

        /// <summary>Etykieta okresu zaczynającego się w <paramref name="od"/> (nagłówki kolumn okresów, kafle).</summary>
        public static string EtykietaOkresu(DateTime od, EGranulacja g)
        {
            switch (g)
            {
                case EGranulacja.Rok: return od.ToString("yyyy", CultureInfo.InvariantCulture);
                case EGranulacja.Kwartal: return new[] { "I", "II", "III", "IV" }[(od.Month - 1) / 3] + " kw. " + od.ToString("yyyy", CultureInfo.InvariantCulture);
                case EGranulacja.Miesiac: return od.ToString("yyyy-MM", CultureInfo.InvariantCulture);
                case EGranulacja.Tydzien: return "tydz. " + od.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                default: return od.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Okres raportu; gotowe ustawienie liczone od „dziś” kontekstu.</summary>
        private static Okres OkresRaportu(ParametryRaportu par, KontekstRaportu ctx)
            => par.Preset == EPresetOkresu.Wlasny ? par.Okres : Okres.ZPresetu(par.Preset, ctx.Dzis);

        private static bool MaWartosc(ParametryRaportu par, string id)
        {
            var w = par.Filtry?.FirstOrDefault(x => x.Id == id);
            return w != null && (w.Wybrane != null && w.Wybrane.Count > 0 || !string.IsNullOrWhiteSpace(w.Tekst) || w.Obiekt != null);
        }

        // ---------------- rejestr ----------------

        private static WynikRaportu Rejestr(DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            var okres = OkresRaportu(par, ctx);
            var zap = new ZapytanieZrodla(def, par, ctx, okres);
            var lista = new List<string>();
            var w = new WynikRaportu { Okres = def.MaOkres ? okres : null };
            foreach (var k in def.KolumnyRejestru)
            {
                zap.Wymaga(k.Joiny);
                lista.Add(zap.Wyrazenie(k.Sql) + " AS " + k.Id);
                w.Kolumny.Add(new KolumnaWyniku
                {
                    Nazwa = k.Id, Naglowek = k.Nazwa, Format = k.Format, Sumowanie = k.Sumowanie, Opis = k.Opis,
                    Ukryta = k.Ukryta, Wymiar = k.Grupowalna, WymiarId = k.Grupowalna ? k.Id : null
                });
            }
            // ORDER BY i GROUP BY rejestru są surowym SQL bez Wymaga — ich aliasy też dociągają joiny.
            zap.WymagaWTekscie(def.SqlSortowania);
            zap.WymagaWTekscie(def.SqlGrupowania);
            int limit = par.LimitWierszy > 0 ? par.LimitWierszy : LimityRejestru[0];
            // Jeden wiersz ponad limit mówi, że wierszy było więcej.
            var z = zap.Zbuduj(string.Join(",\n       ", lista), zap.Wyrazenie(def.SqlGrupowania), zap.Wyrazenie(def.SqlSortowania), limit + 1);
            var t = Odczytaj(ctx, z, ct);
            if (t.Rows.Count > limit)
            {
                while (t.Rows.Count > limit) t.Rows.RemoveAt(t.Rows.Count - 1);
                t.AcceptChanges();
                w.Ostrzezenia.Add("Pokazano pierwsze " + limit.ToString("N0", CultureInfo.CurrentCulture)
                    + " wierszy — pozostałe pominięto. Zawęź okres lub filtry albo zwiększ limit rejestru w ustawieniach.");
            }
            w.Tabela = t;
            w.Sql = z.Sql;
            // Grupowanie rejestru: wybrane kolumny grupowalne, w kolejności wyboru.
            foreach (var id in par.Wymiary ?? new List<string>())
            {
                var kol = w.Kolumny.FirstOrDefault(k => k.Nazwa == id && k.Wymiar);
                if (kol != null && !w.KolumnyWymiarow.Contains(kol)) w.KolumnyWymiarow.Add(kol);
            }
            return w;
        }

        // ---------------- raport analityczny ----------------

        private static WynikRaportu Agregat(DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            var okres = OkresRaportu(par, ctx);
            var zr = def.Zrodlo;
            var zap = new ZapytanieZrodla(def, par, ctx, okres);
            // Okresy w kolumnach tylko na źródle z okresem na własnej kolumnie daty.
            var przestawna = zap.OkresNaKolumnieDaty ? par.Przestawna : EGranulacja.Brak;

            var wymiary = (par.Wymiary ?? def.DomyslneWymiary)
                .Select(id => def.Wymiary.FirstOrDefault(x => x.Id == id)).Where(x => x != null).Distinct()
                // Przy okresach w kolumnach czas jest w kolumnach, nie w wierszach.
                .Where(x => przestawna == EGranulacja.Brak || x.SqlKlucz != "{data}").ToList();

            // Miary: wybrane (albo domyślne), główna, sortująca, a ukryte — składniki sum przeliczanych.
            var widoczne = new HashSet<string>(par.Miary != null
                ? def.Miary.Where(m => par.Miary.Contains(m.Id)).Select(m => m.Id)
                : def.Miary.Where(m => m.Domyslna).Select(m => m.Id), StringComparer.Ordinal);
            string glowna = MiaraGlowna(def, par, widoczne);
            if (glowna != null) widoczne.Add(glowna);
            var liczone = new HashSet<string>(widoczne, StringComparer.Ordinal);
            if (def.MiaraSortujaca != null && def.Miary.Any(m => m.Id == def.MiaraSortujaca)) liczone.Add(def.MiaraSortujaca);
            DoliczSkladniki(def, liczone);
            var miary = def.Miary.Where(m => liczone.Contains(m.Id)).ToList();

            var lista = new List<string>();
            var grupuj = new List<string>();
            var sortuj = new List<string>();
            var kolWymiarow = new List<KolumnaWyniku>();
            var kolKluczy = new List<KolumnaWyniku>();
            foreach (var wym in wymiary)
            {
                zap.Wymaga(wym.Joiny);
                string klucz = zap.Wyrazenie(wym.SqlKlucz);
                var kol = new KolumnaWyniku
                {
                    Nazwa = wym.Id, Naglowek = ctx.Slowniki?.NazwaPola(wym.Id, wym.Nazwa) ?? wym.Nazwa, Format = EFormat.Tekst,
                    Wymiar = true, WymiarId = wym.Id, Opis = wym.Opis, Granulacja = wym.Granulacja
                };
                if (wym.Granulacja != EGranulacja.Brak)
                {
                    // Wymiar czasu: jedna kolumna z początkiem okresu (DateTime).
                    klucz = SqlWspolne.Okres(wym.Granulacja, klucz);
                    lista.Add(klucz + " AS " + wym.Id);
                    kol.Format = EFormat.Data;
                }
                else if (wym.SqlEtykieta == null || wym.SqlEtykieta == wym.SqlKlucz)
                {
                    // Klucz jest etykietą: pusty klucz pokazuje się jako „(brak)” (drążenie rozpoznaje go jako NULL);
                    // COALESCE, bo ISNULL przycina „(brak)” do typu klucza (char(3) waluty → „(br”).
                    lista.Add(wym.SqlEtykieta == null ? klucz + " AS " + wym.Id : "MAX(COALESCE(" + klucz + ", '(brak)')) AS " + wym.Id);
                    if (wym.SqlEtykieta != null) kol.KolumnaKlucza = wym.Id;
                }
                else
                {
                    // Ukryty klucz „id_k” i widoczna etykieta „id” — wiersze o równych nazwach się nie sklejają.
                    lista.Add(klucz + " AS " + wym.Id + "_k");
                    kolKluczy.Add(new KolumnaWyniku { Nazwa = wym.Id + "_k", Naglowek = kol.Naglowek, Format = EFormat.Liczba, Wymiar = true, Ukryta = true, WymiarId = wym.Id });
                    lista.Add("MAX(" + zap.Wyrazenie(wym.SqlEtykieta) + ") AS " + wym.Id);
                    kol.KolumnaKlucza = wym.Id + "_k";
                }
                grupuj.Add(klucz);
                sortuj.Add(lista.Count.ToString(CultureInfo.InvariantCulture));
                kolWymiarow.Add(kol);
            }
            int liczbaWymiarow = lista.Count;
            foreach (var m in miary)
            {
                zap.Wymaga(m.Joiny);
                lista.Add(zap.Wyrazenie(m.Sql) + " AS " + m.Id);
            }

            // Okresy w kolumnach: miara główna (i składniki jej sumy) w podziale na okresy.
            var wPrzestawnej = new List<Miara>();
            if (przestawna != EGranulacja.Brak && glowna != null)
            {
                var zbior = new HashSet<string>(StringComparer.Ordinal) { glowna };
                DoliczSkladniki(def, zbior);
                wPrzestawnej = miary.Where(m => zbior.Contains(m.Id)).ToList();
            }
            // Kafle tylko dla miar, które są w wyniku.
            var kafle = def.MiaryKafli.Distinct().Select(id => miary.FirstOrDefault(m => m.Id == id && widoczne.Contains(id))).Where(m => m != null).ToList();

            var z = zap.Zbuduj(string.Join(",\n       ", lista), string.Join(", ", grupuj), string.Join(", ", sortuj));
            var t = Odczytaj(ctx, z, ct);
            var w = new WynikRaportu { Tabela = t, Sql = z.Sql, Okres = zr.MaOkres ? okres : null };

            var kolumny = new List<KolumnaWyniku>();
            foreach (var kol in kolWymiarow)
            {
                var k = kolKluczy.FirstOrDefault(x => x.Nazwa == kol.KolumnaKlucza);
                if (k != null) kolumny.Add(k);
                kolumny.Add(kol);
            }
            if (wPrzestawnej.Count > 0)
            {
                var lp = lista.Take(liczbaWymiarow).ToList();
                string okresSql = SqlWspolne.Okres(przestawna, zap.KolumnaDaty);
                lp.Add(okresSql + " AS " + KolumnaOkresu);
                lp.AddRange(wPrzestawnej.Select(m => zap.Wyrazenie(m.Sql) + " AS " + m.Id));
                var zp = zap.Zbuduj(string.Join(",\n       ", lp), string.Join(", ", grupuj.Concat(new[] { okresSql })), null);
                kolumny.AddRange(Przestaw(t, Odczytaj(ctx, zp, ct), kolWymiarow, wPrzestawnej, glowna, przestawna));
                w.Sql += "\n\n" + zp.Sql;
            }
            foreach (var m in miary)
                kolumny.Add(new KolumnaWyniku
                {
                    Nazwa = m.Id, Naglowek = m.Nazwa, Format = m.Format, Sumowanie = m.Sumowanie, Opis = m.Opis,
                    Ukryta = !widoczne.Contains(m.Id), LicznikId = m.Licznik, MianownikId = m.Mianownik
                });
            w.Kolumny = kolumny;
            w.KolumnyWymiarow = kolWymiarow;

            if ((def.ZUdzialem || def.ZAbc) && glowna != null)
                DodajUdzial(w, def.Miary.First(m => m.Id == glowna), def.ZAbc);
            else if (def.MiaraSortujaca != null && t.Columns.Contains(def.MiaraSortujaca))
                w.Tabela = Malejaco(t, def.MiaraSortujaca);

            if (kafle.Count > 0)
                Kafle(w, def, par, zap, kafle, okres, wymiary.Count == 0 && t.Rows.Count > 0 ? t.Rows[0] : null, ctx, ct);
            return w;
        }

        /// <summary>Miara główna: wybrana przez użytkownika, inaczej pierwsza sumowalna z liczonych.</summary>
        private static string MiaraGlowna(DefinicjaRaportu def, ParametryRaportu par, HashSet<string> widoczne)
        {
            if (!string.IsNullOrEmpty(par.MiaraGlowna) && def.Miary.Any(m => m.Id == par.MiaraGlowna)) return par.MiaraGlowna;
            return def.Miary.FirstOrDefault(m => widoczne.Contains(m.Id) && (m.Sumowanie == ESumowanie.Suma || m.Sumowanie == ESumowanie.Unikalna))?.Id;
        }

        /// <summary>Dokłada licznik i mianownik miar przeliczanych (także pośrednio).</summary>
        private static void DoliczSkladniki(DefinicjaRaportu def, HashSet<string> ids)
        {
            var kolejka = new Queue<string>(ids);
            while (kolejka.Count > 0)
            {
                var id = kolejka.Dequeue();
                var m = def.Miary.FirstOrDefault(x => x.Id == id);
                if (m == null || m.Sumowanie != ESumowanie.Przelicz) continue;
                foreach (var s in new[] { m.Licznik, m.Mianownik })
                    if (s != null && def.Miary.Any(x => x.Id == s) && ids.Add(s)) kolejka.Enqueue(s);
            }
        }

        /// <summary>
        /// Kolumny okresów: wartość miary głównej w każdym okresie, w wierszu o tych samych kluczach wymiarów.
        /// Składniki sumy przeliczanej są ukryte, żeby suma kolumny okresu też dała się przeliczyć.
        /// </summary>
        private static List<KolumnaWyniku> Przestaw(DataTable t, DataTable tp, List<KolumnaWyniku> kolWymiarow,
            List<Miara> miary, string glowna, EGranulacja g)
        {
            var klucze = kolWymiarow.Select(k => k.KolumnaKlucza ?? k.Nazwa).ToList();
            var wiersze = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            foreach (DataRow r in t.Rows) wiersze[Definicje.Wspolne.KluczWiersza(r, klucze)] = r;
            var okresy = tp.Rows.Cast<DataRow>().Select(r => r[KolumnaOkresu]).OfType<DateTime>().Distinct().OrderBy(d => d).ToList();
            var kolumny = new List<KolumnaWyniku>();
            foreach (var p in okresy)
            {
                string sufiks = Sufiks(p);
                foreach (var m in miary)
                {
                    t.Columns.Add(m.Id + sufiks, tp.Columns[m.Id].DataType);
                    kolumny.Add(new KolumnaWyniku
                    {
                        Nazwa = m.Id + sufiks, Naglowek = EtykietaOkresu(p, g), Format = m.Format, Sumowanie = m.Sumowanie,
                        Opis = m.Nazwa + " — " + EtykietaOkresu(p, g), Ukryta = m.Id != glowna, Granulacja = g,
                        LicznikId = m.Licznik == null ? null : m.Licznik + sufiks, MianownikId = m.Mianownik == null ? null : m.Mianownik + sufiks
                    });
                }
            }
            foreach (DataRow r in tp.Rows)
            {
                if (!(r[KolumnaOkresu] is DateTime p) || !wiersze.TryGetValue(Definicje.Wspolne.KluczWiersza(r, klucze), out var cel)) continue;
                string sufiks = Sufiks(p);
                foreach (var m in miary) cel[m.Id + sufiks] = r[m.Id];
            }
            return kolumny;
        }

        /// <summary>Sufiks nazw kolumn okresu zaczynającego się w <paramref name="od"/>.</summary>
        private static string Sufiks(DateTime od) => "_" + od.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Udział % miary głównej w sumie wyniku; z ABC także udział skumulowany i klasa
        /// (A — pierwsze 80 %, B — kolejne 15 %, C — reszta), wiersze od największej wartości.
        /// </summary>
        private static void DodajUdzial(WynikRaportu w, Miara glowna, bool abc)
        {
            if (!w.Tabela.Columns.Contains(glowna.Id)) return;
            if (abc) w.Tabela = Malejaco(w.Tabela, glowna.Id);
            var t = w.Tabela;
            decimal suma = t.Rows.Cast<DataRow>().Sum(r => Dec(r[glowna.Id]) ?? 0m);
            t.Columns.Add("udzial", typeof(decimal));
            if (abc)
            {
                t.Columns.Add("skum", typeof(decimal));
                t.Columns.Add("abc", typeof(string));
            }
            decimal skum = 0m;
            foreach (DataRow r in t.Rows)
            {
                if (suma == 0) continue;
                decimal udzial = (Dec(r[glowna.Id]) ?? 0m) / suma * 100m;
                r["udzial"] = udzial;
                if (!abc) continue;
                // Klasa wg udziału wierszy przed tym wierszem: wiersz, który przekracza 80 %, jest jeszcze w A.
                r["abc"] = skum < 80m ? "A" : skum < 95m ? "B" : "C";
                skum += udzial;
                r["skum"] = skum;
            }
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "udzial", Naglowek = "Udział %", Format = EFormat.Procent, Sumowanie = ESumowanie.Suma,
                Opis = "Udział w sumie miary „" + glowna.Nazwa + "” całego wyniku." });
            if (!abc) return;
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "skum", Naglowek = "Udział skumulowany %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak,
                Opis = "Udział tego i wszystkich większych wierszy." });
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "abc", Naglowek = "Klasa ABC", Format = EFormat.Tekst, Sumowanie = ESumowanie.Brak,
                Opis = "A — wiersze dające łącznie 80 % miary „" + glowna.Nazwa + "”, B — kolejne 15 %, C — ostatnie 5 %." });
        }

        /// <summary>Wiersze malejąco wg kolumny (puste na końcu), kolejność remisów zachowana.</summary>
        private static DataTable Malejaco(DataTable t, string kolumna)
        {
            var wynik = t.Clone();
            foreach (var r in t.Rows.Cast<DataRow>().OrderByDescending(r => Dec(r[kolumna]) ?? decimal.MinValue))
                wynik.ImportRow(r);
            wynik.AcceptChanges();
            return wynik;
        }

        /// <summary>
        /// Kafle: sumy miar całego raportu (zapytanie bez grupowania, więc liczności i miary przeliczane są
        /// dokładne) i te same sumy w okresie porównania.
        /// </summary>
        private static void Kafle(WynikRaportu w, DefinicjaRaportu def, ParametryRaportu par, ZapytanieZrodla zap,
            List<Miara> kafle, Okres okres, DataRow sumy, KontekstRaportu ctx, CancellationToken ct)
        {
            string lista = "COUNT(*) AS " + KolumnaLiczby + ",\n       " + string.Join(",\n       ", kafle.Select(m => zap.Wyrazenie(m.Sql) + " AS " + m.Id));
            if (sumy == null)
            {
                var t = Odczytaj(ctx, zap.Zbuduj(lista, null, null), ct);
                sumy = t.Rows.Count > 0 ? t.Rows[0] : null;
            }
            var okresP = def.Zrodlo.MaOkres ? okres.DoPorownania(par.Porownanie) : null;
            DataRow poprz = null;
            bool bezDanych = false;
            if (okresP != null)
            {
                var zmiany = new Dictionary<string, object> { ["od"] = okresP.Od, ["do"] = okresP.Do, ["dni"] = okresP.LiczbaDni };
                var tp = Odczytaj(ctx, zap.Zbuduj(lista, null, null, 0, zmiany), ct);
                poprz = tp.Rows.Count > 0 ? tp.Rows[0] : null;
                // Okres porównania bez jednego wiersza źródła — nie ma z czym porównać.
                bezDanych = poprz == null || (Dec(poprz[KolumnaLiczby]) ?? 0m) == 0m;
                w.OkresPorownania = okresP;
            }
            string opis = okresP == null ? null
                : (par.Porownanie == EPorownanie.Roczne ? "rok wcześniej (" : "poprzedni okres (") + okresP + ")";
            foreach (var m in kafle)
                w.Kpi.Add(new Kpi
                {
                    Id = m.Id, Nazwa = m.Nazwa, Format = m.Format, Opis = m.Opis,
                    Wartosc = sumy != null ? Dec(sumy[m.Id]) : null,
                    Poprzednia = poprz != null && !bezDanych ? Dec(poprz[m.Id]) : null,
                    OpisPorownania = opis,
                    PorownanieBezDanych = bezDanych,
                    WzrostDobry = !def.MiarySpadekDobry.Contains(m.Id)
                });
        }

        /// <summary>Liczba z komórki; null dla pustej i nieliczbowej.</summary>
        private static decimal? Dec(object v)
        {
            if (v == null || v is DBNull || v is string || v is DateTime || v is bool) return null;
            try { return Convert.ToDecimal(v, CultureInfo.InvariantCulture); }
            catch (OverflowException) { return null; }
        }

        /// <summary>Wykonuje zapytanie; kolumny wyniku da się potem zmieniać (obróbki, wersja demo).</summary>
        private static DataTable Odczytaj(KontekstRaportu ctx, Zapytanie z, CancellationToken ct)
        {
            var t = ctx.Wykonaj(z.Sql, z.Parametry, ct);
            foreach (DataColumn c in t.Columns)
            {
                c.ReadOnly = false;
                c.AllowDBNull = true;
                if (c.DataType == typeof(string)) c.MaxLength = -1;
            }
            return t;
        }
    }
}
