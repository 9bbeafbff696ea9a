#!/usr/bin/env bash
# Stand-in for the company's smart card: a SoftHSM2 token (Debian's softhsm2) holding a test
# signer certificate and its key, and the same pair as a PFX for the certificate store stand-in.
# The reader is stubs/reader.c over SoftHSM, linked where Pkcs11Signer loads the card's library.
#   token.sh ready [DIR]  make the token once, and link it as DIR/eTPKCS11.dll (DIR: the current folder)
#   token.sh out | in     take the token out of the reader, or put it back
# The token's user PIN is 1234.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
tokens=/var/lib/softhsm/tokens
work=${HOME}/.cache/obbedor-token
store=${HOME}/.config/ObbeDor-store
module=/usr/lib/softhsm/libsofthsm2.so
reader=$work/reader.so
pin=1234

case "${1:-ready}" in
  out) [ -d "$tokens.out" ] || { mv "$tokens" "$tokens.out"; mkdir -p "$tokens"; }; exit 0 ;;
  in) [ -d "$tokens.out" ] && { rm -rf "$tokens"; mv "$tokens.out" "$tokens"; }; exit 0 ;;
  ready) ;;
  *) echo "usage: $0 ready [DIR] | out | in" >&2; exit 2 ;;
esac

mkdir -p "${2:-.}" && ln -sf "$reader" "${2:-.}/eTPKCS11.dll"
if [ -d "$tokens.out" ]; then "$0" in; fi
if softhsm2-util --show-slots 2>/dev/null | grep -q "Label:.*ObbeDor" && [ -f "$store/signer.pfx" ] && [ -f "$reader" ]; then exit 0; fi

rm -rf "$work" && mkdir -p "$work" "$store" "$tokens" && cd "$work"
gcc -shared -fPIC -I/usr/include/p11-kit-1 -o "$reader" "$here/reader.c" \
  -Wl,--no-as-needed -L/usr/lib/softhsm -l:libsofthsm2.so -Wl,-rpath,/usr/lib/softhsm -ldl
printf '[signer]\nbasicConstraints = CA:false\nkeyUsage = critical, digitalSignature, nonRepudiation\n' > ext.cnf
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 \
  -subj "/C=MK/O=KIBS Test/CN=KIBS Test Qualified CA" \
  -addext "basicConstraints = critical, CA:true" -addext "keyUsage = critical, keyCertSign, cRLSign" 2>/dev/null
openssl req -newkey rsa:2048 -nodes -keyout signer.key -out signer.csr \
  -subj "/C=MK/O=Test Company DOOEL/CN=Test Signer" 2>/dev/null
openssl x509 -req -in signer.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 730 \
  -extfile ext.cnf -extensions signer -out signer.crt 2>/dev/null
openssl pkcs8 -topk8 -nocrypt -in signer.key -out signer.p8
openssl x509 -in signer.crt -outform der -out signer.der

# A fresh token in the first free slot, the key and the certificate under one ID.
softhsm2-util --delete-token --token ObbeDor >/dev/null 2>&1 || true
softhsm2-util --init-token --free --label ObbeDor --pin "$pin" --so-pin 87654321 >/dev/null
softhsm2-util --import signer.p8 --token ObbeDor --label signer --id 01 --pin "$pin" >/dev/null
pkcs11-tool --module "$module" --token-label ObbeDor --login --pin "$pin" \
  --write-object signer.der --type cert --id 01 --label signer >/dev/null

# Mono reads a PBE-SHA1-3DES PKCS#12, not OpenSSL 3's default.
openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 \
  -inkey signer.key -in signer.crt -passout pass: -out "$store/signer.pfx"
echo "token ready: $(openssl x509 -in signer.crt -noout -serial)"
