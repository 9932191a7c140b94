#!/bin/bash
# Starts the installed eidconfig-belgium on a machine without a card reader, a card or a desktop:
# pcscd with the vsmartcard-vpcd virtual reader (needs root), a virtual eID card in it (vcard.py),
# the SoftHSM token (softhsm-token.sh), the libbeid stand-in with its sample card (stubs/card),
# both D-Bus buses (two dbus-run-sessions), and Xvfb when there is no display.
# Usage: stubs/run-here.sh [program arguments]
cd "$(dirname "$0")/.." || exit 1
pgrep -x pcscd >/dev/null || { pcscd; sleep 1; }
. stubs/softhsm-token.sh "${EIDCONFIG_STATE:-/tmp/eidconfig-here}"
# Waits until pcscd shows reader 0 with (Yes) or without (No) a card: a card that the window's first
# reading and the card monitor see at different moments raises no event.
reader() { for _ in {1..50}; do opensc-tool -l 2>/dev/null | grep -q "^0 *$1" && break; sleep 0.2; done; }
reader No # until the card of a last start is out
python3 stubs/vcard.py "3B 98 13 40 0A A5 03 01 01 01 AD 13 11" & card=$!
trap 'kill $card' EXIT
reader Yes
export BEID_CARD_DIR=$PWD/stubs/card LD_LIBRARY_PATH=$PWD/stubs/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
# The outer session bus serves as the system bus: dbus-sharp shares one connection between two
# buses of the same address, and its GLib main loop then hangs.
run=(dbus-run-session -- sh -c 'DBUS_SYSTEM_BUS_ADDRESS=$DBUS_SESSION_BUS_ADDRESS exec dbus-run-session -- eidconfig-belgium "$@"' sh)
[ -n "$DISPLAY" ] || run=(xvfb-run -a -s "-screen 0 1024x768x24" "${run[@]}")
"${run[@]}" "$@"
