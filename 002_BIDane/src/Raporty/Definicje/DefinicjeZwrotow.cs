/*
 * Configures three customer-return reports (ZWR-01 to ZWR-03) that share one set of measures,
 * dimensions and filters through Zwroty. After each run, DoliczSprzedaz runs a separate sales
 * aggregate with the same period and filters. It uses that to add a returns-ratio tile and, where
 * the grouping allows, per-row "returns % of sales" columns matched by row key. SekcjaKarty builds
 * the returns section of a customer card from the ZWR-03 catalog entry and the same sales
 * definition, filtered to one customer. The sales and card definitions are built on first use and
 * kept in static fields. The card section and the tile fallback read definitions from the catalog
 * entries that Konfiguruj fills, so Konfiguruj has to run first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>ZWR: raporty zwrotów od klientów (faktury korygujące ze zmniejszeniem ilości KFS,
    /// paragony ZW) — wartość zwrotów, najczęściej zwracany towar i klient, przyczyny i czas zwrotu
    /// („odstąpienie od umowy" do 14 dni). Pakiet All Inclusive.</summary>
    public static class DefinicjeZwrotow
    {
        /// <summary>Warunek pomijający dokumenty zwrotu (KFS, ZW, KFM) przy liczeniu sprzedaży.</summary>
        const string BezZwrotow = "d.dok_Typ NOT IN (6, 14, 67)";

        public static void Konfiguruj()
        {
            // ZWR-01 groups by month and sorts by net return value; ZWR-02 and ZWR-03 differ only
            // in the default dimension, the sort measure and the chart type.
            Zwroty("ZWR-01", "miesiac", "zwroty_netto", EWykres.Slupki)
                .Objasnij("Zwroty od klientów: korekty faktur ze zmniejszeniem ilości (KFS) i zwroty " +
                          "do paragonów (ZW) — korekty samej ceny nie są zwrotem towaru i tu nie wchodzą. " +
                          "Kafel „Wskaźnik zwrotów” = wartość zwrotów / sprzedaż netto (faktury i paragony) " +
                          "w tym samym okresie i z tymi samymi filtrami; kolumny „Zwroty % sprzedaży” są " +
                          "przy grupowaniu po czasie, towarze, kliencie, magazynie i handlowcu. Grupuj po " +
                          "„Przyczyna zwrotu” (przyczyna korekty z Subiekta), „Czas od sprzedaży do zwrotu” " +
                          "(do 14 dni = odstąpienie od umowy) albo „Rodzaj zwrotu”. Dwuklik → dokumenty " +
                          "zwrotu, potem ich pozycje.");
            Zwroty("ZWR-02", "towar", "zwroty_il", EWykres.Pareto)
                .Objasnij("Towary, które klienci zwracają najczęściej: ilość i wartość zwrotów, liczba " +
                          "dokumentów zwrotu i wskaźnik zwrotów (zwroty / sprzedaż tego towaru w okresie). " +
                          "Wysoki wskaźnik przy dużej sprzedaży = problem z jakością albo opisem towaru; " +
                          "dodaj „Przyczyna zwrotu” jako drugi poziom, żeby zobaczyć dlaczego. Która dostawa " +
                          "(partia) wraca — raport „Zwroty wg dostaw”. Dwuklik → dokumenty zwrotu.");
            Zwroty("ZWR-03", "kontrahent", "zwroty_netto", EWykres.SlupkiPoziome)
                .Objasnij("Klienci, którzy najczęściej zwracają: wartość i liczba zwrotów oraz wskaźnik " +
                          "zwrotów (zwroty / zakupy klienta w okresie). Klient z wysokim wskaźnikiem zwrotów " +
                          "obniża realną marżę — sprawdź go w karcie klienta (sekcja „Zwroty”). Zwroty do " +
                          "paragonów (ZW) bez kontrahenta są w wierszu „(brak)”. Dwuklik → dokumenty zwrotu " +
                          "klienta.");
        }

        /// <summary>Wspólna konfiguracja raportów zwrotów (miary, wymiary, filtry, doliczenie sprzedaży).</summary>
        static DefinicjaRaportu Zwroty(string id, string wymiar, string miaraSortujaca, EWykres wykres) =>
            KatalogRaportow.Znajdz(id)
                .Agregat(Zrodla.Zwroty)
                .Miary_(MiaryZwrotow())
                .Wymiary_(WymiaryZwrotow())
                .Filtry_(FiltryZwrotow())
                .Domyslnie(wymiar)
                .SortujPo(miaraSortujaca)
                .Kafle("zwroty_netto", "zwroty_il", "dokumenty", "sr_dni")
                .SpadekDobry("zwroty_netto", "zwroty_il", "dokumenty", "zwroty_brutto", "koszt")
                .Wykres(wykres)
                .Drazenie_(EDrazenie.Dokumenty)
                .Okres(EPresetOkresu.Ostatnie365Dni)
                .Potem(DoliczSprzedaz)
                .AllInclusive();

        /// <summary>
        /// Each measure's expression is SQL over the aliases the Zwroty source provides: x for
        /// computed return values, d for the document and p for the line.
        /// </summary>
        static IEnumerable<Miara> MiaryZwrotow()
        {
            yield return new Miara("zwroty_netto", "Wartość zwrotów netto", "SUM(x.netto)", EFormat.Kwota,
                ESumowanie.Suma, true, "Wartość netto zwróconych pozycji (KFS, ZW) w PLN.");
            yield return new Miara("zwroty_il", "Zwrócono (ilość)", "SUM(x.il)", EFormat.Ilosc,
                ESumowanie.Suma, true, "Ilość zwróconego towaru w jednostce podstawowej.");
            // Distinct counts are not additive across groups, because a document or customer
            // appearing in two rows would be counted twice, so these use ESumowanie.Brak instead
            // of Suma.
            yield return new Miara("dokumenty", "Dokumenty zwrotu", "COUNT(DISTINCT d.dok_Id)",
                EFormat.Liczba, ESumowanie.Brak, true);
            yield return new Miara("klienci", "Klienci", "COUNT(DISTINCT d.dok_PlatnikId)",
                EFormat.Liczba, ESumowanie.Brak, false);
            yield return new Miara("towary", "Towary", "COUNT(DISTINCT p.ob_TowId)",
                EFormat.Liczba, ESumowanie.Brak, false);
            yield return new Miara("pozycje", "Pozycje zwrotu", "COUNT(*)", EFormat.Liczba,
                ESumowanie.Suma, false);
            yield return new Miara("zwroty_brutto", "Wartość zwrotów brutto", "SUM(x.brutto)",
                EFormat.Kwota, ESumowanie.Suma, false);
            yield return new Miara("koszt", "Koszt zwróconego towaru", "SUM(x.koszt)", EFormat.Kwota,
                ESumowanie.Suma, false, "Wartość magazynowa towaru przyjętego z powrotem na magazyn.");
            // dni_il and il_z_dniami are the numerator and denominator of sr_dni, exposed so a
            // total can be recomputed from summed parts.
            yield return new Miara("dni_il", "Σ dni × ilość", "SUM(x.dni * x.il)", EFormat.Liczba,
                ESumowanie.Suma, false);
            yield return new Miara("il_z_dniami", "Ilość ze znaną datą sprzedaży",
                "SUM(CASE WHEN x.dni IS NOT NULL THEN x.il ELSE 0 END)", EFormat.Ilosc, ESumowanie.Suma, false);
            // Quantity-weighted average. For example, 2 units returned after 10 days and 1 unit
            // after 40 days gives (20 + 40) / 3 = 20 days. Lines with unknown dni drop out of both
            // sums, and NULLIF yields NULL when no line has a known date. Przelicz makes totals a
            // ratio of summed parts rather than an average of row averages.
            yield return new Miara("sr_dni", "Średni czas do zwrotu (dni)",
                "SUM(x.dni * x.il) / NULLIF(SUM(CASE WHEN x.dni IS NOT NULL THEN x.il ELSE 0 END), 0)",
                EFormat.Dni, ESumowanie.Przelicz, true,
                "Dni od faktury / paragonu do zwrotu, średnio (ważone ilością).")
                .Przelicz("dni_il", "il_z_dniami");
            yield return new Miara("max_dni", "Najdłuższy czas do zwrotu (dni)", "MAX(x.dni)",
                EFormat.Dni, ESumowanie.Max, false);
        }

        static IEnumerable<Wymiar> WymiaryZwrotow()
        {
            // Przyczyna korekty — dla korekt sprzedaży (KFS); paragony zwrotu zwykle bez (NULL).
            yield return new Wymiar("przyczyna", "Przyczyna zwrotu", "p.ob_PrzyczynaKorektyId",
                "ISNULL(prz.pkr_Nazwa, '(nie podano)')", EGranulacja.Brak)
                .Wymaga(new[] { "prz" })
                .ZOpisem("Przyczyna korekty z pozycji KFS (słownik „Przyczyny korekty” Subiekta); " +
                         "zwroty do paragonów zwykle bez przyczyny.", false);
            // Type 14 maps to ZW and type 67 to KFM; any other type value falls to the KFS label.
            yield return new Wymiar("rodzaj_zwrotu", "Rodzaj zwrotu", "d.dok_Typ",
                "CASE d.dok_Typ WHEN 14 THEN 'zwrot do paragonu (ZW)' WHEN 67 THEN 'korekta faktury (KFM)' " +
                "ELSE 'korekta faktury (KFS)' END", EGranulacja.Brak);
            // Numeric keys 1–5 keep the buckets in time order and put 9 ("no sales document")
            // last. Bounds are inclusive: 14 days goes to bucket 1, 15 to bucket 2 and 91 to
            // bucket 5.
            yield return new Wymiar("dni_do_zwrotu", "Czas od sprzedaży do zwrotu",
                "CASE WHEN x.dni IS NULL THEN 9 WHEN x.dni <= 14 THEN 1 WHEN x.dni <= 30 THEN 2 " +
                "WHEN x.dni <= 60 THEN 3 WHEN x.dni <= 90 THEN 4 ELSE 5 END",
                "CASE WHEN x.dni IS NULL THEN '9. brak dokumentu sprzedaży' WHEN x.dni <= 14 THEN '1. do 14 dni' " +
                "WHEN x.dni <= 30 THEN '2. 15–30 dni' WHEN x.dni <= 60 THEN '3. 31–60 dni' " +
                "WHEN x.dni <= 90 THEN '4. 61–90 dni' ELSE '5. ponad 90 dni' END", EGranulacja.Brak);
            yield return new Wymiar("dok_sprzedazy", "Dokument sprzedaży (zwracany)",
                "ds.dok_Id", "ds.dok_NrPelny", EGranulacja.Brak);
            foreach (var w in Wspolne.Towar()) yield return w;
            foreach (var w in Wspolne.Kontrahent("Klient")) yield return w;
            foreach (var w in Wspolne.Czas()) yield return w;
            // MAG/HDL/PLC z dokumentu; „typdok" i „poziomcen" tracą znaczenie (zawsze ta sama wartość).
            foreach (var w in Wspolne.Dokument().Where(x => x.Id != "typdok" && x.Id != "poziomcen"))
                yield return w;
        }

        static IEnumerable<DefinicjaFiltru> FiltryZwrotow()
        {
            // {in} receives the selected codes; the three entries are the same type codes that
            // BezZwrotow excludes from sales.
            yield return new DefinicjaFiltru("rodzaj_zwrotu", "Rodzaj zwrotu", ESlownik.Brak,
                "d.dok_Typ IN ({in})") { Pozycje = new List<PozycjaSlownika>
                {
                    new PozycjaSlownika("6", "korekta faktury (KFS)"),
                    new PozycjaSlownika("14", "zwrot do paragonu (ZW)"),
                    new PozycjaSlownika("67", "korekta faktury (KFM)")
                } };
            yield return new DefinicjaFiltru("numer_sprz_txt", "Numer dokumentu sprzedaży",
                ETypFiltru.Tekst, "ds.dok_NrPelny LIKE {p}");
            // Drops typdok and poziomcen, matching the dimensions removed in WymiaryZwrotow.
            foreach (var f in Wspolne.FiltryDokumentu().Where(x => x.Id != "typdok" && x.Id != "poziomcen"))
                yield return f;
            foreach (var f in Wspolne.FiltryKontrahenta()) yield return f;
            foreach (var f in Wspolne.FiltryTowaru()) yield return f;
        }

        // ---- wskaźnik zwrotów ------------------------------------------------

        /// <summary>Pomocnicza definicja sprzedaży netto (do kafla „Wskaźnik zwrotów" i kolumn
        /// „Zwroty % sprzedaży").</summary>
        static DefinicjaRaportu _sprzedaz;
        /// <summary>
        /// Card definition cached by DefinicjaKarty; it is built from the definition passed on the
        /// first call, and later arguments are ignored.
        /// </summary>
        static DefinicjaRaportu _karta;

        /// <summary>
        /// Builds the sales definition once and returns the cached instance afterwards. It carries
        /// the shared time, document, customer and product dimensions so its row keys can match the
        /// return report's keys. The kh_id filter lets SekcjaKarty restrict sales to one customer.
        /// </summary>
        static DefinicjaRaportu SprzedazDef()
        {
            if (_sprzedaz != null) return _sprzedaz;
            _sprzedaz = new DefinicjaRaportu("ZWR#sprzedaz", EModul.Dokumenty, "", "Sprzedaż do wskaźnika zwrotów", "", false)
                .Agregat(Zrodla.Sprzedaz)
                // Warunkowe SUM: dokumenty zwrotu nie wchodzą do sprzedaży.
                .Miara(new Miara("sprz_il", "Sprzedano (ilość)",
                    "SUM(CASE WHEN " + BezZwrotow + " THEN p.ob_IloscMag * z.znak ELSE 0 END)",
                    EFormat.Ilosc, ESumowanie.Suma, true))
                .Miara(new Miara("sprz_netto", "Sprzedaż netto",
                    "SUM(CASE WHEN " + BezZwrotow + " THEN p.ob_WartNetto * z.znak ELSE 0 END)",
                    EFormat.Kwota, ESumowanie.Suma, true))
                // Te same wymiary co w raporcie zwrotów — sprzedaż dociąga się po kluczu wiersza.
                .Wymiary_(Wspolne.Czas()).Wymiary_(Wspolne.Dokument())
                .Wymiary_(Wspolne.Kontrahent("Klient")).Wymiary_(Wspolne.Towar())
                // Filtr typu dokumentu ze słownikiem typów sprzedaży.
                .Filtry_(Wspolne.FiltryDokumentu(ESlownik.TypyDokSprzedazy))
                .Filtry_(Wspolne.FiltryKontrahenta()).Filtry_(Wspolne.FiltryTowaru())
                .Filtr(new DefinicjaFiltru("kh_id", "Kontrahent (id)", ETypFiltru.Wartosc,
                    "d.dok_PlatnikId = {p}"));
            return _sprzedaz;
        }

        /// <summary>Parametry dla przebiegu sprzedaży: te same filtry i okres co zwroty, podane wymiary,
        /// bez porównania i tabeli przestawnej.</summary>
        static ParametryRaportu ParametrySprzedazy(ParametryRaportu par, IList<string> wymiary)
        {
            // Clones the caller's parameters so the return report's own parameters stay unchanged.
            var def = SprzedazDef();
            var p = par.Klon();
            p.Wymiary = wymiary.ToList();
            p.Miary = new List<string> { "sprz_il", "sprz_netto" };
            p.Porownanie = EPorownanie.Brak;
            p.Przestawna = EGranulacja.Brak;
            // Przenoś tylko filtry znane definicji sprzedaży, bez typu dokumentu.
            p.Filtry = par.Filtry.Where(f => f.Id != "typdok" && def.Filtry.Any(x => x.Id == f.Id)).ToList();
            return p;
        }

        /// <summary>Dolicza sprzedaż w tym samym okresie z tymi samymi filtrami: kafel „Wskaźnik zwrotów"
        /// (wartość zwrotów / wartość sprzedaży) oraz kolumny ilościowe i kwotowe „Zwroty % sprzedaży”
        /// przy grupowaniu po wymiarach, które zna też definicja sprzedaży. Przy przyczynie, rodzaju
        /// i czasie zwrotu sprzedaż nie ma odpowiednika.</summary>
        static void DoliczSprzedaz(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            // Dimension ids are taken from the result columns, not the parameters, so they follow
            // the grouping actually produced.
            var wymiary = w.KolumnyWymiarow.Select(k => k.WymiarId).ToList();
            // The tile is added before the early exits, so it appears for pivot tables and empty
            // results too.
            DoliczKafelWskaznika(w, par, ctx, ct);
            if (par.Przestawna != EGranulacja.Brak || wymiary.Count == 0 || w.Tabela.Rows.Count == 0) return;

            // A null id, or any dimension the sales definition lacks (reason, return type, time to
            // return), stops the per-row columns. In that case only the warning and the tile
            // remain.
            if (wymiary.Any(id => id == null || SprzedazDef().Wymiary.All(x => x.Id != id)))
            { w.Ostrzezenia.Add("Wskaźnik zwrotów per wiersz jest przy grupowaniu po czasie, towarze, " +
                "kliencie i dokumencie (magazyn, handlowiec) — przy przyczynie, rodzaju i czasie " +
                "zwrotu sprzedaż nie ma odpowiednika; kafel „Wskaźnik zwrotów” dotyczy całego raportu."); return; }

            // Sales are grouped by exactly the same dimensions, and rows are indexed by their
            // joined key values. A later sales row with the same key overwrites an earlier one.
            var sprz = SilnikRaportow.WykonajAgregat(SprzedazDef(), ParametrySprzedazy(par, wymiary), ctx, ct);
            var klucze = sprz.KolumnyWymiarow.Select(k => k.KolumnaKlucza ?? k.Nazwa).ToList();
            var indeks = new Dictionary<string, DataRow>(StringComparer.Ordinal);
            foreach (DataRow r in sprz.Tabela.Rows) indeks[Wspolne.KluczWiersza(r, klucze)] = r;
            // Both sides build keys from KolumnaKlucza, falling back to Nazwa, so matching works
            // only when the two results name their key columns alike.
            var kluczeZwr = w.KolumnyWymiarow.Select(k => k.KolumnaKlucza ?? k.Nazwa).ToList();

            // The columns are added to every row; a return row with no matching sales key keeps
            // DBNull in all four.
            foreach (var n in new[] { "sprz_il", "sprz_netto", "zwroty_proc_il", "zwroty_proc" })
                w.Tabela.Columns.Add(n, typeof(decimal));
            foreach (DataRow r in w.Tabela.Rows)
                if (indeks.TryGetValue(Wspolne.KluczWiersza(r, kluczeZwr), out var s))
                {
                    r["sprz_il"] = s["sprz_il"];
                    r["sprz_netto"] = s["sprz_netto"];
                    r["zwroty_proc_il"] = Procent(r, "zwroty_il", s, "sprz_il");
                    r["zwroty_proc"] = Procent(r, "zwroty_netto", s, "sprz_netto");
                }
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "sprz_il", Naglowek = "Sprzedano (ilość)",
                Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma,
                Opis = "Ilość sprzedana w tym samym okresie (faktury, paragony — bez korekt)." });
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "sprz_netto", Naglowek = "Sprzedaż netto",
                Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma,
                Opis = "Sprzedaż netto w tym samym okresie (bez korekt i zwrotów)." });
            // Przelicz with LicznikId and MianownikId makes the total a ratio of the summed
            // numerator and denominator, not a sum of percentages.
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "zwroty_proc_il", Naglowek = "Zwroty % sprzedaży (ilość)",
                Format = EFormat.Procent, Sumowanie = ESumowanie.Przelicz, LicznikId = "zwroty_il", MianownikId = "sprz_il",
                Opis = "Zwrócona ilość / sprzedana ilość × 100." });
            w.Kolumny.Add(new KolumnaWyniku { Nazwa = "zwroty_proc", Naglowek = "Zwroty % sprzedaży (wartość)",
                Format = EFormat.Procent, Sumowanie = ESumowanie.Przelicz, LicznikId = "zwroty_netto", MianownikId = "sprz_netto",
                Opis = "Wartość zwrotów / sprzedaż netto × 100." });
        }

        /// <summary>
        /// Gives DBNull when the numerator column is missing, either value is DBNull or the
        /// denominator is 0. Otherwise it returns a percentage rounded to 4 places; for example, 3
        /// returned of 120 sold gives 2.5.
        /// </summary>
        static object Procent(DataRow licznik, string kolLicznika, DataRow mianownik, string kolMianownika)
        {
            if (!licznik.Table.Columns.Contains(kolLicznika) || licznik[kolLicznika] is DBNull || mianownik[kolMianownika] is DBNull) return DBNull.Value;
            var bn = Convert.ToDecimal(mianownik[kolMianownika], CultureInfo.InvariantCulture);
            return bn == 0 ? (object)DBNull.Value
                : Math.Round(Convert.ToDecimal(licznik[kolLicznika], CultureInfo.InvariantCulture) / bn * 100, 4);
        }

        /// <summary>Kafel „Wskaźnik zwrotów" = wartość zwrotów netto / wartość sprzedaży netto, oba z tych
        /// samych filtrów i okresu. Wartość zwrotów jest już w kaflach (główna agregacja), sprzedaż
        /// liczy osobny przebieg silnika bez żadnego wymiaru.</summary>
        static void DoliczKafelWskaznika(WynikRaportu w, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct)
        {
            // A run with an empty dimension list yields a single total row, which Wartosc reads.
            var sprzWynik = SilnikRaportow.WykonajAgregat(SprzedazDef(), ParametrySprzedazy(par, new List<string>()), ctx, ct);
            // The net return value is reused from the main run's tile. Only when that tile is
            // absent or empty is ZWR-01 run again for that one measure, with the same filters and
            // period.
            var kpi = w.Kpi.FirstOrDefault(k => k.Id == "zwroty_netto");
            decimal zwroty;
            if (kpi != null && kpi.Wartosc.HasValue) zwroty = kpi.Wartosc.Value;
            else
            {
                // Brak kafla zwrotów — osobny przebieg bez wymiarów z tymi samymi filtrami i okresem.
                var pZwr = par.Klon(); pZwr.Wymiary = new List<string>(); pZwr.Miary = new List<string> { "zwroty_netto" };
                pZwr.Porownanie = EPorownanie.Brak; pZwr.Przestawna = EGranulacja.Brak;
                zwroty = Wartosc(SilnikRaportow.WykonajAgregat(KatalogRaportow.Znajdz("ZWR-01"), pZwr, ctx, ct), "zwroty_netto");
            }
            var sprzedaz = Wartosc(sprzWynik, "sprz_netto");
            // Inserted at index 0 so the ratio is the first tile. Zero sales gives a null value,
            // not a division error. For example, 1 250 / 50 000 × 100 = 2.5.
            w.Kpi.Insert(0, new Kpi
            {
                Id = "wskaznik_zwrotow", Nazwa = "Wskaźnik zwrotów (wartość)",
                Wartosc = sprzedaz == 0 ? (decimal?)null : Math.Round(zwroty / sprzedaz * 100, 4),
                Format = EFormat.Procent, WzrostDobry = false,
                Opis = "Wartość zwrotów / sprzedaż netto (faktury i paragony bez korekt) w okresie i " +
                       "z filtrami raportu × 100; sprzedaż: " + sprzedaz.ToString("N2", CultureInfo.CurrentCulture) + " zł."
            });
        }

        /// <summary>
        /// Reads the first row; no rows, a missing column or DBNull all give 0, so "no data" and a
        /// real zero look the same to callers.
        /// </summary>
        static decimal Wartosc(WynikRaportu w, string kolumna) =>
            w.Tabela.Rows.Count == 0 || !w.Tabela.Columns.Contains(kolumna) || w.Tabela.Rows[0][kolumna] is DBNull
                ? 0 : Convert.ToDecimal(w.Tabela.Rows[0][kolumna], CultureInfo.InvariantCulture);

        // ---- karta Kontrahenta ------------------------------------------------

        /// <summary>Sekcja karty: zwroty klienta w 24 mies. — wartość, wskaźnik zwrotów (zwroty / zakupy,
        /// z tymi samymi filtrami co zwroty), średni czas od zakupu do zwrotu, najczęściej zwracane
        /// towary i przyczyny.</summary>
        public static void SekcjaKarty(KontekstRaportu ctx, int khId, Okres okres, CancellationToken ct,
            Action<string, string, string, decimal?, decimal?, DateTime?> dodaj)
        {
            // Without the package the section shows one placeholder line and runs no queries.
            if (!ctx.PakietAllInclusive)
            {
                dodaj("9. Zwroty (24 mies.)", "Dostępne w pakiecie All Inclusive",
                    "zwroty klienta: wartość, wskaźnik zwrotów, najczęściej zwracane towary i przyczyny " +
                    "(raporty sekcji „Zwroty”)", null, null, null);
                return;
            }
            var def = KatalogRaportow.Znajdz("ZWR-03");
            // Each run uses a custom period from okres.Od to the day before okres.Do, with at most
            // one dimension and only the listed measures.
            WynikRaportu Run(string wymiar, string[] miary)
            {
                var par = new ParametryRaportu
                {
                    Preset = EPresetOkresu.Wlasny, OkresOd = okres.Od, OkresDo = okres.Do.AddDays(-1),
                    Porownanie = EPorownanie.Brak, Wymiary = wymiar == null ? new List<string>() : new List<string> { wymiar },
                    Miary = miary.ToList()
                };
                par.Filtr("kh_id").Obiekt = khId;
                // DefinicjaKarty adds the kh_id filter that ZWR-03 itself does not have, so
                // Filtr("kh_id") above has a definition to bind to.
                return SilnikRaportow.WykonajAgregat(DefinicjaKarty(def), par, ctx, ct);
            }
            // One run without a dimension gives the totals row that the summary line uses.
            var suma = Run(null, new[] { "zwroty_netto", "zwroty_il", "dokumenty", "sr_dni" });
            // Zakupy = sprzedaż w tym samym oknie, z tym samym klientem — wskaźnik zwrotów względem zakupów.
            var pSpr = new ParametryRaportu
            {
                Preset = EPresetOkresu.Wlasny, OkresOd = okres.Od, OkresDo = okres.Do.AddDays(-1),
                Porownanie = EPorownanie.Brak, Wymiary = new List<string>(), Miary = new List<string> { "sprz_netto" }
            };
            pSpr.Filtr("kh_id").Obiekt = khId;
            // Customer purchases are net sales for the same customer and period; they are the
            // denominator of the card's return ratio.
            decimal zakupy = Wartosc(SilnikRaportow.WykonajAgregat(SprzedazDef(), pSpr, ctx, ct), "sprz_netto");
            decimal wart = Wartosc(suma, "zwroty_netto");
            int lDok = (int)Wartosc(suma, "dokumenty");
            // Wartosc returns 0 when the totals table has no rows, so this early exit also keeps
            // Rows[0] below from being read on an empty table.
            if (lDok == 0) { dodaj("9. Zwroty (24 mies.)", "Zwroty", "brak zwrotów w 24 miesiącach", 0m, null, null); return; }
            var sred = suma.Tabela.Rows[0]["sr_dni"];
            // Example: 3 documents, 7 units, 1 200 returned and 40 000 purchased gives "3 dok.
            // zwrotu, 7 szt., wskaźnik zwrotów 3.0 % zakupów" with the current culture's decimal
            // sign. Zero purchases prints "-", and an unknown average omits the days part.
            dodaj("9. Zwroty (24 mies.)", "Zwroty",
                lDok + " dok. zwrotu, " + Wartosc(suma, "zwroty_il").ToString("#,##0.###", CultureInfo.CurrentCulture)
                + " szt., wskaźnik zwrotów " + (zakupy == 0 ? "-"
                    : (wart / zakupy * 100).ToString("0.0", CultureInfo.CurrentCulture) + " % zakupów")
                + (sred is DBNull ? "" : ", średnio " + Convert.ToDecimal(sred, CultureInfo.InvariantCulture)
                    .ToString("0", CultureInfo.CurrentCulture) + " dni od zakupu"), wart, zakupy, null);
            // Takes the first five rows in the order the engine returns them; _karta carries
            // ZWR-03's sort measure.
            foreach (DataRow r in Run("towar", new[] { "zwroty_il", "zwroty_netto" }).Tabela.Rows.Cast<DataRow>().Take(5))
                dodaj("9. Zwroty (24 mies.)", "Zwracany towar: " + r["towar"],
                    "ilość " + Convert.ToDecimal(r["zwroty_il"], CultureInfo.InvariantCulture).ToString("#,##0.###", CultureInfo.CurrentCulture),
                    Convert.ToDecimal(r["zwroty_netto"], CultureInfo.InvariantCulture), null, null);
            foreach (DataRow r in Run("przyczyna", new[] { "zwroty_netto", "dokumenty" }).Tabela.Rows.Cast<DataRow>().Take(5))
                dodaj("9. Zwroty (24 mies.)", "Przyczyna: " + r["przyczyna"],
                    r["dokumenty"] + " dok.", Convert.ToDecimal(r["zwroty_netto"], CultureInfo.InvariantCulture), null, null);
        }

        static DefinicjaRaportu DefinicjaKarty(DefinicjaRaportu zwr)
        {
            if (_karta != null) return _karta;
            // Copies the ZWR-03 source, measures and dimensions, then adds the per-customer filter
            // and the same sort measure.
            _karta = new DefinicjaRaportu("ZWR#karta", EModul.Kontrahenci, "", "Zwroty klienta", "", false)
                .Agregat(zwr.Zrodlo).Miary_(zwr.Miary).Wymiary_(zwr.Wymiary)
                .Filtr(new DefinicjaFiltru("kh_id", "Kontrahent (id)", ETypFiltru.Wartosc, "d.dok_PlatnikId = {p}"));
            _karta.MiaraSortujaca = zwr.MiaraSortujaca;
            return _karta;
        }
    }
}
