/*
 * Carries either a log text with its kind or a progress pair of done and total operations. Each
 * constructor sets only its own pair and leaves the rest at default.
 */
namespace AnalizyBI
{
    public class WiadomoscLoga
    {
        public string Wiadomosc { get; private set; }

        public ERodzajInfo RodzajInfo { get; private set; }


        public int WykonanaOperacja { get; set; }

        public int SumaOperacji { get; set; }

        public WiadomoscLoga(string wiadomosc, ERodzajInfo rodzajInfo)
        {
            Wiadomosc = wiadomosc;
            RodzajInfo = rodzajInfo;
        }

        public WiadomoscLoga(int operacja, int sumaOperacji)
        {
            WykonanaOperacja = operacja;
            SumaOperacji = sumaOperacji;
        }
    }
}
