# Starts Debian's PostgreSQL on 127.0.0.1:5432 for the Infrastructure tests (DatabaseInitializer on
# PostgreSQL) and exports AIWA_TEST_PG, the connection string they read. Idempotent; run as root,
# sourced by .ci/run (by hand: source .ci/start-postgres.sh). The role "aiwa" may create databases:
# each test makes its own database and drops it afterwards.
if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
pg_ver=$(ls /usr/lib/postgresql | sort -V | tail -1)
pg_lsclusters -h | awk '{print $1, $2}' | grep -qx "$pg_ver main" || pg_createcluster "$pg_ver" main -p 5432 >/dev/null
printf "listen_addresses = '127.0.0.1'\nport = 5432\n" > "/etc/postgresql/$pg_ver/main/conf.d/aiwa-tests.conf"
if ! pg_isready -q -h 127.0.0.1 -p 5432; then
  pg_ctlcluster "$pg_ver" main stop >/dev/null 2>&1 || true
  pg_ctlcluster "$pg_ver" main start
  for _ in $(seq 30); do pg_isready -q -h 127.0.0.1 -p 5432 && break; sleep 1; done
fi
runuser -u postgres -- psql -q -p 5432 -d postgres -v ON_ERROR_STOP=1 -c "DO \$\$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = 'aiwa') THEN CREATE ROLE aiwa LOGIN CREATEDB PASSWORD 'aiwa'; END IF;
END \$\$;" >/dev/null
export AIWA_TEST_PG="Host=127.0.0.1;Port=5432;Username=aiwa;Password=aiwa;Database=aiwa_test"
