#!/bin/bash
# Starts the stand-in server for every outside service the program calls (run as root; idempotent).
# 1. collects the https/http host names that src/ calls (and the hosts stubs/Server routes to);
# 2. makes a local CA (kept in $STANDIN_DIR) and a server certificate naming all of them, and trusts
#    the CA (system store; Debian's Mono store follows through cert-sync);
# 3. points those names at 127.0.0.1 in /etc/hosts (one marked block);
# 4. builds stubs/Server and (re)starts it on 127.0.0.1:443 and :80; log in $STANDIN_DIR/server.log.
# It also puts the URL-opener stand-in (stubs/xdg-open) in place where there is no xdg-open.
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
D="${STANDIN_DIR:-/tmp/standin}"
mkdir -p "$D"
exec 9>"$D/start.lock"; flock 9   # one run at a time (several developers may start it at once)
[ "$(id -u)" = 0 ] || { echo "start.sh: run as root" >&2; exit 1; }
if ! command -v openssl >/dev/null || ! command -v curl >/dev/null || [ ! -d /usr/local/share/ca-certificates ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssl ca-certificates curl >/dev/null
fi

# 1. host names (XML namespaces, Microsoft/NuGet/Debian/npm hosts and bare IP addresses are left out)
{ grep -rhoIE --exclude-dir=obj --exclude-dir=bin 'https?://[A-Za-z0-9.-]+' "$ROOT/src" | sed -E 's#^https?://##'
  grep -rhoE 'RequireHost\("[^"]+"' "$ROOT/stubs/Server" 2>/dev/null | sed -E 's/RequireHost\("([^":]+).*/\1/' || true
} | tr 'A-Z' 'a-z' | sed 's/\.$//' \
  | grep -vE '^(tempuri\.org|schemas\..*|.*\.microsoft\.com|.*nuget\.org|.*debian\.org|.*npmjs\.(org|com)|www\.w3\.org|localhost|[0-9.]+)$' \
  | grep -E '^[a-z0-9-]+(\.[a-z0-9-]+)+$' | sort -u > "$D/hosts.new"

# 2. CA and server certificate
if [ ! -f "$D/ca.crt" ] || [ ! -f "$D/ca.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=StandIn Local CA" \
    -keyout "$D/ca.key" -out "$D/ca.crt" 2>/dev/null
  rm -f "$D/server.pfx"
fi
if [ ! -f "$D/server.pfx" ] || ! cmp -s "$D/hosts.new" "$D/hosts.txt"; then
  { echo "subjectAltName=DNS:localhost,IP:127.0.0.1$(sed 's/^/,DNS:/' "$D/hosts.new" | tr -d '\n')"
    echo "extendedKeyUsage=serverAuth"; echo "basicConstraints=CA:FALSE"; } > "$D/server.ext"
  openssl req -newkey rsa:2048 -nodes -subj "/CN=standin" -keyout "$D/server.key" -out "$D/server.csr" 2>/dev/null
  openssl x509 -req -in "$D/server.csr" -CA "$D/ca.crt" -CAkey "$D/ca.key" -CAcreateserial -days 825 \
    -extfile "$D/server.ext" -out "$D/server.crt" 2>/dev/null
  openssl pkcs12 -export -inkey "$D/server.key" -in "$D/server.crt" -certfile "$D/ca.crt" \
    -passout pass:standin -out "$D/server.pfx"
  mv "$D/hosts.new" "$D/hosts.txt"
else
  rm -f "$D/hosts.new"
fi
if ! cmp -s "$D/ca.crt" /usr/local/share/ca-certificates/standin-ca.crt; then
  cp "$D/ca.crt" /usr/local/share/ca-certificates/standin-ca.crt
  update-ca-certificates >/dev/null 2>&1
  # Mono's own store (ca-certificates-mono's hook does the same; this covers a Mono without it)
  if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true; fi
fi

# 3. /etc/hosts block (written in place: /etc/hosts may be a mount)
{ sed -e '/^# standin-begin$/,/^# standin-end$/d' -e '$a\' /etc/hosts
  echo "# standin-begin"; sed 's/^/127.0.0.1 /' "$D/hosts.txt"; echo "# standin-end"; } > "$D/etc-hosts"
cmp -s "$D/etc-hosts" /etc/hosts || cat "$D/etc-hosts" > /etc/hosts

# The desktop's URL opener: where none is installed (or it is ours), the stand-in stubs/xdg-open
# (the browser step of the Google sign-in).
o="$(command -v xdg-open || true)"
if [ -z "$o" ] || grep -qs '^# standin-opener' "$o"; then install -m 755 "$ROOT/stubs/xdg-open" /usr/local/bin/xdg-open; fi

# The shop's MySQL database (site orders): MariaDB started if not running, schema loaded (idempotent).
if ! mysqladmin ping --silent >/dev/null 2>&1; then service mariadb start >/dev/null 2>&1 9>&- || { mysqld_safe >/dev/null 2>&1 9>&- & }
  for _ in $(seq 1 50); do mysqladmin ping --silent >/dev/null 2>&1 && break; sleep 0.2; done; fi
mysql --default-character-set=utf8mb4 -uroot < "$ROOT/src/Sema/opencart_mysql.sql" || echo "opencart MySQL schema not loaded" >&2

# 4. build and (re)start
OUTROOT="$D/build" dotnet build "$ROOT/stubs/Server/StandIn.csproj" -nologo -v q -clp:ErrorsOnly > "$D/build.log" 2>&1 \
  || { cat "$D/build.log" >&2; exit 1; }
if [ -f "$D/server.pid" ] && grep -qs StandIn.dll "/proc/$(cat "$D/server.pid")/cmdline"; then
  kill "$(cat "$D/server.pid")"; while kill -0 "$(cat "$D/server.pid")" 2>/dev/null; do sleep 0.2; done
fi
cd "$D"
STANDIN_DIR="$D" STANDIN_CERT="$D/server.pfx" STANDIN_DATA="$ROOT/stubs/data" STANDIN_LOG="$D/requests.log" \
  setsid nohup dotnet "$D/build/bin/StandIn/net10.0/StandIn.dll" > "$D/server.log" 2>&1 < /dev/null 9>&- &
echo $! > "$D/server.pid"
for _ in $(seq 1 100); do
  if curl -s -o /dev/null --cacert "$D/ca.crt" https://localhost/ 2>/dev/null; then
    echo "stand-in server up (pid $(cat "$D/server.pid")), $(wc -l < "$D/hosts.txt") host names, log $D/server.log"; exit 0
  fi
  kill -0 "$(cat "$D/server.pid")" 2>/dev/null || break
  sleep 0.3
done
echo "stand-in server did not start; see $D/server.log" >&2; cat "$D/server.log" >&2; exit 1
