#!/bin/bash
# Starts the narrator in this folder with the stand-ins of stubs/: the speech service on
# port ${TTS_PORT:-8080}, reached through http_proxy, and madplay.exe copied here when missing.
root=$(cd "$(dirname "$0")/.." && pwd)
port=${TTS_PORT:-8080}
python3 "$root/stubs/tts_server.py" "$port" &
server=$!
[ -e madplay.exe ] || cp "$root/stubs/madplay.exe" .
MONO_IOMAP=all http_proxy=http://127.0.0.1:$port mono "$root/bin/Debug/net48/SCI_Narrate.exe"
status=$?
kill $server
exit $status
