#!/bin/bash
# Builds the narrator, then runs its jobs under Mono in new folders and checks what they do.
# The last line counts the checks: N passed, N failed.
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/SCI_Narrate.csproj" || exit 1
exe="$root/bin/Debug/net48/SCI_Narrate.exe"
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
passed=0
failed=0

# Runs its command again, every tenth of a second, until it succeeds or 30 seconds pass.
poll() {
    for _ in $(seq 300); do "$@" && return 0; sleep 0.1; done
    return 1
}

free_port() {
    python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])'
}

# The program has started its watcher once its process in this folder holds an inotify handle.
watching() {
    for p in $(pgrep -f SCI_Narrate.exe); do
        [ "$(readlink /proc/$p/cwd)" = "$dir" ] && ls -l /proc/$p/fd
    done 2>/dev/null | grep -q inotify
}

# Writes the text over print.txt twice, a moment apart, without emptying it (the text is never
# shorter than the last): one write (cat makes one, where bash's printf makes one a line) is one
# Changed event here, and the program narrates on the first of each two. With `>`, inotify now
# and then merges the emptying and the write into one event.
overwrite() {
    cat <<< "$1" 1<> print.txt
    sleep 0.3
    cat <<< "$1" 1<> print.txt
}

lines() { [ "$(grep -c -- "$2" "$1")" -ge "$3" ]; }

# Starts the command in a new folder holding a non-empty print.txt, its standard input a FIFO
# held open on fd 3 (closing it ends the program), and waits for the banner and the watcher.
start() {
    exec 3>&-
    dir=$(mktemp -d "$tmp/run.XXXX")
    cd "$dir" && echo start > print.txt && mkfifo in || return 1
    "$@" < in > out 2> err &
    pid=$!
    exec 3> in
    poll lines out "Press <enter> key to stop/exit application." 1 && poll watching
}

# Presses Enter: the program must end with exit code 0.
stop() {
    echo >&3
    exec 3>&-
    poll eval '! kill -0 $pid 2>/dev/null' && wait $pid
}

check() {
    if "$1"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

start_and_enter() {
    start env MONO_IOMAP=all mono "$exe" &&
    [ "$(head -n 1 out)" = "SCI Narrate:  Created by Sam Porter, Aug 5th 2012.  Thanks go to the Google Translate API." ] &&
    stop
}

# Both narrate checks share one run of stubs/narrate.sh: the second overwrites the same print.txt.
# The second change comes while the first is still being narrated: it must wait for it.
narrate_and_play() {
    start env TTS_PORT=$(free_port) bash "$root/stubs/narrate.sh" || return 1
    overwrite $'Hello there. How are you!\n"Fish" & chips #1 + tea'
    overwrite $'Hello there. How are you!\n"Fish" & chips #1 + tea'
    poll lines out '^playing ' 6 && poll eval '[ -s output0.wav ] && [ -s output1.wav ] && [ -s output2.wav ]' &&
    q=$'q=Hello+there\nq=+How+are+you\nq=Fish+%26+chips+%231+%2B+tea'
    [ "$(grep -o 'q=[^ ]*' err)" = "$q"$'\n'"$q" ] &&
    [ "$(tail -n +3 out)" = "$(printf "playing $dir/output%s.mp3\n" 0 1 2 0 1 2)" ]
}

pieces_are_split() {
    overwrite $'This sentence goes on for quite a while, so that it passes one hundred characters, and then it is split.\nYes, this one is short!\nOne..Two'
    poll lines out '^playing ' 12 && poll eval '[ -s output5.wav ]' && stop &&
    [ "$(grep -o 'q=[^ ]*' err | tail -n +7)" = 'q=This+sentence+goes+on+for+quite+a+while
q=+so+that+it+passes+one+hundred+characters
q=+and+then+it+is+split
q=Yes%2C+this+one+is+short
q=One
q=Two' ]
}

failed_download() {
    start env MONO_IOMAP=all http_proxy=http://127.0.0.1:$(free_port) mono "$exe" || return 1
    cp "$root/stubs/madplay.exe" .
    overwrite 'Hello there. How are you!'
    poll lines out '^playing ' 2 && stop &&
    [ "$(tail -n +3 out)" = "Failed to download: http://translate.google.com/translate_tts?ie=UTF-8&tl=en&q=Hello+there
Failed to download: http://translate.google.com/translate_tts?ie=UTF-8&tl=en&q=+How+are+you
playing $dir/output0.mp3
playing $dir/output1.mp3" ]
}

check start_and_enter
check narrate_and_play
check pieces_are_split
check failed_download
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
