#!/bin/bash
# Builds the service and serves site/ at http://127.0.0.1:8080/Service.asmx under mono-fastcgi-server4 behind nginx,
# with the stand-ins of stubs/ (the SQL Server one on the database file $DB_FILE, else ./backend.db), until stopped (Ctrl-C).
# "./run.sh test" starts the same in the background on a fresh database file, runs the tests against it and stops it.
set -e
cd "$(dirname "$0")"
ROOT=$PWD
RUN=${RUN_DIR:-/tmp/backend-run}
rm -rf "$RUN"; mkdir -p "$RUN/eventlog"
dotnet build src/Service.csproj -nologo -v q
dotnet build stubs/SqlServer.csproj -nologo -v q
DB_FILE=${DB_FILE:-$ROOT/backend.db}
export MONO_EVENTLOG_TYPE=local:$RUN/eventlog
APPS=/:$ROOT/site
if [ "$1" = test ]; then
  dotnet build tests/Tests.csproj -nologo -v q
  DB_FILE=$RUN/test.db
  # two more copies of the site for the forwarding tests: one asks the first copy, one asks where nothing answers
  for copy in fwd:http://127.0.0.1:8080/Service.asmx nowhere:http://127.0.0.1:9/Service.asmx; do
    cp -r site "$RUN/${copy%%:*}"
    sed -i "s|\"strADServiceURL\" connectionString=\"\"|\"strADServiceURL\" connectionString=\"${copy#*:}\"|" "$RUN/${copy%%:*}/web.config"
    APPS=$APPS,/${copy%%:*}:$RUN/${copy%%:*}
  done
fi
cat > "$RUN/nginx.conf" <<EOF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
daemon off;
events {}
http {
  access_log off;
  client_body_temp_path $RUN/body; fastcgi_temp_path $RUN/fastcgi; proxy_temp_path $RUN/proxy;
  uwsgi_temp_path $RUN/uwsgi; scgi_temp_path $RUN/scgi;
  server {
    listen 127.0.0.1:8080;
    root $ROOT/site;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9000;
    }
  }
}
EOF
trap 'kill $(jobs -p) 2>/dev/null' EXIT; trap exit INT TERM
mono stubs/bin/SqlServer.exe "$(sed -n 's/.*Data Source=127.0.0.1,\([0-9]*\);.*/\1/p' site/web.config)" "$DB_FILE" &
fastcgi-mono-server4 /applications=$APPS /socket=tcp:127.0.0.1:9000 > "$RUN/fastcgi.log" 2>&1 &
nginx -c "$RUN/nginx.conf" &
if [ "$1" = test ]; then
  until curl -s -o /dev/null http://127.0.0.1:8080/Service.asmx?WSDL; do sleep 1; done
  dotnet test tests/Tests.csproj --no-build
else
  echo "Serving http://127.0.0.1:8080/Service.asmx"
  wait
fi
