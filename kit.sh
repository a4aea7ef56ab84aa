#!/usr/bin/env bash
# Lays out the download in one folder (default ./kit): "Install Seltabex Bell.exe" beside
# "Seltabex Bell setup files/", which holds ZalsaVex.exe with its files and Assets/, and under
# Shell/ DaltaTra.exe with its files and ManagedShell.dll. The setup and the shell are built for
# Windows (win-x64, using the machine's .NET 8 runtime) wherever this runs.
set -euo pipefail
cd "$(dirname "$0")"
kit=$(realpath -m "${1:-kit}")
setup="$kit/Seltabex Bell setup files"
windows=(-c Release -r win-x64 --self-contained false)
dotnet publish Install/Install.csproj -c Release -o "$kit"
dotnet publish ZalsaVex/ZalsaVex.csproj "${windows[@]}" -o "$setup"
dotnet publish DaltaTra/DaltaTra.csproj "${windows[@]}" -o "$setup/Shell"
