#!/usr/bin/env bash
# Builds the launcher with the stand-in release key into run/game, makes a release in run/release
# (the stand-in game, a pack .idx/.data pair, one more data file), serves it with the stand-in
# release server on 127.0.0.1:$PORT and opens the launcher window. Needs an X display.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd); run=$here/run; port=${PORT:-8765}
dotnet build "$here/src" -nologo -v q -p:StandIn=true -o "$run/game"
dotnet build "$here/stubs/game" -nologo -v q -o "$run/tools"
dotnet build "$here/stubs/server" -nologo -v q -o "$run/tools"
printf '{\n  "updateUrl": "http://127.0.0.1:%s/",\n  "title": "Metin2"\n}\n' "$port" > "$run/game/launcher.json"
if [ ! -d "$run/release" ]; then
  mkdir -p "$run/release/pack" "$run/release/data"
  cp "$run/tools/Metin2Release.exe" "$run/release/"
  printf 'root index\n' > "$run/release/pack/root.idx"
  printf 'root data\n' > "$run/release/pack/root.data"
  printf 'locale tr\n' > "$run/release/data/locale.txt"
fi
mono "$run/tools/ReleaseServer.exe" "$run/release" 1.0.0 1 "$port" &
trap 'kill $!' EXIT
sleep 1
cd "$run/game" && mono OyunuBaslat.exe
