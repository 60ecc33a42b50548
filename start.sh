#!/bin/sh
# Builds the site, makes App_Data/org.db from App_Data/org.sql when it is missing, and serves the site with
# fastcgi-mono-server4 behind nginx on 127.0.0.1:$PORT (8080) until it is stopped (Ctrl-C or kill).
# SITE (another copy of the site folder), FCGI_PORT (9000) and NOBUILD=1 let the tests serve a copy.
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
SITE=${SITE:-$ROOT/src/Source/VALRELIO.AppFrame.WebSite}
PORT=${PORT:-8080}
FCGI_PORT=${FCGI_PORT:-9000}
[ -n "$NOBUILD" ] || dotnet build "$ROOT/VALRELIO.AppFrame.slnx"
[ -f "$SITE/App_Data/org.db" ] || sqlite3 "$SITE/App_Data/org.db" < "$SITE/App_Data/org.sql"
RUN=$(mktemp -d)
cat > "$RUN/nginx.conf" <<CONF
daemon off;
pid nginx.pid;
error_log error.log;
events {}
http {
    access_log off;
    client_body_temp_path body;
    fastcgi_temp_path fastcgi;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_index Index.aspx;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF
fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI_PORT & FCGI=$!
nginx -p "$RUN" -c nginx.conf & NGINX=$!
trap 'kill $FCGI $NGINX; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM
echo "Serving $SITE on http://127.0.0.1:$PORT/"
wait
