/*
 * Completes the current sale when the total key is pressed, or returns 0 as soon as any check
 * fails. It validates the bill, then marks positive item lines that offset negative ones. It
 * settles any automatic cash payment and checks that the amount paid covers the amount due. From
 * that point it takes one of two paths: member top-up or card issue, or an ordinary, wholesale or
 * online-mall sale. Each path appends SQL from uf_gettotal, uf_autointegral and uf_get_autofx to
 * ls_sql, which then runs once in a single transaction guarded by a sales-versus-payment balance
 * query. After the commit it shows the change, opens the drawer, prints, hands out coupons and
 * prize vouchers, and starts background upload threads before replacing Bill with a new
 * bill_status.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Avalonia.Controls;
using g;
using Forest.Forms;
using System.Linq;
using System.Data;
using System.Runtime.CompilerServices;
using System.Globalization;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Returns 1 when the sale is committed and every later step has run, and 0 when a check
        /// stops it. An exception inside the batch transaction is rolled back, logged and rethrown,
        /// so Bill is then left as it was.
        /// </summary>
        public async Task<int> ue_key_total()
        {
            string ls_sql = string.Empty;
            int li_rc = 0;
            decimal ld_total = 0.00M;
            string ls_sqlfx = string.Empty;
            decimal ld_tender;
            ld_tender = 0.00M;
            string ls_integral = string.Empty;
            string ls_str = string.Empty;
            string ls_orderid = string.Empty;
            string ls_orderid1 = string.Empty;
            string ls_result = string.Empty;
            string ls_return = string.Empty;
            string ls_depart = string.Empty;
            string ls_region = string.Empty;
            string ls_payment = string.Empty;
            string ls_card_id = string.Empty;
            string ls_card_face = string.Empty;
            bool ab_show = false;
            string ls_data = string.Empty;
            string ls_code = string.Empty;
            int li_line_no = 0;
            string ls_text = string.Empty;
            string ls_where = string.Empty;
            // Coupon-distribution rows from uf_cardfq. Null means they have not been fetched yet;
            // they can be fetched before the commit from salesitems, or after it from
            // salesitems_bak.
            List<xdic> sf = null;
            // Becomes false when the bill has no cash-like tender; with ctrl_opencasher set to
            // YES, the cash drawer then stays shut.
            bool lb_open = true;
            string ls_type = string.Empty;
            string ls_upitems = string.Empty;
            xdic zj = null;
            // Validity in days of a prize voucher; 30 unless posetup ZJQ_ValiDays holds a number.
            int li_days = 30;
            string ls_value = string.Empty;
            List<xdic> salestender = null;
            // Set only on the 网上商城 path; the background thread that updates the order status reads
            // it after the commit.
            xdic vip_order = null;

            // Numbered timestamps on the console mark each stage so its duration can be measured.
            Console.WriteLine("1    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

            // With no bill id or no item lines, the key does nothing and returns 0 without a
            // message.
            if (Bill.id <= 0 || Bill.lastrow <= 0)
                return 0;

            // A zero or negative total, outside a 赠送 sale, is accepted only when the bill has a
            // line with selltype 34, the listed code, or a negative 单品销售 quantity.
            if (Bill.total <= 0.00M && (Bill.selltype != "赠送"))
            {
                ls_sql = string.Format("select 1 from salesitems where id={0} and (selltype=34 or code in ('29999999') or (type='单品销售' and amount<0) )", Bill.id);
                if (!sqlca.Exists(ls_sql))
                    return 0;
            }

            // Completing a sale is allowed only while the system status is 销售.
            if (iw_parent.SYS.sys_status != "销售")
            {
                this.uf_errorwait("当前处理" + iw_parent.SYS.sys_status + "状态,不允许进行本项操作!");
                return 0;
            }

            // uf_salesitems_verify returns 1 when the lines pass; any other result leaves its
            // reason in Errmsg.
            li_rc = this.uf_salesitems_verify(null);
            if (li_rc != 1)
            {
                this.uf_errorwait(Errmsg);
                return 0;
            }

            // Rejects the bill when the net quantity of any code, summed across lines with
            // selltype other than 88, is below zero.
            if (sqlca.Exists("select 1 from salesitems where id={0} and selltype<>88 group by code having sum(amount)<0 ", Bill.id.ToString()))
            {
                this.uf_errorwait("商品数量错误!");
                return 0;
            }

            // When ReturnGoods is -1, the bill may not hold any of the listed codes.
            if (Bill.ReturnGoods == -1)
            {
                ls_sql = string.Format("select 1 from salesitems where id={0} and code in ('26666666','27777777','28888888')", Bill.id);
                if (sqlca.Exists(ls_sql))
                {
                    this.uf_errorwait("当前状态,不允许进行退货操作!");
                    return 0;
                }
            }

            Console.WriteLine("2    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

            // Clears the 更正 marks left by an earlier press, so the matching below starts from
            // scratch every time.
            ls_sql = string.Format("update salesitems set specflag=null where id={0} and specflag='更正'", this.Bill.id);
            sqlca.ExecuteTransaction(ls_sql);
            // Each negative line whose code appears in sh_tld is matched against positive lines of
            // the same code, and those lines are marked 更正.
            ls_sql = string.Format("select line_no,code,amount,sum_sell from salesitems where id={0} and amount<0 and code in (select code from sh_tld) and type not in ('作废','删除')", this.Bill.id);
            using (IDataReader dr = sqlca.GetTableReader(ls_sql))
            {
                while (dr.Read())
                {
                    li_line_no = dr.IsDBNull(0) ? 0 : dr.GetInt32(0);
                    ls_code = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
                    decimal ld_amount = dr.IsDBNull(2) ? 0.00M : dr.GetDecimal(2);
                    decimal ld_sum_sell = dr.IsDBNull(3) ? 0.00M : dr.GetDecimal(3);
                    // Candidates are ordered so that a line whose sum_sell exactly cancels the
                    // negative sum comes first, then a line whose amount exactly cancels it, then
                    // smaller amounts. For a negative line of amount -3 and sum -30, a line (3,
                    // 30) sorts ahead of a line (2, 20).
                    ls_sql = string.Format(@"select line_no,amount,sum_sell from salesitems where id={0} and code='{1}' and amount>0 and ifnull(specflag,'')<>'更正' and type not in ('作废','删除')
						order by (case when sum_sell=0 - ({2}) then 0 else 1 end),
								 (case when amount=0 - ({3}) then 0 else 1 end),
								 amount asc", this.Bill.id, MySqlConnector.MySqlHelper.EscapeString(ls_code), ld_sum_sell, ld_amount);
                    using (IDataReader dr1 = sqlca.GetTableReader(ls_sql))
                    {
                        while (dr1.Read())
                        {
                            li_line_no = dr1.IsDBNull(0) ? 0 : dr1.GetInt32(0);
                            decimal ld_cur_amou = dr1.IsDBNull(1) ? 0.00M : dr1.GetDecimal(1);
                            decimal ld_cur_sell = dr1.IsDBNull(2) ? 0.00M : dr1.GetDecimal(2);
                            ls_sql = string.Format("update salesitems set specflag='更正' where id={0} and line_no={1}", this.Bill.id, li_line_no);
                            sqlca.ExecuteTransaction(ls_sql);
                            ld_amount = ld_amount + ld_cur_amou;
                            // Marking stops once the marked quantity covers the negative one. For
                            // -5 against lines of 2 and 4, -5+2=-3 continues and -3+4=1 stops, so
                            // both lines are marked.
                            if (ld_amount >= 0.00M)
                            {
                                break;
                            }
                        }
                    }
                }
            }


            Console.WriteLine("3    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // uf_setCents returns 0 on failure and puts its reason in Errmsg.
            if (this.uf_setCents() == 0)
            {
                uf_errorwait(Errmsg);
                return 0;
            }

            Console.WriteLine("4    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // When nothing has been paid yet, the sale is not 赠送 and mast_pay is not YES, the
            // whole pay_total is tendered as cash through ue_key_cash. Because paid is 0 and must
            // be less than pay_total, this runs only when pay_total is positive.
            if ((this.Bill.paid == 0.00M) && (this.Bill.paid < this.Bill.pay_total) && (this.Bill.selltype != "赠送") && iw_parent.SYS.posetup["mast_pay"] != "YES")
            {
                this.iCommand = this.Bill.pay_total.ToString("0.00");
                li_rc = this.ue_key_cash();
                if (li_rc != 1)
                    return 0;
            }
            else if (this.Bill.selltype == "网上商城")
            {
                // An online-mall sale is always settled by tendering the full pay_total as cash;
                // the online-mall branch further down renames that cash tender 网上商城.
                this.iCommand = this.Bill.pay_total.ToString("0.00");
                li_rc = this.ue_key_cash();
                if (li_rc != 1)
                    return 0;
            }

            // Only 现金, 代金券 or 抵用券 tenders count as a reason to open the drawer.
            ls_sql = string.Format("select 1 from salestender where id={0} and payment in ('现金','代金券','抵用券')", Bill.id);
            if (!sqlca.Exists(ls_sql))
                lb_open = false;

            // Reloads the bill so that paid, pay_total and rulecut include any tender added just
            // above.
            uf_reload_billinfo(this.Bill.id, null, false);

            // Payment only has to cover pay_total less rulecut: with pay_total 100 and rulecut 10,
            // a payment of 90 passes and 89 fails. pay_total is then lowered, and the later print
            // threshold and prize amount use the lowered value.
            if (this.Bill.rulecut > 0.00M)
            {
                if (this.Bill.paid < (this.Bill.pay_total - this.Bill.rulecut))
                {
                    this.uf_errorwait("付款金额小于收银金额1!");
                    return 0;
                }

                this.Bill.pay_total = this.Bill.pay_total - this.Bill.rulecut;
            }
            else
            {
                // A shortfall is tolerated when it is under 0.1 or when paid reaches total. With
                // pay_total 100.05 and paid 100.00, the 0.05 gap passes.
                if ((this.Bill.paid < this.Bill.pay_total) && ((this.Bill.pay_total - this.Bill.paid) >= 0.1M) && this.Bill.paid < this.Bill.total)
                {
                    this.uf_errorwait("付款金额小于收银金额1!");
                    return 0;
                }
            }

            //自动分券
            if (iw_parent.SYS.posetup["autofq"] == "YES" && iw_parent.SYS.posetup["showfq"] == "YES")
            {
                xdic dt = new xdic();
                dt["tbname"] = "salesitems";
                dt["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
                dt["posid"] = this.iw_parent.SYS.posid;
                dt["receipt"] = this.Bill.receipt;
                dt["vip_type"] = this.Bill.vip_type;
                dt["region"] = "增加用户选券接口";
                sf = uf_cardfq(sqlca, dt);
            }

            // Counts the distinct deferred card-type payments, those with status -1 or -2, that
            // are still to be settled.
            ls_str = string.Format(@"select count(distinct payment) from salestender 
				where id={0} and payment in ('提货卡','储值卡','积分','折扣券','代金券','微卡券') and status in (-1,-2)", Bill.id);

            li_rc = sqlca.GetInt32(ls_str);
            if (li_rc >= 1)
            {
                ls_str = string.Format("select 1 from salestender where id={0} and cardid<>'' and payment in ('提货卡','储值卡','积分','折扣券','代金券','微卡券') and status in (-1,-2) group by cardid,card_face,cardtype having count(*)>1", Bill.id);
                bool add = false;
                // Any deferred card payment is settled by uf_salestender_pay; a result other than
                // 1 stops the sale.
                li_rc = uf_salestender_pay(sqlca, null, add, false, false, false);
                if (li_rc != 1)
                {
                    this.uf_errorwait("系统暂时只支持一种后结帐支付方式!");
                    return 0;
                }
            }


            ls_str = string.Format(@"select 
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
					{1} as returngoods,
					billid 
				from salestender 
				where id={0} 
					and payment in ('提货卡','储值卡','积分','折扣券') and status in (-1,-2) 
				group by 
					line_no,
					(case when payment='提货卡' then '储值卡' else payment end),
					cardid,
					card_face,
					(case when payment='积分' then '' else acceptid end),
					cardtype,
					billid", Bill.id, Bill.ReturnGoods);
            List<xdic> paylist = sqlca.GetSQLJSon(ls_str);

            bool bbb = false;

            // From here ls_sql collects every statement of the batch, which runs once in the
            // transaction further down.
            ls_sql = string.Empty;

            // This path handles member top-up or card issue: the sales roomid is 会员充值 or 会员办卡, or
            // the bill holds one of the listed codes.
            ls_str = string.Format(@"select 1 from sales where id={0} and roomid in ('会员充值','会员办卡')
union all
select 1 from salesitems where id={0} and code in ('26666666','28888888','27777777')
				", Bill.id);
            if (sqlca.Exists(ls_str))
            {
                if (ls_orderid == string.Empty || !sqlca.Exists(string.Format("select 1 from vip_orders where billid='{0}' and status=1", ls_orderid)))
                {
                    // Top-up bills may not mix in ordinary goods.
                    ls_str = string.Format("select 1 from salesitems where id={0} and code not in ('26666666','28888888','27777777')", Bill.id);
                    if (sqlca.Exists(ls_str))
                    {
                        this.uf_errorwait("会员充值状态不能录入商品!");
                        return 0;
                    }

                    // Each card face (barcode) may appear only once among live lines.
                    ls_str = string.Format("select 1 from salesitems where id={0} and type not in ('删除','作废') group by barcode having count(*)>1", Bill.id);
                    if (sqlca.Exists(ls_str))
                    {
                        this.uf_errorwait("会员充值卡号重复!");
                        return 0;
                    }
                    ls_str = string.Format("select * from sales where id={0}", Bill.id);
                    // First throws InvalidOperationException if no sales row exists for the id,
                    // and this method does not catch it.
                    xdic sales = sqlca.GetSQLJSon(ls_str).First();
                    // The order id joins posid, selldate formatted as yyMMddHHmmss, and xapi.right
                    // applied to the receipt with 6.
                    ls_orderid = sales.GetString("posid") + sales.GetDateTime("selldate").ToString("yyMMddHHmmss") + xapi.right(sales.GetString("receipt"), 6);
                    sales["billid"] = ls_orderid;

                    //取日志依据
                    ls_str = string.Format(@"select 
						vip_cards.book_id,
						salesitems.uncode as card_id,
						salesitems.barcode as card_face,
						salesitems.*
						from salesitems left join vip_cards on vip_cards.card_id=salesitems.uncode
						where salesitems.id={0}
							and salesitems.type not in ('作废','删除')
					", Bill.id);
                    // Live lines are joined to vip_cards for book_id, exposing uncode as card_id
                    // and barcode as card_face. The sales record carrying them is passed to
                    // uf_salesitems_salecard or uf_salesitems_supply.
                    sales["salesitems"] = sqlca.GetSQLJSon(ls_str);

                    ls_str = string.Format(@"select * from salestender where id={0}", Bill.id);
                    sales["salestender"] = sqlca.GetSQLJSon(ls_str);

                    // Order header with sum_pay 0, state 1 and status 0, keyed by the derived
                    // order id.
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

                    // Both branches write the order with "replace". A new order is issued or
                    // topped up at once; an order that already exists is checked through
                    // GetSupplyResult and handled only when that check returns 0.
                    ls_str = string.Format("select 1 from vip_orders where billid='{0}'", ls_orderid);
                    if (!sqlca.Exists(ls_str))
                    {
                        ls_str = ForestJson.to_sql(order, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume,status,isupload,proresult,remark");
                        this.sqlca.ExecuteTransaction(ls_str);
                        li_rc = 0;
                    }
                    else
                    {
                        ls_str = ForestJson.to_sql(order, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,parm,sum_pay,state,resume,status,isupload,proresult,remark");
                        this.sqlca.ExecuteTransaction(ls_str);
                        li_rc = GetSupplyResult(ls_orderid, ls_result);
                    }

                    // 会员办卡 issues cards and any other room tops them up, both against the zgcard
                    // connection. A non-1 result returns 0 before the batch runs, but the
                    // vip_orders row written above has already been executed.
                    if (Bill.roomid == "会员办卡")
                    {
                        if (li_rc == 0)
                        {
                            li_rc = this.uf_salesitems_salecard(sqlca, zgcard!, sales);
                            if (li_rc != 1)
                                return 0;
                        }
                    }
                    else
                    {
                        if (li_rc == 0)
                        {
                            li_rc = this.uf_salesitems_supply(sqlca, zgcard!, sales);
                            if (li_rc != 1)
                                return 0;
                        }
                    }
                    li_rc = 1;
                    if (li_rc != 1)
                        return 0;

                }

                try
                {
                    // uf_gettotal returns SQL to append and sets ld_tender by reference; ld_tender
                    // is later shown as 找钱. An exception ends the method before any batch
                    // statement runs.
                    ls_sql += this.uf_gettotal(ref ld_tender, Bill.roomid);
                }
                catch (Exception ex)
                {
                    this.uf_errorwait(ex.Message);
                    return 0;
                }
            }
            else
            {
                // && binds tighter than ||, so this reads: (VIP_STORE is YES and a member is set)
                // or showstore.
                if (iw_parent.SYS.VIP_STORE == "YES" && Bill.vip != null && Bill.vip != string.Empty || Bill.showstore)
                {
                    // Overpayment with a fractional part, of at least 0.1, marks the change to be
                    // stored. With paid 100 and pay_total 98.5 the difference is 1.5, which sets
                    // ab_show; a difference of 2.00 or 0.05 does not.
                    if ((this.Bill.paid - this.Bill.pay_total) != Math.Truncate(this.Bill.paid - this.Bill.pay_total) && ((this.Bill.paid - this.Bill.pay_total) >= 0.1M))
                        ab_show = true;
                    if (Bill.showstore)
                        ab_show = true;
                    // Storing change applies only when ReturnGoods is 1, whatever the checks above
                    // decided.
                    if (this.Bill.ReturnGoods != 1)
                        ab_show = false;
                    if (ab_show)//会存零操作
                    {
                        if (this.Bill.vip == null || this.Bill.vip == string.Empty)
                        {
                            // Storing change needs a member, so uf_customerid is asked for one; a
                            // non-1 result stops the sale.
                            li_rc = this.uf_customerid(false, "");
                            if (li_rc != 1)
                                return 0;
                        }
                    }
                }

                // A 优惠券 tender is folded into the item prices instead of remaining a payment.
                ls_str = string.Format("select 1 from salestender where id={0} and payment='优惠券'", Bill.id);
                if (sqlca.Exists(ls_str))
                {
                    //组合金额
                    ls_str = string.Format("select line_no,sum_sell,pay_info from salesitems where id={0} and pay_info is not null and pay_info<>'' and pay_info like '%优惠券%'", Bill.id);
                    List<xdic> list1 = sqlca.GetSQLJSon(ls_str);
                    ls_str = string.Empty;
                    foreach (xdic dw_1 in list1)
                    {
                        var ls_pay_info = ForestJson.GetItem(dw_1, "pay_info");
                        // pay_info is wrapped in braces and # becomes a double quote before
                        // parsing. For example, #优惠券#:5 becomes {"优惠券":5}. Rows that do not parse
                        // are skipped.
                        ls_pay_info = "{" + ls_pay_info + "}";
                        xdic? dt = xjson.to_object(ls_pay_info.Replace("#", "\"")) as xdic;
                        if (dt == null)
                            continue;

                        // The amount is parsed with the invariant culture; a bad value stops the
                        // sale before any update has run.
                        if (!decimal.TryParse(ForestJson.GetItem(dt, "优惠券"), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal ld_coupon))
                        {
                            this.uf_errorwait("优惠券金额错误!");
                            return 0;
                        }

                        // Builds a SQL expression, not a computed number: sum_sell 50 with coupon
                        // 5 gives "sum_sell = 50 - 5", which the database evaluates to 45.
                        ls_str += string.Format("update salesitems set sum_sell = {2} - {3} where id={0} and line_no={1};"
                            , Bill.id, ForestJson.GetItem(dw_1, "line_no"), ForestJson.GetItem(dw_1, "sum_sell"), ld_coupon.ToString(CultureInfo.InvariantCulture));
                    }
                    // The coupon tenders are deleted in the same transaction as the price updates,
                    // so the coupon is not counted both as a payment and as a price cut.
                    if (ls_str != string.Empty)
                    {
                        ls_str += string.Format("delete from salestender where id={0} and payment='优惠券';", Bill.id);
                        if (!this.sqlca.ExecuteSQLTransaction(ls_str))
                        {
                            this.uf_errorwait(sqlca.ErrorMessage);
                            return 0;
                        }
                    }
                }

                //网上商城付款
                ls_str = string.Format("select (case when seller in ('网上商城','批发销售') then seller else '' end) as seller from sales where id={0}", Bill.id);
                ls_type = sqlca.GetString(ls_str);
                if (ls_type == "网上商城")
                {
                    // The insert built here is not run: the vip_orders replace built from
                    // Bill.ExportJson and the cash-to-网上商城 tender update join the batch.
                    ls_str = string.Format("insert into vip_orders(paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume,status)\r\n" +
                        "select '网上商城',now(),cardid,'{1}','',posid,receid,cardid,'网上商城','网上商城',cardid,'',0,-1,'网上商城',1 from sales where id={0};\r\n" +
                        "update salestender set payment='网上商城' where id={0} and payment='现金';", Bill.id, SYS.Organ);

                    // The order row starts from Bill.ExportJson; the member value serves as both
                    // billid and card_id.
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
                    ls_sql += string.Format("update salestender set payment='网上商城' where id={0} and payment='现金';", Bill.id);
                    // Replaces any existing vip_orders row for the same key, with statements
                    // ending in ';' so they join the batch.
                    ls_str = ForestJson.to_sql(vip_order, "vip_orders", "replace", "paytype,busdate,billid,organ,depart,posid,receid,receipt,debittype,payment,card_id,card_face,sum_pay,state,resume,status", "", ";", 0);
                    ls_sql += ls_str;
                }

                // Member points are added only for ordinary or wholesale sales, not online-mall
                // ones.
                if (this.Bill.vip != string.Empty && (ls_type == string.Empty || ls_type == "批发销售"))
                {
                    ls_integral = uf_autointegral();
                    ls_sql += ls_integral;
                }

                try
                {
                    ls_sql += this.uf_gettotal(ref ld_tender, ls_type);
                }
                catch (Exception ex)
                {
                    this.uf_errorwait(ex.Message);
                    return 0;
                }
            }

            Console.WriteLine("5    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            try
            {
                // uf_get_autofx runs only when ReturnGoods is 1. If it throws 用户取消, the sale ends
                // quietly; any other exception shows its message first.
                if (this.Bill.ReturnGoods == 1)
                {
                    ls_sqlfx = this.uf_get_autofx();
                    ls_sql += ls_sqlfx;
                }
            }
            catch (Exception e)
            {
                if (e.Message != "用户取消")
                    uf_errorwait(e.Message);
                return 0;
            }
            finally
            { }

            Console.WriteLine("6    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            // Online payment tenders are read before the commit, with receid and receipt attached.
            // The background WkqProcess thread later works on this list, not on Bill.
            ls_str = string.Format("select '{1}' as receid,'{2}' as receipt,salestender.* from salestender where id={0} and payment in ('微卡券','微支付','支付宝')", Bill.id, Bill.receid, Bill.receipt);
            salestender = sqlca.GetSQLJSon(ls_str);

            // Every statement gathered in ls_sql, plus the balance check, shares this one
            // transaction, so a failed check leaves none of it applied.
            using (var trans = sqlca.BaseConnection.BeginTransaction())
            {
                try
                {
                    var cmd = sqlca.BaseConnection.CreateCommand();
                    cmd.Transaction = trans;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = ls_sql;
                    // The very long timeout lets a large batch finish rather than be cut off.
                    cmd.CommandTimeout = 999999;
                    int result = cmd.ExecuteNonQuery();

                    //检查销售，付款是否平衡
                    try
                    {
                        // ld_total is loaded from this query inside the open transaction, and the
                        // balance checks below roll back when it is off.
                        string ls_sql1 = string.Format(@"select sum(case when type in ('付款','找钱') then 0 - sum_sell 
									when type='单品销售' and amount<0 then -99999999 
									when type='赠送' and sum_sell<>0 then 99999999 else sum_sell end) from sell_waste_day where receipt='{0}' and type not in ('网上商城','批发销售','费用收入','费用支出','作废','删除');", this.Bill.receipt);
                        cmd.CommandText = ls_sql1;
                        object lo_total = cmd.ExecuteScalar();
                        // A null or DBNull sum means no rows matched and is read as 0.
                        ld_total = (lo_total == null || lo_total == DBNull.Value) ? 0.00M : Convert.ToDecimal(lo_total);
                        // Each 赠送 line with a non-zero value adds 99999999, so a total above
                        // 9999999 points to a gift priced above zero.
                        if (ld_total > 9999999)
                        {
                            trans.Rollback();
                            this.uf_errorwait("商品赠送处理出错,请检查！");
                            return 0;
                        }
                        else if (ld_total <= -9990000 && Bill.roomid == string.Empty)
                        {
                            trans.Rollback();
                            this.uf_errorwait("商品退货状态异常,请联系客服支持！");
                            return 0;
                        }
                        else if (ld_total != 0.00M && Bill.roomid == string.Empty)//=-99999999 检查是否存在单品退货操作 检查是否存在赠送操作
                        {
                            trans.Rollback();
                            this.uf_errorwait("商品销售与付款金额不平！");
                            return 0;
                        }
                    }
                    catch (Exception ex)
                    { }
                    // On success the tables to upload are listed: vip_info for a member,
                    // vip_orders for an online-mall order.
                    trans.Commit();
                    cmd.Dispose();

                    if (Bill.vip != string.Empty)
                        ls_upitems += ",vip_info";
                    if (ls_type == "网上商城")
                        ls_upitems += ",vip_orders";
                }
                catch (Exception ex)
                {
                    // Rolls back, saves the exception, and writes the failed batch to
                    // logs\errsql_<receipt>_<ticks>.sql. It then rethrows, so the bill stays open
                    // for another attempt.
                    trans.Rollback();
                    xerr.save_exception(ex);
                    uf_errorwait(ex.Message);
                    File.WriteAllText(NoName.ApplicationPath + @"\logs\errsql_" + Bill.receipt + "_" + DateTime.Now.Ticks.ToString() + ".sql", ls_sql);
                    throw ex;
                }
            }

            try
            {
                // Shows the change from uf_gettotal on the customer display; display errors are
                // ignored.
                iw_parent?.n_linedisplay?.DisplayText("找钱", ld_tender);
            }
            catch 
            {
            }
            System.Console.WriteLine("8    " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            try
            {
                // The drawer stays shut only when ctrl_opencasher is YES and no cash-like tender
                // was found.
                if (this.SYS.posetup["ctrl_opencasher"] == "YES" && !lb_open)
                {
                    //不开钱箱
                }
                else
                {
                    iw_parent?.n_cashdrawer?.uf_opendrawer();
                }
            }
            catch (Exception cex)
            {
                xerr.save_exception(cex);
            }

            // Blocks the calling thread for 300 ms before continuing.
            Thread.Sleep(300);

            // Fallback coupon fetch from salesitems_bak once the sale is committed, used when no
            // fetch happened before the commit.
            if (iw_parent.SYS.posetup["autofq"] == "YES" && sf == null)
            {
                xdic dt = new xdic();
                dt["tbname"] = "salesitems_bak";
                dt["selldate"] = DateTime.Today.ToString("yyyy-MM-dd");
                dt["posid"] = this.iw_parent.SYS.posid;
                dt["receipt"] = this.Bill.receipt;
                dt["region"] = "增加用户选券接口";
                sf = uf_cardfq(sqlca, dt);
            }

            if (iw_parent.SYS.posetup["打印中奖信息"] == "YES")
            {
                // Prize information comes from uf_receipt_zj; a positive sum_zj creates a voucher
                // further down.
                zj = uf_receipt_zj(sqlca, Bill.ExportJson());
                ls_upitems += ",account_wkq";
            }

            try
            {
                // 收银员选择 leaves ls_result unchanged, so the receipt still prints. Each of the other
                // three conditions suppresses printing.
                if (SYS.posetup["bill_printer"] == "收银员选择")
                {
                }
                else if (SYS.posetup["sellbill_prn"] == "NO" && !base_function.IsNumber(SYS.posetup["bill_noprint_num"]))
                {
                    ls_result = "不打印";
                }
                else if (SYS.posetup["sellbill_prn"] == "NO" && base_function.IsNumber(SYS.posetup["bill_noprint_num"]) && Bill.pay_total < decimal.Parse(SYS.posetup["bill_noprint_num"]))
                {
                    ls_result = "不打印";
                }
                else if (SYS.posetup["启用打印机"] == "禁用")
                {
                    ls_result = "不打印";
                }

                try
                {
                    if (ls_result != "不打印")
                    {
                        // An empty order id means an ordinary sale. A top-up bill has an order id
                        // and prints only the single call in the else branch.
                        if (ls_orderid == string.Empty)
                        {
                            if (iw_parent.SYS.posetup["realtimeprint"] == "在线打印")
                            {
                                iw_parent.n_printer.uf_printbill(Bill.id, "总计信息", "", "收银打印机", true);
                            }
                            else
                            {
                                //以前打印
                                ls_text = iw_parent.n_printer.uf_printbill(Bill.id, "ALL", ls_type, SYS.posetup["bill_printer"] == "凭证打印机" ? "凭证打印机" : "收银打印机", false);
                                // printer_cut YES, on a printer_type other than other, passes true
                                // to uf_print_text. Text containing [二维码] after its first
                                // character is first rendered through uf_print_bmp.
                                if (iw_parent.SYS.posetup["printer_cut"].ToUpper() == "YES" && iw_parent.SYS.posetup["printer_type"].ToLower() != "other")
                                    iw_parent.n_printer.uf_print_text(ls_text.IndexOf("[二维码]") > 0 ? (object)iw_parent.n_printer.uf_print_bmp(ls_text, "二维码", "") : ls_text, true);
                                else
                                    iw_parent.n_printer.uf_print_text(ls_text.IndexOf("[二维码]") > 0 ? (object)iw_parent.n_printer.uf_print_bmp(ls_text, "二维码", "") : ls_text, false);
                            }


                            // When bill_prn is YES, a 专柜存根联 copy goes to the printer named by
                            // zg_printer; 用户选择 prints none.
                            if (iw_parent.SYS.posetup["bill_prn"] == "YES")
                                switch (iw_parent.SYS.posetup["zg_printer"])
                                {
                                    case "凭证打印机":
                                        iw_parent.n_printer.uf_printbill(Bill.id, "ALL", "专柜存根联", "凭证打印机", true);
                                        break;
                                    case "用户选择":
                                        break;
                                    default:
                                        iw_parent.n_printer.uf_printbill(Bill.id, "ALL", "专柜存根联", "收银打印机", true);
                                        break;

                                }
                        }
                        else
                        {
                            iw_parent.n_printer.uf_printbill(Bill.id, "ALL", "", "收银打印机", true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The print error text is posted in the background, then rethrown to the outer
                    // catch, which saves it; a print failure does not undo the committed sale.
                    _ = Task.Run(async () =>
                    {
                        n_httpobject.GetWebMethodResult("http://pos-reports.example:3000/803.aspx", "POST", null, ex.ToString());
                    });

                    throw;
                }

                if (SYS.posetup["print_bill_duplicate"] == "YES")
                {
                    ls_data = SYS.posetup["print_bill_duplicate_money"];
                    ls_text = this.iw_parent.n_printer.uf_printbill_duplicate(Bill.id);
                    // A duplicate prints only when its text is longer than 10 characters and
                    // pay_total reaches print_bill_duplicate_money. A non-numeric money setting
                    // counts as 0.
                    if (ls_text.Length > 10 && Bill.pay_total >= decimal.Parse(!base_function.IsNumber(ls_data) ? "0" : ls_data))
                        this.iw_parent.n_printer.uf_print_text(ls_text);
                }
            }
            catch (Exception ex)
            {
                xerr.save_exception(ex);
            }
            finally
            {
                // Clears the printer's coupon rows whether printing succeeded or not.
                iw_parent.n_printer.sf = null;
            }

            if (sf != null && sf.Count > 0)
            {
                try
                {
                    // Only rows with a positive send_amou are sent. Any 送返利 row adds account_card
                    // to the upload list.
                    List<xdic> rss = sf.FindAll(row => row.GetDecimal("send_amou") > 0.00M);
                    if (rss.Count > 0)
                    {
                        xdic dt = Bill.ExportJson();
                        dt["selldate"] = DateTime.Now;
                        dt["organ"] = SYS.Organ;
                        dt["card_id"] = dt["vip"];
                        dt["cardid"] = dt["vip"];
                        dt["card_face"] = Bill.card_face;
                        dt["Result"] = sf;
                        ls_upitems += ",account_wkq";
                        if (rss.FindAll(row => row.GetString("ttype") == "送返利").Count > 0)
                            ls_upitems += ",account_card,";

                        dt = this.uf_execute_fq(dt);

                        // Success means ReturnCode is OK. On failure, the message tells the
                        // cashier that coupons can be sent later from the coupon key by entering
                        // the receipt number.
                        if (dt == null || dt.GetString("ReturnCode") != "OK")
                        {
                            this.uf_errorwait("送券失败:" + dt?.GetString("Errmsg") + "\r\n可通过送券按钮输入小票号完成送券!");
                        }
                        else
                        {
                            this.uf_errornowait("折扣券已赠送到帐!");
                            // Coupon numbers print only when at least one row has stype 打印券号码.
                            var xxx = sf.FindAll(row => row.GetString("stype") == "打印券号码");
                            if (xxx != null && xxx.Count > 0)
                            {
                                iw_parent.n_printer.uf_print_cardfq(dt, "");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.uf_errorwait("送券失败:" + ex.Message + "\r\n可通过送券按钮输入小票号完成送券!");
                }
            }

            if (zj != null && zj.GetDecimal("sum_zj") > 0.00M)
            {
                // Prize voucher row, dated today and expiring li_days later, with sum_sell set to
                // the possibly rule-cut pay_total.
                xdic rs = new xdic();
                rs["busdate"] = DateTime.Now;
                rs["book_id"] = "";
                rs["card_id"] = "";
                rs["card_face"] = "";
                // Random().Next(999999) gives 0 to 999998, padded to 8 digits. For example, 4321
                // becomes 00004321, which follows the 12-digit yyMMddHHmmss timestamp.
                rs["card_num"] = DateTime.Now.ToString("yyMMddHHmmss") + new Random().Next(999999).ToString().PadLeft(8, '0');
                rs["billid"] = SYS.posid + " " + Bill.receipt;
                rs["resume"] = "中奖";
                rs["card_type"] = "WKQ9999";
                rs["nature"] = "";
                rs["acceptid"] = "";
                rs["sum_sell"] = this.Bill.pay_total;
                rs["money"] = zj.GetDecimal("sum_zj");
                rs["state"] = 1;
                rs["organ"] = SYS.Organ;
                rs["depart"] = "";
                rs["posid"] = this.SYS.posid;
                rs["receid"] = this.SYS.receid;
                rs["receipt"] = this.Bill.receipt;
                rs["orderid"] = "";
                rs["kd"] = base_function.GenerateGUID().ToLower(); ;

                ls_value = SYS.posetup["ZJQ_ValiDays"];
                if (base_function.IsNumber(ls_value))
                    li_days = int.Parse(ls_value);
                rs["startdate"] = DateTime.Today;
                rs["enddate"] = DateTime.Today.AddDays(li_days);

                // The same insert is written for account_wkq_bak and then, by swapping the table
                // name, for account_wkq. A failure is only shown and does not stop the method.
                ls_sql = ForestJson.to_sql(rs, "account_wkq_bak", "", "busdate,book_id,card_id,card_face,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd", "", ";", 0);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(ls_sql);

                ls_sql = ls_sql.Replace("account_wkq_bak", "account_wkq");
                sb.AppendLine(ls_sql);

                if (!sqlca.ExecuteSQLTransaction(sb.ToString()))
                    uf_errorwait(sqlca.ErrorMessage);

                try
                {
                    iw_parent.n_printer.uf_print_json(rs, NoName.ApplicationPath + @"\PrnStyle\中奖信息\中奖信息凭条.txt");
                }
                catch (Exception ex)
                {
                    xerr.save_exception(ex);
                }
            }

            try
            {
                // The SYS! operator only silences nullability; a missing setting or printer error
                // is saved, not shown.
                if (this.SYS!.posetup["打印停车二维码"].ToUpper() == "YES")
                {
                    iw_parent.n_printer.uf_printplate(Bill.id, "ALL", "", "收银打印机", true);
                }
            }
            catch (Exception cex)
            {
                xerr.save_exception(cex);
            }

            if (ls_upitems != string.Empty)
            {
                // Uploads run on a background thread, so they do not delay the next sale. vip_info
                // is always appended to the table list and errors are swallowed.
                Thread thUpdate = new Thread(() =>
                {
                    try
                    {
                        xdic xd = new xdic();
                        xd["type"] = "up";
                        xd["tbname"] = ls_upitems + ",vip_info,";
                        uf_updown(xd);
                    }
                    catch
                    { }
                });
                thUpdate.IsBackground = true;
                thUpdate.Start();
            }
            if (ls_type == "网上商城" && vip_order != null)
            {
                Thread thUpdate = new Thread(() =>
                {
                    try
                    {
                        // The online-mall order status is pushed on a clone of zgcard, so the
                        // thread does not share that connection.
                        BaseConnection? bf = zgcard!.Clone() as BaseConnection;
                        bf.Open();
                        bf.UpdateOrderStatus(vip_order);
                    }
                    catch
                    { }
                });

                thUpdate.IsBackground = true;
                thUpdate.Start();
            }

            // WkqProcess always runs on its own opened clone of sqlca, using the tender rows
            // captured before the commit.
            Thread thUpdate1 = new Thread(() =>
            {
                try
                {
                    using (SQLDbConnection? bf = this.sqlca!.Clone() as SQLDbConnection)
                    {
                        bf!.Open();
                        WkqProcess(bf, salestender);
                    }
                }
                catch
                { }
            });

            thUpdate1.IsBackground = true;
            thUpdate1.Start();

            // Yields briefly before the screen reset. With ScreenClear NO, the listed windows are
            // passed to ResetSurface; otherwise an empty list is passed.
            await Task.Delay(200);

            iw_parent.ResetSurface(null, iw_parent.SYS.ScreenClear.ToUpper() == "NO" ? "d_output_screen,d_output_total,dw_keys" : "");

            // A new bill_status replaces the finished one; the background threads work from
            // captured locals rather than from Bill.
            Bill = new bill_status();

            return 1;
        }
    }
}
