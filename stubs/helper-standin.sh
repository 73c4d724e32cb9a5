#!/usr/bin/env bash
# Stand-in for the maker's native helper programs (the bridge engine, the HX proxy and the discovery
# server), which this project cannot have. The UI project copies it beside the program under each
# of their names. It prints its name and arguments, the lines of each argument that names a file,
# then plays back $TORRALIX_STANDIN_DIR/<name>.txt ("sleep N" waits N seconds), while it answers
# each input line with "Command received: <line>". It ends when its input closes.
name=$(basename "$0")
echo "$name $*"

print_lines() {
    while IFS= read -r line || [ -n "$line" ]; do
        case "$line" in
            "sleep "*) sleep "${line#sleep }" ;;
            *) printf '%s\n' "$line" ;;
        esac
    done < "$1"
}

for arg in "$@"; do
    [ -f "$arg" ] && print_lines "$arg"
done

playback="${TORRALIX_STANDIN_DIR:-/nonexistent}/$name.txt"
[ -f "$playback" ] && print_lines "$playback" &

while IFS= read -r line; do
    echo "Command received: $line"
done
kill $! 2>/dev/null
