/*
 * Handles the member card, discount-coupon, cash and auto-points keys on a sales bill. The member
 * card key looks the customer up again, refreshing item prices only while the bill is not yet
 * part-paid, then sends the bill to the parent window. The coupon routine reads the bill's lines
 * and tender rows from the database and matches the lines to active coupon rules by item code or
 * by category prefix. It then writes the discounted lines and a coupon tender row in one
 * transaction and reloads the bill. The cash key runs the discount prompt and then the bags step.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection.Metadata;
using System.Text;
using x = g.xdic;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Whatever uf_customerid returns other than 1 is passed straight back; only on 1 is the
        /// parent told about the updated bill and 1 returned.
        /// </summary>
        public int ue_key_vipcard()
        {
            int liRc = 0;

            // A bill with state above 1 that already has a paid amount keeps its item prices
            // through uf_customerid(false); every other bill has its prices refreshed through
            // uf_customerid(true).
            if (this.Bill.state > 1 && this.Bill.paid != 0)
            {
                // A logging failure is saved and swallowed, so it never stops the customer lookup.
                try
                {
                    uf_operator_log("会员卡:不刷新商品价格4");
                }
                catch (Exception err) { g.xerr.save_exception(err); }
                liRc = uf_customerid(false);
            }
            else
            {
                try
                {
                    uf_operator_log("会员卡:刷新商品价格5");
                }
                catch (Exception err) { g.xerr.save_exception(err); }

                liRc = uf_customerid(true);
            }

            if (liRc != 1)
            {
                return liRc;
            }

            // The parent window is optional; without one, the change stays only in Bill.
            this.iw_parent?.ModifyVipInfo(this.Bill.ExportJson());

			return 1;
        }

        public int ue_key_wkqzk()
        {
            return 0;
        }
        /// <summary>
        /// Returns 0 in every case: applied, rejected, or no rule matched. Whether the coupon took
        /// effect shows only in the reloaded bill.
        /// </summary>
        public int uf_wkqzk(x wkq)
        {
            String card_type = string.Empty;
            String sql = string.Empty;

            List<x> List = null;

            List<x> rss = null;

            List<String> rsss = new List<String>();

            decimal discount_amount = 0, disamount = 0, cardmoney = 0;

            StringBuilder sqlstr = new StringBuilder();

            // Timestamp to the millisecond plus the receipt number; it becomes the billid of the
            // coupon tender row.
            String acceptid = DateTime.Now.ToString("yyyyMMddHHmmssfff") + this.Bill.receipt;

            card_type = wkq.GetString("card_type");

            // A bill may carry one discount coupon: either a line already marked selltype 53 or an
            // existing 折扣券 tender row blocks a second one.
            sql = string.Format("select 1 from salesitems where id={0} and selltype=53", this.Bill.id);
			if (sqlca.Exists(sql))
			{
				this.uf_errorwait("当前已使用过折扣券,不允许重复使用!");
				return 0;
			}

			sql = string.Format("select 1 from salestender where id={0} and payment='折扣券'", this.Bill.id);
			if (sqlca.Exists(sql))
			{
				this.uf_errorwait("当前已使用过折扣券,不允许重复使用!");
				return 0;
			}

			// Product rules match an item code exactly. Rows come sorted by line, then by the
			// rule's threshold sum_sell1 from highest to lowest, and card_type is escaped before
			// it goes into the query.
			sql = string.Format("select\r\n\tsalefq_info.billid as billid,\r\n\tsalefq_info.organ,\r\n\tsalefq_info.depart,\r\n\tsalefq_info.code as rCode,\r\n\ts1.TTYPE,\r\n\ts1.sum_sell as sum_sell1,\r\n\ts1.money_pre,\r\n\ts1.max_amou,\r\n\tsalefq_info.startdate,\r\n\tsalefq_info.starttime,\r\n\tsalefq_info.enddate,\r\n\tsalefq_info.endtime,\r\n\tsalefq_info.parm,\r\n\tsalefq_info.spfw,\r\n\tcommodity.code,\r\n\tcommodity.name,\r\n\tcommodity.spec,\r\n\tcommodity.unit,\r\n\tsalesitems.amount,\r\n\tsalesitems.sum_sell as sum_price,\r\n\tsalesitems.sum_sell,\r\n\tsalesitems.line_no,\r\n\tsalesitems.selltype,\r\n\t(case when salefq_info.spfw='正价商品' and salesitems.selltype>=2 then '禁用' else salefq_info.state end) as state\r\nfrom salesitems,commodity,salefq_info inner join salefq_info s1 on s1.id=salefq_info.billid\r\nwhere salefq_info.type='收券规则'\r\n\tand salefq_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n\tand salefq_info.startdate<=date_format(now(),'%Y-%m-%d')\r\n\tand salefq_info.depart='商品'\r\n\tand salefq_info.ttype='{1}'\r\n\tand salefq_info.billid<>''\r\n\tand salesitems.id={0}\r\n\tand commodity.code=salesitems.code\r\n\tand salesitems.code=salefq_info.code\r\norder by \r\n\tsalesitems.line_no asc,s1.sum_sell desc;", Bill.id, MySqlConnector.MySqlHelper.EscapeString(card_type ?? string.Empty));
			List = sqlca.GetSQLJSon(sql);

			// Category rules match when the item's sort begins with the rule code, and longer,
			// more specific codes sort first.
			sql = string.Format("select\r\n\tsalefq_info.billid as billid,\r\n\tsalefq_info.organ,\r\n\tsalefq_info.depart,\r\n\tsalefq_info.code as rCode,\r\n\ts1.TTYPE,\r\n\ts1.sum_sell as sum_sell1,\r\n\ts1.money_pre,\r\n\ts1.max_amou,\r\n\tsalefq_info.startdate,\r\n\tsalefq_info.starttime,\r\n\tsalefq_info.enddate,\r\n\tsalefq_info.endtime,\r\n\tsalefq_info.parm,\r\n\tsalefq_info.spfw,\r\n\tcommodity.code,\r\n\tcommodity.name,\r\n\tcommodity.spec,\r\n\tcommodity.unit,\r\n\tsalesitems.amount,\r\n\tsalesitems.sum_sell as sum_price,\r\n\tsalesitems.sum_sell,\r\n\tsalesitems.line_no,\r\n\tsalesitems.selltype,\r\n\t(case when salefq_info.spfw='正价商品' and salesitems.selltype>=2 then '禁用' else salefq_info.state end) as state\r\nfrom salesitems,commodity,salefq_info inner join salefq_info s1 on s1.id=salefq_info.billid\r\nwhere salefq_info.type='收券规则'\r\n\tand salefq_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n\tand salefq_info.startdate<=date_format(now(),'%Y-%m-%d')\r\n\tand salefq_info.depart='类别'\r\n\tand salefq_info.ttype='{1}'\r\n\tand salefq_info.billid<>''\r\n\tand salesitems.id={0}\r\n\tand commodity.code=salesitems.code\r\n\tand commodity.sort like concat(salefq_info.code,'%')\r\norder by\r\n\tlength(salefq_info.code) desc,salesitems.line_no asc,s1.sum_sell desc;", Bill.id, MySqlConnector.MySqlHelper.EscapeString(card_type ?? string.Empty));
			rss = sqlca.GetSQLJSon(sql);
			
			// A category row is added only if no row already has the same line, line amount and
			// money_pre, so a product rule wins over a category rule for the same line.
			foreach (x rs in rss)
			{
				List<x> results = List.FindAll(row =>
				row.GetString("line_no") == rs.GetString("line_no") &&
				row.GetDecimal("sum_sell") == rs.GetDecimal("sum_sell") &&
				row.GetDecimal("money_pre") == rs.GetDecimal("money_pre"));
				if(results != null && results.Count > 0)
				{
					continue;
				}
				List.Add(rs);
			}

			// Each group is one rule, keyed by billid, type, threshold sum_sell1, money_pre and
			// max_amou. GroupBy keeps first-appearance order, so product rules are tried before
			// category rules.
			var groups = List.GroupBy(row => new
			Tuple<string, string, decimal, decimal, decimal>
			(row.GetString("billid"), row.GetString("ttype"), row.GetDecimal("sum_sell1"), row.GetDecimal("money_pre"), row.GetDecimal("max_amou")));


			List<x> model = new List<x>();

            foreach (var group in groups)
            {
                List<x> results = List.FindAll(row =>
                row.GetString("billid") == group.Key.Item1 &&
				row.GetString("ttype") == group.Key.Item2 &&
				row.GetDecimal("sum_sell1") == group.Key.Item3 &&
				row.GetDecimal("money_pre") == group.Key.Item4 &&
				!rsss.Contains(row.GetString("line_no")));

                // Only 正常 lines count toward the threshold. The query marks lines as 禁用 when a
                // regular-price-only rule meets a line with selltype 2 or more.
                discount_amount = List.Where(row => 
                row.GetString("billid") == group.Key.Item1 &&
				row.GetString("ttype") == group.Key.Item2 &&
				row.GetDecimal("sum_sell1") == group.Key.Item3 &&
				row.GetDecimal("money_pre") == group.Key.Item4 &&
				row.GetString("state") == "正常" &&
				!rsss.Contains(row.GetString("line_no"))).Sum(row => row.GetDecimal("sum_price"));

				// A rule qualifies when its normal lines reach the threshold; for example, with a
				// threshold of 100, lines of 60 and 50 give 110 and qualify.
				if (discount_amount >= group.Key.Item3 && results!=null && results.Count>0)
                {
                    // This takes each 正常 line of the qualifying group once.
                    List<x> li = results.FindAll(row => row.GetString("state") == "正常")
                        .GroupBy(row => row.GetString("line_no")).Select(grp => grp.First()).ToList();
                    
                    foreach (x line in li)
                    {
						// card_money is the percentage of the price the customer still pays: a
						// 50.00 line with card_money 80 gets a new sum_sell of 40.00, and 10.00 is
						// added to cardmoney and to the line's discount.
						disamount = Math.Round(line.GetDecimal("sum_sell") * wkq.GetDecimal("card_money") * 0.01m, 2);
						cardmoney += (line.GetDecimal("sum_sell") - disamount);

						// Statements are only collected here; nothing is written until the
						// transaction below.
						sql = string.Format("update salesitems set sum_sell={2},discount=ifnull(discount,0)+{3},selltype=53 where id={0} and line_no={1};",
						this.Bill.id,
						line.GetString("line_no"),
						Math.Round(disamount, 2),
						(line.GetDecimal("sum_sell") - disamount));
						sqlstr.AppendLine(sql);
					}

					// The tender row records the coupon with a zero amount, line_no 1 and status
					// -1, taking its card number and value from wkq.
					x sdata = new x();
					sdata["id"] = this.Bill.id;
					sdata["line_no"] = 1;
					sdata["selldate"] = DateTime.Now;
					sdata["payment"] = "折扣券";
					sdata["sum_sell"] = 0;
					sdata["sum_price"] = 0;
					sdata["cardtype"] = card_type;
					sdata["cardid"] = wkq["card_num"];
					sdata["card_face"] = "";
					sdata["card_money"] = wkq["card_money"];
					sdata["organ"] = this.SYS.Organ;
					sdata["billid"] = acceptid;
					sdata["status"] = -1;
					sdata["acceptid"] = "";

					sql = ForestJson.to_sql(sdata, "salestender", "", "id,line_no,selldate,payment,sum_sell,sum_price,discount,cardtype,cardid,card_face,card_money,organ,billid,status,acceptid", "", ";", 0);

					
					sqlstr.AppendLine(sql);

                    // If the total reduction exceeds the unpaid balance (pay_total minus paid),
                    // the whole batch is dropped before anything is written.
                    if (Bill.pay_total -Bill.paid < cardmoney)
                    {
                        this.uf_errorwait("当前已付款,不允许进行本项操作!");
                        return 0;
					}

                    // The line updates and the tender row are written together in one transaction,
                    // and only then are the payment display and the bill refreshed.
                    this.sqlca.ExecuteTransaction(sqlstr.ToString());

                    this.iw_parent?.DisplayPaymentInfo(sdata, "");
                    this.uf_reload_billinfo();

                    // Each call applies only the first rule that qualifies.
                    break;
				}
			}
            return 0;
        }

        public async Task<int> ue_key_xj()
        {
            int liRc = 0;
            // The discount prompt's result is awaited; CANCEL aborts the cash key unless ab_yh is
            // set, in which case the prompt's result is ignored.
            g.xdic ld_return = await this.uf_get_discount(true) as g.xdic;
            if(this.Bill.ab_yh)
            {

            }
            else
			{
                if (ld_return != null && ld_return.GetString("ReturnCode") == "CANCEL")
                    return 0;
			}

			// The cash key returns 1 only when uf_bags_present returns 1; any other result becomes
			// 0.
			liRc = uf_bags_present();

            if (liRc != 1)
            {
                return 0;
            }

            return 1;
        }
        /// <summary>
        /// Passes this class's own connection and null to the overload.
        /// </summary>
        public string uf_autointegral()
        {
            return this.uf_autointegral(this.sqlca,null);
        }
    }
}
