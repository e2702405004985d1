#!/usr/bin/env bash
# Maps the service's three host names to this machine, where stubs/Server stands in for them.
# Run as root; the line is added to the hosts file only when it is missing.
set -euo pipefail
line="127.0.0.1 vpn-service.example sub.vpn-service.example updates.example"
grep -qxF "$line" /etc/hosts || echo "$line" >> /etc/hosts
