#!/usr/bin/env bash
# Starts the torvoZa stand-in (Program.cs beside this file; a stand-in, not the service): builds it
# when needed, makes a local test CA and a certificate for the torvoZa test hosts with openssl,
# lets Mono trust that CA for this user (cert-sync --user), then starts the stand-in in the
# background on 127.0.0.1:PORT. Clients reach it with http_proxy=http://127.0.0.1:PORT.
#   usage: start.sh PORT KEY1,KEY2 [DATA_DIR]   (or TORVOZA_STANDIN_PORT, _KEYS, _DATA)
#   stop:  kill "$(cat DATA_DIR/standin.pid)"
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
base="${TORVOZA_STANDIN_HOME:-${TMPDIR:-/tmp}/torvoza-standin}"
port="${1:-${TORVOZA_STANDIN_PORT:-}}"
keys="${2:-${TORVOZA_STANDIN_KEYS:-}}"
data="${3:-${TORVOZA_STANDIN_DATA:-$base/data-$port}}"
if [ -z "$port" ] || [ -z "$keys" ]; then
    echo "usage: start.sh PORT KEY1,KEY2 [DATA_DIR]" >&2
    exit 2
fi
exe="$here/bin/torvoza-standin.exe"
[ "$exe" -nt "$here/Program.cs" ] || dotnet build -nologo -v q "$here/TorvozaStandIn.csproj" >&2

certs="$base/certs"
mkdir -p "$certs" "$data/inbox"
if [ ! -f "$certs/server.pfx" ]; then
    (
        cd "$certs"
        openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=BrataDex torvoZa stand-in test CA" \
            -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
            -keyout ca.key -out ca.pem 2>/dev/null
        openssl req -newkey rsa:2048 -nodes -subj "/CN=online-test.torvoza.at" -keyout server.key -out server.csr 2>/dev/null
        printf 'subjectAltName=DNS:online-test.torvoza.at,DNS:online-itu5test.torvoza.at\nextendedKeyUsage=serverAuth\nbasicConstraints=CA:FALSE\n' > server.ext
        openssl x509 -req -in server.csr -CA ca.pem -CAkey ca.key -CAcreateserial -days 365 -extfile server.ext -out server.pem 2>/dev/null
        # -legacy: Mono cannot read the PFX encryption OpenSSL 3 uses by default.
        openssl pkcs12 -export -legacy -in server.pem -inkey server.key -certfile ca.pem -passout pass:standin -out server.pfx
    )
fi
cert-sync --user "$certs/ca.pem" >/dev/null

nohup mono "$exe" --port "$port" --keys "$keys" --cert "$certs/server.pfx" --cert-password standin --data "$data" \
    > "$data/standin.log" 2>&1 < /dev/null &
echo $! > "$data/standin.pid"
for _ in $(seq 1 100); do
    grep -q "event=standin-started" "$data/standin.log" 2>/dev/null && break
    kill -0 "$(cat "$data/standin.pid")" 2>/dev/null || { cat "$data/standin.log" >&2; exit 1; }
    sleep 0.1
done
echo "event=standin-ready pid=$(cat "$data/standin.pid") proxy=http://127.0.0.1:$port data=$data ca=$certs/ca.pem."
