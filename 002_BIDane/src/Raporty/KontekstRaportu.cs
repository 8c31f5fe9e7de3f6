using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Threading;

namespace BI.Dane.Raporty
{
    /// <summary>Kontekst wykonania raportu: połączenie, limit czasu zapytania, „dziś”, słowniki.</summary>
    public class KontekstRaportu
    {
        public KontekstRaportu(DanePolaczenia dane, int limitSek)
        {
            Dane = dane;
            LimitSek = limitSek;
            Dzis = DateTime.Today;
        }

        public DanePolaczenia Dane { get; }
        /// <summary>Limit czasu jednego zapytania (s).</summary>
        public int LimitSek { get; }
        /// <summary>„Dziś” raportu (@dzis).</summary>
        public DateTime Dzis { get; set; }
        public SlownikiPodmiotu Slowniki { get; set; }
        /// <summary>Opcjonalny dziennik.</summary>
        public Action<string> Loguj { get; set; }
        public bool PakietAllInclusive { get; set; }

        /// <summary>SELECT na bazie podmiotu z limitem czasu kontekstu; klucze parametrów bez „@”.</summary>
        public DataTable Wykonaj(string sql, IDictionary<string, object> parametry, CancellationToken anulowanie)
        {
            var stoper = Stopwatch.StartNew();
            var t = BazaSubiekta.WykonajTabele(Dane, sql, parametry, LimitSek, anulowanie);
            Loguj?.Invoke("zapytanie: " + t.Rows.Count + " wierszy, " + stoper.ElapsedMilliseconds + " ms");
            return t;
        }
    }
}
