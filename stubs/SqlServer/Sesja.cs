// Zastępuje Microsoft SQL Server na maszynach bez niego: jedno połączenie klienta TDS
// (PRELOGIN, LOGIN7, SQL batch, RPC sp_executesql, ATTENTION).

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SqlServerZastepczy
{
    public class Sesja
    {
        private readonly TcpClient klient;
        private readonly NetworkStream strumien;
        private readonly Ustawienia ustawienia;
        private readonly object zamek = new object();
        private int rozmiarPakietu = 4096;
        private string baza = "master";
        private Wykonawca biezacy;
        private bool przerwane;

        public Sesja(TcpClient klient, Ustawienia ustawienia)
        {
            this.klient = klient;
            this.ustawienia = ustawienia;
            strumien = klient.GetStream();
        }

        public async Task Obsluz()
        {
            try
            {
                while (true)
                {
                    var (typ, dane) = await CzytajKomunikat();
                    if (dane == null) break;
                    switch (typ)
                    {
                        case 0x12: Wyslij(PreLogin()); break;
                        case 0x10: if (!await Logowanie(dane)) return; break;
                        case 0x06: Przerwij(); break;
                        case 0x01:
                        case 0x03:
                            {
                                var w = new Wykonawca(ustawienia, baza);
                                lock (zamek) { biezacy = w; przerwane = false; }
                                _ = Task.Run(() => Wykonaj(w, typ, dane));
                                break;
                            }
                        case 0x0E:  // żądanie menedżera transakcji (np. z resetu puli): odpowiedź pusta
                            // Begin, commit or rollback requests sent this way therefore change
                            // nothing here, unlike SQL Server, which carries them out.
                            Wyslij(PisarzTds.Sam(0xFD, 0)); break;
                        default:
                            Dziennik.Pisz("nieznany pakiet " + typ);
                            return;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException) { }
            catch (Exception ex) { Dziennik.Pisz("sesja: " + ex); }
            finally { klient.Dispose(); }
        }

        private async Task Wykonaj(Wykonawca w, byte typ, byte[] dane)
        {
            PisarzTds odp;
            try { odp = await w.Wykonaj(typ, dane); }
            catch (Exception ex) { Dziennik.Pisz("wykonanie: " + ex); odp = PisarzTds.ZBledem(0xFD, 50000, ex.Message); }
            lock (zamek)
            {
                if (przerwane) odp = PisarzTds.Sam(0xFD, 0x20);
                biezacy = null;
                przerwane = false;
                Wyslij(odp);
            }
        }

        /// <summary>ATTENTION: przerywa trwające polecenie; potwierdzenie (DONE z flagą ATTN) idzie po jego końcu.</summary>
        private void Przerwij()
        {
            lock (zamek)
            {
                Dziennik.Pisz("ATTENTION" + (biezacy != null ? " — przerywam" : ""));
                if (biezacy != null) { przerwane = true; biezacy.Anuluj(); return; }
                Wyslij(PisarzTds.Sam(0xFD, 0x20));
            }
        }

        private PisarzTds PreLogin()
        {
            // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID, MARS
            var opcje = new (byte, byte[])[]
            {
                (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }),
                (3, new byte[0]), (4, new byte[] { 0 })
            };
            var p = new PisarzTds();
            int poz = opcje.Length * 5 + 1;
            foreach (var (znak, b) in opcje)
            {
                p.B(znak); p.B((byte)(poz >> 8)); p.B((byte)poz); p.B(0); p.B((byte)b.Length);
                poz += b.Length;
            }
            p.B(0xFF);
            foreach (var (_, b) in opcje) p.Surowe(b);
            return p;
        }

        private async Task<bool> Logowanie(byte[] d)
        {
            int rozmiar = BitConverter.ToInt32(d, 8);
            // pole LOGIN7: przesunięcie i długość w znakach (po 2 bajty) pod adresem off
            byte[] Pole(int off) => d.AsSpan(d[off] | (d[off + 1] << 8), 2 * (d[off + 2] | (d[off + 3] << 8))).ToArray();
            string uzytkownik = Encoding.Unicode.GetString(Pole(40));
            var h = Pole(44);
            for (int i = 0; i < h.Length; i++)
            {
                int b = h[i] ^ 0xA5;
                h[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
            }
            string haslo = Encoding.Unicode.GetString(h);
            string zadana = Encoding.Unicode.GetString(Pole(68));
            if (string.IsNullOrEmpty(zadana)) zadana = "master";

            var odp = new PisarzTds();
            // Only the one user name and password from the settings are accepted, whereas SQL
            // Server checks against its own logins.
            if (uzytkownik != ustawienia.Uzytkownik || haslo != ustawienia.Haslo)
            {
                odp.Blad(18456, 14, "Login failed for user '" + uzytkownik + "'.");
                odp.Done(0xFD, 2, 0, 0);
                Wyslij(odp);
                return false;
            }
            string nazwa = await Bazy.Znajdz(ustawienia, zadana);
            if (nazwa == null)
            {
                odp.Blad(4060, 11, "Cannot open database \"" + zadana + "\" requested by the login. The login failed.");
                odp.Blad(18456, 14, "Login failed for user '" + uzytkownik + "'.");
                odp.Done(0xFD, 2, 0, 0);
                Wyslij(odp);
                return false;
            }
            baza = nazwa;
            if (rozmiar >= 512 && rozmiar <= 32767) rozmiarPakietu = rozmiar;
            odp.EnvChange(1, nazwa, "master");
            odp.EnvCollation();
            odp.EnvChange(2, "us_english", "");
            odp.EnvChange(4, rozmiarPakietu.ToString(), "4096");
            odp.LoginAck();
            odp.Done(0xFD, 0, 0, 0);
            Wyslij(odp);
            return true;
        }

        // ————————————————————————— pakiety

        private async Task<(byte, byte[])> CzytajKomunikat()
        {
            var calosc = new MemoryStream();
            var naglowek = new byte[8];
            byte typ = 0;
            while (true)
            {
                if (!await Czytaj(naglowek, 8)) return (0, null);
                typ = naglowek[0];
                int dl = (naglowek[2] << 8) | naglowek[3];
                var dane = new byte[dl - 8];
                if (!await Czytaj(dane, dane.Length)) return (0, null);
                calosc.Write(dane, 0, dane.Length);
                if ((naglowek[1] & 0x01) != 0) break;
            }
            return (typ, calosc.ToArray());
        }

        private async Task<bool> Czytaj(byte[] b, int n)
        {
            int jest = 0;
            while (jest < n)
            {
                int k = await strumien.ReadAsync(b, jest, n - jest);
                if (k == 0) return false;
                jest += k;
            }
            return true;
        }

        private void Wyslij(PisarzTds p)
        {
            var dane = p.Bajty;
            int max = rozmiarPakietu - 8, poz = 0;
            byte nr = 1;
            lock (strumien)
            {
                do
                {
                    int n = Math.Min(max, dane.Length - poz);
                    bool ostatni = poz + n >= dane.Length;
                    var pakiet = new byte[n + 8];
                    pakiet[0] = 4; pakiet[1] = (byte)(ostatni ? 1 : 0);
                    pakiet[2] = (byte)((n + 8) >> 8); pakiet[3] = (byte)(n + 8);
                    // Every reply packet carries 51 as the session id on every connection, unlike
                    // SQL Server, which gives each session its own.
                    pakiet[5] = 51; pakiet[6] = nr++;
                    Array.Copy(dane, poz, pakiet, 8, n);
                    strumien.Write(pakiet, 0, pakiet.Length);
                    poz += n;
                } while (poz < dane.Length);
            }
        }
    }
}
