/*
 * Gives tests an open xmysql on a named test database, first creating it (or dropping and
 * recreating it when fresh) through a second connection to the mysql database.
 */
using Jalmevik.Forest;

namespace Maxpos.Tests.Foundation;

// The MariaDB that .ci/mariadb.sh starts on this machine, reached through the program's own xmysql.
public static class MariaDb
{
    public static string Password => Environment.GetEnvironmentVariable("MAXPOS_DB_PWD") ?? "maxpos";

    public static xmysql Connect(string database) =>
        new xmysql { DBMS = "MariaDB", Server = "127.0.0.1", Port = "3306", Database = database, Logid = "root", LogPass = Password };

    public static xmysql OpenTestDatabase(string database = "maxpos_test", bool fresh = false)
    {
        var admin = Connect("mysql");
        admin.Open();
        // The database name is joined into the SQL as it stands, so it has to be a plain
        // identifier.
        if (fresh) admin.Execute("drop database if exists " + database);
        admin.Execute("create database if not exists " + database);
        admin.Close();
        var db = Connect(database);
        db.Open();
        return db;
    }
}
