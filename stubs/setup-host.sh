#!/usr/bin/env bash
# Host setup for building and running PasslyRadius on Linux (not project code): installs Debian's Mono, which runs the
# net48 build and the test host, and prepares what this machine needs to run the service. Safe to run again.
set -euo pipefail
SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO="sudo"
export DEBIAN_FRONTEND=noninteractive
$SUDO apt-get update -qq
$SUDO apt-get install -y -qq mono-complete >/dev/null
# radclient, a real RADIUS client (NAS) for trying the server by hand; tmux, a terminal for the /a switch's test.
$SUDO apt-get install -y -qq freeradius-utils tmux >/dev/null
# Mono leaves DataProtectionConfigurationProvider unimplemented, and saving a section protected with it writes the
# config without that section. Without the entry, ProtectSection throws first and Settings keeps the file whole.
$SUDO sed -i '/<add name="DataProtectionConfigurationProvider"/,/\/>/d' /etc/mono/4.5/machine.config
# The diagnostics library's minidump calls Windows' dbghelp.dll and kernel32.dll: map both to a small stand-in.
$SUDO gcc -shared -fPIC -O2 -o /usr/local/lib/libpassly-winstub.so "$(dirname "$0")/winstub/winstub.c"
if ! grep -q libpassly-winstub /etc/mono/config; then
  $SUDO sed -i \
    -e 's|^\(\s*\)<dllmap dll="i:kernel32.dll">|&\n\1\t<dllentry dll="/usr/local/lib/libpassly-winstub.so" name="GetCurrentThreadId" target="GetCurrentThreadId"/>|' \
    -e 's|^</configuration>|\t<dllmap dll="i:dbghelp.dll" target="/usr/local/lib/libpassly-winstub.so" os="!windows"/>\n&|' \
    /etc/mono/config
fi
