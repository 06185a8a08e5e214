#!/usr/bin/env bash
# Serves the example page at http://127.0.0.1:$PORT/ (8080 by default): fastcgi-mono-server4 on
# 127.0.0.1:$FCGI_PORT (9000 by default) behind nginx. Installs the Debian packages it lacks first.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
port="${PORT:-8080}"
fcgi_port="${FCGI_PORT:-9000}"
missing=""
for package in mono-complete mono-fastcgi-server4 nginx-light; do
	dpkg -s "$package" >/dev/null 2>&1 || missing="$missing $package"
done
if [ -n "$missing" ]; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
dotnet build "$here/Example.csproj" -c Release -nologo -v q
run="$(mktemp -d)"
chmod 755 "$run"
sed -e "s|@RUN@|$run|g; s|@PORT@|$port|; s|@ROOT@|$here|; s|@FCGI_PORT@|$fcgi_port|" "$here/nginx.conf" > "$run/nginx.conf"
fastcgi-mono-server4 /applications=/:"$here" /socket=tcp:127.0.0.1:"$fcgi_port" &
fcgi=$!
trap 'kill $fcgi 2>/dev/null; nginx -c "$run/nginx.conf" -p "$run" -s stop 2>/dev/null; rm -rf "$run"' EXIT
echo "Serving http://127.0.0.1:$port/"
nginx -c "$run/nginx.conf" -p "$run" -g 'daemon off;'
