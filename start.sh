#!/usr/bin/env bash
# Builds the site and the stand-ins in stubs/, starts the stand-ins, then the site under
# fastcgi-mono-server4 behind nginx on 127.0.0.1, and prints the address of a guest's page.
# It runs until it is stopped (Ctrl-C or SIGTERM), and then stops all that it started.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
site=$root/src/BELLEVO/CRM/ConsentForm
port=${PORT:-8080}
fcgi=${FCGI_PORT:-9081}
run=$(mktemp -d)
stop() { trap - EXIT INT TERM; kill $(jobs -p) 2>/dev/null || true; wait 2>/dev/null || true; rm -rf "$run"; exit 0; }
trap stop EXIT INT TERM
dotnet build "$site/ConsentForm.csproj" -nologo -v q
dotnet build "$root/stubs/Stubs.csproj" -nologo -v q -o "$root/stubs/bin/run"
mono "$root/stubs/bin/run/Stubs.exe" http://127.0.0.1:5081/ &
fastcgi-mono-server4 --applications=/:"$site" --socket=tcp:127.0.0.1:"$fcgi" --nonstop >"$run/fastcgi.log" 2>&1 &
sed "s|@RUN@|$run|g; s|@PORT@|$port|g; s|@SITE@|$site|g; s|@FCGI@|$fcgi|g" "$root/nginx.conf" >"$run/nginx.conf"
nginx -p "$run" -c "$run/nginx.conf" -e "$run/nginx-error.log" &
until curl -s -o /dev/null "http://127.0.0.1:$port/images/blank.png"; do sleep 0.5; done
echo "http://127.0.0.1:$port/ManagePreferences.aspx?id=1001"
wait
