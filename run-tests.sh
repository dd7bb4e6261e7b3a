#!/usr/bin/env bash
# Builds the whole solution and runs every test with a fresh home and temp folder, so settings,
# the asset library, autosave and updates write nowhere but there.
set -euo pipefail
cd "$(dirname "$0")"
free_port() { python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'; }

dotnet build App.slnx -nologo -v q
dotnet build stubs/LicenseServer -nologo -v q

# Update stand-in (stubs/UpdateServer): UpdateServiceTests start it themselves on one port over
# https, with a self-signed localhost certificate that the test process trusts through SSL_CERT_FILE.
dotnet build stubs/UpdateServer -nologo -v q
update_certs=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
  -keyout "$update_certs/key.pem" -out "$update_certs/cert.pem" 2>/dev/null
update_port=$(free_port)
export UPDATE_SERVER_URL="https://localhost:$update_port" SSL_CERT_FILE="$update_certs/cert.pem" \
  UPDATE_STUB_DLL="$PWD/stubs/UpdateServer/bin/Debug/net10.0/UpdateServer.dll" \
  UPDATE_STUB_CERT="$update_certs/cert.pem" UPDATE_STUB_KEY="$update_certs/key.pem"

work=$(mktemp -d)
export HOME="$work/home" XDG_CONFIG_HOME="$work/home/.config" TMPDIR="$work/tmp" DOTNET_CLI_HOME="$work/home"
mkdir -p "$XDG_CONFIG_HOME" "$TMPDIR"

# Licence stand-in (stubs/LicenseServer): started on a free local port, stopped on exit. A second,
# filtered run points the client at a closed port for the unreachable-server test.
license_port=$(free_port)
dotnet stubs/LicenseServer/bin/Debug/net10.0/LicenseServer.dll --urls "http://127.0.0.1:$license_port" >"$work/license-server.log" 2>&1 &
license_pid=$!
trap 'kill "$license_pid" 2>/dev/null || true' EXIT
export LICENSE_SERVER_URL="http://127.0.0.1:$license_port"
for _ in $(seq 100); do curl -s -o /dev/null "$LICENSE_SERVER_URL" && break; sleep 0.2; done
LICENSE_SERVER_URL="http://127.0.0.1:$(free_port)" dotnet test tests/App.Tests --no-build -nologo --filter "Server=Unreachable"

dotnet test tests/App.Tests --no-build -nologo --filter "Server!=Unreachable"
