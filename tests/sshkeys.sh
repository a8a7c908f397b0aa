#!/usr/bin/env bash
# Makes the RSA client keys the private-key tests log in with, into /tmp/brirero-sshd/keys, and
# lets sftptest's authorized_keys take all of them but stranger.pem. Needs root, ssh-keygen and
# puttygen (putty-tools). Idempotent: keys that exist are kept, keys already listed are not added.
set -eu
dir=/tmp/brirero-sshd/keys
if ! command -v puttygen >/dev/null; then
	export DEBIAN_FRONTEND=noninteractive
	apt-get update -qq && apt-get install -y -qq putty-tools >/dev/null
fi
mkdir -p "$dir"
cd "$dir"
[ -f pem ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f pem
[ -f pem-pass ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N 'secret-pem' -f pem-pass
[ -f pkcs8-pass ] || ssh-keygen -q -t rsa -b 2048 -m PKCS8 -N 'secret-p8' -f pkcs8-pass
[ -f stranger.pem ] || ssh-keygen -q -t rsa -b 2048 -m PEM -N '' -f stranger.pem
[ -f putty3.ppk ] || puttygen -t rsa -b 2048 -q -o putty3.ppk --new-passphrase /dev/null
if ! [ -f putty2.ppk ]; then
	printf 'secret-ppk' > putty2.pass
	puttygen -t rsa -b 2048 -q -o putty2.ppk --new-passphrase putty2.pass --ppk-param version=2
fi
[ -f putty3.ppk.pub ] || puttygen putty3.ppk -L -o putty3.ppk.pub
[ -f putty2.ppk.pub ] || puttygen putty2.ppk --old-passphrase putty2.pass -L -o putty2.ppk.pub
id sftptest >/dev/null 2>&1 || useradd -m -s /bin/bash sftptest
ssh=/home/sftptest/.ssh
mkdir -p "$ssh"
touch "$ssh/authorized_keys"
for pub in pem.pub pem-pass.pub pkcs8-pass.pub putty3.ppk.pub putty2.ppk.pub; do
	grep -qxF "$(cat "$pub")" "$ssh/authorized_keys" || cat "$pub" >> "$ssh/authorized_keys"
done
chown -R sftptest: "$ssh"
chmod 700 "$ssh"
chmod 600 "$ssh/authorized_keys"
