#!/usr/bin/env bash
# Stand-in for Active Directory: (re)creates a private slapd instance's database from an LDIF file
# (sample.ldif by default) and starts slapd in the background on 127.0.0.1:3890.
# Usage: slapd.sh [file.ldif] | slapd.sh stop
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=$here/run
if [ -f "$run/slapd.pid" ]; then
  pid=$(cat "$run/slapd.pid")
  kill "$pid" 2>/dev/null || true
  while kill -0 "$pid" 2>/dev/null; do sleep 0.2; done
fi
[ "${1:-}" = stop ] && exit 0
ldif=$(realpath "${1:-$here/sample.ldif}")
rm -rf "$run" && mkdir -p "$run/db"
sed "s#@HERE@#$here#; s#@RUN@#$run#" "$here/slapd.conf" > "$run/slapd.conf"
slapadd -q -f "$run/slapd.conf" -l "$ldif"
slapd -f "$run/slapd.conf" -h ldap://127.0.0.1:3890/
