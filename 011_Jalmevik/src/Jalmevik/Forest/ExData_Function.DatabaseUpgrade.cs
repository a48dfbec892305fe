/*
 * Brings an existing MySQL database up to the column types, widths, positions and indexes the rest
 * of the program expects, working through the connection passed in. It runs a fixed list of steps.
 * Each step first reads the current state from information_schema, either the columns view or the
 * InnoDB system tables for indexes, and issues ALTER, CREATE INDEX, DELETE or UPDATE statements
 * through data.Execute only when that state is not yet reached. Because of this guard, calling the
 * method again leaves a finished schema unchanged. The steps must keep their order: many columns
 * are placed AFTER a column that an earlier step adds, and several width checks depend on widths
 * an earlier step has set. Four try blocks ignore their own errors. Anywhere else, an exception
 * thrown by Execute leaves the method, and the remaining steps wait for the next call.
 */
using TALLEBEX;
using System;
using System.Linq;
using System.Text;
using MySqlConnector;
using Avalonia.Controls;

namespace Jalmevik.Forest
{
    public partial class ExData_Function
    {
        /// <summary>
        /// 数据库结构版本管理
        /// </summary>
        public static void ue_maxpos_database_upgrade(SQLDbConnection data)
        {
            {
                // Holds the scratch query text. Every step overwrites it twice: first with the
                // information_schema check, then with the DDL that check guards. No step reads a
                // value left behind by another step.
                string sql = string.Empty;
                // Holds the numeric result of the GetInt64 checks, either a fractional-second
                // precision or a character length. Each of those steps reads a fresh value into it
                // before comparing.
                Int64 iValue = 0;
                // Receives the IS_NULLABLE text read for pop_info.ID further down. No other step
                // uses it.
                string sValue = string.Empty;

                // Only salesitems.selldate is probed. Its fractional-second precision decides the
                // whole group of sales, waste, integral and card date columns changed in the batch
                // below.
                sql = "select datetime_precision from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='selldate'";
                iValue = data.GetInt64(sql);
                // Precision 3 or 6 means sub-second time is already stored, and no table is
                // touched. Any other result triggers the batch, for example 0 on a plain TIMESTAMP
                // column. A column already at 6 is not reduced to 3, because 6 passes the test.
                if (iValue != 3 && iValue != 6)
                {
                    // TIMESTAMP(3) keeps milliseconds. The default is written as
                    // CURRENT_TIMESTAMP(3) so that its precision matches the column's. NOT NULL is
                    // restated because CHANGE COLUMN replaces the whole column definition.
                    sql = "ALTER TABLE salesitems CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    sql += "ALTER TABLE salesitems_bak CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    sql += "ALTER TABLE salestender CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    sql += "ALTER TABLE salestender_bak CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    sql += "ALTER TABLE sales CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    sql += "ALTER TABLE sales_bak CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    sql += "ALTER TABLE sell_waste_day CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    sql += "ALTER TABLE sell_waste_bak CHANGE COLUMN SELLDATE SELLDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    // The integral and card tables store their date in BUSDATE rather than
                    // SELLDATE, but they get the same TIMESTAMP(3) definition.
                    sql += "ALTER TABLE account_integral CHANGE COLUMN BUSDATE BUSDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    sql += "ALTER TABLE account_integral_bak CHANGE COLUMN BUSDATE BUSDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";
                    sql += "ALTER TABLE ACCOUNT_CARD_BAK CHANGE COLUMN BUSDATE BUSDATE TIMESTAMP(3) NOT NULL DEFAULT CURRENT_TIMESTAMP(3);";

                    // All eleven statements go out in one Execute call. MySQL commits each ALTER
                    // on its own, so a failure part way through leaves the earlier ones applied.
                    // The probe looks only at salesitems, which is the first table altered, so
                    // after such a failure the next run reads precision 3 and does not send the
                    // batch again.
                    data.Execute(sql);
                }

                // The check passes only when the length is above 40. Trace: a VARCHAR(40) column
                // fails the test and becomes VARCHAR(50). At 50 the next run finds the row and
                // skips the step. Most steps below use the same shape: query for the state already
                // wanted, and act only when no row comes back.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='d_datadel' and column_name='code' and CHARACTER_MAXIMUM_LENGTH>40";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE d_datadel CHANGE COLUMN CODE CODE VARCHAR(50) NOT NULL;";
                    // The guard is read again on every call, so a step that threw here is simply
                    // tried again on the next call.
                    data.Execute(sql);
                }

                // Column additions come in pairs, one for the live table and one for its _bak
                // copy, so both keep the same columns. Each half has its own check, so a run that
                // stopped between the two finishes the second half on the next call.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='QFLAG'";
                if (!data.Exists(sql))
                {
                    // QFLAG is placed after SPECFLAG, so SPECFLAG must already exist in the table
                    // for this ALTER to succeed.
                    sql = "ALTER TABLE salesitems ADD COLUMN QFLAG VARCHAR(10) null DEFAULT NULL AFTER SPECFLAG;";
                    data.Execute(sql);
                }
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='QFLAG'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_bak ADD COLUMN QFLAG VARCHAR(10) null DEFAULT NULL AFTER SPECFLAG;";
                    data.Execute(sql);
                }

                // DISC_INFO is added before POSID because the POSID steps below place POSID AFTER
                // DISC_INFO. Swapping the two pairs would break the POSID ALTER on a table that
                // has neither column.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='DISC_INFO'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems ADD COLUMN DISC_INFO VARCHAR(100) null AFTER PAY_INFO;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='DISC_INFO'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_bak ADD COLUMN DISC_INFO VARCHAR(100) null AFTER PAY_INFO;";
                    data.Execute(sql);
                }

                // The live table gets POSID as VARCHAR(20) and the backup copy gets VARCHAR(30).
                // These checks test only whether the column exists, not its width, so an existing
                // column of either size is kept.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='POSID'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems ADD COLUMN POSID VARCHAR(20) null AFTER DISC_INFO;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='POSID'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_bak ADD COLUMN POSID VARCHAR(30) null AFTER DISC_INFO;";
                    data.Execute(sql);
                }

                // SELL_PRICE sits directly after PRICE as nullable NUMERIC(12,2), with two decimal
                // places.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='SELL_PRICE'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems ADD COLUMN SELL_PRICE NUMERIC(12,2) NULL AFTER PRICE;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='SELL_PRICE'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_bak ADD COLUMN SELL_PRICE NUMERIC(12,2) NULL AFTER PRICE;";
                    data.Execute(sql);
                }

                // TARE is placed after ISPLU, so ISPLU is added here first when it is missing.
                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='IsPlu'";
                if (!data.Exists(sql))
                {
                    // ISPLU is added NOT NULL with default 0, so existing rows read 0 right after
                    // the change instead of failing the constraint.
                    sql = "ALTER TABLE salesitems ADD COLUMN ISPLU int default 0 not null AFTER selltype;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='IsPlu'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_bak ADD COLUMN ISPLU int default 0 not null AFTER selltype;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='tare'";
                if (!data.Exists(sql))
                {
                    // TARE is NUMERIC(12,4), four decimal places, unlike the two-place amount
                    // columns around it.
                    sql = "ALTER TABLE salesitems ADD COLUMN TARE NUMERIC(12,4) NULL AFTER ISPLU;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='tare'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_bak ADD COLUMN TARE NUMERIC(12,4) NULL AFTER ISPLU;";
                    data.Execute(sql);
                }

                // Only SELL_WASTE_DAY.CARDID is measured, yet the batch widens CARDID in four
                // tables. Trace from a length of 10: this step sets all four to 20. The
                // salestender steps further down then see 20, which is not above 20, and widen to
                // 30. The sell_waste steps see 20 < 30 and also widen to 30. From then on every
                // one of these checks passes.
                sql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='SELL_WASTE_DAY' and column_name='CARDID'";
                iValue = data.GetInt64(sql);
                if (iValue < 20)
                {
                    // The four statements are joined with CRLF line breaks and sent together in
                    // one Execute call.
                    sql = "ALTER TABLE SELL_WASTE_DAY CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;\r\n"
                            + "ALTER TABLE SELL_WASTE_BAK CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;\r\n"
                            + "ALTER TABLE SALESTENDER CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;\r\n"
                            + "ALTER TABLE SALESTENDER_BAK CHANGE COLUMN CARDID CARDID VARCHAR(20) NULL DEFAULT NULL;\r\n";
                    data.Execute(sql);
                }

                // A password column of 20 or more characters is left alone. A shorter one is
                // widened to exactly 20.
                sql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='receiver' and column_name='password'";
                iValue = data.GetInt64(sql);
                if (iValue < 20)
                {
                    sql = "ALTER TABLE receiver CHANGE COLUMN PASSWORD PASSWORD VARCHAR(20) NULL DEFAULT NULL;";
                    data.Execute(sql);
                }

                // The threshold and the target differ here. Anything under 300 is widened to 500,
                // while a column already between 300 and 499 keeps its width.
                sql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='receiver_pur' and column_name='PUR_GRADE'";
                iValue = data.GetInt64(sql);
                if (iValue < 300)
                {
                    sql = "ALTER TABLE receiver_pur CHANGE COLUMN PUR_GRADE PUR_GRADE VARCHAR(500) NULL DEFAULT NULL;";
                    data.Execute(sql);
                }


                // The split works the same way. A KEYTAG under 20 becomes 30, and one of 20 to 29
                // is kept as it is.
                sql = "select CHARACTER_MAXIMUM_LENGTH from information_schema.columns where table_schema=database() and table_name='keymap' and column_name='KEYTAG'";
                iValue = data.GetInt64(sql);
                if (iValue < 20)
                {
                    sql = "ALTER TABLE KEYMAP CHANGE COLUMN KEYTAG KEYTAG VARCHAR(30) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales' and column_name='client'";
                if (!data.Exists(sql))
                {
                    // CLIENT is added after SELLER in sales and, in the next step, in sales_bak.
                    sql = "ALTER TABLE sales add CLIENT VARCHAR(20) NULL after SELLER";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='client'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE sales_bak add CLIENT VARCHAR(20) NULL after SELLER";
                    data.Execute(sql);
                }

                // With the >= 10 test, a roomid of 10 characters or more is kept. Only a narrower
                // one is reset to nullable VARCHAR(10).
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales' and column_name='roomid' and CHARACTER_MAXIMUM_LENGTH>=10";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE sales CHANGE COLUMN roomid roomid VARCHAR(10) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='roomid' and CHARACTER_MAXIMUM_LENGTH>=10 ";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE sales_bak CHANGE COLUMN roomid roomid VARCHAR(10) NULL;";
                    data.Execute(sql);
                }
                // Trace: a billid of 20 fails the >= 30 test and becomes 40. One of 30 to 39
                // passes and keeps its width.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='billid' and CHARACTER_MAXIMUM_LENGTH>=30 ";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE SALESTENDER CHANGE COLUMN BILLID BILLID VARCHAR(40) NULL DEFAULT NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='billid' and CHARACTER_MAXIMUM_LENGTH>=30 ";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE SALESTENDER_BAK CHANGE COLUMN BILLID BILLID VARCHAR(40) NULL DEFAULT NULL;";
                    data.Execute(sql);
                }
                // CARDTYPE uses 10 as both the threshold and the target, so the change is made
                // only while the column is shorter than 10.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='cardtype' and CHARACTER_MAXIMUM_LENGTH>=10 ";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE SALESTENDER CHANGE COLUMN CARDTYPE CARDTYPE VARCHAR(10) NULL DEFAULT NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='cardtype' and CHARACTER_MAXIMUM_LENGTH>=10 ";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE SALESTENDER_BAK CHANGE COLUMN CARDTYPE CARDTYPE VARCHAR(10) NULL DEFAULT NULL;";
                    data.Execute(sql);
                }

                // This test is strictly greater than 20. A CARDID left at 20 by the four-table
                // step above is therefore widened to 30 here, in both tender tables.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>20 ";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE SALESTENDER CHANGE COLUMN CARDID CARDID VARCHAR(30) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>20 ";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE SALESTENDER_BAK CHANGE COLUMN CARDID CARDID VARCHAR(30) NULL;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='sum_price'";
                if (!data.Exists(sql))
                {
                    // SUM_PRICE in the item tables is DECIMAL(10,2) and goes after SUM_SELL.
                    sql = "ALTER TABLE salesitems ADD COLUMN SUM_PRICE DECIMAL(10,2) NULL DEFAULT NULL AFTER SUM_SELL;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='sum_price'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_BAK ADD COLUMN SUM_PRICE DECIMAL(10,2) NULL DEFAULT NULL AFTER SUM_SELL;";
                    data.Execute(sql);
                }

                // A SPECFLAG of up to 10 characters is widened to 20, and a longer one is kept.
                // QFLAG, added earlier, stays after it, because CHANGE COLUMN without a position
                // clause leaves the column where it is.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='SPECFLAG' and CHARACTER_MAXIMUM_LENGTH>10";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems CHANGE COLUMN SPECFLAG SPECFLAG VARCHAR(20) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='SPECFLAG' and CHARACTER_MAXIMUM_LENGTH>10";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_BAK CHANGE COLUMN SPECFLAG SPECFLAG VARCHAR(20) NULL;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='d_datadel' and column_name='STATE'";
                if (!data.Exists(sql))
                {
                    // The column is added first and the index on it second, in the same batch. The
                    // CREATE INDEX would fail if it ran before STATE existed.
                    sql = "ALTER TABLE d_datadel ADD COLUMN STATE INT NOT NULL DEFAULT 0 AFTER CODE;\r\nCREATE INDEX STATE ON D_DATADEL(STATE);";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='paytype'";
                if (!data.Exists(sql))
                {
                    // The ALTER sets a default that applies to new rows. The UPDATE back-fills any
                    // row still NULL with that same literal.
                    sql = "ALTER TABLE vip_orders ADD COLUMN PAYTYPE VARCHAR(20) NULL DEFAULT '储值卡' AFTER ND;" + "update vip_orders set paytype='储值卡' where paytype is null;";
                    data.Execute(sql);
                }

                // The check passes only when PRORESULT is already LONGTEXT. Any other type, such
                // as TEXT, is converted to nullable LONGTEXT.
                sql = "select data_type from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='PRORESULT' and data_type='longtext'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE vip_orders CHANGE COLUMN PRORESULT PRORESULT LONGTEXT NULL;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='moditime'";
                if (!data.Exists(sql))
                {
                    // Through ON UPDATE CURRENT_TIMESTAMP, MODITIME refreshes itself whenever a
                    // row changes. It gets its own index in the same batch, after the column
                    // exists.
                    sql = "alter table vip_orders add MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP after remark;" + "create index MODITIME ON VIP_ORDERS(MODITIME);";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='money_info'";
                if (!data.Exists(sql))
                {
                    // MONEY_INFO is placed after PRORESULT, whose type the step above has settled.
                    sql = "alter table vip_orders add MONEY_INFO TEXT NULL after PRORESULT;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='parm'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE VIP_ORDERS ADD COLUMN PARM TEXT NULL AFTER CARD_FACE;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='REFUND_SN'";
                if (!data.Exists(sql))
                {
                    // REFUND_SN is NOT NULL with an empty-string default, so existing rows receive
                    // '' instead of breaking the constraint.
                    sql = "ALTER TABLE VIP_ORDERS ADD COLUMN REFUND_SN VARCHAR(50) NOT NULL DEFAULT '' after PRORESULT;";
                    data.Execute(sql);

                }

                // A column just added at 50 passes this test. The step only acts on a REFUND_SN of
                // 40 or fewer characters made earlier, widening it to 50 while keeping NOT NULL
                // and the '' default.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='REFUND_SN' and CHARACTER_MAXIMUM_LENGTH>40";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE VIP_ORDERS CHANGE COLUMN REFUND_SN REFUND_SN VARCHAR(50) NOT NULL default '';";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_orders' and column_name='IsUpload'";
                if (!data.Exists(sql))
                {
                    // ISUPLOAD starts at 0 for every existing row because of its NOT NULL default.
                    sql = "ALTER TABLE VIP_ORDERS ADD COLUMN ISUPLOAD INT DEFAULT 0 NOT NULL AFTER STATUS;";
                    data.Execute(sql);

                }

                // This check is positive. A row comes back only while ORGAN still allows NULL, and
                // only then is the column tightened.
                sql = "select IS_NULLABLE from information_schema.columns where table_schema=database()" +
                         "\tand table_name='vip_orders' and COLUMN_NAME='ORGAN' and IS_NULLABLE='YES'";
                if (data.Exists(sql))
                {
                    // NULLs are set to '' first, so the NOT NULL change finds no NULL rows to
                    // reject. The UPDATE and the ALTER run in one batch, in that order.
                    sql = "update vip_orders set organ='' where organ is null;" +
                        "ALTER TABLE vip_orders CHANGE COLUMN ORGAN ORGAN VARCHAR(20) NOT NULL DEFAULT '';";
                    data.Execute(sql);
                }

                // DEPART is tightened in the same two steps as ORGAN, with the same '' default.
                sql = "select IS_NULLABLE from information_schema.columns where table_schema=database()" +
                        "\tand table_name='vip_orders' and COLUMN_NAME='DEPART' and IS_NULLABLE='YES'";
                if (data.Exists(sql))
                {
                    sql = "update vip_orders set depart='' where depart is null;" +
                        "ALTER TABLE vip_orders CHANGE COLUMN DEPART DEPART VARCHAR(20) NOT NULL DEFAULT '';";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='RUNNINGINFO' and column_name='organ'";
                if (!data.Exists(sql))
                {
                    // RUNNINGINFO.ORGAN is added NOT NULL with a '' default after CORPID, so
                    // existing rows get an empty organ.
                    sql = "alter table RUNNINGINFO add ORGAN VARCHAR(10) NOT NULL DEFAULT '' after CORPID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='client_comm' and column_name='LAST_PRICE'";
                if (!data.Exists(sql))
                {
                    // LAST_PRICE is NUMERIC(12,4) with default 0, placed after price.
                    sql = "alter table client_comm add LAST_PRICE NUMERIC(12,4) DEFAULT 0 NOT NULL after price;";
                    data.Execute(sql);

                }

                // A NAME under 30 characters becomes VARCHAR(40) NOT NULL and is moved to sit
                // after ID. A NAME of 30 or more characters is left untouched, position included.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='name' and CHARACTER_MAXIMUM_LENGTH>=30 ";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE `vip_customers` CHANGE COLUMN `NAME` `NAME` VARCHAR(40) NOT NULL AFTER `ID`;";
                    data.Execute(sql);

                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='WORKPHONE'";
                if (!data.Exists(sql))
                {
                    // WORKPHONE must exist before the index step further down, which builds
                    // WORKPHONE on this column.
                    sql = "alter table vip_customers add WORKPHONE VARCHAR(20) NULL after HOMEPHONE;";
                    data.Execute(sql);

                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='id_card' and CHARACTER_MAXIMUM_LENGTH>=30";
                if (!data.Exists(sql))
                {
                    // ID_CARD is widened to 30 when shorter. A width of 30 or more is kept.
                    sql = "ALTER TABLE vip_customers CHANGE COLUMN ID_CARD ID_CARD VARCHAR(30) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='OpenID'";
                if (!data.Exists(sql))
                {
                    // OpenID goes after WechatNo. This method never adds WechatNo, so that column
                    // must already be in vip_customers.
                    sql = "alter table vip_customers add OpenID varchar(40) NULL after WechatNo;";
                    data.Execute(sql);
                }

                // Index existence is read from the InnoDB system tables, where a table's name is
                // stored as database/table; the format arguments fill in the table and the index
                // name. The check matches by index name only, so an index on WORKPHONE under any
                // other name does not count.
                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "vip_customers", "workphone");
                if (!data.Exists(sql))
                {
                    sql = "CREATE INDEX WORKPHONE ON vip_customers(WORKPHONE);";
                    data.Execute(sql);

                }

                // KD is moved to sit AFTER STATE, which relies on the d_datadel STATE step above
                // having added that column.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='d_datadel' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=50 ";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE d_datadel CHANGE COLUMN KD KD VARCHAR(50) NOT NULL AFTER STATE;";
                    data.Execute(sql);
                }

                // KD widens to 30 only when below 30. The CARDID trace further up shows how the
                // four-table batch feeds this step.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>=30";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE sell_waste_day CHANGE COLUMN cardid cardid VARCHAR(30) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='cardid' and CHARACTER_MAXIMUM_LENGTH>=30";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE sell_waste_bak CHANGE COLUMN cardid cardid VARCHAR(30) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='client'";
                if (!data.Exists(sql))
                {
                    // CLIENT in the two waste tables is VARCHAR(30), wider than the VARCHAR(20)
                    // CLIENT added to sales, and sits after selltype.
                    sql = "ALTER TABLE sell_waste_day add CLIENT VARCHAR(30) NULL after selltype;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='client'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE sell_waste_bak add CLIENT VARCHAR(30) NULL after selltype;";
                    data.Execute(sql);
                }

                // When pop_info.KD is narrower than 40, the table is emptied before KD is widened.
                // Deleting the rows first means no duplicate KD values remain to block the unique
                // index that follows.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=40 ";
                if (!data.Exists(sql))
                {
                    // Every pop_info row is removed, not only the affected ones. The DELETE and
                    // the ALTER run as one batch, with the DELETE first.
                    sql = "delete from pop_info;\r\nALTER TABLE `pop_info` CHANGE COLUMN `KD` `KD` VARCHAR(50) NOT NULL DEFAULT '' AFTER `BILL_TYPE`;";
                    data.Execute(sql);

                    // The unique index is created in a separate call. If it fails, for example
                    // because an index named KD already exists, the error is caught and ignored,
                    // and the widening above stays in place.
                    sql = "ALTER TABLE `pop_info` ADD UNIQUE INDEX `KD` (`KD`); ";
                    try
                    {
                        data.Execute(sql);
                    }
                    catch { }

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='id'";
                if (!data.Exists(sql))
                {
                    // ID is added nullable with an empty-string default. The next step checks
                    // exactly that nullability.
                    sql = "ALTER TABLE POP_INFO ADD COLUMN ID VARCHAR(60) DEFAULT '' NULL AFTER KD;";
                    data.Execute(sql);

                }

                sql = "select IS_NULLABLE from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='id'";
                // IS_NULLABLE is read as text and compared upper-cased, so any letter case of YES
                // counts as nullable.
                sValue = data.GetString(sql);
                // A NOT NULL ID column is replaced rather than altered: it is dropped and then
                // added again as nullable VARCHAR(60) after KD. Any values in it are lost. A
                // column just added by the step above is already nullable and skips this branch.
                if (sValue.ToUpper() != "YES")
                {
                    try
                    {
                        // The drop and the re-add each ignore their own errors. The re-add is
                        // attempted even when the drop failed.
                        sql = "ALTER TABLE `pop_info` DROP COLUMN `ID`";
                        data.Execute(sql);
                    }
                    catch { }
                    try
                    {
                        sql = "ALTER TABLE POP_INFO ADD COLUMN ID VARCHAR(60) DEFAULT '' NULL AFTER KD;";
                        data.Execute(sql);
                    }
                    catch { }
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='organ'";
                if (!data.Exists(sql))
                {
                    // ORGAN is placed after VIP_TYPE, so VIP_TYPE must already exist. The width
                    // step for VIP_TYPE below also acts on that column.
                    sql = "ALTER TABLE POP_INFO ADD COLUMN ORGAN VARCHAR(10) DEFAULT '' NOT NULL AFTER VIP_TYPE;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='type'";
                if (!data.Exists(sql))
                {
                    // TYPE is added and indexed in one batch. The pop_info STATE step further down
                    // positions STATE after TYPE, so this step has to run first.
                    sql = "ALTER TABLE POP_INFO ADD COLUMN TYPE VARCHAR(20) DEFAULT '' NOT NULL AFTER SUM_SELL;\r\nCREATE INDEX POP_INFO_TYPE ON POP_INFO(TYPE);";
                    data.Execute(sql);
                }

                // A BILLID under 20 characters is reset to VARCHAR(20) NOT NULL. The NOT NULL is
                // applied only when the width check fails.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='billid' and CHARACTER_MAXIMUM_LENGTH>=20";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE pop_info CHANGE COLUMN BILLID BILLID VARCHAR(20) NOT NULL;";
                    data.Execute(sql);
                }

                // The threshold is 20 and the target is 30, so a VIP_TYPE of 20 to 29 characters
                // is kept as it is.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='vip_type' and CHARACTER_MAXIMUM_LENGTH>=20";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE pop_info CHANGE COLUMN VIP_TYPE VIP_TYPE VARCHAR(30) NOT NULL DEFAULT '';";
                    data.Execute(sql);
                }

                // Second width check on KD. Trace: a KD of 45 passes the >= 40 test above, so the
                // rows are kept there. It then fails the >= 50 test here and is widened without
                // the table being cleared.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=50";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE pop_info CHANGE COLUMN KD KD VARCHAR(50) NOT NULL DEFAULT '';";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='remark'";
                if (!data.Exists(sql))
                {
                    // REMARK goes directly after KD. Since ID was also placed after KD earlier,
                    // REMARK lands between KD and ID.
                    sql = "ALTER TABLE POP_INFO ADD COLUMN REMARK VARCHAR(100) NULL AFTER KD;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='spfw'";
                if (!data.Exists(sql))
                {
                    // SPFW goes directly after sum_sell, which pushes the TYPE column that was
                    // also placed after SUM_SELL one position further on.
                    sql = "ALTER TABLE POP_INFO ADD COLUMN SPFW VARCHAR(20) DEFAULT '' NOT NULL after sum_sell;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='pop_info' and column_name='state'";
                if (!data.Exists(sql))
                {
                    // STATE gets a fixed non-empty default literal, so every existing row receives
                    // that value.
                    sql = "ALTER TABLE POP_INFO ADD COLUMN STATE VARCHAR(20) DEFAULT '正常' NOT NULL after type;";
                    data.Execute(sql);
                }

                // Message widths grow in two steps. Under 200 becomes 200 here, and the later
                // pos_config check widens anything under 300 to 500. Trace: 100 becomes 200, then
                // 500 in the same run, and on the next run both checks pass.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pos_config' and column_name='message' and CHARACTER_MAXIMUM_LENGTH>=200";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE pos_config CHANGE COLUMN message message VARCHAR(200) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sys_organ' and column_name='serverip' and CHARACTER_MAXIMUM_LENGTH>=30";
                if (!data.Exists(sql))
                {
                    // A SERVERIP under 30 characters is reset to nullable VARCHAR(30).
                    sql = "ALTER TABLE sys_organ CHANGE COLUMN SERVERIP SERVERIP VARCHAR(30) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='sys_organ' and column_name='branch_id'";
                if (!data.Exists(sql))
                {
                    // BRANCH_ID is NOT NULL with a '' default after CORPID.
                    sql = "ALTER TABLE sys_organ add BRANCH_ID VARCHAR(20) NOT NULL DEFAULT '' AFTER CORPID;";
                    data.Execute(sql);
                }

                // These ISPLU checks repeat the pair near the top. By this point that pair has
                // run, so in a normal run these steps find the column and do nothing.
                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='IsPlu'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems ADD COLUMN ISPLU int default 0 not null AFTER selltype;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='IsPlu'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_bak ADD COLUMN ISPLU int default 0 not null AFTER selltype;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems' and column_name='DISC_NUM'";
                if (!data.Exists(sql))
                {
                    // DISC_NUM is placed after ZG_AGIO, a column this method does not create, so
                    // it must already exist in both item tables.
                    sql = "ALTER TABLE salesitems ADD COLUMN DISC_NUM NUMERIC(12,2) NULL AFTER ZG_AGIO;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salesitems_bak' and column_name='DISC_NUM'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE salesitems_bak ADD COLUMN DISC_NUM NUMERIC(12,2) NULL AFTER ZG_AGIO;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='pos_config' and column_name='state'";
                if (!data.Exists(sql))
                {
                    // pos_config.STATE gets a fixed default literal and sits after message, whose
                    // width is settled by the steps around it.
                    sql = "alter table pos_config add STATE VARCHAR(20) NOT NULL DEFAULT '正常' after message;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='integral'";
                if (!data.Exists(sql))
                {
                    // INTEGRAL is added here. INTEGRAL_ALL further down is positioned after it, so
                    // this pair must come first.
                    sql = "alter table sales add INTEGRAL decimal(12,2) null after region;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='integral'";
                if (!data.Exists(sql))
                {
                    sql = "alter table sales_bak add INTEGRAL decimal(12,2) null after region;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='RuleCut'";
                if (!data.Exists(sql))
                {
                    // RuleCut is DECIMAL(18,2) with default 0, wider than the other amount columns
                    // in sales.
                    sql = "alter table sales add RuleCut decimal(18, 2) NULL DEFAULT 0 after rebate;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='RuleCut'";
                if (!data.Exists(sql))
                {
                    sql = "alter table sales_bak add RuleCut decimal(18, 2) NULL DEFAULT 0 after rebate;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='LINE_NO'";
                if (!data.Exists(sql))
                {
                    // LINE_NO defaults to 0 and is needed before the XJ step, which places XJ
                    // after it.
                    sql = "alter table sales add LINE_NO int NOT NULL DEFAULT 0 after ReturnGoods;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='LINE_NO'";
                if (!data.Exists(sql))
                {
                    sql = "alter table sales_bak add LINE_NO int NOT NULL DEFAULT 0 after ReturnGoods;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='card_face'";
                if (!data.Exists(sql))
                {
                    // CARD_FACE follows CARDID in sales and sales_bak.
                    sql = "alter table sales add CARD_FACE VARCHAR(30) NULL after CARDID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='card_face'";
                if (!data.Exists(sql))
                {
                    sql = "alter table sales_bak add CARD_FACE VARCHAR(30) NULL after CARDID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='SUM_PRICE'";
                if (!data.Exists(sql))
                {
                    // SUM_PRICE has to reach the tender tables before DISCOUNT, because DISCOUNT
                    // is placed after it.
                    sql = "alter table SALESTENDER add SUM_PRICE NUMERIC(12,2) NULL after sum_sell;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='SUM_PRICE'";
                if (!data.Exists(sql))
                {
                    sql = "alter table SALESTENDER_BAK add SUM_PRICE NUMERIC(12,2) NULL after sum_sell;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='state'";
                if (!data.Exists(sql))
                {
                    // STATE in the tender tables is an INT defaulting to 1, unlike the text STATE
                    // columns elsewhere in this method.
                    sql = "alter table SALESTENDER add STATE INT DEFAULT 1 NOT NULL after status;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='state'";
                if (!data.Exists(sql))
                {
                    sql = "alter table SALESTENDER_BAK add STATE INT DEFAULT 1 NOT NULL after status;";
                    data.Execute(sql);

                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='discount'";
                if (!data.Exists(sql))
                {
                    // DISCOUNT depends on SUM_PRICE from the step above for its position.
                    sql = "ALTER TABLE SALESTENDER ADD DISCOUNT NUMERIC(12,2) NULL AFTER SUM_PRICE;";
                    data.Execute(sql);

                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='discount'";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE SALESTENDER_BAK ADD DISCOUNT NUMERIC(12,2) NULL AFTER SUM_PRICE;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='ACCEPTID'";
                if (!data.Exists(sql))
                {
                    // ACCEPTID goes after CARD_FACE and in turn anchors CARD_MONEY below.
                    sql = "alter table SALESTENDER add ACCEPTID VARCHAR(30) NULL after CARD_FACE;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='ACCEPTID'";
                if (!data.Exists(sql))
                {
                    sql = "alter table SALESTENDER_BAK add ACCEPTID VARCHAR(30) NULL after CARD_FACE;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender' and column_name='CARD_MONEY'";
                if (!data.Exists(sql))
                {
                    // CARD_MONEY relies on ACCEPTID having been added by the previous pair.
                    sql = "alter table SALESTENDER add CARD_MONEY NUMERIC(12,2) NULL after ACCEPTID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salestender_bak' and column_name='CARD_MONEY'";
                if (!data.Exists(sql))
                {
                    sql = "alter table SALESTENDER_BAK add CARD_MONEY NUMERIC(12,2) NULL after ACCEPTID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='SELLTIME'";
                if (!data.Exists(sql))
                {
                    // SELLTIME is DATETIME with no fractional seconds, placed after KD.
                    sql = "alter table sell_waste_day add SELLTIME DATETIME NULL after KD;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='SELLTIME'";
                if (!data.Exists(sql))
                {
                    sql = "alter table sell_waste_bak add SELLTIME DATETIME NULL after KD;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='card_face'";
                if (!data.Exists(sql))
                {
                    sql = "alter table sell_waste_day add CARD_FACE VARCHAR(30) NULL after CARDID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_day' and column_name='class'";
                if (!data.Exists(sql))
                {
                    // CLASS follows RECEID in both waste tables. These steps are interleaved with
                    // the CARD_FACE steps but do not depend on them.
                    sql = "alter table sell_waste_day add CLASS VARCHAR(30) NULL after RECEID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='card_face'";
                if (!data.Exists(sql))
                {
                    sql = "alter table sell_waste_bak add CARD_FACE VARCHAR(30) NULL after CARDID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_bak' and column_name='class'";
                if (!data.Exists(sql))
                {
                    sql = "alter table sell_waste_bak add CLASS VARCHAR(30) NULL after RECEID;";
                    data.Execute(sql);

                }

                // When none of the five OPTIONn_C columns exist, all five are added in one
                // batch. Each is placed after OPTION2 in reverse order,
                // so they end up as OPTION2, OPTION1_C, OPTION2_C through OPTION5_C.
                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name in ('OPTION1_C','OPTION2_C','OPTION3_C','OPTION4_C','OPTION5_C')";
                // The IN check succeeds if any one of the five columns exists. A partial set
                // therefore skips this batch and is completed by the single-column steps below.
                if (!data.Exists(sql))
                {
                    sql = "alter table code_list add OPTION5_C varchar(20) null after OPTION2;" +
                        "\r\n\t\t\talter table code_list add OPTION4_C varchar(20) null after OPTION2;" +
                        "\r\n\t\t\talter table code_list add OPTION3_C varchar(20) null after OPTION2;" +
                        "\r\n\t\t\talter table code_list add OPTION2_C varchar(20) null after OPTION2;" +
                        "\r\n\t\t\talter table code_list add OPTION1_C varchar(20) null after OPTION2;";

                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='UNIT'";
                if (!data.Exists(sql))
                {
                    sql = "alter table code_list add UNIT VARCHAR(10) NULL after NAME;";
                    data.Execute(sql);

                }

                // Fallback for a partial set: each column is checked and added on its own. Every
                // add lands directly after OPTION2, so working from OPTION5_C down to OPTION1_C
                // keeps ascending order among the columns added in one run.
                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION5_C'";
                if (!data.Exists(sql))
                {
                    sql = "alter table code_list add OPTION5_C varchar(20) null after OPTION2;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION4_C'";
                if (!data.Exists(sql))
                {
                    sql = "alter table code_list add OPTION4_C varchar(20) null after OPTION2;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION3_C'";
                if (!data.Exists(sql))
                {
                    sql = "alter table code_list add OPTION3_C varchar(20) null after OPTION2;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION2_C'";
                if (!data.Exists(sql))
                {
                    sql = "alter table code_list add OPTION2_C varchar(20) null after OPTION2;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION1_C'";
                if (!data.Exists(sql))
                {
                    sql = "alter table code_list add OPTION1_C varchar(20) null after OPTION2;";
                    data.Execute(sql);

                }

                // Trace: OPTION1_C at 20 fails the >= 30 test and becomes VARCHAR(80). The other
                // four option columns keep 20.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='OPTION1_C' and CHARACTER_MAXIMUM_LENGTH>=30";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE code_list CHANGE COLUMN OPTION1_C OPTION1_C VARCHAR(80) NULL;";
                    data.Execute(sql);

                }

                // A CODE narrower than 10 becomes nullable VARCHAR(10). A width of 10 or more is
                // left alone.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='code_list' and column_name='code' and CHARACTER_MAXIMUM_LENGTH>=10";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE code_list CHANGE COLUMN CODE CODE VARCHAR(10) NULL;";
                    data.Execute(sql);

                }

                // Each index step from here on looks up one index by name for one table in the
                // InnoDB catalog, and creates the index when it is not found.
                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "salestender", "salestender_cardid");
                if (!data.Exists(sql))
                {
                    sql = "CREATE INDEX SALESTENDER_CARDID ON SALESTENDER(CARDID);;";
                    data.Execute(sql);

                }

                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "salestender_bak", "salestender_bak_cardid");
                if (!data.Exists(sql))
                {
                    sql = "CREATE INDEX SALESTENDER_BAK_CARDID ON SALESTENDER_BAK(CARDID);";
                    data.Execute(sql);

                }

                // SELLDATE indexes on sales and sales_bak. The SELLDATE column was already moved
                // to TIMESTAMP(3) at the top, before these indexes are built.
                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "sales", "sales_selldate");
                if (!data.Exists(sql))
                {
                    sql = "CREATE INDEX SALES_SELLDATE ON SALES(SELLDATE);";
                    data.Execute(sql);

                }

                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "sales_bak", "sales_bak_selldate");
                if (!data.Exists(sql))
                {
                    sql = "CREATE INDEX SALES_BAK_SELLDATE ON SALES_BAK(SELLDATE);";
                    data.Execute(sql);

                }

                // Two more lookups on sales_bak, one for POSID and one for RECEIPT, each creating
                // its index when absent.
                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "sales_bak", "sales_bak_posid");
                if (!data.Exists(sql))
                {
                    sql = "CREATE INDEX SALES_BAK_POSID ON SALES_BAK(POSID);";
                    data.Execute(sql);

                }

                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "sales_bak", "sales_bak_receipt");
                if (!data.Exists(sql))
                {
                    sql = "CREATE INDEX SALES_BAK_RECEIPT ON SALES_BAK(RECEIPT);";
                    data.Execute(sql);
                }

                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "vip_bags", "book_id");
                if (!data.Exists(sql))
                {
                    // Adds the BOOK_ID index on VIP_BAGS.
                    sql = "CREATE INDEX BOOK_ID ON VIP_BAGS(BOOK_ID);";
                    data.Execute(sql);

                }

                // NULL SPELL values are replaced with '' before SPELL is changed to NOT NULL, and
                // the SPELL index is built only after that change. The same batch also blanks NULL
                // names and creates COMMODITY_NAME.
                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "commodity", "commodity_spell");
                if (!data.Exists(sql))
                {
                    sql = "UPDATE COMMODITY SET SPELL='' WHERE SPELL IS NULL;\r\nALTER TABLE commodity CHANGE COLUMN SPELL SPELL VARCHAR(50) NOT NULL DEFAULT '';\r\nCREATE INDEX COMMODITY_SPELL ON COMMODITY(SPELL);\r\nUPDATE COMMODITY SET NAME='' WHERE NAME IS NULL;\r\nALTER TABLE commodity CHANGE COLUMN SPELL SPELL VARCHAR(50) NOT NULL DEFAULT '';\r\nCREATE INDEX COMMODITY_NAME ON COMMODITY(NAME);";
                    data.Execute(sql);

                }

                // After the batch above, COMMODITY_NAME exists and this check passes. The step
                // acts only when the name index is missing on its own, again blanking NULL names
                // first.
                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "commodity", "commodity_name");
                if (!data.Exists(sql))
                {
                    sql = "UPDATE COMMODITY SET NAME='' WHERE NAME IS NULL;\r\nALTER TABLE commodity CHANGE COLUMN SPELL SPELL VARCHAR(50) NOT NULL DEFAULT '';\r\nCREATE INDEX COMMODITY_NAME ON COMMODITY(NAME);";
                    data.Execute(sql);
                }

                // Second message step: a width of 300 or more is kept, and anything shorter
                // becomes 500.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='pos_config' and column_name='message' and CHARACTER_MAXIMUM_LENGTH>=300";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE pos_config CHANGE COLUMN MESSAGE MESSAGE VARCHAR(500) NULL;";
                    data.Execute(sql);
                }

                // An account_card.KD under 40 characters becomes VARCHAR(50) NOT NULL with a ''
                // default.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='account_card' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>=40";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE account_card CHANGE COLUMN KD KD VARCHAR(50) NOT NULL DEFAULT '';";
                    data.Execute(sql);

                }

                // This check is positive. The row exists only when KD is present and shorter than
                // 40, and then KD is widened to 50.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH<40";
                if (data.Exists(sql))
                {
                    sql = "ALTER TABLE account_card_bak CHANGE COLUMN KD KD VARCHAR(50) NOT NULL DEFAULT '';";
                    data.Execute(sql);

                }

                // account_card_bak gets a run of columns, each placed after the one before:
                // ACCEPTID after NATURE, SUM_SELL after ACCEPTID, and a second chain of RECEID,
                // RECEIPT, ORDERID, BALANCE, CS, KD and MODITIME starting after POSID. Only this
                // order lets every AFTER clause find its anchor.
                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='book_id'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_card_bak add book_id VARCHAR(32) NOT NULL after busdate;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='NATURE'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_card_bak add NATURE VARCHAR(20) NOT NULL after RESUME;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='ACCEPTID'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_card_bak add ACCEPTID VARCHAR(30) NOT NULL after nature;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='SUM_SELL'";
                if (!data.Exists(sql))
                {
                    // SUM_SELL and BALANCE default to 0, so existing rows carry zero amounts after
                    // the change.
                    sql = "alter table account_card_bak add SUM_SELL NUMERIC(12,2) DEFAULT 0 NOT NULL after ACCEPTID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='POSID'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_card_bak add POSID VARCHAR(30) NULL after DEPART;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='RECEID'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_card_bak add RECEID VARCHAR(30) NULL after posid;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='RECEIPT'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_card_bak add RECEIPT VARCHAR(30) NULL after receid;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='ORDERID'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_card_bak add ORDERID VARCHAR(30) NULL after RECEIPT;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='BALANCE'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_card_bak add BALANCE NUMERIC(12,2) DEFAULT 0 NOT NULL after ORDERID;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='CS'";
                if (!data.Exists(sql))
                {
                    // CS is created at 40, so the CS width steps below skip it once it exists.
                    sql = "alter table account_card_bak add CS VARCHAR(40) NULL after BALANCE;";
                    data.Execute(sql);

                }

                // KD is added here at 50 only if absent. The earlier width step on
                // account_card_bak.KD only acts on a column that already exists.
                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='KD'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_card_bak add KD VARCHAR(50) NOT NULL DEFAULT '' after cs;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='MODITIME'";
                if (!data.Exists(sql))
                {
                    // As in vip_orders, MODITIME refreshes itself whenever a row changes. Here it
                    // comes last in the chain, after KD.
                    sql = "alter table account_card_bak add MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP after kd;";
                    data.Execute(sql);

                }

                // CS under 40 is widened to 40, first in account_card and then in
                // account_card_bak.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='account_card' and column_name='cs' and CHARACTER_MAXIMUM_LENGTH>=40";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE account_card CHANGE COLUMN CS CS VARCHAR(40) NULL;";
                    data.Execute(sql);
                }

                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='account_card_bak' and column_name='cs' and CHARACTER_MAXIMUM_LENGTH>=40";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE account_card_bak CHANGE COLUMN CS CS VARCHAR(40) NULL;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='wkq_type' and column_name='nature'";
                if (!data.Exists(sql))
                {
                    // NATURE gets a fixed non-empty default literal, so existing rows receive that
                    // value.
                    sql = "alter table wkq_type add NATURE VARCHAR(30) NOT NULL DEFAULT '代金券' after name;";
                    data.Execute(sql);

                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='wkq_type' and column_name='type'";
                if (!data.Exists(sql))
                {
                    sql = "alter table wkq_type add TYPE VARCHAR(30) NOT NULL DEFAULT '' after ENDDATE;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='wkq_rule' and column_name='send_amou'";
                if (!data.Exists(sql))
                {
                    // SEND_AMOU is nullable but defaults to 0 for rows that do not set it.
                    sql = "alter table wkq_rule add SEND_AMOU INT NULL DEFAULT 0 after SUM_SELL;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salefq_info' and column_name='stype'";
                if (!data.Exists(sql))
                {
                    // STYPE and, in the next step, ORGAN are NOT NULL with '' defaults.
                    sql = "alter table SALEFQ_info ADD STYPE VARCHAR(30) NOT NULL DEFAULT '' AFTER VIP_TYPE;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='salefq_info' and column_name='organ'";
                if (!data.Exists(sql))
                {
                    sql = "alter table SALEFQ_INFO ADD ORGAN VARCHAR(20) NOT NULL DEFAULT '' AFTER BILLID;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='integral_all'";
                if (!data.Exists(sql))
                {
                    // INTEGRAL_ALL is placed after INTEGRAL, which was added earlier in the same
                    // tables.
                    sql = "alter table SALES ADD INTEGRAL_ALL decimal(12,2) null AFTER INTEGRAL";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='integral_all'";
                if (!data.Exists(sql))
                {
                    sql = "alter table SALES_BAK ADD INTEGRAL_ALL decimal(12,2) null AFTER INTEGRAL";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales' and column_name='XJ'";
                if (!data.Exists(sql))
                {
                    // XJ follows LINE_NO, which was added earlier.
                    sql = "alter table SALES ADD XJ decimal(12,2) null AFTER LINE_NO";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sales_bak' and column_name='XJ'";
                if (!data.Exists(sql))
                {
                    sql = "alter table SALES_BAK ADD XJ decimal(12,2) null AFTER LINE_NO";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_customers' and column_name='PLATE_NO'";
                if (!data.Exists(sql))
                {
                    // PLATE_NO allows up to 100 characters and sits after EMAIL.
                    sql = "ALTER TABLE VIP_CUSTOMERS ADD PLATE_NO varchar(100) null AFTER EMAIL;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='batch_client' and column_name='rate'";
                if (!data.Exists(sql))
                {
                    // RATE is a nullable NUMERIC(12,2) placed after GRADE.
                    sql = "alter table batch_client add RATE numeric(12,2) null after GRADE;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='system_config' and column_name='state'";
                if (!data.Exists(sql))
                {
                    // system_config.STATE uses the same fixed default literal as the other text
                    // STATE columns.
                    sql = "alter table system_config add STATE VARCHAR(10) NOT NULL DEFAULT '正常' after TITLE;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='integral_info' and column_name='remark'";
                if (!data.Exists(sql))
                {
                    // REMARK and MOREITEM are both placed after BILL_TYPE. MOREITEM is added
                    // second, so when both are added in one run it ends up between BILL_TYPE and
                    // REMARK.
                    sql = "alter table INTEGRAL_INFO add REMARK VARCHAR(50) DEFAULT '' NOT NULL after BILL_TYPE;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='integral_info' and column_name='moreitem'";
                if (!data.Exists(sql))
                {
                    sql = "alter table INTEGRAL_INFO add MOREITEM VARCHAR(200)  DEFAULT '' NOT NULL after BILL_TYPE;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='sell_waste_disc' and column_name='line_no'";
                if (!data.Exists(sql))
                {
                    // LINE_NO defaults to 0 for existing rows.
                    sql = "alter table sell_waste_disc add LINE_NO INT NOT NULL DEFAULT 0 after CODE;";
                    data.Execute(sql);
                }

                // The test is strictly greater than 40, so a KD of exactly 40 is widened to 50.
                sql = "select 1 from information_schema.columns where table_schema=database() and table_name='integral_info' and column_name='kd' and CHARACTER_MAXIMUM_LENGTH>40";
                if (!data.Exists(sql))
                {
                    sql = "ALTER TABLE INTEGRAL_INFO CHANGE COLUMN KD KD VARCHAR(50) NOT NULL DEFAULT '';";
                    data.Execute(sql);
                }

                // Unlike the other index lookups, this one matches the table name with LIKE and
                // also requires a '/' in the catalog name. If the index is found, it is dropped,
                // and any error from the drop is ignored.
                sql = "select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name like '%/%'\r\n \tand INNODB_SYS_TABLES.name like concat(database(),'/integral_info')\r\n\tand INNODB_SYS_INDEXES.name='pk_integral_info';";
                if (data.Exists(sql))
                {
                    try
                    {
                        sql = "ALTER TABLE integral_info DROP INDEX PK_INTEGRAL_INFO;";
                        data.Execute(sql);
                    }
                    catch { }
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='receiver' and column_name='moreitem'";
                if (!data.Exists(sql))
                {
                    // receiver.MOREITEM is nullable, unlike the NOT NULL MOREITEM in
                    // INTEGRAL_INFO.
                    sql = "alter table receiver add MOREITEM VARCHAR(200) NULL after REMARK;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='commodity' and column_name='mark'";
                if (!data.Exists(sql))
                {
                    // MARK must exist before the COMMODITY_MARK index step below, which builds its
                    // index on this column.
                    sql = "alter table commodity add MARK VARCHAR(30) default '' not NULL after SALEADD;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='commodity' and column_name='sflag'";
                if (!data.Exists(sql))
                {
                    // SFLAG defaults to 1, so existing rows receive 1.
                    sql = "alter table commodity add SFLAG INT DEFAULT 1 NOT NULL after JJFS;";
                    data.Execute(sql);
                }

                // This lookup passes upper-case names to the same format string the other index
                // lookups use.
                sql = string.Format("select 1 from information_schema.INNODB_SYS_TABLES INNODB_SYS_TABLES,information_schema.INNODB_SYS_INDEXES INNODB_SYS_INDEXES\r\nwhere INNODB_SYS_INDEXES.table_id = INNODB_SYS_TABLES.table_id\r\n\tand INNODB_SYS_TABLES.name=concat(database(),'/{0}') \r\n\tand INNODB_SYS_INDEXES.name='{1}';", "COMMODITY", "COMMODITY_MARK");
                if (!data.Exists(sql))
                {
                    sql = "CREATE INDEX COMMODITY_MARK ON COMMODITY(MARK);";
                    data.Execute(sql);
                }

                sql = "select data_type from information_schema.columns where table_schema=database() and table_name='sys_token' and column_name='parm' and data_type='longtext'";
                if (!data.Exists(sql))
                {
                    // Converts sys_token.PARM to nullable LONGTEXT whenever it is any other type.
                    sql = "ALTER TABLE sys_token CHANGE COLUMN PARM PARM LONGTEXT NULL;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_cards' and column_name='AUTHCODE'";
                if (!data.Exists(sql))
                {
                    // AUTHCODE goes after LRC, and MANAGER goes after AUTHCODE, so these two steps
                    // must run in this order.
                    sql = "alter table vip_cards add AUTHCODE VARCHAR(20) NULL after LRC;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='vip_cards' and column_name='manager'";
                if (!data.Exists(sql))
                {
                    sql = "alter table vip_cards add MANAGER VARCHAR(30) NULL after AUTHCODE;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_integral' and column_name='code'";
                if (!data.Exists(sql))
                {
                    // CODE is NOT NULL with a '' default after billid, in both integral account
                    // tables.
                    sql = "alter table account_integral add CODE VARCHAR(30) NOT NULL DEFAULT '' after billid;";
                    data.Execute(sql);
                }

                sql = "select column_name from information_schema.columns where table_schema=database() and table_name='account_integral_bak' and column_name='code'";
                if (!data.Exists(sql))
                {
                    sql = "alter table account_integral_bak add CODE VARCHAR(30) NOT NULL DEFAULT '' after billid;";
                    data.Execute(sql);
                }
            }
        }
    }
}
