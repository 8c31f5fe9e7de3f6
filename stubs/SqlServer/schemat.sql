-- Zastępuje Microsoft SQL Server na maszynach bez niego: tabele ERP, które nazywa SQL projektu,
-- z typami, jakie wynikają z ich użycia (kwoty numeric(19,4), flagi bit → boolean).
-- Nazwy bez cudzysłowów (PostgreSQL zapisuje je małymi literami; pisownię zwraca nasłuch).
SET search_path = dbo, public;
DROP TABLE IF EXISTS adr__Ewid, dok_MagRuch, dok_Pozycja, dok__Dokument, kh_CechaKh, kh__Kontrahent, nz_FinanseSplata,
    nz__Finanse, pd_Uzytkownik, sl_PrzyczynaKorekty, sl_CechaKh, sl_CechaTw, sl_CrmBranza, sl_CrmRegion,
    sl_CrmZrodloPozyskania, sl_FormaPlatnosci, sl_GrupaKh, sl_GrupaTw, sl_Kategoria, sl_Magazyn, sl_Panstwo, sl_Rabat,
    sl_StawkaVAT, sl_Wojewodztwo, tw_CechaTw, tw_Cena, tw_Parametr, tw_Stan, tw__Towar CASCADE;
DELETE FROM sys.extended_properties;

CREATE TABLE adr__Ewid (adr_Id integer PRIMARY KEY, adr_IdObiektu integer NOT NULL, adr_TypAdresu integer NOT NULL,
    adr_Nazwa varchar(50) NOT NULL, adr_NazwaPelna varchar(255) NOT NULL, adr_NIP varchar(20) NOT NULL DEFAULT '',
    adr_Miejscowosc varchar(40) NOT NULL DEFAULT '', adr_Kod varchar(8) NOT NULL DEFAULT '', adr_Ulica varchar(60) NOT NULL DEFAULT '',
    adr_NrDomu varchar(10) NOT NULL DEFAULT '', adr_NrLokalu varchar(10) NOT NULL DEFAULT '', adr_Telefon varchar(35) NOT NULL DEFAULT '',
    adr_IdWojewodztwo integer, adr_IdPanstwo integer);

CREATE TABLE dok__Dokument (dok_Id integer PRIMARY KEY, dok_Typ integer NOT NULL, dok_Podtyp integer NOT NULL DEFAULT 0,
    dok_Status integer NOT NULL, dok_StatusEx integer, dok_NrPelny varchar(30) NOT NULL, dok_NrPelnyOryg varchar(30) NOT NULL DEFAULT '',
    dok_DataWyst timestamp NOT NULL, dok_DataMag timestamp NOT NULL, dok_DataOtrzym timestamp, dok_PlatTermin timestamp,
    dok_TerminRealizacji timestamp, dok_MagId integer, dok_KatId integer, dok_PersonelId integer, dok_Wystawil varchar(40) NOT NULL DEFAULT '',
    dok_PlatnikId integer, dok_OdbiorcaId integer, dok_DoDokId integer, dok_PlatId integer, dok_TransakcjaId integer, dok_Waluta varchar(3) DEFAULT 'PLN',
    dok_WalutaKurs numeric(19,4) NOT NULL DEFAULT 1, dok_CenyPoziom integer, dok_RabatProc numeric(19,4) NOT NULL DEFAULT 0,
    dok_WartNetto numeric(19,4) NOT NULL DEFAULT 0, dok_WartVat numeric(19,4) NOT NULL DEFAULT 0, dok_WartBrutto numeric(19,4) NOT NULL DEFAULT 0,
    dok_KwDoZaplaty numeric(19,4), dok_KwGotowka numeric(19,4), dok_KwKarta numeric(19,4), dok_KwPrzelew numeric(19,4),
    dok_KwKredyt numeric(19,4), dok_Uwagi varchar(500) NOT NULL DEFAULT '');

CREATE TABLE dok_Pozycja (ob_Id integer PRIMARY KEY, ob_DokHanId integer, ob_DokHanLp integer, ob_DokMagId integer, ob_DokMagLp integer,
    ob_TowId integer, ob_TowRodzaj integer NOT NULL, ob_Znak smallint NOT NULL DEFAULT 1, ob_Ilosc numeric(19,4) NOT NULL,
    ob_IloscMag numeric(19,4) NOT NULL, ob_Jm varchar(10), ob_CenaNetto numeric(19,4) NOT NULL, ob_Rabat numeric(19,4) NOT NULL DEFAULT 0,
    ob_VatProc numeric(19,4) NOT NULL, ob_WartNetto numeric(19,4) NOT NULL, ob_WartVat numeric(19,4) NOT NULL,
    ob_WartBrutto numeric(19,4) NOT NULL, ob_WartMag numeric(19,4) NOT NULL DEFAULT 0, ob_NumerSeryjny varchar(40), ob_Opis varchar(255),
    ob_PrzyczynaKorektyId integer, ob_Status integer);
CREATE INDEX ON dok_Pozycja (ob_DokHanId); CREATE INDEX ON dok_Pozycja (ob_DokMagId); CREATE INDEX ON dok_Pozycja (ob_TowId);

-- ruchy magazynowe: przyjęcie (dostawa) ma mr_Id = mr_SeriaId i mr_DoId NULL; wydanie ma mr_MagId NULL
-- i mr_DoId = zapis, z którego zeszło; przesunięcie MM i zwrot od klienta to zapisy z magazynem
-- w tej samej serii (mr_DoId = zapis źródłowy); mr_Pozostalo = ile z zapisu leży dziś na magazynie
CREATE TABLE dok_MagRuch (mr_Id integer PRIMARY KEY, mr_SeriaId integer NOT NULL, mr_DoId integer, mr_PozId integer NOT NULL,
    mr_TowId integer NOT NULL, mr_MagId integer, mr_Data timestamp NOT NULL, mr_Ilosc numeric(19,4) NOT NULL,
    mr_Pozostalo numeric(19,4) NOT NULL DEFAULT 0, mr_Cena numeric(19,4) NOT NULL, mr_Termin timestamp);
CREATE INDEX ON dok_MagRuch (mr_PozId); CREATE INDEX ON dok_MagRuch (mr_SeriaId); CREATE INDEX ON dok_MagRuch (mr_TowId);

CREATE TABLE kh__Kontrahent (kh_Id integer PRIMARY KEY, kh_Symbol varchar(20) NOT NULL, kh_IdGrupa integer, kh_IdOpiekun integer,
    kh_IdBranza integer, kh_IdRegion integer, kh_IdPozyskany integer, kh_IdRabat integer, kh_IdFormaP integer, kh_Cena integer,
    kh_DataDodania timestamp, kh_EMail varchar(255) NOT NULL DEFAULT '', kh_MaxDniSp integer NOT NULL DEFAULT 0,
    kh_MaxWartKred numeric(19,4) NOT NULL DEFAULT 0, kh_Osoba boolean NOT NULL DEFAULT false, kh_OdbDet boolean NOT NULL DEFAULT false,
    kh_Zablokowany boolean NOT NULL DEFAULT false, kh_Jednorazowy boolean NOT NULL DEFAULT false,
    kh_PlatOdroczone boolean NOT NULL DEFAULT false, kh_EFakturyZgoda boolean NOT NULL DEFAULT false,
    kh_ZgodaEMail boolean NOT NULL DEFAULT false, kh_ZgodaMark boolean NOT NULL DEFAULT false,
    kh_Pole1 varchar(50) NOT NULL DEFAULT '', kh_Pole2 varchar(50) NOT NULL DEFAULT '', kh_Pole3 varchar(50) NOT NULL DEFAULT '',
    kh_Pole4 varchar(50) NOT NULL DEFAULT '', kh_Pole5 varchar(50) NOT NULL DEFAULT '', kh_Pole6 varchar(50) NOT NULL DEFAULT '',
    kh_Pole7 varchar(50) NOT NULL DEFAULT '', kh_Pole8 varchar(50) NOT NULL DEFAULT '');
CREATE TABLE kh_CechaKh (ck_IdCecha integer NOT NULL, ck_IdKhnt integer NOT NULL);

-- rozrachunki: nzf_Typ 39 należność, 40 zobowiązanie, 41 dokument zapłaty (KP / wyciąg);
-- nzf_Wartosc = ile zostało do zapłaty, nzf_Status 2 = rozliczony
CREATE TABLE nz__Finanse (nzf_Id integer PRIMARY KEY, nzf_Typ integer NOT NULL, nzf_Podtyp integer, nzf_Status integer,
    nzf_TypObiektu integer, nzf_IdObiektu integer, nzf_IdDokumentAuto integer, nzf_NumerPelny varchar(30) NOT NULL,
    nzf_Data timestamp NOT NULL, nzf_TerminPlatnosci timestamp, nzf_Wartosc numeric(19,4) NOT NULL,
    nzf_WartoscPierwotna numeric(19,4) NOT NULL, nzf_WartoscWaluta numeric(19,4) NOT NULL, nzf_IdWaluty varchar(3) NOT NULL DEFAULT 'PLN',
    nzf_Kurs numeric(19,4), nzf_Korekta boolean);
CREATE TABLE nz_FinanseSplata (nzs_Id integer PRIMARY KEY, nzs_IdDlugu integer NOT NULL, nzs_IdSplaty integer, nzs_Data timestamp NOT NULL,
    nzs_WartoscSplatyPLN numeric(19,4) NOT NULL, nzs_WartoscWaluta numeric(19,4) NOT NULL, nzs_IdWaluty varchar(3) NOT NULL DEFAULT 'PLN',
    nzs_Przedplata boolean, nzs_Auto boolean);

CREATE TABLE pd_Uzytkownik (uz_Id integer PRIMARY KEY, uz_Identyfikator varchar(20), uz_Imie varchar(30), uz_Nazwisko varchar(50));
CREATE TABLE sl_PrzyczynaKorekty (pkr_Id integer PRIMARY KEY, pkr_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_CechaKh (ckh_Id integer PRIMARY KEY, ckh_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_CechaTw (ctw_Id integer PRIMARY KEY, ctw_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_CrmBranza (bra_Id integer PRIMARY KEY, bra_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_CrmRegion (reg_Id integer PRIMARY KEY, reg_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_CrmZrodloPozyskania (zpo_Id integer PRIMARY KEY, zpo_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_FormaPlatnosci (fp_Id integer PRIMARY KEY, fp_Nazwa varchar(50) NOT NULL, fp_Termin integer NOT NULL DEFAULT 0);
CREATE TABLE sl_GrupaKh (grk_Id integer PRIMARY KEY, grk_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_GrupaTw (grt_Id integer PRIMARY KEY, grt_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_Kategoria (kat_Id integer PRIMARY KEY, kat_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_Magazyn (mag_Id integer PRIMARY KEY, mag_Symbol varchar(3) NOT NULL, mag_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_Panstwo (pa_Id integer PRIMARY KEY, pa_Nazwa varchar(50) NOT NULL);
CREATE TABLE sl_Rabat (rt_Id integer PRIMARY KEY, rt_Nazwa varchar(50) NOT NULL, rt_Procent numeric(19,4) NOT NULL);
CREATE TABLE sl_StawkaVAT (vat_Id integer PRIMARY KEY, vat_Nazwa varchar(50) NOT NULL, vat_Stawka numeric(19,4) NOT NULL,
    vat_CzyWidoczna boolean NOT NULL DEFAULT true, vat_Pozycja integer NOT NULL);
CREATE TABLE sl_Wojewodztwo (woj_Id integer PRIMARY KEY, woj_Nazwa varchar(50) NOT NULL);

CREATE TABLE tw__Towar (tw_Id integer PRIMARY KEY, tw_Symbol varchar(20) NOT NULL, tw_Nazwa varchar(50) NOT NULL, tw_Rodzaj integer NOT NULL,
    tw_IdGrupa integer, tw_IdProducenta integer, tw_IdPodstDostawca integer, tw_IdVatSp integer, tw_PKWiU varchar(20) NOT NULL DEFAULT '',
    tw_DomyslnaKategoria integer, tw_JednMiary varchar(10) NOT NULL DEFAULT 'szt.', tw_PodstKodKresk varchar(20) NOT NULL DEFAULT '',
    tw_CzasDostawy integer, tw_StanMin numeric(19,4), tw_StanMaks numeric(19,4), tw_Zablokowany boolean NOT NULL DEFAULT false,
    tw_Usuniety boolean NOT NULL DEFAULT false,
    tw_Pole1 varchar(50) NOT NULL DEFAULT '', tw_Pole2 varchar(50) NOT NULL DEFAULT '', tw_Pole3 varchar(50) NOT NULL DEFAULT '',
    tw_Pole4 varchar(50) NOT NULL DEFAULT '', tw_Pole5 varchar(50) NOT NULL DEFAULT '', tw_Pole6 varchar(50) NOT NULL DEFAULT '',
    tw_Pole7 varchar(50) NOT NULL DEFAULT '', tw_Pole8 varchar(50) NOT NULL DEFAULT '');
CREATE TABLE tw_CechaTw (cht_IdCecha integer NOT NULL, cht_IdTowar integer NOT NULL);
-- poziom 0 = cena zakupu, 1..10 = poziomy cen sprzedaży (nazwy w tw_Parametr)
CREATE TABLE tw_Cena (tc_Id integer PRIMARY KEY, tc_IdTowar integer NOT NULL, tc_CenaNetto0 numeric(19,4), tc_CenaNetto1 numeric(19,4),
    tc_CenaNetto2 numeric(19,4), tc_CenaNetto3 numeric(19,4), tc_CenaNetto4 numeric(19,4), tc_CenaNetto5 numeric(19,4),
    tc_CenaNetto6 numeric(19,4), tc_CenaNetto7 numeric(19,4), tc_CenaNetto8 numeric(19,4), tc_CenaNetto9 numeric(19,4),
    tc_CenaNetto10 numeric(19,4), tc_Marza1 numeric(19,4));
CREATE TABLE tw_Parametr (twp_Id integer PRIMARY KEY,
    twp_Nazwa1 varchar(50), twp_Nazwa2 varchar(50), twp_Nazwa3 varchar(50), twp_Nazwa4 varchar(50), twp_Nazwa5 varchar(50),
    twp_Nazwa6 varchar(50), twp_Nazwa7 varchar(50), twp_Nazwa8 varchar(50),
    twp_NazwaCeny1 varchar(50), twp_NazwaCeny2 varchar(50), twp_NazwaCeny3 varchar(50), twp_NazwaCeny4 varchar(50),
    twp_NazwaCeny5 varchar(50), twp_NazwaCeny6 varchar(50), twp_NazwaCeny7 varchar(50), twp_NazwaCeny8 varchar(50),
    twp_NazwaCeny9 varchar(50), twp_NazwaCeny10 varchar(50));
CREATE TABLE tw_Stan (st_TowId integer NOT NULL, st_MagId integer NOT NULL, st_Stan numeric(19,4) NOT NULL DEFAULT 0,
    st_StanRez numeric(19,4) NOT NULL DEFAULT 0, st_StanMin numeric(19,4) NOT NULL DEFAULT 0, st_StanMax numeric(19,4) NOT NULL DEFAULT 0,
    PRIMARY KEY (st_TowId, st_MagId));
