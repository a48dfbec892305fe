/*
 * Checks xmysql against the shared maxpos_test database: plain inserts and reads as dictionaries
 * or single text values, and that ExecuteSQLTransaction applies every statement of a batch or none
 * of them.
 */
using Xunit;

namespace Maxpos.Tests.Foundation;

public class SqlDbConnectionTests
{
    [Fact]
    public void Opens_reads_rows_as_dictionaries_and_executes()
    {
        using var db = MariaDb.OpenTestDatabase();
        // Each test drops and recreates its own table, so repeated runs start empty even though
        // the database itself is kept between runs.
        db.Execute("drop table if exists t_items");
        db.Execute("create table t_items (code varchar(20) primary key, name varchar(40), price decimal(12,2), moditime datetime)");
        Assert.Equal(1, db.Execute("insert into t_items values ('10000001','矿泉水',2.00,'2026-12-13 10:00:00')"));

        var rows = db.GetSQLJSon("select * from t_items where code='10000001'");
        Assert.Single(rows);
        Assert.Equal("矿泉水", rows[0].GetString("NAME"));
        Assert.Equal(2.00m, rows[0].GetDecimal("price"));
        Assert.Equal("矿泉水", db.GetString("select name from t_items"));
    }

    [Fact]
    public void A_failing_statement_rolls_the_whole_transaction_back()
    {
        using var db = MariaDb.OpenTestDatabase();
        db.Execute("drop table if exists t_tender");
        db.Execute("create table t_tender (id int primary key, amount decimal(12,2) not null)");

        // The second insert repeats primary key 1, so the batch fails; a count of "0" afterwards
        // shows the first insert was undone too, and ex holds the error.
        Assert.False(db.ExecuteSQLTransaction("insert into t_tender values (1, 5.00); insert into t_tender values (1, 6.00);"));
        Assert.NotNull(db.ex);
        Assert.Equal("0", db.GetString("select count(*) from t_tender"));

        Assert.True(db.ExecuteSQLTransaction("insert into t_tender values (1, 5.00); insert into t_tender values (2, 6.00);"));
        Assert.Equal("2", db.GetString("select count(*) from t_tender"));
    }
}
