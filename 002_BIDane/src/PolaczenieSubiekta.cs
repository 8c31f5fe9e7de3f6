// Połączenie z Microsoft SQL Server oraz przegląd bazy Subiekta GT.

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;

namespace BI.Dane
{
    /// <summary>
    /// Przegląd serwera i bazy podmiotu: co tam stoi i czy to w ogóle Subiekt GT.
    /// Nie tworzy niczego i niczego nie zmienia.
    /// </summary>
    public static class PolaczenieSubiekta
    {
        public const string NazwaAplikacji = "Subiekt GT - Analizy BI";

        // ————————————————————————— listy

        private static readonly string[] BazyPomijane =
            { "master", "tempdb", "model", "msdb", "InsERT_Launcher" };

        private static readonly string[] PrefiksyPomijane =
            { "Nexo_", "eLinker_" };

        /// <summary>Podmioty (bazy) na serwerze, bez baz systemowych i baz innych programów.</summary>
        public static List<string> ListaPodmiotow(DanePolaczenia dane)
        {
            // Works on a copy of the caller's data so the caller's object is left unchanged; Baza
            // is cleared because the listing covers the whole server, not one company database.
            var wynik = new List<string>();
            var spojrzenie = new DanePolaczenia
            {
                Serwer = dane.Serwer,
                AutentykacjaWindows = dane.AutentykacjaWindows,
                Uzytkownik = dane.Uzytkownik,
                Haslo = dane.Haslo,
                Baza = null
            };
            // A failure to connect throws a SqlException out of this method; OpiszBlad can turn it
            // into a message for the window.
            using (var polaczenie = new SqlConnection(spojrzenie.ConnectionString(30)))
            {
                polaczenie.Open();
                // The ADO.NET "Databases" schema collection returns one row per database on the
                // server, with its name in the "database_name" column.
                using (var lista = polaczenie.GetSchema("Databases"))
                {
                    foreach (DataRow wiersz in lista.Rows)
                    {
                        // The "as string" cast turns DBNull into null, and the next line skips
                        // such rows.
                        var nazwa = wiersz["database_name"] as string;
                        if (string.IsNullOrEmpty(nazwa)) continue;
                        // Contains uses default string equality, so only an exact-case name such
                        // as "master" is excluded. Likewise, the prefixes on the next line are
                        // matched case-sensitively at the start of the name.
                        if (BazyPomijane.Contains(nazwa)) continue;
                        if (PrefiksyPomijane.Any(p => nazwa.StartsWith(p, StringComparison.Ordinal))) continue;
                        wynik.Add(nazwa);
                    }
                }
            }
            // The sort ignores case, so "alfa" comes before "Beta", even though ordinal order
            // would put "Beta" first.
            wynik.Sort(StringComparer.OrdinalIgnoreCase);
            return wynik;
        }

        // ————————————————————————— informacje o podmiocie

        private const string SqlInfoPodmiotu = @"
SELECT
    (SELECT CONVERT(varchar(50), value)  FROM sys.extended_properties WHERE class = 0 AND name = 'nwer')   AS nwer,
    (SELECT CONVERT(varchar(50), value)  FROM sys.extended_properties WHERE class = 0 AND name = 'wer')    AS wer,
    (SELECT CONVERT(varchar(50), value)  FROM sys.extended_properties WHERE class = 0 AND name = 'inspdm') AS inspdm,
    a.adr_Nazwa, a.adr_NazwaPelna, a.adr_NIP, a.adr_Miejscowosc
FROM (SELECT 1 AS x) d
LEFT JOIN (SELECT TOP 1 adr_Nazwa, adr_NazwaPelna, adr_NIP, adr_Miejscowosc
           FROM dbo.adr__Ewid WHERE adr_TypAdresu = 8 ORDER BY adr_Id) a ON 1 = 1";

        /// <summary>Co to za podmiot: wersje programu z właściwości bazy i dane z ewidencji własnej firmy.</summary>
        public static InfoPodmiotu PobierzInfoPodmiotu(DanePolaczenia dane)
        {
            // The query reads tables of one specific company database, so a blank database name is
            // rejected before any connection is made.
            if (string.IsNullOrWhiteSpace(dane.Baza))
                throw new ArgumentException("Nie wskazano podmiotu (bazy).");

            // The query selects from the one-row derived table d and LEFT JOINs on 1 = 1. It
            // therefore yields exactly one row even when adr__Ewid has no matching record, and the
            // NULL name columns then show that the company record is missing. The empty-result
            // check below is a further guard.
            var tabela = BazaSubiekta.WykonajTabele(dane, SqlInfoPodmiotu, null, 30, CancellationToken.None);
            if (tabela.Rows.Count == 0)
                throw new InvalidOperationException("Baza nie zwróciła danych podmiotu.");

            DataRow w = tabela.Rows[0];
            // Tekst turns NULL into "", so a missing 'nwer' property gives an empty WersjaGT. If
            // that value is passed to WersjaSubiekta.Ocen, it rates as Nieznana. CzyPodmiotInsERT
            // is true only when 'inspdm' reads "true" in any letter case; a missing property gives
            // false.
            var info = new InfoPodmiotu
            {
                Baza = dane.Baza,
                WersjaGT = Tekst(w["nwer"]),
                WersjaBazy = Tekst(w["wer"]),
                CzyPodmiotInsERT = string.Equals(Tekst(w["inspdm"]), "true", StringComparison.OrdinalIgnoreCase),
                NazwaSkrocona = Tekst(w["adr_Nazwa"]),
                NazwaPelna = Tekst(w["adr_NazwaPelna"]),
                NIP = Tekst(w["adr_NIP"]),
                Miejscowosc = Tekst(w["adr_Miejscowosc"])
            };

            // Brak ewidencji własnej firmy — to nie jest baza podmiotu Subiekta GT
            // (np. wskazano zupełnie inną bazę).
            if (w["adr_NazwaPelna"] == DBNull.Value && w["adr_Nazwa"] == DBNull.Value)
                throw new InvalidOperationException("Baza „" + dane.Baza +
                    "” nie zawiera danych własnej firmy (adr__Ewid) — to nie wygląda na bazę podmiotu Subiekta GT.");

            // Reached only when at least one of adr_Nazwa and adr_NazwaPelna is non-NULL.
            return info;
        }

        /// <summary>
        /// Maps null and DBNull to "" and trims the text of anything else, for example "  Firma "
        /// becomes "Firma".
        /// </summary>
        private static string Tekst(object o)
            => (o == null || o == DBNull.Value) ? "" : Convert.ToString(o).Trim();

        // ————————————————————————— błędy po polsku

        /// <summary>Zamienia <see cref="SqlException"/> (i resztę) na komunikat do okna, po polsku, co zrobić.</summary>
        public static string OpiszBlad(Exception ex, DanePolaczenia dane)
        {
            // Each value falls back to "" so that every branch below can build its message even
            // when dane is null.
            string serwer = dane?.Serwer ?? "";
            string baza = dane?.Baza ?? "";
            // The login is filled only for SQL authentication. An empty login is shown as
            // "Windows" in the 4060 and 4064 messages.
            string login = (dane != null && !dane.AutentykacjaWindows) ? (dane.Uzytkownik ?? "") : "";

            // Only the first inner exception is examined, and only one level deep. A nested
            // AggregateException inside it reaches the generic message at the end.
            if (ex is AggregateException agg && agg.InnerExceptions.Count > 0)
                ex = agg.InnerExceptions[0];

            if (ex is SqlException sql)
            {
                // Each case returns a ready text, so no case falls through into the next group.
                switch (sql.Number)
                {
                    case -2:        // przekroczony limit czasu
                        return "Serwer SQL „" + serwer + "” nie odpowiedział w limicie czasu, więc program przerwał czekanie. " +
                               "To nie jest błąd programu.\n\n" +
                               "Skąd to się bierze: serwer jest przeciążony albo dopiero się uruchamia, połączenie sieciowe " +
                               "jest wolne (VPN, Wi-Fi, oddział przez internet) albo zapora przepuszcza połączenie dopiero po chwili.\n\n" +
                               "Co zrobić samodzielnie: spróbuj ponownie za chwilę; jeżeli dotyczy to liczenia raportu — zwiększ limit " +
                               "w Ustawieniach → Ogólne → „Limit czasu jednego raportu (s)” albo zawęź okres; jeżeli powtarza się przy " +
                               "każdym łączeniu — sprawdź z administratorem, czy usługa SQL Server działa i czy nie jest obciążona.";
                    // All of these numbers share one "cannot reach the server" message.
                    case 2:         // brak dostępu do serwera
                    case 26:
                    case 40:
                    case 53:
                    case 64:
                    case 233:
                    case 1231:
                    case 1232:
                    case 10060:     // TCP: przekroczony limit
                    case 10061:     // TCP: odrzucony
                    case 11001:     // host nieznany
                    case 17142:     // usługa SQL Server wstrzymana
                        return "Nie można nawiązać połączenia z serwerem SQL „" + serwer + "”.\n\n" +
                               "Sprawdź, czy adres serwera jest poprawny (np. NAZWA-KOMPUTERA\\INSERTGT), czy usługa SQL Server jest uruchomiona " +
                               "i czy nie blokuje jej zapora sieciowa.";
                    // All four numbers produce the same message about missing read rights.
                    case 297:       // użytkownik nie ma uprawnień do wykonania wskazanego polecenia
                    case 229:
                    case 230:
                    case 262:
                        return "Konto SQL nie ma uprawnień do odczytu danych podmiotu „" + baza + "”.\n\n" +
                               "Poproś administratora o nadanie temu kontu roli db_datareader (tylko odczyt) w tej bazie.";
                    case 208:       // obiekt nie istnieje
                        return "Baza „" + baza + "” nie wygląda na bazę podmiotu Subiekta GT — brak wymaganej tabeli.\n\n" +
                               "Wybierz z listy bazę podmiotu (zwykle nazwa firmy), a nie bazę innego programu.";
                    case 4060:      // nie można otworzyć bazy
                        return "Nie można otworzyć bazy „" + baza + "”.\n\n" +
                               "Baza nie istnieje na tym serwerze albo konto „" +
                               (login == "" ? "Windows" : login) + "” nie ma do niej dostępu. Wystarczy rola tylko do odczytu (db_datareader).";
                    case 4064:      // nie można otworzyć domyślnej bazy konta
                        return "Domyślna baza konta SQL „" + (login == "" ? "Windows" : login) +
                               "” na serwerze „" + serwer + "” jest niedostępna.\n\n" +
                               "Poproś administratora o zmianę domyślnej bazy tego konta (np. na bazę podmiotu) albo użyj innego konta.";
                    case 18456:     // logowanie nieudane
                    case 18452:
                    case 18461:
                        // The advice depends on the authentication mode, because a Windows login
                        // has no password to retype.
                        return dane != null && dane.AutentykacjaWindows
                            ? "Serwer SQL „" + serwer + "” nie przyjął logowania Windows dla bieżącego konta.\n\n" +
                              "Wyłącz „Autentykacja Windows” i podaj użytkownika SQL (np. sa) albo poproś administratora " +
                              "o nadanie temu kontu dostępu do serwera."
                            : "Serwer SQL odrzucił logowanie użytkownika „" + login + "”.\n\n" +
                              "Sprawdź nazwę użytkownika i hasło. Jeżeli hasło zawiera polskie znaki lub spacje, wpisz je ponownie.";
                    default:
                        // For unlisted numbers, the exception text is searched for the English
                        // "network-related" or the Polish "sieci". This catches connection
                        // failures reported under other numbers; anything else is shown with its
                        // number and the raw text.
                        string opis = sql.Message ?? "";
                        if (opis.IndexOf("network-related", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            opis.IndexOf("sieci", StringComparison.OrdinalIgnoreCase) >= 0)
                            return "Nie można nawiązać połączenia z serwerem SQL „" + serwer + "”.\n\n" +
                                   "Sprawdź adres serwera, czy usługa SQL Server działa i czy nie blokuje jej zapora sieciowa.";
                        return "Serwer SQL zgłosił błąd (" + sql.Number + "):\n" + opis;
                }
            }

            // Win32Exception is checked only when ex is not a SqlException, because every
            // SqlException path above has already returned.
            if (ex is System.ComponentModel.Win32Exception)
                return "Nie można nawiązać połączenia z serwerem SQL „" + serwer + "” — serwer nie istnieje lub odmówiono dostępu.";

            // ArgumentNullException also passes this test, since it derives from
            // ArgumentException; only ArgumentOutOfRangeException is excluded and falls through.
            if (ex is ArgumentException && !(ex is ArgumentOutOfRangeException))
                return "Nieprawidłowy adres serwera SQL „" + serwer + "”. Podaj nazwę w postaci NAZWA-KOMPUTERA\\INSERTGT albo adres IP z " +
                       "nazwą instancji.";

            // Only an InvalidOperationException whose text contains "Timeout" gets the
            // busy-connection message. The InvalidOperationExceptions thrown by
            // PobierzInfoPodmiotu do not contain that word, so they reach the last line with their
            // own Polish text.
            if (ex is InvalidOperationException && ex.Message != null &&
                ex.Message.IndexOf("Timeout", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Program nie dostał w limicie czasu wolnego połączenia z serwerem SQL „" + serwer +
                       "” — serwer nie odpowiada albo wszystkie połączenia są zajęte. To nie jest błąd programu.\n\n" +
                       "Spróbuj ponownie za chwilę; jeżeli się powtarza, zamknij i uruchom program ponownie, a gdy to nie pomoże " +
                       "— sprawdź z administratorem obciążenie serwera SQL.";
            }

            // Fallback for every other exception type, showing its message unchanged after a fixed
            // prefix.
            return "Błąd podczas pracy z bazą Subiekta GT:\n" + ex.Message;
        }
    }
}
