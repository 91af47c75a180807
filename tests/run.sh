#!/usr/bin/env bash
# Builds everything and runs the tests under Mono, with the SMTP server of tests/smtp_server.py.
set -euo pipefail
cd "$(dirname "$0")/.."
paquetes=()
command -v mono >/dev/null || paquetes+=(mono-devel)
/usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null || paquetes+=(python3-aiosmtpd)
if [ ${#paquetes[@]} -gt 0 ]; then
  apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y "${paquetes[@]}"
fi
export MONO_IOMAP=all
export SMTP_PUERTO=2525 SMTP_USUARIO=modulo@localhost SMTP_PASSWORD=secreto
tmp=$(mktemp -d)
export SMTP_MAILDIR=$tmp/Maildir
# One certificate for localhost, made once per machine and kept out of git: cert-sync drops the
# trust of a new certificate that replaces another of the same name in Mono's store.
tls=$HOME/.cache/modulo-smtp
if [ ! -f "$tls/cert.pem" ]; then
  mkdir -p "$tls"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost \
    -addext subjectAltName=DNS:localhost,IP:127.0.0.1 -keyout "$tls/key.pem" -out "$tls/cert.pem" 2>/dev/null
fi
cert-sync --quiet --user "$tls/cert.pem"
/usr/bin/python3 tests/smtp_server.py "$SMTP_PUERTO" "$tls/cert.pem" "$tls/key.pem" "$SMTP_MAILDIR" \
  "$SMTP_USUARIO" "$SMTP_PASSWORD" &
servidor=$!
trap 'kill $servidor || true; rm -rf "$tmp"' EXIT
for _ in $(seq 50); do
  (exec 3<>/dev/tcp/127.0.0.1/$SMTP_PUERTO) 2>/dev/null && break
  sleep 0.2
done
dotnet build examples/EjemploCorreo
dotnet test tests/Modulo.Tests
