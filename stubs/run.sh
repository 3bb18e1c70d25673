#!/bin/bash
# Starts the program as a user would here: the stand-ins (stubs/start.sh), a build of src/, then the
# program under Mono on an Xvfb display (DISPLAY, else :99), from its own folder: its data files live
# beside the exe, read both from the working folder and from Application.StartupPath.
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
bash "$ROOT/stubs/start.sh"
OUTROOT=/tmp/opencart-run dotnet build "$ROOT/src/Opencart_Pazaryeri_Entegrasyonu.csproj" -nologo -v q -clp:ErrorsOnly
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  pgrep -f "Xvfb :99" >/dev/null || { Xvfb :99 -screen 0 1600x1000x24 >/dev/null 2>&1 & sleep 1; }
fi
cd /tmp/opencart-run/bin/Opencart_Pazaryeri_Entegrasyonu/net48
LANG=tr_TR.UTF-8 MONO_IOMAP=all exec mono Opencart_Pazaryeri_Entegrasyonu.exe
