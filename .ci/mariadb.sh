#!/usr/bin/env bash
# Installs and starts the local MariaDB the till uses: 127.0.0.1:3306, database maxpos, user root.
# Run as root; safe to run again (an instance already running with these settings is kept).
#   bash .ci/mariadb.sh            start (or keep) the server
#   bash .ci/mariadb.sh stop       stop the server this script starts
# MAXPOS_DB_PWD: root password (the settings key default_db_pwd holds the same value), default maxpos.
set -euo pipefail
export DEBIAN_FRONTEND=noninteractive

PWD_ROOT="${MAXPOS_DB_PWD:-maxpos}"
DATADIR=/var/lib/mysql-maxpos          # own data folder: made with lower_case_table_names=1
CNF=/etc/mysql/mariadb.conf.d/99-maxpos.cnf
SOCK=/run/mysqld/mysqld.sock
LOG=/var/log/mysql/maxpos.err

sock_sql() { mariadb --protocol=socket -S "$SOCK" -uroot -N -B -e "$1" 2>/dev/null \
          || mariadb --protocol=socket -S "$SOCK" -uroot -p"$PWD_ROOT" -N -B -e "$1"; }
answers() { mariadb-admin --protocol=socket -S "$SOCK" -uroot ping >/dev/null 2>&1 \
          || mariadb-admin --protocol=socket -S "$SOCK" -uroot -p"$PWD_ROOT" ping >/dev/null 2>&1; }
stop_server() {
    local pid
    pid="$(cat /run/mysqld/mysqld.pid 2>/dev/null || true)"
    sock_sql "shutdown" >/dev/null 2>&1 || true
    for _ in $(seq 1 60); do
        if [ -n "$pid" ] && kill -0 "$pid" 2>/dev/null; then sleep 0.5; elif answers; then sleep 0.5; else return 0; fi
    done
    echo "mariadb.sh: server did not stop" >&2; return 1
}

# Server settings: the DDL needs lower_case_table_names=1 (SQL mixes SALES and sales), strict mode
# without ONLY_FULL_GROUP_BY; each session sets collation_connection=gbk_chinese_ci itself.
write_cnf() {
    mkdir -p "$(dirname "$CNF")"
    cat > "$CNF" <<EOF
[mysqld]
datadir                 = $DATADIR
socket                  = $SOCK
pid-file                = /run/mysqld/mysqld.pid
bind-address            = 127.0.0.1
port                    = 3306
lower_case_table_names  = 1
sql_mode                = STRICT_TRANS_TABLES,NO_ENGINE_SUBSTITUTION
character-set-server    = utf8mb4
collation-server        = utf8mb4_general_ci
default_storage_engine  = innodb
group_concat_max_len    = 102400
max_allowed_packet      = 50M
log-error               = $LOG
EOF
}

if [ "${1:-}" = "stop" ]; then answers && stop_server; exit 0; fi

write_cnf
if ! command -v mariadbd >/dev/null 2>&1; then
    apt-get update
    apt-get install -y --no-install-recommends mariadb-server mariadb-client
fi
mkdir -p /run/mysqld /var/log/mysql
chown mysql:mysql /run/mysqld /var/log/mysql

# An instance on another data folder or with other settings (e.g. the package's own) is stopped.
if answers; then
    now="$(sock_sql "select concat(@@datadir,'|',@@lower_case_table_names,'|',@@port,'|',@@sql_mode)" || true)"
    case "$now" in
        "$DATADIR/|1|3306|STRICT_TRANS_TABLES,NO_ENGINE_SUBSTITUTION") ;;
        *) echo "mariadb.sh: stopping the running server ($now)"; stop_server ;;
    esac
fi

if ! answers; then
    if [ ! -d "$DATADIR/mysql" ]; then
        mkdir -p "$DATADIR"; chown mysql:mysql "$DATADIR"
        mariadb-install-db --user=mysql --datadir="$DATADIR" --skip-test-db --auth-root-authentication-method=socket >/dev/null
    fi
    setsid mariadbd --user=mysql </dev/null >>"$LOG" 2>&1 &
    for _ in $(seq 1 120); do answers && break; sleep 0.5; done
    answers || { echo "mariadb.sh: server did not start, see $LOG" >&2; tail -20 "$LOG" >&2; exit 1; }
fi

# root: the password over TCP (the program), the socket for root of this machine.
sock_sql "
ALTER USER root@localhost IDENTIFIED VIA mysql_native_password USING PASSWORD('$PWD_ROOT') OR unix_socket;
CREATE USER IF NOT EXISTS root@'127.0.0.1' IDENTIFIED BY '$PWD_ROOT';
ALTER USER root@'127.0.0.1' IDENTIFIED BY '$PWD_ROOT';
GRANT ALL PRIVILEGES ON *.* TO root@'127.0.0.1' WITH GRANT OPTION;
CREATE DATABASE IF NOT EXISTS maxpos;
FLUSH PRIVILEGES;"

mariadb -h 127.0.0.1 -P 3306 -uroot -p"$PWD_ROOT" -N -B -e \
    "select concat('mariadb.sh: ready ',version(),' lower_case_table_names=',@@lower_case_table_names,' sql_mode=',@@sql_mode)" maxpos
