#!/usr/bin/env bash
# Starts the application on http://127.0.0.1:PORT: Debian's fastcgi-mono-server4 behind nginx.
# Usage: ./start.sh PORT [WEBROOT]   (build first: dotnet build gdi.csproj). Stops on Ctrl-C or TERM.
set -u
port=${1:?usage: start.sh PORT [WEBROOT]}
root=$(cd "${2:-$(dirname "$0")/gdi}" && pwd)
run=$(mktemp -d)
mkdir -p "$root/logs" "$root/temp" "$root/c:/temp" "$root/App_Data/docs"
cat > "$run/nginx.conf" <<CONF
user root;
pid $run/nginx.pid;
error_log $run/error.log;
events {}
http {
  access_log off;
  client_body_temp_path $run;
  fastcgi_temp_path $run;
  client_max_body_size 64m;
  server {
    listen 127.0.0.1:$port;
    root $root;
    location / {
      fastcgi_pass unix:$run/fcgi.sock;
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_param PATH_INFO "";
    }
  }
}
CONF
sqlport=$(grep -o '127\.0\.0\.1,[0-9]*' "$root/web.config" | cut -d, -f2)
dotnet "$(dirname "$0")/stubs/sqlserver/bin/sqlserver.dll" "$sqlport" "$root/App_Data/tsdb.sqlite" "$root/schema.sql" &
sql=$!
cd "$root"
MONO_IOMAP=all LD_LIBRARY_PATH="$root/bin" fastcgi-mono-server4 /applications=/:"$root" /socket=unix /filename="$run/fcgi.sock" &
fcgi=$!
nginx -c "$run/nginx.conf" -g 'daemon off;' 2>>"$run/error.log" &
web=$!
trap 'kill $fcgi $web $sql 2>/dev/null; wait; rm -rf "$run"' EXIT
trap 'exit 0' INT TERM
echo "listening on http://127.0.0.1:$port/"
wait
