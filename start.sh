#!/usr/bin/env bash
# Starts the CaldeDor web service: builds it, starts MariaDB if it isn't running, loads the
# schema, writes the INI file, starts Mono's FastCGI server behind nginx and prints the URL.
set -euo pipefail
cd "$(dirname "$0")"
ROOT=$PWD
RUN=$ROOT/run
PORT=${CALDEDOR_PORT:-8085}
FCGI_PORT=${CALDEDOR_FCGI_PORT:-9085}
APP=$ROOT/src/CaldeDor

dotnet build "$APP/CaldeDor.csproj" -nologo -v q

if ! mysqladmin ping --silent >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
mysql < db/schema.sql

# Stop what an earlier start left running.
for f in "$RUN/fastcgi.pid" "$RUN/nginx.pid"; do
  if [ -f "$f" ]; then kill "$(cat "$f")" 2>/dev/null || true; rm -f "$f"; fi
done
sleep 1

# The INI file: ReadINI opens c:\MyKU.ini in the server's working folder. Its folders are absolute:
# under Mono, MONO_IOMAP maps the backslashes of absolute paths only.
mkdir -p "$RUN/c:" "$RUN/tmp" "$RUN/ku/dir" "$RUN/ku/err" "$RUN/ku/arx" "$RUN/ku/potv" "$RUN/ku/annul"
cat >"$RUN/c:/MyKU.ini" <<INI
[path]
dir=$RUN/ku/dir\\
err=$RUN/ku/err\\
arx=$RUN/ku/arx\\
potv=$RUN/ku/potv\\
annul=$RUN/ku/annul\\
INI
ln -sfn "c:/MyKU.ini" "$RUN/c:\\MyKU.ini"

cd "$RUN"
MONO_IOMAP=all nohup fastcgi-mono-server4 --applications=/:"$APP" \
  --socket=tcp:127.0.0.1:$FCGI_PORT >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"

cat >"$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
  access_log off;
  client_max_body_size 100m;
  client_body_temp_path $RUN/tmp/body;
  fastcgi_temp_path $RUN/tmp/fastcgi;
  proxy_temp_path $RUN/tmp/proxy;
  server {
    listen 127.0.0.1:$PORT;
    root $APP;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_read_timeout 300s;
      fastcgi_pass 127.0.0.1:$FCGI_PORT;
    }
  }
}
CONF
nginx -c "$RUN/nginx.conf" -p "$RUN"

URL=http://127.0.0.1:$PORT/Service1.asmx
for i in $(seq 120); do
  curl -sf -o /dev/null "$URL?wsdl" && break
  sleep 1
done
curl -sf -o /dev/null "$URL?wsdl" || { echo "the service did not answer; see $RUN/fastcgi.log" >&2; exit 1; }
echo "CaldeDor is running at $URL"
