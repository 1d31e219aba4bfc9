#!/bin/bash
# Sets up the stand-in for the account service and store relay (server.mjs), as root, idempotent:
# a local CA and a certificate for akun.shop-portal.example and *.shop-portal.example (made once),
# that CA trusted by the system (curl, node --use-openssl-ca), Mono (cert-sync) and Chromium (NSS
# db in $HOME/.pki/nssdb), the account host in /etc/hosts, and the server started on 127.0.0.1:443.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${KC_ACCOUNT_STATE:-/var/lib/kc-account-service}
command -v openssl >/dev/null && command -v certutil >/dev/null && command -v node >/dev/null && command -v cert-sync >/dev/null ||
  DEBIAN_FRONTEND=noninteractive apt-get install -y openssl libnss3-tools nodejs ca-certificates-mono >/dev/null
mkdir -p "$state"
cd "$state"
if [ ! -f server.crt ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=KC stand-in account service CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout ca.key -out ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=akun.shop-portal.example" -keyout server.key -out server.csr 2>/dev/null
  printf 'subjectAltName=DNS:akun.shop-portal.example,DNS:*.shop-portal.example\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\nkeyUsage=critical,digitalSignature,keyEncipherment\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 397 -extfile server.ext -out server.crt 2>/dev/null
fi
if ! cmp -s ca.crt /usr/local/share/ca-certificates/kc-account-service-ca.crt; then
  cp ca.crt /usr/local/share/ca-certificates/kc-account-service-ca.crt
  update-ca-certificates >/dev/null 2>&1
  cert-sync /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
nss="sql:$HOME/.pki/nssdb"
if ! certutil -d "$nss" -L -n "KC stand-in account service CA" >/dev/null 2>&1; then
  mkdir -p "$HOME/.pki/nssdb"
  [ -f "$HOME/.pki/nssdb/cert9.db" ] || certutil -d "$nss" -N --empty-password
  certutil -d "$nss" -A -t "C,," -n "KC stand-in account service CA" -i ca.crt
fi
grep -q '[[:space:]]akun\.shop-portal\.example\([[:space:]]\|$\)' /etc/hosts || echo "127.0.0.1 akun.shop-portal.example" >> /etc/hosts
if ! (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null; then
  KC_ACCOUNT_STATE="$state" setsid nohup node "$here/server.mjs" >"$state/server.log" 2>&1 &
  for i in 1 2 3 4 5 6 7 8 9 10; do (exec 3<>/dev/tcp/127.0.0.1/443) 2>/dev/null && break; sleep 0.5; done
fi
