// Zastępuje Microsoft SQL Server na maszynach bez niego: nasłuch TDS na 127.0.0.1, który przekazuje
// zapytania T-SQL (po przepisaniu) do lokalnego PostgreSQL — jedna baza PostgreSQL na bazę ERP.
// Ustawienia ze zmiennych środowiska (start.sh czyta je z ustawienia.env).

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Npgsql;

namespace SqlServerZastepczy
{
    public class Ustawienia
    {
        // Wartości daje start.sh (z ustawienia.env i portu klastra PostgreSQL) — tu bez drugiego kompletu domyślnych.
        public int Port = int.Parse(Environment.GetEnvironmentVariable("BI_SQL_PORT"));
        public string Uzytkownik = Environment.GetEnvironmentVariable("BI_SQL_UZYTKOWNIK");
        public string Haslo = Environment.GetEnvironmentVariable("BI_SQL_HASLO");
        public int PortPg = int.Parse(Environment.GetEnvironmentVariable("BI_PG_PORT"));

        /// <summary>Połączenie z bazą PostgreSQL (ta sama para użytkownik/hasło co logowanie SQL).</summary>
        public string PolaczeniePg(string baza) => new NpgsqlConnectionStringBuilder
        {
            Host = "127.0.0.1", Port = PortPg, Username = Uzytkownik, Password = Haslo, Database = baza,
            SearchPath = "dbo,public", Timezone = "UTC", MaxPoolSize = 20
        }.ConnectionString;
    }

    public static class Dziennik
    {
        public static void Pisz(string t)
        {
            lock (typeof(Dziennik)) Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + t);
        }
    }

    /// <summary>Bazy PostgreSQL widoczne jako bazy serwera SQL (nazwy bez rozróżniania wielkości liter).</summary>
    public static class Bazy
    {
        public static async Task<List<string>> Lista(Ustawienia u)
        {
            var wynik = new List<string>();
            await using var pol = new NpgsqlConnection(u.PolaczeniePg("master"));
            await pol.OpenAsync();
            await using var pol2 = new NpgsqlCommand("SELECT datname FROM pg_database WHERE NOT datistemplate AND datname <> 'postgres'", pol);
            await using var r = await pol2.ExecuteReaderAsync();
            while (await r.ReadAsync()) wynik.Add(r.GetString(0));
            return wynik;
        }

        public static async Task<string> Znajdz(Ustawienia u, string nazwa)
            => (await Lista(u)).FirstOrDefault(b => string.Equals(b, nazwa, StringComparison.OrdinalIgnoreCase));
    }

    public static class Program
    {
        public static async Task Main()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var u = new Ustawienia();
            SlownikNazw.Wczytaj("schemat.sql");
            var nasluch = new TcpListener(IPAddress.Loopback, u.Port);
            nasluch.Start();
            var plikPid = Environment.GetEnvironmentVariable("BI_SQL_PID");
            if (!string.IsNullOrEmpty(plikPid)) System.IO.File.WriteAllText(plikPid, Environment.ProcessId.ToString());
            Dziennik.Pisz("nasłuch 127.0.0.1:" + u.Port);
            while (true)
            {
                var klient = await nasluch.AcceptTcpClientAsync();
                klient.NoDelay = true;
                _ = Task.Run(() => new Sesja(klient, u).Obsluz());
            }
        }
    }
}
