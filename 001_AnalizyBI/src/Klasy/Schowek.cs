using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace AnalizyBI.Klasy
{
    /// <summary>Kopiowanie do schowka odporne na cudzą blokadę.</summary>
    public static class Schowek
    {
        // Schowek Windows bywa na chwilę blokowany przez inny program (menedżer schowka,
        // zdalny pulpit, Excel) — zwykły SetText wtedy rzuca ExternalException.
        private const int Proby = 3;
        /// <summary>
        /// Worst case adds about 3 × 100 ms of blocking on the calling thread before the fallback
        /// attempt.
        /// </summary>
        private const int PrzerwaMs = 100;

        /// <param name="tekst">null → skopiuje pustą wartość</param>
        /// <exception cref="InvalidOperationException">schowek zajęty — trzeba ponowić spróbowanie</exception>
        public static void Skopiuj(string tekst)
        {
            tekst = tekst ?? "";
            ExternalException ostatni = null;
            for (int i = 0; i < Proby; i++)
            {
                try
                {
                    // This call can throw even though the text was stored. JestWSchowku checks for
                    // that before the loop waits and retries.
                    Clipboard.SetDataObject(tekst, true);   // true: zostaw też po zamknięciu programu
                    return;
                }
                catch (ExternalException e)
                {
                    ostatni = e;
                }
                // Only reached after an exception: if the text still landed in the clipboard, it
                // counts as success.
                if (JestWSchowku(tekst)) return;
                Thread.Sleep(PrzerwaMs);                     // zajęty — chwila przerwy i następna próba
            }
            // awaryjnie bez copy:true
            try
            {
                Clipboard.SetDataObject(tekst, false);
                return;
            }
            catch (ExternalException e) { ostatni = e; }
            if (JestWSchowku(tekst)) return;

            // The last ExternalException is passed as the inner exception so its cause is not
            // lost.
            throw new InvalidOperationException(
                "Schowek jest zajęty przez inny program. Zamknij programy korzystające ze schowka " +
                "(menedżer schowka, zdalny pulpit) i spróbuj ponownie.", ostatni);
        }

        /// <summary>Nie ufamy sygnałowi wyjątku — sprawdzamy, czy tekst faktycznie wszedł do schowka.</summary>
        private static bool JestWSchowku(string tekst)
        {
            // A read that throws because the clipboard is locked counts as "not copied".
            try { return Clipboard.ContainsText() && Clipboard.GetText() == tekst; }
            catch (ExternalException) { return false; }
        }
    }
}
