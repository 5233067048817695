#!/usr/bin/env bash
# Builds the setup, then runs Setup.exe under Xvfb as a user does, clicking it with xdotool.
# Window names and coordinates: ../shared/HOST-NOTES.md.
set -uo pipefail
cd "$(dirname "$0")/.."
[ -n "${SETUP_TESTS_DISPLAY:-}" ] || SETUP_TESTS_DISPLAY=1 exec xvfb-run -a -s "-screen 0 1024x768x24" "$0"
./build.sh >/dev/null || { echo "build failed"; exit 1; }
cd build
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
passed=0 failed=0

# package NAME FILE...: a package in the scratch folder from build/package, plus FILEs holding their own names
package() {
    pkg=$scratch/$1
    cp -r package "$pkg"
    for f in "${@:2}"; do mkdir -p "$(dirname "$pkg/$f")"; echo "$f" >"$pkg/$f"; done
}

# start HOME_NAME: starts the setup of $pkg with its own HOME and registry, from build/
start() {
    home=$scratch/$1 out=$pkg.out
    install_dir=$home/.local/share/GalroVan/Accounting
    HOME=$home MONO_REGISTRY_PATH=$home.registry mono "$pkg/Setup.exe" >"$out" 2>&1 &
    pid=$!
}

wait_for() { timeout 20 xdotool search --sync --name "$1" >/dev/null || { echo "  no window: $1"; return 1; }; }
closed() { timeout 20 sh -c 'while xdotool search --name "$0" >/dev/null; do sleep 0.2; done' "$1" || { echo "  still open: $1"; return 1; }; }
ended() { timeout 15 tail --pid="$pid" -f /dev/null || { echo "  the setup did not end"; return 1; }; }
click() { xdotool mousemove --window "$(xdotool search --maxdepth 1 --name '^GalroVan Accounting$' | head -n 1)" "$1" "$2" click 1; sleep 0.5; }
has() { grep -qF -- "$1" "$out" || { echo "  not in the output: $1"; return 1; }; }
lacks() { ! grep -qF -- "$1" "$out" || { echo "  in the output: $1"; return 1; }; }
there() { [ -e "$install_dir/$1" ] || { echo "  not installed: $1"; return 1; }; }
absent() { [ ! -e "$install_dir/$1" ] || { echo "  installed: $1"; return 1; }; }

# install: clears the desktop-shortcut box (it cannot run under Mono), clicks Install, confirms the end
install() {
    wait_for 'Ready to install' && click 46 280 && click 478 432 &&
        wait_for '^Installation complete$' && wait_for '^OK$' && xdotool key Return && ended
}

test_start() {
    package start && echo 1.2.3 >"$pkg/version.txt"
    start start
    wait_for '^v1\.2\.3$' && wait_for "^Installs to:.$install_dir" && wait_for '^Ready to install$'
}

test_start_without_app() {
    package no_app && rm "$pkg/galrovan_accounting.exe"
    start no_app
    wait_for '^OK$' && ! xdotool search --name 'Ready to install' >/dev/null && xdotool key Return && ended &&
        lacks Exception
}

test_install() {
    package install sub/data.txt tools/tool.txt README.txt register_windows_app.ps1
    echo 2.0.0 >"$pkg/version.txt"
    start user
    install && there galrovan_accounting.exe && there sub/data.txt &&
        for f in Setup.exe vc_redist.x64.exe tools README.txt version.txt register_windows_app.ps1; do absent "$f" || return 1; done &&
        grep -rq Installed "$home.registry" &&
        has "vc_redist: Visual C++ runtime marked installed" &&
        has "powershell: -NoProfile -ExecutionPolicy Bypass -File $pkg/register_windows_app.ps1 -InstallDir $install_dir -Version 2.0.0" &&
        has "galrovan_accounting: running in $install_dir"
}

test_install_again() {
    package again && rm "$pkg/vc_redist.x64.exe"
    start user
    wait_for 'Ready to install' && click 46 306 && install &&
        there galrovan_accounting.exe && absent sub/data.txt && lacks powershell: && lacks galrovan_accounting:
}

test_install_error_then_cancel() {
    package error && rm "$pkg/vc_redist.x64.exe"
    start error
    wait_for 'Ready to install' && click 478 432 && wait_for '^GalroVan Accounting - Setup error$' &&
        wait_for '^Missing vc_redist\.x64\.exe' && xdotool key Return &&
        closed '^GalroVan Accounting - Setup error$' && [ ! -e "$install_dir" ] &&
        click 368 432 && ended
}

for t in test_start test_start_without_app test_install test_install_again test_install_error_then_cancel; do
    if $t; then
        echo "ok $t"
        passed=$((passed + 1))
    else
        echo "FAIL $t"
        sed 's/^/  | /' "$out"
        failed=$((failed + 1))
    fi
    kill "$pid" 2>/dev/null
    wait "$pid" 2>/dev/null
done
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
