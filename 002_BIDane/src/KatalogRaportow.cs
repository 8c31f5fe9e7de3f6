/*
 * Keeps the fixed catalogue of analysis report definitions and answers queries on it for each
 * module. Wszystkie is built once from constructor calls, some of them chained with TakzeW_ naming
 * a further module. The static constructor then runs nine Konfiguruj methods before the first use
 * of any member. MiejscaModulu flattens every report's Miejsca() into places, filters them by
 * module and puts Glowne places first, and DlaModulu reduces that result to distinct reports.
 * Znajdz looks a report up by identifier, and NazwaModulu turns a module value into display text;
 * the only shared state is the list Wszystkie.
 */
using System.Collections.Generic;
using System.Linq;

namespace BI.Dane
{
    /// <summary>
    /// Rejestr zaimplementowanych raportów analiz. Każdy raport może pojawić się w więcej niż jednym miejscu
    /// (np. sprzedaż per klient — i w drzewie analiz sprzedaży, i w drzewie analiz per klient; przepływy towarów i kartoteka towaru).
    /// </summary>
    public static class KatalogRaportow
    {
        /// <summary>
        /// The field is static readonly and typed IReadOnlyList, so the reference cannot be
        /// replaced and the type offers no Add or Remove. Element order decides the order
        /// MiejscaModulu yields within each Glowne group. Identifiers need not be sorted: ZAK-06
        /// stands before ZAK-05. Each identifier occurs once; a repeated one would let Znajdz
        /// return only the first. The third argument is a group text only for EModul.Dokumenty
        /// entries and is empty for all others. TakzeW_ is called on the new definition, and its
        /// result is what the list stores. Entries without NaPulpit take that parameter's default.
        /// </summary>
        public static readonly IReadOnlyList<DefinicjaRaportu> Wszystkie = new List<DefinicjaRaportu>
        {
            // ===================== PULPIT =====================
            new DefinicjaRaportu("PUL-01", EModul.Pulpit, "", "Pulpit menedżera",
                "Jak stoi firma dziś, w tym miesiącu i w tym roku — bez klikania po raportach? Kafle: sprzedaż dziś / miesiąc / rok z porównaniem do poprzedniego okresu, marża %, liczba dokumentów i średni koszyk, należności ogółem i przeterminowane, zobowiązania do zapłaty w 7 dni, wartość magazynu.", NaPulpit: true),

            // ===================== SPRZEDAŻ (Dokumenty) =====================
            new DefinicjaRaportu("SPR-01", EModul.Dokumenty, "Sprzedaż", "Sprzedaż w czasie",
                "Ile sprzedajemy, czy rośniemy, jaki jest trend? Netto, brutto, koszt własny, marża, liczba dokumentów i klientów w dniach, tygodniach, miesiącach — z porównaniem do poprzedniego okresu i roku."),
            new DefinicjaRaportu("SPR-02", EModul.Dokumenty, "Sprzedaż", "Sprzedaż wg typów i kategorii dokumentów",
                "Ile idzie fakturami, ile paragonami, ile w której kategorii (np. Hurt, Detal, Serwis)? Udziały i zmiany w czasie."),
            new DefinicjaRaportu("SPR-03", EModul.Dokumenty, "Sprzedaż", "Sprzedaż wg magazynów / oddziałów",
                "Który magazyn lub sklep zarabia, a który stoi? Sprzedaż, marża, liczba dokumentów i średni koszyk per magazyn."),
            new DefinicjaRaportu("SPR-04", EModul.Dokumenty, "Sprzedaż", "Sprzedaż wg handlowców",
                "Kto sprzedaje najwięcej i najrentowniej? Kto daje największe rabaty? Sprzedaż, marża, liczba klientów, nowi klienci, średni rabat i korekty per użytkownik Subiekta.", NaPulpit: true),
            new DefinicjaRaportu("SPR-05", EModul.Dokumenty, "Sprzedaż", "Marża i rentowność sprzedaży",
                "Na czym naprawdę zarabiamy? Ile zostaje po koszcie zakupu? Przychód, koszt własny, marża zł i %, narzut — w dowolnym przekroju: dokument, klient, towar, grupa, handlowiec, magazyn, miesiąc.", NaPulpit: true),
            new DefinicjaRaportu("SPR-06", EModul.Dokumenty, "Sprzedaż", "Rabaty — ile oddajemy",
                "Ile marży rozdajemy rabatami i komu? Wartość przed rabatem, rabat zł i %, utracona marża — per klient, handlowiec, towar, grupa, poziom cen.", NaPulpit: true),
            new DefinicjaRaportu("SPR-12", EModul.Dokumenty, "Sprzedaż", "Rejestr dokumentów sprzedaży",
                "Lista wszystkich dokumentów sprzedaży z pełnymi atrybutami (kontrahent, magazyn, kategoria, handlowiec, kwoty, koszt, marża, płatność, pola własne) — z filtrami, grupowaniem, sumami i eksportem do Excela."),
            new DefinicjaRaportu("SPR-13", EModul.Dokumenty, "Sprzedaż", "Prognoza sprzedaży i zapotrzebowanie",
                "Ile sprzedamy w kolejnych miesiącach i ile towaru zamówić? Prognoza ze średniej, sezonowości i trendu (bez „AI”), z błędem prognozy wstecznej; po towarach — prognoza ilości minus dostępne i w drodze = do zamówienia.", NaPulpit: true),

            // ===================== ZAKUPY (Dokumenty) =====================
            new DefinicjaRaportu("ZAK-01", EModul.Dokumenty, "Zakupy", "Zakupy w czasie i wg dostawców",
                "Ile i u kogo kupujemy, jak to się zmienia? Wartość faktur zakupu (jak „Zakup wg kontrahentów” w Subiekcie), liczba dokumentów, udział dostawców, korekty — per dostawca, towar, grupa, magazyn, okres."),
            new DefinicjaRaportu("ZAK-02", EModul.Dokumenty, "Zakupy", "Podwyżki cen zakupu — co i u kogo podrożało",
                "Na których towarach podwyżki kosztowały nas najwięcej i który dostawca je robi? Każda dostawa z okresu porównana z poprzednim zakupem tego samego towaru: pozycje z podwyżką i obniżką, zmiana w %, wpływ zmian cen w złotych — per towar, dostawca, miesiąc. Historia ceny jednego towaru lub grupy: raport „Historia cen zakupu towaru”.", NaPulpit: true)
                .TakzeW_(EModul.Towary, "Ceny zakupu"),
            new DefinicjaRaportu("ZAK-06", EModul.Dokumenty, "Zakupy", "Historia cen zakupu towaru",
                "Po ile kupowaliśmy ten towar miesiąc po miesiącu i u kogo? Wykres średniej ceny zakupu z faktur w czasie, cena najniższa i najwyższa, pierwsza i ostatnia cena w okresie ze zmianą, porównanie dostawców — dwuklik pokazuje faktury.", NaPulpit: true)
                .TakzeW_(EModul.Towary, "Ceny zakupu"),
            new DefinicjaRaportu("ZAK-05", EModul.Dokumenty, "Zakupy", "Rejestr dokumentów zakupu",
                "Lista dokumentów zakupu (FZ, KFZ, ZD) z terminem płatności, kwotą do zapłaty i rozliczeniem — do własnych analiz i eksportu."),

            // ===================== ZAMÓWIENIA (Dokumenty) =====================
            new DefinicjaRaportu("ZAM-01", EModul.Dokumenty, "Zamówienia", "Zamówienia od klientów — lejek realizacji",
                "Ile mamy zamówień w toku, na jaką kwotę, co jest opóźnione, jak szybko realizujemy? ZK niezrealizowane, częściowe i zrealizowane, z rezerwacją, po terminie, średni czas realizacji.", NaPulpit: true),
            new DefinicjaRaportu("ZAM-04", EModul.Dokumenty, "Zamówienia", "Rejestr zamówień",
                "Lista zamówień od klientów i do dostawców ze statusami realizacji i terminami — z filtrami, grupowaniem i eksportem."),
            new DefinicjaRaportu("ZAM-05", EModul.Dokumenty, "Zamówienia", "Zamówienia a faktury — różnice cen i ilości",
                "Czy faktura zgadza się z zamówieniem? ZD porównane z FZ, a ZK z FS towar po towarze: ilość zamówiona i zafakturowana, cena z zamówienia i z faktury, różnica w złotych i %, pozycje drożej / taniej, brakujące i dopisane — lista nieprawidłowości do wyjaśnienia.", NaPulpit: true),

            // ===================== MAGAZYN (Dokumenty) =====================
            new DefinicjaRaportu("MAG-01", EModul.Dokumenty, "Magazyn", "Ruch magazynowy w czasie",
                "Ile przyjmujemy i wydajemy, kto wystawia dokumenty magazynowe? Liczba dokumentów i pozycji, ilość i wartość magazynowa PZ/WZ/PW/RW/MM/IW per magazyn, typ, użytkownik, okres."),
            new DefinicjaRaportu("MAG-02", EModul.Dokumenty, "Magazyn", "Wydania niezafakturowane (WZ bez faktury)",
                "Za co wydaliśmy towar i nie wystawiliśmy faktury? Realne pieniądze, o których firma zapomina: WZ bez powiązanej faktury z wartością, wiekiem i klientem — lista do zafakturowania.", NaPulpit: true),
            new DefinicjaRaportu("MAG-06", EModul.Dokumenty, "Magazyn", "Przyjęcia niezafakturowane (PZ bez faktury)",
                "Jaki towar przyjęliśmy bez faktury od dostawcy? PZ bez powiązanej FZ z wartością, wiekiem i dostawcą — koszt i VAT jeszcze niezaksięgowane, zobowiązanie niewidoczne w rozrachunkach; lista do upomnienia się o fakturę."),
            new DefinicjaRaportu("MAG-07", EModul.Dokumenty, "Magazyn", "Wartość magazynu w czasie",
                "Ile kapitału było zamrożone w magazynie na koniec każdego miesiąca? Stan i wartość magazynu (jak remanent Subiekta) na koniec miesięcy okresu per magazyn lub grupa towarów, ze zmianą miesiąc do miesiąca — trend zapasu, którego Subiekt nie pokazuje bez SQL.", NaPulpit: true)
                .TakzeW_(EModul.Towary, ""),

            // ===================== DOSTAWY (Dokumenty) =====================
            new DefinicjaRaportu("DST-01", EModul.Dokumenty, "Dostawy", "Rozchód dostaw — co się stało z przyjętym towarem",
                "Ile z każdej dostawy (kod dostawy, FZ / PZ / PW: import, WNT, zakup krajowy, produkcja) sprzedano, ile wróciło od klientów i ile zostało na stanie — dla dostaw z wybranego okresu i sprzedaży z dowolnego okresu (np. dostawa w styczniu, sprzedaż w lipcu).", NaPulpit: true),
            new DefinicjaRaportu("DST-02", EModul.Dokumenty, "Dostawy", "Sprzedaż z dostaw — z której dostawy i komu",
                "Sprzedaż (ilość, wartość, marża od ceny tej dostawy) z podziałem na dostawy, z których Subiekt wydał towar: kod dostawy, dokument przyjęcia, miesiąc przyjęcia, klient — także do ustalenia, komu trafiła reklamowana partia.", NaPulpit: true),

            // ===================== ZWROTY (Dokumenty) =====================
            new DefinicjaRaportu("ZWR-01", EModul.Dokumenty, "Zwroty", "Zwroty w czasie i przyczyny",
                "Ile wraca od klientów i dlaczego? Wartość i ilość zwrotów (KFS, ZW), wskaźnik zwrotów wobec sprzedaży, przyczyny korekt, czas od sprzedaży do zwrotu — w dniach, tygodniach, miesiącach.", NaPulpit: true),
            new DefinicjaRaportu("ZWR-02", EModul.Dokumenty, "Zwroty", "Najczęściej zwracane towary",
                "Które towary klienci oddają najczęściej? Ilość i wartość zwrotów, liczba zwrotów i wskaźnik zwrotów wobec sprzedaży towaru, przyczyny.", NaPulpit: true)
                .TakzeW_(EModul.Towary, "Zwroty"),
            new DefinicjaRaportu("ZWR-03", EModul.Dokumenty, "Zwroty", "Klienci, którzy najczęściej zwracają",
                "Kto zwraca najwięcej i najczęściej? Wartość i liczba zwrotów oraz wskaźnik zwrotów wobec zakupów klienta — klienci obniżający realną marżę.", NaPulpit: true)
                .TakzeW_(EModul.Kontrahenci, "Zwroty"),
            new DefinicjaRaportu("ZWR-04", EModul.Dokumenty, "Zwroty", "Zwroty wg dostaw (wadliwe partie)",
                "Która dostawa wraca od klientów? Zwroty i wskaźnik zwrotów per kod dostawy, dokument przyjęcia i dostawca — argument do reklamacji partii u dostawcy.", NaPulpit: true),

            // ===================== FINANSE =====================
            new DefinicjaRaportu("FIN-01", EModul.Finanse, "", "Należności — struktura wiekowa (aging)",
                "Kto i ile jest nam winien, jak dawno po terminie? Saldo należności w terminie i po terminie w przedziałach 1–7, 8–14, 15–30, 31–60, 61–90, ponad 90 dni; liczba dłużników, najstarsza należność, udział przeterminowanych.", NaPulpit: true),
            new DefinicjaRaportu("FIN-02", EModul.Finanse, "", "Zobowiązania — aging i harmonogram płatności",
                "Ile i komu musimy zapłacić, kiedy, co jest już po terminie? Struktura wiekowa zobowiązań i kalendarz płatności na najbliższe tygodnie."),
            new DefinicjaRaportu("FIN-03", EModul.Finanse, "", "Terminowość płatności klientów i DSO",
                "Kto płaci na czas, kto zawsze spóźnia, ile średnio czekamy na pieniądze? Średnie opóźnienie zapłaty, % dokumentów po terminie, wskaźnik DSO firmy z trendem, scoring płatniczy klientów A/B/C/D.", NaPulpit: true),

            // ===================== TOWARY =====================
            new DefinicjaRaportu("TOW-01", EModul.Towary, "", "Ranking towarów i analiza ABC",
                "Które towary robią obrót i marżę, a które tylko zajmują półkę? Sprzedaż, ilość, marża, liczba klientów, udział skumulowany i klasa ABC (A = 80 % wartości, B = 15 %, C = 5 %).", NaPulpit: true),
            new DefinicjaRaportu("TOW-03", EModul.Towary, "", "Rotacja zapasów i dni zapasu",
                "Jak szybko obraca się towar i na ile dni sprzedaży wystarczy obecny stan? Rotacja, dni zapasu, średnia sprzedaż dzienna z ostatnich 30/90/365 dni, wartość zapasu.", NaPulpit: true),
            new DefinicjaRaportu("TOW-04", EModul.Towary, "", "Martwy i wolno rotujący zapas",
                "Ile pieniędzy zamroziliśmy w towarze, który się nie sprzedaje? Towary ze stanem bez sprzedaży od 90/180/365 dni, zamrożona wartość, wiek zapasu, ostatnia sprzedaż i dostawa.", NaPulpit: true),
            new DefinicjaRaportu("TOW-05", EModul.Towary, "", "Wartość i struktura magazynu",
                "Ile jest wart magazyn i z czego się składa? Ilość, wartość, udział, liczba pozycji, rezerwacje i ilość dostępna — per magazyn, grupa, cecha, producent, dostawca, klasa ABC."),
            new DefinicjaRaportu("TOW-06", EModul.Towary, "", "Stany vs minimum/maksimum, braki i nadwyżki",
                "Czego brakuje, czego jest za dużo? Stan wobec minimum i maksimum z kartoteki, rezerwacje, ilość zamówiona u dostawców, ilość dostępna — per magazyn, grupa, dostawca."),
            new DefinicjaRaportu("TOW-07", EModul.Towary, "", "Propozycja zamówienia i prognoza wyczerpania zapasu",
                "Co zamówić, ile i u kogo, żeby nie zabrakło i nie przepłacić? Za ile dni skończy się towar? Średnia sprzedaż dzienna, dni do wyczerpania, czas dostawy, zapas bezpieczeństwa i proponowana ilość.", NaPulpit: true),
            new DefinicjaRaportu("TOW-08", EModul.Towary, "", "Marża per towar i sprzedaż poniżej kosztu",
                "Na których towarach zarabiamy, na których dokładamy? Przychód, koszt, marża i narzut per towar, pozycje sprzedane poniżej kosztu, marża planowana z cennika vs realizowana.", NaPulpit: true),
            new DefinicjaRaportu("TOW-11", EModul.Towary, "", "Sprzedaż wg grup, cech, producentów, kategorii, pól własnych",
                "Jak sprzedają się linie produktowe opisane atrybutami kartoteki? Sprzedaż, marża, ilość i stan per grupa, cecha, producent, dostawca, stawka VAT, pola własne.")
                .TakzeW_(EModul.Dokumenty, "Sprzedaż"),
            new DefinicjaRaportu("TOW-19", EModul.Towary, "", "Audyt kartoteki towarów",
                "Co jest źle opisane i psuje raporty? Towary bez grupy, bez ceny, z ceną sprzedaży niższą od zakupu, bez kodu kreskowego, zdublowane, bez dostawcy, zablokowane lub usunięte ze stanem, nigdy niesprzedane.", NaPulpit: true),
            new DefinicjaRaportu("TOW-20", EModul.Towary, "", "Rejestr towarów z pełnymi atrybutami",
                "Lista kartoteki z grupą, cechami, cenami wszystkich poziomów, stanami per magazyn, rezerwacjami, ostatnią sprzedażą i dostawą, dostawcą, polami własnymi — do grupowania i eksportu."),

            // ===================== KONTRAHENCI =====================
            new DefinicjaRaportu("KH-01", EModul.Kontrahenci, "", "Ranking klientów i analiza ABC, koncentracja",
                "Kto nas utrzymuje? Jak bardzo zależymy od kilku klientów? Obrót, marża, liczba dokumentów, ostatni zakup, klasa ABC i udział top 5/10/20 klientów w obrocie (wskaźnik koncentracji).", NaPulpit: true),
            new DefinicjaRaportu("KH-02", EModul.Kontrahenci, "", "Segmentacja RFM",
                "Którzy klienci są najcenniejsi, którzy zasypiają, których tracimy? Ocena świeżości, częstotliwości i wartości zakupów; segmenty: Mistrzowie, Lojalni, Obiecujący nowi, Wymagają uwagi, Zagrożeni, Uśpieni, Straceni.", NaPulpit: true),
            new DefinicjaRaportu("KH-03", EModul.Kontrahenci, "", "Wartość klienta w czasie (trend)",
                "Który klient rośnie, który maleje? Obrót i marża per klient w miesiącach i kwartałach, zmiana wobec poprzedniego okresu i roku, ranking spadków."),
            new DefinicjaRaportu("KH-04", EModul.Kontrahenci, "", "Klienci utraceni i zagrożeni (churn)",
                "Kogo tracimy i kto przestał kupować? Klienci bez zakupu dłużej niż ich typowy rytm, z wartością utraconego obrotu, ostatnim zakupem i opiekunem — lista do kontaktu.", NaPulpit: true),
            new DefinicjaRaportu("KH-07", EModul.Kontrahenci, "", "Marża i rabaty per klient (klienci nierentowni)",
                "Na których klientach zarabiamy, a którzy kosztują (niska marża, duże rabaty, korekty, zwroty, opóźnienia)? Obrót × marża % z podziałem na perły, dużych, ale tanich, oraz małych i drogich w obsłudze.", NaPulpit: true),
            new DefinicjaRaportu("KH-08", EModul.Kontrahenci, "", "Sprzedaż wg grup, cech, regionów, branż, opiekunów, pól własnych",
                "Które segmenty klientów są najważniejsze? Obrót, marża, liczba klientów i średni obrót na klienta per grupa, cecha, województwo, kraj, branża, region, źródło pozyskania, opiekun, pola własne.")
                .TakzeW_(EModul.Dokumenty, "Sprzedaż"),
            new DefinicjaRaportu("KH-09", EModul.Kontrahenci, "", "Karta klienta 360°",
                "Wszystko o jednym kliencie na jednym ekranie — przed telefonem, przed negocjacją: dane i kontakt, obrót i marża 24 mies., segment RFM, ostatnie dokumenty, top towary, towary, których przestał kupować, należności i historia płatności.", NaPulpit: true),
            new DefinicjaRaportu("KH-11", EModul.Kontrahenci, "", "Należności i limity kredytowe per klient",
                "Kto ile jest winien, kto przekracza limit, komu wstrzymać sprzedaż? Saldo, przeterminowane, najstarsza należność, limit kredytowy i jego wykorzystanie, lista alarmowa przekroczeń.")
                .TakzeW_(EModul.Finanse, ""),
            new DefinicjaRaportu("KH-12", EModul.Kontrahenci, "", "Terminowość płatności per klient (scoring)",
                "Kto płaci na czas, a kto zawsze się spóźnia? Średnie i maksymalne opóźnienie, % dokumentów po terminie, trend i rekomendowany termin płatności oraz limit.", NaPulpit: true)
                .TakzeW_(EModul.Finanse, ""),
            new DefinicjaRaportu("KH-13", EModul.Kontrahenci, "", "Dostawcy — ranking, ceny, terminowość, zobowiązania",
                "U kogo kupujemy najwięcej, kto podnosi ceny, kto dostarcza na czas? Obrót zakupowy, udział, zmiany cen, terminowość dostaw i otwarte zobowiązania per dostawca.")
                .TakzeW_(EModul.Dokumenty, "Zakupy"),
            new DefinicjaRaportu("KH-17", EModul.Kontrahenci, "", "Audyt kartoteki kontrahentów",
                "Co w kartotece psuje raporty? Firmy bez NIP, zdublowany NIP, brak e-maila, grupy lub opiekuna, zablokowani z otwartymi należnościami, nieaktywni ponad 2 lata, błędne kody pocztowe i województwa.", NaPulpit: true),
            new DefinicjaRaportu("KH-18", EModul.Kontrahenci, "", "Rejestr kontrahentów z pełnymi atrybutami",
                "Lista kartoteki z grupą, cechami, adresem, regionem, opiekunem, warunkami handlowymi, obrotem i marżą w okresie, saldem, ostatnim zakupem, polami własnymi — do grupowania i eksportu.")
        };

        /// <summary>
        /// Static field initializers run before this body, so Wszystkie is complete when the
        /// Konfiguruj calls start. The runtime runs both once, on the first access to any static
        /// member of the class. If any call throws, type initialization fails with a
        /// TypeInitializationException. Every later use of KatalogRaportow, Wszystkie and Znajdz
        /// included, then throws as well for the rest of the application domain's life.
        /// </summary>
        static KatalogRaportow()
        {
            // The calls run strictly one after another in the written order, take no arguments and
            // give this class no value back. Any effect they have comes through side effects, and
            // a call that throws stops all calls after it.
            Raporty.Definicje.DefinicjeDokumenty.Konfiguruj();
            Raporty.Definicje.DefinicjeTowary.Konfiguruj();
            Raporty.Definicje.DefinicjeKontrahenci.Konfiguruj();
            Raporty.Definicje.DefinicjeFinanse.Konfiguruj();
            Raporty.Definicje.DefinicjePulpit.Konfiguruj();
            // PrognozaSprzedazy is configured after the five module classes and before the
            // price-control, delivery and return classes. Reordering these lines changes which
            // configuration already exists when each later call runs.
            Raporty.Definicje.PrognozaSprzedazy.Konfiguruj();
            Raporty.Definicje.DefinicjeKontrolaCen.Konfiguruj();
            Raporty.Definicje.DefinicjeDostaw.Konfiguruj();
            Raporty.Definicje.DefinicjeZwrotow.Konfiguruj();
        }

        /// <summary>
        /// Gives the display text for a module.
        /// </summary>
        public static string NazwaModulu(EModul m)
        {
            // The five fixed texts are equal to the member names, so for these values the result
            // is the same as m.ToString(). Changing a text here relabels only that module. Every
            // other value falls back to m.ToString().
            switch (m)
            {
                // In the list, only PUL-01 is constructed with this module.
                case EModul.Pulpit:      return "Pulpit";
                // Holds the sales, purchase, order, warehouse, delivery and return entries, told
                // apart by their group text. TOW-11, KH-08 and KH-13 also name this module in
                // their TakzeW_ calls.
                case EModul.Dokumenty:   return "Dokumenty";
                // Holds the TOW entries. ZAK-02, ZAK-06, MAG-07 and ZWR-02 also name this module
                // in their TakzeW_ calls.
                case EModul.Towary:      return "Towary";
                // Holds the KH entries. ZWR-03 also names this module in its TakzeW_ call.
                case EModul.Kontrahenci: return "Kontrahenci";
                // Holds FIN-01 to FIN-03. KH-11 and KH-12 also name this module in TakzeW_ calls,
                // with an empty group text.
                case EModul.Finanse:     return "Finanse";
                default:                 return m.ToString();
            }
        }

        /// <summary>
        /// Builds on MiejscaModulu, so it keeps that method's module filter and Glowne-first order,
        /// then drops repeated reports. Distinct uses the default equality comparer of
        /// DefinicjaRaportu. A report whose Miejsca() gives two places in module m with the same
        /// Raport object therefore appears once. The query is lazy: nothing runs until it is
        /// enumerated, and each enumeration asks every report for its places again.
        /// </summary>
        public static IEnumerable<DefinicjaRaportu> DlaModulu(EModul m) =>
            MiejscaModulu(m).Select(x => x.Raport).Distinct();

        /// <summary>
        /// SelectMany asks every report in Wszystkie for its places and joins them into one
        /// sequence. Where keeps the places whose Modul is m. OrderBy puts Glowne places (key 0)
        /// before the rest (key 1). OrderBy is stable, so each group keeps the order of Wszystkie
        /// and of each report's Miejsca(). Example for EModul.Kontrahenci: ZWR-03 stands before
        /// every KH entry in Wszystkie. If it has a Kontrahenci place that is not Glowne, that
        /// place still comes after every Glowne KH place. A module with no places gives an empty
        /// sequence, not null.
        /// </summary>
        public static IEnumerable<MiejsceRaportu> MiejscaModulu(EModul m) =>
            Wszystkie.SelectMany(r => r.Miejsca()).Where(x => x.Modul == m).OrderBy(x => x.Glowne ? 0 : 1);

        /// <summary>
        /// Uses string ==, so the match is exact, ordinal and case-sensitive: "spr-01" or " SPR-01"
        /// finds nothing. Returns the first definition in list order whose Id matches, and null
        /// when none does, so callers must handle null. A null id matches only a definition whose
        /// Id is null.
        /// </summary>
        public static DefinicjaRaportu Znajdz(string id) => Wszystkie.FirstOrDefault(r => r.Id == id);
    }
}
