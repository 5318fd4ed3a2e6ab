#!/usr/bin/env bash
# Builds and runs every test: starts the SQL Server stand-in (fresh data, dprt01 loaded) and dovecot,
# runs the tests under Xvfb and Mono, then stops both.
cd "$(dirname "$0")"
data=$(mktemp -d)
export STUBS=$PWD/stubs/dovecot MONO_IOMAP=all MONO_EVENTLOG_TYPE=local:$data/eventlog
python3 stubs/sqlserver.py 14330 "$data/sql" sa 'Secret#1' galdalia.POP3Client/sql/dprt01.sql & sql=$!
doveadm -c stubs/dovecot/dovecot.conf stop 2>/dev/null
rm -rf /tmp/backend-dovecot && mkdir -p /tmp/backend-dovecot/mail/box{1,2}/{new,cur,tmp} && chmod -R 777 /tmp/backend-dovecot/mail
dovecot -c stubs/dovecot/dovecot.conf
for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/14330) 2>/dev/null && break; sleep 0.2; done
xvfb-run -a dotnet test BackEnd.slnx
rc=$?
kill $sql
doveadm -c stubs/dovecot/dovecot.conf stop
rm -rf "$data"
exit $rc
