#!/bin/bash
# eIDconfig-belgium helper: enables or disables the Belgian eID card (its PKCS#11 module) in the
# NSS databases of Evolution, Firefox, OpenOffice and Thunderbird, shows their status and changes
# the card's PIN.
#   -e|-d <application> [-f <profile name>]   enable or disable eID for an application
#   -s                                        one "<Application>: enabled|disabled|partial" line each
#   -p <old PIN> -n <new PIN>                 change the PIN
#   -p                                        change the PIN; the old and the new PIN come on
#                                             standard input, one a line
# EIDCONFIG_PKCS11_MODULE names the card's PKCS#11 module.

MODULE=${EIDCONFIG_PKCS11_MODULE:-/usr/lib/libbeidpkcs11.so}
MODULE_NAME="Belgium eID"
APPLICATIONS="Evolution Firefox OpenOffice Thunderbird"
OPENOFFICE_DB=$HOME/.ooo-2.0/user
OPENOFFICE_EXPORT='export MOZILLA_CERTIFICATE_FOLDER=$HOME/.ooo-2.0/user'
LOGIN_PROFILE=$HOME/.profile

# Prints the NSS database folders of an application, one a line; for Firefox and Thunderbird
# those of every profile in profiles.ini, or only of the profile named $2.
databases() {
	local dir
	case $1 in
	Evolution) echo "$HOME/.pki/nssdb" ;;
	OpenOffice) echo "$OPENOFFICE_DB" ;;
	Firefox|Thunderbird)
		if [ "$1" = Firefox ]; then dir=$HOME/.mozilla/firefox; else dir=$HOME/.thunderbird; fi
		[ -f "$dir/profiles.ini" ] || return 0
		awk -v dir="$dir" -v want="$2" '
			function flush() { if (path != "" && (want == "" || name == want)) print (relative ? dir "/" path : path) }
			/^\[/ { flush(); name = ""; path = ""; relative = 0 }
			/^Name=/ { name = substr($0, 6) }
			/^Path=/ { path = substr($0, 6) }
			/^IsRelative=1/ { relative = 1 }
			END { flush() }' "$dir/profiles.ini" ;;
	esac
}

has_module() {
	modutil -dbdir "sql:$1" -list "$MODULE_NAME" >/dev/null 2>&1
}

# Registers (enable) or removes (disable) the module in each database of an application.
configure() {
	local action=$1 application=$2 profile=$3 db done=0
	[ -f "$MODULE" ] || { echo "The eID PKCS#11 module $MODULE is not installed." >&2; return 1; }
	while read -r db; do
		[ -n "$db" ] || continue
		if [ ! -d "$db" ] && [ "$action" = enable ] && [ "$application" = Evolution -o "$application" = OpenOffice ]; then
			mkdir -p "$db" && certutil -N --empty-password -d "sql:$db" || return 1
		fi
		if [ "$action" = enable ]; then
			has_module "$db" || modutil -dbdir "sql:$db" -add "$MODULE_NAME" -libfile "$MODULE" -force >/dev/null || return 1
		elif has_module "$db"; then
			modutil -dbdir "sql:$db" -delete "$MODULE_NAME" -force >/dev/null || return 1
		fi
		done=1
	done < <(databases "$application" "$profile")
	if [ $done = 0 ]; then
		echo "$application: no ${profile:+profile named \"$profile\" or no }database to configure." >&2
		return 1
	fi
	if [ "$application" = OpenOffice ]; then
		[ -f "$LOGIN_PROFILE" ] && sed -i "\|^$OPENOFFICE_EXPORT\$|d" "$LOGIN_PROFILE"
		[ "$action" = enable ] && echo "$OPENOFFICE_EXPORT" >> "$LOGIN_PROFILE"
	fi
	return 0
}

status() {
	local db enabled=0 total=0
	while read -r db; do
		[ -n "$db" ] || continue
		total=$((total + 1))
		has_module "$db" && enabled=$((enabled + 1))
	done < <(databases "$1")
	if [ $enabled = 0 ]; then echo "$1: disabled"
	elif [ $enabled = $total ]; then echo "$1: enabled"
	else echo "$1: partial"
	fi
}

case "$1" in
-e|-d)
	[ "$1" = -e ] && action=enable || action=disable
	[ "$3" = -f ] && profile=$4
	configure $action "$2" "$profile" ;;
-s)
	for application in $APPLICATIONS; do status $application; done ;;
-p)
	if [ $# = 1 ]; then read -r OLD_PIN && read -r NEW_PIN || exit 2
	else [ "$3" = -n ] || exit 2; OLD_PIN=$2 NEW_PIN=$4; fi
	# pkcs11-tool reads the PINs from the environment, so that no process list shows them.
	export OLD_PIN NEW_PIN
	pkcs11-tool --module "$MODULE" --change-pin --pin env:OLD_PIN --new-pin env:NEW_PIN >/dev/null ;;
*)
	echo "Usage: $0 -e|-d <application> [-f <profile name>] | -s | -p [<old PIN> -n <new PIN>]" >&2
	exit 2 ;;
esac
