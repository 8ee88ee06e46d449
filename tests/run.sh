#!/bin/bash
# Drives the built launcher as a user would: each case copies the exe and the start-file stand-in
# into a fresh package folder, runs it with mono (a display must be set: the README runs this under
# xvfb-run), answers its dialogs with xdotool, then checks the exit code and the files.
set -u
cd "$(dirname "$0")/.."
exe=$PWD/bin/Release/net48/GarleliaDesktopLauncher.exe
passed=0 failed=0

check() { # DESCRIPTION COMMAND...: counts one assertion
    if "${@:2}"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi
}

package() { # [START_NAME]: makes a package folder in $d holding the exe and the stand-in
    d=$(mktemp -d)
    cp "$exe" "$d/"
    [ "${1-}" = none ] || cp -p stubs/baslat.bat "$d/${1:-baslat.bat}"
}

# The title's dash is matched by .+: xdotool also reads the window's Latin-1 name, where it is
# three characters.
answer() { # WINDOW_NAME TEXT: waits for the window, types TEXT, then Return (Escape where TEXT is -)
    local w
    # Searched again until found: a search that meets a window being destroyed fails with BadWindow.
    w=$(timeout 20 bash -c 'until xdotool search --onlyvisible --name "$1" 2>/dev/null; do sleep 0.2; done' _ "$1" | head -n 1)
    [ -n "$w" ] || { echo "no window: $1"; return 1; }
    sleep 0.5
    xdotool windowfocus --sync "$w"
    case $2 in
        -) xdotool key Escape ;;
        *) [ -z "$2" ] || xdotool type "$2"; xdotool key Return ;;
    esac
}

launch() { # [WINDOW_NAME TEXT]...: runs the launcher of $d from another folder, answering each window; sets rc
    (cd / && exec timeout 60 mono "$d/GarleliaDesktopLauncher.exe") &
    local pid=$!
    while [ $# -gt 1 ]; do answer "$1" "$2" || kill $pid; shift 2; done
    wait $pid
    rc=$?
    sleep 1 # the start file runs on its own
}

started() { [ "$(cat "$d/baslat.started" 2>/dev/null)" = "$d" ]; }
not_started() { [ ! -e "$d/baslat.started" ]; }
env_is() { [ "$(cat "$d/.env")" = "$1" ]; }

# A stored key, quoted and after blank and comment lines, starts without a dialog; an existing
# .env is not replaced from .env.example.
package
printf '# yorum\n\nGARLELIA_LICENSE_KEY="FVK-1"\n' > "$d/.env"
echo 'GARLELIA_LICENSE_KEY=' > "$d/.env.example"
launch
check "stored key: exit 0" [ $rc = 0 ]
check "stored key: start file ran in the package folder" started
check "stored key: .env kept" env_is "$(printf '# yorum\n\nGARLELIA_LICENSE_KEY="FVK-1"')"

# launcher.json names the title and the start file.
package go.sh
echo '{ "title": "Paket", "start": "go.sh", "keyHint": "PK-..." }' > "$d/launcher.json"
launch '^Paket .+ lisans$' FVK-2
check "settings: exit 0" [ $rc = 0 ]
check "settings: the named start file ran" started
check "settings: key appended to a new .env" env_is "GARLELIA_LICENSE_KEY=FVK-2"

# No usable key; .env comes from .env.example, whose key line is replaced whatever its case,
# and the next launch does not ask.
package
printf 'garlelia_license_key=\nOTHER=1\n' > "$d/.env.example"
launch '^Garlelia .+ lisans$' FVK-K1
check "prompt: exit 0" [ $rc = 0 ]
check "prompt: start file ran" started
check "prompt: key line replaced, other lines kept, no BOM" env_is "$(printf 'GARLELIA_LICENSE_KEY=FVK-K1\nOTHER=1')"
rm "$d/baslat.started"
launch
check "prompt: relaunch does not ask" [ $rc = 0 ]
check "prompt: relaunch starts" started

# An empty key or Cancel: a warning, nothing started, exit 2.
for text in "" -; do
    package
    launch '^Garlelia .+ lisans$' "$text" '^Garlelia$' ""
    check "no key ($text): exit 2" [ $rc = 2 ]
    check "no key ($text): nothing started" not_started
    check "no key ($text): no .env" [ ! -e "$d/.env" ]
done

# A missing start file: an error, exit 1.
package none
echo 'GARLELIA_LICENSE_KEY=FVK-4' > "$d/.env"
launch '^Garlelia$' ""
check "missing start file: exit 1" [ $rc = 1 ]

echo "$passed passed, $failed failed"
[ $failed = 0 ]
