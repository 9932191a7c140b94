# Stand-in for the eID card's PKCS#11 token: a SoftHSM2 token labelled eID with PIN 1234 in the
# folder $1, and EIDCONFIG_PKCS11_MODULE pointed at SoftHSM's module.
# Usage: . stubs/softhsm-token.sh FOLDER
mkdir -p "$1/tokens"
printf 'directories.tokendir = %s/tokens\nobjectstore.backend = file\n' "$(cd "$1" && pwd)" > "$1/softhsm2.conf"
export SOFTHSM2_CONF=$(cd "$1" && pwd)/softhsm2.conf
export EIDCONFIG_PKCS11_MODULE=/usr/lib/softhsm/libsofthsm2.so
[ -n "$(ls -A "$1/tokens")" ] || softhsm2-util --init-token --free --label eID --so-pin 000000 --pin 1234 >/dev/null
