#!/usr/bin/env bash
# Installs what the tests need with apt-get (run as root, as CI does). Safe to run again.
set -euo pipefail
packages=(openssh-server openssh-client python3-pyftpdlib python3-openssl openssl)
missing=()
for p in "${packages[@]}"; do dpkg -s "$p" >/dev/null 2>&1 || missing+=("$p"); done
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y "${missing[@]}"
fi
# sshd's privilege separation folder, and the local user the SFTP tests log in as.
mkdir -p /run/sshd
id welnelix >/dev/null 2>&1 || { useradd -m welnelix && echo 'welnelix:welnelix-pw' | chpasswd; }
