#!/bin/bash
# Sets up the data-service stand-in (host.mjs, run by runtime/node.exe): Debian's Node.js.
set -e
command -v node >/dev/null || DEBIAN_FRONTEND=noninteractive apt-get install -y nodejs >/dev/null
chmod +x "$(dirname "$0")/node.exe"
