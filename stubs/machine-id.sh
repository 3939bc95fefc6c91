#!/bin/sh
# Stand-in for the Windows machine id (HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid), which
# Client.MachineHash reads. Under Mono that key lives in Mono's registry store; this writes the value
# there, in the layout Mono itself writes, as a GUID made from /etc/machine-id. Run as root.
set -eu
id=$(tr -d ' \n' < /etc/machine-id)
echo "$id" | grep -Eqx '[0-9a-f]{32}' || { echo "machine-id.sh: /etc/machine-id is not 32 hex digits" >&2; exit 1; }
guid=$(echo "$id" | sed -E 's/(.{8})(.{4})(.{4})(.{4})(.{12})/\1-\2-\3-\4-\5/')
dir=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
mkdir -p "$dir"
printf '<values>\n<value name="MachineGuid"\ntype="string">%s</value>\n</values>\n' "$guid" > "$dir/values.xml"
echo "MachineGuid $guid"
