#!/bin/bash
# Stand-in for what a Windows host always has and the service expects (run as root; safe to run
# again): the registry key HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion\NetworkList\Profiles
# (Mono keeps HKLM as folders under /etc/mono/registry/LocalMachine, key names lower case), the
# LocalMachine certificate stores the service opens with OpenExistingOnly (Mono keeps them under
# /usr/share/.mono/certs/<store>), and the netsh stand-in on the PATH.
set -e
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"

mkdir -p "/etc/mono/registry/LocalMachine/software/microsoft/windows nt/currentversion/networklist/profiles"

for store in REQUEST My AuthRoot CA; do
    mkdir -p "/usr/share/.mono/certs/$store"
done

chmod +x "$here/netsh"
ln -sf "$here/netsh" /usr/local/bin/netsh
