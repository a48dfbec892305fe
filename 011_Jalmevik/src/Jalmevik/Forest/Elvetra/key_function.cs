/*
 * Records a sale's card, points and coupon tenders ('提货卡', '积分', '代金券', '折扣券', '微卡券') and handles
 * a scanned barcode for the current bill. uf_salestender_pay loads the tender rows from the
 * database or takes them from the caller, and can re-read '提货卡' balances from the server and
 * refuse the payment if one is now too low. It writes one vip_orders row per tender, then builds a
 * single SQL batch of balance debits and account_* ledger rows, each with a matching _bak copy. A
 * background thread sends the rows to the server's "UpdataToCardServer" service and, on an OK
 * reply, marks the orders and deletes the pending ledger rows by kd. With ab_Wait the caller joins
 * that thread, which also runs the debits; without it the local batch runs first and a
 * ManualResetEvent holds back the upload. uf_scanBarcode either applies a fresh-goods discount
 * code and reloads the bill items, or looks the product up and copies its data into the request
 * dictionary.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MySqlConnector;
using Jalmevik;

namespace Jalmevik.Forest.Maxpos
{
    /// <summary>
    /// POS通用功能
    /// </summary>
    public partial class key_function
    {
        /// <summary>
        /// 添加收款记录
        /// </summary>
        /// <param name="ab_Wait">秒传时,是否等待服务器启动并完成任务</param>
        public int uf_salestender_pay(SQLDbConnection sqlcnn = null, List<g.xdic> salestender = null,
            bool abPrint = false, bool ab_Wait = true, bool ab_Exec = false, bool ab_check = false)
        {
            string ls_sql = string.Empty;
            string ls_payment = string.Empty;
            // Collects the whole debit and ledger batch. Depending on ab_Wait it is run by the
            // upload thread or by this method at the end.
            StringBuilder sb = new StringBuilder();
            // Written by the upload thread when it fails. It is read only after t.Join(), so a
            // failure reaches the caller only when ab_Wait is true.
            Exception ex = null;
            object[] list = null;
            string e = string.Empty;
            string ls_result = string.Empty;
            string p = string.Empty;
            // Shared with the upload thread. It is cleared only when the local batch fails, and
            // the thread then skips the upload.
            bool ab_ServerExec = true;
            // Collects the card_money corrections found during the ab_check balance read.
            StringBuilder sp = new StringBuilder();
            // Signalled once the local batch has run (or failed). Without ab_Wait the upload
            // thread blocks on it.
            ManualResetEvent localDone = new(false);

            // A missing bill or a bill without rows returns 1, the same value as a completed
            // payment.
            if (Bill.id <= 0) return 1;
            if (Bill.lastrow <= 0) return 1;
            if (sqlcnn == null) sqlcnn = this.sqlca;

            // The default query takes ReturnGoods from sales as the sign multiplier and book_id
            // from vip_cards. It keeps only pending tenders (status -1 or -2) of the five card and
            // coupon payments. For '折扣券' the card number is moved into card_face and cardid is
            // blanked.
            if (salestender == null)
            {
                //生成 account_xxx 记录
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
					and salestender.payment in ('提货卡','积分','代金券','折扣券','微卡券')",
                    Bill.id);
                object[] ch = sqlcnn.GetSQLJSon(ls_sql).ToArray();
                list = ch;
            }
            else
            {
                // The caller's list goes through a JSON string so the rest of the method can work
                // on object[]. If the result is not an object[], list is null and the method
                // returns 1.
                list = g.xjson.to_object(g.xjson.to_string(salestender)) as object[];
            }

            if (list == null || list.Count() <= 0) return 1;

            #region ab_check: 提货卡金额校验
            // The balance read runs on its own thread while this thread waits on signal. Both
            // ls_result and ls_sql are shared with that thread.
            if (ab_check) //同时这一步已经异步开始,执行场景: 微卡券,提货卡填错卡号.在['微卡券确认']这一步时,开始扣款时会有25秒(3个重试)的等待时间
            {
                //提取可读卡,余额数据
                var rss = list.Where(row => (row as g.xdic).GetString("payment") == "提货卡");
                // Set in the thread's finally block, so the wait ends on success and on failure
                // alike.
                AutoResetEvent signal = new(false);
                new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    try
                    {
                        BaseConnection cn = uf_server_connect("ServerConfig");

                        //读卡余额
                        ls_result = string.Join(",", rss.Select(row => (row as g.xdic).GetString("cardid")));
                        // Asks the server for the balances of all selected '提货卡' tenders at once,
                        // with their card ids joined by commas.
                        g.xdic cs = new(new object[] { "card_id", ls_result + ",aaaaaaaaaaaaaaaaa", "payment", "储值卡", "PayType", "储值卡", "nature", "00" });
                        ls_result = cn.GetCardMoney(g.xjson.to_string(cs));
                        cs = g.xjson.to_object(ls_result) as g.xdic;
                        // Each vip_bags entry carries card_id, cardtype, acceptid and card_money.
                        // The rows below are matched against them.
                        var bt = cs["vip_bags"] as object[];  // book_name,n.book_id,a.acceptid,property,overday,massage,card_id,cardtype,money,message,qbuytime,qseltime --book_name,n.book_id,a.money,a.consume,card_money 是指: 提货卡储值余额
#pragma warning disable CS8602 // 解引用可能出现空引用。
#pragma warning disable CS8602 // 解引用可能出现空引用。
                        // rss is a lazy filter over list, so writing card_money into a row changes
                        // the same dictionary that list holds.
                        foreach (g.xdic row in rss)
                        {
#pragma warning restore CS8602 // 解引用可能出现空引用。
#pragma warning restore CS8602 // 解引用可能出现空引用。
                            // Only matches where the server balance differs from the local
                            // card_money. Equal balances produce no update statement.
                            var qs = bt.FirstOrDefault(row4 =>
                                    (row4 as g.xdic).GetString("card_id") == row.GetString("cardid") &&
                                    (row4 as g.xdic).GetString("cardtype") == row.GetString("cardtype") &&
                                    (row4 as g.xdic).GetString("acceptid") == row.GetString("acceptid") &&
                                    (row4 as g.xdic).GetDecimal("card_money") != row.GetDecimal("card_money")
                                ) as g.xdic;
                            if (qs != null)
                            {
                                row["card_money"] = qs.GetDecimal("card_money");
                                // Queues a correction so that salestender keeps the balance read
                                // from the server. The statements are run together after the
                                // check.
                                ls_sql = string.Format("update salestender set card_money={2} where id={0} and line_no={1};",
                                    row.GetInt32("id"), row.GetInt32("line_no"), qs.GetDecimal("card_money"));
                                sp.AppendLine(ls_sql);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        g.xerr.save_exception((SYS.corpid + "-" + SYS.Organ) + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ls_sql + "\r\n\r\n" + ex.StackTrace);
                        g.xerr.save_exception(ex);
                    }
                    finally
                    {
                        if (signal != null)
                        {
                            try
                            { signal.Set(); }
                            catch { }
                        }
                    }
                }).Start();
                // Waits at most 100 seconds. On timeout the check continues with whatever balances
                // were already corrected.
                signal.WaitOne(100000);

                //校验 提货卡 金额是否在其它地方使用
                rss = list.Where(row => (row as g.xdic).GetDecimal("card_money") < (row as g.xdic).GetDecimal("sum_sell") * (row as g.xdic).GetDecimal("ReturnGoods"));
                if (rss != null && rss.Count() > 0) throw new Exception("当前卡已在其它收银机使用,当前不能完成扣款!");

                // 需要更新本地记录
                if (sp.Length > 10)
                {
                    try
                    { sqlcnn.ExecuteTransaction(sp.ToString()); }
                    catch (Exception ex1)
                    {
                        g.xerr.save_exception(ex1);
                        throw ex1;
                    }
                }
            }
            #endregion

            //写信用记录
            foreach (g.xdic row in list)
            {
                if (row == null) continue;
                row["busdate"] = row["selldate"];
                row["card_id"] = row["cardid"];
                row["resume"] = row.GetString("payment") == "积分" ? "积分支付" : "消费";
                row["nature"] = row["cardtype"];
                // ReturnGoods sets the sign. A 20 tender on a return (ReturnGoods -1) gives money
                // -20, so the debits below add the amount back.
                row["money"] = row.GetDecimal("sum_sell") * row.GetDecimal("ReturnGoods");
                row["state"] = -1;
                row["organ"] = SYS.Organ;
                row["depart"] = "";
                row["posid"] = SYS.posid;
                row["receid"] = SYS.receid;
                row["receipt"] = Bill.receipt;
                // balance keeps the card_money from before this payment. The '提货卡' branch later
                // overwrites card_money but not balance.
                row["balance"] = row["card_money"];
                row["cs"] = "";
                row["statu"] = "0";
                row["card_num"] = row["card_face"];
                row["card_type"] = row["card_type"] ?? "";
                // kd is built from corpid, organ, the last 10 characters of posid, the sell time
                // as yyMMddHHmmss, the tender id and line_no. It identifies one tender line and is
                // the key the upload thread uses to find and delete the ledger rows.
                row["kd"] = SYS.corpid + "-" + SYS.Organ + "-" + g.xapi.right(SYS.posid, 10) + "-" + row.GetDateTime("selldate").ToString("yyMMddHHmmss") + "-" + row.GetString("id") + "-" + row.GetString("line_no");
                row["paytype"] = row["payment"];
                row["sum_pay"] = row["money"];

                // Each vip_orders row is written at once, outside the batch. A failure throws the
                // connection's stored exception before any debit is queued.
                ls_sql = ForestJson.to_sql(row, "vip_orders", "replace",
                    "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume,money_info");   //这里不指定主键,直接以卡号,支付方式做为条件
                if (!sqlcnn.ExecuteSQLTransaction(ls_sql)) throw sqlcnn.ex;
                // orderid must take billid here, before the next assignments replace billid with
                // posid plus receipt.
                row["orderid"] = row.GetString("billid");
                row["integral"] = row.GetDecimal("sum_price") * row.GetDecimal("ReturnGoods");

                row["billid"] = SYS.posid + " " + Bill.receipt;
                row["organ_code"] = SYS.Organ;
                row["code"] = row.GetString("payment") == "积分" ? row.GetString("acceptid") : row.GetString("code");

                // For '提货卡' the ledger row records the amount in paid with sum_sell set to 0. The
                // vip_bags entry is debited by money.
                if (row.GetString("payment") == "提货卡")
                {
                    row["paid"] = row.GetDecimal("sum_sell");
                    row["sum_sell"] = 0;
                    ls_sql = string.Format("update vip_bags set card_money=card_money - ({3}) where book_id='{0}' and nature='{1}' and acceptid='{2}';",
                        MySqlHelper.EscapeString(row.GetString("book_id")), MySqlHelper.EscapeString(row.GetString("nature")), MySqlHelper.EscapeString(row.GetString("acceptid")),
                        row.GetDecimal("money"));
                    sb.AppendLine(ls_sql);
                    // The vip_cards total is debited only when nature is found in "00,01,02". For
                    // example nature "01" debits money, while "05" debits 0.
                    ls_sql = string.Format("update vip_cards set card_money=card_money - ({1}) where card_id='{0}';",
                        MySqlHelper.EscapeString(row.GetString("card_id")), "00,01,02".IndexOf(row.GetString("nature")) >= 0 ? row.GetDecimal("money") : 0);
                    sb.AppendLine(ls_sql);
                    // Balance after payment. For example 100 - 30 * 1 = 70, while balance still
                    // holds 100.
                    row["card_money"] = row.GetDecimal("card_money") - row.GetDecimal("paid") * row.GetDecimal("ReturnGoods");
                }
                else if (row.GetString("payment") == "积分")
                {
                    // The points debit uses the original sum_price times ReturnGoods. Only after
                    // the statement is built is sum_price replaced with sum_sell times ReturnGoods
                    // for the account_integral row.
                    ls_sql = string.Format("update vip_cards set integral_all=ifnull(integral_all,0) - ({1}) where card_id='{0}';",
                        MySqlHelper.EscapeString(row.GetString("card_id")), row.GetDecimal("sum_price") * row.GetDecimal("ReturnGoods"));
                    row["sum_price"] = row.GetDecimal("sum_sell") * row.GetDecimal("ReturnGoods");
                    sb.AppendLine(ls_sql);
                }
            }

            // Groups by payment so each payment kind produces one multi-row statement. rows
            // re-filters list with the same key.
            var rsp = list.GroupBy(row => new Tuple<string>((row as g.xdic).GetString("payment")));
            foreach (var rss in rsp)
            { //按支付方式分,合并写
                ls_payment = rss.Key.Item1;
                var rows = list.Where(row => (row as g.xdic).GetString("payment") == ls_payment);
                switch (ls_payment)
                {
                    case "提货卡":
                        // The same statement is repeated with the table name replaced, so every
                        // ledger insert also lands in its _bak table.
                        ls_sql = ForestJson.to_sql(rows, "account_card", "replace",
                            "busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,balance,cs,statu,kd");
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_card", "account_card_bak");
                        sb.AppendLine(ls_sql);

                        // Fills account_card.book_id from vip_cards for this bill's cards,
                        // covering rows whose book_id came back empty from the left join. The _bak
                        // table gets the same update.
                        ls_sql = string.Format(@"update account_card inner join salestender on salestender.id={0} and salestender.cardid=account_card.card_id
												inner join vip_cards on vip_cards.card_id=account_card.card_id
							set account_card.book_id=vip_cards.book_id;",
                            Bill.id);
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_card", "account_card_bak");
                        sb.AppendLine(ls_sql);
                        break;

                    // Same pattern as '提货卡': a replace into account_integral and its _bak copy,
                    // then the book_id backfill.
                    case "积分":
                        ls_sql = ForestJson.to_sql(rows, "account_integral", "replace",
                            "busdate,book_id,card_id,card_face,organ,depart,orderid,billid,code,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_integral", "account_integral_bak");
                        sb.AppendLine(ls_sql);

                        ls_sql = string.Format(@"update account_integral inner join salestender on salestender.id={0} and salestender.cardid=account_integral.card_id
												inner join vip_cards on vip_cards.card_id=account_integral.card_id
							set account_integral.book_id=vip_cards.book_id;",
                    Bill.id);
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_integral", "account_integral_bak");
                        sb.AppendLine(ls_sql);
                        break;

                    case "代金券":
                        ls_sql = ForestJson.to_sql(rows, "account_coup", "replace",
                            "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_coup", "account_coup_bak");
                        sb.AppendLine(ls_sql);
                        break;

                    // '微卡券' and '折扣券' share the account_wkq table.
                    case "微卡券":
                    case "折扣券":
                        ls_sql = ForestJson.to_sql(rows, "account_wkq", "replace",
                            "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                        sb.AppendLine(ls_sql);
                        ls_sql = ls_sql.Replace("account_wkq", "account_wkq_bak");
                        sb.AppendLine(ls_sql);
                        break;
                }
            }

            // The upload thread gets the caller's connection as its start argument and works on a
            // clone of it.
            Thread t = new Thread(new ParameterizedThreadStart(obj1 =>
            {
                try
                {
                    int li1 = 0;
                    BaseConnection cn = null;
                    // When the caller does not wait, the upload waits for the local
                    // transaction. If it has failed, ab_ServerExec is false and the upload is
                    // skipped.
                    if (!ab_Wait)
                    {
                        localDone.WaitOne();
                        if (!ab_ServerExec) return;
                    }

                    cn = uf_server_connect("ServerConfig");
                    // A separate connection, opened and disposed inside the thread, so its
                    // transaction does not run on the caller's connection.
                    using (SQLDbConnection cnk = (obj1 as SQLDbConnection).Clone() as SQLDbConnection)
                    {
                        cnk.Open();
                        g.xdic dic = new g.xdic(new object[] { "Func", "付款信息", "data", list });
                        int li = 0;
                        // An OK reply runs the SQL and breaks out of the loop. Each non-OK reply
                        // sleeps 500 ms and counts up li. The sixth non-OK reply throws the
                        // server's ErrorMessage.
                        while (li1 < 5)
                        {
                            string ls_result = cn.ServiceInvoke("UpdataToCardServer", dic) as string;
                            object[] object_result = g.xjson.to_object(ls_result) as object[];
                            // An empty or unreadable reply throws at once, with no retry.
                            if (object_result == null || object_result.Length == 0) throw new Exception("数据上传失败!");
                            var dic_rs = object_result[0] as g.xdic;

                            if (dic_rs.GetString("ReturnCode") == "OK")
                            {
                                Thread.Sleep(40);
                                // 1000万一般影响不大,执行写入更安全(防止数据写入失败) 重复写入没有关系
                                // Without waiting, the caller's local batch has already run the
                                // debits, so only the status updates and deletes below run here.
                                string ls_sql = ab_Wait ? sb.ToString() : string.Empty;   //执行重复写入
                                // Builds the quoted, escaped kd list for IN clauses, for example
                                // 'k1','k2'.
                                string ls_kds = "'" + string.Join("','", list.Select(row => MySqlHelper.EscapeString((row as g.xdic).GetString("kd")))) + "'";
                                //如果去服务器写,会出现一种现象: 主动向服务器写,发生现象status:0; 由服务器写: 发生现象: status:-2


                                //服务器写入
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
									", ls_kds);
                                ls_sql += ls_sql2;

                                // A failed batch is written to logs\errsql under a tick-based file
                                // name before the exception is rethrown. Write errors on that file
                                // are ignored.
                                if (!cnk.ExecuteSQLTransaction(ls_sql))
                                {
                                    try { System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\logs\\errsql\\" + DateTime.Now.Ticks.ToString() + ".sql", ls_sql); }
                                    catch { }
                                    throw cnk.ex;
                                }
                                break;
                            }
                            else if (li < 5)
                            {
                                Thread.Sleep(500); li++; continue;
                            }
                            else
                            { throw new Exception(dic_rs.GetString("ErrorMessage")); }
                        }
                    }
                }
                catch (Exception ex1)
                {
                    // Exceptions are stored in ex and logged. Only a joined caller rethrows them.
                    ex = ex1;
                    g.xerr.save_exception(ex);    //捕获异常
                }
            }));
            t.IsBackground = true;
            t.Start(sqlcnn);
            Console.WriteLine("d0:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // Gives the thread a short head start before the caller goes on.
            Thread.Sleep(80);

            // 写销售信息
            if (ab_Wait)
            {
                Console.WriteLine("d0:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                // Waits with no timeout, so the payment does not return before the server exchange
                // ends.
                t.Join();
                if (ex != null) throw ex;

                //本地执行 status清0
                foreach (g.xdic row in list)
                {
                    if (row == null) continue;
                    row["status"] = 0;
                }

                // 修改销售信息状态为0
                sb.Length = 0;
                if (salestender != null && ab_Exec)
                {
                    // Only when the caller passed its own tender list and asked for it (ab_Exec)
                    // is that list written to salestender.
                    ls_sql = ForestJson.to_sql(salestender, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,cardType,cardid,card_face,acceptid,card_money,organ,billid");
                    sb.AppendLine(ls_sql);
                }
                Console.WriteLine("d1:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }
            else
            {
                // Without waiting, the local batch keeps the debits and gets the vip_orders status
                // updates added. The thread later runs only its status updates and deletes.
                ls_result = "'" + string.Join("','", list.Select(row => MySqlHelper.EscapeString((row as g.xdic).GetString("kd")))) + "'";
                e = string.Format(
                    @"update vip_orders inner join account_card on account_card.kd in ({0}) and vip_orders.billid=account_card.orderid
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

            if (e != string.Empty)
            {
                sb.AppendLine(e);
                Console.WriteLine("d1:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            }

            // Runs whatever is left in one transaction on the caller's connection.
            if (sb.Length > 10)
            {
                try
                { sqlcnn.ExecuteTransaction(sb.ToString()); }
                catch (Exception ex1)
                {
                    g.xerr.save_exception(ex1);
                    // Clearing ab_ServerExec here tells a not-yet-started upload thread to skip.
                    // The upload thread waits for this point before checking it.
                    ab_ServerExec = false;
                    localDone.Set();
                    throw;
                }
            }
            // Also set on the waiting path, where the thread has already finished and no longer
            // reads it.
            localDone.Set();
            sb.Length = 0;

            Console.WriteLine("e:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

            Console.WriteLine("f:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // Returns 1 on every path that does not throw. Upload failures without ab_Wait are
            // only logged.
            return 1;
        }
        /// <summary>
        /// Handles a scanned code for the current bill. Results go back by writing into dic
        /// (ScanItems, the item fields, salesitems), and the method returns null on every path.
        /// </summary>
        public async Task<object> uf_scanBarcode(SQLDbConnection sqlcnn, g.xdic dic, bool ab_choose = true)
        {
            string ls_sql = string.Empty;
            string ls_scan_no = string.Empty;
            string ls_receipt = string.Empty;
            string ls_info = string.Empty;
            int li_rc = 0;
            int li_line_no = 0;
            List<g.xdic> salesitems = null;
            sqlcnn = sqlcnn ?? sqlca;

            g.xdic dicResult = new g.xdic();

            if (Bill.id <= 0) throw new Exception("获取收银小票信息失败!");
            // Cleared on each scan. This method does not set it anywhere else.
            IsHjtm = false;
            ls_receipt = ForestJson.GetItem(dic, "receipt");
            ls_scan_no = ForestJson.GetItem(dic, "barcode");
            Decimal ld_amount = dic.GetDecimal("amount");

            ls_info = ls_scan_no.Trim();
            li_line_no = Bill.lastrow;
            // 返回流水行的信息 
            Bill.barcode = ls_scan_no;
            // A missing, zero or negative amount counts as one unit.
            if (ld_amount <= 0) ld_amount = 1;

            // A 13-character code with this prefix is a fresh-goods discount code. Its last two
            // characters become iCommand for uf_itemdiscount, which applies the discount to the
            // bill's last row.
            if (ls_scan_no.Length == 13 && ls_scan_no.StartsWith("Z000000032"))
            {//这个条码是生鲜独立出来的折扣条码。
                iCommand = g.xapi.right(ls_scan_no, 2);
                CurrentProcessName = "生鲜自主打折";
                try
                {
                    // int.Parse throws when receipt is not numeric. CurrentProcessName is reset
                    // whether the discount succeeds or not.
                    li_rc = this.uf_itemdiscount(int.Parse(ls_receipt), li_line_no);
                }
                finally
                {
                    CurrentProcessName = "";
                }

                // Reloads the bill items, with '更正' rows first. Unit prices are round(sum_sell /
                // amount, 2), for example 10.00 / 3 gives 3.33.
                ls_sql = string.Format(
                    @"select 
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
					order by (case when s.type='更正' then 0 else 1 end),s.line_no asc", int.Parse(ls_receipt));
                salesitems = sqlcnn.GetSQLJSon(ls_sql);
            }
            else
            {
                object obj; List<g.xdic> li_rows;
                // 检索条码信息
                try { obj = await uf_scanBarcode(sqlcnn, ls_scan_no, ld_amount, ab_choose); }
                catch (WarningException tx) { if (tx.Message == "用户取消") return null; else throw; }
                catch { throw; }
                // li_rc is still 0 on this path, so a scanned text of "cancel" returns null.
                if (li_rc == 0 && ls_scan_no == "cancel") return null;

                li_rows = obj as List<g.xdic>;
                if (li_rows == null || li_rows.Count <= 0) throw new Exception("无效的商品资料:" + ls_scan_no);
                dicResult = new g.xdic();
                // The first matching row is the base of the result fields.
                foreach (var kv in li_rows[0]) dicResult[kv.Key] = kv.Value;

                // ls_sql is still empty on this path.
                dic["sql"] = ls_sql;
                // With no receipt given, the bill id padded to 8 digits is used, for example 42
                // becomes "00000042".
                if (ls_receipt == string.Empty) ls_receipt = Bill.id.ToString().PadLeft(8, '0');
                // ls_receipt is never empty here, so only the numeric check decides whether
                // ScanItems is filtered to this bill's id.
                if (ls_receipt != string.Empty && g.xapi.IsNumber(ls_receipt))
                {
                    dic["ScanItems"] = li_rows.FindAll(row => row.GetInt32("id") == int.Parse(ls_receipt));
                }
                else
                {
                    dic["ScanItems"] = li_rows;
                }

                if (dic.GetString("postype") != string.Empty)
                {
                    // When postype is given, all matching rows are summed into one result. For
                    // example amounts 2 and 1 with sum_sell 10 and 5 give sale_price 15 / 3 =
                    // 5.00. A zero total amount makes the decimal division throw
                    // DivideByZeroException.
                    dicResult["amount"] = li_rows.Sum(row => row.GetDecimal("amount"));
                    dicResult["sum_sell"] = li_rows.Sum(row => row.GetDecimal("sum_sell"));
                    dicResult["sale_price"] = Math.Round(dicResult.GetDecimal("sum_sell") / dicResult.GetDecimal("amount"), 2);
                    dicResult["discount"] = li_rows.Sum(row => row.GetDecimal("discount"));
                    dicResult["selltype"] = li_rows.Max(row => row.GetInt32("selltype"));
                    // Bill totals are returned alongside the item so the caller can refresh its
                    // display.
                    dicResult["pay_sum"] = Bill.pay_sum;
                    dicResult["total"] = Bill.total;
                    dicResult["pay_total"] = Bill.pay_total;
                    foreach (var row in dicResult)
                    {
                        dic[row.Key] = row.Value;
                    }
                }
            }

            // Only the discount-code path sets salesitems.
            if (salesitems != null) dic["salesitems"] = salesitems;
            return null;
        }
    }
}
