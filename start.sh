#!/usr/bin/env bash
# Starts the service with its stand-ins: the server database (MariaDB), the SMTP server
# (aiosmtpd on localhost:2525, STARTTLS required) and the manual audit API (localhost:5080).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/db.sh

if ! /usr/bin/python3 -c "import aiosmtpd" 2>/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3-aiosmtpd >/dev/null
fi
if [ ! -f stubs/tls/localhost.crt ]; then
  mkdir -p stubs/tls
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" -addext "subjectAltName=DNS:localhost" \
    -keyout stubs/tls/localhost.key -out stubs/tls/localhost.crt 2>/dev/null
fi
if ! cmp -s stubs/tls/localhost.crt /usr/local/share/ca-certificates/monitoring-smtp-localhost.crt; then
  cp stubs/tls/localhost.crt /usr/local/share/ca-certificates/monitoring-smtp-localhost.crt
  update-ca-certificates >/dev/null
fi
mkdir -p stubs/logs
/usr/bin/python3 -m aiosmtpd -n -l localhost:2525 --tlscert stubs/tls/localhost.crt --tlskey stubs/tls/localhost.key \
  -c aiosmtpd.handlers.Mailbox stubs/mail > stubs/logs/smtp.log 2>&1 &
dotnet run --project stubs/AuditApi -- http://localhost:5080/ > stubs/logs/auditapi.log 2>&1 &
trap 'kill $(jobs -p) 2>/dev/null' EXIT

mkdir -p /var/tmp/plazamonitor/ImageVideo /var/tmp/plazamonitor/DbBackup
cd src && dotnet run -- "$@"
