-- Stand-in for SQL Server (host): what PostgreSQL needs to run the library's rewritten T-SQL - SQL Server's
-- functions and operators that PostgreSQL lacks, bit columns compared with 0 and 1, and the stand-in's own tables.
-- Run by the stand-in at each start; PostgreSQL text, not T-SQL.
CREATE EXTENSION IF NOT EXISTS pgcrypto;
UPDATE pg_cast SET castcontext = 'i' WHERE castsource = 'integer'::regtype AND casttarget = 'boolean'::regtype;
CREATE TABLE IF NOT EXISTS tsql_procedures (name text PRIMARY KEY, parameters text, body text);
CREATE TABLE IF NOT EXISTS tsql_names (lower text PRIMARY KEY, name text);

-- getdate() is a datetime: a multiple of 1/300 second (the one before, never later than the clock), the same for the
-- whole statement.
CREATE OR REPLACE FUNCTION tsql_getdate() RETURNS timestamp LANGUAGE sql STABLE AS
$$ SELECT (to_timestamp(floor(extract(epoch FROM statement_timestamp()) * 300) / 300))::timestamp $$;
CREATE OR REPLACE FUNCTION tsql_getutcdate() RETURNS timestamp LANGUAGE sql STABLE AS
$$ SELECT to_timestamp(floor(extract(epoch FROM statement_timestamp()) * 300) / 300) AT TIME ZONE 'UTC' $$;
-- @@identity and scope_identity(): the last identity value this connection made.
CREATE OR REPLACE FUNCTION tsql_identity() RETURNS numeric LANGUAGE plpgsql VOLATILE AS
$$ BEGIN RETURN lastval(); EXCEPTION WHEN others THEN RETURN NULL; END $$;

CREATE OR REPLACE FUNCTION tsql_len(s text) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT length(rtrim(s, ' ')) $$;
CREATE OR REPLACE FUNCTION stuff(s text, start integer, n integer, r text) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN start < 1 OR start > length(s) THEN NULL ELSE overlay(s PLACING coalesce(r, '') FROM start FOR n) END $$;
CREATE OR REPLACE FUNCTION replicate(s text, n integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT repeat(s, n) $$;
CREATE OR REPLACE FUNCTION space(n integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT repeat(' ', n) $$;
CREATE OR REPLACE FUNCTION charindex(find text, s text, start integer DEFAULT 1) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN strpos(substr(s, greatest(start, 1)), find) = 0 THEN 0 ELSE strpos(substr(s, greatest(start, 1)), find) + greatest(start, 1) - 1 END $$;
CREATE OR REPLACE FUNCTION round(x double precision, n integer) RETURNS double precision LANGUAGE sql IMMUTABLE AS $$ SELECT round(x::numeric, n)::double precision $$;
CREATE OR REPLACE FUNCTION round(x numeric, n integer, truncate integer) RETURNS numeric LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN truncate <> 0 THEN trunc(x, n) ELSE round(x, n) END $$;
CREATE OR REPLACE FUNCTION year(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT extract(year FROM d)::integer $$;
CREATE OR REPLACE FUNCTION month(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT extract(month FROM d)::integer $$;
CREATE OR REPLACE FUNCTION day(d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT extract(day FROM d)::integer $$;

-- sum of int columns: PostgreSQL's bigint becomes SQL Server's int; other sums stay as they are.
CREATE OR REPLACE FUNCTION tsql_sum(x bigint) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT x::integer $$;
CREATE OR REPLACE FUNCTION tsql_sum(x anyelement) RETURNS anyelement LANGUAGE sql IMMUTABLE AS $$ SELECT x $$;
-- isnull(x, y) is coalesce with y converted to x's type: a number to text when x is text.
CREATE OR REPLACE FUNCTION tsql_isnull(x anycompatible, y anycompatible) RETURNS anycompatible LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(x, y) $$;
CREATE OR REPLACE FUNCTION tsql_isnull(x text, y bigint) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(x, y::text) $$;
-- isnull(x, ''): '' converted to x's type, as SQL Server does (a date becomes 1900-01-01, a number 0).
CREATE OR REPLACE FUNCTION tsql_isnull_empty(x text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(x, '') $$;
CREATE OR REPLACE FUNCTION tsql_isnull_empty(x timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(x, timestamp '1900-01-01') $$;
CREATE OR REPLACE FUNCTION tsql_isnull_empty(x integer) RETURNS integer LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(x, 0) $$;
CREATE OR REPLACE FUNCTION tsql_isnull_empty(x bigint) RETURNS bigint LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(x, 0) $$;
CREATE OR REPLACE FUNCTION tsql_isnull_empty(x boolean) RETURNS boolean LANGUAGE sql IMMUTABLE AS $$ SELECT coalesce(x, false) $$;

-- dateadd, datediff, datepart, datename with SQL Server's date parts (the rewriter quotes the part).
CREATE OR REPLACE FUNCTION dateadd(part text, n double precision, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE lower(part)
    WHEN 'year' THEN d + make_interval(years => trunc(n)::integer) WHEN 'yy' THEN d + make_interval(years => trunc(n)::integer) WHEN 'yyyy' THEN d + make_interval(years => trunc(n)::integer)
    WHEN 'quarter' THEN d + make_interval(months => 3 * trunc(n)::integer) WHEN 'qq' THEN d + make_interval(months => 3 * trunc(n)::integer) WHEN 'q' THEN d + make_interval(months => 3 * trunc(n)::integer)
    WHEN 'month' THEN d + make_interval(months => trunc(n)::integer) WHEN 'mm' THEN d + make_interval(months => trunc(n)::integer) WHEN 'm' THEN d + make_interval(months => trunc(n)::integer)
    WHEN 'week' THEN d + make_interval(weeks => trunc(n)::integer) WHEN 'wk' THEN d + make_interval(weeks => trunc(n)::integer) WHEN 'ww' THEN d + make_interval(weeks => trunc(n)::integer)
    WHEN 'hour' THEN d + trunc(n) * interval '1 hour' WHEN 'hh' THEN d + trunc(n) * interval '1 hour'
    WHEN 'minute' THEN d + trunc(n) * interval '1 minute' WHEN 'mi' THEN d + trunc(n) * interval '1 minute' WHEN 'n' THEN d + trunc(n) * interval '1 minute'
    WHEN 'second' THEN d + trunc(n) * interval '1 second' WHEN 'ss' THEN d + trunc(n) * interval '1 second' WHEN 's' THEN d + trunc(n) * interval '1 second'
    WHEN 'millisecond' THEN d + trunc(n) * interval '1 millisecond' WHEN 'ms' THEN d + trunc(n) * interval '1 millisecond'
    ELSE d + make_interval(days => trunc(n)::integer) END $$;
CREATE OR REPLACE FUNCTION dateadd(part text, n double precision, d integer) RETURNS timestamp LANGUAGE sql IMMUTABLE AS
$$ SELECT dateadd(part, n, timestamp '1900-01-01' + d * interval '1 day') $$;
CREATE OR REPLACE FUNCTION dateadd(part text, n double precision, d text) RETURNS timestamp LANGUAGE sql IMMUTABLE AS
$$ SELECT dateadd(part, n, d::timestamp) $$;
CREATE OR REPLACE FUNCTION datediff(part text, a timestamp, b timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT (CASE
    WHEN lower(part) IN ('year', 'yy', 'yyyy') THEN extract(year FROM b) - extract(year FROM a)
    WHEN lower(part) IN ('quarter', 'qq', 'q') THEN (extract(year FROM b) * 4 + extract(quarter FROM b)) - (extract(year FROM a) * 4 + extract(quarter FROM a))
    WHEN lower(part) IN ('month', 'mm', 'm') THEN (extract(year FROM b) * 12 + extract(month FROM b)) - (extract(year FROM a) * 12 + extract(month FROM a))
    WHEN lower(part) IN ('week', 'wk', 'ww') THEN ((b::date - extract(dow FROM b)::integer) - (a::date - extract(dow FROM a)::integer)) / 7
    WHEN lower(part) IN ('hour', 'hh') THEN (extract(epoch FROM date_trunc('hour', b)) - extract(epoch FROM date_trunc('hour', a))) / 3600
    WHEN lower(part) IN ('minute', 'mi', 'n') THEN (extract(epoch FROM date_trunc('minute', b)) - extract(epoch FROM date_trunc('minute', a))) / 60
    WHEN lower(part) IN ('second', 'ss', 's') THEN extract(epoch FROM date_trunc('second', b)) - extract(epoch FROM date_trunc('second', a))
    WHEN lower(part) IN ('millisecond', 'ms') THEN (extract(epoch FROM date_trunc('milliseconds', b)) - extract(epoch FROM date_trunc('milliseconds', a))) * 1000
    ELSE b::date - a::date END)::integer $$;
CREATE OR REPLACE FUNCTION datepart(part text, d timestamp) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT (CASE
    WHEN lower(part) IN ('year', 'yy', 'yyyy') THEN extract(year FROM d)
    WHEN lower(part) IN ('quarter', 'qq', 'q') THEN extract(quarter FROM d)
    WHEN lower(part) IN ('month', 'mm', 'm') THEN extract(month FROM d)
    WHEN lower(part) IN ('dayofyear', 'dy', 'y') THEN extract(doy FROM d)
    WHEN lower(part) IN ('week', 'wk', 'ww') THEN floor((extract(doy FROM d) + extract(dow FROM date_trunc('year', d)) - 1) / 7) + 1
    WHEN lower(part) IN ('weekday', 'dw') THEN extract(dow FROM d) + 1
    WHEN lower(part) IN ('hour', 'hh') THEN extract(hour FROM d)
    WHEN lower(part) IN ('minute', 'mi', 'n') THEN extract(minute FROM d)
    WHEN lower(part) IN ('second', 'ss', 's') THEN floor(extract(second FROM d))
    WHEN lower(part) IN ('millisecond', 'ms') THEN floor(extract(milliseconds FROM d)) - floor(extract(second FROM d)) * 1000
    ELSE extract(day FROM d) END)::integer $$;
CREATE OR REPLACE FUNCTION datename(part text, d timestamp) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN lower(part) IN ('month', 'mm', 'm') THEN to_char(d, 'FMMonth') WHEN lower(part) IN ('weekday', 'dw') THEN to_char(d, 'FMDay')
    ELSE datepart(part, d)::text END $$;

-- convert(<text type>, value[, style]) and cast(value as <text type>), with SQL Server's date styles.
CREATE OR REPLACE FUNCTION tsql_str(d timestamp, style integer) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE coalesce(style, 0)
    WHEN 101 THEN to_char(d, 'MM/DD/YYYY') WHEN 1 THEN to_char(d, 'MM/DD/YY')
    WHEN 103 THEN to_char(d, 'DD/MM/YYYY') WHEN 3 THEN to_char(d, 'DD/MM/YY')
    WHEN 104 THEN to_char(d, 'DD.MM.YYYY') WHEN 105 THEN to_char(d, 'DD-MM-YYYY')
    WHEN 106 THEN to_char(d, 'DD Mon YYYY') WHEN 107 THEN to_char(d, 'Mon DD, YYYY')
    WHEN 108 THEN to_char(d, 'HH24:MI:SS') WHEN 110 THEN to_char(d, 'MM-DD-YYYY')
    WHEN 111 THEN to_char(d, 'YYYY/MM/DD') WHEN 112 THEN to_char(d, 'YYYYMMDD')
    WHEN 120 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS') WHEN 20 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS')
    WHEN 121 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS.MS') WHEN 21 THEN to_char(d, 'YYYY-MM-DD HH24:MI:SS.MS')
    WHEN 23 THEN to_char(d, 'YYYY-MM-DD') WHEN 126 THEN to_char(d, 'YYYY-MM-DD"T"HH24:MI:SS.MS')
    ELSE to_char(d, 'Mon ') || lpad(extract(day FROM d)::text, 2) || to_char(d, ' YYYY ') || lpad(to_char(d, 'FMHH12'), 2) || to_char(d, ':MIAM') END $$;
CREATE OR REPLACE FUNCTION tsql_str(d date, style integer) RETURNS text LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN coalesce(style, 0) = 0 THEN to_char(d, 'YYYY-MM-DD') ELSE tsql_str(d::timestamp, style) END $$;
CREATE OR REPLACE FUNCTION tsql_str(b bytea, style integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT convert_from(b, 'UTF8') $$;
CREATE OR REPLACE FUNCTION tsql_str(s text, style integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT s $$;
CREATE OR REPLACE FUNCTION tsql_str(b boolean, style integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT CASE WHEN b THEN '1' WHEN NOT b THEN '0' END $$;
CREATE OR REPLACE FUNCTION tsql_str(x anyelement, style integer) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT x::text $$;
CREATE OR REPLACE FUNCTION tsql_try_bigint(x anyelement) RETURNS bigint LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN x::text ~ '^\s*[-+]?[0-9]{1,18}\s*$' THEN x::text::bigint END $$;
CREATE OR REPLACE FUNCTION tsql_try_integer(x anyelement) RETURNS integer LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN x::text ~ '^\s*[-+]?[0-9]{1,9}\s*$' THEN x::text::integer END $$;
CREATE OR REPLACE FUNCTION tsql_try_numeric(x anyelement) RETURNS numeric LANGUAGE sql IMMUTABLE AS
$$ SELECT CASE WHEN x::text ~ '^\s*[-+]?([0-9]+\.?[0-9]*|\.[0-9]+)\s*$' THEN x::text::numeric END $$;

-- hashbytes of an nvarchar hashes its UTF-16 bytes; encryptbypassphrase / decryptbypassphrase with pgcrypto
-- (a wrong passphrase decrypts to NULL).
CREATE OR REPLACE FUNCTION tsql_ucs2(s text) RETURNS bytea LANGUAGE plpgsql IMMUTABLE AS
$$ DECLARE r bytea := ''; c integer;
BEGIN
    IF s IS NULL THEN RETURN NULL; END IF;
    FOR i IN 1..length(s) LOOP
        c := ascii(substr(s, i, 1));
        r := r || set_byte(set_byte('\x0000'::bytea, 0, c & 255), 1, (c >> 8) & 255);
    END LOOP;
    RETURN r;
END $$;
CREATE OR REPLACE FUNCTION hashbytes(algorithm text, value bytea) RETURNS bytea LANGUAGE sql IMMUTABLE AS
$$ SELECT digest(value, CASE upper(algorithm) WHEN 'SHA2_256' THEN 'sha256' WHEN 'SHA2_512' THEN 'sha512' WHEN 'SHA1' THEN 'sha1' WHEN 'SHA' THEN 'sha1' ELSE lower(algorithm) END) $$;
CREATE OR REPLACE FUNCTION hashbytes(algorithm text, value text) RETURNS bytea LANGUAGE sql IMMUTABLE AS $$ SELECT hashbytes(algorithm, tsql_ucs2(value)) $$;
CREATE OR REPLACE FUNCTION encryptbypassphrase(passphrase text, value bytea) RETURNS bytea LANGUAGE sql VOLATILE AS
$$ SELECT pgp_sym_encrypt_bytea(value, passphrase) $$;
CREATE OR REPLACE FUNCTION encryptbypassphrase(passphrase text, value text) RETURNS bytea LANGUAGE sql VOLATILE AS
$$ SELECT pgp_sym_encrypt_bytea(convert_to(value, 'UTF8'), passphrase) $$;
CREATE OR REPLACE FUNCTION decryptbypassphrase(passphrase text, value bytea) RETURNS bytea LANGUAGE plpgsql IMMUTABLE AS
$$ BEGIN RETURN pgp_sym_decrypt_bytea(value, passphrase); EXCEPTION WHEN others THEN RETURN NULL; END $$;

-- + on strings, and a datetime plus or minus a number of days.
CREATE OR REPLACE FUNCTION tsql_concat(a text, b text) RETURNS text LANGUAGE sql IMMUTABLE AS $$ SELECT a || b $$;
CREATE OR REPLACE FUNCTION tsql_add_days(d timestamp, n double precision) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT d + n * interval '1 day' $$;
CREATE OR REPLACE FUNCTION tsql_add_days(n double precision, d timestamp) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT d + n * interval '1 day' $$;
CREATE OR REPLACE FUNCTION tsql_subtract_days(d timestamp, n double precision) RETURNS timestamp LANGUAGE sql IMMUTABLE AS $$ SELECT d - n * interval '1 day' $$;
DROP OPERATOR IF EXISTS + (text, text);
CREATE OPERATOR + (LEFTARG = text, RIGHTARG = text, FUNCTION = tsql_concat);
DROP OPERATOR IF EXISTS + (timestamp, double precision);
CREATE OPERATOR + (LEFTARG = timestamp, RIGHTARG = double precision, FUNCTION = tsql_add_days);
DROP OPERATOR IF EXISTS + (double precision, timestamp);
CREATE OPERATOR + (LEFTARG = double precision, RIGHTARG = timestamp, FUNCTION = tsql_add_days);
DROP OPERATOR IF EXISTS - (timestamp, double precision);
CREATE OPERATOR - (LEFTARG = timestamp, RIGHTARG = double precision, FUNCTION = tsql_subtract_days);
