/*
 * Member card helpers for the POS: building top-up SQL, settling a top-up order's status, checking
 * coupon payments, and two member price rewrites on bill items. ue_key_hmcx applies member special
 * prices (selltype 22) within per-agreement limits, and uf_hyth marks member pickups (selltype 34)
 * within per-period allowances. Both count earlier purchases from the server's vip_hmcx table,
 * split a bill line when only part of it qualifies, and have the lines written back to salesitems
 * before the bill is reloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Data;
using g;


namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {


        /// <summary>
        /// Builds the SQL for a change-to-card deposit without running it: an account_card row
        /// copied from the card, the same row in account_card_bak, and an increase of card_money.
        /// It returns Error after a message when the card is unknown or as_nature is not 02.
        /// </summary>
        public string uf_vipcard_storecash(string as_cardid, string as_nature, decimal ad_money, string as_resume = "续款", string as_posid = "", string as_receid = "", string as_receipt = "")
        {
            string ls_billid = string.Empty;
            string ls_sql = string.Empty;
            string ls_orderid = string.Empty;
            string ls_kd;
            // kd is built from the arguments as passed, before empty ones are filled from SYS and
            // Bill; above 36 characters the receid part is dropped.
            ls_kd = System.DateTime.Today.ToString("yyyyMMdd") + "," + as_posid + "," + as_receid + "," + as_receipt;
            if (ls_kd.Length > 36)
                ls_kd = System.DateTime.Today.ToString("yyyyMMdd") + "," + as_posid + "," + as_receipt;
            if (as_posid == string.Empty)
                as_posid = this.iw_parent.SYS.posid;
            if (as_receipt == string.Empty)
                as_receipt = Bill.receipt;
            if (as_receid == string.Empty)
                as_receid = this.iw_parent.SYS.receid;
            ls_sql = string.Format("select 1 from vip_cards where card_id='{0}'", uf_sql_escape(as_cardid));
            if (!sqlca.Exists(ls_sql))
            {
                uf_errorwait("会员资料不存在!");
                return "Error";
            }
            if (as_nature != "02")
            {
                uf_errorwait("不正确的存零类型");
                return "Error";
            }

            // billid and orderid are posid and receipt joined by a space.
            ls_billid = uf_sql_escape(as_posid + " " + as_receipt);
            ls_sql = string.Format(@"insert into account_card(busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd)
					select
						now() as busdate,
						book_id,
						card_id,
						card_face,
						'{1}' as billid,
						'{2}' as resume,
						'{3}' as nature,
						'' as acceptid,
						0 as sum_sell,
						{4} as money,
						1 as state,
						'{5}' as organ,
						'' as depart,
						'{6}' as posid,
						'{7}' as receid,
						'{8}' as receipt,
						'{1}' as orderid,
						'{9}' as kd
					from vip_cards
					where vip_cards.card_id='{0}';
				", uf_sql_escape(as_cardid), ls_billid, uf_sql_escape(as_resume), uf_sql_escape(as_nature), ad_money, uf_sql_escape(this.iw_parent.SYS.Organ), uf_sql_escape(as_posid), uf_sql_escape(as_receid), uf_sql_escape(as_receipt), uf_sql_escape(ls_kd));
            // Replace renames the table in the single insert built so far, adding a copy aimed at
            // the backup table.
            ls_sql += ls_sql.Replace("account_card", "account_card_bak");
            // A null card_money counts as 0 before ad_money is added.
            ls_sql += string.Format("update vip_cards set vip_cards.card_money = ifnull(vip_cards.card_money,0) + {1} where card_id='{0}';", uf_sql_escape(as_cardid), ad_money);
            return ls_sql;
        }

        public int uf_debitcard_supply(string as_cardtype, string as_type = "", string as_money_type = "", int li_amount = 1)
        {
            // Always returns 0.
            return 0;
        }

        /// <summary>
        /// Settles a top-up order's status. obj1 may carry the server reply as a JSON string or as
        /// a parsed xdic; otherwise the order is read from vip_orders and its result is requested
        /// from the card server. Returns 1 only for status 1.
        /// </summary>
        public int GetSupplyResult(string as_billid, object obj1 = null)
        {
            string ls_sql = string.Empty;
            string b = string.Empty;
            string p = string.Empty;
            string s = string.Empty;
            xdic xd_bill = null;
            if (obj1 is string)
            {
                s = obj1 as string;
                if (s != string.Empty) {
                    b = s;
                }
            }
            else if (obj1 != null && obj1 is xdic) {
                xd_bill = obj1 as xdic;
            }
            if (string.IsNullOrEmpty(b) && xd_bill == null) { 
                ls_sql = $"select * from vip_orders where billid='{uf_sql_escape(as_billid)}'";
                var ds = sqlca.GetSQLJSon(ls_sql);
                if (ds.Count <= 0)
                {
                    uf_errorwait("获取订单信息失败!");
                    return 0;
                }
                try
                {
                    zgcard = uf_server_connect("CardServerInfo");
                }
                catch(Exception ex )
                {
                    uf_errorwait(ex.Message);
                    return 0;
                }
                var dr = ds[0];
                b = zgcard.GetOnlineSupplyResult(xjson.to_string(dr));
            }
            try
            {
                string prores;
                if (xd_bill == null)
                {
                    xd_bill = xjson.to_object(b) as xdic;
                }
                // Status 100 and 404 are stored as they are, 0 becomes -1, and any other status
                // except 1 is copied. The status=0 condition leaves orders that have already left
                // the pending state untouched.
                p =  ForestJson.GetItem(xd_bill, "status");
                ;//返回结果更新
                if (p == "100")
                {
                    ls_sql = $"update vip_orders set status=100,PRORESULT='超时取消订单！' where " +
                        $"billid='{uf_sql_escape(as_billid)}' and status=0";
                    try
                    {
                        this.sqlca.ExecuteTransaction(ls_sql);
                    }
                    catch (Exception ex)
                    {
                        xerr.save_exception(ex);
                        // Rethrown errors reach the outer catch, which logs them again, shows the
                        // message and returns 0.
                        throw ex;
                    }
                    
                    return 0;
                }
                if (p == "404")
                {
                    ls_sql = $"update vip_orders set status=404,PRORESULT='服务器端订单生成失败！' where " +
                        $"billid='{uf_sql_escape(as_billid)}' and status=0";
                    try
                    {
                        this.sqlca.ExecuteTransaction(ls_sql);
                    }
                    catch (Exception ex)
                    {
                        xerr.save_exception(ex);
                        throw ex;
                    }
                    
                    uf_errorwait("服务器端订单生成失败！");
                    return 0;
                }
                if (p != "1")
                {
                    prores = xd_bill.GetString("proresult");
                    ls_sql = $"update vip_orders set status={(p == "0" ? "-1" : p)},PRORESULT='{uf_sql_escape(prores)}' where " +
                        $"billid='{uf_sql_escape(as_billid)}' and status=0";
                    
                    try
                    {
                        this.sqlca.ExecuteTransaction(ls_sql);
                     }
                    catch (Exception ex)
                    {
                        xerr.save_exception(ex);
                        throw ex;
                    }

                    uf_errorwait("交易失败:" + prores);
                    return 0;
                }

                if (zgcard != null) zgcard.Close();
                prores = xd_bill.GetString("proresult");
                // Success writes proresult and status 1 without the status=0 condition.
                ls_sql = $"update vip_orders set proresult='{uf_sql_escape(prores)}',status={p} where billid='{uf_sql_escape(as_billid)}'";
                if (!this.sqlca.ExecuteSQLTransaction(ls_sql)) throw this.sqlca.ex;
            }
            catch(Exception ex)
            {
                xerr.save_exception(ex);
                uf_errorwait(ex.Message);
                return 0;
            }
            obj1 = xd_bill;
            return 1;
        }

        /// <summary>
        /// uf_discounts is started without awaiting, so this returns 0 at once and ignores its
        /// outcome.
        /// </summary>
        public int ue_key_zkq()
        {
            Task<int> sk2 = uf_discounts("会员卡");
            return 0;
        }

        /// <summary>
        /// Same as ue_key_zkq: starts uf_discounts for 会员卡 and returns 0 immediately.
        /// </summary>
        public int ue_key_discounts()
        {
            Task<int> sk2 = uf_discounts("会员卡");
            return 0;
        }

        /// <summary>
        /// Coupon payment. A numeric iCommand sets the amount; otherwise ld_pay stays 0. A paid-up
        /// or empty bill, or failed item verification, returns 0 after a message.
        /// </summary>
        public async Task<int> uf_discounts(string payfs = "会员卡")
        {
            int li_rc = 0;
            decimal ld_pay = 0.00m;
            string ls_region = string.Empty;
            string ls_code = string.Empty;
            xdic dr_parm = new();
            string ls_barcode = string.Empty;
            string ls_sql, ls_result = string.Empty;
            string ls_wkq_type = string.Empty;
            string ls_payment = "折扣券";
            string ls_cardid = string.Empty;
            List<xdic> dw_cards = new();
            StringBuilder sb = new StringBuilder();
            xdic cardJsonData = null;
            string ls_errmsg =string.Empty;
            if (iCommand != string.Empty && base_function.IsNumber(iCommand))
                ld_pay = Math.Round(decimal.Parse(iCommand) + 0.001m, 2);
            // The bill counts as paid once paid reaches the amount due after rulecut, with a
            // tolerance of 0.001.
            if ((Bill.paid >= (Bill.pay_total - Bill.rulecut) + 0.001m))
            {
                uf_errornowait("付款已完成!");
                return 0;
            }
            if (Bill.id <= 0)
            {
                uf_errorwait("平台支付消费必须录入商品!");
                return 0;
            }
            li_rc = uf_salesitems_verify();
            if (li_rc != 1)
            {
                uf_errorwait(Errmsg);
                return 0;
            }

            //折扣券免密验证
            if (cardJsonData.GetString("nature") == "折扣券" || cardJsonData.GetString("nature") == "抵用券"
                || cardJsonData.GetString("nature") == "代金券")
            {
                // Conditions come from uf_cardyq. When there are none, only 折扣券 is refused; other
                // coupon types go on to payment.
                var li_cards = uf_cardyq(sqlca, Bill, ls_wkq_type);
                if (li_cards is null || li_cards.Count <= 0)
                {
                    if (cardJsonData.GetString("nature") == "折扣券")
                    {
                        uf_errorwait("当前卡券不满足使用条件!");
                        return 0;
                    }
                }
                else
                {
                    // A condition is met when its rec_money reaches the card value. Otherwise the
                    // message uses the cheapest condition (by sum_sell) whose money_pre covers the
                    // card value, or else the first condition, and shows its money and money_pre.
                    var findData = li_cards.FindAll(row => row.GetDecimal("rec_money") >= cardJsonData.GetDecimal("card_money"));
                    if (findData is null || findData.Count <= 0)
                    {
                        var li_imb = li_cards.
                         FindAll(row => row.GetDecimal("money_pre") >= cardJsonData.GetDecimal("card_money")).OrderBy(row => row.GetDecimal("sum_sell")).FirstOrDefault();
                        if (li_imb == null)
                            li_imb = li_cards.FirstOrDefault();

                        ls_errmsg = string.Format("购买{0}元指定商品,才使用{1}元折扣券!", li_imb.GetDecimal("money").ToString("0.00"), li_imb.GetDecimal("money_pre").ToString("0.00"));
                        uf_errorwait(ls_errmsg);
                        return 0;
                    }
                }

                //获取卡券信息
                li_rc = uf_payment(ls_payment, ld_pay, ls_cardid, ls_region, "", iw_parent.SYS.Organ, "", 0);
                // The coupon tender is recorded with uf_payment; a failure returns 0.
                if (li_rc != 1)
                {
                    return 0;
                }
                
            }
            // Also returns 1 when the nature is not a coupon type, with nothing recorded.
            return 1;
        }

        /// <summary>
        /// Member special-price purchase. Returns 0 for a missing, closed (state 4 or more) or
        /// non-member bill, or when any item already has selltype 22, so it applies once per bill.
        /// A failed server connection shows a message and returns 1.
        /// </summary>
        public int ue_key_hmcx()
        {
            string ls_sql, ls_codelist, ls_billid;
            List<g.xdic> li_sales = null;
            List<g.xdic> li_pop = null;
            List<g.xdic> li_ord = new();
            List<g.xdic> li_filtered = null;
            decimal ld_stock, ld_amount;
            int li_len;
            g.xdic dr_sales = null;
            DateTime ldt_date = new(2000, 1, 1);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            BaseConnection zg = null;

            if (Bill.id <= 0) return 0;
            if (Bill.state >= 4) return 0;
            if (Bill.vip == string.Empty) return 0;
            ls_sql = $"select 1 from salesitems where id={Bill.id} and selltype=22 and type not in ('作废','删除')";
            if(sqlca.Exists(ls_sql)) return 0;
            try { 
                zg = uf_server_connect("ServerConfig");
            } catch {
                uf_errornowait("无法连接后台服务器,无法享受优惠!");
                return 1;
            }
            ls_sql = $"select * from salesitems where id={Bill.id} and type not in ('作废','删除')";
            li_sales = sqlca.GetSQLJSon(ls_sql);
            // Quoted, comma-separated item codes for the IN list.
            ls_codelist = "'"+string.Join("','", li_sales.Select(row=>row.GetString("code")))+"'";
            // Rule items valid today for codes on the bill, for the member's vip type (matched as
            // a substring) or for all types (empty vip_type).
            ls_sql = $@"select 
					concat('[',commodity.code,']',commodity.name,']') as name,
					commodity.spec,
					commodity.sort,
					commodity.unit,
					commodity.costprice,
					commodity.price,
					pop_info.* 
				from pop_info,commodity 
				where pop_info.enddate>=date_format(now(),'%Y-%m-%d') 
					and pop_info.startdate<=date_format(now(),'%Y-%m-%d') 
					and pop_info.bill_type='会员特价购' 
					and ((pop_info.vip_type like '%{Bill.vip_type}%' and '{Bill.vip_type}'<>'') or pop_info.vip_type='')
					and pop_info.code in ({ls_codelist})
					and commodity.code=pop_info.code";
            li_pop = sqlca.GetSQLJSon(ls_sql);
            // Rule rows are grouped by billid. Each group's header row (same billid, empty code)
            // becomes an agreement in li_ord, which carries the agreement limit maxamou_buy and
            // the type.
            var li_actvt_agmts = li_pop.GroupBy(row => Tuple.Create(row.GetString("billid")));
            foreach(var li_actvt_agmt in li_actvt_agmts)
            {
                ls_billid = li_actvt_agmt.Key.Item1;
                ls_sql = $"select * from pop_info where billid='{ls_billid}' and bill_type='会员特价购' and code=''";
                li_filtered = sqlca.GetSQLJSon(ls_sql);
                li_ord.AddRange(li_filtered);
            }
            foreach(var agmt in li_ord )
            {

                DateTime ldt_begin;
                // 每日限量 counts from today and other types from the agreement's startdate; either
                // way the server query covers only the single day that starts at ldt_begin.
                if (agmt.GetString("type") == "每日限量")
                {
                    ldt_begin = DateTime.Today;
                }
                else
                {
                    ldt_begin = agmt.GetDateTime("startdate");
                }
                //statement to calculate the quantity and sales of commodity on the day
                ls_sql = $@"select code,count(*) as nums,sum(amount) as amount from vip_hmcx where card_id='{Bill.vip}'
							and busdate>='{ldt_begin.ToString("yyyy-MM-dd")}' and busdate<date_add('{ldt_begin.ToString("yyyy-MM-dd")}',interval 1 day)
							and bill_type='会员限量促销' group by code";
                li_filtered = zg.GetSQLJSon(ls_sql);
                // nums adds up the per-code record counts, so it is the number of earlier purchase
                // records; reaching maxamou_buy disables the agreement.
                agmt["nums"] = li_filtered.Sum(row => (row.GetDecimal("nums"))); 
                agmt["amount"] = li_filtered.Sum(row => (row.GetDecimal("amount"))); 
                if (agmt.GetDecimal("nums") >= agmt.GetDecimal("maxamou_buy"))
                {
                    agmt["state"] = "禁用";
                    continue;
                }
                
                // Per item: acc_amou is the quantity already bought, amount_buy the quantity on
                // this bill, and stock_amou what is still allowed, min(amount_buy, maxamou_buy −
                // acc_amou). A limit of 3, 1 bought and 5 on the bill give 2; 0 or less disables
                // the item.
                var agmt_items = li_pop.FindAll(row=>row.GetString("billid")==agmt.GetString("billid"));
                foreach(var item in  agmt_items)
                {
                    //需要减去已销售的数量
                    item["acc_amou"] =  li_filtered.FindAll(row => row.GetString("code") == item.GetString("code")).Sum(row => row.GetDecimal("amount"));
                    item["amount_buy"] = li_sales.FindAll(row => row.GetString("code")== item.GetString("code")).Sum(row => row.GetDecimal("amount"));
                    item["stock_amou"] = item.GetDecimal("maxamou_buy") - item.GetDecimal("acc_amou") >= item.GetDecimal("amount_buy")
                        ? item.GetDecimal("amount_buy") : item.GetDecimal("maxamou_buy") - item.GetDecimal("acc_amou");
                    item["sum_sell"] = li_sales.FindAll(row => row.GetString("code") == item.GetString("code")).Sum(row => row.GetDecimal("sum_sell"));
                    // sale_price is the bill's average unit price for the code.
                    item["sale_price"] = item.GetDecimal("sum_sell") / item.GetDecimal("amount_buy");//取均价优惠
                    if (item.GetDecimal("stock_amou") <= 0)
                        item["state"] = "禁用";
                }
                // Enabled items are sorted by saving, (sale_price − spec_price) × stock_amou,
                // largest first. The first maxamou_buy of them get ifchoosed, so the agreement
                // limit counts products, not units.
                var li_goods = agmt_items.FindAll(row => row.GetString("state") != "禁用" && row.GetDecimal("stock_amou") > 0)
                    .OrderByDescending(row=>row.GetDecimal("sale_price")*row.GetDecimal("stock_amou") - row.GetDecimal("stock_amou")*row.GetDecimal("spec_price"));
                if (li_goods == null || li_goods.Count() <= 0)
                {
                    agmt["state"] = "禁用";
                    continue;
                }
                else
                {
                    //将符合下面规则的商品优惠价标出
                    ld_stock = agmt.GetDecimal("maxamou_buy");
                    ld_amount = ld_stock;
                    foreach(var li_item in li_goods)
                    {
                        if (ld_amount <= 0) break;
                        li_item["ifchoosed"] = 1;
                        ld_amount -= 1;
                    }
                    agmt["items"] = li_goods;
                }
            }
            li_filtered = li_ord.FindAll(row => row.GetString("state") != "禁用");
            if (li_filtered == null || li_filtered.Count <= 0)
            {
                uf_errornowait("暂无商品优惠");
                return 0;
            }
            //验证录入商品数量不能大于结算单数量
            foreach(var agmt in li_filtered )
            {
                ld_stock = agmt.GetDecimal("maxamou_buy");
                // An agreement with more rule products than maxamou_buy is refused outright.
                ld_amount = li_pop.FindAll(row => row.GetString("billid") == agmt.GetString("billid")).Count();
                if (ld_amount > ld_stock)
                {
                    uf_errornowait("选择的商品超过允许品项!");
                    return 0;
                }
            }

            //执行优惠后的折扣价
            li_len = Bill.lastrow;
            dr_sales = null;
            // Each rule item's stock_amou is spread over its 单品销售 lines in order. A line that fits
            // is repriced whole at spec_price with selltype 22; otherwise it is split. Example: 5
            // units for 50.00, with 2 allowed at spec_price 8, keep 2 units at 16.00 on the
            // original line and add a clone of 3 units at 30.00 (price 10) numbered after lastrow.
            foreach(var li_order in li_pop)
            {
                ld_amount = li_order.GetDecimal("stock_amou");

                var li_sale =li_sales.FindAll(row => row.GetString("code") == li_order.GetString("code") && row.GetString("type") == "单品销售");
                foreach(var li_item in li_sale)
                {
                    if (ld_amount <= 0) break;
                    //full-amount of the agreement purchase
                    if (ld_amount >= li_item.GetDecimal("amount"))
                    {
                        li_item["sum_sell"] = li_item.GetDecimal("amount") * li_order.GetDecimal("spec_price");
                        li_item["sell_price"] = li_order["spec_price"];
                        li_item["selltype"] = 22;
                        ld_amount -= li_item.GetDecimal("amount");
                    }
                    else
                    {
                        li_len += 1;
                        dr_sales = ForestJson.Clone(li_item);
                        dr_sales["sum_sell"] = dr_sales.GetDecimal("sum_sell") / dr_sales.GetDecimal("amount")
                                               * (dr_sales.GetDecimal("amount") - ld_amount);
                        dr_sales["amount"] = dr_sales.GetDecimal("amount") - ld_amount;
                        dr_sales["sell_price"] = Math.Round(dr_sales.GetDecimal("sum_sell") / dr_sales.GetDecimal("amount"),2);
                        dr_sales["line_no"] = li_len;
                        ;
                        li_item["amount"] = ld_amount;
                        li_item["sum_sell"] = ld_amount * li_order.GetDecimal("spec_price");
                        li_item["sell_price"] = li_order.GetDecimal("spec_price");
                        li_item["selltype"] = 22;
                        // A clone worth under 0.01 is dropped and its units are added back to the
                        // original line, whose sum_sell stays at the special price.
                        if (dr_sales.GetDecimal("sum_sell") < 0.01m)
                        {
                            li_item["amount"] = li_item.GetDecimal("amount")+ dr_sales.GetDecimal("amount");
                            dr_sales = null;
                        }
                        ld_amount = 0;
                    }

                }
                if (dr_sales != null)
                {
                    li_sales.Add(dr_sales);
                    dr_sales = null;
                }
            }
            //保存筛选
            ls_sql = $"delete from salesitems where id={Bill.id} and type not in ('作废','删除');";
            sb.AppendLine(ls_sql);
            ls_sql = ForestJson.to_sql(li_sales, "salesitems", "", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,specflag,qflag,barcode,uncode,seller,pay_info,disc_info", "", ";");
            sb.AppendLine(ls_sql);
            try
            {
                this.sqlca.ExecuteTransaction(sb.ToString());
             }
            catch (Exception ex)
            {
                xerr.save_exception(ex);
                throw ex;
            }
            uf_errornowait("已执行特价购优惠!");
            // The bill is reloaded so totals reflect the new prices.
            uf_reload_billinfo(Bill.id, null, true);
            return 1;
        }

        /// <summary>
        /// Writes the pickup lines from uf_hyth with replace, which overwrites existing line
        /// numbers and adds clones, then reloads the bill. Returns 0 when nothing qualified.
        /// </summary>
        public int ue_key_hyth()
        {
            string ls_sql;
            var li_list = uf_hyth();
            if (li_list == null || li_list.Count <= 0) return 0;

            ls_sql = ForestJson.to_sql(li_list, "salesitems", "replace", "id,line_no,selldate,code,amount,sum_sell,sum_price,depart,discount,price,sell_price,agio,zg_agio,disc_num,type,selltype,isplu,specflag,qflag,barcode,uncode,seller,pay_info,disc_info", "", ";");
            try
            {
                this.sqlca.ExecuteTransaction(ls_sql);
            }
            catch (Exception ex)
            {
                xerr.save_exception(ex);
                throw ex;
            }
            uf_errornowait("已进行提货出库!");
            uf_reload_billinfo(Bill.id, null, true);
            return 1;
        }

        /// <summary>
        /// Member pickup: returns the bill lines to write. It returns null when there is no bill or
        /// member, when the connection takes over 2 seconds, or when the server is not connected.
        /// </summary>
        public List<g.xdic> uf_hyth()
        {
            AutoResetEvent signal = new AutoResetEvent(false);
            string ls_sql = string.Empty;
            List<g.xdic> dw_order = null;
            List<g.xdic> dw_sales = null;
            List<g.xdic> dw_newsales = new();
            BaseConnection zg = null;
            string ls_codelist = string.Empty;
            string ls_type;
            DateTime ldt_begin;
            DateTime ldt_end;
            decimal ld_qty, ld_totqty, ld_amount;
            int li_len = 0;
            xdic dr_sales = null;
            if (Bill.id <= 0)
                return null;
            if (Bill.vip == string.Empty)
                return null;
            // Bill lines with commodity data, in line order, so earlier lines receive the
            // allowance first.
            ls_sql = $@"select 
					salesitems.*,
					commodity.name,
					commodity.spec,
					commodity.unit,
					salesitems.sum_sell as sum_price1
				from salesitems inner join commodity on commodity.code=salesitems.code
				where salesitems.id={Bill.id} 
					and salesitems.type not in ('作废','删除') 
					order by salesitems.line_no";
            dw_sales = sqlca.GetSQLJSon(ls_sql);
            //获取服务器上优惠的商品
            ls_sql = $@"select * from pop_info where enddate>=date_format(now(),'%Y-%m-%d') 
				and startdate<=date_format(now(),'%Y-%m-%d') and bill_type='会员提货设置' 
				and ((vip_type like '%{Bill.vip_type}%' and '{Bill.vip_type}'<>'') or vip_type='') 
				and remark in ('{Bill.card_face}','%')
				and code in (select code from salesitems where id={Bill.id});";
            // Pickup rules valid today for the member type, with remark equal to the card face or
            // a literal %, limited to codes on the bill.
            dw_order = sqlca.GetSQLJSon(ls_sql);
            //链接服务器
            new Thread(() => { 
                Thread.CurrentThread.IsBackground = true;
                try
                {
                    try
                    {
                        zg = uf_server_connect("ServerConfig");
                    }
                    catch {
                    }
                }
                finally
                {
                    if (signal != null)
                    {
                        try
                        {
                            signal.Set();
                        }
                        catch
                        {

                        }
                    }
                }
            }).Start();
            // The connection runs on a background thread that always sets the signal, even when
            // connecting throws; waiting longer than 2 seconds closes the handle and returns null.
            if(!signal.WaitOne(2000))
            {
                signal?.Close();
                return null;
            } else
            {
                signal?.Close();
            }
            if (zg == null) return null;
            if (!zg.IsConnected)
            {
                Errmsg="服务器连接失败!";
                return null;
            }
            // Counting window per rule type: by default the current calendar month, 两月提货 this
            // month and next, 每日提货 today, and 两日提货 yesterday and today. Earlier pickups of those
            // codes by card face are summed on the server.
            var differenceData = dw_order.GroupBy((row) => Tuple.Create(row.GetString("type")));
            foreach (var dif_key in differenceData)
            {
                ls_type = dif_key.Key.Item1;
                ldt_begin = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                switch (ls_type)
                {
                    //获取每月累计数据
                    case "两月提货":
                        ldt_end = ldt_begin.AddMonths(2).AddDays(-1);
                        break;
                    case "每日提货":
                        ldt_begin = DateTime.Today;
                        ldt_end = ldt_begin;
                        break;
                    case "两日提货":
                        ldt_begin = DateTime.Today.AddDays(-1);
                        ldt_end = DateTime.Today;
                        break;
                    default:
                        ldt_end = ldt_begin.AddMonths(1).AddDays(-1);
                        break;
                }
                ls_codelist = "'" + string.Join("','", dw_order.FindAll(row=>row.GetString("type")==ls_type).Select(row=>row.GetString("code"))) + "'";
                ls_sql = $@"select code,sum(amount) as amount from vip_hmcx 
					where card_face='{Bill.card_face}' and busdate>='{ldt_begin.ToString("yyyy-MM-dd")}' and busdate<date_add('{ldt_end.ToString("yyyy-MM-dd")}',interval 1 day)
						and bill_type='会员提货设置'
						and code in ({ls_codelist}) group by code;";
                var dw_hmcx = zg.GetSQLJSon(ls_sql);
                if (dw_hmcx is not null && dw_hmcx.Count > 0)
                    dw_newsales.AddRange(dw_hmcx);
            }
            // New lines are numbered after Bill.lastrow.
            li_len = Bill.lastrow;
            //执行自动提货的条件
            foreach (var rs in dw_order) {
                ld_totqty = rs.GetDecimal("maxamou_buy");
                if (ld_totqty <= 0)
                    continue;
                // dw_newsales holds sums from every rule type, so a code that appears under
                // several types adds up all of its windows.
                ld_qty = dw_newsales.FindAll(row => row.GetString("code") == rs.GetString("code")).Sum(row => row.GetDecimal("amount"));
                //判定是会员提货设置的数量
                if (ld_qty >= ld_totqty) continue;
                // The remaining allowance, maxamou_buy minus earlier pickups, is spread over this
                // code's bill lines.
                var findata = dw_sales.FindAll(row => row.GetString("code")==rs.GetString("code"));
                //需提货的数量
                ld_amount = ld_totqty - ld_qty;
                foreach (var sales in findata)
                {
                    //已提全部数量
                    if (ld_amount<=0) break;
                    // Lines already at selltype 34 use up allowance unchanged, so running again
                    // does not reprice them twice.
                    if (sales.GetInt32("selltype")==34) {
                        ld_amount-= sales.GetDecimal("amount");
                    } else if (ld_amount >= sales.GetDecimal("amount")) {
                        // sum_price keeps the original amount before sum_sell becomes amount ×
                        // spec_price.
                        sales["sum_price"] = sales["sum_sell"];
                        sales["sum_sell"] = sales.GetDecimal("amount") * rs.GetDecimal("spec_price"); //无政策价折扣
                        sales["sell_price"] = rs["spec_price"];
                        sales["selltype"] = 34;
                        ld_amount -= sales.GetDecimal("amount");
                    } else {
                        // Partial fit. An allowance of 3 on a line of 5 units for 50.00 with
                        // spec_price 6 leaves the original line at 3 units, sum_sell 18 and
                        // sum_price 30. A clone of 2 units for 20.00 at price 10 is added as a new
                        // line.
                        li_len++;
                        dr_sales = ForestJson.Clone(sales);
                        dr_sales["sum_sell"] = (dr_sales.GetDecimal("sum_sell") / dr_sales.GetDecimal("amount"))
                            * (dr_sales.GetDecimal("amount") - ld_amount);
                        dr_sales["amount"] = dr_sales.GetDecimal("amount") - ld_amount;
                        dr_sales["sell_price"] = Math.Round(dr_sales.GetDecimal("sum_sell") / dr_sales.GetDecimal("amount"),2);
                        dr_sales["line_no"] = li_len;
                        dr_sales["sum_price"] = dr_sales["sum_sell"];

                        sales["sum_price"] = (sales.GetDecimal("sum_sell") / sales.GetDecimal("amount")) * ld_amount;
                        sales["amount"] = ld_amount;
                        sales["sum_sell"] = ld_amount * rs.GetDecimal("spec_price");
                        sales["sell_price"] = rs["spec_price"];
                        sales["selltype"] = 34;
                        sales["stock_amou"] = ld_amount;
                        ld_amount = 0; //结束条件
                    }
                    if (dr_sales != null) {
                        dw_sales.Add(dr_sales);
                        dr_sales = null;
                    }
                }
            }
            // Only repriced lines and new clones are returned; a clone keeps its old selltype but
            // has a line_no above Bill.lastrow.
            var resutls = dw_sales.FindAll(row => row.GetInt32("selltype") == 34 || row.GetInt32("line_no") > Bill.lastrow);
            return resutls;
        }

        public int ue_key_itemdiscount()
        {
            // Delegates to uf_itemdiscount for the current bill and its last line number.
            return uf_itemdiscount(Bill.id, Bill.lastrow);
        }

    }

}
