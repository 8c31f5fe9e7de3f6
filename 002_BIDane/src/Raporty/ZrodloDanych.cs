using System.Collections.Generic;
using System.Dynamic;

namespace BI.Dane.Raporty
{
    /// <summary>
    /// Definicja tabeli faktów raportu: zapytanie bazowe, kolumny daty, joiny z zależnościami
    /// (budowane tylko wtedy, gdy są potrzebne) oraz opcjonalny warunek wykluczający korekty.
    /// </summary>
    public class ZrodloDanych
    {
        public string Id { get; set; }
        public string Sql { get; set; }
        public List<KeyValuePair<string, string>> Joiny { get; set; }
        public Dictionary<string, string[]> Zaleznosci { get; set; }
        public string KolumnaDatyWyst { get; set; }                // okres na datę wystawienia
        public string KolumnaDatyMag { get; set; }                 // okres na datę rozliczenia magazynowego
        public bool MaOkres { get; set; }

        public string SqlBezKorekt { get; set; }                   // opcjonalny warunek wykluczający korekty

        public ZrodloDanych(string id, string sql)
        {
            Id = id;
            Sql = sql;
            // Period filtering is on by default. Sources without a usable date column must opt out
            // with BezOkresu.
            MaOkres = true;
            Joiny = new List<KeyValuePair<string, string>>();
            Zaleznosci = new Dictionary<string, string[]>();
        }

        /// <summary>
        /// Joins are kept in call order. Dependencies are recorded only when at least one alias is
        /// given. Reusing an alias adds a second join entry but replaces the earlier dependency
        /// list.
        /// </summary>
        public ZrodloDanych Join(string alias, string sql, params string[] wymaga)
        {
            Joiny.Add(new KeyValuePair<string, string>(alias, sql));
            if (wymaga != null && wymaga.Length > 0)
                Zaleznosci[alias] = wymaga;
            return this;
        }

        public ZrodloDanych Daty(string wyst, string mag)
        {
            KolumnaDatyWyst = wyst;
            KolumnaDatyMag = mag;
            return this;
        }

        public ZrodloDanych BezOkresu()
        {
            MaOkres = false;
            return this;
        }

        /// <summary>Warunek filtra okresu stosowany tylko w podzapytaniu.</summary>
        public bool OkresTylkoWPodzapytaniu { get; set; }

        /// <summary>
        /// This only sets the flag. The flag must be read wherever the period condition is placed,
        /// or it has no effect.
        /// </summary>
        public ZrodloDanych OkresWPodzapytaniu()
        {
            OkresTylkoWPodzapytaniu = true;
            return this;
        }

        /// <summary>
        /// This replaces any earlier condition. A null value leaves the source without a correction
        /// filter.
        /// </summary>
        public ZrodloDanych BezKorekt(string warunek)
        {
            SqlBezKorekt = warunek;
            return this;
        }
    }
}
