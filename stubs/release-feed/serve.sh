#!/usr/bin/env bash
# Stand-in for the public release site that hosts the launcher's update feed; it is not that site.
# Writes manifest.json beside the given release zip (its version, the zip's SHA-256 and a
# downloadUrl relative to the manifest), makes a throwaway self-signed certificate for localhost once,
# has Mono trust it, and serves the zip's folder over HTTPS on localhost until it is stopped.
# Usage: serve.sh RELEASE.zip VERSION PORT
set -euo pipefail
zip=$(realpath "$1") version=$2 port=$3
sha256=$(sha256sum "$zip" | cut -d ' ' -f 1)
printf '{ "version": "%s", "downloadUrl": "%s", "sha256": "%s" }\n' "$version" "$(basename "$zip")" "$sha256" >"$(dirname "$zip")/manifest.json"
# One certificate serves every run, so a running launcher that trusts it keeps trusting it.
certificates=${XDG_CACHE_HOME:-$HOME/.cache}/questcompass-release-feed
if ! openssl x509 -checkend 86400 -noout -in "$certificates/cert.pem" >/dev/null 2>&1; then
  mkdir -p "$certificates"
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$certificates/key.pem" -out "$certificates/cert.pem" 2>/dev/null
fi
cert-sync --quiet --user "$certificates/cert.pem" >/dev/null
cd "$(dirname "$zip")"
exec openssl s_server -quiet -WWW -accept "localhost:$port" -cert "$certificates/cert.pem" -key "$certificates/key.pem"
