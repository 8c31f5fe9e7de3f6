/*
 * Forecasts sales for the coming months from monthly history, either as one company-wide series or
 * per good with a quantity to order. Prognoza reads the parameters, runs the helper definition
 * SprzedazDef over the full months before the current one and passes the result to PoMiesiacach or
 * PoTowarach. Both turn rows into monthly series with Szereg, forecast with Prognozuj (seasonal
 * index, least-squares trend, floor at zero) and measure accuracy through Blad by backtesting the
 * last Wstecz months, predicted from the earlier months only. PoTowarach also runs StanyDef for
 * today's available and inbound quantities. The helper definitions are cached in static fields
 * after first use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace BI.Dane.Raporty.Definicje
{
    /// <summary>
    /// SPR-13 „Prognoza sprzedaży i zapotrzebowanie”: prognoza kolejnych miesięcy z historii sprzedaży
    /// (średni poziom, sezonowość miesięcy, trend liniowy — bez „AI”) z błędem prognozy wstecznej;
    /// po towarach — prognozowana ilość minus dostępne i w drodze = do zamówienia.
    /// </summary>
    public static class PrognozaSprzedazy
    {
        // Definicje pomocnicze — poza katalogiem.
        private static DefinicjaRaportu _sprzedazDef;
        /// <summary>
        /// Both helper definitions are assigned on first use by SprzedazDef and StanyDef and reused
        /// by every later call for the life of the process.
        /// </summary>
        private static DefinicjaRaportu _stanyDef;

        /// <summary>
        /// Adds three parameter-only filters (horyzont default 3, historia default 24, po_towarach
        /// off) before the shared sales filters; Prognoza reads their values directly.
        /// </summary>
        public static void Konfiguruj()
        {
            KatalogRaportow.Znajdz("SPR-13")
                .Filtr(new DefinicjaFiltru("horyzont", "Prognoza na (miesięcy)", ETypFiltru.Liczba, null, "3").Parametr().Wierzch()
                    .ZOpisem("Ile kolejnych miesięcy (od bieżącego) prognozować."))
                .Filtr(new DefinicjaFiltru("historia", "Historia (miesięcy)", ETypFiltru.Liczba, null, "24").Parametr()
                    .ZOpisem("Z ilu pełnych miesięcy przed bieżącym liczyć prognozę; sezonowość wymaga co najmniej 12, najlepiej 24."))
                .Filtr(new DefinicjaFiltru("po_towarach", "Po towarach — do zamówienia", ETypFiltru.Przelacznik, null, "0").Parametr().Wierzch()
                    .ZOpisem("Wyłączone: prognoza sprzedaży firmy po miesiącach. Włączone: prognoza ilości każdego towaru na cały horyzont minus dostępne i zamówione u dostawców."))
                .Filtry_(Wspolne.FiltrySprzedazy())
                .Specjalnie(Prognoza)
                .Objasnij("Prognoza bez „AI”, do sprawdzenia na kartce: z pełnych miesięcy historii (domyślnie 24, bez bieżącego) liczony jest wskaźnik sezonowości każdego miesiąca kalendarza (średnia tego miesiąca / średnia całej historii; przy krótszej historii niż 12 miesięcy = 1), sprzedaż oczyszczona z sezonowości i prosta trendu (metoda najmniejszych kwadratów; przy mniej niż 6 miesiącach — sama średnia). Prognoza miesiąca = poziom z trendu × sezonowość tego miesiąca (nie mniej niż 0). Błąd prognozy wstecznej: ostatnie miesiące historii (tyle, ile horyzont, najwyżej 1/3 historii) prognozowane tak samo z wcześniejszych danych i porównane ze sprzedażą — Σ |sprzedaż − prognoza| / Σ sprzedaż; im mniejszy, tym pewniejsza prognoza. Sprzedaż jak w raporcie „Sprzedaż w czasie” (korekty i zwroty ze znakiem), z filtrami raportu. Po towarach: do zamówienia = prognoza ilości na horyzont − dostępne (stan − rezerwacje) − w drodze (otwarte ZD); 0 = nie zamawiać. Krótkoterminowe zamawianie z czasem dostawy — raport „Propozycja zamówienia”.");
        }

        /// <summary>Sprzedaż (ilość, netto) po miesiącach i towarach — filtry jak w raportach sprzedaży.</summary>
        private static DefinicjaRaportu SprzedazDef()
        {
            // Each line is multiplied by z.znak, so corrections and returns reduce quantity and
            // net value. Prognoza asks for the dimension ids miesiac and towar, so these shared
            // dimensions have to supply them.
            return _sprzedazDef ?? (_sprzedazDef = new DefinicjaRaportu("SPR-13#", EModul.Dokumenty, "", "Prognoza (pomocniczy)", "", false)
                .Agregat(Zrodla.Sprzedaz)
                .Miara(new Miara("ilosc", "Ilość", "SUM(p.ob_IloscMag * z.znak)", EFormat.Ilosc, ESumowanie.Suma))
                .Miara(new Miara("netto", "Sprzedaż netto", "SUM(p.ob_WartNetto * z.znak)", EFormat.Kwota, ESumowanie.Suma))
                .Wymiary_(Wspolne.Czas()).Wymiary_(Wspolne.Towar())
                .Filtry_(Wspolne.FiltrySprzedazy()));
        }

        /// <summary>Dostępne (stan − rezerwacje) i zamówione u dostawców po towarach — stan dziś.</summary>
        private static DefinicjaRaportu StanyDef()
        {
            // dostepne subtracts reservations from stock; w_drodze needs the zd join, and ISNULL
            // makes a good with no open order count as 0.
            return _stanyDef ?? (_stanyDef = new DefinicjaRaportu("SPR-13#stany", EModul.Dokumenty, "", "Prognoza — stany (pomocniczy)", "", false)
                .Agregat(Zrodla.Stany)
                .Miara(new Miara("dostepne", "Dostępne", "SUM(s.st_Stan - s.st_StanRez)", EFormat.Ilosc, ESumowanie.Suma))
                .Miara(new Miara("w_drodze", "W drodze (ZD)", "SUM(ISNULL(zd.ilosc, 0))", EFormat.Ilosc, ESumowanie.Suma).Wymaga("zd"))
                .Wymiary_(Wspolne.Towar())
                .Filtr(new DefinicjaFiltru("magazyn", "Magazyn", ESlownik.Magazyny, "s.st_MagId IN ({in})"))
                .Filtry_(Wspolne.FiltryTowaru()));
        }

        private static WynikRaportu Prognoza(KontekstRaportu ctx, ParametryRaportu par, CancellationToken ct)
        {
            var def = KatalogRaportow.Znajdz("SPR-13");
            // Clamped: horyzont to 1–24 months, historia to 3–120; entering 0 gives a one-month
            // forecast, 200 months of history becomes 120.
            int horyzont = (int)Math.Min(24, Math.Max(1, BudowniczyZapytania.ParametrLiczbowy(def, par, "horyzont", 3)));
            int historia = (int)Math.Min(120, Math.Max(3, BudowniczyZapytania.ParametrLiczbowy(def, par, "historia", 24)));
            // Only the exact text "1" turns on the per-goods mode.
            bool poTowarach = par.Filtr("po_towarach").Tekst == "1";
            // Historia = pełne miesiące przed bieżącym; prognoza zaczyna się od bieżącego miesiąca.
            var start = new DateTime(ctx.Dzis.Year, ctx.Dzis.Month, 1);
            // With historia 24 the period runs from the first day 24 months back to the first day
            // of the current month, so the partial current month never enters the history;
            // okres.Do is also the first forecast month.
            var okres = new Okres(start.AddMonths(-historia), start);
            // Cloned so the user's sales filters carry over; the following lines override period,
            // comparison, pivot, measures and dimensions for the history query.
            var prm = par.Klon();
            prm.Preset = EPresetOkresu.Wlasny;
            prm.OkresOd = okres.Od;
            prm.OkresDo = okres.DoWlacznie;
            prm.Porownanie = EPorownanie.Brak;
            prm.Przestawna = EGranulacja.Brak;
            prm.Miary = new List<string> { "ilosc", "netto" };
            // Per goods the rows are grouped by towar and miesiac, otherwise by month only.
            prm.Wymiary = poTowarach ? new List<string> { "towar", "miesiac" } : new List<string> { "miesiac" };
            var baza = SilnikRaportow.WykonajAgregat(SprzedazDef(), prm, ctx, ct);
            var wynik = poTowarach ? PoTowarach(baza, par, ctx, ct, okres, horyzont) : PoMiesiacach(baza, okres, horyzont);
            wynik.Okres = okres;
            // The SQL shown with the result is that of the history query, not the stock query.
            wynik.Sql = baza.Sql;
            wynik.Naglowek = "Historia: " + okres + " · prognoza na " + Miesiecy(horyzont)
                + " od " + start.ToString("yyyy-MM", CultureInfo.InvariantCulture);
            return wynik;
        }

        /// <summary>Sprzedaż firmy po miesiącach historii (z prognozą wsteczną ostatnich miesięcy) i prognoza kolejnych.</summary>
        private static WynikRaportu PoMiesiacach(WynikRaportu baza, Okres okres, int horyzont)
        {
            // Both series have one slot per history month (n = historia), 0 where nothing was
            // sold.
            var netto = Szereg(baza.Tabela.Rows.Cast<DataRow>(), okres, "netto");
            var ilosc = Szereg(baza.Tabela.Rows.Cast<DataRow>(), okres, "ilosc");
            // The last wstecz months form the backtest window; the leading-zero scan below stops
            // before that window, so it is always listed.
            int n = netto.Length, wstecz = Wstecz(n, horyzont);
            // Miesiące przed pierwszą sprzedażą nie są historią — nie ma ich w tabeli ani w średniej.
            int p0 = 0;
            while (p0 < n - wstecz && netto[p0] == 0 && ilosc[p0] == 0) p0++;
            // Prognozuj drops the leading zeros itself, so passing the whole series with
            // okres.Od.Month keeps the calendar months aligned.
            var pNetto = Prognozuj(netto, okres.Od.Month, horyzont);
            var pIlosc = Prognozuj(ilosc, okres.Od.Month, horyzont);
            // Backtest: the model sees only the first n − wstecz months and forecasts the last
            // wstecz. Example: n 24, horyzont 3 → trained on 21 months, checked on 3.
            var wNetto = Prognozuj(netto.Take(n - wstecz).ToList(), okres.Od.Month, wstecz);
            var wIlosc = Prognozuj(ilosc.Take(n - wstecz).ToList(), okres.Od.Month, wstecz);

            var t = new DataTable();
            t.Columns.Add("miesiac", typeof(DateTime)); t.Columns.Add("rodzaj", typeof(string));
            t.Columns.Add("netto", typeof(decimal)); t.Columns.Add("prognoza_netto", typeof(decimal));
            t.Columns.Add("ilosc", typeof(decimal)); t.Columns.Add("prognoza_il", typeof(decimal)); t.Columns.Add("blad_proc", typeof(decimal));
            // Starts at p0, so months before the first sale are not listed.
            for (int i = p0; i < n; i++)
            {
                var r = t.NewRow();
                r["miesiac"] = okres.Od.AddMonths(i);
                r["rodzaj"] = i >= n - wstecz ? "2. sprzedaż i prognoza wsteczna" : "1. sprzedaż";
                r["netto"] = netto[i];
                r["ilosc"] = ilosc[i];
                if (i >= n - wstecz)
                {
                    // i − n + wstecz maps the window onto the backtest array: with n 24 and wstecz
                    // 3, months 21, 22, 23 read entries 0, 1, 2.
                    r["prognoza_netto"] = wNetto[i - n + wstecz];
                    r["prognoza_il"] = wIlosc[i - n + wstecz];
                    // Skipped for a zero month to avoid dividing by zero. Example: forecast 110
                    // against sales 100 gives 10.0.
                    if (netto[i] != 0) r["blad_proc"] = Math.Round((wNetto[i - n + wstecz] - netto[i]) / Math.Abs(netto[i]) * 100m, 1);
                }
                t.Rows.Add(r);
            }
            // okres.Do is the first day of the current month, so h = 0 is the current month; the
            // history columns stay DBNull in these rows.
            for (int h = 0; h < horyzont; h++)
                t.Rows.Add(okres.Do.AddMonths(h), "3. prognoza", DBNull.Value, pNetto[h], DBNull.Value, pIlosc[h], DBNull.Value);

            var wynik = new WynikRaportu { Tabela = t };
            var kolMiesiac = new KolumnaWyniku { Nazwa = "miesiac", Naglowek = "Miesiąc", Format = EFormat.Data, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "miesiac", Granulacja = EGranulacja.Miesiac };
            var kolRodzaj = new KolumnaWyniku { Nazwa = "rodzaj", Naglowek = "Rodzaj", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "rodzaj", KolumnaKlucza = "rodzaj" };
            // Kolumny gets rodzaj before miesiac, and KolumnyWymiarow keeps the same order.
            wynik.Kolumny.Add(kolRodzaj);
            wynik.Kolumny.Add(kolMiesiac);
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "netto", Naglowek = "Sprzedaż netto", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "prognoza_netto", Naglowek = "Prognoza netto", Format = EFormat.Kwota, Sumowanie = ESumowanie.Suma,
                Opis = "Poziom z trendu × sezonowość miesiąca; w ostatnich miesiącach historii — prognoza wsteczna z wcześniejszych danych." });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "ilosc", Naglowek = "Ilość", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "prognoza_il", Naglowek = "Prognoza ilości", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "blad_proc", Naglowek = "Błąd prognozy wstecznej %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak,
                Opis = "(prognoza − sprzedaż) / sprzedaż × 100 — dodatni = prognoza zawyżona." });
            wynik.KolumnyWymiarow = new List<KolumnaWyniku> { kolRodzaj, kolMiesiac };
            // Compared with the same number of most recent history months; when the history is
            // shorter than the horizon the whole history is used, which the label reflects through
            // Math.Min(n, horyzont).
            wynik.Kpi.Add(new Kpi { Id = "prognoza", Nazwa = "Prognoza netto (" + Miesiecy(horyzont) + ")", Wartosc = pNetto.Sum(), Format = EFormat.Kwota,
                Poprzednia = netto.Skip(Math.Max(0, n - horyzont)).Sum(), OpisPorownania = "ostatnie " + Math.Min(n, horyzont) + " mies. historii" });
            // Divides by the months from the first sale on; the skipped months are zero, so the
            // sum is unchanged. Example: n 24 with p0 3 divides by 21.
            wynik.Kpi.Add(new Kpi { Id = "srednia", Nazwa = "Średnia miesięczna (historia)", Wartosc = n > p0 ? Math.Round(netto.Sum() / (n - p0), 2) : (decimal?)null, Format = EFormat.Kwota });
            // Absolute errors weighted by sales volume, unlike the signed per-month blad_proc
            // column.
            wynik.Kpi.Add(new Kpi { Id = "blad", Nazwa = "Błąd prognozy wstecznej %", Wartosc = Blad(netto.Skip(n - wstecz).ToList(), wNetto), Format = EFormat.Procent, WzrostDobry = false,
                Opis = "Σ |sprzedaż − prognoza| / Σ |sprzedaż| × 100 dla " + (wstecz == 1 ? "ostatniego miesiąca" : "ostatnich " + wstecz + " miesięcy") + " historii." });
            wynik.Kpi.Add(new Kpi { Id = "prognoza_il", Nazwa = "Prognoza ilości", Wartosc = pIlosc.Sum(), Format = EFormat.Ilosc });
            return wynik;
        }

        /// <summary>Prognoza ilości każdego towaru na cały horyzont wobec dostępnego i zamówionego — do zamówienia.</summary>
        private static WynikRaportu PoTowarach(WynikRaportu baza, ParametryRaportu par, KontekstRaportu ctx, CancellationToken ct, Okres okres, int horyzont)
        {
            // The goods key column of the history result; rows are matched to stock by its value
            // converted to text.
            var kolTowaru = baza.KolumnyWymiarow.First(k => k.WymiarId == "towar");
            string klucz = kolTowaru.KolumnaKlucza ?? kolTowaru.Nazwa;
            // Dostępne i w drodze dziś, z filtrami magazynu i towaru raportu.
            var ps = par.Klon();
            ps.Wymiary = new List<string> { "towar" };
            ps.Miary = new List<string> { "dostepne", "w_drodze" };
            ps.Porownanie = EPorownanie.Brak;
            ps.Przestawna = EGranulacja.Brak;
            var stany = SilnikRaportow.WykonajAgregat(StanyDef(), ps, ctx, ct);
            var kolStanu = stany.KolumnyWymiarow.First(k => k.WymiarId == "towar");
            // Keyed by the goods key as text, the same conversion used for the history groups
            // below, so lookups line up; ToDictionary throws if a key appears twice.
            var stanTowaru = stany.Tabela.Rows.Cast<DataRow>().ToDictionary(r => Convert.ToString(r[kolStanu.KolumnaKlucza ?? kolStanu.Nazwa], CultureInfo.InvariantCulture));

            var t = new DataTable();
            t.Columns.Add("towar_k", typeof(string)); t.Columns.Add("towar", typeof(string));
            // All measure columns are decimal, which the later (decimal) casts rely on.
            foreach (var c in new[] { "sprzedano", "sr_mies", "prognoza", "dostepne", "w_drodze", "do_zamowienia", "blad_proc" }) t.Columns.Add(c, typeof(decimal));
            // Summed over all goods so the overall error weights each good by its sales volume
            // instead of averaging percentages.
            decimal sumaWstecz = 0m, sumaBledu = 0m;
            // One group per good; a good with stock but no sales in the history period gets no
            // row.
            foreach (var g in baza.Tabela.Rows.Cast<DataRow>().GroupBy(r => Convert.ToString(r[klucz], CultureInfo.InvariantCulture)))
            {
                var il = Szereg(g, okres, "ilosc");
                // Every good gets the full history length, so wstecz is the same for all goods.
                int n = il.Length, wstecz = Wstecz(n, horyzont);
                // Forecast quantities for the whole horizon summed into one figure.
                decimal prognoza = Prognozuj(il, okres.Od.Month, horyzont).Sum();
                var w = Prognozuj(il.Take(n - wstecz).ToList(), okres.Od.Month, wstecz);
                var fakt = il.Skip(n - wstecz).ToList();
                sumaWstecz += fakt.Sum(Math.Abs);
                sumaBledu += fakt.Select((x, i) => Math.Abs(x - w[i])).Sum();
                // A good missing from the stock result counts as 0 available and 0 in transit.
                stanTowaru.TryGetValue(g.Key, out DataRow s);
                decimal dostepne = s == null ? 0m : Dec(s["dostepne"]), wDrodze = s == null ? 0m : Dec(s["w_drodze"]);
                var r = t.NewRow();
                r["towar_k"] = g.Key;
                // The display name is taken from the first row of the group.
                r["towar"] = Convert.ToString(g.First()[kolTowaru.Nazwa], CultureInfo.CurrentCulture);
                r["sprzedano"] = il.Sum();
                // Unlike the company view, this average divides by the full history, months before
                // the first sale included; 60 sold over 24 months gives 2.50.
                r["sr_mies"] = n > 0 ? Math.Round(il.Sum() / n, 2) : 0m;
                r["prognoza"] = prognoza;
                r["dostepne"] = dostepne;
                r["w_drodze"] = wDrodze;
                // Example: forecast 120, available 50, in transit 30 → 40; with 200 available → 0,
                // never negative.
                r["do_zamowienia"] = Math.Max(0m, prognoza - dostepne - wDrodze);
                var b = Blad(fakt, w);
                r["blad_proc"] = b.HasValue ? (object)b.Value : DBNull.Value;
                t.Rows.Add(r);
            }
            // Clone copies only the schema; rows are imported by largest order quantity first,
            // then by largest forecast.
            var posortowana = t.Clone();
            foreach (var r in t.Rows.Cast<DataRow>().OrderByDescending(r => (decimal)r["do_zamowienia"]).ThenByDescending(r => (decimal)r["prognoza"]))
                posortowana.ImportRow(r);

            var wynik = new WynikRaportu { Tabela = posortowana };
            // Hidden key column; the visible towar column points to it through KolumnaKlucza.
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "towar_k", Naglowek = "Id", Format = EFormat.Tekst, Wymiar = true, Ukryta = true, WymiarId = "towar" });
            var kolTow = new KolumnaWyniku { Nazwa = "towar", Naglowek = "Towar", Format = EFormat.Tekst, Wymiar = true, Sumowanie = ESumowanie.Brak, WymiarId = "towar", KolumnaKlucza = "towar_k" };
            wynik.Kolumny.Add(kolTow);
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "sprzedano", Naglowek = "Sprzedano (historia)", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "sr_mies", Naglowek = "Średnio miesięcznie", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "prognoza", Naglowek = "Prognoza ilości (horyzont)", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "dostepne", Naglowek = "Dostępne", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma, Opis = "Stan − rezerwacje (dziś)." });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "w_drodze", Naglowek = "W drodze (ZD)", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma, Opis = "Otwarte zamówienia do dostawców." });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "do_zamowienia", Naglowek = "Do zamówienia", Format = EFormat.Ilosc, Sumowanie = ESumowanie.Suma,
                Opis = "Prognoza − dostępne − w drodze; 0 = nie zamawiać." });
            wynik.Kolumny.Add(new KolumnaWyniku { Nazwa = "blad_proc", Naglowek = "Błąd prognozy wstecznej %", Format = EFormat.Procent, Sumowanie = ESumowanie.Brak });
            wynik.KolumnyWymiarow = new List<KolumnaWyniku> { kolTow };
            // Only goods with a positive order quantity count towards the two order KPIs.
            var doZam = posortowana.Rows.Cast<DataRow>().Where(r => (decimal)r["do_zamowienia"] > 0).ToList();
            wynik.Kpi.Add(new Kpi { Id = "towary_do_zam", Nazwa = "Towary do zamówienia", Wartosc = doZam.Count, Format = EFormat.Liczba });
            wynik.Kpi.Add(new Kpi { Id = "do_zamowienia", Nazwa = "Do zamówienia (ilość)", Wartosc = doZam.Sum(r => (decimal)r["do_zamowienia"]), Format = EFormat.Ilosc });
            wynik.Kpi.Add(new Kpi { Id = "prognoza_il", Nazwa = "Prognoza ilości", Wartosc = posortowana.Rows.Cast<DataRow>().Sum(r => (decimal)r["prognoza"]), Format = EFormat.Ilosc });
            // Same formula as Blad but over totals from all goods; null when no good sold anything
            // in its backtest window.
            wynik.Kpi.Add(new Kpi { Id = "blad", Nazwa = "Błąd prognozy wstecznej %", Wartosc = sumaWstecz != 0 ? Math.Round(sumaBledu / sumaWstecz * 100m, 1) : (decimal?)null,
                Format = EFormat.Procent, WzrostDobry = false });
            return wynik;
        }

        /// <summary>Wartości kolumny po kolejnych miesiącach okresu; miesiąc bez sprzedaży = 0.</summary>
        private static decimal[] Szereg(IEnumerable<DataRow> wiersze, Okres okres, string kolumna)
        {
            // Whole months between Od and Do; with historia 24 this is 24.
            int n = (okres.Do.Year - okres.Od.Year) * 12 + okres.Do.Month - okres.Od.Month;
            var y = new decimal[n];
            // Rows whose month is not a DateTime, such as DBNull, are skipped.
            foreach (var r in wiersze.Where(r => r["miesiac"] is DateTime))
            {
                var m = (DateTime)r["miesiac"];
                // Month offset from Od: a row in May with Od in March of the same year lands at 2.
                int i = (m.Year - okres.Od.Year) * 12 + m.Month - okres.Od.Month;
                // Months outside the period are ignored, and several rows for one month are added
                // together.
                if (i >= 0 && i < n) y[i] += Dec(r[kolumna]);
            }
            return y;
        }

        /// <summary>Ile ostatnich miesięcy historii sprawdza prognoza wsteczna: horyzont, najwyżej 1/3 historii, co najmniej 1.</summary>
        private static int Wstecz(int n, int horyzont) => Math.Max(1, Math.Min(horyzont, n / 3));

        /// <summary>
        /// Prognoza <paramref name="h"/> kolejnych miesięcy szeregu <paramref name="y"/> (od najstarszego, pierwszy
        /// miesiąc kalendarza <paramref name="miesiac1"/>; miesiące przed pierwszą sprzedażą pomijane): sezonowość
        /// miesięcy (średnia miesiąca / średnia, przy co najmniej 12 miesiącach), trend liniowy na szeregu bez
        /// sezonowości (przy co najmniej 6), wynik nie mniejszy niż 0.
        /// </summary>
        public static decimal[] Prognozuj(IList<decimal> y, int miesiac1, int h)
        {
            // The result always has h slots (none for h ≤ 0), left at 0 unless filled below.
            var f = new decimal[Math.Max(0, h)];
            // p counts the leading zero months that are dropped; it also shifts the calendar
            // mapping in mies.
            int p = 0;
            while (p < y.Count && y[p] == 0) p++;
            int n = y.Count - p;
            // An empty or all-zero series, or a non-positive horizon, returns all zeros.
            if (n == 0 || h <= 0) return f;
            // Miesiąc kalendarza (0–11) i-tego elementu szeregu liczonego od pierwszej sprzedaży.
            Func<int, int> mies = i => (miesiac1 - 1 + p + i) % 12;
            // Computed in double; only the final forecast is converted back to decimal and
            // rounded.
            var x = y.Skip(p).Select(v => (double)v).ToList();
            double srednia = x.Average();
            var sez = Enumerable.Repeat(1.0, 12).ToArray();
            // Seasonality only with at least 12 months, so every calendar month has a sample for
            // Average; otherwise each index stays 1. Example: January averaging 150 against an
            // overall mean of 100 → 1.5.
            if (n >= 12 && srednia != 0)
                for (int m = 0; m < 12; m++)
                    sez[m] = Enumerable.Range(0, n).Where(i => mies(i) == m).Average(i => x[i]) / srednia;
            // Szereg bez sezonowości — miesiące o sezonowości 0 (nigdy nie sprzedawane) nie wchodzą do trendu.
            var punkty = Enumerable.Range(0, n).Where(i => sez[mies(i)] > 0).Select(i => Tuple.Create((double)i, x[i] / sez[mies(i)])).ToList();
            // With fewer than 6 points, a is the deseasonalised mean and b stays 0, giving a flat
            // level.
            double a = punkty.Count > 0 ? punkty.Average(q => q.Item2) : 0, b = 0;
            if (punkty.Count >= 6)
            {
                // Least squares over (index, deseasonalised value): b = Σ(x − x̄)(y − ȳ) / Σ(x −
                // x̄)², a = ȳ − b·x̄. Example: six months 10, 12, …, 20 with seasonality 1 give x̄
                // 2.5, ȳ 15, b = 35 / 17.5 = 2, a = 10.
                double sx = punkty.Average(q => q.Item1), sy = a;
                double licz = punkty.Sum(q => (q.Item1 - sx) * (q.Item2 - sy)), mian = punkty.Sum(q => (q.Item1 - sx) * (q.Item1 - sx));
                b = mian != 0 ? licz / mian : 0;
                a = sy - b * sx;
            }
            // Index n + k continues past the last point and is multiplied by that calendar month's
            // index, then floored at 0; in the example above the first forecast is 10 + 2·6 = 22.
            // A month with seasonality 0 always forecasts 0.
            for (int k = 0; k < h; k++)
                f[k] = Math.Round((decimal)Math.Max(0, (a + b * (n + k)) * sez[mies(n + k)]), 2);
            return f;
        }

        /// <summary>Σ |fakt − prognoza| / Σ |fakt| × 100; null bez sprzedaży.</summary>
        private static decimal? Blad(IList<decimal> fakt, IList<decimal> prognoza)
        {
            decimal mian = fakt.Sum(Math.Abs);
            // Null when every actual value is zero, so no error percentage is reported.
            if (mian == 0) return null;
            // Example: sales 100 and 50 against forecasts 110 and 40 give (10 + 10) / 150 × 100 =
            // 13.3.
            return Math.Round(fakt.Select((x, i) => Math.Abs(x - prognoza[i])).Sum() / mian * 100m, 1);
        }

        /// <summary>„1 miesiąc”, „3 miesiące”, „5 miesięcy”.</summary>
        private static string Miesiecy(int n) => Pulpit.Licz(n, "miesiąc", "miesiące", "miesięcy");

        /// <summary>
        /// Null and DBNull count as 0; other values are converted with InvariantCulture.
        /// </summary>
        private static decimal Dec(object o) => o == null || o is DBNull ? 0m : Convert.ToDecimal(o, CultureInfo.InvariantCulture);
    }
}
