#!/usr/bin/env bash
# Installs and starts what TelviRel needs on this machine (as root): Mono, Xvfb, PostgreSQL,
# unixODBC with psqlODBC, the DSN "TelviRel" and the sample data of examples/customers.rpt.
set -e
packages="mono-devel xvfb xauth postgresql unixodbc odbc-postgresql"
if ! dpkg -s $packages >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
# A server that was killed leaves its socket lock behind, which blocks a start once its pid is reused.
service postgresql status >/dev/null || rm -f /var/run/postgresql/.s.PGSQL.*.lock
service postgresql start
cd /tmp
su postgres -c psql <<'SQL'
DO $$ BEGIN CREATE ROLE telvirel LOGIN PASSWORD 'telvirel'; EXCEPTION WHEN duplicate_object THEN NULL; END $$;
SQL
su postgres -c "createdb -O telvirel telvirel" 2>/dev/null || true
grep -q '^\[TelviRel\]' /etc/odbc.ini 2>/dev/null || cat >> /etc/odbc.ini <<'INI'
[TelviRel]
Driver = PostgreSQL Unicode
Servername = localhost
Port = 5432
Database = telvirel
SSLmode = disable
INI
PGPASSWORD=telvirel psql -h localhost -U telvirel -q <<'SQL'
DROP TABLE IF EXISTS customers;
CREATE TABLE customers (name text, city text);
INSERT INTO customers VALUES ('Ada Rossi', 'Torino'), ('Bruno Neri', 'Milano'), ('Carla Bianchi', 'Roma');
SQL
