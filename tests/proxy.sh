#!/usr/bin/env bash
# Starts the proxies the proxy tests use, in front of the OpenSSH server of tests/sshd.sh: Dante (danted) for
# SOCKS5 on 127.0.0.1:1080 with the username method, and tinyproxy for HTTP CONNECT on 127.0.0.1:8888 with
# BasicAuth. Both take the user proxyuser (password proxy-pw; for Dante a system user); Dante lets it through
# only to 127.0.0.1:22, tinyproxy only to port 22 (of any host). Config, pid files and logs are under
# /tmp/brirero-proxy. Needs root.
# Idempotent: a proxy of ours that already runs is left alone.
set -eu
dir=/tmp/brirero-proxy
bash "$(dirname "$0")/sshd.sh"
running() { [ -f "$dir/$1.pid" ] && kill -0 "$(cat "$dir/$1.pid")" 2>/dev/null; }
if running danted && running tinyproxy; then exit 0; fi
if ! [ -x /usr/sbin/danted ] || ! [ -x /usr/bin/tinyproxy ]; then
	export DEBIAN_FRONTEND=noninteractive
	apt-get update -qq && apt-get install -y -qq dante-server tinyproxy >/dev/null
fi
mkdir -p "$dir"
id proxyuser >/dev/null 2>&1 || useradd -M -s /usr/sbin/nologin proxyuser
echo 'proxyuser:proxy-pw' | chpasswd
if ! running danted; then
	cat > "$dir/danted.conf" <<CONF
logoutput: $dir/danted.log
internal: 127.0.0.1 port = 1080
external: 127.0.0.1
clientmethod: none
socksmethod: username
user.privileged: root
user.unprivileged: nobody
client pass {
	from: 127.0.0.1/32 to: 0.0.0.0/0
	log: error
}
socks pass {
	from: 127.0.0.1/32 to: 127.0.0.1/32 port = 22
	command: connect
	log: connect disconnect error
}
socks block {
	from: 0.0.0.0/0 to: 0.0.0.0/0
	log: connect error
}
CONF
	/usr/sbin/danted -D -f "$dir/danted.conf" -p "$dir/danted.pid"
fi
if ! running tinyproxy; then
	touch "$dir/tinyproxy.log"
	chown nobody "$dir/tinyproxy.log"
	cat > "$dir/tinyproxy.conf" <<CONF
User nobody
Group nogroup
Listen 127.0.0.1
Port 8888
Timeout 600
LogFile "$dir/tinyproxy.log"
LogLevel Info
PidFile "$dir/tinyproxy.pid"
MaxClients 20
Allow 127.0.0.1
BasicAuth proxyuser proxy-pw
ConnectPort 22
CONF
	/usr/bin/tinyproxy -c "$dir/tinyproxy.conf"
fi
for i in 1 2 3 4 5 6 7 8 9 10; do running danted && running tinyproxy && exit 0; sleep 0.2; done
echo "a proxy did not start; see $dir/danted.log and $dir/tinyproxy.log" >&2; exit 1
