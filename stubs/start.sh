#!/usr/bin/env bash
# Starts the stand-ins for the launcher's servers on this machine (run as root; safe to run again):
# a local CA and one certificate for the hosts below, trusted system-wide; the hosts mapped to 127.0.0.1;
# the Java stand-ins built (stubs/game/build.sh); the stand-in server (stubs/Melrotec.Stand) started in
# the background on 127.0.0.1:443 and 127.0.0.1:25565, replacing an older instance.
set -euo pipefail

STUBS="$(cd "$(dirname "$0")" && pwd)"
TLS=/var/lib/melrotec-stand/tls
RUN=/tmp/melrotec-stand
HOSTS=(auth.launcher.example pack-store.example logs.example launcher-site.example play.game-server.example mc-files.example
    launcher-downloads.example)
MARK="# melrotec-stand"

if [ "$(id -u)" -ne 0 ]; then
    echo "start.sh: нужен root (сертификаты, /etc/hosts, порт 443)" >&2
    exit 1
fi

# Debian packages the script and the Java stand-ins need.
need=()
command -v openssl >/dev/null || need+=(openssl)
command -v curl >/dev/null || need+=(curl)
command -v update-ca-certificates >/dev/null || need+=(ca-certificates)
command -v javac >/dev/null || need+=(openjdk-17-jdk-headless)
if [ ${#need[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}"
fi

# Local CA, made once and trusted system-wide (.NET on Linux reads the system store).
mkdir -p "$TLS" "$RUN"
if [ ! -f "$TLS/ca.key" ] || [ ! -f "$TLS/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$TLS/ca.key" -out "$TLS/ca.crt" \
        -subj "/CN=Melrotec Stand CA" -addext "basicConstraints=critical,CA:TRUE" \
        -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
fi
if ! cmp -s "$TLS/ca.crt" /usr/local/share/ca-certificates/melrotec-stand-ca.crt; then
    cp "$TLS/ca.crt" /usr/local/share/ca-certificates/melrotec-stand-ca.crt
    update-ca-certificates >/dev/null 2>&1
fi

# Server certificate for every host, made again on each start so the host list is always current.
san=$(printf 'DNS:%s,' "${HOSTS[@]}")
openssl req -newkey rsa:2048 -nodes -keyout "$TLS/server.key" -out "$TLS/server.csr" \
    -subj "/CN=${HOSTS[0]}" 2>/dev/null
openssl x509 -req -in "$TLS/server.csr" -CA "$TLS/ca.crt" -CAkey "$TLS/ca.key" -CAcreateserial \
    -days 825 -sha256 -out "$TLS/server.crt" \
    -extfile <(printf 'subjectAltName=%s\nextendedKeyUsage=serverAuth\nkeyUsage=critical,digitalSignature,keyEncipherment\n' "${san%,}") 2>/dev/null

# Hosts on 127.0.0.1: one marked line, replaced if the list changed.
line="127.0.0.1 ${HOSTS[*]} $MARK"
if ! grep -qxF "$line" /etc/hosts; then
    # /etc/hosts may be a mount point, so it is rewritten in place rather than replaced.
    grep -vF "$MARK" /etc/hosts > "$RUN/hosts.new" || true
    echo "$line" >> "$RUN/hosts.new"
    cat "$RUN/hosts.new" > /etc/hosts
    rm -f "$RUN/hosts.new"
fi

# An older stand is stopped first: the Java build below replaces files it serves.
if [ -f "$RUN/stand.pid" ]; then
    old=$(cat "$RUN/stand.pid")
    if kill -0 "$old" 2>/dev/null; then
        kill "$old"
        for _ in $(seq 1 50); do kill -0 "$old" 2>/dev/null || break; sleep 0.2; done
    fi
    rm -f "$RUN/stand.pid"
fi

# Java stand-ins (game, authlib-injector, NeoForge installer).
if [ ! -f "$STUBS/game/build.sh" ]; then
    echo "start.sh: нет $STUBS/game/build.sh — Java-заглушки не собраны" >&2
    exit 1
fi
bash "$STUBS/game/build.sh" >/dev/null

# The stand-in server.
dotnet build "$STUBS/Melrotec.Stand/Melrotec.Stand.csproj" -c Release -nologo -v quiet -o "$RUN/bin" >/dev/null
nohup dotnet "$RUN/bin/Melrotec.Stand.dll" --stubs "$STUBS" --work "$RUN" \
    --cert "$TLS/server.crt" --key "$TLS/server.key" > "$RUN/stand.log" 2>&1 &
echo $! > "$RUN/stand.pid"

for _ in $(seq 1 60); do
    if curl -fsS -o /dev/null https://auth.launcher.example/authlib-injector 2>/dev/null; then
        echo "Стенд запущен (pid $(cat "$RUN/stand.pid")), журнал: $RUN/stand.log"
        exit 0
    fi
    if ! kill -0 "$(cat "$RUN/stand.pid")" 2>/dev/null; then break; fi
    sleep 0.5
done
echo "start.sh: стенд не ответил, журнал: $RUN/stand.log" >&2
tail -n 20 "$RUN/stand.log" >&2
exit 1
