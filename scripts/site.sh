#!/usr/bin/env bash
# The site's commands:
#   scripts/site.sh start [PORT]  builds, starts database (laid from db/schema.sql when there is none),
#                                 mail sink, Mono FastCGI server and nginx on 127.0.0.1:PORT (default 8080)
#   scripts/site.sh stop          stops what start started
#   scripts/site.sh test          builds, lays a fresh database, starts everything on free ports,
#                                 runs the tests in tests/, stops everything; exits with the tests' code
set -euo pipefail
ROOT="$(cd "$(dirname "$0")/.." && pwd)"
RUN="$ROOT/.run"
PGBIN="$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)"

free_port() { python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1",0)); print(s.getsockname()[1])'; }
as_pg() { runuser -u postgres -- "$@"; }

build() { dotnet build "$ROOT/EvreTix.csproj" -nologo -v q; }

start_db() { # $1 = data folder, $2 = port
  local data="$1" port="$2" fresh=0
  if [ ! -f "$data/PG_VERSION" ]; then
    mkdir -p "$data"; chown postgres "$data"; chmod 700 "$data"
    as_pg "$PGBIN/initdb" -D "$data" -A trust -U postgres -E UTF8 >/dev/null
    fresh=1
  fi
  as_pg "$PGBIN/pg_ctl" -D "$data" -l "$data/server.log" -w \
    -o "-p $port -k $data -c listen_addresses=127.0.0.1 -c datestyle='iso, mdy'" start >/dev/null
  if [ "$fresh" = 1 ]; then
    psql -q -h 127.0.0.1 -p "$port" -U postgres -c "create database site" >/dev/null
    psql -q -h 127.0.0.1 -p "$port" -U postgres -d site -v ON_ERROR_STOP=1 -f "$ROOT/db/schema.sql" >/dev/null
  fi
}

start_site() { # $1 = site port, $2 = database port, $3 = mail port
  local port="$1" fcgi; fcgi="$(free_port)"
  mkdir -p "$RUN/nginx" "$ROOT/web/UploadFiles"
  setsid python3 -m smtpd -n -c DebuggingServer "127.0.0.1:$3" >"$RUN/mail.log" 2>&1 &
  echo $! >"$RUN/mail.pid"
  SITE_PORT="$port" SITE_DB_PORT="$2" SITE_SMTP_PORT="$3" MONO_IOMAP=all LANG=C.UTF-8 \
    setsid fastcgi-mono-server4 /applications=/:"$ROOT/web" /socket=tcp:127.0.0.1:"$fcgi" >"$RUN/mono.log" 2>&1 &
  echo $! >"$RUN/mono.pid"
  cat >"$RUN/nginx/nginx.conf" <<EOF
user root;
worker_processes 1;
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/nginx; fastcgi_temp_path $RUN/nginx;
  proxy_temp_path $RUN/nginx; uwsgi_temp_path $RUN/nginx; scgi_temp_path $RUN/nginx;
  server {
    listen 127.0.0.1:$port;
    root $ROOT/web;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:$fcgi;
    }
  }
}
EOF
  nginx -p "$RUN/nginx" -c "$RUN/nginx/nginx.conf"
  # the first request compiles the pages
  for _ in $(seq 120); do
    curl -sf -o /dev/null "http://127.0.0.1:$port/API/IndexOfApi.aspx" && return 0
    sleep 1
  done
  echo "the site did not answer; see $RUN/mono.log" >&2; return 1
}

stop() {
  [ -f "$RUN/nginx/nginx.pid" ] && kill "$(cat "$RUN/nginx/nginx.pid")" 2>/dev/null || true
  for p in mono mail; do [ -f "$RUN/$p.pid" ] && kill -- -"$(cat "$RUN/$p.pid")" 2>/dev/null || true; rm -f "$RUN/$p.pid"; done
  for d in "$RUN/pgdata" "$RUN/testdb"; do
    [ -f "$d/postmaster.pid" ] && as_pg "$PGBIN/pg_ctl" -D "$d" -m fast -w stop >/dev/null || true
  done
}

case "${1:-}" in
  start)
    PORT="${2:-8080}"; DBPORT="$(free_port)"; MAILPORT="$(free_port)"
    mkdir -p "$RUN"; stop; build
    start_db "$RUN/pgdata" "$DBPORT"
    start_site "$PORT" "$DBPORT" "$MAILPORT"
    echo "database: postgresql://postgres@127.0.0.1:$DBPORT/site   mail sink: 127.0.0.1:$MAILPORT ($RUN/mail.log)"
    echo "site: http://127.0.0.1:$PORT/API/IndexOfApi.aspx"
    ;;
  stop) stop ;;
  test)
    mkdir -p "$RUN"; stop; build
    rm -rf "$RUN/testdb"
    PORT="$(free_port)"; DBPORT="$(free_port)"; MAILPORT="$(free_port)"
    trap stop EXIT
    start_db "$RUN/testdb" "$DBPORT"
    start_site "$PORT" "$DBPORT" "$MAILPORT"
    SITE_URL="http://127.0.0.1:$PORT" SITE_DB="Host=127.0.0.1;Port=$DBPORT;Database=site;Username=postgres" \
      SITE_MAIL_LOG="$RUN/mail.log" SITE_ROOT="$ROOT/web" dotnet test "$ROOT/tests/EvreTix.Tests.csproj" -nologo
    ;;
  *) sed -n '2,7p' "$0"; exit 2 ;;
esac
