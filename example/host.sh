#!/usr/bin/env bash
# Starts the example host after the build: the directory stand-in, fastcgi-mono-server4 serving this
# folder and nginx in front of it on http://127.0.0.1:8080/; returns once the page answers.
# Usage: host.sh start [file.ldif] | host.sh stop
set -e
here=$(cd "$(dirname "$0")" && pwd)
run=$here/App_Data
stop() {
  for pid in "$run"/*.pid; do
    [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true
  done
  rm -f "$run"/*.pid
  "$here/../stubs/ldap/slapd.sh" stop
}
stop
[ "${1:-}" = start ] || exit 0
mkdir -p "$run/eventlog"
"$here/../stubs/ldap/slapd.sh" ${2:+"$2"}
sed "s#@HERE@#$here#g; s#@RUN@#$run#g" "$here/nginx.conf" > "$run/nginx.conf"
nginx -c "$run/nginx.conf"
cd "$here"
USERDNSDOMAIN=${USERDNSDOMAIN:-localhost:3890} MONO_EVENTLOG_TYPE=local:$run/eventlog \
  nohup fastcgi-mono-server4 /applications=/:"$here" /socket=tcp:127.0.0.1:9090 > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"
for _ in $(seq 120); do
  curl -sf -o /dev/null http://127.0.0.1:8080/ && exit 0
  sleep 1
done
echo "the page did not answer; see $run/fastcgi.log" >&2
exit 1
