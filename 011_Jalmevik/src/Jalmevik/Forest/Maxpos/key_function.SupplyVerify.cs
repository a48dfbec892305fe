/*
 * Saves a sale's member-card records locally, uploads pending card, voucher, coupon, points and
 * vip_hmcx rows to a card server, and checks that the bill's last line has a nonzero amount.
 * uf_salesitems_supply writes vip_orders and the rows ShareFunc.GetSupplyInfo derives from it in
 * one local transaction. It then starts a background thread and returns 1 without waiting for it.
 * The thread runs under supplyLock and uploads unverified supply_fath bills, then account_card,
 * account_wkq and account_coup in pages of 50, then this sale's account_integral rows, and finally
 * vip_hmcx, removing or flagging each local row only after the server answers OK.
 * uf_salesitems_verify checks the last line of the shared Bill, using sqlca when no connection is
 * passed.
 */
using g;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {





        /// <summary>
        /// Lets a string sit inside a single-quoted SQL literal by doubling backslashes and single
        /// quotes; null becomes an empty string, so "a'b" becomes "a''b" and a null id gives ''.
        /// </summary>
        private static string sql_escape(string value)
        {
            return value == null ? string.Empty : value.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Static, so every key_function instance and every upload thread in the process share this
        /// one lock.
        /// </summary>
        private static readonly object supplyLock = new object();

        /// <summary>
        /// 销售落单
        /// </summary>
        /// <returns>返回1表示成功</returns>
        public int uf_salesitems_supply(SQLDbConnection sqlcnn, BaseConnection hc, xdic vip_orders)
        {
            // Returns 1 once the local save succeeds and the upload thread has started. Upload
            // failures never reach the caller and are only logged by the thread, while a failed
            // local save throws.
            string ls_billid = string.Empty;
            string ls_sql = string.Empty;
            string str = string.Empty;
            xdic dic = null;
            StringBuilder sql = new StringBuilder();
            List<xdic> account_card = null;
            List<xdic> account_wkq = null;
            List<xdic> account_integral = null;
            List<xdic> account_coup = null;
            object supply_fath = null;
            object supply_chi = null;
            // With vip_orders null nothing is saved locally and the account lists stay null, so
            // the thread only sends rows left from earlier sales.
            if (vip_orders != null)
            {
                // A null connection means the caller passed none, so a private clone of sqlca is
                // opened for the local save and closed when the save is done or fails.
                using SQLDbConnection sqlclone = sqlcnn == null ? sqlca.Clone() as SQLDbConnection : null;
                if (sqlcnn == null)
                {
                    sqlcnn = sqlclone;
                    sqlcnn.Open();
                }
                // Stamped before GetSupplyInfo so the derived rows and the vip_orders row carry
                // the same organ and operator; an empty SYS.name is stored as SYSTEM.
                vip_orders["organ"] = SYS.Organ;
                vip_orders["name"] = SYS.name == string.Empty ? "SYSTEM" : SYS.name;
                dic = ShareFunc.GetSupplyInfo(sqlcnn, vip_orders);
                // Each to_sql call adds statements ending in ';' to one batch, which runs only
                // once at the end, so all these tables are written together or not at all.
                ls_sql = ForestJson.to_sql(vip_orders, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume", "", ";");
                sql.AppendLine(ls_sql);
                supply_fath = dic["supply_fath"];
                supply_chi = dic["supply_chi"];
                account_card = dic["account_card"] as List<xdic>;
                account_wkq = dic["account_wkq"] as List<xdic>;
                account_integral = dic["account_integral"] as List<xdic>;
                account_coup = dic["account_coup"] as List<xdic>;
                ls_sql = ForestJson.to_sql(supply_chi, "supply_chi", "", "id,card_id,card_face,acceptid,amount,money,money_pre,money_old,money_preold,regular,nature,integral_bl,integral,integral_all,remark,kd,tick"
                    , "", ";");
                sql.AppendLine(ls_sql);
                ls_sql = ForestJson.to_sql(supply_fath, "supply_fath", "", "id,busdate,organ,money_type,money,money_pre,payment,operator,recdate,ver_date,organ_code,remark,orderid,bill_type"
                    , "", ";");
                sql.AppendLine(ls_sql);
                // Each account list is written to its table and to a _bak table; the thread later
                // deletes uploaded rows only from the main tables, so the _bak copies remain.
                ls_sql = ForestJson.to_sql(account_card, "account_card", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd"
                    , "", ";");
                sql.AppendLine(ls_sql);
                ls_sql = ForestJson.to_sql(account_card, "account_card_bak", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd"
                    , "", ";");
                sql.AppendLine(ls_sql);
                // The voucher, points and coupon lists are optional; a null or empty list adds no
                // statements.
                if (account_wkq != null && account_wkq.Count > 0)
                {
                    ls_sql = ForestJson.to_sql(account_wkq, "account_wkq", "replace", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd"
                        , "", ";");
                    sql.AppendLine(ls_sql);

                    ls_sql = ForestJson.to_sql(account_wkq, "account_wkq_bak", "replace", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd"
                        , "", ";");
                    sql.AppendLine(ls_sql);
                }
                if (account_integral != null && account_integral.Count > 0)
                {
                    ls_sql = ForestJson.to_sql(account_integral, "account_integral", "replace", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd"
                        , "", ";");
                    sql.AppendLine(ls_sql);
                    ls_sql = ForestJson.to_sql(account_integral, "account_integral_bak", "replace", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd"
                        , "", ";");
                    sql.AppendLine(ls_sql);
                }
                if (account_coup != null && account_coup.Count > 0)
                {
                    // Only the coupon tables are qualified with the connection's database name,
                    // and they are built without the replace mode the other account tables use.
                    ls_sql = ForestJson.to_sql(account_coup, sqlcnn.Database + ".account_coup", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd"
                        , "", ";");
                    sql.AppendLine(ls_sql);

                    ls_sql = ForestJson.to_sql(account_coup, sqlcnn.Database + ".account_coup_bak", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd"
                        , "", ";");
                    sql.AppendLine(ls_sql);
                }
                // On failure the connection's stored exception is thrown, so no upload thread is
                // started and 1 is not returned.
                if (!sqlcnn.ExecuteSQLTransaction(sql.ToString()))
                    throw sqlcnn.ex;
            }
            // The delegate uses the method's locals (ls_sql, str, dic, supply_chi, account_card,
            // account_integral) as captured variables, starting from the values the local save
            // left in them.
            Thread thread = new Thread(delegate ()
            {
                int pagesize = 0;
                BaseConnection hc2 = null;
                // One pass at a time, so no pass sends a bill another pass has sent but not yet
                // marked verified.
                lock (supplyLock)
                try
                {
                    // Each pass opens its own clones instead of using the caller's connection
                    // objects on this thread; with no caller server connection, one comes from
                    // uf_server_connect("ServerConfig").
                    hc2 = (hc?.Clone() as BaseConnection) ?? uf_server_connect("ServerConfig");
                    hc2.Open();
                    using (SQLDbConnection sqlcnn2 = (sqlcnn?.Clone() as SQLDbConnection) ?? sqlca.Clone() as SQLDbConnection)
                    {
                        sqlcnn2.Open();
                        // A supply_fath bill counts as pending while its verifier is null or
                        // empty.
                        ls_sql = "select * from supply_fath where verifier is null or verifier=''";
                        List<xdic> sf = sqlcnn2.GetSQLJSon(ls_sql);
                        foreach (var dr in sf)
                        {
                            ls_billid = dr.GetString("id");
                            // The row sent already has verifier equal to operator, the same value
                            // the local update writes after the server accepts it.
                            dr["verifier"] = dr["operator"];
                            if (dr != null)
                            {
                                ls_sql = string.Format("select * from supply_chi where id='{0}'", sql_escape(dr.GetString("id")));
                                supply_chi = sqlcnn2.GetSQLJSon(ls_sql);
                                dic = new xdic("Func", "付款信息")
                                {
                                    ["supply_fath"] = dr,
                                    ["supply_chi"] = supply_chi
                                };
                                // Each bill goes with all its supply_chi lines in one call. An
                                // empty or unparsable reply throws and ends the whole pass in the
                                // outer catch, skipping the later stages; a reply other than OK
                                // leaves the bill pending for the next pass.
                                str = hc2.ServiceInvoke("UpdataToCardServer", dic) as string;
                                var result = xjson.to_object(str) as object[];
                                if (result == null || result.Length == 0)
                                    throw new Exception("数据上传失败!");
                                dic = result[0] as xdic;
                                if (dic.GetString("ReturnCode") != "OK")
                                {
                                    continue;
                                }
                                // Marking the bill verified and deleting its account_card rows run
                                // in one transaction, so those card rows are not sent again by the
                                // paging below.
                                ls_sql = string.Format("update supply_fath set verifier=operator where id='{0}';"
                                    + "delete from account_card where billid='{0}';", sql_escape(ls_billid));
                                sqlcnn2.ExecuteSQLTransaction(ls_sql);
                            }
                        }
                        if (sqlcnn2 != null)
                        {
                            // Rows still in account_card have not been accepted yet; this sale's
                            // in-memory account_card list is appended before paging.
                            ls_sql = string.Format("select * from account_card ");
                            var ac = sqlcnn2.GetSQLJSon(ls_sql);
                            if (account_card != null) ac.AddRange(account_card);
                            // Paging runs over the in-memory list ac, not the table, so deleting a
                            // sent page does not shift later pages. With 120 rows the calls take
                            // rows 0–49, 50–99 and 100–119, then Skip(150) is empty and the loop
                            // stops.
                            var acs = ac?.Skip(pagesize).Take(50);
                            while (acs != null && acs.Count() > 0)
                            {
                                dic = new xdic("Func", "付款信息")
                                {
                                    ["account_card"] = acs
                                };
                                str = hc2.ServiceInvoke("UpdataToCardServer", dic) as string;
                                var result = xjson.to_object(str) as object[];
                                if (result == null || result.Length == 0)
                                    throw new Exception("数据上传失败!");
                                dic = result[0] as xdic;
                                if (dic.GetString("ReturnCode") == "OK")
                                {
                                    // Accepted rows are removed by their kd values. A rejected
                                    // page stays in the table for a later pass, while pagesize
                                    // still advances to the next page.
                                    str = "'" + string.Join("','", from row in acs select sql_escape(row.GetString("kd"))) + "'";
                                    ls_sql = string.Format("delete from account_card where kd in ({0});", str);
                                    sqlcnn2.ExecuteSQLTransaction(ls_sql);
                                }
                                pagesize += 50;
                                acs = ac?.Skip(pagesize).Take(50);
                            }
                            // account_wkq and account_coup use the same 50-row paging and kd
                            // delete, read from their tables alone.
                            pagesize = 0;
                            ls_sql = string.Format("select * from account_wkq");
                            ac = sqlcnn2.GetSQLJSon(ls_sql);
                            acs = ac?.Skip(pagesize).Take(50);
                            while (acs != null && acs.Count() > 0)
                            {
                                dic = new xdic("Func", "付款信息")
                                {
                                    ["account_wkq"] = acs
                                };
                                str = hc2.ServiceInvoke("UpdataToCardServer", dic) as string;
                                var result = xjson.to_object(str) as object[];
                                if (result == null || result.Length == 0)
                                    throw new Exception("数据上传失败!");
                                dic = result[0] as xdic;
                                if (dic.GetString("ReturnCode") == "OK")
                                {
                                    str = "'" + string.Join("','", from row in acs select sql_escape(row.GetString("kd"))) + "'";
                                    ls_sql = string.Format("delete from account_wkq where kd in ({0});", str);
                                    sqlcnn2.ExecuteSQLTransaction(ls_sql);
                                }
                                pagesize += 50;
                                acs = ac?.Skip(pagesize).Take(50);
                            }
                            pagesize = 0;
                            ls_sql = string.Format("select * from account_coup");
                            ac = sqlcnn2.GetSQLJSon(ls_sql);
                            acs = ac?.Skip(pagesize).Take(50);
                            while (acs != null && acs.Count() > 0)
                            {
                                dic = new xdic("Func", "付款信息")
                                {
                                    ["account_coup"] = acs
                                };
                                str = hc2.ServiceInvoke("UpdataToCardServer", dic) as string;
                                var result = xjson.to_object(str) as object[];
                                if (result == null || result.Length == 0)
                                    throw new Exception("数据上传失败!");
                                dic = result[0] as xdic;
                                if (dic.GetString("ReturnCode") == "OK")
                                {
                                    str = "'" + string.Join("','", from row in acs select sql_escape(row.GetString("kd"))) + "'";
                                    ls_sql = string.Format("delete from account_coup where kd in ({0});", str);
                                    sqlcnn2.ExecuteSQLTransaction(ls_sql);
                                }
                                pagesize += 50;
                                acs = ac?.Skip(pagesize).Take(50);
                            }
                            // Points rows are not read from the table: only this sale's
                            // account_integral list is sent, in a single call, and deleted by kd
                            // on OK.
                            if (account_integral != null && account_integral.Count > 0)
                            {
                                dic = new xdic("Func", "付款信息")
                                {
                                    ["account_integral"] = account_integral
                                };
                                str = hc2.ServiceInvoke("UpdataToCardServer", dic) as string;
                                var result = xjson.to_object(str) as object[];
                                if (result == null || result.Length == 0)
                                    throw new Exception("数据上传失败!");
                                dic = result[0] as xdic;
                                if (dic.GetString("ReturnCode") == "OK")
                                {
                                    str = "'" + string.Join("','", from row in account_integral select sql_escape(row.GetString("kd"))) + "'";
                                    ls_sql = string.Format("delete from account_integral where kd in ({0});", str);
                                    sqlcnn2.ExecuteSQLTransaction(ls_sql);
                                }
                            }

                            // The first statement queues every unsent row; the second also queues
                            // rows from the last hour whose statu is any value other than 9.
                            ls_sql = "update vip_hmcx set statu=1 where statu is null or statu=0;" +
                                "update vip_hmcx set statu=1 where busdate>=date_add(now(),interval -1 hour) and statu<>9;";
                            try
                            {
                                sqlcnn2.ExecuteTransaction(ls_sql);
                            }
                            catch (Exception ex)
                            {
                                // Logged here and rethrown, so the outer catch logs it again and
                                // the vip_hmcx upload is skipped for this pass.
                                xerr.save_exception(ex);
                                throw ex;
                            }
                            ls_sql = "select * from vip_hmcx where statu=1";
                            List<xdic> hms = sqlcnn2.GetSQLJSon(ls_sql);
                            if (hms != null && hms.Count > 0)
                            {
                                // All queued rows go to the server as one replace script, with
                                // "nd" passed to to_sql; on success they are set to 9, so the
                                // queries above no longer pick them up.
                                ls_sql = ForestJson.to_sql(hms, "vip_hmcx", "replace", "", "nd");
                                bool b_rt = hc2.UpdataToServer(ls_sql);
                                if (b_rt)
                                {
                                    // The nd values are joined without quotes or escaping.
                                    str = string.Join(",", from row in hms select row.GetString("nd"));
                                    ls_sql = string.Format("update vip_hmcx set statu=9 where nd in ({0});", str);
                                    sqlcnn2.ExecuteSQLTransaction(ls_sql);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    xerr.save_exception(ex);
                }
                finally
                {
                    // Only the server clone is closed here; the SQL clone is disposed by its using
                    // block.
                    hc2?.Close();
                }
            });
            // A background thread does not keep the process alive, so a pass still running at exit
            // is cut off.
            thread.IsBackground = true;
            thread.Start();
            return 1;
        }


        public int uf_salesitems_verify(SQLDbConnection sqlcnn=null)
        {
            string str = string.Empty;
            // With no current bill or no last line there is nothing to check, and 1 means the
            // check passed.
            if(!(Bill.id>0))
                return 1;
            if (!(Bill.lastrow > 0))
                return 1;
            // Falls back to the shared sqlca connection.
            if (sqlcnn == null)
                sqlcnn = sqlca;
            // Finds the last line only if its sum_sell is 0, its type is not one of the two
            // excluded values and selltype is not 34; when no row matches, the check passes.
            str = string.Format("select selltype from salesitems where id={0} and line_no={1} and type not in ('赠送','删除') and sum_sell=0 and selltype not in (34)",
                Bill.id, Bill.lastrow);
            using (IDataReader dr = sqlcnn.GetTableReader(str))
            {
                if (dr.Read())
                {
                    int selltype = dr.GetInt32(0);
                    // A zero-amount line passes only when selltype is positive; otherwise Errmsg
                    // is set and 0 is returned.
                    if (!(selltype > 0))
                    {
                        this.Errmsg = "上一个商品销售金额不能为零!";
                        return 0;
                    }
                }
            }
            return 1;
        }
    }
}
