using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace AnalizyBI.Serwis
{
    /// <summary>
    /// Log w pliku „nazwa.log” w podanym katalogu; jedna linia na wpis: czas, rodzaj, treść.
    /// Tworzony na każdy wpis — nie trzyma otwartego pliku.
    /// </summary>
    public class PlikLog : ILog
    {
        /// <summary>Powyżej tego rozmiaru plik przechodzi do „nazwa.log.old”, a log zaczyna się od nowa.</summary>
        public const long MaksBajtow = 1024 * 1024;

        // Jedna blokada dla wszystkich instancji: kafle pulpitu i raporty logują równolegle z wątków
        // roboczych do tych samych plików.
        private static readonly object Blokada = new object();

        private readonly string _katalog;
        private readonly string _sciezka;

        public PlikLog(string katalog, string nazwaLogu)
        {
            _katalog = katalog;
            _sciezka = Path.Combine(katalog, nazwaLogu + ".log");
        }

        /// <summary>Dopisuje wpis. Nie rzuca — log nie może zatrzymać programu.</summary>
        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            string linia = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\t" +
                           rodzaj + "\t" + wiadomosc + Environment.NewLine;
            try
            {
                lock (Blokada)
                {
                    // Katalog mógł zniknąć w trakcie pracy programu.
                    Directory.CreateDirectory(_katalog);
                    var info = new FileInfo(_sciezka);
                    if (info.Exists && info.Length > MaksBajtow)
                        File.Move(_sciezka, _sciezka + ".old", true);
                    File.AppendAllText(_sciezka, linia, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
