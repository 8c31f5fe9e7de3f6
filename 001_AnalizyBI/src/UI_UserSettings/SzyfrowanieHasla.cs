using System;
using System.Security.Cryptography;
using System.Text;

namespace AnalizyBI.UI_UserSettings
{
    /// <summary>
    /// Hasło serwera SQL w pliku ustawień: szyfrowane DPAPI dla bieżącego konta Windows, więc odczytać
    /// je można tylko na tym koncie i komputerze. Puste hasło zostaje pustym napisem.
    /// </summary>
    public static class SzyfrowanieHasla
    {
        public static string Zaszyfruj(string jawne)
        {
            if (string.IsNullOrEmpty(jawne)) return "";
            byte[] dane = ProtectedData.Protect(Encoding.UTF8.GetBytes(jawne), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(dane);
        }

        /// <summary>Odszyfrowane hasło; "" gdy nie da się go odczytać na tym koncie (nie rzuca).</summary>
        public static string Odszyfruj(string zaszyfrowane)
        {
            string jawne;
            return ProbujOdszyfrowac(zaszyfrowane, out jawne) ? jawne : "";
        }

        /// <summary>Czy zapisane hasło da się odczytać na tym koncie Windows (puste — tak).</summary>
        public static bool CzyMoznaOdszyfrowac(string zaszyfrowane)
        {
            string jawne;
            return ProbujOdszyfrowac(zaszyfrowane, out jawne);
        }

        private static bool ProbujOdszyfrowac(string zaszyfrowane, out string jawne)
        {
            jawne = "";
            if (string.IsNullOrEmpty(zaszyfrowane)) return true;
            try
            {
                byte[] dane = ProtectedData.Unprotect(Convert.FromBase64String(zaszyfrowane), null, DataProtectionScope.CurrentUser);
                jawne = Encoding.UTF8.GetString(dane);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
