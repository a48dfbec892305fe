/*
 * Handles three point-of-sale keys: switching a bill into or out of return mode, listing items
 * eligible for coupon return, and suspending or resuming bills. ue_key_returngoods has two paths.
 * It either toggles an existing return bill back to sale, or takes an 8- or 16-digit receipt code,
 * merges the original receipt rows from the local sell_waste_bak table with rows from a server
 * lookup, and lets the user pick one receipt. It then builds SQL that copies that receipt's item
 * lines and stored-value tender lines into the current bill as returns, and runs it in the same
 * transaction that flags the bill as a return. ue_key_suspend resumes a suspended bill when
 * Bill.id is 0, otherwise suspends the current one within a configured limit, and logs either
 * action to sell_waste_day and sell_waste_bak. The handlers share the Bill state and the sqlca
 * connection of the partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Jalmevik.Ava;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {





        /// <summary>
        /// Returns 1 when the bill ends in return mode or is toggled back to sale mode, and 0 when
        /// any check stops it. Bill.ReturnGoods is -1 in return mode and 1 after toggling back.
        /// Every successful path finishes at EXIT, which reloads line count and totals from
        /// salesitems.
        /// </summary>
        public async Task<int> ue_key_returngoods()
        {
            //退货状态，会收集参数
            //录入小票号原单退货

            decimal ld_card_money;
            int li_rc = 0;
            string ls_sql = string.Empty, ls_str = string.Empty;
            string ls_startdate = string.Empty;
            string ls_enddate = string.Empty;
            string ls_selldate = string.Empty;
            string ls_receipt = string.Empty;
            string ls_roomid = string.Empty;
            string ls_result = string.Empty;

            g.xdic dic=null;


            string ls_mode = "local";
            string ls_posid = string.Empty;



            int  li_line_no = 1;
            List<g.xdic> list = null;

            StringBuilder sb = new StringBuilder();


            g.xdic rs = new g.xdic();

            bool ib_choose = false;

            // ld_card_money receives the stored-value balance of each copied card tender; it is 0
            // until a tender is processed.
            ld_card_money = 0;

            // Bills whose roomid marks them as income or expense entries cannot be switched to
            // return mode.
            ls_str = string.Format("select 1 from sales where id={0} and roomid in ('费用收入','费用支出');", Bill.id);
            if (Bill.id > 0 && sqlca.Exists(ls_str))
            {
                uf_errorwait("当前状态不允许退货!");
                return 0;
            }

             // Bills that contain any of these special item codes are refused with the same
             // message as the roomid check above.
             ls_str = string.Format("select 1 from salesitems where id={0} and code in ('26666666','29999999','28888888','27777777')", Bill.id);
            if (Bill.id > 0 && sqlca.Exists(ls_str))
            {
                uf_errorwait("当前状态不允许退货!");
                return 0;
            }

            // For this one corpid value, only receipt-based returns are allowed, so a bill that
            // already has lines is refused.
            if (Bill.lastrow > 0 && SYS.corpid =="502179" )
            {
                uf_errorwait("当前客户仅支持小票退货!");
                return 0;

            }



            // With no lines entered and no receipt code typed (fewer than 8 characters), the
            // receipt code is asked for in the w_invoice dialog and then parsed below like typed
            // input.
            if (Bill.lastrow <= 0)
            {

                
                if (iCommand.Length<8 )
                {

                    g.xdic rx = await iw_parent.ShowDialog<w_invoice>(0, 0, 0);
                    if (rx ==null )
                        return 0;
                    
                    iCommand = rx.GetString("txtInfo");
                    ib_choose = true;

                }

            }
            else if (Bill.id > 0 && Bill.lastrow > 0 && Bill.ReturnGoods == -1)
            {
                ls_sql = "update sales set returngoods = 1,roomid='' where id=" + Bill.id.ToString() + ";";
                ls_sql = ls_sql + "update salesitems set type='单品销售' where id = " + Bill.id.ToString() + " and type in ('退货');";

                try
                {
                    sqlca.ExecuteTransaction(ls_sql);
                    Bill.pay_total = Math.Round(Bill.pay_total, 2);
                }
                catch (Exception ex)
                {
                    uf_errorwait(ex);
                    return 0;
                }
                
                Bill.ReturnGoods = 1;
                uf_errornowait("当前已切换到销售状态!");
                // Jumps straight to the total reload at EXIT.
                goto EXIT;

            }
            

            // Only all-numeric codes of 8 or 16 characters take the receipt path; anything else
            // falls to the plain return toggle in the else branch.
            if ( (iCommand.Length == 16 || iCommand.Length == 8 ) &&  base_function.IsNumber(iCommand))//扫码 录入的条码小票号 ，需要验证收银小票与会员信息
            {
               
                // An 8-digit code is a bare receipt number, searched from one month before today
                // up to today.
                if (iCommand.Length == 8)
                {
                    ls_receipt = iCommand;
                    ls_selldate = DateTime.Today.ToString("yyyy-MM-dd");
                    ls_startdate = DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd");
                    ls_enddate = DateTime.Today.ToString("yyyy-MM-dd");
                }
                else
                {
                    // A 16-digit code is an 8-digit yyyyMMdd date followed by the 8-digit receipt
                    // number, and the search is limited to that single day.
                    ls_selldate = iCommand.Substring(0, 4) + "-" + iCommand.Substring(4, 2) + "-" + iCommand.Substring(6, 2);
                    ls_startdate = ls_selldate;
                    ls_enddate = ls_selldate;

                    if (!base_function.IsDate(ls_selldate))
                    {
                        uf_errorwait("无效输入！");
                        return 0;
                    }
                    ls_receipt = iCommand.Substring(8, 8);
                    if ((!base_function.IsNumber(ls_receipt)) || ls_receipt.IndexOf(".") >= 0)
                    {
                        uf_errorwait("无效输入！");
                        return 0;
                    }
                }

                // A fresh bill must be created first, because the copied lines are written under
                // Bill.id; it must still be empty afterwards.
                li_rc = uf_initial_bill();

                if (li_rc != 1)
                {
                    uf_errorwait("生成票据失败！");
                    return 0;
                }

                if (Bill.lastrow > 0)
                {
                    uf_errorwait("已录入商品,不允许进行本项操作!");
                    return 0;
                }
                //
                ls_sql = $@"select 
						sell_waste_bak.*,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.sort,
						commodity.provider
					from sell_waste_bak,commodity
					where sell_waste_bak.receipt='{ls_receipt}' 
						and sell_waste_bak.selldate>='{ls_startdate}' and sell_waste_bak.selldate<date_add('{ls_enddate}',interval 1 day)
						and sell_waste_bak.type not in ('作废','删除') 
						and sell_waste_bak.type<>'退货'
						and commodity.code=sell_waste_bak.code";

                list = sqlca.GetSQLJSon(ls_sql);
                
                {

                    #region  异步线程执行 ，提升体验


                    // The server lookup runs on a background thread while this thread waits on
                    // signal. Access to list after the wait is guarded by the lock and the
                    // lb_timeout flag.
                    AutoResetEvent signal = new AutoResetEvent(false);
                    bool lb_timeout = false;

                    new Thread(() =>
                    {

                        Thread.CurrentThread.IsBackground = true;

                        try
                        {

                                
                                BaseConnection conn = uf_server_connect("ServerConfig");
               

                                dic= new g.xdic
                                {
                                    { "selldate", ls_selldate },
                                    { "startdate", ls_startdate },
                                    { "enddate", ls_enddate },
                                    { "receipt", ls_receipt },
                                    { "organ", SYS.Organ }
                                };

                            // The thread merges nothing when the server reply is not "OK"; the
                            // local rows are then used alone.
                            var ls_reply = conn.GetReceiptList(dic);
                            var rsx = g.xjson.to_object(ls_reply) as g.xdic;
                            if (rsx.GetString("ReturnCode") != "OK")
                                  return;

                            
                            var rowsNew = (rsx["Result"]as object[] ).Cast<g.xdic>().ToList();

                            lock (signal)
                            {
                            if (lb_timeout)
                                  return;
                            // When nothing was found locally, the server rows become the whole
                            // list.
                            if (list is null || list.Count<=0  )
                            {
                                    list = rowsNew;
                            }
                            else
                            {

                               // The kd value serves as the row key, so only server rows whose kd
                               // is not already present are appended. For example, local kds {a,
                               // b} and server kds {b, c} add only c.
                               var existingKds = list.Select(row => row.GetString("kd"));

                               var toAdd = rowsNew.FindAll(row => !existingKds.Contains(row.GetString("kd")));

                              if (toAdd is not null && toAdd.Count > 0 )
                                    list.AddRange(toAdd );

                            }
                            }



                        }
                        catch (Exception ex)
                        {
                            uf_errornowait(ex.Message);
                        }
                        finally
                        {
                            if (signal != null)
                            {
                                // Set is wrapped because the waiting side may already have given
                                // up.
                                try { signal.Set(); } catch { }
                            }
                        }

                    }).Start();

                    // Waits at most 8 seconds for the server lookup. On timeout a result that
                    // arrives later is not merged into list.
                    if (!signal.WaitOne(8000))
                        lock (signal) lb_timeout = true;

                    #endregion




                }


                // This reports the case where neither source returned a row, including when the
                // server reply came too late.
                if (list is null || list.Count <= 0)
                {

                    uf_errornowait("未找到对应的小票号!"); 
                    return 0;
                }



                   // Rows are grouped by posid plus receipt, since the same receipt number can
                   // occur on different tills; each group becomes one row offered in the chooser.
                   var groups = list.GroupBy (row=> new Tuple<string ,string >( row.GetString("posid"), row.GetString("receipt") ));


                var rss = new List<g.xdic>();

                foreach (var group in groups)
                {

                    var rl = new g.xdic();
                    rl["posid"] = group.Key.Item1;
                    rl["receipt"] = group.Key.Item2;
                    rl["id"] = group.Key.Item2;


                    rl["Suspend"] = 9;

                    // Max over the whole list, with an empty string for rows outside the group,
                    // yields the group's non-empty cardid if it has one, because an empty string
                    // sorts below any other string.
                    rl["cardid"] = list.Max(row => (row.GetString("posid") == group.Key.Item1 && row.GetString("receipt") == group.Key.Item2) ? row.GetString("cardid") : "");
                    rl["card_face"] = list.Max(row => (row.GetString("posid") == group.Key.Item1 && row.GetString("receipt") == group.Key.Item2) ? row.GetString("card_face") : "");
                    // Min with a far-future placeholder for other rows yields the earliest
                    // selldate within the group.
                    rl["selldate"] = list.Min(row => (row.GetString("posid") == group.Key.Item1 && row.GetString("receipt") == group.Key.Item2) ? row.GetDateTime("selldate") : new DateTime (2099,12,31 ));

                    // The total sums sum_sell of sale, return and correction rows only, found by
                    // substring search in the comma-separated type list; payment rows add nothing.
                    rl["total"] = list.Sum(row => (row.GetString("posid") == group.Key.Item1 && row.GetString("receipt") == group.Key.Item2 && ("单品销售,退货,更正".IndexOf(row.GetString("type")) >=0) ) ? row.GetDecimal("sum_sell") : 0);

                    // Receipts whose item total comes to zero are not offered for choice.
                    if (rl.GetDecimal("total") != 0)
                        rss.Add(rl);
                }


                // Returns 0 without a message when every receipt totals zero.
                if (rss.Count <= 0)
                    return 0;



                IIIDialog dlg = new SSPOS.w_receipt_choose(rss);

                rs = await iw_parent.ShowDialog(dlg);

                if (rs == null)
                    return 0;



                // Bill.oldReceipt keeps the chosen summary row. It later supplies cardid and
                // card_face, and the background order lookup adds debittype, payment and trade_no
                // to it.
                Bill.oldReceipt = rs;

                 // rows is a lazy query and is enumerated twice: first by the loop that edits the
                 // rows, then by to_sql. The second pass still matches because the new type value
                 // is one of the accepted types.
                 var rows = list.Where(row => row.GetString("posid") == rs.GetString("posid") && row.GetString("receipt") == rs.GetString("receipt")
                 && ("单品销售,退货,更正".IndexOf(row.GetString("type")) >= 0));

            

                    //销售明细
                    li_line_no = 1;
                    
                    // Payment rows of the chosen receipt, kept apart for the stored-value tender
                    // copy below.
                    var salestender = list.Where(row => row.GetString("posid") == rs.GetString("posid") && row.GetString("receipt") == rs.GetString("receipt") && row.GetString("type") == "付款");

                    foreach (var item in rows)
                    {
                        // Each original line is renumbered from 1 under the new bill id and marked
                        // as a return dated now.
                        item["id"] = Bill.id;
                        item["line_no"] = li_line_no;

                        item["selldate"] = DateTime.Now;
                        item["sum_price"] = item["sum_sell"];
                        // The unit price is derived from the line total; for example, sum_sell 10
                        // and amount 3 give 3.33.
                        item["sell_price"] = Math.Round(item.GetDecimal("sum_sell") / item.GetDecimal("amount"), 2);
                        item["pay_info"] = "";
                        item["type"] = "退货";
                        item["sale_price"] = item["sell_price"];

                        li_line_no++;
                    }


                    ls_sql = ForestJson.to_sql(rows, "salesitems", "", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,barcode,uncode,seller,pay_info");

                    sb.AppendLine(ls_sql);


                    li_line_no = 1;

                //储值卡钱包 判断


                var pss = salestender.Where(row=> (row.GetString("payment") =="提货卡" && row.GetString("region")== "05"  && row.GetDecimal ("sum_sell") >0  &&  row.GetString("cardid") != string.Empty ));

                foreach (var ps in pss)
                {
                        if (ps is null)
                            continue;

                        // For each tender, a background thread fetches the card's vip records from
                        // the server and replaces them in the local database on a cloned
                        // connection. It sets lb_done only when vip_bags arrived, and ld_bag_money
                        // holds the sum of their nature "05" balances.
                        AutoResetEvent signal = new AutoResetEvent(false);
                        decimal ld_bag_money = 0;
                        bool lb_done = false;
                        new Thread(() =>
                        {
                            Thread.CurrentThread.IsBackground = true;

                            try
                            {
                                /*----服务器端方案服务器的会员卡方案----*/
                                using (var conn = uf_server_connect("ServerConfig"))
                                {
                                    var sbb = new StringBuilder();
                                    string ls_sqlx;
                                    var parama = new g.xdic
                                {
                                    { "PayType", "储值卡"},
                                    { "item", "cardlist不用会员卡方案"},
                                    { "card_id", ps.GetString("cardid") },
                                    { "nature", "00,01,02"}
                                };

                                    var ls_reply = conn.GetCardMoney(g.xjson.to_string(parama));


                                    parama = g.xjson.to_object(ls_reply) as g.xdic;

                                    if (parama is not null)
                                    {
                                        if (parama["vip_cards"] is not null)
                                        {
                                            ls_sqlx = ForestJson.to_sql(parama["vip_cards"], "vip_cards", "replace", "", "authcode");
                                            sbb.AppendLine(ls_sqlx);
                                        }

                                        if (parama["vip_customers"] is not null)
                                        {
                                            ls_sqlx = ForestJson.to_sql(parama["vip_customers"], "vip_customers", "replace", "", "mobile1");
                                            sbb.AppendLine(ls_sqlx);
                                        }

                                        if (parama["vip_bags"] is not null)
                                        {
                                            ls_sqlx = ForestJson.to_sql(parama["vip_bags"], "vip_bags", "replace");
                                            sbb.AppendLine(ls_sqlx);
                                            //储值卡金额处理
                                            ld_bag_money = (parama["vip_bags"] as object[]).Sum(row => (row as g.xdic).GetString("nature") == "05" ? (row as g.xdic).GetDecimal("card_money") : 0);
                                            lb_done = true;

                                        }

                                        // Writes only when at least one replace statement was
                                        // built.
                                        if (sbb.Length > 10)
                                        {
                                            using (var conn1 = sqlca.Clone() as SQLDbConnection )
                                            {
                                                conn1.Open();
                                                conn1.ExecuteSQLTransaction(sbb.ToString());
                                            }
                                        }

                                    }

                                }
                            }
                            catch (Exception ex)
                            {
                                g.xerr.save_exception(ex);

                            }
                            finally
                            {
                                if (signal != null)
                                {
                                    try { signal.Set(); } catch { }
                                }
                            }
                        }).Start();

                        //等待待
                        if (!signal.WaitOne(2 * 1000) || !lb_done)
                        {
                            
                            ls_sql = $@"select sum(vip_bags.card_money) from vip_bags inner join vip_cards on vip_cards.card_id='{uf_sqlstr(ps.GetString("cardid")) }' and vip_cards.book_id=vip_bags.book_id
							where vip_bags.nature='05'";

                            ld_card_money = sqlca.GetDecimal(ls_sql) ;
                        }
                        else
                            ld_card_money = ld_bag_money;


                        
                        // The handle is closed right after the wait. A thread that finishes late
                        // has its Set call caught and ignored by the try block in its finally.
                        signal.Close();
                        signal = null;
                    
                        // The tender row is rewritten as a payment line of the current bill,
                        // numbered from 1 separately from the item lines, with status -1 and the
                        // card balance found above.
                        ps["id"] = Bill.id;
                        ps["line_no"] = li_line_no;

                        ps["selldate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") ;

                        ps["sum_price"] = 0;
                        ps["cardtype"] = ps["region"];

                        ps["organ"] = SYS.Organ;
                        ps["status"] = -1;

                        ps["acceptid"] = "";
                        ps["card_money"] = ld_card_money;


                        ls_sql = ForestJson.to_sql(ps, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,discount,cardtype,cardid,card_face,acceptid,card_money,organ,billid,status");

                        sb.AppendLine(ls_sql);      //添加SQL ,插入付款表

                        li_line_no++;          //行递增
                   }



               

                //更新小票会员信息   销售信息

                ls_sql = $"update sales set roomid='{uf_sqlstr(ls_receipt)}',cardid='{uf_sqlstr(Bill.oldReceipt.GetString("cardid"))}',card_face='{uf_sqlstr(Bill.oldReceipt.GetString("card_face"))}' where id={Bill.receipt};";

                sb.AppendLine(ls_sql);



                // When the current bill has no member yet, it adopts the original receipt's card,
                // and cardtype is taken from vip_cards in the same statement.
                if ( Bill.vip == string.Empty && Bill.oldReceipt.GetString ("cardid") != string.Empty   )
                {
                    ls_sql = $@"update sales inner join vip_cards on vip_cards.card_id='{uf_sqlstr(Bill.oldReceipt.GetString("cardid")) }'
						set sales.cardtype=vip_cards.vip_type where sales.id={Bill.receipt};";
                    sb.AppendLine(ls_sql);
                    Bill.vip = Bill.oldReceipt.GetString("cardid");
                }

                ls_sql = $"update sales_bak set roomid='{uf_sqlstr(ls_receipt)}' where id={Bill.receipt};";
                sb.AppendLine(ls_sql);

                // This SQL is not run here; ls_sql carries it down to the return-flag statements,
                // which are appended and run with it in one transaction.
                ls_sql = sb.ToString();




                 /*异步 处理  付款信息更改 */

                         new Thread(() =>
                            {
                            Thread.CurrentThread.IsBackground = true;

                                try
                                {
                                    BaseConnection conn = uf_server_connect("ServerConfig");

                                    // dic and rs are the captured method locals, so both are
                                    // replaced on this thread.
                                    dic = rs;

                                    ls_result = conn.GetVipOrderInfo(dic);
                                    rs = g.xjson.to_object(ls_result) as g.xdic;

                                    if (rs.GetString("ReturnCode") != "OK")
                                        return;

                                    var orderlist=( rs["Result"] as object[]).Cast<g.xdic>().ToList();
                                    if (orderlist is null || orderlist.Count <= 0)
                                        return;



                                    ls_result = orderlist.FirstOrDefault()?.GetString("proresult");


                                    if(ls_result==string.Empty )
                                    {
                                        //从会员平台获取不到 查询第三方订单
                                        var conn1 = sqlca.Clone() as SQLDbConnection;
                                        conn1.Open();

                                        var ls_sqlv = $@"select * from vip_orders where busdate>='{dic.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss")}' and busdate<=date_add('{dic.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss")}',interval 1 day) and receipt='{ uf_sqlstr(dic.GetString("receipt")) }' and posid='{uf_sqlstr(dic.GetString("posid")) }' ";

                                        orderlist = conn1.GetSQLJSon(ls_sqlv);
                                        ls_result = orderlist.FirstOrDefault()?.GetString("proresult");



                                    }



                                    var pr = g.xjson.to_object(ls_result) as g.xdic;
                                    if (pr is not null)
                                    {

                                        // trade_no is used when the order result has no order_sn.
                                        String ls_order_sn = pr.GetString("order_sn");
                                        if (ls_order_sn == string.Empty)
                                            ls_order_sn = pr.GetString("trade_no");

                                        //方案 对接渠道 处理
                                        dic = orderlist.FirstOrDefault();

                                        Bill.oldReceipt["debittype"] = dic.GetString("debittype");
                                        Bill.oldReceipt["payment"] = dic.GetString("payment");
                                        Bill.oldReceipt["trade_no"] = ls_order_sn;

                                    }
                                }
                                catch (Exception ex)
                                {
                                    g.xerr.save_exception (ex);
                                }
                               

                            }).Start();








            }
            else
            {

                // The plain return toggle needs an existing bill with a positive total.
                if (Bill.id <= 0)
                    return 0;

                if ( Bill.total <= 0)
                {
                    uf_errorwait("未录入商品或商品总金额为0,不允许退货!");
                    return 0;

                }


            }








            // Both paths stop here once payment has started, before any SQL is executed.
            if (Bill.paid > 0)
            {

                uf_errorwait("已进入付款状态,不允许更改销售状态!");
                return 0;
            }



            // The entered lines must pass uf_salesitems_verify, whose message is shown in Errmsg.
            li_rc = uf_salesitems_verify();

            if (li_rc != 1)
            {
                uf_errorwait(Errmsg);
                return 0;
            }

            ls_str = string.Format("select 1 from salestender where id={0}", Bill.id);

            if (sqlca.Exists(ls_str))
            {
                uf_errorwait("已进入付款状态,不允许执行此项操作!");

                return 0;
            }

              // Member recharge and card-issue bills cannot become returns, whether they are
              // marked by roomid or by their item codes.
              ls_str = string.Format("select 1 from sales where id={0} and roomid in ('会员充值','会员办卡')", Bill.id);

            if (sqlca.Exists(ls_str))
            {
                uf_errorwait("会员充值状态不允许退货!");
                return 0;
            }

              ls_str = string.Format("select 1 from salesitems where id={0} and code in ('26666666','27777777','28888888')", Bill.id);
            if (sqlca.Exists(ls_str))
            {
                uf_errorwait("会员充值状态不允许退货!");
                return 0;
            }




            // Appended to any SQL built on the receipt path, so the copied lines, tenders and
            // return flag commit or fail together.
            ls_sql += "update sales set returngoods = -1 where id=" + Bill.id.ToString() + ";";
            // Every line except corrections, voids and deletions becomes a return line.
            ls_sql += "update salesitems set type='退货' where id = " + Bill.id.ToString() + " and type not in ('更正','作废','删除');";


            //非交易退货 没有小票号

            if (Bill.oldReceipt != null)
            {
                ls_sql += $"update sales set roomid='{uf_sqlstr(Bill.oldReceipt.GetString("receipt"))}' where id={Bill.id};";

            }


            try
            {
                sqlca.ExecuteTransaction(ls_sql);

                Bill.pay_total = Math.Round(Bill.pay_total, 2);
            }
            catch (Exception ex)
            {
                uf_errorwait(ex);
                return 0;
            }
         

            Bill.ReturnGoods = -1;

        // Reloads the highest line_no and the total from the stored lines, so the in-memory bill
        // matches what the transaction wrote; pay_total is set equal to the total.
        EXIT:

            ls_sql = "select max(line_no),sum(sum_sell) from salesitems where id=" + Bill.receipt;

            using (IDataReader dr = sqlca.GetTableReader(ls_sql))
            {
                if (dr.Read())
                {
                    Bill.lastrow = dr.IsDBNull(0) ? 0 : dr.GetInt32(0);
                    Bill.total = dr.IsDBNull(0) ? 0 : dr.GetDecimal(1);
                    Bill.pay_total = Bill.total;
                }
            }

            // The bill is put in state 4, and the bill display is refreshed.
            Bill.state = 4;
            uf_reload_billinfo();

            return 1;

        }





        /// <summary>
        /// Returns 0 when there is no bill or uf_cardfq yields a null or empty list, showing a
        /// message in the latter case, and otherwise passes the list to uf_showfq and returns 1.
        /// </summary>
        public async Task<int> ue_key_showfq()
        {

            if (Bill.id <= 0) return 0;

            

            List<g.xdic> sf = uf_cardfq(sqlca,Bill );
            

            if (sf == null)  {   uf_errornowait("无商品可参与返券!"); return 0; }
            if (sf.Count == 0) { uf_errornowait("无商品可参与返券!"); return 0; }
            


            uf_showfq(sf);
            
            return 1;

        }





        public async Task<int> uf_showfq(List<g.xdic> sf)
        {
            string ls_sql = string.Empty;
            int li_rc = 0;



            ls_sql = $" and salesitems.id={Bill.id} ";


            return li_rc;
            
        }



        /// <summary>
        /// When Bill.id is 0, resumes a suspended bill for this till; otherwise suspends the
        /// current bill and starts a new one. Either way the action is logged with a fresh kd and
        /// the suspend list is refreshed. Database errors while resuming or logging are saved and
        /// rethrown, not returned as 0.
        /// </summary>
        public async Task<int> ue_key_suspend()
        {
            string ls_sql = string.Empty;
            int li_row = 0;
            int li_setup = 0;

            long li_id = 0;
            string ls_value = string.Empty;
            string ls_type = string.Empty;
            string ls_receipt = string.Empty;

            if (Bill.id == 0)//提取
            {
                // One query returns both the number of suspended bills on this till and the
                // highest id, so a single suspended bill can be resumed without a dialog.
                ls_sql = $"select count(*) as rowx,max(id) as id from sales where suspend=1 and posid='{SYS.posid}'";

                System.Diagnostics.Trace.WriteLine(ls_sql);

                using (IDataReader dr = sqlca.GetTableReader(ls_sql))
                {
                    if (dr.Read())
                    {
                        li_row = dr.IsDBNull(0) ? 0 : (int)dr.GetInt64(0);
                        li_id = dr.IsDBNull(1) ? 0 : (int)dr.GetInt32(1);
                    }
                }

                if (li_row == 0)
                    return 0;

                iw_parent?.ResetSurface();

                // With exactly one suspended bill, it is loaded directly, its member card is
                // restored, and the rule-based cut amount is recomputed into Bill.rulecut and
                // sum_ms.
                if (li_row == 1)//直接获取
                {
                    Bill.id = li_id;

                  //会员会有变化  原有的会员顺延一下

                ls_sql = $"select cardid,card_face,cardtype from sales where id={Bill.id}";
                var rs = sqlca.GetSQLJSon(ls_sql).FirstOrDefault();

                    Bill.vip = rs.GetString("cardid");
                    Bill.card_face = rs.GetString("card_face");
                    Bill.vip_type = rs.GetString("cardtype");
                    var ld_cut_money = uf_calculate_ms(null);
                    Bill.rulecut = ld_cut_money;
                    Bill.CurrentInfo["sum_ms"] = ld_cut_money;


                     uf_reload_billinfo(li_id);
                 

                }
                else //选取
                {

                    // Each suspended bill is listed with its item count, quantity and net amount.
                    // The net amount applies the bill discount percentage, treated as 100 when
                    // null, zero or above 100, and then subtracts the rebate. For example, items
                    // totalling 200 with discount 90 and rebate 5 give 175.
                    ls_sql=$@"SELECT 
	   sales.id,
	   SALES.Suspend,   
        SALES.SELLDATE,   
        SALES.RECEIPT,
		count(distinct salesitems.code) as nums,
		sum(salesitems.amount) as amount,
	    round(SUM(salesitems.SUM_SELL) * (case when ifnull(sales.discount,100)<=0 or ifnull(sales.discount,100)>100 then 1.00 else ifnull(sales.discount,100) * 0.01 end)  -  sales.rebate,2) AS sum_sell
    FROM SALES left join salesitems on salesitems.id=sales.id
	WHERE SALES.Suspend = 1 and sales.posid='{SYS.posid}'
	group by 
		sales.id,
		sales.suspend,
		sales.selldate,
		sales.receipt,
		sales.discount,
		sales.rebate
	ORDER BY SALES.id desc";

                    var list = sqlca.GetSQLJSon(ls_sql);

                    IIIDialog dlg = new SSPOS.w_receipt_choose(list);
                    var result = await iw_parent.ShowDialog(dlg, 650, 480);

                    if (result == null)
                        return 0;

                    // The member card is not reloaded on this path; only the cut amount is
                    // recomputed before the bill is reloaded.
                    Bill.id =result .GetLong ("id");

                    var ld_cut_money = uf_calculate_ms(null);
                    Bill.rulecut = ld_cut_money;
                    Bill.CurrentInfo["sum_ms"] = ld_cut_money;


                   uf_reload_billinfo(Bill.id);
                   

                }

                // Clears the suspend flag so the resumed bill no longer counts toward the limit or
                // appears in the list.
                ls_sql = $"update sales set sales.suspend=0 where id={Bill.id.ToString()}";

                try
                {
                    sqlca.ExecuteTransaction(ls_sql);
                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(ex);

                    throw ex;
                }

                ls_type = "解除挂帐";
                ls_receipt = Bill.receipt;
            }
            else
            {
                ls_sql = $"select count(*) from sales where suspend=1 and posid='{SYS.posid}'";
                li_row = sqlca.GetInt32(ls_sql);


                // The suspend limit comes from the till setup. A non-numeric value or a value of 0
                // or less means no limit; for example, a limit of 3 with 3 bills already suspended
                // refuses a fourth.
                ls_value = iw_parent.SYS.posetup["suspend_amou"];

                if (base_function.IsNumber(ls_value))
                {
                    li_setup = int.Parse(ls_value);

                    if (li_setup > 0 && li_row >= li_setup)
                    {
                        uf_errorwait("系统最大允许挂单" + ls_value + "笔,请处理后继续！");
                        return 0;
                    }
                }



                ls_sql = $"update sales set sales.suspend=1 where id={Bill.id.ToString()}";

                try
                {
                    sqlca.ExecuteTransaction(ls_sql);
                }
                catch (Exception ex)
                {
                    uf_errorwait(ex);
                    return 0;
                }

                // The receipt number is saved before Bill is replaced by a new empty bill_status.
                ls_receipt = Bill.receipt;


                iw_parent.ResetSurface();
                Bill = new bill_status();
               
                ls_type = "交易挂帐";
            }



            // Builds the log row. type is always the suspend text and payment carries ls_type,
            // which tells resume from suspend; receid is copied into the card and barcode fields.
            var data = new g.xdic();

            data["corpid"] = SYS.corpid;
            data["selldate"] = DateTime.Now;
            data["posid"] = SYS.posid;




            
            data["receipt"] = ls_receipt;


            data["receid"] = SYS.receid;
            data["type"] = "交易挂帐";
            data["payment"] = ls_type;
            data["kd"] = Guid.NewGuid().ToString();

            data["selltime"] = data["selldate"];
            data["card_face"] = SYS.receid;
            data["cardid"] = SYS.receid;
            data["barcode"] = SYS.receid;
            data["region"] = SYS.receid;





            /*销售日志记录*/

            ls_sql = ForestJson.to_sql(data, "sell_waste_day", "", "corpid,selldate,posid,receipt,receid,type,payment,cardid,card_face,barcode,region,kd,selltime");
            // The same row is inserted into sell_waste_day and written with replace into
            // sell_waste_bak, and both statements run in one transaction.
            ls_sql += ForestJson.to_sql(data, "sell_waste_bak", "replace", "corpid,selldate,posid,receipt,receid,type,payment,cardid,card_face,barcode,region,kd,selltime");

            try
            {
                if (ls_sql.Length > 0)
                {
                    sqlca.ExecuteTransaction(ls_sql);
                }

            }
            catch (Exception ex)
            {

                g.xerr.save_exception(ex);

                throw ex;
            }

            uf_show_suspend();



            return 1;


            
        }



    }
}
