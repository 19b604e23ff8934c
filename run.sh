#!/bin/bash
# WS_Feel: "./run.sh start" builds and starts everything; "./run.sh test" also runs the tests.
set -e
cd "$(dirname "$0")"
RAIZ=$PWD
PG="Host=127.0.0.1;Username=postgres;Password=postgres;Database=garreriaclouddb"

if ! (command -v fastcgi-mono-server4 && command -v nginx && command -v curl && [ -d /usr/lib/postgresql/15 ]) >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel mono-fastcgi-server4 nginx postgresql-15 curl
fi

dotnet build src/WS_Feel.csproj
dotnet build stubs/Digifact
dotnet build stubs/SqlServer

pkill -f 'Digifact.dll|SqlServer.dll|fastcgi-mono-server4' || true
[ -f /tmp/wsfeel-nginx.pid ] && nginx -c /tmp/wsfeel-nginx.conf -s stop || true

pg_ctlcluster 15 main start 2>/dev/null || true
su postgres -c "psql -qc \"ALTER USER postgres PASSWORD 'postgres'\""
if ! su postgres -c "psql -lqtA" | grep -q '^garreriaclouddb|'; then
    su postgres -c "createdb garreriaclouddb"
    su postgres -c "psql -q -v ON_ERROR_STOP=1 -d garreriaclouddb" < db/GarreriaCloudDB.sql
fi

setsid dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll "$PG" > /tmp/wsfeel-sqlserver.log 2>&1 < /dev/null &
setsid dotnet stubs/Digifact/bin/Debug/net10.0/Digifact.dll > /tmp/wsfeel-digifact.log 2>&1 < /dev/null &
setsid fastcgi-mono-server4 /applications=/:"$RAIZ/src" /socket=tcp:127.0.0.1:9000 > /tmp/wsfeel-fastcgi.log 2>&1 < /dev/null &
cat > /tmp/wsfeel-nginx.conf <<CONF
pid /tmp/wsfeel-nginx.pid;
error_log /tmp/wsfeel-nginx.log;
events {}
http {
    access_log off;
    server {
        listen 127.0.0.1:8080;
        root $RAIZ/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF
nginx -c /tmp/wsfeel-nginx.conf

for puerto in 1433 5080 9000; do
    for i in $(seq 60); do (echo > /dev/tcp/127.0.0.1/$puerto) 2>/dev/null && break; sleep 1; done
done
for i in $(seq 60); do curl -sf -o /dev/null 'http://127.0.0.1:8080/WS_Feel.asmx?wsdl' && break; sleep 1; done
curl -sf -o /dev/null 'http://127.0.0.1:8080/WS_Feel.asmx?wsdl'
echo "WS_Feel: http://127.0.0.1:8080/WS_Feel.asmx"

if [ "$1" = test ]; then
    dotnet test tests
fi
