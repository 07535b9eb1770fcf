#!/usr/bin/env bash
# Stand-in setup for the engineering host (stubs/Siemens.Engineering): builds it and installs it for each
# version given (default V18) the way the host's installer lays itself out:
#   <root>/Portal Vnn/PublicAPI/Vnn/Siemens.Engineering.dll and <root>/Portal Vnn/Bin/Siemens.Automation.Portal.exe
#   (with the safety option package stubs/Siemens.Simatic.Safety.Openness beside it: Bin/Siemens.Simatic.Safety.Openness.dll)
#   HKLM\SOFTWARE\Siemens\Automation\Openness\nn.0\PublicAPI\nn.0.0.0, value Siemens.Engineering = the dll's path
# (Mono's registry: $MONO_REGISTRY_PATH, else /etc/mono/registry, so run it as root or set MONO_REGISTRY_PATH),
# and creates the local group "Siemens TIA Openness" in the local-group store ($LOCALGROUPS_DIR, default
# /var/lib/localgroups) with the installing user in it.
# Usage: stubs/setup-engineering-host.sh [V18 V19 ...]; $ENGINEERING_STANDIN_ROOT sets <root> (default /opt/engineering-standin).
set -euo pipefail
cd "$(dirname "$0")/.."
root="${ENGINEERING_STANDIN_ROOT:-/opt/engineering-standin}"
groups="${LOCALGROUPS_DIR:-/var/lib/localgroups}"
[ $# -gt 0 ] || set -- V18

dotnet build stubs/Siemens.Engineering/Siemens.Engineering.csproj -nologo -v q
dotnet build stubs/Siemens.Engineering/Portal/Siemens.Automation.Portal.csproj -nologo -v q
dotnet build stubs/Siemens.Simatic.Safety.Openness/Siemens.Simatic.Safety.Openness.csproj -nologo -v q
built=stubs/Siemens.Engineering/bin/Debug/net48

registry=""
for version in "$@"; do
    n="${version#[Vv]}"
    install="$root/Portal V$n"
    mkdir -p "$install/PublicAPI/V$n" "$install/Bin"
    cp "$built/Siemens.Engineering.dll" "$install/PublicAPI/V$n/"
    cp "$built/Siemens.Automation.Portal.exe" "$install/Bin/"
    cp stubs/Siemens.Simatic.Safety.Openness/bin/Debug/net48/Siemens.Simatic.Safety.Openness.dll "$install/Bin/"
    registry+='Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Siemens\Automation\Openness\'"$n"'.0\PublicAPI\'"$n"'.0.0.0").SetValue("Siemens.Engineering", @"'"$install/PublicAPI/V$n/Siemens.Engineering.dll"'");'
    echo "installed V$n: $install"
done
csharp -e "$registry"

mkdir -p "$groups"
member="${SUDO_USER:-$(id -un)}"
grep -qixF "$member" "$groups/Siemens TIA Openness" 2>/dev/null || echo "$member" >> "$groups/Siemens TIA Openness"
echo "local group 'Siemens TIA Openness' in $groups holds: $(tr '\n' ' ' < "$groups/Siemens TIA Openness")"
