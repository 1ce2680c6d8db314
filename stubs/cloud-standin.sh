#!/usr/bin/env bash
# Stand-in for the cloud platform the payroll SDK talks to: runs stubs/CloudServices on https://127.0.0.1:443
# (and [::1]:443) as connectedservices.example, with a local CA that the system and Mono trust.
#   cloud-standin.sh [start]   make certs once, trust the CA, map the host name, build, start, wait until it answers
#   cloud-standin.sh stop      stop the server started by 'start'
#   cloud-standin.sh status    say whether it runs
# Needs root, openssl, ca-certificates, ca-certificates-mono, curl and the dotnet 10 SDK.
set -euo pipefail

here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
proj="$here/CloudServices"
certs="$proj/certs"          # git-ignored (stubs/CloudServices/.gitignore)
run="$proj/run"              # git-ignored: pid file, logs
out="$proj/bin/standin"      # git-ignored build output
host=connectedservices.example
port="${STANDIN_PORT:-443}"
pfx_pass=standin
pidfile="$run/cloud-standin.pid"
logfile="$run/cloud-standin.log"
ca_dest=/usr/local/share/ca-certificates/payroll-cloud-standin-ca.crt

say() { echo "cloud-standin: $*"; }
die() { echo "cloud-standin: $*" >&2; exit 1; }

running() {
    [[ -f "$pidfile" ]] || return 1
    local pid; pid="$(cat "$pidfile")"
    [[ -n "$pid" ]] && kill -0 "$pid" 2>/dev/null && tr '\0' ' ' <"/proc/$pid/cmdline" 2>/dev/null | grep -q 'CloudServices.dll'
}

make_certs() {
    [[ -s "$certs/server.pfx" && -s "$certs/ca.crt" ]] && return 0
    say "making a local CA and server certificate in $certs"
    mkdir -p "$certs"; chmod 700 "$certs"
    (
        cd "$certs"
        # A unique CA name, so an older stand-in CA left in a trust store never gets mixed up with this one.
        openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
            -subj "/O=Payroll SDK tests/CN=Cloud platform stand-in CA $(date -u +%Y%m%d%H%M%S)-$RANDOM" \
            -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
            -keyout ca.key -out ca.crt 2>/dev/null
        openssl req -newkey rsa:2048 -nodes -sha256 -subj "/CN=$host" -keyout server.key -out server.csr 2>/dev/null
        # DNS:127.0.0.1 as well: Mono's TLS checks a literal IP host against the DNS names only.
        cat >server.ext <<EOF
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:localhost,DNS:$host,IP:127.0.0.1,IP:::1,DNS:127.0.0.1
subjectKeyIdentifier=hash
authorityKeyIdentifier=keyid,issuer
EOF
        openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
            -extfile server.ext -out server.crt 2>/dev/null
        openssl pkcs12 -export -inkey server.key -in server.crt -certfile ca.crt -passout "pass:$pfx_pass" -out server.pfx
        chmod 600 ./*.key server.pfx
    )
}

trust_ca() {
    if ! cmp -s "$certs/ca.crt" "$ca_dest"; then
        say "trusting the stand-in CA system-wide"
        install -m 644 "$certs/ca.crt" "$ca_dest"
        update-ca-certificates >/dev/null 2>&1 || die "update-ca-certificates failed"
        # ca-certificates-mono's hook syncs Mono's store; run cert-sync as well to be sure.
        if command -v cert-sync >/dev/null 2>&1; then
            cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || die "cert-sync failed"
        fi
    fi
}

map_host() {
    if ! grep -Eq "^[[:space:]]*127\.0\.0\.1([[:space:]]+[^[:space:]#]+)*[[:space:]]+${host//./\\.}([[:space:]]|#|$)" /etc/hosts; then
        say "adding 127.0.0.1 $host to /etc/hosts"
        echo "127.0.0.1 $host" >>/etc/hosts
    fi
}

build() {
    say "building $proj"
    dotnet build "$proj/CloudServices.csproj" -c Release -o "$out" --nologo -v q >"$run/build.log" 2>&1 \
        || { cat "$run/build.log" >&2; die "build failed"; }
}

start() {
    [[ $EUID -eq 0 ]] || die "must run as root (port 443, trust store, /etc/hosts)"
    mkdir -p "$run"
    if running; then say "already running (pid $(cat "$pidfile"))"; return 0; fi
    make_certs
    trust_ca
    map_host
    build
    # The server rewrites the pid file with its own pid once it listens.
    STANDIN_PFX="$certs/server.pfx" STANDIN_PFX_PASSWORD="$pfx_pass" STANDIN_PORT="$port" STANDIN_PIDFILE="$pidfile" \
        setsid dotnet "$out/CloudServices.dll" >"$logfile" 2>&1 </dev/null &
    local pid=$!
    echo "$pid" >"$pidfile"
    local url="https://127.0.0.1:$port/"
    for _ in $(seq 1 120); do
        if curl -fsS -o /dev/null --max-time 2 --cacert "$certs/ca.crt" "$url" 2>/dev/null; then
            # Also check the name and the system-wide trust, as the SDK will see them.
            local named="https://$host:$port/"; [[ "$port" == 443 ]] && named="https://$host/"
            if ! curl -fsS -o /dev/null --max-time 5 "$named"; then
                stop >/dev/null; die "server is up but $named is not trusted or not resolvable"
            fi
            say "up at $named (pid $(cat "$pidfile"), log $logfile)"
            return 0
        fi
        if ! kill -0 "$(cat "$pidfile")" 2>/dev/null && ! kill -0 "$pid" 2>/dev/null; then
            tail -n 30 "$logfile" >&2 || true
            rm -f "$pidfile"
            die "server exited during start-up"
        fi
        sleep 0.5
    done
    tail -n 30 "$logfile" >&2 || true
    stop >/dev/null
    die "server did not answer on $url within 60 s"
}

stop() {
    if ! running; then rm -f "$pidfile"; say "not running"; return 0; fi
    local pid; pid="$(cat "$pidfile")"
    kill "$pid"
    for _ in $(seq 1 40); do kill -0 "$pid" 2>/dev/null || break; sleep 0.25; done
    kill -0 "$pid" 2>/dev/null && kill -9 "$pid"
    rm -f "$pidfile"
    say "stopped (pid $pid)"
}

case "${1:-start}" in
    start) start ;;
    stop) stop ;;
    status) if running; then say "running (pid $(cat "$pidfile"))"; else say "not running"; exit 1; fi ;;
    *) die "usage: $0 [start|stop|status]" ;;
esac
