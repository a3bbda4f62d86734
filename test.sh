#!/usr/bin/env bash
# Builds everything, serves the site on loopback (./site.sh), runs the tests against it, then stops it.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
"$root/site.sh" &
site=$!
trap 'kill $site 2>/dev/null; wait $site 2>/dev/null || true' EXIT
for i in $(seq 180); do
    curl -sf -o /dev/null http://127.0.0.1:8080/Login.aspx && break
    kill -0 $site 2>/dev/null || exit 1
    sleep 1
done
dotnet test "$root/tests/SiteTests" -nologo
