# Builds, installs and tests eidconfig-belgium. deps, install and check run as root.
PACKAGES = mono-devel libgtk2.0-cil-dev libglade2.0-cil-dev libdbus-glib2.0-cil-dev libmono-posix4.0-cil \
	gcc make python3 pcscd libpcsclite1 vsmartcard-vpcd softhsm2 opensc libnss3-tools xvfb xauth dbus yelp
LIBDIR = /usr/lib64/eidconfig-belgium
HELPDIR = /usr/share/gnome/help/eIDconfig-belgium/C
BIN = src/bin/Release/net48

build:
	dotnet build src -c Release

deps:
	apt-get update
	DEBIAN_FRONTEND=noninteractive apt-get install -y --no-install-recommends $(PACKAGES)

install: build
	install -d $(DESTDIR)$(LIBDIR) $(DESTDIR)/usr/bin $(DESTDIR)$(HELPDIR)
	cp $(BIN)/*.exe $(BIN)/*.dll $(BIN)/*.config $(DESTDIR)$(LIBDIR)/
	install -m 755 src/eIDconfig-belgium.sh $(DESTDIR)$(LIBDIR)/
	install -m 755 src/eidconfig-belgium $(DESTDIR)/usr/bin/
	install -m 644 src/help/eIDconfig-belgium.xml $(DESTDIR)$(HELPDIR)/

check: install
	xvfb-run -a env LD_LIBRARY_PATH=$(CURDIR)/stubs/bin dotnet test tests -c Release

.PHONY: build deps install check
