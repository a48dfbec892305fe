/*
 * Completes a point-of-sale bill at checkout: it checks that the bill may be settled, adjusts
 * tenders and lines, writes all pending changes in one database transaction, then handles the
 * drawer, printing, coupons and background uploads. ue_key_total runs these steps in a fixed order
 * and returns 1 on success or 0 when a check stops it. ue_key_total_noprint wraps it and sets
 * CurrentProcessName, which the print step reads to skip the receipt. Most steps share the current
 * Bill, the sqlca connection and the ls_sql batch, which is built up across branches and committed
 * only once. Bill is replaced with a new empty one only after printing and the background threads
 * start, because those steps still read it.
 */
using g;
using SSPOS;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// 总计不打印: ue_key_total without the receipt print.
        /// </summary>
        public async Task<int> ue_key_total_noprint()
        {
            // The marker must be set before the shared routine runs, because the print step
            // compares CurrentProcessName against this exact name to decide not to print. The
            // finally block clears it even when ue_key_total throws, so a later normal total still
            // prints.
            CurrentProcessName = "ue_key_total_noprint";
            try { return await ue_key_total(); }
            finally { CurrentProcessName = string.Empty; }
        }

        /// <summary>
        /// Returns 1 only when every check passes, the batch commits and the bill is reset. Every
        /// early 0 leaves Bill and the screen as they were, so the cashier can correct the bill and
        /// press total again.
        /// </summary>
        public async Task<int> ue_key_total()
        {
            //销售前验证
            string ls_sql = string.Empty;
            int li_rc = 0;
            decimal ld_total = 0.00m;
            string ls_sqlfx = string.Empty;
            decimal ld_tender = 0m;
            string ls_integral = string.Empty;
            string ls_str = string.Empty;
            string ls_orderid = string.Empty, ls_orderid1 = string.Empty;
            string ls_result = string.Empty, ls_return = string.Empty;
            //大批零
            string ls_depart = string.Empty;
            string ls_region = string.Empty;
            string ls_payment = string.Empty;
            string ls_card_id = string.Empty, ls_card_face = string.Empty;
            bool ab_show = false;
            string ls_data = string.Empty;
            string ls_code = string.Empty;
            int li_line_no = 0;
            string ls_text = string.Empty;
            string ls_where = string.Empty;
            List<xdic> sf = null;
            bool lb_open = true;
            string ls_type = string.Empty;
            string ls_upitems = string.Empty;
            xdic zj = null;
            int li_days = 30;
            string ls_value = string.Empty;
            List<xdic> salestender = null;
            xdic vip_order = null;
            // The numbered console timestamps and the 总计 log entries mark each stage, which helps
            // locate a slow or failing step.
            Console.WriteLine("1    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            uf_operator_log("正在执行总计001", "temp");
            //判断是否需要结账
            if (Bill.id <= 0) return 0;//表示没有选择小票
            if (Bill.lastrow <= 0) return 0;//表示没有选择小票
            // A zero or negative total is allowed only if the bill holds a selltype 34 line, code
            // 29999999, or a single-item line with negative quantity. A gift bill skips this
            // check.
            if (Bill.total<=0.00m && Bill.selltype!="赠送"
                )
            {
                ls_sql = $"select 1 from salesitems where id={Bill.id} and (selltype=34 or code in ('29999999') or (type='单品销售' and amount<0) )";
                if (sqlca.Exists(ls_sql)) { }
                else return 0;
            }

            // Settlement is allowed only while the till is in sales status.
            if (iw_parent.SYS.sys_status != "销售")
            {
                uf_errorwait("当前处理" + iw_parent.SYS.sys_status + "状态,不允许进行本项操作!");
                return 0;
            }
            //销售环境判定
            li_rc = uf_salesitems_verify(null);
            // uf_salesitems_verify must return exactly 1; any other value shows the message it
            // left in Errmsg.
            if (li_rc == 1) { }
            else
            {
                uf_errorwait(Errmsg);
                return 0;
            }

            // Quantities are summed per code over every line except exchanges (selltype 88). A
            // negative sum means more units were returned than sold on this bill. For example, +1
            // and −2 of the same code give −1, which is refused.
            ls_sql = $"select 1 from salesitems where id={Bill.id} and selltype<>88 group by code having sum(amount)<0 ";
            if (sqlca.Exists(ls_sql,Bill.id.ToString()))//判断商品sum需要大于等于0,88=换货
            {
                uf_errorwait("商品数量错误!");
                return 0;
            }


            //验证集合
            uf_operator_log("正在执行总计005", "temp");
            // A return bill may not contain the three card or recharge codes, so stored value sold
            // through those codes cannot be refunded here.
            if (Bill.ReturnGoods == -1)//退货
            {
                //不能退券
                ls_sql = $"select 1 from salesitems where id={Bill.id} and code in ('26666666','27777777','28888888')";
                if (sqlca.Exists(ls_sql))
                {
                    uf_errorwait("当前状态,不允许进行退货操作!");
                    return 0;
                }
            }

            ls_sql = $"select * from salestender where id={Bill.id} and payment='微卡券'";
            // When the paid amount exceeds the amount due and the 微卡券 coupon tenders alone exceed
            // it, a balancing row is added. It copies the last coupon row, takes the next line
            // number and gets a negative amount. Example: coupons 120 against pay_total 100 give a
            // −20 row, so the coupon sum matches the amount due.
            if (Bill.paid > Bill.pay_total)
            {
                salestender = sqlca.GetSQLJSon(ls_sql);
                var ld_paid = salestender.Sum(row => row.GetDecimal("sum_sell"));
                if(ld_paid > Bill.pay_total)
                {
                    var s1 = salestender.LastOrDefault();
                    s1["line_no"]=salestender.Max(row => row.GetInt32("line_no"))+1;
                    s1["sum_sell"] = Bill.pay_total - ld_paid;
                    ls_sql = ForestJson.to_sql(s1, "salestender");
                    sqlca.ExecuteSQLTransaction(ls_sql);
                    // Bill totals are reloaded so the checks below use the adjusted paid amount.
                    uf_reload_billinfo(Bill.id,obj1:null,ab_refresh:true);
                }
            }


            Console.WriteLine("2    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            //先取消原来退货待处理状态
            ls_sql = $"update salesitems set specflag=null where id={Bill.id} and specflag='更正'";
            sqlca.ExecuteTransaction(ls_sql);
            uf_operator_log("正在执行总计002", "temp");
            // Pairs each returned line (negative quantity, code listed in sh_tld) with positive
            // lines of the same code that are not yet marked. Candidates are ordered with an exact
            // opposite sum_sell first, then an exact opposite quantity, then the smallest
            // quantity.
            ls_sql = $"select line_no,code,amount,sum_sell from salesitems where id={Bill.id} and amount<0 and code in (select code from sh_tld) and type not in ('作废','删除')";
            using (var dr = sqlca.GetTableReader(ls_sql))
            {
                while (dr.Read())
                {
                    li_line_no = dr.IsDBNull(0) ? 0 : dr.GetInt32(0);
                    ls_code = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
                    decimal ld_amount = dr.IsDBNull(2) ? 0.00m : dr.GetDecimal(2);
                    decimal ld_sum_sell = dr.IsDBNull(3) ? 0.00m : dr.GetDecimal(3);
                    ls_sql = $@"select line_no,amount,sum_sell from salesitems where id={Bill.id} and code='{uf_sqltext(ls_code)}' and amount>0 and ifnull(specflag,'')<>'更正' and type not in ('作废','删除')
						order by (case when sum_sell={0 - ld_sum_sell} then 0 else 1 end),
								 (case when amount={0 - ld_amount} then 0 else 1 end),
								 amount asc";
                    using (var dr1 = sqlca.GetTableReader(ls_sql))
                    {
                        while (dr1.Read())
                        {
                            li_line_no = dr1.IsDBNull(0) ? 0 : dr1.GetInt32(0);
                            decimal ld_cur_amou = dr1.IsDBNull(1) ? 0.00m : dr1.GetDecimal(1);
                            decimal ld_cur_sell = dr1.IsDBNull(2) ? 0.00m : dr1.GetDecimal(2);
                            // Each candidate is marked 更正 and its quantity is added to the
                            // negative one until the sum reaches zero or more. Example: a return
                            // of −3 with no exact match against lines of 1, 2 and 5 marks 1 (−2),
                            // then 2 (0), and stops there.
                            ls_sql = $@"update salesitems set specflag='更正' where id={Bill.id} and line_no={li_line_no}";
                            try
                            {
                                sqlca.ExecuteTransaction(ls_sql);
                            }
                            catch (Exception ex)
                            {
                                // A failed update is logged with the organisation and the SQL,
                                // then rethrown, which ends the whole total.
                                g.xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ls_sql + "\r\n\r\n" + ex.StackTrace);
                                g.xerr.save_exception(ex);
                                throw ex;
                            }
                            ld_amount += ld_cur_amou;
                            if (ld_amount >= 0.00m)
                            {
                                break;
                            }
                        }
                    }

                }
            }
            Console.WriteLine("3    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            //更新凑整金额
            if (uf_setCents() == 0)
            {
                uf_errorwait(Errmsg);
                return 0;
            }
            Console.WriteLine("4    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // If nothing has been paid and the till does not require explicit payment (mast_pay),
            // the full amount due is tendered as cash through ue_key_cash, using iCommand as the
            // keyed amount. Online-mall bills are always cash-tendered in full this way.
            if (Bill.paid == 0.00m && Bill.paid < Bill.pay_total && Bill.selltype != "赠送" && iw_parent.SYS.posetup["mast_pay"] != "YES")
            {
                iCommand = Bill.pay_total.ToString("0.00");
                li_rc = await ue_key_cash();
                if (li_rc != 1) return 0;
            }
            else if (Bill.selltype == "网上商城")
            {
                iCommand = Bill.pay_total.ToString("0.00");
                li_rc = await ue_key_cash();
                if (li_rc != 1) return 0;
            }
            uf_operator_log("正在执行总计003", "temp");
            // lb_open records whether any cash, voucher or 抵用券 tender exists. The drawer step uses
            // it when ctrl_opencasher is enabled.
            ls_sql = $"select 1 from salestender where id={Bill.id} and payment in ('现金','代金券','抵用券')";
            if (!sqlca.Exists(ls_sql)) lb_open = false;

            uf_reload_billinfo(Bill.id,obj1:null,ab_refresh:false);
            // With a rule discount, paid must cover pay_total less rulecut, and pay_total is then
            // reduced by rulecut. Otherwise a shortfall blocks only when it is at least 0.1 and
            // paid is also below total. Example: due 10.05 and paid 10.00 leaves 0.05, which
            // passes.
            if (Bill.rulecut > 0.00m)
            {
                if (Bill.paid < Bill.pay_total - Bill.rulecut)
                {
                    uf_errorwait("付款金额小于收银金额1!");
                    return 0;
                }
                Bill.pay_total -= Bill.rulecut;
            }
            else
            {
                if (Bill.paid < Bill.pay_total && Bill.pay_total - Bill.paid >= 0.1m && Bill.paid < Bill.total)
                {
                    uf_errorwait("付款金额小于收银金额1!");
                    return 0;
                }
            }
            uf_operator_log("正在执行总计004", "temp");
            if (iw_parent.SYS.posetup["autofq"] == "YES" && iw_parent.SYS.posetup["showfq"] == "YES")
            {
                // Request for the coupons earned by this sale. agio is the ratio of amount due to
                // total, for example 80/100 = 0.8. A total of zero or less uses 1, which also
                // avoids dividing by zero.
                xdic dic=new xdic();
                dic["tbname"] = "salesitems";
                dic["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
                dic["posid"] = iw_parent.SYS.posid;
                dic["receipt"] = Bill.receipt == string.Empty?Bill.id.ToString().PadLeft(8, '0'):Bill.receipt;
                dic["vip_type"] = Bill.vip_type;
                dic["region"] = "增加用户选券接口";
                dic["sum_sell"] = Bill.pay_total;
                dic["agio"] = Bill.total <= 0.00m? 1.00m: Bill.pay_total / Bill.total;
                // A non-null sf here means the post-commit coupon lookup further down is skipped,
                // and this list is used for issuing.
                sf = uf_cardfq(sqlca, dic);
                if (((sf != null && sf.Count>0) ? 0 : 0) != 0)
                {
                    li_rc = await uf_showfq(sf);
                    if (li_rc == 0) return 0;
                }
            }

            ls_str = $@"select count(distinct payment) from salestender 
				where id={Bill.id} and payment in ('提货卡','储值卡','积分','折扣券','代金券','微卡券') and status in (-1,-2)";
            // Counts the deferred card, points and coupon payments still in status −1 or −2. If
            // there are any, uf_salestender_pay must return 1 to settle them before the bill can
            // close.
            li_rc = sqlca.GetInt32(ls_str);
            if (li_rc >= 1)
            {
                ls_str = $@"select 1 from salestender where id={Bill.id} and cardid<>'' and payment in ('提货卡','储值卡','积分','折扣券','代金券','微卡券') and status in (-1,-2) group by cardid,card_face,cardtype having count(*)>1";

                //处理付款记录
                li_rc = uf_salestender_pay(sqlca, null);
                if (li_rc != 1)
                {
                    uf_errorwait("系统暂时只支持一种后结帐支付方式!");
                    return 0;
                }
            }
            // Collects the pending card tenders, reporting 提货卡 as 储值卡 and blanking acceptid for
            // points, with the amounts summed per line and card.
            ls_str = $@"select 
					line_no,
					(case when payment='提货卡' then '储值卡' else payment end) as payment,
					cardid as card_id,
					card_face,
					(case when payment='积分' then '' else acceptid end) as acceptid,
					cardtype,
					cardtype as region,
					cardtype as nature,
					cardtype as money_type,
					sum(sum_sell) as sum_pay,
					sum(sum_price) as integral_pay,
					{Bill.ReturnGoods} as returngoods,
					billid 
				from salestender 
				where id={Bill.id} 
					and payment in ('提货卡','储值卡','积分','折扣券') and status in (-1,-2) 
				group by 
					line_no,
					(case when payment='提货卡' then '储值卡' else payment end),
					cardid,
					card_face,
					(case when payment='积分' then '' else acceptid end),
					cardtype,
					billid";
            var paylist = sqlca.GetSQLJSon(ls_str);
            bool bbb = false;
            ls_sql = string.Empty;
            // A bill counts as card sale or recharge when its header room is 会员充值 or 会员办卡, or when
            // it holds any of the three card codes.
            ls_str = $@"select 1 from sales where id={Bill.id} and roomid in ('会员充值','会员办卡')
union all
select 1 from salesitems where id={Bill.id} and code in ('26666666','28888888','27777777')
				";
            if (sqlca.Exists(ls_str))//充值开卡功能
            {

                // In this branch the bill must contain only the card codes and must not repeat a
                // card face (barcode) among its live lines.
                if ((ls_orderid == string.Empty) || !sqlca.Exists($"select 1 from vip_orders where billid='{uf_sqltext(ls_orderid)}' and status=1"))
                {
                    ls_str = $"select 1 from salesitems where id={Bill.id} and code not in ('26666666','28888888','27777777')";
                    if (sqlca.Exists(ls_str))
                    {
                        uf_errorwait("会员充值状态不能录入商品!");
                        return 0;
                    }
                    ls_str = $"select 1 from salesitems where id={Bill.id} and type not in ('删除','作废') group by barcode having count(*)>1";
                    if (sqlca.Exists(ls_str))
                    {
                        uf_errorwait("会员充值卡号重复!");
                        return 0;
                    }
                    ls_str = $@"select * from sales where id={Bill.id}";
                    xdic sales = sqlca.GetSQLJSon(ls_str).First();
                    // The order id is the till id, the sale time as yyMMddHHmmss, and the last six
                    // characters of the receipt. Because it depends only on the bill, a retried
                    // total finds the same vip_orders row.
                    ls_orderid = sales.GetString("posid") + sales.GetDateTime("selldate").ToString("yyMMddHHmmss") + g.xapi.right(sales.GetString("receipt"), 6);

                    sales["billid"] = ls_orderid;

                    ls_str = $@"select 
						vip_cards.book_id,
						salesitems.uncode as card_id,
						salesitems.barcode as card_face,
						salesitems.*
						from salesitems left join vip_cards on vip_cards.card_id=salesitems.uncode
						where salesitems.id={Bill.id}
							and salesitems.type not in ('作废','删除')
					";
                    // The header, its live lines (joined to vip_cards for book_id) and its tenders
                    // are packed into one document for the card service.
                    sales["salesitems"] = sqlca.GetSQLJSon(ls_str);

                    ls_str = $"select * from salestender where id={Bill.id}";
                    sales["salestender"] = sqlca.GetSQLJSon(ls_str);
                    //创建订单记录
                    xdic order = new xdic();
                    order["paytype"] = "储值卡";
                    order["busdate"] = sales["selldate"];
                    order["billid"] = ls_orderid;
                    order["organ"] = SYS.Organ;
                    order["depart"] = "";
                    order["posid"] = SYS.posid;
                    order["receid"] = sales["receid"];
                    order["receipt"] = sales["receipt"];
                    order["debittype"] = "储值卡";
                    order["payment"] = "储值卡";
                    order["card_id"] = "";
                    order["card_face"] = "";
                    order["parm"] = "";
                    order["sum_pay"] = 0;
                    order["state"] = 1;
                    order["resume"] = "续款";
                    order["status"] = 0;
                    order["isupload"] = 0;
                    order["remark"] = "";
                    li_rc = 0;

                    ls_str = $"select 1 from vip_orders where billid='{uf_sqltext(ls_orderid)}'";
                    // Both branches write the same replace row. Only an existing order also calls
                    // GetSupplyResult, and li_rc stays 0 unless that call says otherwise. So a new
                    // order always runs the card operation, and an earlier one runs it only when
                    // GetSupplyResult returns 0.
                    if (!sqlca.Exists(ls_str))
                    {
                        ls_str = ForestJson.to_sql(order, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume,status,isupload,proresult,remark");
                        try
                        {
                            sqlca.ExecuteTransaction(ls_str);
                        }
                        catch (Exception ex)
                        {
                            g.xerr.save_exception(ex);
                            throw ex;
                        }
                    }
                    else
                    {
                        ls_str = ForestJson.to_sql(order, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume,status,isupload,proresult,remark");
                        try
                        {
                            sqlca.ExecuteTransaction(ls_str);
                        }
                        catch (Exception ex)
                        {
                            g.xerr.save_exception(ex);
                            throw ex;
                        }
                        li_rc = GetSupplyResult(ls_orderid, ls_result);
                    }

                    // Card issue (会员办卡) goes through uf_salesitems_salecard and any other recharge
                    // through uf_salesitems_supply. Both run on the zgcard connection and must
                    // return 1.
                    if (Bill.roomid == "会员办卡")
                    {

                        if (li_rc == 0)
                        {
                            li_rc = uf_salesitems_salecard(sqlca, zgcard, sales);
                            if (li_rc != 1) return 0;
                        }
                    }
                    else
                    {
                        if (li_rc == 0)
                        {
                            li_rc = uf_salesitems_supply(sqlca, zgcard, sales);
                            if (li_rc != 1) return 0;
                        }
                    }

                    li_rc = 1;
                    if (li_rc != 1) return 0;
                }

                try
                {
                    // uf_gettotal adds its SQL to the batch and sets ld_tender, the change shown
                    // on the customer display after commit. Any exception it raises is shown and
                    // ends the total with 0.
                    ls_sql += uf_gettotal(ref ld_tender, Bill.roomid);
                }
                catch (Exception ex)
                {
                    uf_errorwait(ex.Message);
                    return 0;
                }
            }
            else
            {
                // The change-to-card dialog is offered for VIP bills when the store option is on,
                // or whenever Bill.showstore is set. A change of at least 0.1 that has a
                // fractional part triggers it: paid 100 against 97.35 leaves 2.65 and offers the
                // dialog, while 97.00 leaves 3 and does not. It is never offered unless
                // ReturnGoods is 1.
                if ((iw_parent.SYS.VIP_STORE == "YES" && Bill.vip != null && Bill.vip != string.Empty) || Bill.showstore)
                {
                    //处理找赠
                    if (Bill.paid - Bill.pay_total != Math.Truncate(Bill.paid - Bill.pay_total) && Bill.paid - Bill.pay_total >= 0.1m)
                        ab_show = true;
                    if (Bill.showstore) ab_show = true;
                    if (Bill.ReturnGoods != 1) ab_show = false;
                    if (ab_show)
                    {
                        // Storing change needs a member, so a customer id is requested first when
                        // the bill has no VIP.
                        if (Bill.vip == null || Bill.vip == string.Empty)
                        {
                            li_rc = uf_customerid(false, "");
                            if (li_rc != 1) return 0;
                        }
                        ls_data = string.Empty;
                        var ws = new w_cashstore(Bill.ExportJson());
                        var dix= await iw_parent.ShowDialog(ws);
                        if (dix != null)
                        {
                            ls_data = dix.GetString("cash_store");
                            ls_card_id = Bill.vip;
                            ls_card_face = Bill.card_face;
                        }
                        if (ls_data != string.Empty)
                        {
                            // A negative amount cancels the whole total, and zero stores nothing.
                            if (decimal.Parse(ls_data) < 0.00m) return 0;
                            if (decimal.Parse(ls_data) > 0.00m)
                            {
                                // The stored-value balance in the 02 bag is read before the
                                // deposit and passed to uf_payment with the new tender.
                                ls_str = $@"select vip_bags.card_money from vip_cards,vip_bags where vip_cards.card_id='{uf_sqltext(Bill.vip)}' and vip_bags.book_id=vip_cards.book_id and vip_bags.nature='02'";
                                decimal ld_card_money = sqlca.GetDecimal(ls_str);
                                ls_str = uf_vipcard_storecash(ls_card_id, "02", decimal.Parse(ls_data), "收银存零", iw_parent.SYS.posid, Bill.receid, Bill.receipt);
                                if (ls_str == "Error") return 0;
                                ls_sql += ls_str;
                                //处理现金付款记录
                                li_rc = uf_payment("收银存零", 0.00m - decimal.Parse(ls_data), ls_card_id, "02", ls_card_face, iw_parent.SYS.Organ, "收银存零", 0, 0.00m, ld_card_money);
                                if (li_rc != 1) return 0;
                            }

                        }
                    }
                }

                //拆分优惠券
                ls_str = $"select 1 from salestender where id={Bill.id} and payment='优惠券'";
                if (sqlca.Exists(ls_str))
                {
                    // Lines paid partly by 优惠券 keep that share in pay_info in a #-quoted form. It
                    // is wrapped in braces and turned into JSON, and the coupon share is
                    // subtracted from the line amount. Entries that do not parse are skipped.
                    ls_str = $"select line_no,sum_sell,pay_info from salesitems where id={Bill.id} and pay_info is not null and pay_info<>'' and pay_info like '%优惠券%'";
                    var ls = sqlca.GetSQLJSon(ls_str);
                    ls_str = string.Empty;
                    foreach (xdic dic in ls)
                    {
                        string ls_pay_info = dic.GetItem("pay_info");
                        //#5402#,#优惠券#:#1.0#,
                        ls_pay_info = "{" + ls_pay_info + "}";
                        var dt = xjson.to_object(ls_pay_info.Replace("#", "\"")) as xdic;
                        if (dt == null)
                        {
                            continue;
                        }
                        ls_str += $@"update salesitems set sum_sell = {dic.GetItem("sum_sell")} - {dt.GetItem("优惠券")} where id={Bill.id} and line_no={dic.GetItem("line_no")};";
                    }
                    // The 优惠券 tender rows are deleted only when at least one line was updated, in
                    // the same transaction as those updates.
                    if (ls_str != string.Empty)
                    {
                        ls_str += $@"delete from salestender where id={Bill.id} and payment='优惠券';";
                        if (!sqlca.ExecuteSQLTransaction(ls_str))
                        {
                            uf_errorwait(sqlca.ErrorMessage);
                            return 0;
                        }
                    }
                }
                // ls_type keeps the seller only for 网上商城 or 批发销售 and is empty otherwise. Points,
                // uf_gettotal, printing and uploads branch on it.
                ls_str = $"select (case when seller in ('网上商城','批发销售') then seller else '' end) as seller from sales where id={Bill.id}";
                ls_type = sqlca.GetString(ls_str);
                //处理网上商城
                if (ls_type == "网上商城")
                {
                    ls_str = $@"insert into vip_orders(paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume,status)
	select '网上商城',now(),cardid,'{uf_sqltext(SYS.Organ)}','',posid,receid,cardid,'网上商城','网上商城',cardid,'',0,-1,'网上商城',1 from sales where id={Bill.id};
						update salestender set payment='网上商城' where id={Bill.id} and payment='现金';";
                    // The online-mall order is built from a snapshot of the bill, with the VIP
                    // value as both billid and card id. Its replace row and the renaming of cash
                    // tenders to 网上商城 are added to the committed batch. The same snapshot is later
                    // sent to the card server.
                    vip_order = Bill.ExportJson();
                    vip_order["paytype"] = "网上商城";
                    vip_order["busdate"] = DateTime.Now;
                    vip_order["billid"] = vip_order["vip"];
                    vip_order["organ"] = SYS.Organ;
                    vip_order["depart"] = "";
                    vip_order["debittype"] = "网上商城";
                    vip_order["payment"] = "网上商城";
                    vip_order["card_id"] = vip_order["vip"];
                    vip_order["card_face"] = "";
                    vip_order["sum_pay"] = 0;
                    vip_order["state"] = -1;
                    vip_order["resume"] = "网上商城";
                    vip_order["status"] = 1;
                    ls_sql += $"update salestender set payment='网上商城' where id={Bill.id} and payment='现金';";
                    ls_str = ForestJson.to_sql(vip_order, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume,status");
                    ls_sql += ls_str;

                }
                //处理积分接口
                if (Bill.vip != string.Empty && (ls_type == string.Empty || ls_type == "批发销售"))
                {
                    ls_integral = uf_autointegral();
                    ls_sql += ls_integral;
                }

                try
                {
                    ls_sql += uf_gettotal(ref ld_tender, ls_type);
                }
                catch (Exception ex)
                {
                    uf_errorwait(ex.Message);
                    return 0;
                }
            }
            Console.WriteLine("5    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            try
            {
                // Only when ReturnGoods is 1, uf_get_autofx adds SQL that handles discount coupons
                // no longer valid. A 用户取消 exception ends the total silently, and any other
                // exception is shown.
                if (Bill.ReturnGoods == 1)//退货取消无效折扣券
                {
                    ls_sqlfx = uf_get_autofx();
                    ls_sql += ls_sqlfx;
                }

            }
            catch (Exception ex)
            {
                if (ex.Message != "用户取消") uf_errorwait(ex.Message);
                return 0;
            }
            Console.WriteLine("6    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // The WeChat, Alipay and 微卡券 tenders are read before commit, with the receipt
            // attached. The background WkqProcess thread receives this list.
            ls_str = $@"select '{uf_sqltext(Bill.receid)}' as receid,'{uf_sqltext(Bill.receipt)}' as receipt,salestender.* from salestender where id={Bill.id} and payment in ('微卡券','微支付','支付宝')";
            salestender = sqlca.GetSQLJSon(ls_str);
            uf_operator_log("正在执行总计005", "temp");
            #region
            // Every statement collected in ls_sql runs as one command inside one transaction, so a
            // failure leaves none of them applied.
            using (var trans = ((xda)sqlca).BaseConnection.BeginTransaction())
            {
                try
                {
                    var cmd = ((xda)sqlca).BaseConnection.CreateCommand();
                    cmd.Transaction = trans;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = ls_sql;
                    cmd.CommandTimeout = 999999;
                    var result = cmd.ExecuteNonQuery();
                    try
                    {
                        // Balance check inside the same transaction: sales count positive and
                        // payments and change negative. Any negative-quantity item adds −99999999
                        // and any gift with a nonzero amount adds +99999999, so those cases stand
                        // out by size. Example: sales 50 and payment 50 give 0; one priced gift
                        // pushes the sum above 9999999.
                        var ls_sql1 = $@"select sum(case when type in ('付款','找钱') then 0 - sum_sell 
													when type='单品销售' and amount<0 then -99999999 
													when type='赠送' and sum_sell<>0 then 99999999 else sum_sell end) from sell_waste_day where receipt='{uf_sqltext(Bill.receipt)}' and type not in ('网上商城','批发销售','费用收入','费用支出','作废','删除');";
                        cmd.CommandText = ls_sql1;
                        var lo_total = cmd.ExecuteScalar();
                        ld_total = (lo_total == null || lo_total == DBNull.Value) ? 0.00m : Convert.ToDecimal(lo_total);
                        if (ld_total > 9999999.00m)
                        {
                            trans.Rollback();
                            uf_errorwait("商品赠送处理出错,请检查！");
                            return 0;
                        }
                        // The return and imbalance rules apply only when Bill.roomid is empty, so
                        // recharge and card-issue bills skip them.
                        if (ld_total <= -9990000.00m && Bill.roomid == string.Empty)
                        {
                            trans.Rollback();
                            uf_errorwait("商品退货状态异常,请联系客服支持！");
                            return 0;
                        }

                        if (ld_total != 0.00m && Bill.roomid == string.Empty)
                        {
                            trans.Rollback();
                            uf_errorwait("商品销售与付款金额不平！");
                            return 0;
                        }
                    }
                    catch (Exception e)
                    {
                        System.Console.WriteLine(e.Message);
                    }
                    trans.Commit();
                    cmd.Dispose();
                    // ls_upitems collects the table names for the background upload after commit.
                    if (Bill.vip != string.Empty) ls_upitems += ",vip_info";
                    if (ls_type == "网上商城") ls_upitems += ",vip_orders";
                }
                catch (Exception ex)
                {
                    trans.Rollback();
                    g.xerr.save_exception(ex);
                    g.xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ls_sql + "\r\n\r\n" + ex.StackTrace);
                    // A failed batch is rolled back, logged, and saved under logs as errsql_ with
                    // the receipt and tick count. The exception is then rethrown to the caller.
                    System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\logs\\errsql_" + Bill.receipt + "_" + DateTime.Now.Ticks + ".sql", ls_sql);
                    //执行错误
                    uf_errorwait(ex.Message);
                    throw;
                }
            }
            try
            {
                // Display errors are ignored, because the sale has already been committed.
                iw_parent?.n_linedisplay?.DisplayText("找钱", ld_tender);
            }
            catch { }
            #endregion
            uf_operator_log("正在执行总计006", "temp");
            Console.WriteLine("8    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            try
            {
                // The drawer stays shut only when ctrl_opencasher is YES and the bill has no
                // cash-like tender.
                if (SYS.posetup["ctrl_opencasher"] == "YES" && !lb_open)
                {
                }
                else
                {
                    //打开钱箱
                    iw_parent?.n_cashdrawer?.uf_opendrawer();
                }

            }
            catch (Exception ex) { g.xerr.save_exception(ex); }
            Thread.Sleep(300);
            // When automatic coupons are on but none were fetched before commit, they are looked
            // up against salesitems_bak and the receipt number.
            if (iw_parent.SYS.posetup["autofq"] == "YES" &&sf==null)
            {
                xdic dic = new xdic();
                dic["tbname"] = "salesitems_bak";
                dic["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
                dic["posid"] = iw_parent.SYS.posid;
                dic["receipt"] = Bill.receipt;
                dic["vip_type"] = Bill.vip_type;
                dic["region"] = "增加用户选券接口";
                dic["sum_sell"] = Bill.pay_total;
                dic["agio"] = Bill.total <= 0.00m ? 1.00m : Bill.pay_total / Bill.total;
                sf = uf_cardfq(sqlca,dic);
            }

            //处理微卡券中奖
            if (iw_parent.SYS.posetup["打印中奖信息"] == "YES")
            {
                // Prize information is looked up from the exported bill, and account_wkq is queued
                // for upload.
                zj = uf_receipt_zj(sqlca, Bill.ExportJson());
                ls_upitems += ",account_wkq";
            }
            try
            {
                // Decides whether to print. 收银员选择 leaves ls_result empty, so the receipt prints.
                // With sellbill_prn NO, a non-numeric threshold never prints; a numeric one skips
                // bills below it. Example: threshold 50 skips a 30 bill and prints a 60 one. A
                // disabled printer or the no-print entry point also skips.
                if (SYS.posetup["bill_printer"] == "收银员选择") { }
                else if (SYS.posetup["sellbill_prn"] == "NO" && !base_function.IsNumber(SYS.posetup["bill_noprint_num"])) //基础参数详细
                {
                    ls_result = "不打印";
                }
                else if (SYS.posetup["sellbill_prn"] == "NO" && base_function.IsNumber(SYS.posetup["bill_noprint_num"]) && Bill.pay_total < decimal.Parse(SYS.posetup["bill_noprint_num"])) //基础参数详细
                {
                    ls_result = "不打印";
                }
                else if (SYS.posetup["启用打印机"] == "禁用") //基础参数详细
                {
                    ls_result = "不打印";
                }
                else if (CurrentProcessName == "ue_key_total_noprint")
                {
                    ls_result = "不打印";
                }
                try
                {
                    if (ls_result != "不打印")
                    {
                        // ls_orderid is set only in the recharge branch, so regular sales take the
                        // normal receipt path and recharges print through the plain receipt call
                        // below.
                        if (ls_orderid == string.Empty)
                        {
                            if (iw_parent.SYS.posetup["realtimeprint"] == "在线打印")
                            {
                                //收银端在线打印
                                iw_parent.n_printer.uf_printbill(Bill.id, "总计信息", "", "收银打印机", true);
                            }
                            else
                            {
                                // The text is printed as-is unless it contains [二维码] after its
                                // first character; in that case uf_print_bmp renders the code
                                // first. The second argument is true only when printer_cut is YES
                                // and the printer type is not other.
                                ls_text = iw_parent.n_printer.uf_printbill(Bill.id, "ALL", ls_type, SYS.posetup["bill_printer"] == "凭证打印机" ? "凭证打印机" : "收银打印机", false);

                                if (iw_parent.SYS.posetup["printer_cut"].ToUpper() == "YES" && iw_parent.SYS.posetup["printer_type"].ToLower() != "other")
                                {
                                    iw_parent.n_printer.uf_print_text(ls_text.IndexOf("[二维码]") <= 0 ? ls_text : iw_parent.n_printer.uf_print_bmp(ls_text, "二维码", ""), true);
                                }
                                else
                                {
                                    iw_parent.n_printer.uf_print_text(ls_text.IndexOf("[二维码]") <= 0 ? ls_text : iw_parent.n_printer.uf_print_bmp(ls_text, "二维码", ""), false);
                                }
                            }
                            //专柜存根联
                            if (iw_parent.SYS.posetup["bill_prn"] == "YES")
                                switch (iw_parent.SYS.posetup["zg_printer"])
                                {
                                    case "凭证打印机":
                                        iw_parent.n_printer.uf_printbill(Bill.id, "ALL", "专柜存根联", "凭证打印机");
                                        break;
                                    case "用户选择":
                                        break;
                                    default:
                                        iw_parent.n_printer.uf_printbill(Bill.id, "ALL", "专柜存根联", "收银打印机");
                                        break;
                                }
                        }
                        else
                        {
                            iw_parent.n_printer.uf_printbill(Bill.id, "ALL", "", "收银打印机");
                        }
                    }

                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(ex);
                    throw;
                }
                switch (SYS.posetup["print_bill_duplicate"])
                {
                    case "YES":
                        ls_data = SYS.posetup["print_bill_duplicate_money"];
                        ls_text = iw_parent.n_printer.uf_printbill_duplicate(Bill.id);
                        // A duplicate prints only when its text is longer than 10 characters and
                        // the amount due reaches print_bill_duplicate_money. A non-numeric setting
                        // counts as 0.
                        if (ls_text.Length > 10 && Bill.pay_total >= decimal.Parse(base_function.IsNumber(ls_data) ? ls_data : "0"))
                            iw_parent.n_printer.uf_print_text(ls_text);
                        break;
                }

            }
            catch(Exception ex)
            {
                g.xerr.save_exception(ex);
            }
            finally {
                // The printer's coupon list is always cleared, so it cannot appear on the next
                // receipt; a till without a receipt printer has none to clear.
                if (iw_parent?.n_printer != null) iw_parent.n_printer.sf = null;
            }
            //打印中奖信息

            if (sf != null && sf.Count > 0)
            {
                try
                {
                    List<xdic> rss = sf.FindAll(row =>row.GetDecimal("send_amou") > 0);
                    if (rss.Count > 0)
                    {
                        xdic rs = Bill.ExportJson();
                        rs["selldate"] = DateTime.Now;
                        rs["organ"] = SYS.Organ;
                        rs["card_id"] = rs["vip"];
                        rs["cardid"] = rs["vip"];
                        rs["card_face"] = Bill.card_face;
                        rs["Result"]= sf;
                        ls_upitems += ",account_wkq";
                        if (rss.FindAll(row=>row.GetString("ttype")== "送返利").Count()>0) ls_upitems += ",account_card,";
                        var obj = uf_execute_fq(rs);
                        rs = obj as xdic;
                        // A missing reply, or a ReturnCode other than OK, only shows a message.
                        // The sale stays committed, and the message points the cashier to the
                        // send-coupon button.
                        if (rs == null || rs.GetString("ReturnCode") != "OK")
                        {
                            uf_errorwait("送券失败:" + rs?.GetString("Errmsg") + "\r\n可通过送券按钮输入小票号完成送券!");
                        }
                        else
                        {
                            uf_errornowait("折扣券已赠送到帐!");
                            //打印 
                            var xxx = sf.FindAll(row=>row.GetString("stype")=="打印券号码");
                            // Coupon numbers are printed only when some row asks for 打印券号码.
                            if(xxx != null && xxx.Count > 0)
                            {
                                iw_parent.n_printer.uf_print_cardfq(rs, "");
                            }
                        }

                    }
                }
                catch (Exception ex)
                {
                    uf_errorwait("送券失败:" + ex.Message + "\r\n可通过送券按钮输入小票号完成送券!");
                }
            }

            // A prize row is written when sum_zj is positive. card_num is the current time as
            // yyMMddHHmmss followed by a random value from 0 to 999998, padded to 8 digits.
            if (zj != null && zj.GetDecimal("sum_zj") > 0.00m)
            {
                var rs = new xdic();
                rs["busdate"] = DateTime.Now;
                rs["book_id"] = "";
                rs["card_id"] = "";
                rs["card_face"] = "";
                rs["card_num"] = DateTime.Now.ToString("yyMMddHHmmss") + System.Security.Cryptography.RandomNumberGenerator.GetInt32(999999).ToString().PadLeft(8, '0');
                rs["billid"] = SYS.posid + " " + Bill.receipt;
                rs["resume"] = "中奖";
                rs["card_type"] = "WKQ9999";
                rs["nature"] = "";
                rs["acceptid"] = "";
                rs["sum_sell"] = Bill.pay_total;
                rs["money"] = zj.GetDecimal("sum_zj");
                rs["state"] = 1;
                rs["organ"] = SYS.Organ;
                rs["depart"] = "";
                rs["posid"] = SYS.posid;
                rs["receid"] = SYS.receid;
                rs["receipt"] = Bill.receipt;
                rs["orderid"] = "";
                rs["kd"] = base_function.GenerateGUID().ToLower();
                // Validity is 30 days unless ZJQ_ValiDays is numeric. For example, 7 sets enddate
                // to today plus 7.
                ls_value = SYS.posetup["ZJQ_ValiDays"];
                if (base_function.IsNumber(ls_value)) li_days = int.Parse(ls_value);
                rs["startdate"] = DateTime.Today;
                rs["enddate"] = DateTime.Today.AddDays(li_days);
                ls_sql = ForestJson.to_sql(rs, "account_wkq_bak", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(ls_sql);
                // The same insert runs against account_wkq_bak and, after swapping the table name,
                // account_wkq. Both are in one transaction; a failure only shows the error.
                ls_sql = ls_sql.Replace("account_wkq_bak", "account_wkq");
                sb.AppendLine(ls_sql);
                if (!sqlca.ExecuteSQLTransaction(sb.ToString()))
                    uf_errorwait(sqlca.ErrorMessage);
                try
                {
                    // The prize slip uses the 中奖信息凭条.txt template under PrnStyle, and print errors
                    // are only logged.
                    iw_parent.n_printer.uf_print_json(rs, Jalmevik.NoName.ApplicationPath + "\\PrnStyle\\中奖信息\\中奖信息凭条.txt");
                }catch(Exception ex) {
                    g.xerr.save_exception(ex);
                }
            }
            try
            {
                if (SYS.posetup["打印停车二维码"].ToUpper() == "YES")
                {
                    iw_parent.n_printer.uf_printplate(Bill.id, "ALL", "", "收银打印机", true);
                }
            }catch(Exception ex) {g.xerr.save_exception(ex); }

            uf_operator_log("正在执行总计007", "temp");
            if (ls_upitems != string.Empty)
            {
                // The upload runs on a background thread so checkout does not wait for it.
                // vip_info is always appended to the queued tables, and errors are discarded.
                Thread thUpdate = new Thread(() =>
                {
                    try
                    {
                        var s = new xdic();
                        s["type"] = "up";
                        s["tbname"] = ls_upitems+ ",vip_info,";
                        uf_updown(s);
                    }
                    catch (Exception ex)
                    {

                    }

                });
                thUpdate.IsBackground = true;
                thUpdate.Start(); //启用线程 
            }

            if(ls_type == "网上商城" && vip_order != null)
            {
                Thread thUpdate = new Thread(()=> {
                    try
                    {
                        // The online-mall order status is sent on a cloned card connection on its
                        // own background thread, so zgcard is not shared across threads.
                        var cardConn = zgcard.Clone() as BaseConnection;
                        cardConn.Open();
                        cardConn.UpdateOrderStatus(vip_order);
                    }
                    catch { }

                });
                thUpdate.IsBackground = true;
                thUpdate.Start(); //启用线程 
            }

            Thread thUpdate1 = new Thread(() =>
            {
                try
                {
                    // WkqProcess gets its own cloned connection and the tender list read before
                    // commit, because sqlca stays in use on the UI path.
                    using (var conn = sqlca.Clone() as SQLDbConnection)
                    {
                        ((xda)conn).Open();
                        WkqProcess(conn, salestender);
                    }
                }
                catch (Exception ex)
                {
                }
            });
            thUpdate1.IsBackground = true;
            thUpdate1.Start();



            uf_operator_log("正在执行总计008", "temp");
            await Task.Delay(200);
            //屏幕刷新
            iw_parent.ResetSurface(null, iw_parent.SYS.ScreenClear.ToUpper() == "NO" ? "d_output_screen,d_output_total,dw_keys" : "");
            //清屏放到最后再处理,因为一些处理过程中界面要用到
            //下次打印的时候还需要用到
            uf_operator_log("正在执行总计009", "temp");
            // The new empty bill replaces the current one only after printing and the threads have
            // captured what they need.
            Bill = new bill_status();
            return 1;
        }

    }
}
