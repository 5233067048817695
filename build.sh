#!/usr/bin/env bash
# Builds Setup.exe into build/package/ beside the app and VC++ stand-ins, as the ZIP lays them out,
# and the PowerShell stand-in where the setup looks for it under Mono, relative to build/.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p build/package build/WindowsPowerShell/v1.0
dotnet build src/websites/Setup/Setup.csproj -c Release -o build/package -nologo
mcs -out:build/package/galrovan_accounting.exe stubs/galrovan_accounting.cs
mcs -out:build/package/vc_redist.x64.exe stubs/vc_redist.cs
mcs -out:build/WindowsPowerShell/v1.0/powershell.exe stubs/powershell.cs
