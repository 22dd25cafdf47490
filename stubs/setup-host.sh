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
