#!/usr/bin/env bash
# Starts and stops the local services the tests and the README use: Dovecot (IMAP, plain and XOAUTH2 logins)
# and a private cupsd with the file queue FaxPrinter. Run as root; callers source STATEDIR/env after start.
#   scripts/services.sh start|stop [STATEDIR]        (default /tmp/faxassist-services)
#   scripts/services.sh adduser USER PASSWORD [STATEDIR]
set -euo pipefail
umask 022
cmd=${1:-}
[ "$cmd" = adduser ] && { user=$2 pass=$3; shift 2; }
S=$(mkdir -p "${2:-/tmp/faxassist-services}" && cd "${2:-/tmp/faxassist-services}" && pwd)
D=$S/dovecot C=$S/cups
alive() { [ -s "$1" ] && kill -0 "$(cat "$1")" 2>/dev/null; }
add_user() { # passwd-file line: user:{PLAIN}password:uid:gid::home
    mkdir -p "$D"
    grep -q "^$1:" "$D/users" 2>/dev/null && return
    echo "$1:{PLAIN}$2:8:8::$S/mail/$1" >> "$D/users"
    mkdir -p "$S/mail/$1" && chown -R 8:8 "$S/mail/$1"
}

start_dovecot() {
    if alive "$D/run/master.pid"; then echo "dovecot already running on port $port"; return; fi
    port=${FAXASSIST_IMAP_PORT:-10143}
    while (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$((port + 1)); done
    mkdir -p "$D/run" "$D/state" "$D/keys/default/HS256" "$S/mail"
    chmod 755 "$S" "$D"
    # HS256 key for JWT access tokens: dict key /shared/<azp|default>/<alg>/<kid|default>, value base64
    printf '%s' "$key" | base64 -w0 > "$D/keys/default/HS256/default"
    cat > "$D/oauth2.conf" <<EOF
introspection_mode = local
local_validation_key_dict = fs:posix:prefix=$D/keys/
username_attribute = sub
EOF
    cat > "$D/dovecot.conf" <<EOF
protocols = imap
listen = 127.0.0.1
base_dir = $D/run
state_dir = $D/state
log_path = $S/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login xoauth2
auth_failure_delay = 0
first_valid_uid = 8
mail_location = maildir:~/Maildir
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $port
  }
  inet_listener imaps {
    port = 0
  }
}
service anvil {
  unix_listener anvil-auth-penalty {
    mode = 0
  }
}
passdb {
  driver = passwd-file
  mechanisms = plain login
  args = scheme=PLAIN $D/users
}
passdb {
  driver = oauth2
  mechanisms = xoauth2
  args = $D/oauth2.conf
}
userdb {
  driver = passwd-file
  args = $D/users
}
EOF
    add_user faxuser faxpass
    dovecot -c "$D/dovecot.conf"
    echo "dovecot started: IMAP 127.0.0.1:$port, user faxuser/faxpass, log $S/dovecot.log"
}

start_cups() {
    if alive "$S/cupsd.pid"; then echo "cupsd already running at $S/cups.sock"; return; fi
    mkdir -p "$C/etc/ppd" "$C/spool/tmp" "$C/cache" "$C/state" "$S/out"
    cat > "$C/cups-files.conf" <<EOF
ServerRoot $C/etc
RequestRoot $C/spool
TempDir $C/spool/tmp
CacheDir $C/cache
StateDir $C/state
ErrorLog $C/error_log
AccessLog $C/access_log
PageLog $C/page_log
FileDevice Yes
EOF
    cat > "$C/cupsd.conf" <<EOF
Listen $S/cups.sock
LogLevel warn
Browsing No
WebInterface No
DefaultAuthType None
<Location />
  Order allow,deny
  Allow all
</Location>
<Policy default>
  <Limit All>
    Order deny,allow
  </Limit>
</Policy>
EOF
    rm -f "$S/cups.sock"
    setsid cupsd -f -c "$C/cupsd.conf" -s "$C/cups-files.conf" < /dev/null >> "$C/cupsd.out" 2>&1 &
    echo $! > "$S/cupsd.pid"
    for _ in $(seq 50); do [ -S "$S/cups.sock" ] && break; sleep 0.1; done
    CUPS_SERVER=$S/cups.sock lpadmin -p FaxPrinter -E -v "file:$S/out/FaxPrinter.ps" -m drv:///sample.drv/generic.ppd
    echo "cupsd started: CUPS_SERVER=$S/cups.sock, queue FaxPrinter -> $S/out/FaxPrinter.ps"
}

stop_all() { # SIGTERM to both masters (as `dovecot stop` does), then wait for both
    pids=
    for f in "$D/run/master.pid" "$S/cupsd.pid"; do
        alive "$f" && { pids="$pids $(cat "$f")"; kill "$(cat "$f")"; }
    done
    for p in $pids; do for _ in $(seq 80); do kill -0 "$p" 2>/dev/null || break; sleep 0.1; done; done
    rm -f "$D/run/master.pid" "$S/cupsd.pid" "$S/cups.sock"
    echo "stopped dovecot and cupsd in $S"
}

case $cmd in
start)
    port=$(sed -n 's/^export FAXASSIST_IMAP_PORT=//p' "$S/env" 2>/dev/null || true)
    key=$(sed -n 's/^export FAXASSIST_AUTH_SIGNING_KEY=//p' "$S/env" 2>/dev/null || true)
    alive "$D/run/master.pid" || key=${FAXASSIST_AUTH_SIGNING_KEY:-faxassist-local-test-signing-key}
    start_dovecot
    start_cups
    cat > "$S/env" <<EOF
export FAXASSIST_STATE=$S
export FAXASSIST_IMAP_HOST=127.0.0.1
export FAXASSIST_IMAP_PORT=$port
export FAXASSIST_AUTH_SIGNING_KEY=$key
export CUPS_SERVER=$S/cups.sock
export FAXASSIST_PRINTER=FaxPrinter
export FAXASSIST_PRINT_OUTPUT=$S/out/FaxPrinter.ps
EOF
    echo "environment: source $S/env" ;;
stop) stop_all ;;
adduser) add_user "$user" "$pass"; echo "dovecot user $user added" ;;
*) echo "usage: $0 start|stop [STATEDIR] | adduser USER PASSWORD [STATEDIR]" >&2; exit 2 ;;
esac
