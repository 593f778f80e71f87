#!/usr/bin/env bash
# Stand-in for the BrasaVan platform: makes its self-signed HTTPS certificate (127.0.0.1, localhost) and has
# the system and Mono trust it. Needs root. Writes cert.pem and key.pem to $1 (default below), where the
# stand-in reads them.
set -euo pipefail
dir="${1:-${XDG_DATA_HOME:-$HOME/.local/share}/brasavan-platform}"
mkdir -p "$dir"
if ! openssl x509 -in "$dir/cert.pem" -noout -checkend 86400 >/dev/null 2>&1; then
  # DNS:127.0.0.1 too: Mono checks the host name against DNS entries only.
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 365 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1,DNS:127.0.0.1,DNS:localhost" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment,keyCertSign" \
    -addext "extendedKeyUsage=serverAuth" \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
fi
cp "$dir/cert.pem" /usr/local/share/ca-certificates/brasavan-platform-stand-in.crt
update-ca-certificates >/dev/null 2>&1
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
echo "$dir"
