/*
 * Settles a bill's stored-value card, points, voucher and coupon tenders against a card server,
 * and handles a scanned barcode for the current receipt. uf_salestender_pay loads or receives the
 * tender rows and can check card balances with the server on a helper thread. It then adds upload
 * fields to each row and builds a local SQL batch of balance debits and account ledger rows. A
 * background thread uploads the rows through ServiceInvoke and then marks and clears the matching
 * ledger rows. ab_Wait decides whether the caller blocks on that thread; in no-wait mode the
 * caller runs the batch, and a failure clears the shared ab_ServerExec flag so the sleeping thread
 * skips the upload. uf_scanBarcode either applies a fixed-prefix discount barcode and reloads the
 * line items, or calls an overload and copies the first match and its totals into the input
 * dictionary.
 */
using System;
using System.Data;
using System.Collections.Generic;
using Jalmevik;

using MySqlConnector;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Threading;
using g;


namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Returns 1 on every path that does not throw. Errors from the balance check, the
        /// vip_orders write, the upload (in wait mode) or the local batch are thrown to the caller.
        /// </summary>
        public int uf_salestender_pay(SQLDbConnection sqlcnn = null, List<g.xdic> salestender = null, bool abPrint = false, bool ab_Wait = true, bool ab_Exec = false, bool ab_check = false)
        {
            string ls_sql = string.Empty;
            string ls_payment = string.Empty;
            StringBuilder sb = new StringBuilder();
            Exception ex = null;
            object[] list = null;
            string ls_select = string.Empty;
            string ls_result = string.Empty;
            string ls_receipt = string.Empty;
            bool ab_ServerExec = true;
            StringBuilder sp = new StringBuilder();
            // If there is no open bill, or the bill has no rows yet, there is nothing to settle
            // and no SQL runs.
            if (Bill.id <= 0) return 1;
            if (Bill.lastrow <= 0) return 1;

            if (sqlcnn == null) sqlcnn = sqlca;
            if (salestender == null)
            {
                #region [查询]
                // Selects only pending rows (status -1 or -2) of the four card-type payments for
                // this bill. For 折扣券 the card number is moved into card_face and cardid is
                // blanked. selldate is formatted as text and parsed back later when kd is built.
                ls_sql = string.Format(@"select 
					sales.ReturnGoods,
					ifnull(vip_cards.book_id,'') as book_id,
					salestender.*,
					(salestender.sum_sell) as sum_sell,
					(case when salestender.payment='折扣券' then '' else salestender.cardid end) as cardid,
					(case when salestender.payment='折扣券' then salestender.cardid else salestender.card_face end) as card_face,
					salestender.cardid as card_num,
					salestender.cardtype as card_type,
					date_format(salestender.selldate,'%Y-%m-%d %H:%i:%s') as selldate
				from sales,salestender left join vip_cards on vip_cards.card_id=salestender.cardid
				where sales.id={0}
					and salestender.id={0} 
					and salestender.status in (-1,-2)
					and salestender.payment in ('提货卡','积分','代金券','折扣券')", Bill.id);
                list = sqlcnn.GetSQLJSon(ls_sql).ToArray();
                #endregion
            }
            else
            {
                // The JSON round trip turns the caller's list into fresh dictionaries typed as
                // object[], so the upload fields added below go on copies. If the result is not an
                // object[], list is null and the method returns 1.
                list = g.xjson.to_object(g.xjson.to_string(salestender)) as object[];
            }
            if (list == null || list.Count() <= 0) { return 1; }
            if (ab_check)
            {
                #region [远程校正卡余额]
                // Only stored-value card rows (提货卡) are sent to the server for a balance check.
                var rss = list.Where(row => (row as g.xdic).GetString("payment") == "提货卡");
                AutoResetEvent signal = new AutoResetEvent(false); //初始化对象设置无信号
                // The server call runs on its own thread. The caller blocks on the signal for at
                // most 100 seconds and then goes on with whatever balances have been corrected.
                new Thread(new ThreadStart(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        var bs = uf_server_connect("ServerConfig");
                        ls_result = string.Join(",", rss.Select(row => (row as g.xdic).GetString("cardid")));
                        // The card ids are joined with commas and the fixed suffix is added as
                        // written. The server reply is expected to carry a vip_bags array.
                        g.xdic js2 = new g.xdic() { { "card_id", ls_result + ",aaaaaaaaaaaaaaaaa" }, { "payment", "储值卡" }, { "PayType", "储值卡" }, { "nature", "00" } };
                        ls_result = bs.GetCardMoney(g.xjson.to_string(js2));
                        js2 = g.xjson.to_object(ls_result) as g.xdic;
                        var js_vip_bags = js2["vip_bags"] as object[];
                        foreach (g.xdic row in rss)
                        {
                            // Matches the server record with the same card, card type and
                            // acceptid, but only when its balance differs. For example, local 100
                            // and server 60 sets the row to 60 and queues one update.
                            g.xdic rs_row = js_vip_bags.FirstOrDefault(row2 => (row2 as g.xdic).GetString("card_id") == row.GetString("cardid")
                                && (row2 as g.xdic).GetString("cardtype") == row.GetString("cardtype")
                                && (row2 as g.xdic).GetString("acceptid") == row.GetString("acceptid")
                                && (row2 as g.xdic).GetDecimal("card_money") != row.GetDecimal("card_money")) as g.xdic;
                            if (rs_row != null)
                            {
                                row["card_money"] = rs_row.GetDecimal("card_money");
                                // The ids are escaped. The balance is a decimal written straight
                                // into the statement.
                                ls_sql = string.Format("update salestender set card_money={2} where id='{0}' and line_no='{1}';", uf_sql_escape(row.GetString("id")), uf_sql_escape(row.GetString("line_no")), rs_row.GetDecimal("card_money"));
                                sp.AppendLine(ls_sql);
                            }
                        }
                    }
                    catch (Exception exr)
                    {
                        // Server errors are only logged. The finally block still signals, so the
                        // caller does not wait for the full timeout.
                        g.xerr.save_exception(exr);
                    }
                    finally
                    {
                        if (signal != null) { try { signal.Set(); } catch { } } //设置有信号，解除阻塞
                    }
                })).Start();
                signal.WaitOne(100000);//等待信号
                // Throws if any row's balance is below sum_sell × ReturnGoods. For example,
                // balance 60 and sum_sell 80 with ReturnGoods 1 throws, and neither the
                // corrections nor any debit is written.
                rss = list.Where(row => (row as g.xdic).GetDecimal("card_money") < (row as g.xdic).GetDecimal("sum_sell") * (row as g.xdic).GetDecimal("ReturnGoods"));
                if (rss != null && rss.Count() > 0) throw new Exception("当前卡已在其它收银机使用,当前不能完成扣款!");
                // A length above 10 is used as the test for whether any correction was queued.
                if (sp.Length > 10)
                {
                    sqlcnn.ExecuteTransaction(sp.ToString());
                }
                #endregion
            }
            foreach (g.xdic js in list)
            {
                #region [构建上传到云端信息]
                // Adds the fields that vip_orders, the account tables and the server upload
                // expect.
                if (js == null) { continue; }
                js["busdate"] = js["selldate"];
                js["card_id"] = js["cardid"];
                js["resume"] = js.GetString("payment") == "积分" ? "积分支付" : "消费";
                js["nature"] = js["cardtype"];
                // money is sum_sell × ReturnGoods; for example, 50 × 1 gives 50. It is both the
                // amount debited and sum_pay.
                js["money"] = js.GetDecimal("sum_sell") * js.GetDecimal("ReturnGoods");
                js["state"] = -1;
                js["organ"] = SYS.Organ;
                js["depart"] = "";
                js["posid"] = SYS.posid;
                js["receid"] = SYS.receid;
                js["receipt"] = Bill.receipt;
                // balance takes the balance before the debit, because card_money is recomputed
                // further down for stored-value cards.
                js["balance"] = js["card_money"];
                js["cs"] = "";
                js["statu"] = "0";
                js["card_num"] = js["card_face"];
                js["card_type"] = js["card_type"] ?? "";
                // kd joins the sale time (yyMMddHHmmss), posid, organ, tender id and line number.
                // The upload thread and the no-wait path find ledger rows by this key.
                js["kd"] = js.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," + SYS.posid + "," + SYS.Organ + "," + js.GetString("id") + "," + js.GetString("line_no");
                js["paytype"] = js["payment"];
                js["sum_pay"] = js["money"];
                // Each order row is written at once in its own transaction, apart from the debit
                // batch built below. A failure throws the connection's error.
                ls_sql = ForestJson.to_sql(js, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume");
                if (!sqlcnn.ExecuteSQLTransaction(ls_sql)) throw sqlcnn.ex;

                // orderid must take billid before the line below overwrites billid with "posid receipt".
                js["orderid"] = js.GetString("billid");
                // integral uses sum_price before the points branch overwrites it.
                js["integral"] = js.GetDecimal("sum_price") * js.GetDecimal("ReturnGoods");
                js["billid"] = SYS.posid + " " + Bill.receipt;
                js["organ_code"] = SYS.Organ;

                if (js.GetString("payment") == "提货卡")
                {
                    // paid is captured before sum_sell is zeroed. The balance update below depends on that order.
                    js["paid"] = js.GetDecimal("sum_sell");
                    js["sum_sell"] = 0;
                    /*先扣款*/
                    ls_sql = string.Format("update vip_bags set card_money=card_money - ({3}) where book_id='{0}' and nature='{1}' and acceptid='{2}';",
                        uf_sql_escape(js["book_id"]), uf_sql_escape(js["nature"]), uf_sql_escape(js.GetString("acceptid")), js["money"]);
                    sb.AppendLine(ls_sql);
                    // The card-level balance is debited only when nature is found as a substring
                    // of "00,01,02"; otherwise the statement subtracts 0.
                    ls_sql = string.Format("update vip_cards set card_money=card_money - ({1}) where card_id='{0}';",
                        uf_sql_escape(js["card_id"]), "00,01,02".IndexOf(js.GetString("nature")) >= 0 ? js.GetDecimal("money") : 0);
                    sb.AppendLine(ls_sql);
                    // Example: card_money 100, paid 30 and ReturnGoods 1 give 70, while balance
                    // keeps 100.
                    js["card_money"] = js.GetDecimal("card_money") - js.GetDecimal("paid") * js.GetDecimal("ReturnGoods");
                }
                else if (js.GetString("payment") == "积分")
                {
                    // This statement uses sum_price before the line after it replaces it with sum_sell ×
                    // ReturnGoods.
                    ls_sql = string.Format("update vip_cards set integral_all=ifnull(integral_all,0) - ({1}) where card_id='{0}';",
                        uf_sql_escape(js["card_id"]), js.GetDecimal("sum_price") * js.GetDecimal("ReturnGoods"));
                    js["sum_price"] = js.GetDecimal("sum_sell") * js.GetDecimal("ReturnGoods");
                    sb.AppendLine(ls_sql);
                }
                #endregion
            }
            // Rows are grouped by payment kind, so each ledger table receives one statement per
            // kind.
            var all_list = list.GroupBy(row => new Tuple<string>((row as g.xdic).GetString("payment")));
            foreach (var row in all_list)
            {

                #region 
                ls_payment = row.Key.Item1;
                var rss = list.Where(row2 => (row2 as g.xdic).GetString("payment") == ls_payment);
                switch (ls_payment)
                {
                    case "提货卡":
                        // The same replace statement is written to the main table and to its _bak
                        // copy. Replace changes every occurrence of the table name in the text.
                        ls_sql = ForestJson.to_sql(rss, "account_card", "replace", "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd");
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_card", "account_card_bak");
                        sb.AppendLine(ls_sql);
                        //补充 book_id
                        ls_sql = string.Format(@"update account_card inner join salestender on salestender.id={0} and salestender.cardid=account_card.card_id
												inner join vip_cards on vip_cards.card_id=account_card.card_id
							set account_card.book_id=vip_cards.book_id;", Bill.id);
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_card", "account_card_bak");
                        sb.AppendLine(ls_sql);
                        break;
                    case "积分":
                        // Points go to account_integral and its _bak copy, and book_id is filled
                        // in the same way.
                        ls_sql = ForestJson.to_sql(rss, "account_integral", "replace", "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_integral", "account_integral_bak");
                        sb.AppendLine(ls_sql);
                        //补充 book_id
                        ls_sql = string.Format(@"update account_integral inner join salestender on salestender.id={0} and salestender.cardid=account_integral.card_id
												inner join vip_cards on vip_cards.card_id=account_integral.card_id
							set account_integral.book_id=vip_cards.book_id;", Bill.id);
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_integral", "account_integral_bak");
                        sb.AppendLine(ls_sql);
                        break;
                    case "代金券":
                        // Vouchers go to account_coup and its _bak copy without a book_id fill.
                        ls_sql = ForestJson.to_sql(rss, "account_coup", "replace", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_coup", "account_coup_bak");
                        sb.AppendLine(ls_sql);
                        break;
                    case "微卡券":
                    // The query above selects only four payment kinds, so 微卡券 rows can only arrive
                    // in a caller-supplied list. They share the account_wkq table with 折扣券.
                    case "折扣券":
                        ls_sql = ForestJson.to_sql(rss, "account_wkq", "replace", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_wkq", "account_wkq_bak");
                        sb.AppendLine(ls_sql);
                        break;
                }
                #endregion

            }
            #region [执行语句]
            // In no-wait mode the caller's local batch runs the debits, so the thread gets none.
            string ls_sql_pay = ab_Wait ? sb.ToString() : string.Empty;
            // The upload thread receives the caller's connection as its argument and opens a
            // clone, so its transaction does not run on the caller's connection.
            Thread s = new Thread(new ParameterizedThreadStart((obj1) =>
            {
                int li_recount = 0;
                BaseConnection be = null;
                SQLDbConnection sqlcnn_th = null;
                try
                {
                    // In no-wait mode the thread waits 400 ms first. This gives the caller time to
                    // run the local batch, and if that batch fails further down, ab_ServerExec is
                    // cleared and nothing is uploaded.
                    if (!ab_Wait)
                    {
                        Thread.Sleep(400);
                        if (!ab_ServerExec) return;
                    }
                    be = uf_server_connect("ServerConfig");
                    bool lb_err = false;
                    sqlcnn_th = (obj1 as SQLDbConnection).Clone() as SQLDbConnection;
                    sqlcnn_th.Open();

                    // The whole annotated list is sent in one request under the function name
                    // 付款信息.
                    g.xdic js = new g.xdic() { { "Func", "付款信息" }, { "data", list } };
                    int recount = 0;
                    // A non-OK reply is retried after 500 ms. After five retries (six calls) the
                    // server's ErrorMessage is thrown. An empty or unparsable reply throws at
                    // once.
                    while (li_recount < 5)
                    {
                        string ls_json = be.ServiceInvoke("UpdataToCardServer", js) as string;
                        var js0 = g.xjson.to_object(ls_json) as object[];
                        if (js0 == null || js0.Length == 0) throw new Exception("数据上传失败!");
                        var js_rs = js0[0] as g.xdic;
                        if (js_rs.GetString("ReturnCode") == "OK")
                        {
                            Thread.Sleep(40);
                            string ls_sql_th = ls_sql_pay;
                            // Quotes each escaped kd for an IN list; keys a and b give 'a','b'.
                            string ls_kd = "'" + string.Join("','", list.Select(row => uf_sql_escape((row as g.xdic).GetString("kd")))) + "'";
                            // Marks the linked vip_orders as status 1 and then deletes this bill's
                            // rows from the four main ledger tables. The _bak copies are kept.
                            string ls_sql2 = string.Format(@"update vip_orders inner join account_card on account_card.kd in ({0}) and vip_orders.billid=account_card.orderid
										set vip_orders.status=1;
									update vip_orders inner join account_integral on account_integral.kd in ({0}) and vip_orders.billid=account_integral.orderid
										set vip_orders.status=1;

									-- 这里salestender更新,不会生效(因为salestender还没有写入,要等扣款成功后,才写入)
									update salestender inner join account_integral on account_integral.kd in ({0}) and account_integral.orderid=salestender.billid
										set salestender.status=0;
										
									update salestender inner join account_card on account_card.kd in ({0}) and account_card.orderid=salestender.billid
										set salestender.status=0;

									delete from account_card where kd in ({0});
									delete from account_integral where kd in ({0});
									delete from account_coup where kd in ({0});
									delete from account_wkq where kd in ({0});
									", ls_kd);
                            ls_sql_th += ls_sql2;
                            // In wait mode the debits and the cleanup commit together on the
                            // thread's connection. On failure the SQL is saved under logs\errsql,
                            // named by clock ticks, and the error is rethrown inside the thread.
                            if (!sqlcnn_th.ExecuteSQLTransaction(ls_sql_th))
                            {
                                try
                                {
                                    System.IO.File.WriteAllText($"{Jalmevik.NoName.ApplicationPath}\\logs\\errsql\\{DateTime.Now.Ticks}.sql", ls_sql_th);
                                }
                                catch { }
                                throw sqlcnn_th.ex;
                            }
                            break;
                        }
                        else
                        {
                            if (recount < 5)
                            {
                                Thread.Sleep(500);
                                recount++;
                            }
                            else
                            {
                                throw new Exception(js_rs.GetString("ErrorMessage"));
                            }
                        }
                    }
                }
                catch (Exception err)
                {
                    // The error is stored in the captured ex, which the caller rethrows only in
                    // wait mode. In no-wait mode it is only logged.
                    ex = err;
                    g.xerr.save_exception(err);
                    this.sqlth = null;
                }
                finally
                {
                    try { sqlcnn_th?.Dispose(); } catch { }
                }
            }));
            s.IsBackground = true;
            // The thread is a background thread, so it does not keep the process alive.
            s.Start(sqlcnn);
            Console.WriteLine("d0:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            Thread.Sleep(80);
            if (ab_Wait)
            {
                Console.WriteLine("d0:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                // Blocks until the upload and the combined transaction have finished.
                s.Join();
                if (ex != null) throw ex;
                foreach (g.xdic js in list)
                {
                    #region
                    if (js == null) { continue; }
                    // Sets status 0 on the rows in list.
                    js["status"] = 0;
                    #endregion
                }
                // The debits already ran in the thread's transaction. Clearing the builder keeps
                // them from running a second time locally.
                sb.Length = 0;
                if (salestender != null && ab_Exec)
                {
                    // Writes the caller's original tender rows to salestender when they were
                    // passed in and ab_Exec is set.
                    ls_sql = ForestJson.to_sql(salestender, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,acceptid,card_money,organ,billid");
                    sb.AppendLine(ls_sql);
                }
                Console.WriteLine("d1:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
            else
            {
                // In no-wait mode the debits stay in the builder and run locally. The vip_orders
                // status updates are added after them.
                ls_result = "'" + string.Join("','", list.Select(row => uf_sql_escape((row as g.xdic).GetString("kd")))) + "'";
                ls_select = string.Format(@"update vip_orders inner join account_card on account_card.kd in ({0}) and vip_orders.billid=account_card.orderid
											set vip_orders.status=1;
										update vip_orders inner join account_integral on account_integral.kd in ({0}) and vip_orders.billid=account_integral.orderid
											set vip_orders.status=1;", ls_result);
                if (salestender != null && ab_Exec)
                {
                    ls_sql = ForestJson.to_sql(salestender, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,acceptid,card_money,organ,billid");
                    sb.AppendLine(ls_sql);
                }
            }
            Console.WriteLine("d:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            if (ls_select != string.Empty)
            {
                sb.AppendLine(ls_select);
                Console.WriteLine("d1:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
            // Any failure here clears ab_ServerExec before rethrowing. The thread checks that flag
            // after its 400 ms sleep.
            if (sb.Length > 10)
            {
                try
                {
                    sqlcnn.ExecuteTransaction(sb.ToString());
                }
                catch
                {
                    ab_ServerExec = false;
                    throw;
                }
            }
            sb.Length = 0;
            Console.WriteLine("e:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            #endregion
            Console.WriteLine("f:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            return 1;
        }
        /// <summary>
        /// Converts the value to text (null gives an empty string) and escapes it with MySqlHelper.
        /// Callers still put the surrounding quotes in the SQL themselves.
        /// </summary>
        private static string uf_sql_escape(object value)
        {
            return global::MySqlConnector.MySqlHelper.EscapeString(Convert.ToString(value) ?? string.Empty);
        }
        /*扫描条码*/
        public async Task<object> uf_scanBarcode(SQLDbConnection sqlcnn, g.xdic dic, bool ab_choose = true)
        {
            // Requires an open bill and always returns null. Results reach the caller through dic:
            // ScanItems, the copied fields and totals, or salesitems.
            string ls_sql = string.Empty;
            string ls_scan_no = string.Empty;
            List<g.xdic> list = null;
            List<g.xdic> salesitems = null;
            string ls_receipt = string.Empty;
            string ls_info = string.Empty;
            int li_rc = 0;

            int li_line_no = 0;
            g.xdic js = new g.xdic();
            if (Bill.id <= 0) throw new Exception("获取收银小票信息失败!");

            IsHjtm = false;
            ls_receipt = ForestJson.GetItem(dic, "receipt");
            ls_scan_no = ForestJson.GetItem(dic, "barcode");
            decimal ld_amount = dic.GetDecimal("amount");
            ls_info = ls_scan_no.Trim();
            li_line_no = Bill.lastrow;
            Bill.barcode = ls_scan_no;
            // A missing, zero or negative amount becomes 1.
            if (ld_amount <= 0) ld_amount = 1;

            // Thirteen-character codes with this fixed prefix are treated as a discount command
            // instead of a product, and their last two characters are kept in iCommand.
            if (ls_scan_no.Length == 13 && ls_scan_no.StartsWith("Z000000032"))
            {
                #region [16000000 00'000006 00'000006 00000]15:31-18:59
                iCommand = g.xapi.right(ls_scan_no, 2); //C: 我们统一认为是 生鲜自主打折
                CurrentProcessName = "生鲜自主打折";
                // int.Parse throws if receipt is empty or not numeric.
                int li_receipt = int.Parse(ls_receipt);
                li_rc = uf_itemdiscount(li_receipt, li_line_no);
                // Reloads the receipt's items with correction rows first, then by line number. The
                // unit price is sum_sell / amount rounded to 2 places, so 10 / 3 gives 3.33.
                ls_sql = string.Format(@"select 
						s.line_no,
						s.code,
						s.amount,
						s.sum_sell,
						round(s.sum_sell / s.amount,2) as sell_price,
						round(s.sum_sell / s.amount,2) as sale_price,
						commodity.price,
						commodity.memprice,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.nature,
						commodity.provider,
						s.isplu,
						s.selltype,
						s.barcode,
						s.price as unitprice
					from salesitems s,commodity 
					where s.id={0} and commodity.code=s.code
					order by (case when s.type='更正' then 0 else 1 end),s.line_no asc", li_receipt);
                salesitems = sqlcnn.GetSQLJSon(ls_sql);
                #endregion
            }
            else
            {
                #region [查询]
                object rc = null;
                try
                {
                    // A WarningException whose message is 用户取消 ends the scan with null; every
                    // other error is rethrown.
                    rc = await uf_scanBarcode(sqlcnn, ls_scan_no, ld_amount, ab_choose);
                }
                catch (Jalmevik.WarningException wwx)
                {
                    if (wwx.Message == "用户取消") return null;
                    throw;
                }
                catch
                {
                    throw;
                }
                // li_rc stays 0 on this path, so a barcode of "cancel" returns null here.
                if (li_rc == 0 && ls_scan_no == "cancel") return null;
                list = rc as List<g.xdic>;
                if (list == null || list.Count <= 0) throw new Exception("无效的商品资料:" + ls_scan_no);
                foreach (var kv in list[0]) js[kv.Key] = kv.Value;
                dic["sql"] = ls_sql;
                // Without a receipt, the bill id padded to 8 digits is used; for example, 123
                // becomes "00000123".
                if (ls_receipt == string.Empty) ls_receipt = Bill.id.ToString().PadLeft(8, '0');
                if (ls_receipt != string.Empty && g.xapi.IsNumber(ls_receipt))
                {
                    // Keeps only the matches whose id equals the numeric receipt.
                    dic["ScanItems"] = list.FindAll(new Predicate<g.xdic>(row => row.GetInt32("id") == int.Parse(ls_receipt)));
                }
                else
                {
                    dic["ScanItems"] = list;
                }
                #endregion
                // With a postype, the copied fields are replaced by totals over all matches. A
                // zero total amount makes the price division throw.
                if (dic.GetString("postype") != string.Empty)
                {
                    js["amount"] = list.Sum(row => row.GetDecimal("amount"));
                    js["sum_sell"] = list.Sum(row => row.GetDecimal("sum_sell"));
                    js["sale_price"] = Math.Round(js.GetDecimal("sum_sell") / js.GetDecimal("amount"), 2);
                    js["discount"] = list.Sum(row => row.GetDecimal("discount"));
                    js["selltype"] = list.Max(row => row.GetInt32("selltype"));
                    js["pay_sum"] = Bill.pay_sum;
                    js["total"] = Bill.total;
                    js["pay_total"] = Bill.pay_total;
                    foreach (var obj in js)
                    {
                        dic[obj.Key] = obj.Value;
                    }
                }
            }
            // salesitems is set only by the discount-barcode path.
            if (salesitems != null) dic["salesitems"] = salesitems;
            return null;
        }
    }
}
