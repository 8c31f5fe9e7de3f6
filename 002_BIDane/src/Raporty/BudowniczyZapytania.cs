using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BI.Dane.Raporty.Motor;

namespace BI.Dane.Raporty
{
    /// <summary>
    /// Budowanie zapytań raportów: warunki filtrów i wartości parametrów. Wartość wpisana przez
    /// użytkownika zawsze idzie do zapytania jako parametr, nigdy jako tekst SQL.
    /// </summary>
    public static class BudowniczyZapytania
    {
        /// <summary>
        /// Zapytanie listy pozycji filtra <see cref="DefinicjaFiltru.ZZapytania"/> (klucz, etykieta):
        /// {filtry} = warunki ustawionych filtrów zawężających, @od/@do z okresu.
        /// </summary>
        public static Zapytanie ZbudujListe(DefinicjaRaportu def, DefinicjaFiltru filtr, ParametryRaportu par, Okres okres, KontekstRaportu ctx)
        {
            var parametry = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["od"] = okres.Od,
                ["do"] = okres.Do,
                ["dzis"] = ctx.Dzis.Date
            };
            // Zapytanie listy ma już joiny, których używają filtry zawężające — tu dochodzą tylko warunki.
            var filtry = new StringBuilder();
            foreach (var id in filtr.FiltryZawezajace ?? new string[0])
            {
                var f = def.Filtry.FirstOrDefault(x => x.Id == id);
                var warunek = f == null ? null : Warunek(f, par, parametry);
                if (warunek != null) filtry.Append(" AND (").Append(warunek).Append(')');
            }
            return new Zapytanie { Sql = filtr.SqlPozycji.Replace("{filtry}", filtry.ToString()), Parametry = parametry };
        }

        /// <summary>Liczba z parametru <paramref name="id"/>: wpisana, domyślna filtra definicji albo <paramref name="domyslna"/>.</summary>
        public static decimal ParametrLiczbowy(DefinicjaRaportu def, ParametryRaportu par, string id, decimal domyslna)
        {
            var w = par.Filtry?.FirstOrDefault(x => x.Id == id);
            return Liczba(w?.Tekst) ?? Liczba(def?.Filtry.FirstOrDefault(x => x.Id == id)?.Domyslna) ?? domyslna;
        }

        /// <summary>Tekst do LIKE dopasowywany dosłownie: znaki wieloznaczne % _ [ ujęte w nawiasy.</summary>
        public static string Like(string tekst)
        {
            if (string.IsNullOrEmpty(tekst)) return tekst ?? "";
            var sb = new StringBuilder(tekst.Length + 8);
            foreach (char c in tekst)
            {
                if (c == '%' || c == '_' || c == '[') sb.Append('[').Append(c).Append(']');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Warunek SQL filtra z wartością z parametrów raportu; wartości trafiają do <paramref name="parametry"/>.
        /// null — filtr nic nie zawęża (nic nie wybrano, puste pole, przełącznik wyłączony, parametr).
        /// </summary>
        internal static string Warunek(DefinicjaFiltru f, ParametryRaportu par, IDictionary<string, object> parametry)
        {
            if (f.TylkoParametr || string.IsNullOrEmpty(f.Sql)) return null;
            var w = par.Filtry?.FirstOrDefault(x => x.Id == f.Id);
            string nazwa = "f_" + Identyfikator(f.Id);
            switch (f.Typ)
            {
                case ETypFiltru.Wielowybor:
                    // Brak wpisu w parametrach = wartość domyślna definicji; pusta lista = bez zawężenia.
                    var klucze = w?.Wybrane ?? (string.IsNullOrEmpty(f.Domyslna) ? null : f.Domyslna.Split(',').ToList());
                    var nazwy = new List<string>();
                    foreach (var k in (klucze ?? new List<string>()).Select(x => x?.Trim()).Where(x => !string.IsNullOrEmpty(x)).Distinct())
                    {
                        // Klucze liczbowe muszą być liczbą — inny tekst pomijamy, zamiast wysyłać go do SQL.
                        object v = f.CzyTekstowy ? BazaSubiekta.TekstVarChar(k, 255) : Klucz(k);
                        if (v == null) continue;
                        string n = nazwa + "_" + nazwy.Count.ToString(CultureInfo.InvariantCulture);
                        parametry[n] = v;
                        nazwy.Add("@" + n);
                    }
                    return nazwy.Count == 0 ? null : f.Sql.Replace("{in}", string.Join(", ", nazwy));
                case ETypFiltru.Przelacznik:
                    string stan = string.IsNullOrEmpty(w?.Tekst) ? f.Domyslna : w.Tekst;
                    return stan == "1" ? f.Sql : null;
                case ETypFiltru.Tekst:
                    string t = w?.Tekst?.Trim();
                    if (string.IsNullOrEmpty(t)) return null;
                    // „=tekst” — dokładnie ten tekst; inaczej fragment.
                    parametry[nazwa] = t.StartsWith("=", StringComparison.Ordinal) ? Like(t.Substring(1).Trim()) : "%" + Like(t) + "%";
                    break;
                case ETypFiltru.Liczba:
                    decimal? l = Liczba(w?.Tekst) ?? Liczba(f.Domyslna);
                    if (l == null) return null;
                    parametry[nazwa] = l.Value;
                    break;
                case ETypFiltru.Data:
                    DateTime? d = Data(w?.Tekst) ?? Data(f.Domyslna);
                    if (d == null) return null;
                    parametry[nazwa] = d.Value;
                    break;
                case ETypFiltru.Wartosc:
                case ETypFiltru.Zakres:
                    if (w?.Obiekt == null) return null;
                    parametry[nazwa] = w.Obiekt;
                    parametry[nazwa + "_2"] = w.Obiekt2 ?? DBNull.Value;
                    break;
                default:
                    return null;
            }
            return f.Sql.Replace("{p2}", "@" + nazwa + "_2").Replace("{p}", "@" + nazwa);
        }

        /// <summary>Wartość filtra-parametru (@id, {p:id}): wpisana albo domyślna definicji, w typie filtra.</summary>
        internal static object WartoscParametru(DefinicjaFiltru f, ParametryRaportu par, KontekstRaportu ctx)
        {
            var w = par.Filtry?.FirstOrDefault(x => x.Id == f.Id);
            string tekst = string.IsNullOrWhiteSpace(w?.Tekst) ? f.Domyslna : w.Tekst.Trim();
            switch (f.Typ)
            {
                case ETypFiltru.Liczba: return (object)Liczba(tekst) ?? DBNull.Value;
                case ETypFiltru.Przelacznik: return tekst == "1" ? 1 : 0;
                // Pusta data bez domyślnej = dziś raportu.
                case ETypFiltru.Data: return Data(tekst) ?? ctx.Dzis.Date;
                case ETypFiltru.Wartosc:
                case ETypFiltru.Zakres: return w?.Obiekt ?? DBNull.Value;
                case ETypFiltru.Wielowybor: return DBNull.Value;
                default: return (object)tekst ?? DBNull.Value;
            }
        }

        /// <summary>Id filtra jako nazwa parametru SQL (litery, cyfry, podkreślenie).</summary>
        internal static string Identyfikator(string id)
        {
            var sb = new StringBuilder(id.Length);
            foreach (char c in id) sb.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '_') ? c : '_');
            return sb.ToString();
        }

        internal static decimal? Liczba(string tekst)
        {
            if (string.IsNullOrWhiteSpace(tekst)) return null;
            return decimal.TryParse(tekst.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : (decimal?)null;
        }

        private static DateTime? Data(string tekst)
        {
            if (string.IsNullOrWhiteSpace(tekst)) return null;
            return DateTime.TryParseExact(tekst.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        }

        /// <summary>Klucz liczbowy listy: int, a gdy się nie mieści — decimal; null dla tekstu.</summary>
        private static object Klucz(string tekst)
        {
            if (int.TryParse(tekst, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return i;
            return Liczba(tekst);
        }
    }
}
