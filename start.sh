#!/usr/bin/env bash
# The one start command: ./start.sh MEDIA_FILE [API_KEY]
# Makes the debug certificate once, fills the registry stand-in and the data folder (.run/), starts
# nats-server with TLS and client-certificate verification, starts the receiver (Debug) once
# StationServer is up, and runs StationServer in the foreground with the media file. On exit it
# stops what it started, by process id.
set -euo pipefail
if [ $# -lt 1 ]; then
    echo "Usage: $0 MEDIA_FILE [API_KEY]" >&2
    exit 2
fi
media=$(realpath "$1")
api_key=${2:-debug-api-key}
root=$(cd "$(dirname "$0")" && pwd)
receiver="$root/Telvonex.BodyWorn.LiveReceiver"
certificates="$receiver/Config/Debug/Certificates"
certificate="$certificates/receiver-certificate.pem"
private_key="$certificates/receiver-privateKey.pem"
run="$root/.run"
data="$run/data"

if [ ! -f "$certificate" ]; then
    mkdir -p "$certificates"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$private_key" -out "$certificate" 2>/dev/null
fi

station_key="$run/registry/HKEY_LOCAL_MACHINE/Software/Telvonex Communications/Telvonex Camera Station Server"
mkdir -p "$station_key/Protected" "$data"
echo "$certificate" > "$station_key/ExternalApiPublicCertificatePath"
echo "$api_key" > "$station_key/Protected/ExternalApiKey"
cp "$receiver/Config/log4net.config" "$data/log4net.config"

dotnet build "$receiver/Telvonex.BodyWorn.LiveReceiver.csproj" -c Debug -v q --nologo >/dev/null
dotnet build "$root/stubs/StationServer/StationServer.csproj" -c Debug -v q --nologo >/dev/null

pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT

wait_for_port() {
    for _ in $(seq 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "Nothing listens on port $1" >&2
    return 1
}

nats-server -a 127.0.0.1 -p 32111 --tlsverify --tlscert "$certificate" --tlskey "$private_key" \
    --tlscacert "$certificate" > "$run/nats-server.log" 2>&1 &
pids+=($!)
wait_for_port 32111

# The receiver waits for StationServer's proxy, so StationServer hears its first announcement.
(wait_for_port 33007 && cd "$receiver" && REGISTRY_ROOT="$run/registry" SSL_CERT_FILE="$certificate" \
    AcsEnvironment__AcsComponentDataPath="$data" \
    exec dotnet bin/Debug/net10.0/Telvonex.BodyWorn.LiveReceiver.dll > "$run/receiver.log" 2>&1) &
pids+=($!)

echo "Receiver: https://localhost:33054/mkv?session=..., logs in $data/logs, console in $run/receiver.log"
dotnet "$root/stubs/StationServer/bin/Debug/net10.0/StationServer.dll" "$media" \
    --ApiKey "$api_key" --Certificate "$certificate" --PrivateKey "$private_key"
