using Jalmevik.Forest;

namespace Maxpos.Tests.Foundation;

// The MariaDB that .ci/mariadb.sh starts on this machine, reached through the program's SQLDbConnection.
public class MariaDb : SQLDbConnection
{
    protected override System.Data.Common.DbConnection GetConnection() => new MySqlConnector.MySqlConnection();
    protected override System.Data.Common.DbDataAdapter GetDataAdapter(System.Data.Common.DbCommand command) => new MySqlConnector.MySqlDataAdapter(command as MySqlConnector.MySqlCommand);
    protected override void dbinit() => DBMS = "MariaDB";

    public static string Password => Environment.GetEnvironmentVariable("MAXPOS_DB_PWD") ?? "maxpos";

    public static MariaDb OpenTestDatabase(string database = "maxpos_test")
    {
        var admin = new MariaDb { Server = "127.0.0.1", Port = "3306", Database = "mysql", Logid = "root", LogPass = Password };
        admin.Open();
        admin.Execute("create database if not exists " + database);
        admin.Close();
        var db = new MariaDb { Server = "127.0.0.1", Port = "3306", Database = database, Logid = "root", LogPass = Password };
        db.Open();
        return db;
    }
}
