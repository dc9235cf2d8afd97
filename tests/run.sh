#!/usr/bin/env bash
# Builds the server, starts the real exe under xvfb-run and checks its endpoints with curl.
set -u
cd "$(dirname "$0")/.."
dotnet build -c Release -nologo -v q || exit 1
exe=bin/Release/net48/ClipboardRelayServer.exe
url=http://localhost:32888
tmp=$(mktemp -d)
passed=0; failed=0

check() { # name, expected, actual
  if [ "$2" = "$3" ]; then passed=$((passed + 1)); echo "ok: $1"
  else failed=$((failed + 1)); echo "FAIL: $1: expected [$2], got [$3]"; fi
}

# exec keeps the server's pid as the shell's, which records the display it runs on
xvfb-run -a bash -c 'echo "$$ $DISPLAY $XAUTHORITY" > "$0/env"; exec mono "$1"' "$tmp" "$exe" > "$tmp/out" 2>&1 &
for _ in $(seq 100); do grep -q 'Start server' "$tmp/out" && break; sleep 0.2; done
check "server starts" "Start server" "$(head -n 1 "$tmp/out")"
read -r server_pid DISPLAY XAUTHORITY < "$tmp/env"; export DISPLAY XAUTHORITY

text=$'first line\nsecond line'
check "/set/ answers ok" "ok" "$(curl -s --data-binary "$text" "$url/set/")"
check "/get/ answers the text set" "$text" "$(curl -s "$url/get/")"
check "/set/ from a web page (with Origin) answers 403" "403 $text" \
  "$(curl -s -o /dev/null -w '%{http_code}' -H 'Origin: http://example.org' -d 'from a page' "$url/set/") $(curl -s "$url/get/")"

printf 'from another program' | xsel -b -i -n & xsel_pid=$!
sleep 1
check "/get/ reads what another X program put on the clipboard" "from another program" "$(curl -s "$url/get/")"

check "/set/ with an empty body answers ok" "ok" "$(curl -s -d '' "$url/set/")"
check "/get/ after clearing answers nothing" "" "$(curl -s "$url/get/")"
check "an unknown path answers 404" "404" "$(curl -s -o /dev/null -w '%{http_code}' "$url/other/")"
check "the server logs each RawUrl" "/set/" "$(sed -n 2p "$tmp/out")"

timeout 30 mono "$exe" > "$tmp/second" 2>&1
check "a second instance can't take the port" "Access denied." "$(cut -d' ' -f1,2 "$tmp/second")"

kill "$xsel_pid" 2>/dev/null
kill "$server_pid"; wait
rm -rf "$tmp"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
