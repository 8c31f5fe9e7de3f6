// Wykonywanie zapytań na bazie Subiekta GT — tylko odczyt.

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace BI.Dane
{
    /// <summary>
    /// Jedno miejsce, przez które idą zapytania do bazy podmiotu: SELECT z parametrami,
    /// wynik w <see cref="DataTable"/>. Niczego nie zapisuje.
    /// </summary>
    public static class BazaSubiekta
    {
        /// <summary>
        /// Wykonuje zapytanie i zwraca tabelę. Klucze parametrów są bez „@” (w SQL piszemy @klucz);
        /// null jako wartość idzie jako DBNull. Anulowanie kończy się <see cref="OperationCanceledException"/>,
        /// błąd serwera — samym <see cref="SqlException"/>.
        /// </summary>
        public static DataTable WykonajTabele(DanePolaczenia dane, string sql, IDictionary<string, object> parametry,
            int limitSek, CancellationToken anulowanie)
        {
            anulowanie.ThrowIfCancellationRequested();
            using (var polaczenie = new SqlConnection(dane.ConnectionString()))
            using (var polecenie = new SqlCommand(sql, polaczenie) { CommandTimeout = limitSek })
            {
                if (parametry != null)
                    foreach (var p in parametry)
                    {
                        if (p.Value is SqlParameter wzor)
                            polecenie.Parameters.Add(new SqlParameter("@" + p.Key, wzor.SqlDbType, wzor.Size) { Value = wzor.Value });
                        else
                            polecenie.Parameters.AddWithValue("@" + p.Key, p.Value ?? DBNull.Value);
                    }
                polaczenie.Open();
                var tabela = new DataTable();
                using (anulowanie.Register(polecenie.Cancel))
                {
                    try
                    {
                        using (var czytnik = polecenie.ExecuteReader())
                            tabela.Load(czytnik);
                    }
                    catch (SqlException) when (anulowanie.IsCancellationRequested)
                    {
                        throw new OperationCanceledException(anulowanie);
                    }
                }
                anulowanie.ThrowIfCancellationRequested();
                return tabela;
            }
        }

        /// <summary>Wartość, którą <see cref="WykonajTabele"/> przekaże jako varchar(dlugosc) zamiast nvarchar.</summary>
        public static object TekstVarChar(string tekst, int dlugosc)
            => new SqlParameter { SqlDbType = SqlDbType.VarChar, Size = dlugosc, Value = (object)tekst ?? DBNull.Value };
    }
}
