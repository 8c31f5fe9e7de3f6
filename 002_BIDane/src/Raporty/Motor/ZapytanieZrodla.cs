using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BI.Dane.Raporty.Motor
{
    /// <summary>Zapytanie SQL z parametrami; klucze parametrów bez „@”.</summary>
    public class Zapytanie
    {
        public string Sql { get; set; }
        public Dictionary<string, object> Parametry { get; set; }
    }

    /// <summary>
    /// Część FROM … WHERE jednego zapytania na źródle raportu: tylko joiny, których wymagają użyte
    /// wymiary, miary, kolumny i filtry (razem z ich zależnościami), warunki filtrów z wartościami
    /// w parametrach, okres na kolumnie daty źródła, korekty i stałe parametry.
    /// </summary>
    internal sealed class ZapytanieZrodla
    {
        private static readonly Regex ParametrFiltra = new Regex(@"\{p:([A-Za-z0-9_]+)\}", RegexOptions.Compiled);
        private static readonly Regex ParametrSql = new Regex(@"(?<!@)@([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.Compiled);

        private readonly DefinicjaRaportu _def;
        private readonly ParametryRaportu _par;
        private readonly KontekstRaportu _ctx;
        private readonly HashSet<string> _aliasy = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<string> _warunki = new List<string>();
        private readonly Dictionary<string, object> _parametry = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ZapytanieZrodla(DefinicjaRaportu def, ParametryRaportu par, KontekstRaportu ctx, Okres okres)
        {
            _def = def;
            _par = par;
            _ctx = ctx;
            var zr = def.Zrodlo;
            // Wybrany typ daty; źródło z jedną kolumną daty używa jej dla obu typów.
            KolumnaDaty = par.TypDaty == ETypDaty.DataSprzedazy
                ? zr.KolumnaDatyMag ?? zr.KolumnaDatyWyst
                : zr.KolumnaDatyWyst ?? zr.KolumnaDatyMag;

            _parametry["od"] = okres.Od;
            _parametry["do"] = okres.Do;
            _parametry["dzis"] = ctx.Dzis.Date;
            _parametry["dni"] = okres.LiczbaDni;
            foreach (var kv in def.StaleParametry) _parametry[kv.Key] = kv.Value;

            foreach (var f in def.Filtry)
            {
                // Parametr (bez SQL) idzie do zapytania jako @id — czyta go źródło albo {p:id}.
                if (f.TylkoParametr || string.IsNullOrEmpty(f.Sql))
                {
                    _parametry[BudowniczyZapytania.Identyfikator(f.Id)] = BudowniczyZapytania.WartoscParametru(f, par, ctx);
                    continue;
                }
                var warunek = BudowniczyZapytania.Warunek(f, par, _parametry);
                if (warunek == null) continue;
                _warunki.Add(Wyrazenie(warunek));
                Wymaga(f.Joiny);
            }

            // Okres półotwarty [od, do) na kolumnie daty; źródło z okresem w podzapytaniu czyta @od/@do samo.
            OkresNaKolumnieDaty = zr.MaOkres && !zr.OkresTylkoWPodzapytaniu && KolumnaDaty != null;
            if (OkresNaKolumnieDaty)
                _warunki.Add(KolumnaDaty + " >= @od AND " + KolumnaDaty + " < @do");
            if (!par.ZKorektami && !string.IsNullOrEmpty(zr.SqlBezKorekt))
                _warunki.Add(zr.SqlBezKorekt);
        }

        /// <summary>Kolumna daty źródła dla typu daty z parametrów (podstawia się za {data}).</summary>
        internal string KolumnaDaty { get; }

        /// <summary>Okres raportu zawęża własną kolumnę daty źródła (nie podzapytanie).</summary>
        internal bool OkresNaKolumnieDaty { get; }

        internal void Wymaga(string[] aliasy)
        {
            if (aliasy != null) foreach (var a in aliasy) _aliasy.Add(a);
        }

        /// <summary>Aliasy joinów źródła użyte w surowym SQL (ORDER BY, GROUP BY rejestru), który nie ma Wymaga.</summary>
        internal void WymagaWTekscie(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return;
            foreach (var j in _def.Zrodlo.Joiny)
                if (Regex.IsMatch(sql, @"(?<![A-Za-z0-9_.])" + Regex.Escape(j.Key) + @"\."))
                    _aliasy.Add(j.Key);
        }

        /// <summary>Podstawia {data} (kolumna daty) i {p:id} (parametr @id z wartością filtra-parametru).</summary>
        internal string Wyrazenie(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;
            if (KolumnaDaty != null) sql = sql.Replace("{data}", KolumnaDaty);
            return ParametrFiltra.Replace(sql, m =>
            {
                string id = m.Groups[1].Value;
                if (!_parametry.ContainsKey(id))
                {
                    // Miara może czytać parametr, którego ten raport nie definiuje (próg marży w SPR-04) —
                    // wtedy wartość domyślna parametru o tym Id z innego raportu katalogu, a bez niego NULL.
                    var f = _def.Filtry.FirstOrDefault(x => x.Id == id)
                        ?? KatalogRaportow.Wszystkie.SelectMany(d => d.Filtry).FirstOrDefault(x => x.Id == id && x.TylkoParametr);
                    _parametry[id] = f != null ? BudowniczyZapytania.WartoscParametru(f, _par, _ctx) : DBNull.Value;
                }
                return "@" + id;
            });
        }

        /// <summary>
        /// Składa zapytanie: SELECT [TOP n] lista FROM źródło + potrzebne joiny WHERE warunki [GROUP BY] [ORDER BY].
        /// Zostają tylko parametry, do których SQL się odwołuje.
        /// </summary>
        internal Zapytanie Zbuduj(string lista, string grupuj, string sortuj, int top = 0, IDictionary<string, object> zmiany = null)
        {
            var zr = _def.Zrodlo;
            string baza = Wyrazenie(zr.Sql.Trim());
            string warunekZrodla = null;
            int where = PozycjaWhere(baza);
            if (where >= 0)
            {
                warunekZrodla = baza.Substring(where + 5).Trim();
                baza = baza.Substring(0, where).TrimEnd();
            }

            // Aliasy wymagane pośrednio (Zaleznosci), aż nic nie przybywa.
            var potrzebne = new HashSet<string>(_aliasy, StringComparer.Ordinal);
            var kolejka = new Queue<string>(potrzebne);
            while (kolejka.Count > 0)
            {
                string[] zal;
                if (zr.Zaleznosci.TryGetValue(kolejka.Dequeue(), out zal))
                    foreach (var a in zal)
                        if (potrzebne.Add(a)) kolejka.Enqueue(a);
            }

            var sb = new StringBuilder();
            sb.Append("SELECT ");
            if (top > 0) sb.Append("TOP ").Append(top).Append(' ');
            sb.Append(lista).Append('\n');
            if (!baza.StartsWith("FROM", StringComparison.OrdinalIgnoreCase) || baza.Length > 4 && !char.IsWhiteSpace(baza[4]))
                sb.Append("FROM ");
            sb.Append(baza);
            // Joiny w kolejności dodania w źródle — zależności są dodawane przed joinami, które ich używają.
            foreach (var j in zr.Joiny)
                if (potrzebne.Contains(j.Key))
                    sb.Append('\n').Append(Wyrazenie(j.Value));
            var warunki = new List<string>();
            if (!string.IsNullOrEmpty(warunekZrodla)) warunki.Add(warunekZrodla);
            warunki.AddRange(_warunki);
            if (warunki.Count > 0)
                sb.Append("\nWHERE ").Append(warunki.Count == 1 ? warunki[0] : string.Join("\n  AND ", warunki.Select(w => "(" + w + ")")));
            if (!string.IsNullOrEmpty(grupuj)) sb.Append("\nGROUP BY ").Append(grupuj);
            if (!string.IsNullOrEmpty(sortuj)) sb.Append("\nORDER BY ").Append(sortuj);

            string sql = sb.ToString();
            var uzyte = new HashSet<string>(ParametrSql.Matches(sql).Cast<Match>().Select(m => m.Groups[1].Value), StringComparer.OrdinalIgnoreCase);
            var parametry = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in _parametry)
                if (uzyte.Contains(kv.Key))
                    parametry[kv.Key] = zmiany != null && zmiany.ContainsKey(kv.Key) ? zmiany[kv.Key] : kv.Value;
            return new Zapytanie { Sql = sql, Parametry = parametry };
        }

        /// <summary>Pozycja ostatniego WHERE poza nawiasami i napisami; -1, gdy go nie ma.</summary>
        private static int PozycjaWhere(string sql)
        {
            int glebokosc = 0, wynik = -1;
            bool napis = false;
            for (int i = 0; i < sql.Length; i++)
            {
                char c = sql[i];
                if (napis) { if (c == '\'') napis = false; continue; }
                if (c == '\'') napis = true;
                else if (c == '(') glebokosc++;
                else if (c == ')') glebokosc--;
                else if (glebokosc == 0 && (c == 'W' || c == 'w') && i + 5 <= sql.Length
                    && string.Compare(sql, i, "WHERE", 0, 5, StringComparison.OrdinalIgnoreCase) == 0
                    && (i == 0 || !char.IsLetterOrDigit(sql[i - 1]) && sql[i - 1] != '_')
                    && (i + 5 == sql.Length || !char.IsLetterOrDigit(sql[i + 5]) && sql[i + 5] != '_'))
                    wynik = i;
            }
            return wynik;
        }
    }
}
