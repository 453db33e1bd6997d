#!/bin/sh
# Stand-in for the LANVEDOR Cloud Linux installer: copies the app to /opt/lanvedor-cloud and writes
# its Caddyfile and a 5-minute cron entry for cron.php. It installs and starts no PHP or Caddy.
set -e
port=80 domain= email=
while [ $# -gt 0 ]; do
  case "$1" in
    --port) port=$2; shift 2 ;;
    --domain) domain=$2; shift 2 ;;
    --email) email=$2; shift 2 ;;
    *) echo "unknown option: $1" >&2; exit 2 ;;
  esac
done
ziel=/opt/lanvedor-cloud
echo "== Copying the app to $ziel"
mkdir -p "$ziel"
cp -R "$(dirname "$0")/app/." "$ziel/"
echo "== Writing the Caddyfile"
{
  [ -z "$email" ] || printf '{\n\temail %s\n}\n\n' "$email"
  printf 'http://:%s%s {\n\troot * %s\n\tphp_fastcgi 127.0.0.1:9000\n\tfile_server\n}\n' "$port" "${domain:+, $domain}" "$ziel"
} > "$ziel/Caddyfile"
echo "== Setting up the schedule"
mkdir -p /etc/cron.d
echo "*/5 * * * * root php $ziel/cron.php" > /etc/cron.d/lanvedor-cloud
echo "== Done"
