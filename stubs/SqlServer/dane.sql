-- Zastępuje Microsoft SQL Server na maszynach bez niego: dane przykładowe firmy wokół „dziś” = 2026-06-20
-- (dokumenty od 2025-06-01). psql -v firma=1 (BI_Demo), 2 (BI_Druga), 0 (BI_Inna: tabele bez danych firmy).
-- Kody dok_Typ: 1 FZ, 2 FS, 5 KFZ, 6 KFS, 9 MM, 10 PZ, 11 WZ, 12 PW, 13 RW, 14 ZW, 15 ZD, 16 ZK, 21 PA, 29 IW;
-- dok_Podtyp 1 = dokument magazynowy wystawiony automatycznie do dokumentu handlowego (dok_DoDokId = handlowy).
SET search_path = dbo, public;
SELECT :firma > 0 AS czy_firma \gset
SET gen.firma = :firma;
\if :czy_firma
DROP SCHEMA IF EXISTS gen CASCADE;
CREATE SCHEMA gen;
CREATE SEQUENCE gen.s_dok; CREATE SEQUENCE gen.s_poz; CREATE SEQUENCE gen.s_mr; CREATE SEQUENCE gen.s_nzf; CREATE SEQUENCE gen.s_nzs;
CREATE TABLE gen.licznik (typ integer, rok integer, n integer, PRIMARY KEY (typ, rok));
CREATE TABLE gen.pomin (x integer);

CREATE FUNCTION gen.los(n integer) RETURNS integer LANGUAGE sql AS 'SELECT floor(random() * n)::int';

-- słowniki
INSERT INTO sl_Magazyn VALUES (1, 'MAG', 'Magazyn główny'), (2, 'SKL', 'Sklep Kraków');
INSERT INTO pd_Uzytkownik VALUES (1, 'ANOWAK', 'Anna', 'Nowak'), (2, 'PKOWAL', 'Piotr', 'Kowalski'), (3, 'MWISNIA', 'Maria', 'Wiśniewska'), (4, 'SZEF', 'Tomasz', 'Zieliński');
INSERT INTO sl_Kategoria VALUES (1, 'Hurt'), (2, 'Detal'), (3, 'Serwis'), (4, 'Zakup towarów'), (5, 'Nieużywana');
INSERT INTO sl_GrupaKh VALUES (1, 'Hurtownie'), (2, 'Sklepy'), (3, 'Klienci detaliczni'), (4, 'Dostawcy');
INSERT INTO sl_CechaKh VALUES (1, 'VIP'), (2, 'Nowy'), (3, 'Eksport');
INSERT INTO sl_GrupaTw VALUES (1, 'Narzędzia'), (2, 'Elektryka'), (3, 'Chemia budowlana'), (4, 'Usługi');
INSERT INTO sl_CechaTw VALUES (1, 'Promocja'), (2, 'Nowość'), (3, 'Wycofywany');
INSERT INTO sl_Wojewodztwo VALUES (1, 'małopolskie'), (2, 'mazowieckie'), (3, 'śląskie'), (4, 'wielkopolskie');
INSERT INTO sl_Panstwo VALUES (1, 'Polska'), (2, 'Niemcy'), (3, 'Czechy');
INSERT INTO sl_StawkaVAT VALUES (1, '23%', 23, true, 1), (2, '8%', 8, true, 2), (3, '5%', 5, true, 3), (4, 'zw', 0, true, 4), (5, '22%', 22, false, 5);
INSERT INTO sl_FormaPlatnosci VALUES (1, 'gotówka', 0), (2, 'przelew 14 dni', 14), (3, 'przelew 30 dni', 30), (4, 'karta', 0);
INSERT INTO sl_CrmBranza VALUES (1, 'Budownictwo'), (2, 'Handel'), (3, 'Usługi');
INSERT INTO sl_CrmRegion VALUES (1, 'Południe'), (2, 'Centrum'), (3, 'Zachód');
INSERT INTO sl_CrmZrodloPozyskania VALUES (1, 'Polecenie'), (2, 'Internet'), (3, 'Targi');
INSERT INTO sl_Rabat VALUES (1, 'Stały klient 5%', 5), (2, 'Hurt 10%', 10);
INSERT INTO sl_PrzyczynaKorekty VALUES (1, 'Zwrot towaru'), (2, 'Reklamacja jakościowa'), (3, 'Błąd ceny');
INSERT INTO tw_Parametr VALUES (1, 'Kolor', 'Marka', 'Pole 3', 'Pole 4', 'Pole 5', 'Pole 6', 'Pole 7', 'Pole 8',
    'Detaliczna', 'Hurtowa', 'Specjalna', 'Cena 4', 'Cena 5', 'Cena 6', 'Cena 7', 'Cena 8', 'Cena 9', 'Cena 10');

-- kontrahenci: 1..15 klienci, 16..20 dostawcy (i producenci)
INSERT INTO kh__Kontrahent (kh_Id, kh_Symbol, kh_IdGrupa, kh_IdOpiekun, kh_IdBranza, kh_IdRegion, kh_IdPozyskany, kh_IdRabat, kh_IdFormaP,
    kh_Cena, kh_DataDodania, kh_EMail, kh_MaxDniSp, kh_MaxWartKred, kh_Osoba, kh_Zablokowany, kh_Jednorazowy, kh_PlatOdroczone,
    kh_EFakturyZgoda, kh_ZgodaEMail, kh_ZgodaMark, kh_Pole1)
SELECT k.id, k.sym, k.gr, CASE WHEN k.id % 5 = 0 THEN NULL ELSE 1 + k.id % 3 END, 1 + k.id % 3, 1 + k.id % 3, 1 + k.id % 3,
    CASE WHEN k.gr = 1 THEN 2 WHEN k.id % 4 = 0 THEN 1 END, CASE WHEN k.dni = 0 THEN 1 WHEN k.dni = 14 THEN 2 ELSE 3 END,
    CASE WHEN k.gr IN (1, 2) THEN 2 ELSE 1 END, timestamp '2023-03-01' + k.id * interval '40 days',
    CASE WHEN k.id IN (6, 13) THEN '' ELSE lower(k.sym) || '@example.pl' END, k.dni, k.kred, k.osoba, k.id = 11, k.id = 15, k.dni > 0,
    k.id % 2 = 0, k.id % 3 = 0, k.id % 4 = 0, CASE WHEN k.id % 2 = 0 THEN 'stały' ELSE '' END
FROM (VALUES (1, 'BUDMAX', 1, 30, 20000, false), (2, 'MAJSTER', 2, 14, 8000, false), (3, 'ELEKTROHURT', 1, 30, 15000, false),
    (4, 'DOMOGROD', 2, 14, 5000, false), (5, 'KOWAL', 2, 14, 3000, false), (6, 'NOWICKI', 3, 0, 0, true),
    (7, 'BUDOWLANKA', 1, 30, 10000, false), (8, 'INSTALATOR', 2, 14, 1000, false), (9, 'MARKETN', 2, 30, 12000, false),
    (10, 'MARKETN2', 2, 30, 6000, false), (11, 'ELMONT', 2, 14, 2000, false), (12, 'ZIELINSKA', 3, 0, 0, true),
    (13, 'TECHSERWIS', 2, 7, 4000, false), (14, 'DAWNA', 1, 30, 5000, false), (15, 'DETAL', 3, 0, 0, true),
    (16, 'NARZPRO', 4, 30, 0, false), (17, 'ELIMPORT', 4, 14, 0, false), (18, 'CHEMBUD', 4, 30, 0, false),
    (19, 'HURTSTAL', 4, 14, 0, false), (20, 'ITSERWIS', 4, 14, 0, false)) AS k(id, sym, gr, dni, kred, osoba);
UPDATE kh__Kontrahent SET kh_DataDodania = timestamp '2022-05-10' WHERE kh_Id = 14;
INSERT INTO kh_CechaKh VALUES (1, 1), (1, 3), (2, 12), (3, 17), (1, 9), (2, 13);
INSERT INTO adr__Ewid (adr_Id, adr_IdObiektu, adr_TypAdresu, adr_Nazwa, adr_NazwaPelna, adr_NIP, adr_Miejscowosc, adr_Kod, adr_Ulica,
    adr_NrDomu, adr_Telefon, adr_IdWojewodztwo, adr_IdPanstwo)
SELECT a.id, a.id, 1, a.nazwa, a.pelna, a.nip, a.miasto, a.kod, 'ul. Przykładowa', (a.id * 3)::text, '12 345 ' || lpad((a.id * 17)::text, 4, '0'),
    a.woj, CASE WHEN a.id = 17 THEN 2 ELSE 1 END
FROM (VALUES (1, 'Hurtownia Budmax', 'Hurtownia Budmax sp. z o.o.', '6761234501', 'Kraków', '30-001', 1),
    (2, 'Sklep Majster', 'Sklep Majster Jan Majewski', '5251234502', 'Warszawa', '00-950', 2),
    (3, 'Elektro-Hurt', 'Elektro-Hurt S.A.', '6341234503', 'Katowice', '40-001', 3),
    (4, 'Dom i Ogród', 'Dom i Ogród s.c.', '7781234504', 'Poznań', '60-101', 4),
    (5, 'Remonty Kowal', 'Firma Remontowa Kowal', '6781234505', 'Kraków', '31-222', 1),
    (6, 'Jan Nowicki', 'Jan Nowicki', '', 'Kraków', '30-150', 1),
    (7, 'Budowlanka', 'Budowlanka sp. z o.o.', '6831234507', 'Wieliczka', '32-020', 1),
    (8, 'Instalator Plus', 'Instalator Plus Adam Lis', '9931234508', 'Tarnów', '33-100', 1),
    (9, 'Market Narzędziowy', 'Market Narzędziowy sp. j.', '5261234509', 'Warszawa', '02-001', 2),
    (10, 'Market Narzędziowy 2', 'Market Narzędziowy sp. j. oddział', '5261234509', 'Radom', '26-600', 2),
    (11, 'Elmont', 'Zakład Usługowy Elmont', '6441234511', 'Katowice', '40-200', 3),
    (12, 'Anna Zielińska', 'Anna Zielińska', '', 'Kraków', '30-300', 1),
    (13, 'Tech-Serwis', 'Serwis Maszyn Tech-Serwis', '6311234513', 'Gliwice', '44-1OO', 3),
    (14, 'Hurtownia Dawna', 'Hurtownia Dawna sp. z o.o.', '7791234514', 'Poznań', '61-001', 4),
    (15, 'Klient detaliczny', 'Klient detaliczny', '', 'Kraków', '30-001', 1),
    (16, 'Narzędzia Pro', 'Narzędzia Pro S.A.', '5271234516', 'Warszawa', '01-100', 2),
    (17, 'Elektro Import', 'Elektro Import GmbH', 'DE123456789', 'Berlin', '10115', NULL),
    (18, 'ChemBud', 'ChemBud sp. z o.o.', '6791234518', 'Kraków', '30-700', 1),
    (19, 'Hurt-Stal', 'Hurt-Stal sp. z o.o.', '6451234519', 'Chorzów', '41-500', 3),
    (20, 'IT Serwis', 'IT Serwis Marek Nowak', '6771234520', 'Kraków', '30-800', 1)) AS a(id, nazwa, pelna, nip, miasto, kod, woj);
-- własna firma (adr_TypAdresu = 8)
INSERT INTO adr__Ewid (adr_Id, adr_IdObiektu, adr_TypAdresu, adr_Nazwa, adr_NazwaPelna, adr_NIP, adr_Miejscowosc, adr_Kod, adr_Ulica, adr_NrDomu, adr_IdWojewodztwo, adr_IdPanstwo)
SELECT 100, 1, 8, n, n || ' sp. z o.o.', CASE WHEN :firma = 1 THEN '6792854123' ELSE '5213378901' END,
    CASE WHEN :firma = 1 THEN 'Kraków' ELSE 'Warszawa' END, '30-002', 'ul. Rynek', '1', 1, 1
FROM (SELECT CASE WHEN :firma = 1 THEN 'Demo Handel' ELSE 'Druga Firma' END AS n) x;
INSERT INTO sys.extended_properties (name, value) VALUES
    ('nwer', CASE WHEN :firma = 1 THEN '1.92 SP1' ELSE '1.88 SP2' END), ('wer', CASE WHEN :firma = 1 THEN '1.92.1.5' ELSE '1.88.2.0' END),
    ('inspdm', CASE WHEN :firma = 1 THEN 'false' ELSE 'true' END);

-- towary: cena zakupu c0; 17 = komplet z produkcji (PW), 18-19 usługi, 20 zablokowany bez grupy i EAN
INSERT INTO tw__Towar (tw_Id, tw_Symbol, tw_Nazwa, tw_Rodzaj, tw_IdGrupa, tw_IdProducenta, tw_IdPodstDostawca, tw_IdVatSp, tw_PKWiU,
    tw_DomyslnaKategoria, tw_JednMiary, tw_PodstKodKresk, tw_CzasDostawy, tw_StanMin, tw_StanMaks, tw_Zablokowany, tw_Pole1, tw_Pole2)
SELECT t.id, t.sym, t.nazwa, t.rodz, t.gr, CASE WHEN t.dost IN (16, 17) THEN t.dost END, t.dost, CASE WHEN t.gr = 3 THEN 2 ELSE 1 END,
    '', CASE WHEN t.gr = 4 THEN 3 END, t.jm, CASE WHEN t.id IN (19, 20) THEN '' WHEN t.id = 9 THEN '5900000000083' ELSE '59000000000' || lpad(t.id::text, 2, '0') END,
    CASE WHEN t.dost IS NOT NULL THEN 3 + t.id % 5 END, t.smin, t.smin * 4, t.id = 20,
    CASE t.id % 3 WHEN 0 THEN 'czerwony' WHEN 1 THEN 'niebieski' ELSE '' END, CASE WHEN t.dost = 16 THEN 'ProLine' ELSE '' END
FROM (VALUES (1, 'WKR-01', 'Wkrętarka akumulatorowa 18V', 1, 1, 16, 'szt.', 260.00, 60), (2, 'WIE-01', 'Wiertarka udarowa 800W', 1, 1, 16, 'szt.', 190.00, 5),
    (3, 'SZL-01', 'Szlifierka kątowa 125mm', 1, 1, 16, 'szt.', 150.00, 5), (4, 'MLT-01', 'Młotek ślusarski 500g', 1, 1, 19, 'szt.', 18.00, 10),
    (5, 'KLU-01', 'Zestaw kluczy płaskich', 1, 1, 19, 'kpl.', 65.00, 250), (6, 'PRZ-01', 'Przedłużacz 10m', 1, 2, 17, 'szt.', 35.00, 10),
    (7, 'KAB-01', 'Kabel YDY 3x2,5', 1, 2, 17, 'm', 4.20, 200), (8, 'GNI-01', 'Gniazdo podwójne', 1, 2, 17, 'szt.', 9.50, 20),
    (9, 'ZAR-01', 'Żarówka LED E27 10W', 1, 2, 17, 'szt.', 6.80, 30), (10, 'LAT-01', 'Latarka warsztatowa LED', 1, 2, 17, 'szt.', 42.00, 400),
    (11, 'KLE-01', 'Klej montażowy 300ml', 1, 3, 18, 'szt.', 14.00, 20), (12, 'SIL-01', 'Silikon sanitarny biały', 1, 3, 18, 'szt.', 11.00, 20),
    (13, 'PIA-01', 'Pianka montażowa 750ml', 1, 3, 18, 'szt.', 19.00, 20), (14, 'FAR-01', 'Farba akrylowa 10l', 1, 3, 18, 'szt.', 89.00, 300),
    (15, 'REK-01', 'Rękawice robocze', 1, 3, 19, 'para', 3.50, 50), (16, 'TAR-01', 'Tarcza do cięcia 125mm', 1, 1, 16, 'szt.', 4.10, 50),
    (17, 'ZES-01', 'Zestaw montażowy', 8, 1, NULL, 'kpl.', 120.00, 2), (18, 'USL-01', 'Usługa montażu', 2, 4, NULL, 'godz.', 0, NULL),
    (19, 'USL-02', 'Transport', 2, 4, NULL, 'usł.', 0, NULL), (20, 'STA-01', 'Szlifierka stara (wycofana)', 1, NULL, 16, 'szt.', 120.00, 0))
    AS t(id, sym, nazwa, rodz, gr, dost, jm, c0, smin);
UPDATE tw__Towar SET tw_Usuniety = true WHERE tw_Id = 20;
INSERT INTO tw_CechaTw VALUES (1, 1), (1, 9), (2, 10), (2, 17), (3, 20), (3, 16);
INSERT INTO tw_Cena (tc_Id, tc_IdTowar, tc_CenaNetto0, tc_CenaNetto1, tc_CenaNetto2, tc_CenaNetto3, tc_Marza1)
SELECT c.id, c.id, c.c0, CASE c.id WHEN 18 THEN 120 WHEN 19 THEN 80 WHEN 16 THEN 3.90 ELSE round(c.c0 * 1.45, 2) END,
    CASE c.id WHEN 18 THEN 100 WHEN 19 THEN 60 ELSE round(c.c0 * 1.25, 2) END, round(c.c0 * 1.15, 2), 45
FROM tw__Towar t JOIN (VALUES (1, 260.00), (2, 190.00), (3, 150.00), (4, 18.00), (5, 65.00), (6, 35.00), (7, 4.20), (8, 9.50), (9, 6.80),
    (10, 42.00), (11, 14.00), (12, 11.00), (13, 19.00), (14, 89.00), (15, 3.50), (16, 4.10), (17, 120.00), (18, 0), (19, 0), (20, 120.00))
    AS c(id, c0) ON c.id = t.tw_Id;
UPDATE tw_Cena SET tc_CenaNetto1 = NULL, tc_CenaNetto2 = NULL WHERE tc_IdTowar = 20;

-- ————————————————————————— generator dokumentów

CREATE FUNCTION gen.dok(p_typ int, p_podtyp int, p_data timestamp, p_mag int, p_kh int, p_uz int, p_kat int, p_do int DEFAULT NULL,
    p_status int DEFAULT 1) RETURNS int LANGUAGE plpgsql AS $$
DECLARE v_id int := nextval('gen.s_dok'); v_n int; v_kh kh__Kontrahent;
BEGIN
    INSERT INTO gen.licznik VALUES (p_typ, extract(year FROM p_data), 1)
        ON CONFLICT (typ, rok) DO UPDATE SET n = gen.licznik.n + 1 RETURNING n INTO v_n;
    SELECT * INTO v_kh FROM kh__Kontrahent WHERE kh_Id = p_kh;
    INSERT INTO dok__Dokument (dok_Id, dok_Typ, dok_Podtyp, dok_Status, dok_NrPelny, dok_NrPelnyOryg, dok_DataWyst, dok_DataMag, dok_DataOtrzym,
        dok_PlatTermin, dok_MagId, dok_KatId, dok_PersonelId, dok_Wystawil, dok_PlatnikId, dok_OdbiorcaId, dok_DoDokId, dok_CenyPoziom, dok_Waluta,
        dok_WalutaKurs)
    SELECT v_id, p_typ, p_podtyp, p_status,
        (CASE p_typ WHEN 1 THEN 'FZ' WHEN 2 THEN 'FS' WHEN 5 THEN 'KFZ' WHEN 6 THEN 'KFS' WHEN 9 THEN 'MM' WHEN 10 THEN 'PZ' WHEN 11 THEN 'WZ'
            WHEN 12 THEN 'PW' WHEN 13 THEN 'RW' WHEN 14 THEN 'ZW' WHEN 15 THEN 'ZD' WHEN 16 THEN 'ZK' WHEN 21 THEN 'PA' ELSE 'IW' END)
            || ' ' || v_n || '/' || extract(year FROM p_data) || CASE WHEN p_mag = 2 THEN '/SKL' ELSE '' END,
        CASE WHEN p_typ IN (1, 5) THEN 'F/' || extract(year FROM p_data) || '/' || lpad((v_n * 7)::text, 4, '0') ELSE '' END,
        p_data, p_data, CASE WHEN p_typ IN (1, 5) THEN p_data + interval '1 day' END,
        CASE WHEN p_typ IN (1, 2, 5, 6) AND v_kh.kh_MaxDniSp > 0 THEN p_data + v_kh.kh_MaxDniSp * interval '1 day' END,
        p_mag, p_kat, p_uz, (SELECT uz_Imie || ' ' || uz_Nazwisko FROM pd_Uzytkownik WHERE uz_Id = p_uz), p_kh,
        CASE WHEN p_typ = 9 THEN 2 ELSE p_kh END, p_do, CASE WHEN p_typ IN (2, 16) THEN coalesce(v_kh.kh_Cena, 1) WHEN p_typ = 21 THEN 1 END,
        CASE WHEN p_kh = 17 THEN 'EUR' ELSE 'PLN' END, CASE WHEN p_kh = 17 THEN 4.28 ELSE 1 END;
    RETURN v_id;
END $$;

-- pozycja: p_ruch P = przyjęcie (nowa dostawa), W = wydanie FIFO, M = przesunięcie MM, Z = zwrot z zapisu p_zrodlo;
-- wydanie bierze tyle, ile jest na stanie (0 → brak pozycji)
CREATE FUNCTION gen.poz(p_han int, p_mag int, p_tow int, p_il numeric, p_cena numeric, p_ruch text, p_rabat numeric DEFAULT 0,
    p_znak int DEFAULT 1, p_zrodlo int DEFAULT NULL, p_przyczyna int DEFAULT NULL) RETURNS int LANGUAGE plpgsql AS $$
DECLARE v_id int := nextval('gen.s_poz'); v_d dok__Dokument; v_t tw__Towar; v_il numeric := p_il; v_mag numeric := 0; v_r record;
    v_bierz numeric; v_mr int; v_vat numeric; v_netto numeric; v_lp int;
BEGIN
    SELECT * INTO v_d FROM dok__Dokument WHERE dok_Id = coalesce(p_mag, p_han);
    SELECT * INTO v_t FROM tw__Towar WHERE tw_Id = p_tow;
    IF p_ruch IN ('W', 'M') THEN
        SELECT coalesce(sum(mr_Pozostalo), 0) INTO v_bierz FROM dok_MagRuch WHERE mr_TowId = p_tow AND mr_MagId = v_d.dok_MagId;
        v_il := least(p_il, v_bierz);
        IF v_il <= 0 THEN RETURN NULL; END IF;
        v_bierz := v_il;
        FOR v_r IN SELECT * FROM dok_MagRuch WHERE mr_TowId = p_tow AND mr_MagId = v_d.dok_MagId AND mr_Pozostalo > 0 ORDER BY mr_Data, mr_Id LOOP
            EXIT WHEN v_bierz <= 0;
            UPDATE dok_MagRuch SET mr_Pozostalo = mr_Pozostalo - least(v_bierz, v_r.mr_Pozostalo) WHERE mr_Id = v_r.mr_Id;
            -- przesunięcie MM to sam zapis z magazynem docelowym (bez zapisu wydania) — suma ruchów serii = stan dziś
            IF p_ruch = 'W' THEN
                INSERT INTO dok_MagRuch VALUES (nextval('gen.s_mr'), v_r.mr_SeriaId, v_r.mr_Id, v_id, p_tow, NULL, v_d.dok_DataMag,
                    least(v_bierz, v_r.mr_Pozostalo), 0, v_r.mr_Cena, v_r.mr_Termin);
            ELSE
                INSERT INTO dok_MagRuch VALUES (nextval('gen.s_mr'), v_r.mr_SeriaId, v_r.mr_Id, v_id, p_tow, v_d.dok_OdbiorcaId, v_d.dok_DataMag,
                    least(v_bierz, v_r.mr_Pozostalo), least(v_bierz, v_r.mr_Pozostalo), v_r.mr_Cena, v_r.mr_Termin);
            END IF;
            v_mag := v_mag + round(least(v_bierz, v_r.mr_Pozostalo) * v_r.mr_Cena, 2);
            v_bierz := v_bierz - v_r.mr_Pozostalo;
        END LOOP;
    ELSIF p_ruch = 'P' THEN
        v_mr := nextval('gen.s_mr');
        INSERT INTO dok_MagRuch VALUES (v_mr, v_mr, NULL, v_id, p_tow, v_d.dok_MagId, v_d.dok_DataMag, v_il, v_il, p_cena,
            CASE WHEN v_t.tw_IdGrupa = 3 THEN v_d.dok_DataMag + interval '18 months' END);
        v_mag := round(v_il * p_cena, 2);
    ELSIF p_ruch = 'Z' THEN
        SELECT * INTO v_r FROM dok_MagRuch WHERE mr_Id = p_zrodlo;
        INSERT INTO dok_MagRuch VALUES (nextval('gen.s_mr'), v_r.mr_SeriaId, v_r.mr_Id, v_id, p_tow, v_d.dok_MagId, v_d.dok_DataMag, v_il, v_il,
            v_r.mr_Cena, v_r.mr_Termin);
        v_mag := round(v_il * v_r.mr_Cena, 2);
    END IF;
    v_vat := CASE WHEN v_t.tw_IdVatSp = 2 THEN 8 ELSE 23 END;
    v_netto := round(v_il * p_cena * (1 - p_rabat / 100), 2);
    SELECT count(*) + 1 INTO v_lp FROM dok_Pozycja WHERE ob_DokHanId = coalesce(p_han, -1) OR (p_han IS NULL AND ob_DokMagId = p_mag);
    INSERT INTO dok_Pozycja VALUES (v_id, p_han, CASE WHEN p_han IS NOT NULL THEN v_lp END, CASE WHEN p_ruch IS NOT NULL THEN p_mag END,
        CASE WHEN p_ruch IS NOT NULL THEN v_lp END, p_tow, v_t.tw_Rodzaj, p_znak, v_il, v_il, v_t.tw_JednMiary, p_cena, p_rabat, v_vat, v_netto,
        round(v_netto * v_vat / 100, 2), v_netto + round(v_netto * v_vat / 100, 2), v_mag,
        CASE WHEN p_ruch = 'P' THEN 'D' || to_char(v_d.dok_DataMag, 'YYMMDD') || '-' || p_tow END,
        CASE WHEN p_ruch = 'P' AND v_t.tw_IdGrupa = 3 THEN 'partia ' || to_char(v_d.dok_DataMag, 'MM/YYYY') END,
        p_przyczyna, CASE WHEN p_znak < 0 THEN 2 END);
    RETURN v_id;
END $$;

-- sumy nagłówka z pozycji (ze znakiem pozycji) i kwoty płatności
CREATE FUNCTION gen.sumuj(p_dok int) RETURNS void LANGUAGE sql AS $$
UPDATE dok__Dokument d SET dok_WartNetto = s.n, dok_WartVat = s.v, dok_WartBrutto = s.b,
    dok_KwDoZaplaty = CASE WHEN d.dok_Typ IN (1, 2, 5, 6) AND d.dok_PlatTermin IS NOT NULL THEN s.b WHEN d.dok_Typ IN (1, 2, 5, 6, 14, 21) THEN 0 END,
    dok_KwKredyt = CASE WHEN d.dok_PlatTermin IS NOT NULL THEN s.b ELSE 0 END,
    dok_KwGotowka = CASE WHEN d.dok_PlatTermin IS NULL AND d.dok_Id % 3 <> 0 THEN s.b ELSE 0 END,
    dok_KwKarta = CASE WHEN d.dok_PlatTermin IS NULL AND d.dok_Id % 3 = 0 THEN s.b ELSE 0 END, dok_KwPrzelew = 0
FROM (SELECT coalesce(sum(ob_WartNetto * ob_Znak), 0) n, coalesce(sum(ob_WartVat * ob_Znak), 0) v, coalesce(sum(ob_WartBrutto * ob_Znak), 0) b
      FROM dok_Pozycja WHERE ob_DokHanId = p_dok OR (ob_DokHanId IS NULL AND ob_DokMagId = p_dok)) s
WHERE d.dok_Id = p_dok $$;

-- sprzedaż: FS albo PA z automatycznym WZ; pozycje losowe albo z zamówienia p_zk
CREATE FUNCTION gen.sprzedaz(p_typ int, p_data timestamp, p_kh int, p_mag int, p_zk int DEFAULT NULL, p_czesc numeric DEFAULT 1) RETURNS int LANGUAGE plpgsql AS $$
DECLARE v_uz int := 1 + gen.los(3); v_fs int; v_wz int; v_poz int; v_r record; v_poziom int; v_rabat numeric;
BEGIN
    v_fs := gen.dok(p_typ, 0, p_data, p_mag, p_kh, v_uz, CASE WHEN p_typ = 21 THEN 2 ELSE 1 END, p_zk);
    v_wz := gen.dok(11, 1, p_data, p_mag, p_kh, v_uz, CASE WHEN p_typ = 21 THEN 2 ELSE 1 END, v_fs);
    SELECT coalesce(kh_Cena, 1), coalesce(rt_Procent, 0) INTO v_poziom, v_rabat FROM kh__Kontrahent LEFT JOIN sl_Rabat ON rt_Id = kh_IdRabat WHERE kh_Id = p_kh;
    v_poziom := coalesce(v_poziom, 1); v_rabat := coalesce(v_rabat, 0);
    FOR v_r IN
        SELECT p.ob_TowId AS tow, ceil(p.ob_Ilosc * p_czesc) AS il, p.ob_CenaNetto * CASE WHEN p.ob_Id % 5 = 0 THEN 1.03 ELSE 1 END AS cena
        FROM dok_Pozycja p WHERE p.ob_DokHanId = p_zk
        UNION ALL
        SELECT t.tw_Id, CASE WHEN t.tw_Id = 7 THEN 10 * (1 + gen.los(10)) ELSE 1 + gen.los((CASE WHEN p_typ = 21 THEN 3 ELSE 8 END)) END,
            CASE v_poziom WHEN 2 THEN c.tc_CenaNetto2 ELSE c.tc_CenaNetto1 END
        FROM tw__Towar t JOIN tw_Cena c ON c.tc_IdTowar = t.tw_Id
        WHERE p_zk IS NULL AND t.tw_Id <> 20 AND random() < CASE WHEN t.tw_Rodzaj = 2 THEN 0.04 ELSE 0.13 END
    LOOP
        v_poz := gen.poz(v_fs, CASE WHEN v_r.tow < 18 THEN v_wz END, v_r.tow, v_r.il, v_r.cena, CASE WHEN v_r.tow < 18 THEN 'W' END, v_rabat);
    END LOOP;
    IF NOT EXISTS (SELECT 1 FROM dok_Pozycja WHERE ob_DokHanId = v_fs) THEN
        PERFORM gen.poz(v_fs, NULL, 18, 1 + gen.los(3), 120, NULL);
    END IF;
    IF NOT EXISTS (SELECT 1 FROM dok_Pozycja WHERE ob_DokMagId = v_wz) THEN DELETE FROM dok__Dokument WHERE dok_Id = v_wz; END IF;
    PERFORM gen.sumuj(v_fs); PERFORM gen.sumuj(v_wz);
    RETURN v_fs;
END $$;

-- zakup: FZ z automatycznym PZ (albo sam PZ / PW / IW), ceny rosną co kwartał
CREATE FUNCTION gen.zakup(p_typ int, p_data timestamp, p_kh int, p_mag int, p_towary int[], p_il numeric, p_zd int DEFAULT NULL) RETURNS int LANGUAGE plpgsql AS $$
DECLARE v_han int; v_mag int; v_tow int; v_cena numeric;
BEGIN
    IF p_typ = 1 THEN
        v_han := gen.dok(1, 0, p_data, p_mag, p_kh, 4, 4, p_zd);
        v_mag := gen.dok(10, 1, p_data, p_mag, p_kh, 4, 4, v_han);
        IF p_zd IS NOT NULL THEN UPDATE dok__Dokument SET dok_Status = 8 WHERE dok_Id = p_zd; END IF;
    ELSE
        v_mag := gen.dok(p_typ, 0, p_data, p_mag, p_kh, 4, 4, NULL, CASE WHEN p_typ = 10 THEN 4 ELSE 1 END);
    END IF;
    FOREACH v_tow IN ARRAY p_towary LOOP
        SELECT round(c.tc_CenaNetto0 * (1 + 0.04 * floor((p_data::date - date '2025-06-01') / 120.0)) * (0.98 + random() * 0.04), 2)
            INTO v_cena FROM tw_Cena c WHERE c.tc_IdTowar = v_tow;
        PERFORM gen.poz(v_han, v_mag, v_tow, CASE WHEN v_tow = 7 THEN p_il * 10 ELSE p_il END, v_cena, 'P');
    END LOOP;
    PERFORM gen.sumuj(v_mag);
    IF v_han IS NOT NULL THEN PERFORM gen.sumuj(v_han); END IF;
    RETURN coalesce(v_han, v_mag);
END $$;

-- zamówienie (ZK od klienta, ZD do dostawcy)
CREATE FUNCTION gen.zamowienie(p_typ int, p_data timestamp, p_kh int, p_status int) RETURNS int LANGUAGE plpgsql AS $$
DECLARE v_id int; v_r record;
BEGIN
    v_id := gen.dok(p_typ, 0, p_data, 1, p_kh, 1 + p_kh % 3, CASE WHEN p_typ = 16 THEN 1 ELSE 4 END, NULL, p_status);
    UPDATE dok__Dokument SET dok_TerminRealizacji = p_data + interval '7 days', dok_StatusEx = CASE WHEN p_status = 6 THEN 2 END WHERE dok_Id = v_id;
    FOR v_r IN SELECT t.tw_Id, CASE WHEN p_typ = 16 THEN c.tc_CenaNetto2 ELSE c.tc_CenaNetto0 END AS cena FROM tw__Towar t JOIN tw_Cena c ON c.tc_IdTowar = t.tw_Id
        WHERE t.tw_Rodzaj = 1 AND t.tw_Id <> 20 AND (p_typ = 16 OR t.tw_IdPodstDostawca = p_kh) ORDER BY random() LIMIT 1 + gen.los(3) LOOP
        PERFORM gen.poz(v_id, NULL, v_r.tw_Id, 2 + gen.los(6), v_r.cena, NULL);
    END LOOP;
    PERFORM gen.sumuj(v_id);
    RETURN v_id;
END $$;

-- ————————————————————————— rok dokumentów

DO $$
DECLARE d timestamp; dzis timestamp := '2026-06-20'; i int; v int; v_zk int; v_kh int; v_r record; v_dok int; v_mag int;
BEGIN
    PERFORM setseed(0.2 + current_setting('gen.firma')::int / 10.0);
    -- stan otwarcia: inwentaryzacja (IW) w obu magazynach
    PERFORM gen.zakup(29, '2025-06-01 08:00', NULL, 1, ARRAY(SELECT tw_Id FROM tw__Towar WHERE tw_Rodzaj IN (1, 8) ORDER BY 1), 80);
    PERFORM gen.zakup(29, '2025-06-01 08:30', NULL, 2, ARRAY(SELECT tw_Id FROM tw__Towar WHERE tw_Rodzaj = 1 AND tw_Id < 17 ORDER BY 1), 15);
    FOR d IN SELECT generate_series(timestamp '2025-06-02 10:00', dzis + interval '10 hours', interval '1 day') LOOP
        CONTINUE WHEN extract(dow FROM d) = 0;
        -- poniedziałek: zakupy u dostawców towarów, których zostało mało (realizują otwarte ZD)
        IF extract(dow FROM d) = 1 THEN
            FOR v_r IN SELECT t.tw_IdPodstDostawca AS kh, array_agg(t.tw_Id ORDER BY t.tw_Id) AS tow FROM tw__Towar t
                WHERE t.tw_Rodzaj = 1 AND t.tw_Id <> 20 AND (SELECT coalesce(sum(mr_Pozostalo), 0) FROM dok_MagRuch WHERE mr_TowId = t.tw_Id AND mr_MagId = 1) < 40
                GROUP BY t.tw_IdPodstDostawca LOOP
                PERFORM gen.zakup(1, d, v_r.kh, 1, v_r.tow, 60 + 10 * gen.los(5),
                    (SELECT max(dok_Id) FROM dok__Dokument WHERE dok_Typ = 15 AND dok_Status = 5 AND dok_PlatnikId = v_r.kh));
            END LOOP;
        END IF;
        -- zobowiązania z terminem w najbliższych 7 dniach
        IF d::date IN ('2026-06-08', '2026-06-10') THEN PERFORM gen.zakup(1, d, CASE WHEN d::date = '2026-06-08' THEN 19 ELSE 17 END, 1, ARRAY[4, 6], 20); END IF;
        -- środa: przesunięcie MM do sklepu
        IF extract(dow FROM d) = 3 THEN
            v_dok := gen.dok(9, 0, d, 1, NULL, 3, NULL);
            FOR v_r IN SELECT t.tw_Id FROM tw__Towar t WHERE t.tw_Rodzaj = 1 AND t.tw_Id < 17
                AND (SELECT coalesce(sum(mr_Pozostalo), 0) FROM dok_MagRuch WHERE mr_TowId = t.tw_Id AND mr_MagId = 2) < 8 LOOP
                PERFORM gen.poz(NULL, v_dok, v_r.tw_Id, CASE WHEN v_r.tw_Id = 7 THEN 100 ELSE 15 END, (SELECT tc_CenaNetto0 FROM tw_Cena WHERE tc_IdTowar = v_r.tw_Id), 'M');
            END LOOP;
            IF NOT EXISTS (SELECT 1 FROM dok_Pozycja WHERE ob_DokMagId = v_dok) THEN DELETE FROM dok__Dokument WHERE dok_Id = v_dok; ELSE PERFORM gen.sumuj(v_dok); END IF;
        END IF;
        -- codziennie: faktury i paragony
        FOR i IN 1 .. gen.los(3) LOOP
            v := 1 + gen.los(18);
            v_kh := (ARRAY[1, 1, 2, 3, 3, 4, 5, 6, 7, 8, 9, 10, 12, 13, 1, 3, 7, 9])[v];
            -- klient 13 kupuje dopiero od września 2025 (KH-02: „Obiecujący nowi”)
            CONTINUE WHEN v_kh = 13 AND d < '2025-09-01';
            PERFORM gen.sprzedaz(2, d + i * interval '1 hour', v_kh, 1);
        END LOOP;
        FOR i IN 1 .. gen.los(3) LOOP
            PERFORM gen.sprzedaz(21, d + i * interval '50 minutes', CASE WHEN random() < 0.5 THEN 15 END, 2);
        END LOOP;
        v := (d::date - date '2025-06-02');
        -- zamówienia od klientów: stare zrealizowane fakturą, część częściowo; ostatnie otwarte (7 = z rezerwacją)
        IF v % 3 = 0 THEN
            v_kh := 1 + (v / 3) % 10;
            v_zk := gen.zamowienie(16, d - interval '1 hour', v_kh, CASE WHEN d > dzis - interval '12 days' THEN 5 + 2 * (v % 2) WHEN v % 7 = 0 THEN 6 ELSE 8 END);
            IF d <= dzis - interval '12 days' THEN
                PERFORM gen.sprzedaz(2, d + interval '3 hours', v_kh, 1, v_zk, CASE WHEN v % 7 = 0 THEN 0.5 ELSE 1 END);
            END IF;
        END IF;
        -- zamówienia do dostawców (otwarte do najbliższego zakupu)
        IF v % 10 = 4 THEN PERFORM gen.zamowienie(15, d, 16 + (v / 10) % 4, 5); END IF;
        -- WZ bez faktury
        IF v % 9 = 5 THEN
            v_dok := gen.dok(11, 0, d, 1, 1 + (v / 9) % 9, 2, 1);
            PERFORM gen.poz(NULL, v_dok, 1 + (v / 9) % 15, 2, (SELECT tc_CenaNetto2 FROM tw_Cena WHERE tc_IdTowar = 1 + (v / 9) % 15), 'W');
            IF NOT EXISTS (SELECT 1 FROM dok_Pozycja WHERE ob_DokMagId = v_dok) THEN DELETE FROM dok__Dokument WHERE dok_Id = v_dok; ELSE PERFORM gen.sumuj(v_dok); END IF;
        END IF;
        -- PZ bez faktury
        IF v % 20 = 11 THEN PERFORM gen.zakup(10, d, 19, 1, ARRAY[4, 15], 20); END IF;
        -- KFS: zwrot 1 szt. z faktury sprzed 1-60 dni (przyjęcie zwrotu na tę samą dostawę); co trzecia — sama korekta ceny
        IF v % 15 = 7 THEN
            SELECT p.*, d2.dok_PlatnikId, d2.dok_MagId, d2.dok_Id AS fs INTO v_r FROM dok_Pozycja p JOIN dok__Dokument d2 ON d2.dok_Id = p.ob_DokHanId
            WHERE d2.dok_Typ = 2 AND d2.dok_DataWyst BETWEEN d - interval '60 days' AND d - interval '1 day' AND p.ob_DokMagId IS NOT NULL
            ORDER BY random() LIMIT 1;
            IF FOUND THEN
                v_dok := gen.dok(6, 0, d, 1, v_r.dok_PlatnikId, 3, 1, v_r.fs);
                IF v % 45 = 7 THEN
                    PERFORM gen.poz(v_dok, NULL, v_r.ob_TowId, 0, 0, NULL, 0, -1, NULL, 3);
                    UPDATE dok_Pozycja SET ob_WartNetto = round(v_r.ob_WartNetto * 0.1, 2), ob_WartVat = round(v_r.ob_WartVat * 0.1, 2),
                        ob_WartBrutto = round(v_r.ob_WartNetto * 0.1, 2) + round(v_r.ob_WartVat * 0.1, 2) WHERE ob_DokHanId = v_dok;
                ELSE
                    v_mag := gen.dok(10, 1, d, 1, v_r.dok_PlatnikId, 3, 1, v_dok);
                    PERFORM gen.poz(v_dok, v_mag, v_r.ob_TowId, 1, v_r.ob_CenaNetto, 'Z', v_r.ob_Rabat, -1,
                        (SELECT min(mr_Id) FROM dok_MagRuch WHERE mr_PozId = v_r.ob_Id), 1 + v % 2);
                    PERFORM gen.sumuj(v_mag);
                END IF;
                PERFORM gen.sumuj(v_dok);
            END IF;
        END IF;
        -- ZW: zwrot do paragonu ze sklepu
        IF v % 25 = 12 THEN
            SELECT p.*, d2.dok_Id AS pa INTO v_r FROM dok_Pozycja p JOIN dok__Dokument d2 ON d2.dok_Id = p.ob_DokHanId
            WHERE d2.dok_Typ = 21 AND d2.dok_DataWyst BETWEEN d - interval '14 days' AND d AND p.ob_DokMagId IS NOT NULL ORDER BY random() LIMIT 1;
            IF FOUND THEN
                v_dok := gen.dok(14, 0, d, 2, NULL, 3, 2, v_r.pa);
                v_mag := gen.dok(10, 1, d, 2, NULL, 3, 2, v_dok);
                PERFORM gen.poz(v_dok, v_mag, v_r.ob_TowId, 1, v_r.ob_CenaNetto, 'Z', 0, 1, (SELECT min(mr_Id) FROM dok_MagRuch WHERE mr_PozId = v_r.ob_Id), 1);
                PERFORM gen.sumuj(v_mag); PERFORM gen.sumuj(v_dok);
            END IF;
        END IF;
        -- KFZ: zwrot 2 szt. do dostawcy
        IF v % 45 = 20 THEN
            SELECT p.*, d2.dok_PlatnikId, d2.dok_Id AS fz INTO v_r FROM dok_Pozycja p JOIN dok__Dokument d2 ON d2.dok_Id = p.ob_DokHanId
            WHERE d2.dok_Typ = 1 AND d2.dok_DataWyst < d ORDER BY d2.dok_DataWyst DESC, p.ob_Id LIMIT 1;
            IF FOUND THEN
                v_dok := gen.dok(5, 0, d, 1, v_r.dok_PlatnikId, 4, 4, v_r.fz);
                v_mag := gen.dok(11, 1, d, 1, v_r.dok_PlatnikId, 4, 4, v_dok);
                PERFORM gen.poz(v_dok, v_mag, v_r.ob_TowId, 2, v_r.ob_CenaNetto, 'W', 0, -1, NULL, 2);
                PERFORM gen.sumuj(v_mag); PERFORM gen.sumuj(v_dok);
            END IF;
        END IF;
        -- co miesiąc: RW (zużycie) i PW (produkcja kompletu)
        IF extract(day FROM d) = 10 THEN
            v_dok := gen.dok(13, 0, d, 1, NULL, 4, NULL);
            PERFORM gen.poz(NULL, v_dok, 15, 10, 3.5, 'W'); PERFORM gen.poz(NULL, v_dok, 11, 2, 14, 'W');
            PERFORM gen.sumuj(v_dok);
        END IF;
        IF extract(day FROM d) = 20 THEN PERFORM gen.zakup(12, d, NULL, 1, ARRAY[17], 10); END IF;
    END LOOP;
END $$;

-- ————————————————————————— dane raportów: martwy zapas, WNT, kontrahent 21

-- kontrahent 21 z FS z 2026-06-18 (płatnik tej FS przepięty niżej na kontrahenta 1); towar 21: stan od inwentaryzacji,
-- nigdy niesprzedany (martwy zapas); faktury zakupu od dostawcy z Niemiec — rodzaj transakcji 2 (WNT)
INSERT INTO kh__Kontrahent (kh_Id, kh_Symbol, kh_IdGrupa, kh_IdOpiekun, kh_IdFormaP, kh_Cena, kh_DataDodania, kh_EMail, kh_MaxDniSp,
    kh_MaxWartKred, kh_PlatOdroczone) VALUES (21, 'NOWYBUD', 2, 1, 2, 1, '2026-06-01', 'nowybud@example.pl', 14, 5000, true);
INSERT INTO adr__Ewid (adr_Id, adr_IdObiektu, adr_TypAdresu, adr_Nazwa, adr_NazwaPelna, adr_NIP, adr_Miejscowosc, adr_Kod, adr_IdWojewodztwo, adr_IdPanstwo)
VALUES (21, 21, 1, 'Nowy Bud', 'Nowy Bud sp. z o.o.', '6761234521', 'Kraków', '30-021', 1, 1);
INSERT INTO tw__Towar (tw_Id, tw_Symbol, tw_Nazwa, tw_Rodzaj, tw_IdGrupa, tw_IdPodstDostawca, tw_IdVatSp, tw_PodstKodKresk)
VALUES (21, 'PIL-01', 'Piła ręczna (martwy zapas)', 1, 1, 19, 1, '5900000000021');
INSERT INTO tw_Cena (tc_Id, tc_IdTowar, tc_CenaNetto0, tc_CenaNetto1, tc_Marza1) VALUES (21, 21, 30, 45, 50);
DO $$
DECLARE v_fs int; v_wz int;
BEGIN
    PERFORM gen.zakup(29, '2025-06-01 09:00', NULL, 1, ARRAY[21], 12);
    v_fs := gen.dok(2, 0, '2026-06-18 12:00', 1, 21, 2, 1);
    v_wz := gen.dok(11, 1, '2026-06-18 12:00', 1, 21, 2, 1, v_fs);
    PERFORM gen.poz(v_fs, v_wz, 2, 3, 237.50, 'W');
    PERFORM gen.sumuj(v_fs); PERFORM gen.sumuj(v_wz);
END $$;
UPDATE dok__Dokument SET dok_TransakcjaId = 2 WHERE dok_Typ IN (1, 5) AND dok_PlatnikId = 17;

UPDATE dok__Dokument SET dok_PlatnikId = 1, dok_OdbiorcaId = 1 WHERE dok_PlatnikId > 20;
-- klient 5 przestaje kupować w marcu 2026 (KH-04: „utracony”): jego późniejsze dokumenty przechodzą na kontrahenta 1
UPDATE dok__Dokument SET dok_PlatnikId = 1, dok_OdbiorcaId = 1 WHERE dok_PlatnikId = 5 AND dok_DataWyst >= '2026-03-01';

-- ————————————————————————— rozrachunki i zapłaty

-- należności (39) z FS i KFS, zobowiązania (40) z FZ i KFZ — dokumenty z terminem płatności
INSERT INTO nz__Finanse (nzf_Id, nzf_Typ, nzf_Podtyp, nzf_Status, nzf_TypObiektu, nzf_IdObiektu, nzf_IdDokumentAuto, nzf_NumerPelny, nzf_Data,
    nzf_TerminPlatnosci, nzf_Wartosc, nzf_WartoscPierwotna, nzf_WartoscWaluta, nzf_IdWaluty, nzf_Kurs, nzf_Korekta)
SELECT nextval('gen.s_nzf'), CASE WHEN d.dok_Typ IN (2, 6) THEN 39 ELSE 40 END, 1, 1, 1, d.dok_PlatnikId, d.dok_Id, d.dok_NrPelny, d.dok_DataWyst,
    d.dok_PlatTermin, d.dok_WartBrutto, d.dok_WartBrutto, round(d.dok_WartBrutto / d.dok_WalutaKurs, 2), d.dok_Waluta, d.dok_WalutaKurs,
    d.dok_Typ IN (5, 6)
FROM dok__Dokument d WHERE d.dok_Typ IN (1, 2, 5, 6) AND d.dok_PlatTermin IS NOT NULL ORDER BY d.dok_Id;
-- termin zapłaty: klienci płacą wg profilu (-5 … +40 dni), Elmont nie płaci; my płacimy dostawcom w terminie, ChemBud z opóźnieniem
CREATE TABLE gen.zaplata AS
SELECT f.nzf_Id, f.nzf_TerminPlatnosci + (CASE WHEN f.nzf_Typ = 40 THEN CASE WHEN f.nzf_IdObiektu = 18 THEN 20 ELSE -1 END
        WHEN f.nzf_IdObiektu = 11 THEN 9999 ELSE (f.nzf_IdObiektu % 4) * 10 - 5 + f.nzf_Id % 11 END) * interval '1 day' AS data,
    CASE WHEN f.nzf_Id % 7 = 3 AND NOT f.nzf_Korekta THEN 0.5 ELSE 1 END AS czesc
FROM nz__Finanse f;
UPDATE gen.zaplata SET data = f.nzf_TerminPlatnosci + interval '1 day' FROM nz__Finanse f
WHERE f.nzf_Id = gen.zaplata.nzf_Id AND f.nzf_Typ = 40 AND f.nzf_TerminPlatnosci BETWEEN '2026-06-20' AND '2026-06-27';
UPDATE gen.zaplata SET czesc = 1 WHERE data > '2026-06-20';
-- dokumenty zapłaty (41: KP / wyciąg bankowy) i spłaty
CREATE TABLE gen.splata AS SELECT z.*, nextval('gen.s_nzf') AS kp, f.nzf_Wartosc * z.czesc AS kwota, f.nzf_IdObiektu, f.nzf_IdWaluty, f.nzf_Kurs
FROM gen.zaplata z JOIN nz__Finanse f ON f.nzf_Id = z.nzf_Id WHERE z.data <= '2026-06-20' AND NOT f.nzf_Korekta ORDER BY z.nzf_Id;
UPDATE nz__Finanse SET nzf_Wartosc = 0, nzf_Status = 2 WHERE nzf_Korekta;
INSERT INTO nz__Finanse (nzf_Id, nzf_Typ, nzf_Podtyp, nzf_Status, nzf_TypObiektu, nzf_IdObiektu, nzf_NumerPelny, nzf_Data, nzf_Wartosc,
    nzf_WartoscPierwotna, nzf_WartoscWaluta, nzf_IdWaluty, nzf_Kurs, nzf_Korekta)
SELECT s.kp, 41, 4, 2, 1, s.nzf_IdObiektu, CASE WHEN s.kwota < 1000 THEN 'KP ' ELSE 'WB ' END || row_number() OVER (ORDER BY s.data) || '/' || extract(year FROM s.data),
    s.data, 0, s.kwota, round(s.kwota / s.nzf_Kurs, 2), s.nzf_IdWaluty, s.nzf_Kurs, false FROM gen.splata s;
INSERT INTO nz_FinanseSplata SELECT nextval('gen.s_nzs'), s.nzf_Id, s.kp, s.data, s.kwota, round(s.kwota / s.nzf_Kurs, 2), s.nzf_IdWaluty, false, false
FROM gen.splata s;
UPDATE nz__Finanse f SET nzf_Wartosc = f.nzf_Wartosc - s.kwota, nzf_Status = CASE WHEN s.czesc = 1 THEN 2 ELSE 1 END
FROM gen.splata s WHERE s.nzf_Id = f.nzf_Id;
UPDATE nz__Finanse SET nzf_WartoscWaluta = round(nzf_Wartosc / nzf_Kurs, 2) WHERE nzf_Typ IN (39, 40);

-- ————————————————————————— stany i ceny zakupu na dziś

INSERT INTO tw_Stan (st_TowId, st_MagId, st_Stan, st_StanMin, st_StanMax)
SELECT t.tw_Id, m.mag_Id, coalesce((SELECT sum(mr_Pozostalo) FROM dok_MagRuch WHERE mr_TowId = t.tw_Id AND mr_MagId = m.mag_Id), 0),
    CASE WHEN m.mag_Id = 1 THEN coalesce(t.tw_StanMin, 0) ELSE 5 END, CASE WHEN m.mag_Id = 1 THEN coalesce(t.tw_StanMaks, 0) ELSE 40 END
FROM tw__Towar t CROSS JOIN sl_Magazyn m WHERE t.tw_Rodzaj IN (1, 8);
UPDATE tw_Stan s SET st_StanRez = r.il FROM (SELECT p.ob_TowId, sum(p.ob_Ilosc) il FROM dok_Pozycja p JOIN dok__Dokument d ON d.dok_Id = p.ob_DokHanId
    WHERE d.dok_Typ = 16 AND d.dok_Status = 7 GROUP BY p.ob_TowId) r WHERE s.st_TowId = r.ob_TowId AND s.st_MagId = 1;
UPDATE tw_Cena c SET tc_CenaNetto0 = x.cena FROM (SELECT DISTINCT ON (r.mr_TowId) r.mr_TowId, r.mr_Cena AS cena FROM dok_MagRuch r
    JOIN dok_Pozycja p ON p.ob_Id = r.mr_PozId JOIN dok__Dokument d ON d.dok_Id = p.ob_DokHanId WHERE d.dok_Typ = 1 AND r.mr_Id = r.mr_SeriaId
    ORDER BY r.mr_TowId, r.mr_Data DESC) x WHERE c.tc_IdTowar = x.mr_TowId;
DROP SCHEMA gen CASCADE;
\endif
