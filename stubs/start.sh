#!/usr/bin/env bash
# Starts the launcher against the stand-ins: builds, starts the portal stand-in on 127.0.0.1, lays
# out run/ (run/Launcher is the launcher's working folder, the game goes to run/TERA) and starts the
# built launcher from run/Launcher. The portal keeps running until stopped (Ctrl+C).
set -euo pipefail
cd "$(dirname "$0")/.."
root=$PWD
url=http://127.0.0.1:${PORTAL_PORT:-5080}

dotnet build PriveRen.Launcher.sln -nologo -v q
mkdir -p run/Launcher run/Toolbox/Binaries
cp stubs/Toolbox/TR.exe run/Toolbox/Binaries/TR.exe
if [ ! -d run/portal ]; then
  cp -r stubs/Portal/data run/portal
  # A larger client file, so that a download lasts long enough to be paused by hand.
  head -c 8M /dev/urandom > run/portal/client/S1Game/CookedPC/Textures.gpk
fi

dotnet stubs/Portal/bin/Debug/net10.0/Portal.dll --urls "$url" --data run/portal --Logging:LogLevel:Default=Warning --bytesPerSecond 524288 &
portal=$!
trap 'kill $portal' EXIT
until curl -s -o /dev/null "$url/api/launcher"; do sleep 0.5; done

cd run/Launcher
PRIVEREN_URL=$url PRIVEREN_RELAY=${url/http/ws}/relay "$root/PriveRen.Launcher.GUI/bin/Debug/net10.0/PriveRen.Launcher.GUI" &
wait $portal
