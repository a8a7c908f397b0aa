#!/usr/bin/env bash
# Makes the RSA client keys the private-key tests log in with, into /tmp/brirero-sshd/keys, and
# lets sftptest's authorized_keys take all of them but stranger.pem. Needs root, ssh-keygen and
# puttygen (putty-tools); the PuTTY keys are of version 3 (with and without a passphrase, Argon2id)
# and of version 2 (with a passphrase). Idempotent: keys that exist are kept, keys already listed
# are not added.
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
printf 'secret-ppk' > ppk.pass
[ -f putty3.ppk ] || puttygen -t rsa -b 2048 -q -o putty3.ppk --new-passphrase /dev/null
[ -f putty3-pass.ppk ] || puttygen -t rsa -b 2048 -q -o putty3-pass.ppk --new-passphrase ppk.pass
[ -f putty2-pass.ppk ] || puttygen -t rsa -b 2048 -q -o putty2-pass.ppk --new-passphrase ppk.pass --ppk-param version=2
for key in putty3 putty3-pass putty2-pass; do
	[ -f $key.ppk.pub ] || puttygen $key.ppk --old-passphrase ppk.pass -L -o $key.ppk.pub
done
id sftptest >/dev/null 2>&1 || useradd -m -s /bin/bash sftptest
ssh=/home/sftptest/.ssh
mkdir -p "$ssh"
touch "$ssh/authorized_keys"
for pub in pem.pub pem-pass.pub pkcs8-pass.pub putty*.pub; do
	grep -qxF "$(cat "$pub")" "$ssh/authorized_keys" || cat "$pub" >> "$ssh/authorized_keys"
done
chown -R sftptest: "$ssh"
chmod 700 "$ssh"
chmod 600 "$ssh/authorized_keys"
