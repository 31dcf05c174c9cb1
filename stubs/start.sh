#!/usr/bin/env bash
# Starts the stand-in for the WELTALIO service (stubs/ApiServer) on 127.0.0.1:443 under the six
# service host names: a test CA and server certificate (openssl), the CA trusted system-wide
# (update-ca-certificates also feeds Mono's store), the names mapped in /etc/hosts, the server in
# the background. Idempotent: a second run with the same data file changes nothing; another data
# file replaces the running server. Usage: bash stubs/start.sh [DATA.json]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=$(realpath "${1:-$here/api-data.json}")
run="$here/.run"
names="api.vpnservice.example api.vpn-service.example api.service.example api.nodes.example api.allocation.example vpn-service.example"
mkdir -p "$run"
if [ ! -f "$run/server.pem" ]; then
  # A name of its own: Mono's store keeps older test CAs, and one of the same name would shadow it.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=WELTALIO Test CA $(openssl rand -hex 6)" \
    -keyout "$run/ca.key" -out "$run/ca.pem" 2>/dev/null
  san=$(printf 'DNS:%s,' $names)
  openssl req -newkey rsa:2048 -nodes -subj "/CN=api.vpnservice.example" \
    -keyout "$run/server.key" -out "$run/server.csr" 2>/dev/null
  openssl x509 -req -in "$run/server.csr" -CA "$run/ca.pem" -CAkey "$run/ca.key" -CAcreateserial -days 825 \
    -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\n' "${san%,}") -out "$run/server.pem" 2>/dev/null
fi
if ! cmp -s "$run/ca.pem" /usr/local/share/ca-certificates/weltalio-test-ca.crt; then
  cp "$run/ca.pem" /usr/local/share/ca-certificates/weltalio-test-ca.crt
  update-ca-certificates --fresh >/dev/null 2>&1
fi
grep -qF "127.0.0.1 $names" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts
up() { curl -s --max-time 2 -o /dev/null https://api.vpnservice.example/; }
if up && [ "$(cat "$run/data-path" 2>/dev/null)" = "$data" ]; then exit 0; fi
if [ -f "$run/server.pid" ]; then kill "$(cat "$run/server.pid")" 2>/dev/null || true; sleep 1; fi
dotnet build "$here/ApiServer" -nologo -v q -o "$run/bin" >/dev/null
nohup dotnet "$run/bin/ApiServer.dll" "$data" "$run" > "$run/server.log" 2>&1 &
echo $! > "$run/server.pid"
echo "$data" > "$run/data-path"
for _ in $(seq 1 120); do up && exit 0; sleep 0.5; done
echo "The stub server did not answer; see $run/server.log" >&2
exit 1
