#!/usr/bin/env bash
# Runs the built BrabeRex.exe under Mono, as a user would, in temporary layouts made from
# the stand-ins in stubs/. Build it first: dotnet build src/BrabeRex.csproj
set -u
root=$(cd "$(dirname "$0")/.." && pwd)
exe=$root/src/bin/Debug/net48/BrabeRex.exe
url='http://127.0.0.1:8000?source=desktop_app'
page='Query: source=desktop_app'
passed=0 failed=0 groups=''
base=$(mktemp -d)

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
port_closed() { ! port_open "$1"; }
for port in 8000 3000; do
    port_open "$port" && { echo "port $port is taken: free it before the tests"; exit 1; }
done

# stop: ends every launcher's process group and waits until ports 8000 and 3000 are free.
stop() {
    for group in $groups; do kill -- "-$group" 2>/dev/null; done
    groups=''
    for _ in $(seq 50); do port_open 8000 || port_open 3000 || return 0; sleep 0.1; done
}
trap 'stop; rm -rf "$base"' EXIT

# new_layout: a temporary folder with home/Desktop in it, as $tmp.
new_layout() { tmp=$(mktemp -d -p "$base"); mkdir -p "$tmp/home/Desktop"; }

# launch DIR: copies the exe into DIR, runs it in its own process group with its output in
# $tmp/out, and waits for it and for the Edge stand-in that it opens.
launch() {
    cp "$exe" "$1/"
    setsid env HOME="$tmp/home" XDG_DATA_HOME="$root/stubs" MONO_IOMAP=all mono "$1/BrabeRex.exe" > "$tmp/out" 2>&1 &
    group=$!
    groups="$groups $group"
    wait "$group"
    for _ in $(seq 50); do grep -q "$page" "$tmp/out" && break; sleep 0.1; done
}

expect() { "$@" || { echo "  expected: $*"; bad=1; }; }
# listeners HEXPORT: the local addresses listening on that port, from /proc/net/tcp and tcp6.
listeners() { awk -v port=":$1" '$4 == "0A" && substr($2, length($2) - 4) == port { print $2 }' /proc/net/tcp /proc/net/tcp6; }
server_dir() { readlink "/proc/$(pgrep -g "$group" php)/cwd"; }
browser_opened() {
    grep -qF -- "msedge.exe stand-in got: --app=$url --window-size=1366,850" "$tmp/out" &&
        grep -q "$page" "$tmp/out"
}

test_beside_project_obdenex() {
    new_layout
    cp -r "$root/stubs/project_obdenex" "$tmp/"
    mkdir "$tmp/launcher"
    launch "$tmp/launcher"
    expect [ "$(server_dir)" = "$tmp/project_obdenex" ]
    expect [ "$(listeners 1F40)" = 0100007F:1F40 ]
    expect grep -q "$page" <(curl -s "$url")
    expect [ "$(curl -s http://127.0.0.1:3000/ping)" = /ping ]
    expect grep -qx "URL=$url" "$tmp/home/Desktop/BrabeRex.url"
    expect grep -qx "IconFile=$tmp/project_obdenex/desktop/app.ico" "$tmp/home/Desktop/BrabeRex.url"
    expect browser_opened
}

# Runs while the servers of the test before it still answer.
test_ports_answer_and_own_folder_wins() {
    new_layout
    cp -r "$root/stubs/project_obdenex" "$tmp/"
    cp -r "$root/stubs/project_obdenex" "$tmp/launcher"
    mkdir "$tmp/bin"
    printf '#!/bin/sh\necho started >> "%s"\n' "$tmp/started" > "$tmp/bin/php"
    cp "$tmp/bin/php" "$tmp/bin/python"
    chmod +x "$tmp/bin/php" "$tmp/bin/python"
    PATH="$tmp/bin:$PATH" launch "$tmp/launcher"
    expect [ ! -e "$tmp/started" ]
    expect browser_opened
    expect grep -qx "IconFile=$tmp/launcher/desktop/app.ico" "$tmp/home/Desktop/BrabeRex.url"
}

test_under_project_without_bot_keeps_shortcut() {
    new_layout
    cp -r "$root/stubs/project_obdenex" "$tmp/app"
    rm "$tmp/app/bridge_telegram.py"
    echo existing > "$tmp/home/Desktop/BrabeRex.url"
    launch "$tmp/app/desktop"
    expect [ "$(server_dir)" = "$tmp/app" ]
    expect browser_opened
    expect port_closed 3000
    expect [ "$(cat "$tmp/home/Desktop/BrabeRex.url")" = existing ]
}

run() {
    bad=0
    "$1"
    if [ "$bad" = 0 ]; then passed=$((passed + 1)); echo "ok: $1"
    else failed=$((failed + 1)); echo "FAIL: $1"; sed 's/^/  | /' "$tmp/out"; fi
}
run test_beside_project_obdenex
run test_ports_answer_and_own_folder_wins
stop
run test_under_project_without_bot_keeps_shortcut
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
