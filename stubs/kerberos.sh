# Stand-in for Windows sign-in, not Active Directory: a Kerberos realm of MIT Kerberos (Debian's
# krb5-kdc) on 127.0.0.1 only. Source it, ". stubs/kerberos.sh [<port>]": it signs this shell in as
# a user, so that both of the program's client libraries get a ticket for the SQL Server stand-in's
# service MSSQLSvc/localhost:<port> when the program is started with no login.
port=${1:-1433}
if ! command -v krb5kdc >/dev/null
then
    apt-get update -q >/dev/null
    DEBIAN_FRONTEND=noninteractive apt-get install -yq krb5-kdc krb5-admin-server >/dev/null
fi
kerberos_dir=/tmp/scriptalldbs-kerberos
# A KDC left by an earlier sourcing holds the port and the folder.
[ -f $kerberos_dir/krb5kdc.pid ] && kill "$(cat $kerberos_dir/krb5kdc.pid)" 2>/dev/null && sleep 1
rm -rf $kerberos_dir
mkdir -p $kerberos_dir
# One file is both the client config and the KDC's profile.
cat > $kerberos_dir/krb5.conf <<CONF
[libdefaults]
    default_realm = SCRIPTALLDBS.TEST
    dns_lookup_kdc = false
    rdns = false
[realms]
    SCRIPTALLDBS.TEST = {
        kdc = 127.0.0.1:18088
        database_name = $kerberos_dir/principal
        key_stash_file = $kerberos_dir/stash
    }
[kdcdefaults]
    kdc_ports = 18088
    kdc_tcp_ports = 18088
CONF
export KRB5_CONFIG=$kerberos_dir/krb5.conf KRB5_KDC_PROFILE=$kerberos_dir/krb5.conf KRB5CCNAME=FILE:$kerberos_dir/ccache
kdb5_util create -s -P "$(head -c 12 /dev/urandom | base64)" >/dev/null 2>&1
kadmin.local -q "addprinc -pw tester tester" >/dev/null 2>&1
kadmin.local -q "addprinc -randkey MSSQLSvc/localhost:$port" >/dev/null 2>&1
krb5kdc -P $kerberos_dir/krb5kdc.pid
echo tester | kinit tester >/dev/null
