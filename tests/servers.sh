#!/usr/bin/env bash
# Test servers on 127.0.0.1 for the protocol tabs (see ../shared/notes/servers.md).
# Usage: tests/servers.sh start|stop. Idempotent; installs what is missing with apt.
set -euo pipefail
case "${1:-}" in
  start) ;;
  stop) ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
