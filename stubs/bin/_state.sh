# Sourced by the Windows command stand-ins in this folder (not a command itself). Each keeps what it
# is told in $HOME/.dornevik-standins/<tool>.state, one "key=value" line per item, so a later query
# answers from it; a fresh HOME starts from the tool's defaults. fail prints to standard error,
# which the caller reads together with standard output.
state_file="$HOME/.dornevik-standins/$1.state"
mkdir -p "${state_file%/*}"
touch "$state_file"
state_get() { awk -v k="$1" 'index($0, k "=") == 1 { v = substr($0, length(k) + 2) } END { printf "%s", v }' "$state_file"; }
state_has() { awk -v k="$1" 'index($0, k "=") == 1 { found = 1 } END { exit !found }' "$state_file"; }
state_del() { awk -v k="$1" 'index($0, k "=") != 1' "$state_file" > "$state_file.new" && mv "$state_file.new" "$state_file"; }
state_set() { state_del "$1"; printf '%s=%s\n' "$1" "$2" >> "$state_file"; }
fail() { echo "$1" >&2; exit 1; }
