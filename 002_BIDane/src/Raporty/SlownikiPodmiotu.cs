/*
 * Loads per-database lookup lists for report filters, caches them, and adds lists that are fixed
 * in code. Wczytaj runs one query per list and turns each two-column result into PozycjaSlownika
 * items through Pozycje. It then reads the custom product field names and price names from
 * tw_Parametr and stores the finished object in a static cache keyed by server and database.
 * Pobierz returns a loaded list or falls back to Stale, and NazwaPola maps ids such as "tw_pole3"
 * or "cena2" to the loaded names. A failing list is recorded in Bledy and left empty, while
 * cancellation stops the whole load.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Threading;

namespace BI.Dane.Raporty
{
    /// <summary>
    /// Key/name pair of one lookup entry; ToString returns only the name, so anything that formats
    /// the item shows the name.
    /// </summary>
    public class PozycjaSlownika
    {
        public string Klucz { get; set; }
        public string Nazwa { get; set; }
        public PozycjaSlownika(string klucz, string nazwa)
        {
            Klucz = klucz;
            Nazwa = nazwa;
        }
        public override string ToString() { return Nazwa; }
    }

    public class SlownikiPodmiotu
    {
        /// <summary>
        /// Shared by all callers. Keys compare ignoring case, so "SRV|Baza" and "srv|baza" reach
        /// the same entry. Wczytaj replaces entries whole and never changes one in place.
        /// </summary>
        private static readonly ConcurrentDictionary<string, SlownikiPodmiotu> _cache
            = new ConcurrentDictionary<string, SlownikiPodmiotu>(StringComparer.OrdinalIgnoreCase);

        public string Baza { get; private set; }
        public DateTime Wczytano { get; private set; }
        /// <summary>
        /// Filled by Wczytaj before the instance is cached. It holds every queried list plus
        /// PoziomyCen, and any of them can be empty after an error.
        /// </summary>
        public Dictionary<ESlownik, List<PozycjaSlownika>> Dane { get; private set; }
        /// <summary>
        /// Index i holds the name of field i+1, as "" when unset. Entries stay null if tw_Parametr
        /// returns no row or its query fails.
        /// </summary>
        public string[] NazwyPolTowaru { get; private set; }
        public string[] NazwyCen { get; private set; }
        /// <summary>
        /// Each message is prefixed by the list name or "tw_Parametr". A non-empty list means some
        /// lists are missing data, not that the whole load failed.
        /// </summary>
        public List<string> Bledy { get; private set; }

        private SlownikiPodmiotu(string baza)
        {
            Baza = baza;
            Dane = new Dictionary<ESlownik, List<PozycjaSlownika>>();
            NazwyPolTowaru = new string[8];
            NazwyCen = new string[10];
            Bledy = new List<string>();
        }

        /// <summary>
        /// Lists that are not loaded fall back to Stale, which builds a new copy on each call
        /// (empty for unknown values). Loaded lists are the instances stored in Dane.
        /// </summary>
        public List<PozycjaSlownika> Pobierz(ESlownik s)
        {
            List<PozycjaSlownika> v;
            return Dane.TryGetValue(s, out v) ? v : Stale(s);
        }

        /// <summary>
        /// Product fields are tried before price levels. Example: "tw_pole3" with NazwyPolTowaru[2]
        /// = "Kolor" gives "Kolor (pole 3)", and "cena2" with NazwyCen[1] = "Hurtowa" gives
        /// "Hurtowa (cena 2)". An unset name or an unrecognised id returns domyslna.
        /// </summary>
        public string NazwaPola(string idWymiaru, string domyslna)
        {
            var nazwa = NazwaZParametrow(idWymiaru, "tw_pole", NazwyPolTowaru, "pole")
                ?? NazwaZParametrow(idWymiaru, "cena", NazwyCen, "cena");
            return nazwa ?? domyslna;
        }

        private static string NazwaZParametrow(string id, string prefiks, string[] nazwy, string rodzaj)
        {
            int n;
            // The ordinal prefix check and NumberStyles.None accept only plain digits after the
            // prefix, so "tw_pole 3", "tw_pole+3" or a bare "tw_pole" yield null.
            if (id == null || !id.StartsWith(prefiks, StringComparison.Ordinal)
                || !int.TryParse(id.Substring(prefiks.Length), NumberStyles.None, CultureInfo.InvariantCulture, out n)) return null;
            // n is 1-based. "tw_pole0" or "tw_pole9" fall outside the 8-entry array and return
            // null instead of throwing.
            if (n < 1 || n > nazwy.Length || string.IsNullOrWhiteSpace(nazwy[n - 1])) return null;
            return nazwy[n - 1] + " (" + rodzaj + " " + n + ")";
        }

        public static SlownikiPodmiotu ZCache(string klucz)
        {
            SlownikiPodmiotu s;
            // ZCache and Wyczysc take the same "server|database" key that Wczytaj stores under
            // (RaportView builds it the same way); a bare database name finds nothing.
            return klucz != null && _cache.TryGetValue(klucz, out s) ? s : null;
        }

        /// <summary>
        /// Removing a key that is not there does nothing. After removal, the next Wczytaj for that
        /// key queries the database whatever the age.
        /// </summary>
        public static void Wyczysc(string klucz)
        {
            if (klucz != null) { SlownikiPodmiotu x; _cache.TryRemove(klucz, out x); }
        }

        /// <summary>
        /// A cached instance younger than 10 minutes is returned unless wymus is set. Otherwise a
        /// new one is built; concurrent callers may each build one, and the last to store it keeps
        /// the cache slot.
        /// </summary>
        public static SlownikiPodmiotu Wczytaj(DanePolaczenia dane, int limitSek, CancellationToken anulowanie, bool wymus = false)
        {
            string klucz = dane.Serwer + "|" + dane.Baza;
            SlownikiPodmiotu cache;
            if (!wymus && _cache.TryGetValue(klucz, out cache) && (DateTime.Now - cache.Wczytano).TotalMinutes < 10)
                return cache;

            var s = new SlownikiPodmiotu(dane.Baza);
            // The per-query timeout is clamped to 5..30 seconds: limitSek 2 gives 5, 60 gives 30,
            // and 12 stays 12.
            int limitSlownika = Math.Min(Math.Max(limitSek, 5), 30);
            Func<string, IDictionary<string, object>, DataTable> q =
                (sql, p) => BazaSubiekta.WykonajTabele(dane, sql, p, limitSlownika, anulowanie);

            s.Zaladuj(ESlownik.Magazyny, q, "SELECT mag_Id, mag_Nazwa FROM dbo.sl_Magazyn ORDER BY mag_Nazwa");
            // Kategorie, like Opiekunowie, Panstwa, Producenci and Dostawcy, lists only entries
            // actually referenced by documents, customers or products, not the whole table.
            s.Zaladuj(ESlownik.Kategorie, q, "SELECT kat_Id, kat_Nazwa FROM dbo.sl_Kategoria WHERE kat_Id IN (SELECT DISTINCT dok_KatId FROM dbo.dok__Dokument WHERE dok_KatId IS NOT NULL) ORDER BY kat_Nazwa");
            // The name is built as "Imie Nazwisko (Identyfikator)". NULL parts become empty and
            // outer spaces are trimmed, so a user with no first name still reads cleanly.
            s.Zaladuj(ESlownik.Uzytkownicy, q, "SELECT uz_Id, RTRIM(LTRIM(ISNULL(uz_Imie, '') + ' ' + ISNULL(uz_Nazwisko, ''))) + ' (' + ISNULL(uz_Identyfikator, '') + ')' FROM dbo.pd_Uzytkownik ORDER BY uz_Nazwisko, uz_Imie");
            s.Zaladuj(ESlownik.Opiekunowie, q, "SELECT uz_Id, RTRIM(LTRIM(ISNULL(uz_Imie, '') + ' ' + ISNULL(uz_Nazwisko, ''))) + ' (' + ISNULL(uz_Identyfikator, '') + ')' FROM dbo.pd_Uzytkownik WHERE uz_Id IN (SELECT DISTINCT kh_IdOpiekun FROM dbo.kh__Kontrahent WHERE kh_IdOpiekun IS NOT NULL) ORDER BY uz_Nazwisko, uz_Imie");
            // For Wystawiajacy and Waluty the same text column serves as both key and name.
            s.Zaladuj(ESlownik.Wystawiajacy, q, "SELECT DISTINCT dok_Wystawil, dok_Wystawil AS nazwa FROM dbo.dok__Dokument WHERE dok_Wystawil IS NOT NULL AND dok_Wystawil <> '' ORDER BY dok_Wystawil");
            s.Zaladuj(ESlownik.GrupyTowarow, q, "SELECT grt_Id, grt_Nazwa FROM dbo.sl_GrupaTw ORDER BY grt_Nazwa");
            s.Zaladuj(ESlownik.CechyTowarow, q, "SELECT ctw_Id, ctw_Nazwa FROM dbo.sl_CechaTw ORDER BY ctw_Nazwa");
            s.Zaladuj(ESlownik.GrupyKontrahentow, q, "SELECT grk_Id, grk_Nazwa FROM dbo.sl_GrupaKh ORDER BY grk_Nazwa");
            s.Zaladuj(ESlownik.CechyKontrahentow, q, "SELECT ckh_Id, ckh_Nazwa FROM dbo.sl_CechaKh ORDER BY ckh_Nazwa");
            s.Zaladuj(ESlownik.Wojewodztwa, q, "SELECT woj_Id, woj_Nazwa FROM dbo.sl_Wojewodztwo ORDER BY woj_Nazwa");
            s.Zaladuj(ESlownik.Panstwa, q, "SELECT pa_Id, pa_Nazwa FROM dbo.sl_Panstwo WHERE pa_Id IN (SELECT DISTINCT adr_IdPanstwo FROM dbo.adr__Ewid WHERE adr_TypAdresu = 1 AND adr_IdPanstwo IS NOT NULL) ORDER BY pa_Nazwa");
            s.Zaladuj(ESlownik.Producenci, q, "SELECT a.adr_IdObiektu, a.adr_Nazwa FROM dbo.adr__Ewid a WHERE a.adr_TypAdresu = 1 AND a.adr_IdObiektu IN (SELECT DISTINCT tw_IdProducenta FROM dbo.tw__Towar WHERE tw_IdProducenta IS NOT NULL) ORDER BY a.adr_Nazwa");
            s.Zaladuj(ESlownik.Dostawcy, q, "SELECT a.adr_IdObiektu, a.adr_Nazwa FROM dbo.adr__Ewid a WHERE a.adr_TypAdresu = 1 AND a.adr_IdObiektu IN (SELECT DISTINCT tw_IdPodstDostawca FROM dbo.tw__Towar WHERE tw_IdPodstDostawca IS NOT NULL) ORDER BY a.adr_Nazwa");
            s.Zaladuj(ESlownik.Waluty, q, "SELECT DISTINCT dok_Waluta, dok_Waluta AS nazwa FROM dbo.dok__Dokument WHERE dok_Waluta IS NOT NULL AND dok_Waluta <> '' ORDER BY dok_Waluta");
            // Rates are ordered by vat_Pozycja, and hidden ones are left out; a NULL visibility
            // flag counts as visible.
            s.Zaladuj(ESlownik.StawkiVat, q, "SELECT vat_Id, vat_Nazwa FROM dbo.sl_StawkaVAT WHERE ISNULL(vat_CzyWidoczna, 1) = 1 ORDER BY vat_Pozycja");
            s.Zaladuj(ESlownik.FormyPlatnosci, q, "SELECT fp_Id, fp_Nazwa FROM dbo.sl_FormaPlatnosci ORDER BY fp_Nazwa");
            s.Zaladuj(ESlownik.Branze, q, "SELECT bra_Id, bra_Nazwa FROM dbo.sl_CrmBranza ORDER BY bra_Nazwa");
            s.Zaladuj(ESlownik.Regiony, q, "SELECT reg_Id, reg_Nazwa FROM dbo.sl_CrmRegion ORDER BY reg_Nazwa");
            s.Zaladuj(ESlownik.ZrodlaPozyskania, q, "SELECT zpo_Id, zpo_Nazwa FROM dbo.sl_CrmZrodloPozyskania ORDER BY zpo_Nazwa");

            // nazwy pól własnych towaru i poziomów cen
            try
            {
                // Column order matters: the loops below read the first 8 columns as field names
                // and the next 10 as price names, by position.
                var pr = q("SELECT TOP 1 twp_Nazwa1, twp_Nazwa2, twp_Nazwa3, twp_Nazwa4, twp_Nazwa5, twp_Nazwa6, twp_Nazwa7, twp_Nazwa8, twp_NazwaCeny1, twp_NazwaCeny2, twp_NazwaCeny3, twp_NazwaCeny4, twp_NazwaCeny5, twp_NazwaCeny6, twp_NazwaCeny7, twp_NazwaCeny8, twp_NazwaCeny9, twp_NazwaCeny10 FROM dbo.tw_Parametr", null);
                // With no row, both arrays stay all null, which NazwaZParametrow and the price
                // loop treat as unset.
                if (pr.Rows.Count > 0)
                {
                    var w = pr.Rows[0];
                    for (int i = 0; i < 8; i++) s.NazwyPolTowaru[i] = Tekst(w[i]);
                    for (int i = 0; i < 10; i++) s.NazwyCen[i] = Tekst(w[8 + i]);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception wyj) { s.Bledy.Add("tw_Parametr: " + wyj.Message); }

            // PoziomyCen is built from the loaded names instead of a query, with the price number
            // as key. Example: names only for prices 1 and 3 give keys "1" and "3" labelled "Name
            // (1)" and "Name (3)", so gaps in numbering are kept.
            var ceny = new List<PozycjaSlownika>();
            for (int i = 1; i <= 10; i++)
            {
                string nz = s.NazwyCen[i - 1];
                if (!string.IsNullOrWhiteSpace(nz))
                    ceny.Add(new PozycjaSlownika(i.ToString(CultureInfo.InvariantCulture), nz + " (" + i + ")"));
            }
            s.Dane[ESlownik.PoziomyCen] = ceny;

            // The timestamp is set after all loading, so the 10-minute age counts from the end of
            // the load.
            s.Wczytano = DateTime.Now;
            // Overwrites any older entry. It is stored even when Bledy has messages, so a partial
            // load is served until it ages out or a forced reload replaces it.
            _cache[klucz] = s;
            return s;
        }

        /// <summary>
        /// Builds a list query from the report definition and filter and runs it through ctx.
        /// Pozycje reads the id from column 0 and the name from column 1 by position. The result is
        /// not cached.
        /// </summary>
        public static List<PozycjaSlownika> ZZapytania(DefinicjaRaportu def, DefinicjaFiltru filtr,
            ParametryRaportu par, KontekstRaportu ctx, CancellationToken anulowanie)
        {
            var zap = BudowniczyZapytania.ZbudujListe(def, filtr, par, par.Okres, ctx);
            return Pozycje(ctx.Wykonaj(zap.Sql, zap.Parametry, anulowanie));
        }

        /// <summary>
        /// Rows with a null or empty key are skipped, and a blank name is replaced, e.g. key 42
        /// gives "(bez nazwy) 42".
        /// </summary>
        private static List<PozycjaSlownika> Pozycje(DataTable t)
        {
            var l = new List<PozycjaSlownika>();
            foreach (DataRow r in t.Rows)
            {
                var klucz = Convert.ToString(r[0], CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(klucz)) continue;
                var nazwa = Tekst(r[1]);
                l.Add(new PozycjaSlownika(klucz, string.IsNullOrWhiteSpace(nazwa) ? "(bez nazwy) " + klucz : nazwa));
            }
            return l;
        }

        /// <summary>
        /// Cancellation is rethrown so the whole Wczytaj stops, instead of being recorded as one
        /// more list error.
        /// </summary>
        private void Zaladuj(ESlownik slownik, Func<string, IDictionary<string, object>, DataTable> q, string sql)
        {
            try { Dane[slownik] = Pozycje(q(sql, null)); }
            catch (OperationCanceledException) { throw; }
            catch (Exception wyj)
            {
                // Blad pojedynczego slownika nie blokuje pozostalych - slownik zostaje pusty.
                Bledy.Add(slownik.ToString() + ": " + wyj.Message);
                Dane[slownik] = new List<PozycjaSlownika>();
            }
        }

        /// <summary>
        /// Null and DBNull become "", and any other value becomes invariant-culture text with
        /// surrounding whitespace trimmed.
        /// </summary>
        private static string Tekst(object o)
        {
            return (o == null || o == DBNull.Value) ? "" : Convert.ToString(o, CultureInfo.InvariantCulture).Trim();
        }

        /// <summary>
        /// One shared instance that Stale does not return, so Pobierz never reaches it.
        /// </summary>
        public static readonly List<PozycjaSlownika> RodzajeRozrachunku = new List<PozycjaSlownika>(new[]
        {
            new PozycjaSlownika("1", "wobec kontrahenta (przelew, gotówka, kredyt kupiecki)"),
            new PozycjaSlownika("4", "płatność kartą (od centrum kart)"),
            new PozycjaSlownika("5", "kredyt ratalny"),
            new PozycjaSlownika("6", "cesja"),
            new PozycjaSlownika("7", "szybka płatność")
        });

        /// <summary>
        /// True only for values that Stale has a case for, since each case returns a non-empty
        /// list.
        /// </summary>
        public static bool JestStaly(ESlownik s) { var v = Stale(s); return v != null && v.Count > 0; }

        /// <summary>
        /// Builds a new list on every call, so a caller changing its copy does not affect others.
        /// Values without a case get an empty list.
        /// </summary>
        public static List<PozycjaSlownika> Stale(ESlownik s)
        {
            switch (s)
            {
                case ESlownik.TypyDokSprzedazy:
                    return new List<PozycjaSlownika>(new[]
                    {
                        new PozycjaSlownika("2", "FS — faktura sprzedaży"),
                        new PozycjaSlownika("21", "PA — paragon"),
                        new PozycjaSlownika("6", "KFS — korekta faktury"),
                        new PozycjaSlownika("14", "ZW — zwrot detaliczny"),
                        new PozycjaSlownika("4", "RS — rachunek"),
                        new PozycjaSlownika("62", "FM — faktura marża"),
                        new PozycjaSlownika("67", "KFM — korekta faktury marża")
                    });
                case ESlownik.TypyDokZakupu:
                    return new List<PozycjaSlownika>(new[]
                    {
                        new PozycjaSlownika("1", "FZ — faktura zakupu"),
                        new PozycjaSlownika("5", "KFZ — korekta faktury zakupu"),
                        new PozycjaSlownika("15", "ZD — zamówienie do dostawcy")
                    });
                case ESlownik.TypyDokMagazynowych:
                    return new List<PozycjaSlownika>(new[]
                    {
                        new PozycjaSlownika("10", "PZ"), new PozycjaSlownika("11", "WZ"),
                        new PozycjaSlownika("12", "PW"), new PozycjaSlownika("13", "RW"),
                        new PozycjaSlownika("9", "MM"), new PozycjaSlownika("29", "IW")
                    });
                case ESlownik.RodzajeTowaru:
                    return new List<PozycjaSlownika>(new[]
                    {
                        new PozycjaSlownika("1", "towar"), new PozycjaSlownika("2", "usługa"),
                        new PozycjaSlownika("4", "opakowanie"), new PozycjaSlownika("8", "komplet"),
                        new PozycjaSlownika("16", "opłata")
                    });
                case ESlownik.StatusyZK:
                    return new List<PozycjaSlownika>(new[]
                    {
                        new PozycjaSlownika("0", "niezrealizowane"), new PozycjaSlownika("1", "zrealizowane częściowo"),
                        new PozycjaSlownika("2", "zrealizowane różnicowo"), new PozycjaSlownika("4", "zrealizowane całkowicie"),
                        new PozycjaSlownika("8", "zrealizowane zaliczką pośrednią"), new PozycjaSlownika("16", "zrealizowane zaliczką końcową")
                    });
                // Keys 1..7 run from on time to more than 90 days.
                case ESlownik.PrzedzialyWieku:
                    return new List<PozycjaSlownika>(new[]
                    {
                        new PozycjaSlownika("1", "w terminie"), new PozycjaSlownika("2", "1–7 dni"), new PozycjaSlownika("3", "8–14 dni"),
                        new PozycjaSlownika("4", "15–30 dni"), new PozycjaSlownika("5", "31–60 dni"), new PozycjaSlownika("6", "61–90 dni"), new PozycjaSlownika("7", "ponad 90 dni")
                    });
                default:
                    return new List<PozycjaSlownika>();
            }
        }
    }
}
