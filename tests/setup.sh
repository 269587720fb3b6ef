#!/usr/bin/env bash
# Installs what the tests need with apt-get (run as root, as CI does). Safe to run again.
set -euo pipefail
packages=()
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
