#!/usr/bin/env bash
# Starts the server stand-in (127.0.0.1) and the host stand-in over the sample mailbox.
# Whoever starts it gives the licence key and the archive login: OAA_KEY, OAA_ARCHIVE_USER,
# OAA_ARCHIVE_PASSWORD (nothing in the repo holds them). The add-in's ClaudeUrl setting in
# ~/.config/OutlookAIAssistant/config.json is pointed at the server stand-in.
set -euo pipefail
cd "$(dirname "$0")/.."
PORT="${OAA_PORT:-8765}"
mono stubs/Server/bin/Debug/net48/VendorServer.exe --port "$PORT" --mail-archive stubs/mailbox \
  --key "$OAA_KEY" --archive-user "$OAA_ARCHIVE_USER" --archive-password "$OAA_ARCHIVE_PASSWORD" \
  --email "${OAA_EMAIL:-anna.schneider@nordlicht.example}" --limit "${OAA_LIMIT:-2000000}" --latest-build "${OAA_LATEST_BUILD:-B240}" &
trap 'kill $! 2>/dev/null' EXIT
python3 - "$PORT" <<'PY'
import json, os, sys
d = os.path.join(os.environ.get("XDG_CONFIG_HOME") or os.path.expanduser("~/.config"), "OutlookAIAssistant")
os.makedirs(d, exist_ok=True); p = os.path.join(d, "config.json")
c = json.load(open(p, encoding="utf-8-sig")) if os.path.exists(p) else {}
c["ClaudeUrl"] = "http://127.0.0.1:%s/api/claude/proxy" % sys.argv[1]
json.dump(c, open(p, "w"), indent=2)
PY
MONO_IOMAP=all mono stubs/Host/bin/Debug/net48/OutlookHost.exe stubs/mailbox
