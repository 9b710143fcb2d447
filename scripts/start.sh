#!/usr/bin/env bash
# Builds the back end and serves it on http://127.0.0.1:8080/: MariaDB (127.0.0.1:3307, data in .run/db),
# Mono's ASP.NET FastCGI server (127.0.0.1:9100) and nginx in front of it.
#   scripts/start.sh                  serve until interrupted, then stop everything
#   scripts/start.sh --fresh CMD ...  start on a new database, run CMD, stop everything, exit with CMD's code
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
run=$root/.run
fresh=0
if [ "${1:-}" = "--fresh" ]; then fresh=1; shift; fi

dotnet build "$root/src" -nologo -v q
mkdir -p "$root/web/Affix/file" "$run/nginx"

pids=()
stop() { for p in "${pids[@]}"; do kill "$p" 2>/dev/null || true; done; wait 2>/dev/null || true; }
trap stop EXIT
trap 'exit 130' INT TERM

db_opts=(--no-defaults --datadir="$run/db" --user=root --lower-case-table-names=1)
if [ $fresh = 1 ]; then rm -rf "$run/db"; fi
new_db=0
if [ ! -d "$run/db/mysql" ]; then
  mariadb-install-db "${db_opts[@]}" --auth-root-authentication-method=normal >"$run/db-install.log" 2>&1
  new_db=1
fi
mariadbd "${db_opts[@]}" --socket="$run/mysqld.sock" --bind-address=127.0.0.1 --port=3307 \
  --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci --log-bin-trust-function-creators=1 \
  --pid-file="$run/mysqld.pid" --log-error="$run/mysqld.err" &
pids+=($!)
sql() { mariadb --no-defaults --socket="$run/mysqld.sock" -uroot --default-character-set=utf8mb4 "$@"; }
for _ in $(seq 60); do sql -e 'select 1' >/dev/null 2>&1 && break; sleep 1; done
if [ $new_db = 1 ]; then
  sql -e "create database callano character set utf8mb4 collate utf8mb4_general_ci;
          create user callano@'127.0.0.1' identified by 'callano'; grant all on callano.* to callano@'127.0.0.1';"
  sql callano < "$root/db/schema.sql"
fi

fastcgi-mono-server4 /applications=/:"$root/web" /socket=tcp:127.0.0.1:9100 >"$run/fastcgi.log" 2>&1 &
pids+=($!)

cat >"$run/nginx.conf" <<CONF
daemon off;
user root;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events {}
http {
  access_log off;
  client_max_body_size 64m;
  client_body_temp_path $run/nginx/body;
  fastcgi_temp_path $run/nginx/fastcgi;
  proxy_temp_path $run/nginx/proxy;
  uwsgi_temp_path $run/nginx/uwsgi;
  scgi_temp_path $run/nginx/scgi;
  server {
    listen 127.0.0.1:8080;
    root $root/web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9100;
    }
  }
}
CONF
nginx -c "$run/nginx.conf" &
pids+=($!)

# the first request starts the application
for _ in $(seq 120); do
  code=$(curl -s -o /dev/null -w '%{http_code}' http://127.0.0.1:8080/DicBIZ/NoSuchMethod.hnd || true)
  [ "$code" = 404 ] && break
  sleep 1
done
[ "$code" = 404 ] || { echo "the back end did not start (see $run/fastcgi.log)" >&2; exit 1; }
echo "serving http://127.0.0.1:8080/"

if [ $# -gt 0 ]; then
  "$@"
else
  wait -n
fi
