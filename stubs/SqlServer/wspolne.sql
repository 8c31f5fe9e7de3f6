-- Zastępuje Microsoft SQL Server na maszynach bez niego: funkcje, operatory i widoki, które
-- w każdej bazie PostgreSQL niosą postacie T-SQL po przepisaniu (Przepisywacz.cs).
-- Wczytywany do każdej bazy (także "master") przez start.sh; można wczytać ponownie.

CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS sys;
SET search_path = dbo, public;

-- ISNULL(a, b): typ wspólny; flaga bit (boolean) z liczbą 0/1
CREATE OR REPLACE FUNCTION dbo.isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION dbo.isnull(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2 <> 0)';

-- bit porównywany z 0/1 jak w T-SQL
CREATE OR REPLACE FUNCTION dbo.tsql_bit_rowne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 = ($2 <> 0)';
CREATE OR REPLACE FUNCTION dbo.tsql_bit_rowne(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $2 = ($1 <> 0)';
CREATE OR REPLACE FUNCTION dbo.tsql_bit_rozne(boolean, integer) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 <> ($2 <> 0)';
CREATE OR REPLACE FUNCTION dbo.tsql_bit_rozne(integer, boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $2 <> ($1 <> 0)';
DO $$ BEGIN
    CREATE OPERATOR dbo.= (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.tsql_bit_rowne);
    CREATE OPERATOR dbo.= (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = dbo.tsql_bit_rowne);
    CREATE OPERATOR dbo.<> (LEFTARG = boolean, RIGHTARG = integer, FUNCTION = dbo.tsql_bit_rozne);
    CREATE OPERATOR dbo.<> (LEFTARG = integer, RIGHTARG = boolean, FUNCTION = dbo.tsql_bit_rozne);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;

-- '+' na tekstach (T-SQL skleja napisy plusem); data + liczba dni
CREATE OR REPLACE FUNCTION dbo.tsql_data_plus(timestamp, numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT $1 + $2 * interval ''1 day''';
CREATE OR REPLACE FUNCTION dbo.tsql_data_minus(timestamp, numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT $1 - $2 * interval ''1 day''';
DO $$ BEGIN
    CREATE OPERATOR dbo.+ (LEFTARG = text, RIGHTARG = text, FUNCTION = textcat);
    CREATE OPERATOR dbo.+ (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = dbo.tsql_data_plus);
    CREATE OPERATOR dbo.- (LEFTARG = timestamp, RIGHTARG = numeric, FUNCTION = dbo.tsql_data_minus);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;

-- LIKE z klasami znaków [0-9], bez rozróżniania wielkości liter (collation *_CI_AS)
CREATE OR REPLACE FUNCTION dbo.tsql_wzorzec(w text) RETURNS text LANGUAGE plpgsql IMMUTABLE STRICT AS $$
DECLARE r text := '^'; c text; klasa boolean := false;
BEGIN
    FOR i IN 1 .. length(w) LOOP
        c := substr(w, i, 1);
        IF klasa THEN
            IF c = ']' THEN klasa := false; END IF;
            r := r || CASE WHEN c = '\' THEN '\\' ELSE c END;
        ELSIF c = '[' THEN klasa := true; r := r || c;
        ELSIF c = '%' THEN r := r || '.*';
        ELSIF c = '_' THEN r := r || '.';
        ELSIF strpos('.^$*+?(){}|\', c) > 0 THEN r := r || '\' || c;
        ELSE r := r || c;
        END IF;
    END LOOP;
    RETURN r || '$';
END $$;
CREATE OR REPLACE FUNCTION dbo.tsql_like(text, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT $1 ~* dbo.tsql_wzorzec($2)';
CREATE OR REPLACE FUNCTION dbo.tsql_not_like(text, text) RETURNS boolean LANGUAGE sql IMMUTABLE AS 'SELECT NOT ($1 ~* dbo.tsql_wzorzec($2))';
DO $$ BEGIN
    CREATE OPERATOR dbo.~~~ (LEFTARG = text, RIGHTARG = text, FUNCTION = dbo.tsql_like);
    CREATE OPERATOR dbo.!~~~ (LEFTARG = text, RIGHTARG = text, FUNCTION = dbo.tsql_not_like);
EXCEPTION WHEN duplicate_function THEN NULL; END $$;

-- data 0 T-SQL = 1900-01-01; liczby jako daty w DATEADD/DATEDIFF
CREATE OR REPLACE FUNCTION dbo.tsql_data(numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT timestamp ''1900-01-01'' + $1 * interval ''1 day''';

CREATE OR REPLACE FUNCTION dbo.dateadd(text, numeric, timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$
SELECT CASE $1
    WHEN 'year' THEN $3 + make_interval(years => trunc($2)::int)
    WHEN 'quarter' THEN $3 + make_interval(months => 3 * trunc($2)::int)
    WHEN 'month' THEN $3 + make_interval(months => trunc($2)::int)
    WHEN 'week' THEN $3 + make_interval(weeks => trunc($2)::int)
    WHEN 'hour' THEN $3 + make_interval(hours => trunc($2)::int)
    WHEN 'minute' THEN $3 + make_interval(mins => trunc($2)::int)
    WHEN 'second' THEN $3 + make_interval(secs => trunc($2))
    WHEN 'millisecond' THEN $3 + trunc($2) * interval '1 millisecond'
    ELSE $3 + make_interval(days => trunc($2)::int) END $$;
CREATE OR REPLACE FUNCTION dbo.dateadd(text, numeric, date) RETURNS date LANGUAGE sql IMMUTABLE AS 'SELECT dbo.dateadd($1, $2, $3::timestamp)::date';
CREATE OR REPLACE FUNCTION dbo.dateadd(text, numeric, numeric) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT dbo.dateadd($1, $2, dbo.tsql_data($3))';
CREATE OR REPLACE FUNCTION dbo.dateadd(text, numeric, text) RETURNS timestamp LANGUAGE sql IMMUTABLE AS 'SELECT dbo.dateadd($1, $2, $3::timestamp)';

-- DATEDIFF liczy przekroczone granice części (jak T-SQL), nie pełne okresy
CREATE OR REPLACE FUNCTION dbo.datediff(text, timestamp, timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
SELECT CASE $1
    WHEN 'year' THEN (extract(year FROM $3) - extract(year FROM $2))::int
    WHEN 'quarter' THEN ((extract(year FROM $3) * 4 + extract(quarter FROM $3)) - (extract(year FROM $2) * 4 + extract(quarter FROM $2)))::int
    WHEN 'month' THEN ((extract(year FROM $3) * 12 + extract(month FROM $3)) - (extract(year FROM $2) * 12 + extract(month FROM $2)))::int
    WHEN 'week' THEN ((($3::date - extract(dow FROM $3)::int) - ($2::date - extract(dow FROM $2)::int)) / 7)::int
    WHEN 'hour' THEN ((extract(epoch FROM date_trunc('hour', $3)) - extract(epoch FROM date_trunc('hour', $2))) / 3600)::int
    WHEN 'minute' THEN ((extract(epoch FROM date_trunc('minute', $3)) - extract(epoch FROM date_trunc('minute', $2))) / 60)::int
    WHEN 'second' THEN (extract(epoch FROM date_trunc('second', $3)) - extract(epoch FROM date_trunc('second', $2)))::int
    ELSE ($3::date - $2::date) END $$;
CREATE OR REPLACE FUNCTION dbo.datediff(text, numeric, timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datediff($1, dbo.tsql_data($2), $3)';
CREATE OR REPLACE FUNCTION dbo.datediff(text, timestamp, numeric) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datediff($1, $2, dbo.tsql_data($3))';
CREATE OR REPLACE FUNCTION dbo.datediff(text, numeric, numeric) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datediff($1, dbo.tsql_data($2), dbo.tsql_data($3))';
CREATE OR REPLACE FUNCTION dbo.datediff(text, text, timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datediff($1, $2::timestamp, $3)';
CREATE OR REPLACE FUNCTION dbo.datediff(text, timestamp, text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datediff($1, $2, $3::timestamp)';

-- DATEPART przy @@DATEFIRST = 7 (niedziela = 1)
CREATE OR REPLACE FUNCTION dbo.datepart(text, timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$
SELECT CASE $1
    WHEN 'weekday' THEN extract(dow FROM $2)::int + 1
    WHEN 'dayofyear' THEN extract(doy FROM $2)::int
    WHEN 'week' THEN ((extract(doy FROM $2)::int + extract(dow FROM date_trunc('year', $2))::int - 1) / 7) + 1
    WHEN 'iso_week' THEN extract(week FROM $2)::int
    WHEN 'millisecond' THEN (extract(milliseconds FROM $2)::int % 1000)
    ELSE trunc(date_part($1, $2))::int END $$;
CREATE OR REPLACE FUNCTION dbo.datepart(text, numeric) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datepart($1, dbo.tsql_data($2))';
CREATE OR REPLACE FUNCTION dbo.datename(text, timestamp) RETURNS text LANGUAGE sql IMMUTABLE AS $$
SELECT CASE $1 WHEN 'month' THEN trim(to_char($2, 'Month')) WHEN 'weekday' THEN trim(to_char($2, 'Day'))
    ELSE dbo.datepart($1, $2)::text END $$;

-- funkcje T-SQL bez odpowiednika o tej samej nazwie
CREATE OR REPLACE FUNCTION dbo.tsql_int(numeric) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT trunc($1)::int';
CREATE OR REPLACE FUNCTION dbo.tsql_int(double precision) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT trunc($1)::int';
CREATE OR REPLACE FUNCTION dbo.tsql_int(bigint) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT $1::int';
CREATE OR REPLACE FUNCTION dbo.tsql_int(integer) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT $1';
CREATE OR REPLACE FUNCTION dbo.tsql_int(boolean) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT $1::int';
CREATE OR REPLACE FUNCTION dbo.tsql_int(text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT trim($1)::int';
CREATE OR REPLACE FUNCTION dbo.tsql_int(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT dbo.datediff(''day'', 0, $1)';
CREATE OR REPLACE FUNCTION dbo.stuff(text, integer, integer, text) RETURNS text LANGUAGE sql IMMUTABLE AS $$
SELECT CASE WHEN $1 IS NULL OR $2 < 1 OR $2 > length($1) OR $3 < 0 THEN NULL
    ELSE overlay($1 PLACING COALESCE($4, '') FROM $2 FOR $3) END $$;
CREATE OR REPLACE FUNCTION dbo.len(text) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT length(rtrim($1, '' ''))';
CREATE OR REPLACE FUNCTION dbo.charindex(text, text, integer DEFAULT 1) RETURNS integer LANGUAGE sql IMMUTABLE AS
    'SELECT CASE WHEN strpos(lower(substr($2, greatest($3, 1))), lower($1)) = 0 THEN 0 ELSE strpos(lower(substr($2, greatest($3, 1))), lower($1)) + greatest($3, 1) - 1 END';
CREATE OR REPLACE FUNCTION dbo.getdate() RETURNS timestamp LANGUAGE sql STABLE AS 'SELECT localtimestamp::timestamp(3)';
CREATE OR REPLACE FUNCTION dbo.year(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(year FROM $1)::int';
CREATE OR REPLACE FUNCTION dbo.month(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(month FROM $1)::int';
CREATE OR REPLACE FUNCTION dbo.day(timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS 'SELECT extract(day FROM $1)::int';
CREATE OR REPLACE FUNCTION dbo.eomonth(timestamp, integer DEFAULT 0) RETURNS date LANGUAGE sql IMMUTABLE AS
    'SELECT (date_trunc(''month'', $1) + make_interval(months => $2 + 1) - interval ''1 day'')::date';
CREATE OR REPLACE FUNCTION dbo.space(integer) RETURNS text LANGUAGE sql IMMUTABLE AS 'SELECT repeat('' '', $1)';
CREATE OR REPLACE FUNCTION dbo.square(double precision) RETURNS double precision LANGUAGE sql IMMUTABLE AS 'SELECT $1 * $1';
CREATE OR REPLACE FUNCTION dbo.round(double precision, integer) RETURNS double precision LANGUAGE sql IMMUTABLE AS 'SELECT round($1::numeric, $2)::double precision';
CREATE OR REPLACE FUNCTION dbo.round(numeric, integer, integer) RETURNS numeric LANGUAGE sql IMMUTABLE AS
    'SELECT CASE WHEN $3 = 0 THEN round($1, $2) ELSE trunc($1, $2) END';

-- właściwości bazy (sys.extended_properties, class = 0) i lista baz (master..sysdatabases)
CREATE TABLE IF NOT EXISTS sys.extended_properties (
    class smallint NOT NULL DEFAULT 0, class_desc varchar(60) NOT NULL DEFAULT 'DATABASE',
    major_id integer NOT NULL DEFAULT 0, minor_id integer NOT NULL DEFAULT 0,
    name varchar(128) NOT NULL, value text);
CREATE OR REPLACE VIEW dbo.sysdatabases AS
SELECT d.datname::text AS name, d.oid::int AS dbid, timestamp '2025-01-02' AS crdate
FROM pg_database d WHERE NOT d.datistemplate AND d.datname <> 'postgres'
UNION ALL
-- bazy systemowe i innych programów: tylko nazwy (ListaPodmiotow je pomija)
SELECT n, 1000 + o::int, timestamp '2025-01-02'
FROM unnest(ARRAY['tempdb', 'model', 'msdb', 'InsERT_Launcher', 'Nexo_Demo', 'eLinker_Demo']) WITH ORDINALITY AS x(n, o);
