/*
 * Builds an SQL Server connection string from the stored server, login and database settings, and
 * gives a short one-line description of the connection.
 */
using System.Data.SqlClient;

namespace BI.Dane
{
    /// <summary>
    /// Dane połączenia z bazą Subiekta GT.
    /// </summary>
    public class DanePolaczenia
    {
        public string Serwer { get; set; }
        public bool AutentykacjaWindows { get; set; }
        public string Uzytkownik { get; set; }
        public string Haslo { get; set; }

        /// <summary>Baza (podmiot).</summary>
        public string Baza { get; set; }

        public string ConnectionString(int limitPolaczeniaSek = 30)
        {
            // A null Serwer becomes an empty data source, and the timeout is 30 seconds unless the
            // caller passes another value.
            var sb = new SqlConnectionStringBuilder
            {
                DataSource = (Serwer ?? "").Trim(),
                ConnectTimeout = limitPolaczeniaSek,
                ApplicationName = "Subiekt GT - Analizy BI"
            };
            // With Windows authentication no user or password is set. Otherwise null credentials
            // are sent as empty strings.
            if (AutentykacjaWindows)
            {
                sb.IntegratedSecurity = true;
            }
            else
            {
                sb.IntegratedSecurity = false;
                sb.UserID = Uzytkownik ?? "";
                sb.Password = Haslo ?? "";
            }
            // A blank Baza leaves Initial Catalog unset, so the login's default database is used.
            if (!string.IsNullOrWhiteSpace(Baza))
            {
                sb.InitialCatalog = Baza.Trim();
            }
            return sb.ConnectionString;
        }

        public string Opis()
        {
            // For server S, database B and user U this gives "S / B (użytkownik U)".
            return Serwer + (string.IsNullOrWhiteSpace(Baza) ? "" : " / " + Baza)
                   + (AutentykacjaWindows ? " (Windows)" : " (użytkownik " + Uzytkownik + ")");
        }
    }
}
