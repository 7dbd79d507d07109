#!/bin/sh
# Builds and starts, in the foreground, the SOE stand-in (stubs/) and the service at
# http://127.0.0.1:$PORT/handlerFile.ashx: nginx in front of fastcgi-mono-server4.
# Stops what it started when it ends.
set -e
cd "$(dirname "$0")"
PORT=${PORT:-8080}
FASTCGI_PORT=${FASTCGI_PORT:-9080}
WEB=$PWD/web
account() { sed -n "s|.*key=\"$1\" value=\"\([^\"]*\)\".*|\1|p" "$WEB/web.config"; }
STUB=$(sed -n 's|.*portal="\(http://[^/]*/\).*|\1|p' "$WEB/web.config" | head -1)
RUN=$(mktemp -d)
trap 'kill $PIDS 2>/dev/null; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM
dotnet build ServiceEsri.csproj -v q -nologo
dotnet build stubs/SoeStandIn.cs -v q -nologo -o "$RUN/stub"
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events { }
http {
    access_log off;
    client_body_temp_path $RUN;
    fastcgi_temp_path $RUN;
    client_max_body_size 50m;
    server {
        listen 127.0.0.1:$PORT;
        root $WEB;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FASTCGI_PORT;
        }
    }
}
CONF
"$RUN/stub/SoeStandIn" "$STUB" "$(account username)" "$(account password)" & PIDS="$!"
fastcgi-mono-server4 /applications=/:"$WEB" /socket=tcp:127.0.0.1:$FASTCGI_PORT /printlog=false & PIDS="$PIDS $!"
nginx -c "$RUN/nginx.conf" & PIDS="$PIDS $!"
echo "ServiceEsri at http://127.0.0.1:$PORT/handlerFile.ashx"
wait
