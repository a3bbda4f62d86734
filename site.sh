#!/usr/bin/env bash
# Builds the site and serves it on http://127.0.0.1:8080/ until it is stopped (Ctrl-C):
# Debian's nginx in front of mono-fastcgi-server4 on loopback, with MONO_IOMAP=all for the
# pages' Windows-style paths. Logs and the server's files go to $SITE_RUN_DIR.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
run=${SITE_RUN_DIR:-/tmp/presentation-site}
mkdir -p "$run"
dotnet build "$root/src/Site.csproj" -nologo -v q

cat > "$run/nginx.conf" <<CONF
worker_processes 1;
pid $run/nginx.pid;
error_log $run/nginx-error.log;
events { worker_connections 64; }
http {
    access_log off;
    client_max_body_size 21m;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    server {
        listen 127.0.0.1:8080;
        root $root/src;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:9000;
        }
    }
}
CONF

MONO_IOMAP=all fastcgi-mono-server4 /applications=/:"$root/src" /socket=tcp:127.0.0.1:9000 > "$run/mono.log" 2>&1 &
mono=$!
nginx -c "$run/nginx.conf" -g 'daemon off;' &
web=$!
trap 'kill $mono $web 2>/dev/null || true' EXIT
trap 'exit 0' INT TERM
echo "Serving http://127.0.0.1:8080/ (logs in $run)"
wait
