#!/usr/bin/env bash
# Starts or stops the stand-ins for what can't be had here: the cloud (stubs/CloudServer) and the
# LiveSwitch gateway (stubs/LiveSwitchGateway), both on 127.0.0.1.
#   stubs/standins.sh start   builds them, makes the certificate, starts both in the background
#   stubs/standins.sh stop
# Ports: CLOUD_PORT (HTTPS, default 44300), GATEWAY_PORT (default 44380); the cloud also takes 443 for the legacy hosts
# (meeting.example and the like), which this script adds to /etc/hosts. The programs reach the cloud through the registry
# value `domain` = localhost:$CLOUD_PORT.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
run="$here/.run"
export CLOUD_PORT="${CLOUD_PORT:-44300}" GATEWAY_PORT="${GATEWAY_PORT:-44380}"
mkdir -p "$run"

stop() {
  for f in "$run"/*.pid; do
    [ -e "$f" ] || continue
    pid="$(cat "$f")"; kill "$pid" 2>/dev/null || true; rm -f "$f"
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  done
}

# installs a Debian package when a command is missing
need() { command -v "$1" >/dev/null || { apt-get update -qq && apt-get install -y -qq "$2" >/dev/null; }; }

# waits until a stand-in answers URL (curl, so HTTPS must be trusted); NAME is its pid/log name in .run
wait_for() {
  for _ in $(seq 120); do
    curl -sf -o /dev/null "$1" && return 0
    kill -0 "$(cat "$run/$2.pid")" 2>/dev/null || break
    sleep 0.5
  done
  echo "$2 did not start; its log:" >&2; cat "$run/$2.log" >&2; exit 1
}

start() {
  stop
  # the secret that the cloud signs LiveSwitch tokens with and the gateway checks them with
  [ -s "$run/liveswitch.secret" ] || head -c 32 /dev/urandom | base64 > "$run/liveswitch.secret"
  export LIVESWITCH_SHARED_SECRET="$(cat "$run/liveswitch.secret")"
  # CERTIFICATE: made once, for localhost and 127.0.0.1 (and the legacy hosts), and trusted machine-wide;
  # update-ca-certificates runs ca-certificates-mono's cert-sync, which puts it in Mono's store too. Mono finds
  # an issuer by its subject and cert-sync never removes one, so each new certificate gets a subject of its own.
  need openssl openssl; need cert-sync ca-certificates-mono; need curl curl
  if [ ! -s "$run/cloud.crt" ] || [ ! -s "$run/cloud.key" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/O=albeBex stand-ins/OU=$(date -u +%Y%m%d%H%M%S)/CN=localhost" \
      -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:127.0.0.1,DNS:meeting.example,DNS:message.example,DNS:sso.example" \
      -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
      -addext "extendedKeyUsage=serverAuth" -keyout "$run/cloud.key" -out "$run/cloud.crt" 2>/dev/null
  fi
  trusted=/usr/local/share/ca-certificates/albebex-standins.crt
  if ! cmp -s "$run/cloud.crt" "$trusted"; then
    cp "$run/cloud.crt" "$trusted" || { echo "run as root: the certificate goes into the machine's trust store" >&2; exit 1; }
    update-ca-certificates >/dev/null 2>&1
  fi
  # LEGACY HOSTS: the code's legacy password login calls https://meeting.example (no port, so 443) and names
  # message.example and sso.example; this machine's hosts file points them at 127.0.0.1, where the cloud also listens on 443
  grep -qw "meeting.example" /etc/hosts || echo "127.0.0.1 meeting.example message.example sso.example" >> /etc/hosts
  # START: the cloud (stubs/CloudServer), https://localhost:$CLOUD_PORT (and :443) on 127.0.0.1
  dotnet build "$here/CloudServer/CloudServer.csproj" -c Release -o "$run/cloud" -nologo -v q >"$run/cloud.build.log" 2>&1 \
    || { cat "$run/cloud.build.log" >&2; exit 1; }
  CLOUD_CERT="$run/cloud.crt" CLOUD_KEY="$run/cloud.key" DOWNLOADS_DIR="${DOWNLOADS_DIR:-$run/downloads}" \
    nohup dotnet "$run/cloud/CloudServer.dll" >"$run/cloud.log" 2>&1 </dev/null &
  echo $! > "$run/cloud.pid"
  wait_for "https://localhost:$CLOUD_PORT/.well-known/openid-configuration" cloud
  # GATEWAY: the LiveSwitch gateway (stubs/LiveSwitchGateway), plain TCP on 127.0.0.1:$GATEWAY_PORT; the cloud
  # hands out http://127.0.0.1:$GATEWAY_PORT/sync as the gateway URL, of which the SDK stand-in uses host and port
  dotnet build "$here/LiveSwitchGateway/LiveSwitchGateway.csproj" -c Release -o "$run/gateway" -nologo -v q >"$run/gateway.build.log" 2>&1 \
    || { cat "$run/gateway.build.log" >&2; exit 1; }
  nohup dotnet "$run/gateway/LiveSwitchGateway.dll" >"$run/gateway.log" 2>&1 </dev/null &
  echo $! > "$run/gateway.pid"
  for i in $(seq 121); do
    (exec 3<>"/dev/tcp/127.0.0.1/$GATEWAY_PORT") 2>/dev/null && break
    if [ "$i" = 121 ] || ! kill -0 "$(cat "$run/gateway.pid")" 2>/dev/null; then
      echo "gateway did not start; its log:" >&2; cat "$run/gateway.log" >&2; exit 1
    fi
    sleep 0.5
  done
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
