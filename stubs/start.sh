#!/bin/sh
# Starts the stand-ins in the background: pcscd, one virtual YubiKey (stubs/yubikey.py) and the server (stubs/server.py).
# What already runs is left running.
cd "$(dirname "$0")"
pgrep -x pcscd > /dev/null || pcscd
pgrep -f "yubikey.py" > /dev/null || nohup python3 yubikey.py > /tmp/hardware-token-handler-yubikey.log 2>&1 &
pgrep -f "server.py" > /dev/null || nohup python3 server.py "$@" > /tmp/hardware-token-handler-server.log 2>&1 &
sleep 2
