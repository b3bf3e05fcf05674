#!/usr/bin/env bash
# Starts the web application on 127.0.0.1: installs what is missing (Debian packages), builds,
# lays out the install folder run/ (run/www = the web root 003_OBTAVELWeb/www, its bin/ holding
# the assemblies; run/Data = the data directory, filled from 003_OBTAVELWeb/Data), starts
# MariaDB (database and user), writes the settings and makes the tables and first rows through
# the code's own classes (build/WebSetup), then starts fastcgi-mono-server4 behind nginx, then
# the engine (008_PrintSuperVisor), and prints the address. Stop it with build/web-stop.sh.
# Usage: bash build/web-start.sh            (WEB_PORT, FCGI_PORT, DB_NAME, DB_USER, DB_PASS may be set)
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)
run="$root/run"
www="$root/003_OBTAVELWeb/www"
WEB_PORT=${WEB_PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
DB_NAME=${DB_NAME:-psv}
DB_USER=${DB_USER:-psv}
DB_PASS=${DB_PASS:-psv}
sock=/run/mysqld/mysqld.sock

# 1. What is missing
need=()
command -v mono >/dev/null || need+=(mono-complete)
command -v nginx >/dev/null || need+=(nginx-light)
command -v fastcgi-mono-server4 >/dev/null || need+=(mono-fastcgi-server4)
command -v mariadbd >/dev/null || need+=(mariadb-server)
command -v odbcinst >/dev/null || need+=(unixodbc)
[ -e /usr/lib/x86_64-linux-gnu/odbc/libmaodbc.so ] || dpkg -s odbc-mariadb >/dev/null 2>&1 || need+=(odbc-mariadb)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
grep -q '^\[MariaDB Unicode\]' /etc/odbcinst.ini || { echo "ODBC driver 'MariaDB Unicode' missing in /etc/odbcinst.ini"; exit 1; }

# 2. Build (the web assembly lands in 003_OBTAVELWeb/www/bin) and the settings step
export MONO_IOMAP=all
dotnet build PrintFleet.sln -nologo -v:q -clp:NoSummary
dotnet build build/WebSetup/WebSetup.csproj -nologo -v:q -clp:NoSummary

# 3. Install folder: www = the web root, Data = the data directory
mkdir -p "$run/Data" "$run/Data/Agent4sLog" "$run/tmp" "$run/nginx" "$run/reports/supplies" "$www/calimg" "$www/upload"   # the agent page's logs, the service's supply logs, the calendar's pictures, uploads to print
ln -sfn "$www" "$run/www"
ln -sfn "$root/003_OBTAVELWeb/ModelX" "$run/ModelX"   # the device forms (ModelX\Apps)
ln -sfn ModelX "$run/modelx"   # named both ways too; its device templates' folder: none yet
mkdir -p "$root/003_OBTAVELWeb/ModelX/Devices/MB4x0"
ln -sfn Data "$run/data"   # the code names the data directory both ways (\Data\, \data\DataDict.xml)
# what the pages save in the data directory (config.xml, Translate's Strings<n>.xml, Drivers'
# drivers.xml, the supplies lists) is kept: such a file comes from 003_OBTAVELWeb/Data only when
# missing; the others also when the shipped one is newer (a build or checkout changed it)
(cd "$root/003_OBTAVELWeb/Data" && find . -type f) | while read -r f; do
  case "${f##*/}" in config.xml|Strings*.xml|drivers.xml|supplies*.xml) [ -e "$run/Data/$f" ] && continue ;; esac
  mkdir -p "$(dirname "$run/Data/$f")" && cp -u "$root/003_OBTAVELWeb/Data/$f" "$run/Data/$f"
done
mkdir -p "$run/Data/printing" "$run/backup"   # FilePrint's uploads; the archives of printers deleted from the database

# 4. MariaDB: started unless it already answers; database and user
if ! mariadb-admin --socket="$sock" ping >/dev/null 2>&1; then
  mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
  [ -d /var/lib/mysql/mysql ] || mariadb-install-db --user=mysql --datadir=/var/lib/mysql >/dev/null
  # the code names its tables in any case ([Config], [config]), leaves columns out of inserts
  # and writes a space between a function and its bracket (COUNT ( * ))
  setsid sh -c 'echo $$ > "$1"; exec mariadbd --user=mysql --socket="$2" --bind-address=127.0.0.1 \
    --lower-case-table-names=1 --sql-mode=IGNORE_SPACE' sh "$run/mariadb.pid" "$sock" >"$run/mariadb.log" 2>&1 < /dev/null &
  for _ in $(seq 60); do mariadb-admin --socket="$sock" ping >/dev/null 2>&1 && break; sleep 0.5; done
fi
if [ "$(mariadb --socket="$sock" -u root -N -e 'SELECT @@lower_case_table_names')" != 1 ]; then
  echo "MariaDB runs without lower_case_table_names=1: stop it, then start again"; exit 1
fi
mariadb --socket="$sock" -u root -e "SET GLOBAL sql_mode='IGNORE_SPACE'"
mariadb --socket="$sock" -u root <<SQL
CREATE DATABASE IF NOT EXISTS \`$DB_NAME\` CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS '$DB_USER'@'localhost' IDENTIFIED BY '$DB_PASS';
GRANT ALL PRIVILEGES ON \`$DB_NAME\`.* TO '$DB_USER'@'localhost';
SQL

# 5. Settings (registry values through PsvConfig), tables (DbSchemaUpdator with Psv4Schema) and
#    first rows. The socket path holds "mysql", by which ObtavelDatabase.GetDbType sees MySql.
conn="Driver={MariaDB Unicode};Socket=$sock;database=$DB_NAME;User=$DB_USER;Password=$DB_PASS;Option=2;"
mono build/WebSetup/bin/WebSetup.exe "$run" "$conn"

# 6. fastcgi-mono-server4 with the web root, nginx in front of it
if [ -f "$run/fastcgi.pid" ] && kill -0 "$(cat "$run/fastcgi.pid")" 2>/dev/null; then
  pid=$(cat "$run/fastcgi.pid"); kill "$pid"; while kill -0 "$pid" 2>/dev/null; do sleep 0.5; done
fi
(cd "$run" && MONO_IOMAP=all setsid sh -c 'echo $$ > fastcgi.pid; exec fastcgi-mono-server4 "$@"' sh \
  /applications=/:"$run/www" /socket=tcp:127.0.0.1:"$FCGI_PORT" /logfile="$run/fastcgi.log" \
  /loglevels=Standard &) >"$run/fastcgi.out" 2>&1 < /dev/null
cat > "$run/nginx/nginx.conf" <<CONF
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
  access_log $run/nginx/access.log;
  client_body_temp_path $run/nginx/body;
  fastcgi_temp_path $run/nginx/fastcgi;
  proxy_temp_path $run/nginx/proxy;
  client_max_body_size 50m;
  include /etc/nginx/mime.types;
  server {
    listen 127.0.0.1:$WEB_PORT;
    root $run/www;
    # the code names a page in any case (Intro.aspx, intro.aspx), as IIS serves it: each page's
    # address in any case leads to its file (ASP.NET under Mono finds only the exact name)
$(cd "$www" && for f in *.aspx *.asmx; do echo "    rewrite \"(?i)^/${f//./\\.}\$\" /$f last;"; done)
    location / {
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF
if [ -f "$run/nginx/nginx.pid" ] && kill -0 "$(cat "$run/nginx/nginx.pid")" 2>/dev/null; then
  nginx -c "$run/nginx/nginx.conf" -s reload
else
  nginx -c "$run/nginx/nginx.conf"
fi

# 7. Wait for the first page (the first request compiles the markup)
url="http://127.0.0.1:$WEB_PORT/"
for _ in $(seq 60); do
  code=$(curl -s -o /dev/null -w '%{http_code}' "${url}LoginForm.aspx" || true)
  [ "$code" = 200 ] && break; sleep 1
done
if [ "$code" != 200 ]; then
  echo "The login page answers $code: see run/fastcgi.log, run/Data/PSVWebLog.txt"; exit 1
fi

# 8. The engine (IPC port PSVEngine, the periodic work) after the web application, logging to
#    run/engine.log besides its PSVEngineLog.txt in the data directory; first its settings: the
#    web application's address and its program as the service manager (stand-in) knows it
engine="$root/008_PrintSuperVisor/bin/Debug/net48/PrintSuperVisor.exe"
mono build/WebSetup/bin/WebSetup.exe --engine "${url%/}" "$engine"
if [ -f "$run/engine.pid" ] && kill -0 "$(cat "$run/engine.pid")" 2>/dev/null; then
  pid=$(cat "$run/engine.pid"); kill "$pid"; while kill -0 "$pid" 2>/dev/null; do sleep 0.5; done
fi
(cd "$run" && MONO_IOMAP=all setsid sh -c 'echo $$ > engine.pid; exec mono "$1"' sh "$engine" &) \
  >"$run/engine.log" 2>&1 < /dev/null
echo "Web application: ${url}  (log in at ${url}LoginForm.aspx)"

# 9. The agent (009_PSVAgent4s, IPC port PSVAgent4s), posting to the web application: its own
#    database beside the web's (its Printer, DirUser and Config tables would clash), its settings
#    (Mono's registry), SpConfig.xml and print files (Print/) in run/, its log in
#    run/Data/PSVAgent4sLog.txt; the first start puts its print listener at AGENT_ADDRESS:9100.
#    The Windows event log of printed jobs that it reads is Mono's local one.
AGENT_ADDRESS=${AGENT_ADDRESS:-127.0.0.2}
mariadb --socket="$sock" -u root <<SQL
CREATE DATABASE IF NOT EXISTS \`${DB_NAME}_agent\` CHARACTER SET utf8mb4;
GRANT ALL PRIVILEGES ON \`${DB_NAME}_agent\`.* TO '$DB_USER'@'localhost';
SQL
if [ -f "$run/agent.pid" ] && kill -0 "$(cat "$run/agent.pid")" 2>/dev/null; then
  pid=$(cat "$run/agent.pid"); kill "$pid"; while kill -0 "$pid" 2>/dev/null; do sleep 0.5; done
fi
log="$run/Data/PSVAgent4sLog.txt"
since=$(date '+%Y-%m-%d %H:%M:%S')
(cd "$run" && MONO_EVENTLOG_TYPE=local:"$run/eventlog" setsid sh -c 'echo $$ > agent.pid; exec mono "$@"' sh \
  "$root/009_PSVAgent4s/bin/Debug/net48/PSVAgent4s.exe" "$run" "${url%/}" \
  "${conn/database=$DB_NAME;/database=${DB_NAME}_agent;}" "$AGENT_ADDRESS" &) >"$run/agent.out" 2>&1 < /dev/null
started() { awk -v t="$since" 'substr($0, 1, 19) >= t && /PSVAgent4s started/ { f = 1 } END { exit !f }' "$log" 2>/dev/null; }
for _ in $(seq 60); do started && break; sleep 1; done
if started; then
  echo "Agent PSVAgent4s: print listener in run/SpConfig.xml, log $log"
else
  echo "The agent did not start (the web application runs): see run/agent.out, $log"
fi
