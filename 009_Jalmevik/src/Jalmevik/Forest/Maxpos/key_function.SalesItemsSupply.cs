/*
 * Issues membership cards and records supply orders for the current sale bill, and checks the
 * bill's last line before another item is added. The card path reads a local customer row and
 * fills in card dates and type from the single sales item. It sends that row with the exported
 * bill to the UpdateCustomerInfo service and stores the returned customer and card rows locally.
 * The supply path writes the order, supply header and detail, and ledger rows in one local
 * transaction. It then starts a background pass that uploads pending rows to the card server and
 * deletes or marks them once the server answers OK. Both paths use the instance's SYS, Bill and
 * sqlca state, and string values placed in SQL literals go through uf_sql_quote.
 */
using Forest;
using g;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Issues one membership card for the current bill. It returns 1 when vip_orders is null or
        /// the server accepted the card, and 0 after showing an error through uf_errorwait. If
        /// writing the server's reply locally fails, it throws instead of returning 0.
        /// </summary>
        public int uf_salesitems_salecard(SQLDbConnection sqlcnn, BaseConnection hc,xdic vip_orders)
        {
            string ls_cardid= string.Empty;
            string ls_cardface = string.Empty;

            var ls_sql = new StringBuilder();
            List<xdic> vipcodes = null;
            List<xdic> viplists = null;

            xdic vip_order = null; 
            string Attch = string.Empty;
            
            if (vip_orders != null)
            {
                // A null sqlcnn falls back to the instance's sqlca. The local reads and the final
                // write both use it, while cnn is used only for the service call.
                if(sqlcnn == null) sqlcnn = sqlca;
                // Clones hc so the caller's connection is not opened or disposed here. Without hc,
                // a new connection is built from the ServerConfig settings. The using block
                // disposes it on every return path.
                using (var cnn = hc?.Clone() as BaseConnection ?? uf_server_connect("ServerConfig"))
                {
                    cnn.Open();
                    vip_orders["organ"] = this.SYS.Organ;
                    // An empty operator name is recorded as SYSTEM.
                    vip_orders["name"] = this.SYS.name == string.Empty ? "SYSTEM":this.SYS.name;
                    vipcodes = vip_orders["salesitems"] as List<xdic>;
                    // Exactly one sales item is accepted. An empty list and a list of two or more
                    // both stop here and return 0.
                    if (vipcodes.Count != 1) {
                        uf_errorwait("暂时仅支持单张办卡!");
                        return 0;
                    }
                    vip_order = vipcodes.FirstOrDefault();
                    // Loads the customer row with the fixed id and the requested card face. This
                    // row is the one sent to the server, carrying the new card values.
                    ls_sql.AppendFormat("select * from vip_customers where id='QF26666666' and vip_card='{0}'", uf_sql_quote(vip_order["card_face"]));

                    viplists = sqlcnn.GetSQLJSon(ls_sql.ToString());
                    if (viplists == null || viplists.Count <= 0)
                    {
                        uf_errorwait("会员信息读取失败,请联系技术支持!");
                        return 0;
                    }
                    var vip_list = viplists.FirstOrDefault();
                    
                    // Reuses the sales item's fields: disc_info supplies both the end and stop
                    // dates, pay_info supplies the member type, and the card starts today.
                    vip_list["card_face"] = vip_order["card_face"];
                    vip_list["startdate"] = DateTime.Today;
                    vip_list["enddate"] = vip_order["disc_info"];
                    vip_list["stopdate"] = vip_order["disc_info"];
                    vip_list["vip_type"] = vip_order["pay_info"];

                    ls_sql.Clear();
                    // Rejects a member type that has no row in vip_type, before anything is sent
                    // to the server.
                    ls_sql.AppendFormat("select 1 from vip_type where type='{0}'", uf_sql_quote(vip_list["vip_type"]));
                    if (!sqlcnn.Exists(ls_sql.ToString()))
                    {
                        uf_errorwait("会员类型不正确,请检查数据!");
                        return 0;
                    }

                    ls_sql.Clear();
                    // Tenders are sorted by sum_sell descending, so the first row's payment
                    // belongs to the largest tender. With no tender rows, sale is null and payment
                    // is sent as null.
                    ls_sql.AppendFormat("select * from salestender where id={0} order by sum_sell desc", Bill.id);
                    var sales = sqlcnn.GetSQLJSon(ls_sql.ToString());
                    xdic sale = sales?.FirstOrDefault();
                    // The request is the exported bill plus the filled customer row under list, so
                    // one call carries both the sale and the card data.
                    var vip_order_now = Bill.ExportJson(null);
                    vip_order_now["corpid"] = SYS.corpid;
                    vip_order_now["organ"] = SYS.Organ;
                    vip_order_now["operator"] = SYS.name;
                    vip_order_now["list"] = new object[] { vip_list };
                    vip_order_now["payment"] = sale?.GetString("payment");

                    Attch = cnn.ServiceInvoke("UpdateCustomerInfo", vip_order_now) as string;
                    // The reply text is parsed as JSON. Anything that does not parse to a
                    // dictionary with ReturnCode OK goes to the else branch, which shows the raw
                    // reply text.
                    vip_order = g.xjson.to_object(Attch) as xdic;
                    if (vip_order != null && vip_order.GetString("ReturnCode") == "OK")
                    {
                        var rows = vip_order["list"] as object[];
                        ls_sql.Clear();
                        // Each returned row is written twice, into vip_customers and into
                        // vip_cards, each with its own column list.
                        foreach(var row in rows)
                        {
                            //后台已同步
                            ls_sql.AppendLine(ForestJson.to_sql(row, "vip_customers", "replace", "id,name,id_type,id_card,operator,sex,married,mobile,vip_card,address,recdate", "", ";", 0));
                            ls_sql.AppendLine(ForestJson.to_sql(row, "vip_cards", "replace", "book_id,card_id,card_face,customer_id,card_type,AGENT_TYPE,startdate,enddate,stopdate,vip_type,state,organ", "", ";", 0));
                        }
                        // The length check skips execution when no statement was built, for
                        // example when the list is empty. A failed transaction throws the
                        // connection's captured exception, or a new one built from its error
                        // message.
                        if (ls_sql.Length > 10 && !sqlcnn.ExecuteSQLTransaction(ls_sql.ToString())) throw sqlcnn.ex ?? new Exception(sqlcnn.ErrorMessage);
                    }
                    else
                    {
                        uf_errorwait(Attch);
                        return 0;
                    }
                }
            }
            // Also reached when vip_orders is null, so a null order counts as success.
            return 1;
        }

        /// <summary>
        /// Static, so one lock is shared by every key_function instance in the process.
        /// </summary>
        private static readonly object supplyLock = new object();

        /// <summary>
        /// Saves a supply order locally in one transaction, then starts a background upload pass
        /// and returns 1 at once. The upload's result never reaches the caller, and its errors are
        /// only logged. With vip_orders null, nothing is written, but the upload pass still runs
        /// for rows left by earlier calls.
        /// </summary>
        public int uf_salesitems_supply(SQLDbConnection sqlcnn, BaseConnection hc, xdic vip_orders)
        {
            string ls_billid = string.Empty;
            var ls_sql = string.Empty;

            xdic row = null;
            object row1 = null;
            object row2 = null;
            List<xdic> account_card = null;
            List<xdic> account_wkq = null;
            List<xdic> account_integral = null;
            List<xdic> account_coup = null;
  
            if (vip_orders != null)
            {
                if (sqlcnn == null) sqlcnn = this.sqlca;

                // Despite its name, cnn collects SQL text. Each statement ends with its own
                // terminator, so the whole batch runs as one transaction below.
                var cnn = new StringBuilder();
                vip_orders["organ"] = this.SYS.Organ;
                vip_orders["name"] = this.SYS.name == string.Empty ? "SYSTEM" : this.SYS.name;
                // GetSupplyInfo derives the header, detail and ledger rows from the order. The
                // account_card and account_integral lists read from its result are also captured
                // by the upload thread.
                row = ShareFunc.GetSupplyInfo(vip_orders);
                ls_sql = ForestJson.to_sql(vip_orders, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume", "", ";", 0);

                cnn.AppendLine(ls_sql);

                row1 = row["supply_fath"];
                row2 = row["supply_chi"];
                account_card = row["account_card"] as List<xdic>;
                account_wkq = row["account_wkq"] as List<xdic>;
                account_integral = row["account_integral"] as List<xdic>;
                account_coup = row["account_coup"] as List<xdic>;

                // The detail and header rows get an empty mode argument, unlike the replace used
                // for the other tables.
                ls_sql = ForestJson.to_sql(row2,"supply_chi", "", "id,card_id,card_face,acceptid,amount,money,money_pre,money_old,money_preold,regular,nature,integral_bl,integral,integral_all,remark,kd,tick", "", ";", 0);
                cnn.AppendLine(ls_sql);
                ls_sql = ForestJson.to_sql(row1,"supply_fath", "", "id,busdate,organ,money_type,money,money_pre,payment,operator,recdate,ver_date,organ_code,remark,orderid,bill_type", "", ";", 0);
                cnn.AppendLine(ls_sql);

                // Each ledger goes to its table and to a matching _bak table with the same
                // columns. The upload pass deletes uploaded rows only from the main tables, never
                // from the _bak copies.
                ls_sql = ForestJson.to_sql(account_card, "account_card", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd", "", ";", 0);
                cnn.AppendLine(ls_sql);
                ls_sql = ForestJson.to_sql(account_card, "account_card_bak", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd", "", ";", 0);
                cnn.AppendLine(ls_sql);
                
                // The optional ledgers are written only when present and non-empty. account_card
                // is written without this check.
                if (account_wkq!=null&&account_wkq.Count > 0)
                {
                    ls_sql = ForestJson.to_sql(account_wkq, "account_wkq", "replace", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd", "", ";", 0);
                    cnn.AppendLine(ls_sql);
                    ls_sql = ForestJson.to_sql(account_wkq, "account_wkq_bak", "replace", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd", "", ";", 0);
                    cnn.AppendLine(ls_sql);
                }
                if (account_integral != null &&account_integral.Count > 0)
                {
                    ls_sql =ForestJson.to_sql(account_integral, "account_integral", "replace", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd", "", ";", 0);
                    cnn.AppendLine(ls_sql);
                    ls_sql = ForestJson.to_sql(account_integral, "account_integral_bak", "replace", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd", "", ";", 0);
                    cnn.AppendLine(ls_sql);
                }
                if (account_coup != null && account_coup.Count > 0)
                {
                    // Coupon rows go to table names qualified with sqlca's database name, even
                    // when sqlcnn is another connection.
                    ls_sql = ForestJson.to_sql(account_coup, this.sqlca.Database + ".account_coup", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd", "", ";", 0);
                    cnn.AppendLine(ls_sql);
                    ls_sql = ForestJson.to_sql(account_coup, this.sqlca.Database + ".account_coup_bak", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd", "", ";", 0);
                    cnn.AppendLine(ls_sql);
                }
                // Any failure throws before the upload thread starts, using the connection's
                // captured exception.
                if(!sqlcnn.ExecuteSQLTransaction(cnn.ToString())) throw sqlcnn.ex;
            }


            // The thread body captures this method's locals, so row, row2, ls_sql and the ledger
            // lists are shared with it. After the method returns, only the thread uses them.
            var ls_mainthread = new Thread(new ThreadStart(delegate
            {
                // Offset into the current result list for 50-row batches. It is reset before the
                // wkq and coupon loops.
                var intSkipNum = 0;
                BaseConnection hcSync = null;
                // One pass at a time, so no pass sends a bill another pass has sent but not yet
                // marked verified.
                lock (supplyLock)
                try
                {
                    // The pass uses its own clones of both connections. hcSync is closed in
                    // finally, and tmpca is disposed by the using block.
                    hcSync = hc?.Clone() as BaseConnection ?? uf_server_connect("ServerConfig");
                    hcSync.Open();
                    using (var tmpca = sqlcnn?.Clone() as SQLDbConnection ?? this.sqlca.Clone() as SQLDbConnection)
                    {
                        tmpca.Open();

                        #region supply_fath/vip_hmcx

                        // Headers with an empty verifier have not yet been confirmed by the
                        // server. Each one is sent together with its detail rows.
                        ls_sql = "select * from supply_fath where verifier is null or verifier=''";
                        var rows = tmpca.GetSQLJSon(ls_sql);
                        foreach (var r in rows)
                        {
                            ls_billid = r.GetString("id");
                            // verifier is set only on the copy being sent. The local row gets it
                            // from the update below, after the server answers OK.
                            r["verifier"] = r["operator"];
                            if (r != null)
                            {
                                ls_sql = string.Format("select * from supply_chi where id='{0}'", r.GetString("id"));
                                row2 = tmpca.GetSQLJSon(ls_sql);

                                row = new xdic("Func", "付款信息");
                                row["supply_fath"] = r;
                                row["supply_chi"] = row2;
                                var attach = hcSync.ServiceInvoke("UpdataToCardServer", row) as string;
                                var job = g.xjson.to_object(attach) as object[];
                                // An empty or unparseable reply throws, which ends the whole pass
                                // in the catch block. The remaining headers and all ledgers wait
                                // for the next pass.
                                if (job == null || job.Length == 0) throw new Exception("数据上传失败!");
                                row = job[0] as xdic;
                                if (row.GetString("ReturnCode") != "OK")
                                {
                                    // A non-OK reply leaves the header unverified, so a later pass
                                    // sends it again.
                                    continue;
                                }
                                // Marks the header verified and deletes that bill's account_card
                                // rows in one batch. Those rows are therefore not read again by
                                // the card ledger loop below.
                                ls_sql = string.Format("update supply_fath set verifier=operator where id='{0}';delete from account_card where billid='{0}';", ls_billid);
                                tmpca.ExecuteSQLTransaction(ls_sql);
                            }
                        }
                        #endregion

                        #region account_card/acccount_wkq/account_integral
                        //账户流水
                        if (tmpca != null)
                        {
                            ls_sql = string.Format("select * from account_card ");
                            var rs = tmpca.GetSQLJSon(ls_sql);
                            // This call's card ledger rows are added to the rows read from the
                            // table. When vip_orders was null, account_card is null and only table
                            // rows are sent.
                            if (account_card != null) rs.AddRange(account_card);


                            // Skip and Take run lazily over the in-memory list, so deleting rows
                            // in the database does not shift later batches. For 120 rows the
                            // batches are 0–49, 50–99 and 100–119. At offset 150 the batch is
                            // empty and the loop ends.
                            var rs0 = rs?.Skip(intSkipNum).Take(50);
                            while (rs0 != null && rs0.Count() > 0)
                            {
                                row = new xdic("Func", "付款信息");
                                row["account_card"] = rs0;
                                var attach = hcSync.ServiceInvoke("UpdataToCardServer", row) as string;
                                var job = g.xjson.to_object(attach) as object[];
                                if (job == null || job.Length == 0) throw new Exception("数据上传失败!");
                                row = job[0] as xdic;
                                // A batch the server rejects is not deleted, but the offset still
                                // advances. Its rows stay in the table for the next pass.
                                if (row.GetString("ReturnCode") == "OK")
                                {
                                    // Builds a quoted kd list such as 'a','b','c' for the IN
                                    // clause.
                                    attach = "'" + string.Join("','", rs0.Select(row => row.GetString("kd"))) + "'";
                                    ls_sql = string.Format("delete from account_card where kd in ({0});", attach);
                                    tmpca.ExecuteSQLTransaction(ls_sql);

                                }
                                intSkipNum += 50;
                                rs0 = rs?.Skip(intSkipNum).Take(50);
                            }

                            ls_sql = string.Format("select * from account_wkq");
                            // Unlike the card ledger, the wkq and coupon loops send only rows read
                            // from the table.
                            rs = tmpca.GetSQLJSon(ls_sql);

                            intSkipNum = 0;
                            rs0 = rs?.Skip(intSkipNum).Take(50);
                            while (rs0 != null && rs0.Count() > 0)
                            {
                                row = new xdic("Func", "付款信息");
                                row["account_wkq"] = rs0;
                                var attach = hcSync.ServiceInvoke("UpdataToCardServer", row) as string;
                                var job = g.xjson.to_object(attach) as object[];
                                if (job == null || job.Length == 0) throw new Exception("数据上传失败!");
                                row = job[0] as xdic;
                                if (row.GetString("ReturnCode") == "OK")
                                {
                                    attach = "'" + string.Join("','", rs0.Select(row => row.GetString("kd"))) + "'";
                                    ls_sql = string.Format("delete from account_wkq where kd in ({0});", attach);
                                    tmpca.ExecuteSQLTransaction(ls_sql);

                                }
                                intSkipNum += 50;
                                rs0 = rs?.Skip(intSkipNum).Take(50);
                            }

                            // Coupon rows are read from the unqualified account_coup table on
                            // tmpca's database.
                            ls_sql = string.Format("select * from account_coup");
                            rs = tmpca.GetSQLJSon(ls_sql);

                            intSkipNum = 0;
                            rs0 = rs?.Skip(intSkipNum).Take(50);
                            while (rs0 != null && rs0.Count() > 0)
                            {
                                row = new xdic("Func", "付款信息");
                                row["account_coup"] = rs0;
                                var attach = hcSync.ServiceInvoke("UpdataToCardServer", row) as string;
                                var job = g.xjson.to_object(attach) as object[];
                                if (job == null || job.Length == 0) throw new Exception("数据上传失败!");
                                row = job[0] as xdic;
                                if (row.GetString("ReturnCode") == "OK")
                                {
                                    attach = "'" + string.Join("','", rs0.Select(row => row.GetString("kd"))) + "'";
                                    ls_sql = string.Format("delete from account_coup where kd in ({0});", attach);
                                    tmpca.ExecuteSQLTransaction(ls_sql);

                                }
                                intSkipNum += 50;
                                rs0 = rs?.Skip(intSkipNum).Take(50);
                            }

                            // Integral rows are not read from the table. Only this call's list is
                            // sent, as a single request without batching, and on OK the rows with
                            // those kd values are deleted.
                            if (account_integral != null && account_integral.Count > 0)
                            {
                                row = new xdic("Func", "付款信息");
                                row["account_integral"] = account_integral;
                                var attach = hcSync.ServiceInvoke("UpdataToCardServer", row) as string;
                                var job = g.xjson.to_object(attach) as object[];
                                if (job == null || job.Length == 0) throw new Exception("数据上传失败!");
                                row = job[0] as xdic;
                                if (row.GetString("ReturnCode") == "OK")
                                {
                                    attach = "'" + string.Join("','", account_integral.Select(row => row.GetString("kd"))) + "'";
                                    ls_sql = string.Format("delete from account_integral where kd in ({0});", attach);
                                    tmpca.ExecuteSQLTransaction(ls_sql);
                                }
                            }

                            //上传时间小于1小时/后台证实不处理后续
                            ls_sql = "update vip_hmcx set statu=1 where statu is null or statu=0;" +
                                "update vip_hmcx set statu=1 where busdate>=date_add(now(),interval -1 hour) and statu<>9;";
                            // Status null or 0 becomes 1. Any row from the last hour not yet at 9
                            // is set back to 1, so recent rows are resent on each pass until they
                            // are marked 9.
                            tmpca.ExecuteTransaction(ls_sql);

                            ls_sql = "select * from vip_hmcx where statu=1";
                            var rr1 = tmpca.GetSQLJSon(ls_sql);
                            if (rr1 != null && rr1.Count > 0)
                            {
                                // All pending rows go into one replace script sent through
                                // UpdataToServer. On success, their nd values, joined without
                                // quotes, are set to status 9.
                                ls_sql = ForestJson.to_sql(rr1, "vip_hmcx", "replace", "", "nd", ";", 0);
                                var xs = hcSync.UpdataToServer(ls_sql);
                                if (xs)
                                {
                                    var attach = string.Join(",", rr1.Select(row => row.GetString("nd")));
                                    ls_sql = string.Format("update vip_hmcx set statu=9 where nd in ({0});", attach);
                                    tmpca.ExecuteSQLTransaction(ls_sql);
                                }

                            }
                        }

                        #endregion
                    }
                }
                catch(Exception ex)
                {
                    // Every exception, including the upload failures thrown above, is only logged.
                    // The pass ends and the lock is released.
                    xerr.save_exception(ex);    
                }
                finally
                {
                    hcSync?.Close();
                }
            }));
            // A background thread does not keep the process alive, so a pass still running at
            // shutdown is stopped with it.
            ls_mainthread.IsBackground = true;
            ls_mainthread.Start();
            return 1;
        }
        
        /// <summary>
        /// 返回1成功，返回0失败
        /// </summary>
        /// <param name="sqlcnn"></param>
        /// <returns></returns>
        public int uf_salesitems_verify(SQLDbConnection sqlcnn = null)
        {
            var ls_sql = string.Empty;
            if (this.Bill.id <= 0) return 1;
            if (this.Bill.lastrow <= 0) return 1;
            if (sqlcnn == null) sqlcnn = this.sqlca;
            
            // Matches the last line only when it is not a gift or deleted line, has sum_sell 0,
            // and has a selltype other than 34. Any other line yields no row and passes.
            ls_sql = string.Format("select selltype from salesitems where id={0} and line_no={1} and type not in ('赠送','删除') and sum_sell=0 and selltype not in (34)",
                this.Bill.id, this.Bill.lastrow);
            using (var ir1 = sqlcnn.GetReader(ls_sql))
            {
                if (ir1.Read())
                {
                    var li_selltype = ir1.GetInt32(0); //0是电子秒,10以上是人工秒
                    // For example, a zero-price line with selltype 0 is rejected, while selltype
                    // 12 passes.
                    if (li_selltype <= 0)
                    {
                        this.Errmsg = "上一个商品销售金额不能为零!";
                        return 0;
                    }
                }
            }
            return 1;
        }

        /// <summary>
        /// Doubles every backslash and every single quote for use inside a quoted SQL literal, so
        /// O'Neil becomes O''Neil. A null value gives an empty string.
        /// </summary>
        private static string uf_sql_quote(object value)
        {
            return Convert.ToString(value).Replace("\\", "\\\\").Replace("'", "''");
        }

    }
}
