#!/bin/bash
# Builds and starts the service on 127.0.0.1 (nginx :18000 -> fastcgi-mono-server4 :19000) with its stand-ins:
# SQL Server (stubs/SqlServer, :14330), the outside HTTP services (stubs/Services, the proxy on :18080) and
# AX (stubs/BusinessConnectorNet, loaded by the service; its tables in run/ax).
#   ./start.sh        stays up until stopped (Ctrl-C)
#   ./start.sh test   runs the tests in tests/ against it, then stops
set -e
ROOT="$(cd "$(dirname "$0")" && pwd)"
RUN="$ROOT/run"
cd "$ROOT"
dotnet build Service.csproj -nologo -v q
for stub in SqlServer Services; do dotnet build "stubs/$stub" -nologo -v q -o "$RUN/bin/$stub"; done
rm -rf "$RUN/sql" "$RUN/ax" "$RUN/resource" "$RUN/services" "$RUN/tmp"
mkdir -p "$RUN/tmp" "$RUN/sql" "$RUN/ax" "$RUN/resource" "$RUN/services"
PIDS=()
stop() { [ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null; kill "${PIDS[@]}" 2>/dev/null; wait 2>/dev/null; }
trap stop EXIT
trap 'exit 130' INT TERM
dotnet "$RUN/bin/SqlServer/SqlServer.dll" 127.0.0.1 14330 "$RUN/sql" "$ROOT/db" > "$RUN/sqlserver.log" 2>&1 & PIDS+=($!)
dotnet "$RUN/bin/Services/Services.dll" 127.0.0.1 18080 "$RUN/services" > "$RUN/services.log" 2>&1 & PIDS+=($!)
cat > "$RUN/nginx.conf" <<NGINX
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
  client_body_temp_path $RUN/tmp; proxy_temp_path $RUN/tmp; fastcgi_temp_path $RUN/tmp;
  uwsgi_temp_path $RUN/tmp; scgi_temp_path $RUN/tmp;
  access_log $RUN/nginx-access.log;
  client_max_body_size 50m;
  server {
    listen 127.0.0.1:18000;
    root $ROOT;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
      fastcgi_pass 127.0.0.1:19000;
    }
  }
}
NGINX
MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$ROOT" /socket=tcp:127.0.0.1:19000 > "$RUN/fastcgi.log" 2>&1 & PIDS+=($!)
nginx -c "$RUN/nginx.conf"
up=
for i in $(seq 60); do
  curl -sf -X POST http://127.0.0.1:18000/Service.asmx/HW -d '' | grep -q "Hello World" && up=1 && break
  sleep 1
done
if [ -z "$up" ]; then echo "The service did not start (see $RUN/fastcgi.log and $RUN/nginx-error.log)" >&2; exit 1; fi
echo "Service up: http://127.0.0.1:18000/Service.asmx"
if [ "$1" = "test" ]; then
  dotnet test tests -nologo
else
  wait
fi
