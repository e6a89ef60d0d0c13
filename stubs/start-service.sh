#!/bin/bash
# Starts the service on the stand-in hotel TV install in stubs/HotelTV, as the Windows service
# manager would: it builds, writes InstallLocation into a registry folder of this checkout's own
# (as the hotel TV installer would), then mono-service runs QUAVILOR.exe in the background.
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/src/QUAVILOR.csproj" -v q -nologo
# Mono's registry keeps HKEY_LOCAL_MACHINE\SOFTWARE\Quavilor\HotelTV under these lower-case folders.
key="$root/registry/LocalMachine/software/quavilor/hoteltv"
mkdir -p "$key"
printf '<values>\n<value name="InstallLocation"\ntype="string">%s</value>\n</values>\n' "$root/stubs/HotelTV" > "$key/values.xml"
MONO_IOMAP=all MONO_REGISTRY_PATH="$root/registry" mono-service -l:"$root/service.lock" "$root/src/bin/Debug/net48/QUAVILOR.exe"
