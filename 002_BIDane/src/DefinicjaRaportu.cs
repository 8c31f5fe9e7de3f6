using System;
using System.Collections.Generic;
using System.Threading;
using BI.Dane.Raporty;

namespace BI.Dane
{
    /// <summary>
    /// Definicja raportu z katalogu. Konfiguruje się ją łańcuchem wywołań (każde zwraca this)
    /// w metodach Konfiguruj klas Raporty.Definicje.
    /// </summary>
    public class DefinicjaRaportu
    {
        private readonly List<MiejsceRaportu> _miejscaDodatkowe = new List<MiejsceRaportu>();
        private bool _rejestr;
        private bool _maOkres;

        /// <param name="katalog">sekcja w zakładce modułu („Sprzedaż”, „Zakupy”…); pusta = bez sekcji.</param>
        /// <param name="czyWynik">false = definicja pomocnicza (Id z „#”), poza listą raportów.</param>
        /// <param name="NaPulpit">raport wyróżniający produkt, do pokazania na pulpicie.</param>
        public DefinicjaRaportu(string id, EModul modul, string katalog, string nazwa, string opis, bool czyWynik = true, bool NaPulpit = false)
        {
            Id = id;
            Modul = modul;
            Sekcja = katalog;
            Nazwa = nazwa;
            Opis = opis;
            CzyWynik = czyWynik;
            this.NaPulpit = NaPulpit;
        }

        public string Id { get; }
        public EModul Modul { get; }
        public string Sekcja { get; }
        public string Nazwa { get; }
        public string Opis { get; }
        public bool CzyWynik { get; }
        public bool NaPulpit { get; }
        /// <summary>Znaczek „wyróżnik” na kaflu — raporty oznaczone w katalogu jako NaPulpit.</summary>
        public bool Wyroznik => NaPulpit;
        /// <summary>Długa pomoc raportu; pusta = <see cref="Opis"/>.</summary>
        public string Objasnienie { get; private set; }

        /// <summary>Źródło danych (Agregat/Rejestr); null w raporcie czysto specjalnym.</summary>
        public ZrodloDanych Zrodlo { get; private set; }
        /// <summary>Funkcja raportu specjalnego — buduje cały wynik.</summary>
        public Func<KontekstRaportu, ParametryRaportu, CancellationToken, WynikRaportu> Funkcja { get; private set; }
        /// <summary>Obróbka wyniku po silniku: wynik, parametry użytkownika, kontekst, anulowanie.</summary>
        public Action<WynikRaportu, ParametryRaportu, KontekstRaportu, CancellationToken> PoWykonaniu { get; private set; }

        public ERodzajRaportu Rodzaj => Funkcja != null ? ERodzajRaportu.Zestawienie
            : _rejestr ? ERodzajRaportu.Rejestr : ERodzajRaportu.Analityczny;
        /// <summary>Skonfigurowany — inaczej „w przygotowaniu”.</summary>
        public bool Gotowy => Zrodlo != null || Funkcja != null;
        /// <summary>false = stan na dziś, bez wyboru okresu.</summary>
        public bool MaOkres => Zrodlo != null ? Zrodlo.MaOkres : _maOkres;
        /// <summary>Raport specjalny z wymiarami — pokazuje pierwszy wybór grupowania.</summary>
        public bool GrupowanieSpecjalne => Funkcja != null && Wymiary.Count > 0;
        public bool GrupyRozwiniete { get; private set; }
        public bool WymagaAllInclusive { get; private set; }
        /// <summary>Raporty zakładki Kontrahenci należą do rozszerzenia CRM.</summary>
        public ERozszerzenie Rozszerzenie => Modul == EModul.Kontrahenci ? ERozszerzenie.CRM : ERozszerzenie.Brak;

        public List<Miara> Miary { get; } = new List<Miara>();
        public List<Wymiar> Wymiary { get; } = new List<Wymiar>();
        public List<DefinicjaFiltru> Filtry { get; } = new List<DefinicjaFiltru>();
        public List<KolumnaRejestru> KolumnyRejestru { get; } = new List<KolumnaRejestru>();
        /// <summary>Stałe parametry SQL źródła (@nazwa).</summary>
        public Dictionary<string, object> StaleParametry { get; } = new Dictionary<string, object>();

        public List<string> DomyslneWymiary { get; } = new List<string>();
        public EPresetOkresu DomyslnyOkres { get; private set; } = EPresetOkresu.Miesiac;
        public EPorownanie? DomyslnePorownanie { get; private set; }
        public EWykres DomyslnyWykres { get; private set; }
        public bool MaWykresPunktowy => DomyslnyWykres == EWykres.Punktowy;
        public string MiaraWykresu { get; private set; }
        /// <summary>Miary kafli — sumy całego raportu z porównaniem; Id bez miary w wyniku nie daje kafla.</summary>
        public List<string> MiaryKafli { get; } = new List<string>();
        /// <summary>Miary, dla których spadek jest dobry (<see cref="Kpi.WzrostDobry"/> = false).</summary>
        public List<string> MiarySpadekDobry { get; } = new List<string>();
        /// <summary>Kolumna „udzial” (%) miary głównej.</summary>
        public bool ZUdzialem { get; private set; }
        /// <summary>Kolumny „abc”, „udzial”, „skum” miary głównej (A = 80 %, B = 15 %, C = 5 %), wiersze od największej.</summary>
        public bool ZAbc { get; private set; }
        public EDrazenie Drazenie { get; set; }
        /// <summary>Miara, po której malejąco sortowane są wiersze.</summary>
        public string MiaraSortujaca { get; set; }
        /// <summary>ORDER BY rejestru.</summary>
        public string SqlSortowania { get; private set; }
        /// <summary>GROUP BY rejestru.</summary>
        public string SqlGrupowania { get; private set; }
        /// <summary>Bez wartości w żadnym z <see cref="FiltryWymagane"/> raport nie jest liczony, a wynik niesie ten komunikat.</summary>
        public string KomunikatWymagania { get; private set; }
        public string[] FiltryWymagane { get; private set; }

        /// <summary>Miejsce główne, potem dodane przez <see cref="TakzeW_"/>.</summary>
        public IEnumerable<MiejsceRaportu> Miejsca()
        {
            yield return new MiejsceRaportu(this, Modul, Sekcja, true);
            foreach (var m in _miejscaDodatkowe) yield return m;
        }

        public DefinicjaRaportu TakzeW_(EModul modul, string katalog)
        {
            _miejscaDodatkowe.Add(new MiejsceRaportu(this, modul, katalog, false));
            return this;
        }

        /// <summary>Raport analityczny: grupowanie i sumy miar ze źródła.</summary>
        public DefinicjaRaportu Agregat(ZrodloDanych zrodlo)
        {
            Zrodlo = zrodlo;
            _rejestr = false;
            return this;
        }

        /// <summary>Rejestr: wiersz na dokument lub kartotekę, z kolumn <see cref="Kolumna"/>.</summary>
        public DefinicjaRaportu Rejestr(ZrodloDanych zrodlo)
        {
            Zrodlo = zrodlo;
            _rejestr = true;
            return this;
        }

        /// <summary>Raport specjalny — wynik buduje <paramref name="funkcja"/>; źródło z Agregat zostaje dla drążenia.</summary>
        public DefinicjaRaportu Specjalnie(Func<KontekstRaportu, ParametryRaportu, CancellationToken, WynikRaportu> funkcja)
        {
            Funkcja = funkcja;
            return this;
        }

        public DefinicjaRaportu Miary_(IEnumerable<Miara> miary) { Miary.AddRange(miary); return this; }
        public DefinicjaRaportu Miara(Miara miara) { Miary.Add(miara); return this; }
        public DefinicjaRaportu Wymiary_(IEnumerable<Wymiar> wymiary) { Wymiary.AddRange(wymiary); return this; }
        public DefinicjaRaportu Wymiar(Wymiar wymiar) { Wymiary.Add(wymiar); return this; }
        public DefinicjaRaportu Filtry_(IEnumerable<DefinicjaFiltru> filtry) { Filtry.AddRange(filtry); return this; }
        public DefinicjaRaportu Filtr(DefinicjaFiltru filtr) { Filtry.Add(filtr); return this; }
        public DefinicjaRaportu Kolumna(KolumnaRejestru kolumna) { KolumnyRejestru.Add(kolumna); return this; }

        public DefinicjaRaportu Domyslnie(params string[] wymiary) { DomyslneWymiary.AddRange(wymiary); return this; }
        public DefinicjaRaportu Kafle(params string[] miary) { MiaryKafli.AddRange(miary); return this; }
        public DefinicjaRaportu SpadekDobry(params string[] miary) { MiarySpadekDobry.AddRange(miary); return this; }
        public DefinicjaRaportu Wykres(EWykres wykres) { DomyslnyWykres = wykres; return this; }
        public DefinicjaRaportu WykresMiary(string miara) { MiaraWykresu = miara; return this; }
        public DefinicjaRaportu Udzial() { ZUdzialem = true; return this; }
        public DefinicjaRaportu ABC() { ZAbc = true; return this; }
        public DefinicjaRaportu Drazenie_(EDrazenie drazenie) { Drazenie = drazenie; return this; }
        public DefinicjaRaportu Okres(EPresetOkresu preset) { DomyslnyOkres = preset; _maOkres = true; return this; }
        public DefinicjaRaportu Porownanie_(EPorownanie porownanie) { DomyslnePorownanie = porownanie; return this; }
        public DefinicjaRaportu Objasnij(string tekst) { Objasnienie = tekst; return this; }
        public DefinicjaRaportu Sortuj(string sqlOrderBy) { SqlSortowania = sqlOrderBy; return this; }
        public DefinicjaRaportu Grupuj(string sqlGroupBy) { SqlGrupowania = sqlGroupBy; return this; }
        public DefinicjaRaportu SortujPo(string miara) { MiaraSortujaca = miara; return this; }
        public DefinicjaRaportu Staly(string nazwa, object wartosc) { StaleParametry[nazwa] = wartosc; return this; }
        public DefinicjaRaportu AllInclusive() { WymagaAllInclusive = true; return this; }
        public DefinicjaRaportu RozwinGrupy() { GrupyRozwiniete = true; return this; }

        /// <summary>Kolejne wywołania dokładają obróbki w kolejności.</summary>
        public DefinicjaRaportu Potem(Action<WynikRaportu, ParametryRaportu, KontekstRaportu, CancellationToken> akcja)
        {
            PoWykonaniu += akcja;
            return this;
        }

        public DefinicjaRaportu WymagaJednegoZ(string komunikat, params string[] filtry)
        {
            KomunikatWymagania = komunikat;
            FiltryWymagane = filtry;
            return this;
        }
    }

    /// <summary>Miejsce raportu na liście zakładki.</summary>
    public class MiejsceRaportu
    {
        public MiejsceRaportu(DefinicjaRaportu raport, EModul modul, string sekcja, bool glowne)
        {
            Raport = raport;
            Modul = modul;
            Sekcja = sekcja;
            Glowne = glowne;
        }

        public DefinicjaRaportu Raport { get; }
        public EModul Modul { get; }
        public string Sekcja { get; }
        /// <summary>false = raport dodany tu przez TakzeW_ („też w:”).</summary>
        public bool Glowne { get; }
    }
}
