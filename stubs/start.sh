#!/usr/bin/env bash
# Starts the launcher against the patch server replacement on this machine (run from the project root):
# builds src and both stubs, serves the game stand-in's build from stubs/served/, runs the launcher
# under Mono with this script's arguments (they reach the game through "Jogar"), and stops the server
# when the launcher exits.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build src -v q -nologo
dotnet build stubs/GameStandIn -v q -nologo -o stubs/served
dotnet build stubs/PatchServer -v q -nologo
dotnet stubs/PatchServer/bin/Debug/net10.0/PatchServer.dll stubs/served 1.0.0 --urls http://127.0.0.1:5080 &
server=$!
trap 'kill $server' EXIT
for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/5080) 2>/dev/null && break; sleep 0.2; done
cp stubs/launcher.json src/bin/Debug/net48/
mono src/bin/Debug/net48/TantraLauncher.exe "$@"
