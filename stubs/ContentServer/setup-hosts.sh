#!/usr/bin/env bash
# Points the hosts midafen names at this machine (stubs/ContentServer answers them): one /etc/hosts line, a local CA
# and a server certificate for those names, and the CA in the system trust store (which .NET uses on Linux).
# Idempotent; run as root. MIDAFEN_CA_DIR (default /var/lib/midafen-ca) holds the CA and the certificate.
set -euo pipefail

HOSTS=(
  feeds.example
  samplestorage.blob.core.windows.net
  examplestorage.blob.core.windows.net
  assets.example
  reachability.example
  toolkit-content.example
  toolkit-backend.example
  toolkit-server.example
  norbevik.toolkit-server.example
  app-backend.example
  portal.example
  auth.example
  idp.example
  idp-login.example
  weblogin.example
  app-auth.example
  app.example
  notificationhub.example
  samplehubnamespace.servicebus.windows.net
)
MARKER="# midafen-content-server"
CA_DIR="${MIDAFEN_CA_DIR:-/var/lib/midafen-ca}"
TRUST_FILE=/usr/local/share/ca-certificates/midafen-ca.crt

if [ "$(id -u)" != "0" ]; then
  echo "setup-hosts.sh: must run as root" >&2
  exit 1
fi

# ---- tools ----
if ! command -v openssl >/dev/null 2>&1 || ! command -v update-ca-certificates >/dev/null 2>&1; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq
  apt-get install -y -qq ca-certificates openssl >/dev/null
fi

# ---- /etc/hosts: one line, replaced if present ----
line="127.0.0.1 ${HOSTS[*]} $MARKER"
tmp=$(mktemp)
grep -v -e "$MARKER" /etc/hosts > "$tmp" || true
echo "$line" >> "$tmp"
if ! cmp -s "$tmp" /etc/hosts; then
  # /etc/hosts may be a bind mount: rewrite it in place instead of replacing the file
  cat "$tmp" > /etc/hosts
  echo "setup-hosts.sh: /etc/hosts updated"
fi
rm -f "$tmp"

# ---- local CA ----
mkdir -p "$CA_DIR"
chmod 755 "$CA_DIR"
if [ ! -s "$CA_DIR/ca.key" ] || [ ! -s "$CA_DIR/ca.crt" ]; then
  openssl req -x509 -new -newkey rsa:2048 -nodes -sha256 -days 3650 \
    -keyout "$CA_DIR/ca.key" -out "$CA_DIR/ca.crt" \
    -subj "/CN=midafen local CA/O=midafen" \
    -addext "basicConstraints=critical,CA:TRUE" \
    -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -addext "subjectKeyIdentifier=hash" 2>/dev/null
  chmod 600 "$CA_DIR/ca.key"
  rm -f "$CA_DIR/server.crt"
  echo "setup-hosts.sh: CA created in $CA_DIR"
fi

# ---- server certificate (made again when the names change, the CA changed, or it expires within 30 days) ----
sans="DNS:localhost,IP:127.0.0.1,DNS:*.blob.core.windows.net"
for h in "${HOSTS[@]}"; do sans="$sans,DNS:$h"; done
need_cert=0
if [ ! -s "$CA_DIR/server.crt" ] || [ ! -s "$CA_DIR/server.key" ] || [ "$(cat "$CA_DIR/server.sans" 2>/dev/null)" != "$sans" ]; then
  need_cert=1
elif ! openssl verify -CAfile "$CA_DIR/ca.crt" "$CA_DIR/server.crt" >/dev/null 2>&1; then
  need_cert=1
elif ! openssl x509 -checkend $((30*24*3600)) -noout -in "$CA_DIR/server.crt" >/dev/null 2>&1; then
  need_cert=1
fi
if [ "$need_cert" = 1 ]; then
  ext=$(mktemp)
  cat > "$ext" <<EOF
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=$sans
authorityKeyIdentifier=keyid
subjectKeyIdentifier=hash
EOF
  openssl req -new -newkey rsa:2048 -nodes -sha256 \
    -keyout "$CA_DIR/server.key" -out "$CA_DIR/server.csr" \
    -subj "/CN=feeds.example/O=midafen" 2>/dev/null
  openssl x509 -req -sha256 -days 825 -in "$CA_DIR/server.csr" \
    -CA "$CA_DIR/ca.crt" -CAkey "$CA_DIR/ca.key" -CAcreateserial \
    -extfile "$ext" -out "$CA_DIR/server.crt" 2>/dev/null
  rm -f "$ext" "$CA_DIR/server.csr"
  chmod 600 "$CA_DIR/server.key"
  echo "$sans" > "$CA_DIR/server.sans"
  echo "setup-hosts.sh: server certificate made ($CA_DIR/server.crt)"
fi

# ---- trust the CA ----
if ! cmp -s "$CA_DIR/ca.crt" "$TRUST_FILE"; then
  mkdir -p "$(dirname "$TRUST_FILE")"
  cp "$CA_DIR/ca.crt" "$TRUST_FILE"
  chmod 644 "$TRUST_FILE"
  update-ca-certificates >/dev/null 2>&1 || update-ca-certificates
  echo "setup-hosts.sh: CA added to the system trust store"
fi
echo "setup-hosts.sh: ok (${#HOSTS[@]} hosts -> 127.0.0.1, certificate $CA_DIR/server.crt)"
