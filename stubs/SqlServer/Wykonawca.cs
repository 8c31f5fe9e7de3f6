// Zastępuje Microsoft SQL Server na maszynach bez niego: wykonanie jednego żądania (SQL batch
// albo RPC sp_executesql) w PostgreSQL i odpowiedź tokenami TDS z typami SQL Server.

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerZastepczy
{
    public class Wykonawca
    {
        private readonly Ustawienia ustawienia;
        private readonly string baza;
        private NpgsqlCommand polecenie;
        private volatile bool anulowane;

        public Wykonawca(Ustawienia ustawienia, string baza) { this.ustawienia = ustawienia; this.baza = baza; }

        public void Anuluj()
        {
            anulowane = true;
            try { polecenie?.Cancel(); } catch (Exception) { }
        }

        public async Task<PisarzTds> Wykonaj(byte typ, byte[] dane)
        {
            bool rpc = typ == 3;
            byte tokenKonca = rpc ? (byte)0xFF : (byte)0xFD;
            var odp = new PisarzTds();
            WynikPrzepisania przep = null;
            string sql = null;
            try
            {
                var c = new CzytnikTds(dane);
                c.PominNaglowki();
                var parametry = new List<ParametrRpc>();
                if (!rpc) sql = c.Unicode((dane.Length - c.Poz) / 2);
                else
                {
                    int dl = c.U16();
                    // Only sp_executesql is served, by name or by procedure id 10. Any other
                    // procedure, including system ones SQL Server would run, ends in error 2812.
                    string proc = dl == 0xFFFF ? (c.U16() == 10 ? "sp_executesql" : "?") : c.Unicode(dl);
                    c.U16();
                    var wszystkie = new List<ParametrRpc>();
                    while (!c.Koniec && c.D[c.Poz] < 0x80) wszystkie.Add(c.Parametr());
                    if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || wszystkie.Count == 0)
                        throw new BladSql(2812, "Could not find stored procedure '" + proc + "'.");
                    sql = Convert.ToString(wszystkie[0].Wartosc);
                    // The second argument, the parameter declaration string, is skipped, so types
                    // come only from each parameter's TDS type info. SQL Server declares the
                    // parameters from that string.
                    parametry = wszystkie.Skip(2).ToList();
                }
                var bazy = await Bazy.Lista(ustawienia);
                przep = Przepisywacz.Przepisz(sql, parametry.Select(p => p.Nazwa), bazy);
                var jednaLinia = Regex.Replace(sql.Trim(), @"\s+", " ");
                Dziennik.Pisz("[" + baza + "] " + jednaLinia.Substring(0, Math.Min(150, jednaLinia.Length)));
                if (przep.Sql.Trim(';', ' ') == "")
                    odp.Done(tokenKonca, 0, 0, 0);
                else
                {
                    // Tekst idzie jako typ nieokreślony: PostgreSQL dobiera typ z kontekstu, jak SQL Server
                    // niejawnie konwertuje nvarchar ('1' = 1, '2026-01-01' < data); gdy kontekstu brak — jako text.
                    try { await Zapytanie(odp, przep, parametry, tokenKonca, NpgsqlDbType.Unknown); }
                    catch (PostgresException ex) when (ex.SqlState == "42P18" || ex.SqlState == "42725")
                    {
                        odp = new PisarzTds();
                        await Zapytanie(odp, przep, parametry, tokenKonca, NpgsqlDbType.Text);
                    }
                }
            }
            catch (Exception ex) when (anulowane) { Dziennik.Pisz("przerwane: " + ex.Message); }
            catch (BladSql ex)
            {
                Dziennik.Pisz("błąd " + ex.Numer + ": " + ex.Message + "\n" + sql);
                odp = PisarzTds.ZBledem(tokenKonca, ex.Numer, ex.Message);
            }
            catch (PostgresException ex)
            {
                var (numer, tresc) = Bledy.Mapuj(ex, przep);
                Dziennik.Pisz("błąd PostgreSQL " + ex.SqlState + ": " + ex.MessageText + " → " + numer + "\n" + sql + "\n  => " + przep?.Sql);
                odp = PisarzTds.ZBledem(tokenKonca, numer, tresc);
            }
            // The return status is always 0.
            if (rpc) { odp.ReturnStatus(0); odp.Done(0xFE, 0, 0xE0, 0); }
            return odp;
        }

        private async Task Zapytanie(PisarzTds odp, WynikPrzepisania przep, List<ParametrRpc> parametry, byte tokenKonca, NpgsqlDbType typTekstu)
        {
            await using var pol = new NpgsqlConnection(ustawienia.PolaczeniePg(baza));
            await pol.OpenAsync();
            polecenie = new NpgsqlCommand(przep.Sql, pol) { CommandTimeout = 0 };   // limit czasu pilnuje klient (ATTENTION)
            foreach (var nazwa in przep.Parametry)
            {
                var p = parametry.First(x => x.Nazwa.ToLowerInvariant() == nazwa);
                polecenie.Parameters.Add(new NpgsqlParameter { NpgsqlDbType = p.Typ == ETypParametru.Tekst ? typTekstu : TypPg(p.Typ), Value = p.Wartosc ?? DBNull.Value });
            }
            if (anulowane) return;
            var zestawy = new List<(List<KolumnaTds>, List<object[]>)>();
            await using (var r = await polecenie.ExecuteReaderAsync())
            {
                do
                {
                    // Statements without columns, such as INSERT or UPDATE, report no affected-row
                    // count. SQL Server reports one unless NOCOUNT is on.
                    if (r.FieldCount == 0) continue;
                    var wiersze = new List<object[]>();
                    while (await r.ReadAsync())
                    {
                        var w = new object[r.FieldCount];
                        for (int i = 0; i < w.Length; i++) w[i] = Wartosc(r, i);
                        wiersze.Add(w);
                    }
                    zestawy.Add((Kolumny(r, wiersze, przep), wiersze));
                } while (await r.NextResultAsync());
            }
            for (int z = 0; z < zestawy.Count; z++)
            {
                var (kolumny, wiersze) = zestawy[z];
                odp.MetadaneKolumn(kolumny);
                foreach (var w in wiersze) odp.Wiersz(kolumny, w);
                // Every result set is closed with command code 0xC1, whatever statement produced
                // it.
                odp.Done(tokenKonca, 0x10 | (z < zestawy.Count - 1 || tokenKonca == 0xFF ? 1 : 0), 0xC1, wiersze.Count);
            }
            if (zestawy.Count == 0) odp.Done(tokenKonca, 0, 0, 0);
        }

        private static object Wartosc(NpgsqlDataReader r, int i)
        {
            if (r.IsDBNull(i)) return DBNull.Value;
            try { return r.GetValue(i); }
            catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException)
            {
                return (decimal)r.GetFieldValue<double>(i);
            }
        }

        private static NpgsqlDbType TypPg(ETypParametru t) => t switch
        {
            ETypParametru.Int4 => NpgsqlDbType.Integer, ETypParametru.Int8 => NpgsqlDbType.Bigint, ETypParametru.Bit => NpgsqlDbType.Boolean,
            ETypParametru.Float => NpgsqlDbType.Double, ETypParametru.Decimal => NpgsqlDbType.Numeric,
            ETypParametru.DataCzas => NpgsqlDbType.Timestamp, ETypParametru.Data => NpgsqlDbType.Date,
            ETypParametru.Binarne => NpgsqlDbType.Bytea, ETypParametru.Guid => NpgsqlDbType.Uuid, _ => NpgsqlDbType.Text
        };

        /// <summary>Typy SQL Server dla kolumn wyniku PostgreSQL; nazwy w pisowni z zapytania.</summary>
        private static List<KolumnaTds> Kolumny(NpgsqlDataReader r, List<object[]> wiersze, WynikPrzepisania przep)
        {
            var schemat = r.GetColumnSchema();
            var lista = new List<KolumnaTds>();
            // Column types depend on the fetched values: a bigint becomes int when every value
            // fits, decimal scale falls back to the values' own scales (at most 12), and text
            // turns into nvarchar(max) past 4000 characters. SQL Server fixes types from the query
            // alone.
            for (int i = 0; i < r.FieldCount; i++)
            {
                string nazwa = r.GetName(i);
                if (nazwa == "?column?") nazwa = "";
                else if (przep.Nazwy.TryGetValue(nazwa.ToLowerInvariant(), out var n)) nazwa = n;
                else if (SlownikNazw.Nazwy.TryGetValue(nazwa.ToLowerInvariant(), out n)) nazwa = n;
                var k = new KolumnaTds { Nazwa = nazwa };
                var typ = r.GetFieldType(i);
                var wartosci = wiersze.Select(w => w[i]).Where(v => !(v is DBNull)).ToList();
                if (typ == typeof(bool)) k.Typ = ETypKolumny.Bit;
                else if (typ == typeof(short)) k.Typ = ETypKolumny.Int2;
                else if (typ == typeof(int)) k.Typ = ETypKolumny.Int4;
                // COUNT i SUM(int) w PostgreSQL dają bigint, w SQL Server int.
                else if (typ == typeof(long)) k.Typ = wartosci.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? ETypKolumny.Int4 : ETypKolumny.Int8;
                else if (typ == typeof(decimal))
                {
                    k.Typ = ETypKolumny.Decimal;
                    int? skala = schemat[i].NumericScale;
                    if (skala == null || skala > 12)
                        skala = Math.Min(12, wartosci.Select(v => v is decimal d ? (int)d.Scale : 6).DefaultIfEmpty(2).Max());
                    decimal max = wartosci.Select(v => Math.Abs(Convert.ToDecimal(v))).DefaultIfEmpty(0).Max();
                    while (skala > 0 && max >= 1e15m && max * (decimal)Math.Pow(10, (double)skala) > 1e28m) skala--;
                    k.Skala = (byte)skala;
                }
                else if (typ == typeof(double)) k.Typ = ETypKolumny.Float8;
                else if (typ == typeof(float)) k.Typ = ETypKolumny.Float4;
                else if (typ == typeof(DateTime) || typ == typeof(DateTimeOffset) || typ == typeof(DateOnly))
                    k.Typ = r.GetDataTypeName(i) == "date" ? ETypKolumny.Data : ETypKolumny.DataCzas;
                else if (typ == typeof(Guid)) k.Typ = ETypKolumny.Guid;
                else if (typ == typeof(byte[])) k.Typ = ETypKolumny.Binarne;
                else k.Typ = wartosci.Any(v => Convert.ToString(v).Length > 4000) ? ETypKolumny.TekstMax : ETypKolumny.Tekst;
                // Values with an offset are converted to UTC and sent as datetime, dropping the
                // offset, where SQL Server would send datetimeoffset.
                if (k.Typ == ETypKolumny.DataCzas || k.Typ == ETypKolumny.Data)
                    for (int w = 0; w < wiersze.Count; w++)
                        wiersze[w][i] = wiersze[w][i] switch
                        {
                            DateTimeOffset o => o.UtcDateTime, DateOnly d => d.ToDateTime(TimeOnly.MinValue), var v => v
                        };
                lista.Add(k);
            }
            return lista;
        }
    }

    /// <summary>Nazwy kolumn tabel ERP w pisowni z schemat.sql (gdy zapytanie nie wymienia kolumny, np. SELECT *).</summary>
    public static class SlownikNazw
    {
        public static readonly Dictionary<string, string> Nazwy = new Dictionary<string, string>();

        public static void Wczytaj(string plik)
        {
            if (!System.IO.File.Exists(plik)) return;
            foreach (Match m in Regex.Matches(System.IO.File.ReadAllText(plik), @"\b[a-z]+_[A-Za-z0-9_]*[A-Z][A-Za-z0-9_]*\b"))
                Nazwy.TryAdd(m.Value.ToLowerInvariant(), m.Value);
        }
    }

    /// <summary>Błędy PostgreSQL → numery i treści SQL Server.</summary>
    public static class Bledy
    {
        public static (int, string) Mapuj(PostgresException e, WynikPrzepisania przep)
        {
            string Obiekt()
            {
                var m = Regex.Match(e.MessageText, "\"([^\"]+)\"|column ([\\w.]+) does not exist");
                var n = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                n = n.Contains('.') ? n.Substring(n.LastIndexOf('.') + 1) : n;
                return przep != null && przep.Nazwy.TryGetValue(n.ToLowerInvariant(), out var o) ? o : n;
            }
            switch (e.SqlState)
            {
                case "42P01": return (208, "Invalid object name '" + Obiekt() + "'.");
                case "42703": return (207, "Invalid column name '" + Obiekt() + "'.");
                case "42702": return (209, "Ambiguous column name '" + Obiekt() + "'.");
                case "22012": return (8134, "Divide by zero error encountered.");
                case "42601": return (102, "Incorrect syntax near '" + Obiekt() + "'. (" + e.MessageText + ")");
                case "42883":
                    return e.MessageText.StartsWith("operator")
                        ? (402, "The data types are incompatible in the operator. (" + e.MessageText + ")")
                        : (195, "'" + Obiekt() + "' is not a recognized built-in function name. (" + e.MessageText + ")");
                case "42803": return (8120, "Column is invalid in the select list because it is not contained in either an aggregate function or the GROUP BY clause. (" + e.MessageText + ")");
                case "22P02": case "22007": case "22008": return (245, "Conversion failed. (" + e.MessageText + ")");
                case "22003": return (8115, "Arithmetic overflow error. (" + e.MessageText + ")");
                case "21000": return (512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                // Unmapped PostgreSQL errors become number 50000 carrying the PostgreSQL text, and
                // several mapped messages append that text, unlike SQL Server's own messages.
                default: return (50000, "PostgreSQL " + e.SqlState + ": " + e.MessageText);
            }
        }
    }
}
