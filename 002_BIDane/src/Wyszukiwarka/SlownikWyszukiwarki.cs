using System;
using System.Collections.Generic;

namespace BI.Dane.Wyszukiwarka
{
    /// <summary>
    /// Słownik haseł raportów i synonimów branżowych.
    /// </summary>
    /// <remarks>
    /// Jedno miejsce na te dane: hasła, po których wyszukiwarka znajduje raporty, synonimy
    /// tłumaczące ludzkie słowa na słowa z raportów oraz słowa funkcyjne do pominięcia.
    /// </remarks>
    public static class SlownikWyszukiwarki
    {
        /// <summary>
        /// Hasła raportów — identyfikator raportu i słowa, po których się go szuka.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Hasla =
            new Dictionary<string, string>
        {
            // —— Pulpit ——
            { "PUL-01", "pulpit, dashboard, kokpit, podsumowanie, przegląd, wskaźniki, kpi, dziś, dzisiaj, wyniki firmy, jak idzie firma, sytuacja firmy" },
            // —— Sprzedaż ——
            { "SPR-01", "obroty, obrót, przychód, przychody, utarg, sprzedaż miesięczna, sprzedaż dzienna, sprzedaż roczna, dynamika, wzrost, spadek, trend, rok do roku, porównanie okresów, historia sprzedaży, wykres sprzedaży" },
            { "SPR-02", "faktury, paragony, paragon, fs, pa, fv, detal, hurt, kategoria dokumentu, rodzaj dokumentu, typ dokumentu, kanał sprzedaży, korekty" },
            { "SPR-03", "oddział, oddziały, sklep, sklepy, filia, filie, punkt sprzedaży, lokalizacja, magazyny, porównanie sklepów, średni koszyk" },
            { "SPR-04", "sprzedawca, sprzedawcy, handlowiec, handlowcy, pracownik, pracownicy, przedstawiciel, operator, użytkownik, wystawiający, prowizja, premia, ranking pracowników, wyniki handlowców, kto sprzedaje, nowi klienci" },
            { "SPR-05", "zysk, zarobek, dochód, zarabiamy, rentowność, narzut, koszt zakupu, koszt własny, zyskowność, opłacalność, na czym zarabiamy" },
            { "SPR-06", "upust, upusty, zniżka, zniżki, promocja, promocje, obniżka, utracona marża, poziom cen, cennik, ile oddajemy" },
            { "SPR-12", "lista faktur, lista paragonów, lista dokumentów, rejestr sprzedaży, faktury sprzedaży, wykaz faktur, eksport faktur, excel, dokumenty sprzedaży, forma płatności" },
            { "SPR-13", "prognoza, prognozowanie, przewidywanie, plan sprzedaży, budżet, sezonowość, sezon, przyszłość, ile sprzedamy, zapotrzebowanie, zatowarowanie, forecast" },
            // —— Zakupy ——
            { "ZAK-01", "zakupy, zakup, dostawcy, dostawca, faktury zakupu, fz, kupujemy, hurtownie, zaopatrzenie, koszty zakupu, pareto dostawców" },
            { "ZAK-02", "ceny zakupu, cena zakupu, ceny zakupu w czasie, zmiany cen, zmiana ceny, podwyżki, podwyżka, podwyżki cen zakupu, co podrożało, kto podniósł ceny, obniżki, inflacja, drożeje, podrożało, cena dostawcy, analiza cen, ile płacimy, po ile kupujemy, cena w czasie, porównanie cen dostawców, cennik dostawcy, wzrost cen zakupu, poprzednia cena, kto podnosi ceny" },
            { "ZAK-06", "historia cen towaru, historia ceny, historia cen zakupu, po ile kupowaliśmy, po ile kupowałem, jak zmieniała się cena, cena towaru w czasie, cena zakupu w czasie, wykres ceny, wykres cen, trend ceny, cena w poszczególnych miesiącach, ile kosztował towar, ceny dostawców towaru, u kogo taniej, drożeje towar, cena jednego towaru, historia cen grupy towarów, ceny grupy w czasie, ceny towarów z cechą, historia cen asortymentu, co podrożało w grupie" },
            { "ZAK-05", "lista faktur zakupu, rejestr zakupów, faktury kosztowe, fz, kfz, zd, termin płatności, do zapłaty, faktury od dostawców" },
            // —— Zamówienia ——
            { "ZAM-01", "zamówienia, zk, zamówienia klientów, zamówienia w toku, niezrealizowane, realizacja, opóźnione zamówienia, rezerwacje, portfel zamówień, czas realizacji" },
            { "ZAM-04", "lista zamówień, zk, zd, zamówienia do dostawców, zamówienia od klientów, status zamówienia, wykaz zamówień" },
            { "ZAM-05", "zamówienie a faktura, zamówienie vs faktura, różnice cen, różnica ceny, inna cena niż zamówiona, cena na fakturze, zd fz, zk fs, kontrola faktur, weryfikacja faktur, sprawdzenie faktury, nieprawidłowości, niezgodności, zgodność faktury z zamówieniem, faktura do zamówienia, dopisane pozycje, brakujące pozycje, inna ilość, przepłacone, dostawca zawyżył cenę, realizacja zamówienia" },
            // —— Magazyn ——
            { "MAG-01", "ruch magazynowy, pz, wz, pw, rw, mm, iw, przyjęcia, wydania, przesunięcia, dokumenty magazynowe, magazynier, obroty magazynowe" },
            { "MAG-02", "wz, wydania bez faktury, niezafakturowane, do zafakturowania, zapomniane faktury, wydany towar, brak faktury, fakturowanie" },
            { "MAG-06", "pz, przyjęcia bez faktury, brak faktury zakupu, niezafakturowane dostawy, dostawa bez faktury, upomnieć się o fakturę" },
            { "MAG-07", "wartość magazynu w czasie, historia magazynu, trend magazynu, zamrożony kapitał, kapitał w magazynie, koniec miesiąca, magazyn miesięcznie, wartość zapasu w czasie, jak zmienia się magazyn, remanent miesięczny, magazyn na koniec miesiąca, power bi magazyn" },
            // —— Dostawy (partie) i produkcja własna ——
            { "DST-01", "kod dostawy, kody dostaw, dostawa, dostawy, partia, partie, import, importowany towar, towar z importu, wnt, kontener, ile sprzedano z dostawy, ile zostało z dostawy, co się stało z dostawą, rozchód dostawy, produkcja, produkcja własna, pw, wyroby gotowe, wyprodukowane, ile sprzedaliśmy z produkcji, fifo, powiązanie przyjęcia ze sprzedażą, śledzenie partii, traceability, opis dostawy" },
            { "DST-02", "sprzedaż z dostawy, z której dostawy, komu sprzedaliśmy dostawę, komu sprzedano partię, reklamacja partii, wycofanie partii, kod dostawy na fakturze, sprzedaż wg kodu dostawy, marża na dostawie, marża partii, wiek towaru przy sprzedaży, sprzedaż wg partii" },
            // —— Zwroty i korekty ——
            { "ZWR-01", "zwroty, zwrot, korekty, korekta faktury, kfs, zw, zwroty towaru, przyczyny zwrotów, przyczyna korekty, reklamacje, reklamacja, wskaźnik zwrotów, ile zwracają, odstąpienie od umowy, zwroty w czasie, uszkodzony towar" },
            { "ZWR-02", "najczęściej zwracane towary, zwracane towary, towary zwracane, co klienci zwracają, zwroty towarów, wadliwe towary, reklamowane towary, jakość towaru, ranking zwrotów, towar wraca" },
            { "ZWR-03", "klienci zwracający, kto zwraca, klienci którzy zwracają, najwięcej zwrotów, zwroty klientów, zwroty per klient, klient zwraca towar, problematyczni klienci, reklamujący klienci" },
            { "ZWR-04", "zwroty wg dostaw, wadliwa partia, wadliwa dostawa, zwroty z dostawy, reklamacja u dostawcy, zwroty kod dostawy, która dostawa wraca, partia do reklamacji, jakość dostawcy" },
            // —— Finanse ——
            { "FIN-01", "należności, dłużnicy, dłużnik, długi, dług, zaległości, zaległe, windykacja, niezapłacone faktury, kto nie zapłacił, kto nie płaci, kto nam wisi, przeterminowane, po terminie, aging, wiekowanie, struktura wiekowa, monitoring płatności, ściąganie należności" },
            { "FIN-02", "zobowiązania, płatności, do zapłaty, co zapłacić, kalendarz płatności, harmonogram, przelewy, faktury do zapłaty, płynność, cash flow, przepływy, wydatki, termin płatności" },
            { "FIN-03", "terminowość, dso, spóźnienia, opóźnienia, kto się spóźnia, płatnicy, scoring, rotacja należności, średni czas zapłaty, cykl należności" },
            // —— Towary ——
            { "TOW-01", "ranking towarów, najlepiej sprzedające się, bestsellery, hity, abc, pareto, 80/20, najpopularniejsze, top towary, najważniejsze produkty, sprzedaż i stan, sprzedaż ze stanem magazynowym, ile sprzedaliśmy i ile zostało" },
            { "TOW-03", "rotacja, rotacja zapasów, dni zapasu, obrót zapasem, zapas, na ile starczy, pokrycie zapasu, szybkość sprzedaży" },
            { "TOW-04", "martwy zapas, leżaki, zalegający towar, nierotujący, niesprzedawalny, zamrożone pieniądze, nie sprzedaje się, stary towar, wolno rotujący, wyprzedaż" },
            { "TOW-05", "wartość magazynu, stan magazynu, stany magazynowe, remanent, inwentaryzacja, ile wart magazyn, zapas, towar na stanie, wycena magazynu, stan na dzień, remanent na dzień dowolny, wartość magazynu na dzień, magazyn wstecz, ile było na magazynie, stan magazynu wstecz" },
            { "TOW-06", "braki, brakuje, stany minimalne, stan minimalny, minimum, maksimum, nadwyżki, za dużo towaru, uzupełnić, stany, dostępność" },
            { "TOW-07", "co zamówić, ile zamówić, zamówienie do dostawcy, propozycja zamówienia, zatowarowanie, uzupełnienie, kiedy zabraknie, wyczerpanie zapasu, prognoza, zaopatrzenie, zapas bezpieczeństwa" },
            { "TOW-08", "marża towaru, zysk na towarze, sprzedaż poniżej kosztu, strata, dopłacamy, poniżej ceny zakupu, nierentowne towary, opłacalność produktów" },
            { "TOW-11", "grupy towarowe, kategorie, cechy, producenci, marki, linie produktowe, asortyment, stawka vat, pola własne, sprzedaż i stan, stan magazynowy ze sprzedażą, sprzedaż ze stanem, stan obok sprzedaży, zestawienie sprzedaży a stan magazynowy" },
            { "TOW-19", "audyt, porządki, błędy w kartotece, czyszczenie danych, kody kreskowe, ean, brak ceny, duplikaty, jakość danych, kartoteka towarów" },
            { "TOW-20", "lista towarów, kartoteka, cennik, ceny, stany, eksport towarów, wykaz asortymentu, excel, kody kreskowe, ean" },
            // —— Kontrahenci ——
            { "KH-01", "ranking klientów, najlepsi klienci, najwięksi klienci, top klienci, kto kupuje najwięcej, abc, koncentracja, zależność od klientów, kluczowi klienci, vip" },
            { "KH-02", "rfm, segmentacja, segmenty, lojalność, lojalni klienci, mistrzowie, uśpieni, wartość klienta, grupy klientów, marketing, mailing, kampania" },
            { "KH-03", "trend klienta, rosnący klienci, malejący klienci, spadki, wzrosty, historia zakupów klienta, dynamika klientów, kto kupuje mniej" },
            { "KH-04", "churn, utraceni klienci, straceni, zagrożeni, odeszli, przestali kupować, nie kupuje, odchodzą, powrót klientów, reaktywacja, do kontaktu" },
            { "KH-07", "nierentowni klienci, zysk na kliencie, marża klienta, rabaty klientów, opłacalność klientów, drodzy w obsłudze, perły, zwroty, korekty" },
            { "KH-08", "grupy klientów, branże, regiony, województwa, kraje, opiekunowie, źródło pozyskania, segmenty, geografia, mapa sprzedaży, pola własne" },
            { "KH-09", "karta klienta, informacje o kliencie, historia klienta, wszystko o kliencie, profil klienta, 360, przed telefonem, przed negocjacją, kontakt, szczegóły klienta" },
            { "KH-11", "limit kredytowy, kredyt kupiecki, przekroczony limit, wstrzymać sprzedaż, blokada, dłużnicy, należności klienta, saldo klienta, lista alarmowa" },
            { "KH-12", "scoring, terminowość klientów, kto płaci na czas, kto się spóźnia, opóźnienia płatności, wiarygodność, ocena płatnicza, termin płatności, rekomendowany limit" },
            { "KH-13", "dostawcy, ranking dostawców, ceny dostawców, podwyżki, terminowość dostaw, zobowiązania wobec dostawców, ocena dostawców" },
            { "KH-17", "audyt, porządki, błędy w kartotece, brak nip, duplikaty, brak e-mail, kody pocztowe, jakość danych, kartoteka kontrahentów, nieaktywni" },
            { "KH-18", "lista kontrahentów, lista klientów, kartoteka, baza klientów, adresy, e-maile, telefony, eksport klientów, wykaz kontrahentów, excel, mailing" }
        };

        /// <summary>
        /// Synonimy naturalne — ludzkie słowo i słowa, których używają raporty.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Synonimy =
            new Dictionary<string, string>
        {
            { "zysk", "marża rentowność" }, { "zarobek", "marża" }, { "dochód", "marża" },
            { "zyskowność", "marża rentowność" }, { "opłacalność", "marża rentowność" },
            { "obrót", "sprzedaż" }, { "przychód", "sprzedaż" }, { "utarg", "sprzedaż" },
            { "dłużnik", "należności" }, { "dług", "należności" }, { "zaległość", "należności przeterminowane" },
            { "windykacja", "należności" },
            { "klient", "kontrahent" }, { "odbiorca", "klient kontrahent" },
            { "nabywca", "klient kontrahent" }, { "kontrahent", "klient" },
            { "sprzedawca", "handlowiec" }, { "pracownik", "handlowiec użytkownik" },
            { "przedstawiciel", "handlowiec" }, { "operator", "użytkownik" },
            { "produkt", "towar" }, { "artykuł", "towar" }, { "asortyment", "towar" },
            { "zapas", "magazyn stan" }, { "stan", "magazyn zapas" },
            { "sklep", "magazyn oddział" }, { "filia", "magazyn oddział" },
            { "upust", "rabat" }, { "zniżka", "rabat" }, { "promocja", "rabat" },
            { "fv", "faktura" }, { "fs", "faktura" }, { "pa", "paragon" },
            { "hurtownia", "dostawca" }, { "podwyżka", "ceny" },
            { "spóźnienie", "opóźnienie terminowość" }, { "opóźnienie", "terminowość" },
            { "przewidywanie", "prognoza" }, { "bestseller", "ranking" },
            { "top", "ranking" }, { "najlepszy", "ranking" }, { "najwięcej", "ranking" }
        };

        /// <summary>Słowa funkcyjne. Stoją w zapytaniu, ale nic nie znaczą.</summary>
        internal static readonly HashSet<string> Pomijane = new HashSet<string>(StringComparer.Ordinal)
        {
            "a", "i", "o", "u", "w", "z", "we", "ze", "na", "do", "od", "po", "za", "dla", "przy",
            "pod", "nad", "oraz", "lub", "albo", "czy", "jak", "jaki", "jaka", "jakie", "jakich",
            "kto", "co", "czego", "czym", "ile", "gdzie", "kiedy", "ktory", "ktora", "ktore",
            "ktorzy", "ktorych", "ktorym", "mi", "mnie", "nam", "nas", "my", "ja", "sie", "jest",
            "sa", "byl", "byla", "byly", "mam", "mamy", "ma", "maja", "nie", "tak", "to", "ten",
            "ta", "te", "tego", "tej", "tym", "moj", "moje", "moi", "nasz", "nasze", "naszych", "nasi",
            "raport", "raporty", "raportu", "zestawienie", "zestawienia", "pokaz", "chce",
            "potrzebuje", "szukam", "prosze", "wszystkie", "wszystko", "juz", "jeszcze", "bardzo",
            "tylko", "per", "wg", "vs"
        };
    }
}
