#!/usr/bin/env bash
# Starts the OpenSSH server the SSH/SFTP tests use: 127.0.0.1 port 22, its own RSA host key and
# config under /tmp/brirero-sshd, and the user sftptest (password sftptest-pw). Needs root.
# Idempotent: when our sshd already runs, it does nothing.
set -eu
dir=/tmp/brirero-sshd
if [ -f "$dir/sshd.pid" ] && kill -0 "$(cat "$dir/sshd.pid")" 2>/dev/null; then exit 0; fi
if ! [ -x /usr/sbin/sshd ]; then
	export DEBIAN_FRONTEND=noninteractive
	apt-get update -qq && apt-get install -y -qq openssh-server >/dev/null
fi
mkdir -p "$dir" /run/sshd
[ -f "$dir/host_rsa" ] || ssh-keygen -q -t rsa -b 3072 -N '' -f "$dir/host_rsa"
id sftptest >/dev/null 2>&1 || useradd -m -s /bin/bash sftptest
echo 'sftptest:sftptest-pw' | chpasswd
echo 'Brirero test server' > "$dir/banner"
cat > "$dir/sshd_config" <<CONF
ListenAddress 127.0.0.1
Port 22
HostKey $dir/host_rsa
PidFile $dir/sshd.pid
UsePAM yes
PasswordAuthentication yes
KbdInteractiveAuthentication yes
PubkeyAuthentication yes
GSSAPIAuthentication yes
GSSAPIStrictAcceptorCheck no
PermitRootLogin no
LogLevel DEBUG
RekeyLimit 1M
Banner $dir/banner
Subsystem sftp /usr/lib/openssh/sftp-server
CONF
/usr/sbin/sshd -f "$dir/sshd_config" -E "$dir/sshd.log"
for i in 1 2 3 4 5 6 7 8 9 10; do [ -f "$dir/sshd.pid" ] && exit 0; sleep 0.2; done
echo "sshd did not start; see $dir/sshd.log" >&2; exit 1
