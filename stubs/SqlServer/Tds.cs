// Zastępuje Microsoft SQL Server na maszynach bez niego: kodowanie tokenów TDS (odpowiedzi)
// i odczyt parametrów RPC w zakresie, jakiego używa System.Data.SqlClient 4.9.1.

using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerZastepczy
{
    /// <summary>Typy kolumn wyniku, jakie stand-in wysyła klientowi.</summary>
    public enum ETypKolumny { Bit, Int2, Int4, Int8, Decimal, Float4, Float8, Tekst, TekstMax, DataCzas, Data, Guid, Binarne }

    public class KolumnaTds
    {
        public string Nazwa;
        public ETypKolumny Typ;
        public byte Skala;
    }

    /// <summary>Bufor jednej odpowiedzi (komunikat typu 4) złożonej z tokenów TDS.</summary>
    public class PisarzTds
    {
        // Polish_CI_AS: LCID 0x0415 (strona kodowa 1250), bez rozróżniania wielkości liter, kana i szerokości.
        public static readonly byte[] Collation = { 0x15, 0x04, 0xD0, 0x00, 0x00 };
        /// <summary>
        /// Every error token carries this fixed server name, where SQL Server reports its own
        /// instance name.
        /// </summary>
        public const string NazwaSerwera = "BI-ZASTEPCZY";

        private readonly MemoryStream s = new MemoryStream();
        private readonly BinaryWriter w;

        public PisarzTds() { w = new BinaryWriter(s, Encoding.Unicode); }

        public byte[] Bajty => s.ToArray();

        /// <summary>Odpowiedź z samym tokenem końca (bez wyników).</summary>
        public static PisarzTds Sam(byte token, int status)
        {
            var p = new PisarzTds(); p.Done(token, status, 0, 0); return p;
        }

        /// <summary>Odpowiedź z jednym błędem (klasa 16) i tokenem końca ze statusem błędu.</summary>
        public static PisarzTds ZBledem(byte token, int numer, string tresc)
        {
            // Every error is sent with severity class 16 and DONE status 2 (DONE_ERROR), whereas
            // SQL Server uses the severity of the particular error.
            var p = new PisarzTds(); p.Blad(numer, 16, tresc); p.Done(token, 2, 0, 0); return p;
        }

        public void B(byte b) => w.Write(b);
        public void U16(int v) => w.Write((ushort)v);
        public void I32(int v) => w.Write(v);
        public void U64(ulong v) => w.Write(v);
        public void Surowe(byte[] b) => w.Write(b);

        /// <summary>B_VARCHAR: długość w znakach (bajt) i UTF-16.</summary>
        public void BVarchar(string t) { t = t ?? ""; B((byte)t.Length); w.Write(Encoding.Unicode.GetBytes(t)); }

        /// <summary>US_VARCHAR: długość w znakach (2 bajty) i UTF-16.</summary>
        public void UsVarchar(string t) { t = t ?? ""; U16(t.Length); w.Write(Encoding.Unicode.GetBytes(t)); }

        public void EnvChange(byte typ, string nowa, string stara)
        {
            B(0xE3);
            U16(3 + 2 * (nowa.Length + stara.Length));
            B(typ); BVarchar(nowa); BVarchar(stara);
        }

        public void EnvCollation()
        {
            B(0xE3); U16(8); B(7); B(5); Surowe(Collation); B(0);
        }

        /// <summary>
        /// The login acknowledgement always announces TDS 7.4 and program version 15.0.2000, while
        /// SQL Server reports its own build.
        /// </summary>
        public void LoginAck()
        {
            const string program = "Microsoft SQL Server";
            B(0xAD); U16(1 + 4 + 1 + 2 * program.Length + 4);
            B(1);                                   // SQL_TSQL
            Surowe(new byte[] { 0x74, 0x00, 0x00, 0x04 });   // TDS 7.4
            BVarchar(program);
            Surowe(new byte[] { 15, 0, 0x07, 0xD0 });        // 15.0.2000
        }

        public void Blad(int numer, byte klasa, string tresc, byte stan = 1)
        {
            B(0xAA);
            // The procedure name is always empty and the line number is always 1. SQL Server fills
            // in the procedure and the line of the batch where the error arose.
            U16(4 + 1 + 1 + 2 + 2 * tresc.Length + 1 + 2 * NazwaSerwera.Length + 1 + 4);
            I32(numer); B(stan); B(klasa);
            UsVarchar(tresc); BVarchar(NazwaSerwera); BVarchar(""); I32(1);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) albo DONEINPROC (0xFF).</summary>
        public void Done(byte token, int status, int polecenie, long wiersze)
        {
            B(token); U16(status); U16(polecenie); U64((ulong)wiersze);
        }

        public void ReturnStatus(int v) { B(0x79); I32(v); }

        public void MetadaneKolumn(IList<KolumnaTds> kolumny)
        {
            // Every column is declared nullable with user type 0. Decimals always get precision
            // 38. Text is always nvarchar(4000) or nvarchar(max) in the one fixed collation. SQL
            // Server sends each column's real nullability, precision, length and collation.
            B(0x81); U16(kolumny.Count);
            foreach (var k in kolumny)
            {
                I32(0); U16(0x0001);   // UserType, Flags: nullable
                switch (k.Typ)
                {
                    case ETypKolumny.Bit: B(0x68); B(1); break;
                    case ETypKolumny.Int2: B(0x26); B(2); break;
                    case ETypKolumny.Int4: B(0x26); B(4); break;
                    case ETypKolumny.Int8: B(0x26); B(8); break;
                    case ETypKolumny.Float4: B(0x6D); B(4); break;
                    case ETypKolumny.Float8: B(0x6D); B(8); break;
                    case ETypKolumny.Decimal: B(0x6A); B(17); B(38); B(k.Skala); break;
                    case ETypKolumny.Tekst: B(0xE7); U16(8000); Surowe(Collation); break;
                    case ETypKolumny.TekstMax: B(0xE7); U16(0xFFFF); Surowe(Collation); break;
                    case ETypKolumny.DataCzas: B(0x6F); B(8); break;
                    case ETypKolumny.Data: B(0x28); break;
                    case ETypKolumny.Guid: B(0x24); B(16); break;
                    case ETypKolumny.Binarne: B(0xA5); U16(0xFFFF); break;
                }
                BVarchar(k.Nazwa);
            }
        }

        public void Wiersz(IList<KolumnaTds> kolumny, object[] wartosci)
        {
            B(0xD1);
            for (int i = 0; i < kolumny.Count; i++)
                Wartosc(kolumny[i], wartosci[i]);
        }

        private void Wartosc(KolumnaTds k, object v)
        {
            bool pusta = v == null || v is DBNull;
            switch (k.Typ)
            {
                case ETypKolumny.Bit: if (pusta) B(0); else { B(1); B(Convert.ToBoolean(v) ? (byte)1 : (byte)0); } break;
                case ETypKolumny.Int2: if (pusta) B(0); else { B(2); w.Write(Convert.ToInt16(v)); } break;
                case ETypKolumny.Int4: if (pusta) B(0); else { B(4); w.Write(Convert.ToInt32(v)); } break;
                case ETypKolumny.Int8: if (pusta) B(0); else { B(8); w.Write(Convert.ToInt64(v)); } break;
                case ETypKolumny.Float4: if (pusta) B(0); else { B(4); w.Write(Convert.ToSingle(v)); } break;
                case ETypKolumny.Float8: if (pusta) B(0); else { B(8); w.Write(Convert.ToDouble(v)); } break;
                case ETypKolumny.Decimal:
                    if (pusta) { B(0); break; }
                    {
                        decimal d = Math.Round(Convert.ToDecimal(v), k.Skala, MidpointRounding.AwayFromZero);
                        var calk = BigInteger.Abs(new BigInteger(d * Potega(k.Skala)));
                        var m = new byte[16];
                        calk.ToByteArray(true, false).CopyTo(m, 0);
                        B(17); B(d < 0 ? (byte)0 : (byte)1); Surowe(m);
                    }
                    break;
                case ETypKolumny.Tekst:
                    if (pusta) { U16(0xFFFF); break; }
                    { var b = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); U16(b.Length); Surowe(b); }
                    break;
                case ETypKolumny.TekstMax:
                case ETypKolumny.Binarne:
                    if (pusta) { U64(ulong.MaxValue); break; }
                    {
                        var b = k.Typ == ETypKolumny.Binarne ? (byte[])v
                            : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                        U64((ulong)b.Length);
                        if (b.Length > 0) { I32(b.Length); Surowe(b); }
                        I32(0);
                    }
                    break;
                case ETypKolumny.DataCzas:
                    if (pusta) { B(0); break; }
                    {
                        var t = (DateTime)v;
                        // Values before 1753-01-01 are clamped to that day here. SQL Server's
                        // datetime cannot hold them and rejects the conversion instead.
                        if (t < new DateTime(1753, 1, 1)) t = new DateTime(1753, 1, 1);
                        var dni = (t.Date - new DateTime(1900, 1, 1)).Days;
                        var tyk = (uint)Math.Round(t.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                        // A time that rounds up to the next day is capped at the last 1/300-second
                        // tick. For example, 23:59:59.999 gives 25919999.7 ticks, which rounds to
                        // 25920000 and is capped to 25919999, so it stays on the same day. SQL
                        // Server's datetime rounds it to midnight of the next day.
                        if (tyk >= 300u * 86400) tyk = 300u * 86400 - 1;
                        B(8); I32(dni); w.Write(tyk);
                    }
                    break;
                case ETypKolumny.Data:
                    if (pusta) { B(0); break; }
                    {
                        var dni = (((DateTime)v).Date - DateTime.MinValue).Days;
                        B(3); B((byte)dni); B((byte)(dni >> 8)); B((byte)(dni >> 16));
                    }
                    break;
                case ETypKolumny.Guid:
                    if (pusta) B(0); else { B(16); Surowe(((Guid)v).ToByteArray()); }
                    break;
            }
        }

        private static decimal Potega(int skala) { decimal p = 1; for (int i = 0; i < skala; i++) p *= 10; return p; }
    }

    /// <summary>Odczyt danych żądania (LOGIN7, SQL batch, RPC).</summary>
    public class CzytnikTds
    {
        public readonly byte[] D;
        public int Poz;

        public CzytnikTds(byte[] dane, int poz = 0) { D = dane; Poz = poz; }

        public bool Koniec => Poz >= D.Length;
        public byte B() => D[Poz++];
        public int U16() { int v = D[Poz] | (D[Poz + 1] << 8); Poz += 2; return v; }
        public int I32() { int v = BitConverter.ToInt32(D, Poz); Poz += 4; return v; }
        public byte[] Bajty(int n) { var b = new byte[n]; Array.Copy(D, Poz, b, 0, n); Poz += n; return b; }
        public string Unicode(int znaki) { var t = Encoding.Unicode.GetString(D, Poz, znaki * 2); Poz += znaki * 2; return t; }

        /// <summary>Pomija ALL_HEADERS (TDS 7.2+) na początku SQL batch i RPC.</summary>
        public void PominNaglowki()
        {
            if (D.Length >= 4) { int dl = BitConverter.ToInt32(D, 0); if (dl >= 4 && dl <= D.Length) Poz = dl; }
        }

        /// <summary>
        /// Jeden parametr RPC: nazwa, typ serwera (do deklaracji w PostgreSQL) i wartość w typie .NET.
        /// </summary>
        public ParametrRpc Parametr()
        {
            var p = new ParametrRpc { Nazwa = Unicode(B()) };
            B();    // status
            byte typ = B();
            object v = DBNull.Value;
            switch (typ)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                    {
                        B();
                        int dl = B();
                        if (dl > 0) v = Stala(typ, Bajty(dl));
                        p.Typ = typ == 0x26 ? (dl == 8 ? ETypParametru.Int8 : ETypParametru.Int4) : typ == 0x68 ? ETypParametru.Bit
                              : typ == 0x6D ? ETypParametru.Float : typ == 0x6E ? ETypParametru.Decimal
                              : typ == 0x6F ? ETypParametru.DataCzas : ETypParametru.Guid;
                        break;
                    }
                case 0x6A: case 0x6C:
                    {
                        B(); B(); int skala = B();
                        int dl = B();
                        if (dl > 0)
                        {
                            bool plus = B() == 1;
                            var m = new BigInteger(Bajty(dl - 1), true, false);
                            decimal d = (decimal)m;
                            for (int i = 0; i < skala; i++) d /= 10;
                            v = plus ? d : -d;
                        }
                        p.Typ = ETypParametru.Decimal;
                        break;
                    }
                case 0x28:
                    {
                        int dl = B();
                        if (dl > 0) { var b = Bajty(3); v = DateTime.MinValue.AddDays(b[0] | (b[1] << 8) | (b[2] << 16)); }
                        p.Typ = ETypParametru.Data;
                        break;
                    }
                case 0x2A:
                    {
                        int skala = B(); int dl = B();
                        if (dl > 0)
                        {
                            var b = Bajty(dl);
                            ulong czas = 0;
                            for (int i = dl - 4; i >= 0; i--) czas = (czas << 8) | b[i];
                            for (int i = skala; i < 7; i++) czas *= 10;
                            int dni = b[dl - 3] | (b[dl - 2] << 8) | (b[dl - 1] << 16);
                            v = DateTime.MinValue.AddDays(dni).AddTicks((long)czas);
                        }
                        p.Typ = ETypParametru.DataCzas;
                        break;
                    }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                    {
                        int max = U16();
                        bool tekst = typ != 0xA5 && typ != 0xAD;
                        bool unicode = typ == 0xE7 || typ == 0xEF;
                        if (tekst) Poz += 5;
                        byte[] b = max == 0xFFFF ? Plp() : Dlugi2();
                        // Non-Unicode text is always decoded with code page 1250, and the five
                        // collation bytes skipped above are ignored. SQL Server decodes by the
                        // collation the client sends.
                        if (b != null) v = !tekst ? b : unicode ? Encoding.Unicode.GetString(b) : Encoding.GetEncoding(1250).GetString(b);
                        p.Typ = tekst ? ETypParametru.Tekst : ETypParametru.Binarne;
                        break;
                    }
                case 0x23: case 0x63: case 0x22:
                    {
                        I32();
                        if (typ != 0x22) Poz += 5;
                        int dl = I32();
                        if (dl >= 0 && dl != -1) { var b = Bajty(dl); v = typ == 0x63 ? Encoding.Unicode.GetString(b) : typ == 0x23 ? Encoding.GetEncoding(1250).GetString(b) : b; }
                        p.Typ = typ == 0x22 ? ETypParametru.Binarne : ETypParametru.Tekst;
                        break;
                    }
                default:
                    throw new NotSupportedException("Nieobsługiwany typ parametru TDS 0x" + typ.ToString("X2") + ".");
            }
            p.Wartosc = v;
            return p;
        }

        private byte[] Dlugi2()
        {
            int dl = U16();
            return dl == 0xFFFF ? null : Bajty(dl);
        }

        private byte[] Plp()
        {
            ulong calosc = BitConverter.ToUInt64(D, Poz); Poz += 8;
            if (calosc == ulong.MaxValue) return null;
            var wynik = new MemoryStream();
            while (true)
            {
                int dl = I32();
                if (dl == 0) break;
                wynik.Write(D, Poz, dl); Poz += dl;
            }
            return wynik.ToArray();
        }

        private static object Stala(byte typ, byte[] b)
        {
            switch (typ)
            {
                case 0x26: return b.Length switch { 1 => (object)(int)b[0], 2 => (int)BitConverter.ToInt16(b, 0), 4 => BitConverter.ToInt32(b, 0), _ => BitConverter.ToInt64(b, 0) };
                case 0x68: return b[0] != 0;
                case 0x6D: return b.Length == 4 ? (double)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                case 0x6E:
                    return b.Length == 4 ? BitConverter.ToInt32(b, 0) / 10000m
                        : (((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m;
                case 0x6F:
                    if (b.Length == 4)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2));
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0))
                        .AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                default: return new Guid(b);
            }
        }
    }

    public enum ETypParametru { Int4, Int8, Bit, Float, Decimal, DataCzas, Data, Tekst, Binarne, Guid }

    public class ParametrRpc
    {
        public string Nazwa;
        public ETypParametru Typ;
        public object Wartosc;
    }
}
