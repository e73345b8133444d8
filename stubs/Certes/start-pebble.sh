#!/usr/bin/env bash
# Part of the stand-in for the Certes ACME client library: starts the ACME server it talks to here, Debian's pebble,
# with pebble-challtestsrv as its DNS (every name resolves to 127.0.0.1, so HTTP-01 is checked against nginx on
# 127.0.0.1:80). Both bind to 127.0.0.1 and log to /tmp. Pebble's TLS certificate is signed by a root made here;
# the settings that point the stand-in at pebble and trust that root are printed as export lines:
#   eval "$(stubs/Certes/start-pebble.sh)"
# Needs: apt-get install -y pebble openssl. Does nothing but print when pebble already answers.
set -euo pipefail
dir=${PEBBLE_DIR:-/tmp/pebble}
url=https://127.0.0.1:14000/dir
mkdir -p "$dir"
ready() {
	if command -v curl >/dev/null; then curl -sf --cacert "$dir/root.pem" "$url" >/dev/null 2>&1
	else (exec 3<>/dev/tcp/127.0.0.1/14000) 2>/dev/null; fi
}

if ! ready; then
	if [ ! -f "$dir/cert.pem" ]; then
		openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 3650 -subj "/CN=pebble test root" \
			-addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign,cRLSign \
			-keyout "$dir/root.key" -out "$dir/root.pem" 2>/dev/null
		openssl req -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -subj "/CN=localhost" \
			-keyout "$dir/key.pem" -out "$dir/cert.csr" 2>/dev/null
		printf 'subjectAltName=DNS:localhost,IP:127.0.0.1\nextendedKeyUsage=serverAuth\n' > "$dir/cert.ext"
		openssl x509 -req -in "$dir/cert.csr" -CA "$dir/root.pem" -CAkey "$dir/root.key" -CAcreateserial -days 3650 \
			-extfile "$dir/cert.ext" -out "$dir/cert.pem" 2>/dev/null
	fi
	cat > "$dir/pebble-config.json" <<JSON
{ "pebble": { "listenAddress": "127.0.0.1:14000", "managementListenAddress": "127.0.0.1:15000",
  "certificate": "$dir/cert.pem", "privateKey": "$dir/key.pem", "httpPort": 80, "tlsPort": 443,
  "ocspResponderURL": "", "externalAccountBindingRequired": false } }
JSON
	setsid nohup pebble-challtestsrv -defaultIPv4 127.0.0.1 -defaultIPv6 "" -dns01 127.0.0.1:8053 -management 127.0.0.1:8055 \
		-http01 "" -https01 "" -tlsalpn01 "" </dev/null >/tmp/pebble-challtestsrv.log 2>&1 &
	PEBBLE_VA_NOSLEEP=1 PEBBLE_WFE_NONCEREJECT=0 PEBBLE_AUTHZREUSE=0 setsid nohup pebble -config "$dir/pebble-config.json" -dnsserver 127.0.0.1:8053 \
		</dev/null >/tmp/pebble.log 2>&1 &
	for _ in $(seq 60); do ready && break; sleep 0.5; done
	ready || { echo "pebble did not answer at $url (see /tmp/pebble.log)" >&2; exit 1; }
fi

echo "export ACME_DIRECTORY_URL=$url"
echo "export ACME_STAGING_DIRECTORY_URL=$url"
echo "export ACME_TRUSTED_ROOT_PEM=$dir/root.pem"
