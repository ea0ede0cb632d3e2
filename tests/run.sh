#!/usr/bin/env bash
# Builds and runs the tests. Starts MariaDB and PostgreSQL on 127.0.0.1 when they aren't running
# and gives both a test user with a password (needs root); the tests read the PELREZO_TEST_* settings.
set -euo pipefail
cd "$(dirname "$0")/.."

export PELREZO_TEST_SERVER="${PELREZO_TEST_SERVER:-127.0.0.1}"
export PELREZO_TEST_MYSQL_PORT="${PELREZO_TEST_MYSQL_PORT:-3306}"
export PELREZO_TEST_POSTGRES_PORT="${PELREZO_TEST_POSTGRES_PORT:-5432}"
export PELREZO_TEST_USER="${PELREZO_TEST_USER:-pelrezo_test}"
export PELREZO_TEST_PASSWORD="${PELREZO_TEST_PASSWORD:-pelrezo-test-pw}"

if [ "$PELREZO_TEST_SERVER" = 127.0.0.1 ]; then
    mariadb-admin ping --silent >/dev/null 2>&1 || service mariadb start
    mariadb -u root -e "CREATE USER IF NOT EXISTS '$PELREZO_TEST_USER'@'%' IDENTIFIED BY '$PELREZO_TEST_PASSWORD';
        GRANT ALL PRIVILEGES ON *.* TO '$PELREZO_TEST_USER'@'%' WITH GRANT OPTION;"

    pg_isready -q -h 127.0.0.1 -p "$PELREZO_TEST_POSTGRES_PORT" || service postgresql start
    until pg_isready -q -h 127.0.0.1 -p "$PELREZO_TEST_POSTGRES_PORT"; do sleep 1; done
    su postgres -c "psql -q -p $PELREZO_TEST_POSTGRES_PORT" <<SQL
DO \$\$ BEGIN
    IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$PELREZO_TEST_USER') THEN
        CREATE ROLE $PELREZO_TEST_USER LOGIN SUPERUSER PASSWORD '$PELREZO_TEST_PASSWORD';
    END IF;
END \$\$;
SQL
fi

dotnet test tests/DatabaseUtility.Tests
