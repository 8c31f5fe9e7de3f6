#!/usr/bin/env bash
# Zastępuje Microsoft SQL Server na maszynach bez niego: instaluje i uruchamia PostgreSQL,
# wczytuje tabele ERP i dane przykładowe, buduje i uruchamia w tle nasłuch TDS na 127.0.0.1.
# Można wołać wielokrotnie: dane wczytuje ponownie, gdy zmieniły się skrypty (albo BI_SQL_PRZELADUJ=1),
# nasłuch uruchamia ponownie, gdy zmienił się program. Dziennik: /tmp/bi-sql-zastepczy/nasluch.log
set -euo pipefail
KAT="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
ROB=/tmp/bi-sql-zastepczy
mkdir -p "$ROB"
while IFS='=' read -r k v; do
    [[ -z "$k" || "$k" == \#* ]] && continue
    [[ -z "${!k:-}" ]] && export "$k=$v"
done < "$KAT/ustawienia.env"

# PostgreSQL (pakiet Debiana)
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
WER=$(ls /usr/lib/postgresql | sort -V | tail -1)
pg_lsclusters -h | awk -v w="$WER" '$1==w && $2=="main"' | grep -q . || pg_createcluster "$WER" main >/dev/null
pg_lsclusters -h | awk -v w="$WER" '$1==w && $2=="main" {print $4}' | grep -q online || pg_ctlcluster "$WER" main start
export BI_PG_PORT=$(pg_lsclusters -h | awk -v w="$WER" '$1==w && $2=="main" {print $3}')
export PGOPTIONS="-c client_min_messages=warning"
PSQL=(runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 -p "$BI_PG_PORT")
"${PSQL[@]}" -d postgres -c "DO \$\$ BEGIN
  IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '$BI_SQL_UZYTKOWNIK') THEN CREATE ROLE \"$BI_SQL_UZYTKOWNIK\" LOGIN SUPERUSER; END IF;
  ALTER ROLE \"$BI_SQL_UZYTKOWNIK\" PASSWORD '$BI_SQL_HASLO'; END \$\$;"

# bazy: master (tylko obiekty pomocnicze), dwie firmy i baza, która nie jest firmą
SKRYPTY=$(cat "$KAT/wspolne.sql" "$KAT/schemat.sql" "$KAT/dane.sql" | md5sum | cut -d' ' -f1)
if [[ "${BI_SQL_PRZELADUJ:-}" == 1 || "$(cat "$ROB/dane.md5" 2>/dev/null)" != "$SKRYPTY" ]]; then
    for baza in master BI_Demo BI_Druga BI_Inna; do
        "${PSQL[@]}" -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$baza'" | grep -q 1 ||
            "${PSQL[@]}" -d postgres -c "CREATE DATABASE \"$baza\" TEMPLATE template0 ENCODING 'UTF8' LOCALE 'C.UTF-8' LOCALE_PROVIDER icu ICU_LOCALE 'pl-PL'"
        "${PSQL[@]}" -d postgres -c "ALTER DATABASE \"$baza\" SET search_path = dbo, public"
        "${PSQL[@]}" -d "$baza" -f "$KAT/wspolne.sql"
    done
    for para in BI_Demo:1 BI_Druga:2 BI_Inna:0; do
        "${PSQL[@]}" -d "${para%%:*}" -f "$KAT/schemat.sql"
        "${PSQL[@]}" -d "${para%%:*}" -v firma="${para##*:}" -f "$KAT/dane.sql"
    done
    echo "$SKRYPTY" > "$ROB/dane.md5"
fi

# nasłuch TDS
dotnet build "$KAT/SqlServerZastepczy.csproj" -c Release -o "$ROB/bin" -nologo -v q >"$ROB/build.log" 2>&1 || { cat "$ROB/build.log"; exit 1; }
PROGRAM=$(md5sum "$ROB/bin/SqlServerZastepczy.dll" | cut -d' ' -f1)
PID=$(cat "$ROB/nasluch.pid" 2>/dev/null || true)
if [[ -n "$PID" ]] && kill -0 "$PID" 2>/dev/null && [[ "$(cat "$ROB/program.md5" 2>/dev/null)" == "$PROGRAM|$BI_SQL_PORT" ]]; then
    :
else
    [[ -n "$PID" ]] && kill "$PID" 2>/dev/null && sleep 1 || true
    rm -f "$ROB/nasluch.pid"
    # Przekierowanie całej podpowłoki: nic nie trzyma otwartego wyjścia wołającego (np. potoku CI).
    (cd "$KAT" && BI_SQL_PID="$ROB/nasluch.pid" exec setsid nohup dotnet "$ROB/bin/SqlServerZastepczy.dll") >>"$ROB/nasluch.log" 2>&1 < /dev/null &
    echo "$PROGRAM|$BI_SQL_PORT" > "$ROB/program.md5"
fi
for i in $(seq 1 60); do
    [[ -s "$ROB/nasluch.pid" ]] && (exec 3<>"/dev/tcp/127.0.0.1/$BI_SQL_PORT") 2>/dev/null && { echo "Serwer SQL (zastępczy): 127.0.0.1,$BI_SQL_PORT, użytkownik $BI_SQL_UZYTKOWNIK"; exit 0; }
    sleep 1
done
echo "Nasłuch nie ruszył — zob. $ROB/nasluch.log" >&2
exit 1
