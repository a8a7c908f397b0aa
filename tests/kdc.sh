#!/usr/bin/env bash
# Starts the Kerberos realm the GSSAPI tests use: krb5kdc for BRIRERO.TEST on 127.0.0.1:88 only, its
# database, stash and log under /tmp/brirero-kdc, the principals sftptest (password sftptest-krb5)
# and host/localhost, whose key is in /tmp/brirero-kdc/krb5.keytab, the default keytab that
# /etc/krb5.conf names (the test sshd of tests/sshd.sh accepts GSSAPI with it). Needs root.
# Idempotent: when our KDC already runs, it does nothing.
set -eu
dir=/tmp/brirero-kdc
realm=BRIRERO.TEST
if [ -f "$dir/kdc.pid" ] && kill -0 "$(cat "$dir/kdc.pid")" 2>/dev/null; then exit 0; fi
if ! [ -x /usr/sbin/krb5kdc ] || ! [ -x /usr/bin/kinit ]; then
	export DEBIAN_FRONTEND=noninteractive
	apt-get update -qq && apt-get install -y -qq krb5-kdc krb5-admin-server krb5-user libgssapi-krb5-2 >/dev/null
fi
mkdir -p "$dir"
cat > /etc/krb5.conf <<CONF
[libdefaults]
	default_realm = $realm
	default_keytab_name = FILE:$dir/krb5.keytab
	dns_lookup_kdc = false
	dns_lookup_realm = false
	dns_canonicalize_hostname = false
	rdns = false

[realms]
	$realm = {
		kdc = 127.0.0.1
		primary_kdc = 127.0.0.1
	}

[domain_realm]
	localhost = $realm
CONF
cat > "$dir/kdc.conf" <<CONF
[kdcdefaults]
	kdc_listen = 127.0.0.1:88
	kdc_tcp_listen = 127.0.0.1:88

[realms]
	$realm = {
		database_name = $dir/principal
		key_stash_file = $dir/stash
		acl_file = $dir/kadm5.acl
		default_principal_flags = +preauth
	}

[logging]
	kdc = FILE:$dir/kdc.log
CONF
export KRB5_KDC_PROFILE="$dir/kdc.conf"
if ! [ -f "$dir/principal" ]; then
	rm -f "$dir/krb5.keytab"
	kdb5_util create -s -r "$realm" -P brirero-master-pw >/dev/null
	kadmin.local -r "$realm" -q "addprinc -pw sftptest-krb5 sftptest" >/dev/null
	kadmin.local -r "$realm" -q "addprinc -randkey host/localhost" >/dev/null
fi
[ -f "$dir/krb5.keytab" ] || kadmin.local -r "$realm" -q "ktadd -k $dir/krb5.keytab host/localhost" >/dev/null
/usr/sbin/krb5kdc -r "$realm" -P "$dir/kdc.pid"
for i in 1 2 3 4 5 6 7 8 9 10; do [ -s "$dir/kdc.pid" ] && exit 0; sleep 0.2; done
echo "krb5kdc did not start; see $dir/kdc.log" >&2; exit 1
