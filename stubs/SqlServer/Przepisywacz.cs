// Zastępuje Microsoft SQL Server na maszynach bez niego: przepisuje T-SQL na SQL PostgreSQL
// token po tokenie. Tokeny i kontrolę składni daje ScriptDom (TSql160Parser); resztę niosą
// funkcje, operatory i widoki, które skrypt wspolne.sql tworzy w każdej bazie PostgreSQL.
//
// Jak rozszerzać: nowa funkcja T-SQL o tej samej kolejności argumentów — wpis w Nazwy
// (T-SQL → nazwa w PostgreSQL) i funkcja w wspolne.sql; funkcja z nazwą części daty jako
// pierwszym argumentem — wpis w FunkcjeCzesci; nowy typ w CONVERT/CAST — wpis w Typy;
// nowy styl CONVERT — wpis w Style; postać wymagająca przestawienia tokenów — wpis w Obslugi.

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerZastepczy
{
    /// <summary>Błąd zgłaszany klientowi z numerem SQL Server.</summary>
    public class BladSql : Exception
    {
        public readonly int Numer;
        public BladSql(int numer, string tresc) : base(tresc) { Numer = numer; }
    }

    public class WynikPrzepisania
    {
        public string Sql;
        /// <summary>Nazwy parametrów (małymi literami, z „@”) w kolejności $1, $2, …</summary>
        public List<string> Parametry = new List<string>();
        /// <summary>Nazwa małymi literami → pisownia z zapytania (PostgreSQL zwraca nazwy kolumn małymi literami).</summary>
        public Dictionary<string, string> Nazwy = new Dictionary<string, string>();
    }

    public class Przepisywacz
    {
        // ————————————————————————— tabele (tu rozszerzać)

        /// <summary>Funkcje T-SQL przenoszone pod inną nazwą (argumenty bez zmian).</summary>
        static readonly Dictionary<string, string> Nazwy = new Dictionary<string, string>
        {
            ["ISNULL"] = "isnull", ["LEN"] = "len", ["GETDATE"] = "getdate", ["SYSDATETIME"] = "getdate",
            ["CHARINDEX"] = "charindex", ["YEAR"] = "year", ["MONTH"] = "month", ["DAY"] = "day",
            ["EOMONTH"] = "eomonth", ["STUFF"] = "stuff", ["COUNT_BIG"] = "count", ["REPLICATE"] = "repeat",
            ["SPACE"] = "space", ["NEWID"] = "gen_random_uuid", ["DATEFROMPARTS"] = "make_date",
            ["ROUND"] = "round", ["SQUARE"] = "square", ["ATN2"] = "atan2", ["LOG"] = "ln",
        };

        /// <summary>Funkcje, których pierwszy argument to nazwa części daty (day, month…).</summary>
        static readonly Dictionary<string, string> FunkcjeCzesci = new Dictionary<string, string>
        {
            ["DATEADD"] = "dateadd", ["DATEDIFF"] = "datediff", ["DATEPART"] = "datepart", ["DATENAME"] = "datename",
        };

        /// <summary>Skróty części daty → nazwa, którą rozumieją funkcje z wspolne.sql.</summary>
        static readonly Dictionary<string, string> Czesci = new Dictionary<string, string>
        {
            ["YEAR"] = "year", ["YY"] = "year", ["YYYY"] = "year", ["QUARTER"] = "quarter", ["QQ"] = "quarter", ["Q"] = "quarter",
            ["MONTH"] = "month", ["MM"] = "month", ["M"] = "month", ["DAYOFYEAR"] = "dayofyear", ["DY"] = "dayofyear", ["Y"] = "dayofyear",
            ["DAY"] = "day", ["DD"] = "day", ["D"] = "day", ["WEEK"] = "week", ["WK"] = "week", ["WW"] = "week",
            ["WEEKDAY"] = "weekday", ["DW"] = "weekday", ["W"] = "weekday", ["HOUR"] = "hour", ["HH"] = "hour",
            ["MINUTE"] = "minute", ["MI"] = "minute", ["N"] = "minute", ["SECOND"] = "second", ["SS"] = "second", ["S"] = "second",
            ["MILLISECOND"] = "millisecond", ["MS"] = "millisecond", ["ISO_WEEK"] = "iso_week", ["ISOWK"] = "iso_week", ["ISOWW"] = "iso_week",
        };

        /// <summary>Typy w CONVERT/CAST: T-SQL → PostgreSQL ({0} = długość/precyzja z nawiasu, gdy jest).</summary>
        static readonly Dictionary<string, string> Typy = new Dictionary<string, string>
        {
            ["INT"] = "int", ["INTEGER"] = "int", ["BIGINT"] = "bigint", ["SMALLINT"] = "smallint", ["TINYINT"] = "smallint",
            ["BIT"] = "boolean", ["DECIMAL"] = "numeric{0}", ["NUMERIC"] = "numeric{0}", ["MONEY"] = "numeric(19,4)",
            ["SMALLMONEY"] = "numeric(10,4)", ["FLOAT"] = "float8", ["REAL"] = "float4", ["DATETIME"] = "timestamp",
            ["DATETIME2"] = "timestamp", ["SMALLDATETIME"] = "timestamp", ["DATETIMEOFFSET"] = "timestamp", ["DATE"] = "date",
            ["TIME"] = "time", ["VARCHAR"] = "varchar{0}", ["NVARCHAR"] = "varchar{0}", ["CHAR"] = "varchar{0}",
            ["NCHAR"] = "varchar{0}", ["TEXT"] = "text", ["NTEXT"] = "text", ["UNIQUEIDENTIFIER"] = "uuid",
        };

        /// <summary>Style CONVERT dla dat zamienianych na tekst → wzorzec to_char.</summary>
        static readonly Dictionary<string, string> Style = new Dictionary<string, string>
        {
            ["23"] = "YYYY-MM-DD", ["120"] = "YYYY-MM-DD HH24:MI:SS", ["20"] = "YYYY-MM-DD HH24:MI:SS",
            ["121"] = "YYYY-MM-DD HH24:MI:SS.MS", ["21"] = "YYYY-MM-DD HH24:MI:SS.MS", ["126"] = "YYYY-MM-DD\"T\"HH24:MI:SS.MS",
            ["104"] = "DD.MM.YYYY", ["103"] = "DD/MM/YYYY", ["102"] = "YYYY.MM.DD", ["112"] = "YYYYMMDD", ["108"] = "HH24:MI:SS",
        };

        /// <summary>Zmienne globalne @@… → wartość.</summary>
        static readonly Dictionary<string, string> Globalne = new Dictionary<string, string>
        {
            ["@@DATEFIRST"] = "7", ["@@SPID"] = "51", ["@@LANGUAGE"] = "'us_english'", ["@@SERVERNAME"] = "'" + PisarzTds.NazwaSerwera + "'",
            ["@@VERSION"] = "'Microsoft SQL Server 2019 (zastepczy na PostgreSQL)'", ["@@ROWCOUNT"] = "0", ["@@TRANCOUNT"] = "0",
        };

        /// <summary>Słowa zastrzeżone w PostgreSQL, a w T-SQL zwykłe identyfikatory — idą w cudzysłowie.</summary>
        static readonly HashSet<string> ZastrzezonePg = new HashSet<string>
        {
            "ANALYSE", "ANALYZE", "ARRAY", "ASYMMETRIC", "BOTH", "DO", "FALSE", "LATERAL", "LEADING", "LIMIT", "OFFSET", "ONLY",
            "PLACING", "RETURNING", "SOME", "SYMMETRIC", "TRUE", "VARIADIC", "WINDOW", "COLLATION", "CONCURRENTLY", "FREEZE",
            "ILIKE", "NOTNULL", "OVERLAPS", "SIMILAR", "VERBOSE", "LOCALTIME", "LOCALTIMESTAMP", "CURRENT_CATALOG", "CURRENT_ROLE",
        };

        /// <summary>Polecenia, które serwer przyjmuje bez skutku (ustawienia sesji).</summary>
        static readonly HashSet<Type> Pomijane = new HashSet<Type>
        {
            typeof(PredicateSetStatement), typeof(SetOnOffStatement), typeof(SetTransactionIsolationLevelStatement),
            typeof(SetCommandStatement), typeof(UseStatement),
        };

        /// <summary>Postacie wymagające przestawienia tokenów: nazwa funkcji → obsługa (zwraca indeks za wywołaniem).</summary>
        readonly Dictionary<string, Func<StringBuilder, int, int>> Obslugi;

        // ————————————————————————— stan

        class Tok { public string T, U; public TSqlTokenType Typ; public bool Spacja; public int Org; }

        readonly List<Tok> t = new List<Tok>();
        int[] para;
        readonly Dictionary<int, List<(int prio, string tekst)>> wstawki = new Dictionary<int, List<(int, string)>>();
        readonly HashSet<int> konceZdan = new HashSet<int>();
        readonly HashSet<string> zadeklarowane;
        readonly ICollection<string> bazy;
        readonly WynikPrzepisania wynik = new WynikPrzepisania();

        Przepisywacz(IEnumerable<string> parametry, ICollection<string> bazy)
        {
            zadeklarowane = new HashSet<string>(parametry.Select(p => p.ToLowerInvariant()));
            this.bazy = bazy;
            Obslugi = new Dictionary<string, Func<StringBuilder, int, int>>
            {
                ["CONVERT"] = Konwersja, ["TRY_CONVERT"] = Konwersja, ["CAST"] = Rzutowanie, ["TRY_CAST"] = Rzutowanie,
                ["IIF"] = Iif, ["STRING_AGG"] = StringAgg,
            };
        }

        /// <summary>Przepisuje wsad T-SQL; <paramref name="parametry"/> — nazwy zadeklarowanych parametrów (z „@”).</summary>
        public static WynikPrzepisania Przepisz(string sql, IEnumerable<string> parametry, ICollection<string> bazy)
        {
            var p = new Przepisywacz(parametry, bazy);
            for (string poprz = null; poprz != sql; ) { poprz = sql; sql = Rozwin(sql); }
            p.Tokenizuj(sql);
            p.wynik.Sql = p.t.Count == 0 ? "" : p.Zakres(0, p.t.Count).Trim();
            return p.wynik;
        }

        /// <summary>
        /// IF OBJECT_ID('…') IS NULL … ELSE … (obiekt istnieje) i EXEC sp_executesql N'…' — tak SqlClient
        /// pyta o listę baz (GetSchema("Databases")); parametry wewnętrzne mają te same nazwy co zewnętrzne.
        /// </summary>
        static string Rozwin(string sql)
        {
            var skrypt = new TSql160Parser(true).Parse(new StringReader(sql), out IList<ParseError> bledy) as TSqlScript;
            var zdania = bledy.Count > 0 ? null : skrypt.Batches.SelectMany(b => b.Statements).ToList();
            if (zdania == null || zdania.Count != 1) return sql;
            var zd = zdania[0];
            // OBJECT_ID is never evaluated here. The branch kept depends only on the form of the
            // test: IS NOT NULL keeps THEN, and IS NULL keeps ELSE, or THEN when there is no ELSE.
            // SQL Server, by contrast, looks the object up first.
            if (zd is IfStatement jesli && jesli.Predicate is BooleanIsNullExpression czyNull &&
                czyNull.Expression is FunctionCall f && f.FunctionName.Value.Equals("OBJECT_ID", StringComparison.OrdinalIgnoreCase))
                zd = czyNull.IsNot ? jesli.ThenStatement : jesli.ElseStatement ?? jesli.ThenStatement;
            if (zd is ExecuteStatement ex && ex.ExecuteSpecification.ExecutableEntity is ExecutableProcedureReference pr &&
                string.Equals(pr.ProcedureReference?.ProcedureReference?.Name?.BaseIdentifier?.Value, "sp_executesql", StringComparison.OrdinalIgnoreCase) &&
                pr.Parameters.Count > 0 && pr.Parameters[0].ParameterValue is StringLiteral tekst)
                return tekst.Value;
            return zd == zdania[0] ? sql
                : string.Concat(skrypt.ScriptTokenStream.Skip(zd.FirstTokenIndex).Take(zd.LastTokenIndex - zd.FirstTokenIndex + 1).Select(x => x.Text));
        }

        void Tokenizuj(string sql)
        {
            var parser = new TSql160Parser(true);
            var skrypt = parser.Parse(new StringReader(sql), out IList<ParseError> bledy) as TSqlScript;
            // Every parse error is reported as error 102 with the parser's first message, while
            // SQL Server raises different error numbers for different syntax errors.
            if (bledy.Count > 0) throw new BladSql(102, bledy[0].Message);
            var strumien = skrypt.ScriptTokenStream;
            var pominiete = new HashSet<int>();
            var konce = new List<int>();
            foreach (var zd in skrypt.Batches.SelectMany(b => b.Statements))
            {
                // SET options and USE are dropped without effect. After USE, the batch still runs
                // in the database chosen at login, unlike SQL Server, which switches the session's
                // database.
                if (Pomijane.Contains(zd.GetType()))
                    for (int i = zd.FirstTokenIndex; i <= zd.LastTokenIndex; i++) pominiete.Add(i);
                else konce.Add(zd.LastTokenIndex);
            }
            bool spacja = false;
            for (int i = 0; i < strumien.Count; i++)
            {
                var k = strumien[i];
                if (k.TokenType == TSqlTokenType.WhiteSpace || k.TokenType == TSqlTokenType.SingleLineComment ||
                    k.TokenType == TSqlTokenType.MultilineComment) { spacja = true; continue; }
                if (k.TokenType == TSqlTokenType.EndOfFile || pominiete.Contains(i)) { spacja = true; continue; }
                t.Add(new Tok { T = k.Text, U = k.Text.ToUpperInvariant(), Typ = k.TokenType, Spacja = spacja, Org = i });
                spacja = false;
                if (k.TokenType == TSqlTokenType.Identifier) Nazwa(k.Text);
                if (k.TokenType == TSqlTokenType.QuotedIdentifier) Nazwa(BezNawiasow(k.Text));
            }
            // Koniec zdania (indeks tokenu za nim) — tu kończą się TOP/ORDER BY; między zdaniami średnik.
            foreach (var org in konce)
            {
                int j = t.FindIndex(x => x.Org > org);
                if (j < 0) j = t.Count;
                konceZdan.Add(j);
                if (j < t.Count && t[j].U != ";" && t[j - 1].U != ";") Dodaj(j, 9, ";");
            }
            para = new int[t.Count];
            var stos = new Stack<int>();
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].U == "(") stos.Push(i);
                else if (t[i].U == ")" && stos.Count > 0) { int o = stos.Pop(); para[o] = i; para[i] = o; }
            }
        }

        void Nazwa(string n) { if (!wynik.Nazwy.ContainsKey(n.ToLowerInvariant())) wynik.Nazwy[n.ToLowerInvariant()] = n; }

        static string BezNawiasow(string q) => q.StartsWith("[") ? q.Substring(1, q.Length - 2).Replace("]]", "]") : q.Substring(1, q.Length - 2).Replace("\"\"", "\"");

        void Dodaj(int przed, int prio, string tekst)
        {
            if (!wstawki.TryGetValue(przed, out var l)) wstawki[przed] = l = new List<(int, string)>();
            l.Add((prio, tekst));
        }

        void Wstaw(StringBuilder sb, int i)
        {
            if (!wstawki.TryGetValue(i, out var l)) return;
            foreach (var w in l.OrderBy(x => x.prio)) sb.Append(w.tekst);
            wstawki.Remove(i);
        }

        bool Jest(int i, string u) => i >= 0 && i < t.Count && t[i].U == u;
        string Sp(int i) => t[i].Spacja ? " " : "";

        /// <summary>Przepisany tekst tokenów [a, b).</summary>
        string Zakres(int a, int b)
        {
            var sb = new StringBuilder();
            int i = a;
            while (i < b)
            {
                Wstaw(sb, i);
                i = Token(sb, i);
            }
            Wstaw(sb, b);
            return sb.ToString();
        }

        /// <summary>Przecinki na głębokości 0 w [a, b).</summary>
        List<int> Przecinki(int a, int b)
        {
            var l = new List<int>();
            for (int i = a; i < b; i++)
            {
                if (t[i].U == "(") i = para[i];
                else if (t[i].U == ",") l.Add(i);
            }
            return l;
        }

        int Szukaj(int a, int b, Func<int, bool> warunek)
        {
            for (int i = a; i < b; i++)
            {
                if (t[i].U == "(") { i = para[i]; continue; }
                if (warunek(i)) return i;
            }
            return -1;
        }

        /// <summary>Indeks, przed którym kończy się zapytanie zaczęte przed <paramref name="a"/>.</summary>
        int KoniecZapytania(int a, params string[] dodatkowe)
        {
            for (int i = a; i < t.Count; i++)
            {
                if (konceZdan.Contains(i) && i > a) return i;
                var u = t[i].U;
                if (u == "(") { i = para[i]; continue; }
                if (u == ")" || u == ";" || u == "UNION" || u == "EXCEPT" || u == "INTERSECT" || u == "FOR" || u == "OPTION" ||
                    dodatkowe.Contains(u)) return i;
            }
            return t.Count;
        }

        int Token(StringBuilder sb, int i)
        {
            var k = t[i];
            string sp = Sp(i);
            bool wywolanie = Jest(i + 1, "(") && !Jest(i - 1, ".");
            if (wywolanie && Obslugi.TryGetValue(k.U, out var obsluga)) return obsluga(sb, i);
            if (wywolanie && Nazwy.TryGetValue(k.U, out var nowa)) { sb.Append(sp + nowa); return i + 1; }
            if (wywolanie && FunkcjeCzesci.TryGetValue(k.U, out var fc) && i + 2 < t.Count)
            {
                var cz = t[i + 2].U.Trim('\'');
                if (!Czesci.TryGetValue(cz, out var czesc)) throw new BladSql(155, "'" + t[i + 2].T + "' is not a recognized " + k.U.ToLowerInvariant() + " option.");
                sb.Append(sp + fc + "('" + czesc + "'");
                return i + 3;
            }
            switch (k.U)
            {
                case "TOP":
                    if (Jest(i - 1, "SELECT") || Jest(i - 1, "DISTINCT") || Jest(i - 1, "ALL")) return Top(i);
                    break;
                case "CROSS":
                case "OUTER":
                    if (Jest(i + 1, "APPLY")) return Apply(sb, i);
                    break;
                case "ORDER":
                    if (Jest(i + 1, "BY")) OrderBy(i);
                    break;
                case "NOT":
                    if (Jest(i + 1, "LIKE")) { sb.Append(sp + "!~~~"); return i + 2; }
                    break;
                case "LIKE":
                    sb.Append(sp + "~~~"); return i + 1;
                case "(":
                    if (Jest(i + 1, "SELECT"))
                    {
                        int f = Szukaj(i + 1, para[i], j => t[j].U == "FOR" && Jest(j + 1, "XML"));
                        if (f >= 0) return ForXml(sb, i, f);
                    }
                    break;
                case "AS":
                    if (i + 1 < t.Count && (t[i + 1].Typ == TSqlTokenType.AsciiStringLiteral || t[i + 1].Typ == TSqlTokenType.UnicodeStringLiteral))
                    {
                        var n = t[i + 1].T.Substring(t[i + 1].T.IndexOf('\'') + 1).TrimEnd('\'').Replace("''", "'");
                        Nazwa(n);
                        sb.Append(sp + "AS \"" + n.Replace("\"", "\"\"") + "\"");
                        return i + 2;
                    }
                    break;
            }
            switch (k.Typ)
            {
                case TSqlTokenType.Variable:
                    if (k.T.StartsWith("@@"))
                    {
                        // An unknown @@ name gives error 137. @@ROWCOUNT and @@TRANCOUNT come out
                        // as a fixed 0 and @@SPID as a fixed 51, unlike SQL Server, where they
                        // follow the rows affected, the open transactions and the session.
                        if (!Globalne.TryGetValue(k.U, out var g)) throw new BladSql(137, "Must declare the scalar variable \"" + k.T + "\".");
                        sb.Append(sp + g);
                        return i + 1;
                    }
                    {
                        var n = k.T.ToLowerInvariant();
                        // Only names passed in as parameters count as declared. A variable made by
                        // DECLARE inside the batch therefore gives error 137 already at its
                        // DECLARE, whereas SQL Server accepts it.
                        if (!zadeklarowane.Contains(n)) throw new BladSql(137, "Must declare the scalar variable \"" + k.T + "\".");
                        int nr = wynik.Parametry.IndexOf(n);
                        if (nr < 0) { wynik.Parametry.Add(n); nr = wynik.Parametry.Count - 1; }
                        sb.Append(sp + "$" + (nr + 1));
                        return i + 1;
                    }
                case TSqlTokenType.UnicodeStringLiteral:
                    sb.Append(sp + k.T.Substring(1)); return i + 1;
                case TSqlTokenType.QuotedIdentifier:
                    {
                        var n = BezNawiasow(k.T);
                        sb.Append(sp + (Regex.IsMatch(n, @"^[\p{L}_][\p{L}\p{N}_]*$") && !ZastrzezonePg.Contains(n.ToUpperInvariant())
                            ? n : "\"" + n.Replace("\"", "\"\"") + "\""));
                        return i + 1;
                    }
                case TSqlTokenType.Identifier:
                    // baza.schemat.obiekt / baza..obiekt → schemat.obiekt (każda baza PostgreSQL ma swój dbo)
                    if (Jest(i + 1, ".") && bazy.Any(b => string.Equals(b, k.T, StringComparison.OrdinalIgnoreCase)))
                    {
                        // The database name is dropped, so a name that points into another
                        // database reads the same schema in the current PostgreSQL database,
                        // unlike SQL Server, which reads the named database.
                        if (Jest(i + 2, ".")) { sb.Append(sp + "dbo"); return i + 2; }
                        if (Jest(i + 3, ".")) { sb.Append(sp); t[i + 2].Spacja = false; return i + 2; }
                    }
                    if (ZastrzezonePg.Contains(k.U)) { sb.Append(sp + "\"" + k.T.ToLowerInvariant() + "\""); return i + 1; }
                    break;
            }
            sb.Append(sp + k.T);
            return i + 1;
        }

        // ————————————————————————— postacie przestawiane

        /// <summary>SELECT TOP n … → SELECT … LIMIT n (na końcu tego samego zapytania).</summary>
        int Top(int i)
        {
            int dalej;
            string ile;
            if (Jest(i + 1, "(")) { ile = "(" + Zakres(i + 2, para[i + 1]) + ")"; dalej = para[i + 1] + 1; }
            else { ile = Zakres(i + 1, i + 2).Trim(); dalej = i + 2; }
            // TOP with PERCENT or WITH TIES is refused with error 50000, although SQL Server
            // supports both.
            if (Jest(dalej, "PERCENT") || (Jest(dalej, "WITH") && Jest(dalej + 1, "TIES")))
                throw new BladSql(50000, "TOP … PERCENT / WITH TIES: brak w zastępczym serwerze SQL.");
            Dodaj(KoniecZapytania(dalej), 2, " LIMIT " + ile);
            return dalej;
        }

        /// <summary>ORDER BY: NULL na początku przy ASC i na końcu przy DESC, jak w SQL Server.</summary>
        void OrderBy(int i)
        {
            int koniec = KoniecZapytania(i + 2, "ROWS", "RANGE", "OFFSET");
            int start = i + 2;
            foreach (var c in Przecinki(start, koniec).Concat(new[] { koniec }))
            {
                if (c > start) Dodaj(c, 0, Jest(c - 1, "DESC") ? " NULLS LAST" : " NULLS FIRST");
                start = c + 1;
            }
        }

        /// <summary>CROSS APPLY → CROSS JOIN LATERAL; OUTER APPLY → LEFT JOIN LATERAL … ON TRUE.</summary>
        int Apply(StringBuilder sb, int i)
        {
            bool zewn = t[i].U == "OUTER";
            sb.Append(Sp(i) + (zewn ? "LEFT JOIN LATERAL" : "CROSS JOIN LATERAL"));
            if (zewn)
            {
                int j = i + 2;
                while (j < t.Count && t[j].U != "(") j++;
                j = j < t.Count ? para[j] + 1 : j;
                if (Jest(j, "AS")) j++;
                if (j < t.Count && (t[j].Typ == TSqlTokenType.Identifier || t[j].Typ == TSqlTokenType.QuotedIdentifier)) j++;
                if (Jest(j, "(")) j = para[j] + 1;
                Dodaj(j, 0, " ON TRUE");
            }
            return i + 2;
        }

        /// <summary>(SELECT wyr FROM … FOR XML PATH('')[, TYPE])[.value(…)] → (SELECT string_agg(…) FROM (SELECT wyr … ) q).</summary>
        int ForXml(StringBuilder sb, int i, int f)
        {
            int z = para[i];
            int from = Szukaj(i + 2, f, j => t[j].U == "FROM");
            if (from < 0) from = f;
            sb.Append(Sp(i) + "(SELECT string_agg(x__::text, '') FROM (SELECT" + Zakres(i + 2, from) + " AS x__" + Zakres(from, f) + ") q__)");
            int k = z + 1;
            if (Jest(k, ".") && Jest(k + 1, "VALUE") && Jest(k + 2, "(")) k = para[k + 2] + 1;
            return k;
        }

        /// <summary>CONVERT(typ, wyr[, styl]).</summary>
        int Konwersja(StringBuilder sb, int i)
        {
            int o = i + 1, z = para[o];
            var przec = Przecinki(o + 1, z);
            if (przec.Count == 0) throw new BladSql(102, "Incorrect syntax near ')'.");
            int koniecWyr = przec.Count > 1 ? przec[1] : z;
            string wyr = Zakres(przec[0] + 1, koniecWyr);
            string styl = przec.Count > 1 ? string.Concat(t.Skip(przec[1] + 1).Take(z - przec[1] - 1).Select(x => x.T)) : null;
            sb.Append(Sp(i) + Typ(o + 1, przec[0], wyr, styl));
            return z + 1;
        }

        /// <summary>CAST(wyr AS typ).</summary>
        int Rzutowanie(StringBuilder sb, int i)
        {
            int o = i + 1, z = para[o];
            int jako = Szukaj(o + 1, z, j => t[j].U == "AS");
            if (jako < 0) throw new BladSql(102, "Incorrect syntax near 'CAST'.");
            sb.Append(Sp(i) + Typ(jako + 1, z, Zakres(o + 1, jako), null));
            return z + 1;
        }

        /// <summary>Wyrażenie PostgreSQL zamieniające <paramref name="wyr"/> na typ z tokenów [a, b).</summary>
        string Typ(int a, int b, string wyr, string styl)
        {
            string nazwa = t[a].U.Trim('[', ']');
            string arg = b > a + 1 && Jest(a + 1, "(") ? string.Concat(t.Skip(a + 2).Take(para[a + 1] - a - 2).Select(x => x.T)) : null;
            // Types outside Typy, such as VARBINARY, XML or SQL_VARIANT, give error 243 here,
            // although they are SQL Server system types.
            if (!Typy.TryGetValue(nazwa, out var wzor)) throw new BladSql(243, "Type " + t[a].T + " is not a defined system type.");
            string dl = arg == null ? (nazwa.Contains("CHAR") ? "(30)" : nazwa == "DECIMAL" || nazwa == "NUMERIC" ? "(18,0)" : "")
                      : arg.ToUpperInvariant() == "MAX" ? null : "(" + arg + ")";
            // DATETIMEOFFSET maps to timestamp, so the time-zone offset is not kept, unlike SQL
            // Server.
            string pg = dl == null ? "text" : string.Format(wzor, dl);
            if (nazwa == "INT" || nazwa == "INTEGER") return "tsql_int(" + wyr + ")";
            // A style missing from Style, such as 101, or a style on a non-text target is ignored
            // and a plain cast is made. SQL Server instead applies every style it defines.
            if (styl != null && pg.StartsWith("varchar") && Style.TryGetValue(styl.Trim(), out var fmt))
                return "CAST(to_char(" + wyr + ", '" + fmt + "') AS " + pg + ")";
            return "CAST(" + wyr + " AS " + pg + ")";
        }

        /// <summary>IIF(w, a, b) → CASE WHEN w THEN a ELSE b END.</summary>
        int Iif(StringBuilder sb, int i)
        {
            int o = i + 1, z = para[o];
            var p = Przecinki(o + 1, z);
            if (p.Count != 2) throw new BladSql(174, "The iif function requires 3 argument(s).");
            sb.Append(Sp(i) + "CASE WHEN " + Zakres(o + 1, p[0]) + " THEN " + Zakres(p[0] + 1, p[1]) + " ELSE " + Zakres(p[1] + 1, z) + " END");
            return z + 1;
        }

        /// <summary>STRING_AGG(w, sep) WITHIN GROUP (ORDER BY …) → string_agg(w, sep ORDER BY …).</summary>
        int StringAgg(StringBuilder sb, int i)
        {
            int o = i + 1, z = para[o];
            if (Jest(z + 1, "WITHIN") && Jest(z + 2, "GROUP") && Jest(z + 3, "("))
            {
                sb.Append(Sp(i) + "string_agg(" + Zakres(o + 1, z) + " " + Zakres(z + 4, para[z + 3]) + ")");
                return para[z + 3] + 1;
            }
            sb.Append(Sp(i) + "string_agg");
            return i + 1;
        }
    }
}
