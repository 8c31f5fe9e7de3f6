using System.Collections.Generic;
using AnalizyBI.UI_UserSettings;

namespace AnalizyBI.Serwis
{
    /// <summary>Log użycia programu wysyłany na serwer logów (adres z pliku ustawień).</summary>
    public static class LogSerwera
    {
        /// <summary>
        /// Zgłasza uruchomienie programu na podmiocie. Bez ustawionego adresu albo bez odpowiedzi
        /// serwera log przepada; nie rzuca. Zwraca, czy serwer go przyjął.
        /// </summary>
        public static bool WyslijLogUruchomienia(string nipLicencji, string nipPodmiotu, string baza)
        {
            return KlientApi.Wyslij(UIManager.Ustawienia.Serwer_LogUzycia, new Dictionary<string, string>
            {
                { "symbol", UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol },
                { "wersja", UstawieniaGlobalne.Wersja },
                { "nipLicencji", nipLicencji ?? "" },
                { "nipPodmiotu", nipPodmiotu ?? "" },
                { "baza", baza ?? "" }
            }) != null;
        }
    }
}
