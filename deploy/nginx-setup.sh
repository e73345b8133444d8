#!/usr/bin/env bash
# Prepares Debian's nginx for the configs the API writes: the folders and files those configs name
# (self-signed catch-all certificate, block-exploits snippet, websocket map, proxy cache zone, ACME webroot),
# without Debian's own default site (the API writes its own default server), then starts nginx.
set -euo pipefail

rm -f /etc/nginx/sites-enabled/default
mkdir -p /etc/nginx/conf.d /etc/nginx/ssl/default /etc/nginx/error-pages /etc/nginx/snippets /etc/nginx/access-lists \
    /etc/letsencrypt/live /var/cache/nginx/garvirio /var/www/html/.well-known/acme-challenge /var/log/garvirio-net

if [ ! -f /etc/nginx/ssl/default/default.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
        -keyout /etc/nginx/ssl/default/default.key -out /etc/nginx/ssl/default/default.crt 2>/dev/null
fi

# Streams: Debian ships the stream module apart; the API's stream-{id}.conf files sit in conf.d too, so the http
# block includes the other files there ([!s]*.conf) and a top-level stream block includes the stream files.
dpkg -s libnginx-mod-stream >/dev/null 2>&1 || apt-get install -y -qq libnginx-mod-stream >/dev/null
sed -i 's#include /etc/nginx/conf.d/\*\.conf;#include /etc/nginx/conf.d/[!s]*.conf;#' /etc/nginx/nginx.conf
grep -q '^stream {' /etc/nginx/nginx.conf || printf '\nstream {\n\tinclude /etc/nginx/conf.d/stream-*.conf;\n}\n' >> /etc/nginx/nginx.conf

# ACME HTTP-01: the challenge files under /var/www/html answer on port 80 even before the API has written its own
# default server (which serves them too and then takes the unknown names).
cat > /etc/nginx/conf.d/acme-webroot.conf <<'CONF'
server {
    listen 80;
    server_name acme-webroot.invalid;
    location /.well-known/acme-challenge/ {
        root /var/www/html;
        try_files $uri =404;
    }
}
CONF

cat > /etc/nginx/snippets/block-exploits.conf <<'CONF'
# Refuses requests whose query string carries common injection and traversal patterns.
if ($query_string ~* "(<|%3C).*script.*(>|%3E)|\.\./|union.*select|concat.*\(|GLOBALS(=|\[|%[0-9A-Z]{0,2})|_REQUEST(=|\[|%[0-9A-Z]{0,2})|proc/self/environ|base64_(en|de)code\(") {
    return 403;
}
CONF

cat > /etc/nginx/conf.d/garvirio-http.conf <<'CONF'
# http-level pieces the generated proxy hosts use: the websocket Connection header, the proxy cache zone and the access log.
map $http_upgrade $connection_upgrade {
    default upgrade;
    ''      close;
}
proxy_cache_path /var/cache/nginx/garvirio levels=1:2 keys_zone=garvirio_cache:10m max_size=256m inactive=60m;
# The access log in the format MetricsAggregationBackgroundService parses into per-host metrics.
log_format garvirio '$remote_addr - - [$time_local] "$request" $status $body_bytes_sent "$http_referer" "$http_user_agent" "$http_host"';
access_log /var/log/garvirio-net/nginx-access.log garvirio;
# Room in the server_name hash for the hosts' 62-character onion addresses.
server_names_hash_bucket_size 128;
CONF

nginx -t
if [ -s /run/nginx.pid ] && kill -0 "$(cat /run/nginx.pid)" 2>/dev/null; then nginx -s reload; else nginx; fi
