#!/bin/sh
# Stand-in for the Microsoft Edge WebView2 runtime: Debian's Chromium, which stubs/WebView2 drives
# headless over the DevTools protocol. Idempotent; run as root.
set -e
if ! command -v chromium >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y chromium
fi
