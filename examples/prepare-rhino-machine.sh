#!/usr/bin/env bash
# Prepares a machine state for examples/BurnHost under Mono: Rhino 7 and 8 installed, as the
# installer's host detection reads them: an HKLM entry in Mono's file-backed registry and a 64-bit
# Rhino.exe of that version under the install path. Mono resolves the registry's Windows path
# (C:\Program Files\...) under the current directory, so BurnHost runs from DIR with MONO_IOMAP=all.
set -euo pipefail
dir=${1:-/tmp/rhino-machine}
for host in 7:7.38.24338.17001 8:8.0.23304.9001; do
  major=${host%%:*} version=${host#*:}
  system="$dir/C:/Program Files/Rhino $major/System"
  mkdir -p "$system"
  echo "[assembly: System.Reflection.AssemblyFileVersion(\"$version\")] class Rhino { static void Main() { } }" > "$system/Rhino.cs"
  mcs -platform:x64 -out:"$system/Rhino.exe" "$system/Rhino.cs" && rm "$system/Rhino.cs"
  key=/etc/mono/registry/LocalMachine/software/mcneel/rhinoceros/$major.0/install
  mkdir -p "$key"
  printf '<values>\n<value name="InstallPath" type="string">C:\\Program Files\\Rhino %s</value>\n</values>\n' "$major" > "$key/values.xml"
done
echo "Rhino 7 and 8 installed under $dir"
