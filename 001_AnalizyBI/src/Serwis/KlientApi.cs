using System;
using System.Collections.Generic;
using System.Net.Http;
using AnalizyBI.UI_UserSettings;

namespace AnalizyBI.Serwis
{
    /// <summary>
    /// Zapytania do serwerów programu (wersji, licencji, logu użycia); ich adresy są w pliku ustawień.
    /// Pusty adres — program z tym serwerem się nie łączy.
    /// </summary>
    public class KlientApi
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Najnowsza wersja programu o podanym symbolu: [0] numer wersji, [1] opis („-” = brak).
        /// null, gdy serwer wersji nie jest ustawiony albo nie odpowiedział.
        /// </summary>
        public string[] PobierzInfoWersji(string symbol)
        {
            string odpowiedz = Wyslij(UIManager.Ustawienia.Serwer_Wersji,
                new Dictionary<string, string> { { "symbol", symbol } });
            // Odpowiedź: numer wersji w pierwszej linii, opis w drugiej.
            return odpowiedz?.Replace("\r", "").Split('\n');
        }

        /// <summary>
        /// Wysyła pola formularza (POST) pod adres i zwraca treść odpowiedzi; null, gdy adres jest pusty,
        /// serwer nie odpowiedział albo odpowiedział błędem. Nie rzuca. Wywoływane w wątku roboczym.
        /// </summary>
        public static string Wyslij(string adres, Dictionary<string, string> pola)
        {
            if (string.IsNullOrWhiteSpace(adres)) return null;
            try
            {
                using (var tresc = new FormUrlEncodedContent(pola))
                using (HttpResponseMessage odpowiedz = Http.PostAsync(adres, tresc).GetAwaiter().GetResult())
                {
                    if (!odpowiedz.IsSuccessStatusCode) return null;
                    return odpowiedz.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
