/*
 * Keeps a MySQL schema in the shape the rest of the code expects and builds the SQL that replays
 * logged deletions. UpgradeDatabase goes through the given tables and, for each one that exists,
 * makes sure it has a KD key column: it adds the column, fills blanks with uuid(), makes it NOT
 * NULL with length 50, and adds a unique index. It also adds CARD_MONEY to vip_cards. CreateTables
 * only creates tables that are missing. d_datadel runs one cleanup at once and returns the other
 * delete statements for the caller to execute.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;

namespace Jalmevik.Forest;

public partial class ExData_Function
{
    #region - Datas

    public static void UpgradeDatabase(SQLDbConnection sqlconn, List<string> ls_tbname)
    {
        string ls_sql = string.Empty;

        // Names of tables that do not exist are skipped, so the list may hold tables this database
        // lacks.
        foreach (string tbname in ls_tbname)
        {
            if (!sqlconn.ExistsTable(tbname))
            {
                continue;
            }
            ls_sql = string.Format("select 1 from information_schema.columns where table_schema=database() and table_name = '{0}' and column_name ='kd'", tbname);
            if (!sqlconn.Exists(ls_sql))
            {
                // The column is added as nullable first, because existing rows have no value for
                // it yet.
                ls_sql = string.Format("alter table {0} add KD varchar(50) NULL", tbname);
                sqlconn.Execute(ls_sql);
            }
            // Each empty or null KD gets its own uuid(), so the unique index created below can
            // succeed. This must happen before the NOT NULL change.
            ls_sql = string.Format("select 1 from {0} where kd is null or kd=''", tbname);
            if (sqlconn.Exists(ls_sql))
            {
                ls_sql = string.Format("update {0} set KD=uuid() where kd is null or kd=''", tbname);
                sqlconn.ExecuteTransaction(ls_sql);
            }

            // The column becomes NOT NULL only after the fill above, so no null rows remain when
            // the change runs.
            ls_sql = string.Format("select 1 from information_schema.columns where table_schema=database() and table_name='{0}' and column_name='KD' and is_nullable='YES';", tbname);
            if (sqlconn.Exists(ls_sql))
            {
                ls_sql = string.Format("ALTER TABLE {0} CHANGE COLUMN KD KD VARCHAR(50) NOT NULL", tbname);
                sqlconn.Execute(ls_sql);
            }

            // If a table name occurs in this comma-separated string, the table skips the length
            // check. Otherwise a KD column shorter than 50 characters is widened to VARCHAR(50)
            // NOT NULL.
            if (!"sell_waste_day,sell_waste_bak,pop_info,d_datadel".Contains(tbname))
            {
                ls_sql = string.Format("select 1 from information_schema.columns where table_schema=database() and table_name='{0}' and column_name='KD' and CHARACTER_MAXIMUM_LENGTH>=50;", tbname);
                if (!sqlconn.Exists(ls_sql))
                {
                    ls_sql = string.Format("ALTER TABLE {0} CHANGE COLUMN KD KD VARCHAR(50) NOT NULL", tbname);
                    sqlconn.Execute(ls_sql);
                }
            }

            // InnoDB stores table names as "database/table", so the second LIKE matches only this
            // table in the current database.
            ls_sql = string.Format(
                    @"select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES
					where INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id
						and INNODB_SYS_TABLES.name like '%/%'
						and INNODB_SYS_TABLES.name like concat(database(),'/','{0}')
						and INNODB_SYS_INDEXES.name='pk_{0}_kd'", tbname);
            if (!sqlconn.Exists(ls_sql))
            {
                ls_sql = string.Format("create unique index PK_{0}_KD ON {0}(KD)", tbname.ToUpper());
                // If creating the index fails, the error is discarded and the loop moves on to the
                // next table.
                try
                {
                    sqlconn.Execute(ls_sql);
                }
                catch (Exception)
                {
                }
            }
        }
        // CARD_MONEY is placed after INTEGRAL_ALL and defaults to 0, so existing cards start with
        // no money.
        if (sqlconn.ExistsTable("vip_cards"))
        {
            ls_sql = "select 1 from information_schema.columns where table_schema=database() and table_name = 'vip_cards' and column_name ='card_money'";
            if (!sqlconn.Exists(ls_sql))
            {
                ls_sql = "alter table vip_cards add CARD_MONEY DECIMAL(12,2) DEFAULT 0 NOT NULL after INTEGRAL_ALL;";
                sqlconn.Execute(ls_sql);
            }
        }
    }

    /// <summary>
    /// Creates the tables of DBTableList("MAXPOS") that the database lacks, from TBCreateSQL.
    /// </summary>
    public static void CreateTables(SQLDbConnection sqlconn)
    {
        // DBTableList and TBCreateSQL both come from an instance built for "MAXPOS", and each
        // missing table is created from that instance's statement.
        ExData_Function ex = new ExData_Function("MAXPOS");
        foreach (string tbname in ex.DBTableList("MAXPOS"))
        {
            if (!sqlconn.ExistsTable(tbname))
                sqlconn.Execute(ex.TBCreateSQL(tbname));
        }
    }

    /// <summary>
    /// 删除记录
    /// </summary>
    public static StringBuilder d_datadel(SQLDbConnection sqlca, string ls_lastdate, string as_type = "")
    {
        string ls_sql = string.Empty;
        StringBuilder sb_sql = new StringBuilder();
        // The date is escaped before it goes into every query below. It is compared as text
        // against moditime.
        ls_lastdate = EscapeSqlLiteral(ls_lastdate);

        // This statement runs at once, rather than being added to the returned batch.
        ls_sql = "delete from sh_tld where corpid is null or corpid='';";
        sqlca.Execute(ls_sql);

        // Each table that has log entries since the date gives one row, so each table gets at most
        // one statement.
        ls_sql = string.Format("select tbname from d_datadel where moditime>='{0}' group by tbname", ls_lastdate);
        using (IDataReader rs = sqlca.GetTableReader(ls_sql))
        {
            while (rs.Read())
            {
                ls_sql = string.Empty;
                string ls_tbname = rs.IsDBNull(0) ? string.Empty : rs.GetString(0);
                if (ls_tbname == string.Empty)
                {
                    continue;
                }

                // Only state=1 log entries cause deletes. For example, a vip_type entry with code
                // 'A' removes the vip_type row whose type is 'A'. Names not listed here, and
                // sell_data, produce no statement.
                switch (ls_tbname)
                {
                    case "pop_info":
                        ls_sql = string.Format(
                            @"delete pop_info from pop_info,d_datadel where d_datadel.moditime>='{0}' and d_datadel.tbname='pop_info' and d_datadel.state=1 and pop_info.kd=d_datadel.code;", ls_lastdate);
                        break;
                    case "integral_info":
                        ls_sql = string.Format(
                            @"delete from integral_info where kd in (select code from d_datadel where d_datadel.tbname='integral_info' and d_datadel.moditime>='{0}' and state=1);", ls_lastdate);
                        break;
                    case "comm_barcode":
                        ls_sql = string.Format(
                            @"delete comm_barcode from comm_barcode,d_datadel where d_datadel.tbname='comm_barcode' and d_datadel.moditime>='{0}' and d_datadel.state=1 and comm_barcode.barcode=d_datadel.code;", ls_lastdate);
                        break;
                    case "sell_data":
                        break;
                    case "vip_type":
                        ls_sql = string.Format(
                            @"delete from vip_type where type in (select code from d_datadel where tbname='vip_type' and d_datadel.moditime>='{0}' and state=1);", ls_lastdate);
                        break;
                    case "commodity_chi":
                        ls_sql = string.Format(
                     @"delete from commodity_chi where exists(select 1 from d_datadel where d_datadel.tbname='commodity_chi' and d_datadel.moditime>='{0}' and d_datadel.depart=commodity_chi.id and d_datadel.code=commodity_chi.code and d_datadel.state=1);", ls_lastdate);
                        break;
                    case "sh_tld":
                        ls_sql = string.Format(
                            @"delete sh_tld from sh_tld,d_datadel where d_datadel.tbname='sh_tld' and d_datadel.moditime>='{0}' and d_datadel.state=1 and d_datadel.depart=sh_tld.plu;", ls_lastdate);
                        break;
                    case "vip_integral_set":
                        ls_sql = string.Format(
                            @"delete from vip_integral_set where sort in (select code from d_datadel where d_datadel.tbname='vip_integral_set' and d_datadel.moditime>='{0}' and d_datadel.state=1);", ls_lastdate);
                        break;
                    // Entries logged under personnel delete rows from receiver, matched on code.
                    case "personnel":
                        ls_sql = string.Format(
                            @"delete from receiver where code in (select code from d_datadel where d_datadel.tbname='personnel' and moditime>='{0}' and state=1);", ls_lastdate);
                        break;
                }

                // Each statement ends with a semicolon, so appending without a separator still
                // gives a valid batch.
                if (ls_sql != string.Empty)
                    sb_sql.Append(ls_sql);
            }
        }

        //不需要删除的表中的断码记录，这些记录会记入d_datadel，容易造成d_datadel表快速增长
        ls_sql = "delete from pop_info where enddate<date_add(now(),interval -3 month) and moditime<date_add(now(),interval -3 month);delete from pop_info where kd='';";
        // This cleanup is always appended, so the returned batch is never empty.
        sb_sql.AppendLine(ls_sql);
        return sb_sql;
    }

    /// <summary>
    /// Doubles each backslash and each single quote, so "a'b" becomes "a''b". A null value gives
    /// null.
    /// </summary>
    private static string EscapeSqlLiteral(string value)
    {
        return value?.Replace("\\", "\\\\").Replace("'", "''");
    }

    #endregion
}
