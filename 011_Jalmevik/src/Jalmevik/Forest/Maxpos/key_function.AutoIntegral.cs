/*
 * Works out a member's loyalty points for the current sale in Bill and returns them as a SQL
 * script. It also settles free shopping bags as a voucher payment. uf_autointegral collects
 * percentage multipliers from the member card, member type, member day, birthday, type promotions
 * and the tender mix, and feeds them into one per-item SELECT. It then adjusts the rows and
 * appends statements that write item and header point records and update the card and the sale.
 * uf_bags_present records the bag value as a 其它 tender with card type 0099 or the configured
 * voucher code, which uf_autointegral always subtracts from the points base. All methods read the
 * shared Bill, SYS and sqlca state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using g;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Escapes a value for a single-quoted SQL literal by doubling backslashes and single
        /// quotes, and turns null into an empty string. For example, O'Neil becomes O''Neil.
        /// </summary>
        private static string uf_quote(string as_value)
        {
            if (as_value == null)
                return string.Empty;
            return as_value.Replace("\\", "\\\\").Replace("'", "''");
        }
        /// <summary>
        /// Builds the point-posting script for the current bill but never runs it; the caller gets
        /// the statements joined by newlines. An empty string means the card earns nothing. Each
        /// multiplier is kept as a percentage string, where 100 means ×1, because the strings are
        /// spliced straight into the SQL expression.
        /// </summary>
        public string uf_autointegral(SQLDbConnection sqlcnn, xdic dic = null)
        {
            // f_autointegral
            // 自动积分
            string ls_sql = string.Empty;
            // 会员类型加倍，基础倍数
            string ls_style = "100";
            // 会员日加倍倍数
            string ls_style1 = "100";
            // 生日加倍倍数
            string ls_style2 = "100";
            // 满省加倍倍数
            string ls_style3 = "100";
            // 优惠商品取消加倍
            string ls_style4 = "100";
            IDataReader ds_Reader = null;
            string ls_week = string.Empty, ls_days = string.Empty, ls_content = string.Empty;
            DateTime ldt_1 = new DateTime(1900, 1, 1), ldt_2 = new DateTime(1900, 1, 1), ldt_vipdate = new DateTime(1900, 1, 1);
            string ls_date = string.Empty;
            int li_zh = 0;
            string ls_work = string.Empty, ls_id_card = string.Empty;
            string ls_condition = string.Empty;
            // 参与加倍积分促销活动的最大折扣
            int i, ll_gs = -1;
            int ll_count = 0;
            decimal ldc_je = 0, ldc_max = 0;
            StringBuilder sb = new StringBuilder();
            string ls_selltype = "2,3,4,5,6,7,8,22,23,24,25,26,27,32,33,35,42,43,44,45";
            List<xdic> ds_1 = null, ds_field = null;
            // This second assignment is the selltype list in effect. It is used in the 特价商品
            // exclusion clause and to pick the rows for the special-price override further down.
            ls_selltype = "2,3,4,5,6,7,22,23,24,25,26,27,32,33,35,42,43,44,45,52";
            // With no connection passed in, the method falls back to the shared sqlca connection.
            sqlcnn = sqlcnn ?? sqlca;
            // The card is only looked up when Bill has a card number but no member type yet. That
            // lookup also supplies the card type and the earning state that can stop point
            // earning.
            if (Bill.vip_type == string.Empty && Bill.vip != string.Empty)
            {
                ls_sql = string.Format("select vip_type,card_type,integral_state from vip_cards where vip_cards.card_id='{0}'", uf_quote(Bill.vip));
                using (ds_Reader = sqlcnn.GetTableReader(ls_sql))
                {
                    if (ds_Reader.Read())
                    {
                        // A null vip_type defaults to 01, and a null integral_state defaults to Y,
                        // meaning earning is allowed.
                        Bill.vip_type = (ds_Reader.IsDBNull(0)) ? "01" : ds_Reader.GetString(0);
                        ls_work = (ds_Reader.IsDBNull(1)) ? string.Empty : ds_Reader.GetString(1);
                        ls_date = (ds_Reader.IsDBNull(2)) ? "Y" : ds_Reader.GetString(2);
                    }
                }
                // Card types 02 and 04 and an earning state of N end the method with an empty
                // script. If no card row is found, both values stay empty and processing
                // continues.
                if (ls_work == "02" || ls_work == "04")
                    return string.Empty;
                if (ls_date == "N")
                    return string.Empty;
            }
            // Both variables are cleared before they are reused for the member-type memday and
            // BIRTH_CONFIG text. Otherwise card values could be parsed as day or birthday rules.
            ls_work = string.Empty;
            ls_date = string.Empty;
            // A missing member-type row leaves style at 100, with no member day and no birthday
            // rule.
            ls_sql = string.Format("select vip_type.style,vip_type.memday,vip_type.BIRTH_CONFIG from vip_type where type='{0}'", uf_quote(Bill.vip_type));
            using (ds_Reader = sqlcnn.GetTableReader(ls_sql))
            {
                if (ds_Reader.Read())
                {
                    ls_style = (ds_Reader.IsDBNull(0)) ? "100" : ds_Reader.GetString(0);
                    ls_work = (ds_Reader.IsDBNull(1)) ? string.Empty : ds_Reader.GetString(1);
                    ls_date = (ds_Reader.IsDBNull(2)) ? string.Empty : ds_Reader.GetString(2);
                }
            }
            if (ls_style == string.Empty || !ls_style.IsNumber())
                ls_style = "100";
            // The member-day rule needs exactly three colon-separated parts: mode, bracketed day
            // list and percentage. For example, W:[1,3]:200 gives the list ",1,3,". On a
            // Wednesday, ",3," matches and ls_style1 becomes 200. Wrapping the list in commas
            // stops 1 from matching 11.
            string[] ls_array1 = ls_work.Split(':');
            if (ls_work != string.Empty && ls_array1.Length == 3)
            {
                ls_work = "," + ls_array1[1].Replace("[", "").Replace("]", "") + ",";
                switch (ls_array1[0])
                {
                    case "M": // 月会员日
                        ls_days = "," + DateTime.Now.Day.ToString() + ",";
                        if (ls_work.IndexOf(ls_days) >= 0)
                            ls_style1 = ls_array1[2];
                        break;
                    case "W": // 周会员日
                        // DayOfWeek counts Sunday as 0, so it is remapped to 7 to fit a Monday=1
                        // to Sunday=7 list.
                        i = (int)DateTime.Now.DayOfWeek;
                        if (i == 0)
                            i = 7;
                        ls_days = "," + i.ToString() + ",";
                        if (ls_work.IndexOf(ls_days) >= 0)
                            ls_style1 = ls_array1[2];
                        break;
                    // Any mode other than M or W gives no member-day bonus.
                    default:
                        ls_style1 = "100";
                        break;
                }
            }
            if (ls_style1 == string.Empty || !ls_style1.IsNumber())
                ls_style1 = "100";
            // 生日加积分
            string[] ls_array2 = ls_date.Split(':');
            // The birthday rule needs exactly two parts, mode:percentage. The customer is reached
            // through the card's customer_id.
            if (ls_date != string.Empty && ls_array2.Length == 2)
            {
                ls_sql = string.Format("select vip_customers.BIRTHDAY,vip_customers.id_card from vip_customers,vip_cards where vip_cards.card_id='{0}' and vip_cards.customer_id=vip_customers.id", uf_quote(Bill.vip));
                using (ds_Reader = sqlcnn.GetTableReader(ls_sql))
                {
                    if (ds_Reader.Read())
                    {
                        ldt_vipdate = (ds_Reader.IsDBNull(0)) ? new DateTime(1900, 1, 1) : ds_Reader.GetDateTime(0);
                        ls_id_card = (ds_Reader.IsDBNull(1)) ? string.Empty : ds_Reader.GetString(1);
                        // When no birthday is stored and the ID number has 18 characters,
                        // characters 7 to 14 are read as year, month and day. They are used only
                        // if they form a valid date.
                        if (ldt_vipdate == new DateTime(1900, 1, 1) && ls_id_card.Length == 18)
                        {
                            ls_work = ls_id_card.Substring(6, 4) + "-" + ls_id_card.Substring(10, 2) + "-" + ls_id_card.Substring(12, 2);
                            if (base_function.IsDateTime(ls_work))
                                ldt_vipdate = DateTime.Parse(ls_work);
                        }
                    }
                }
                if (ldt_vipdate != new DateTime(1900, 1, 1))
                {
                    // Each mode sets a window in the current year. M covers the whole birth month.
                    // W runs from the Monday of the birthday's week to the following Monday. D
                    // covers the birthday alone. Any other mode leaves both bounds at 1900, so the
                    // check below fails.
                    switch (ls_array2[0])
                    {
                        case "M": // 月生日
                            ldt_1 = new DateTime(DateTime.Now.Year, ldt_vipdate.Month, 1);
                            ldt_2 = new DateTime(DateTime.Now.Year, ldt_vipdate.Month, DateTime.DaysInMonth(DateTime.Now.Year, ldt_vipdate.Month));
                            break;
                        case "W": // 周生日
                            ls_date = DateTime.Now.Year.ToString("0000") + "-" + ldt_vipdate.Month.ToString("00") + "-" + ldt_vipdate.Day.ToString("00");
                            // A birthday that does not exist this year is moved to the month's
                            // last day, so 02-29 becomes 02-28 in a non-leap year.
                            if (!ls_date.IsDateTime())
                            {
                                // 日不存在调整为最大日
                                ls_date = DateTime.Now.Year.ToString("0000") + "-" + ldt_vipdate.Month.ToString("00") + "-" + DateTime.DaysInMonth(DateTime.Now.Year, ldt_vipdate.Month).ToString("00");
                            }
                            ldt_1 = DateTime.Parse(ls_date);
                            li_zh = (int)ldt_1.DayOfWeek;
                            if (li_zh == 0)
                                li_zh = 7;
                            // Subtracting (weekday − 1) days lands on Monday. For example, a
                            // Thursday (4) goes back 3 days.
                            ldt_1 = ldt_1.AddDays(0 - (li_zh - 1));
                            ldt_2 = ldt_1.AddDays(7);
                            break;
                        case "D": // 日生日
                            ls_date = DateTime.Now.Year.ToString("0000") + "-" + ldt_vipdate.Month.ToString("00") + "-" + ldt_vipdate.Day.ToString("00");
                            if (!base_function.IsDate(ls_date))
                            {
                                // 日不存在调整为最大日
                                ls_date = DateTime.Now.Year.ToString("0000") + "-" + ldt_vipdate.Month.ToString("00") + "-" + DateTime.DaysInMonth(DateTime.Now.Year, ldt_vipdate.Month).ToString("00");
                            }
                            ldt_1 = DateTime.Parse(ls_date);
                            ldt_2 = ldt_1;
                            break;
                    }
                    // The window starts no later than now and ends no earlier than today. For D
                    // both bounds are the same date, so only that date passes.
                    if (ldt_1 <= DateTime.Now && ldt_2 >= DateTime.Today)
                    {
                        ls_style2 = ls_array2[1];
                    }
                }
            }
            if (ls_style2 == string.Empty || !ls_style2.IsNumber())
                ls_style2 = "100";


            // The query finds member-type double-point promotions whose date range and HH:mm time
            // range both cover the current moment.
            ls_sql = string.Format(@"select agio,ifnull(type,'') as type from pop_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d')
				and pop_info.bill_type='会员卡加倍积分单' and pop_info.starttime<=date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i')
				and pop_info.code='{0}'", uf_quote(Bill.vip_type));
            ds_1 = sqlcnn.GetSQLJSon(ls_sql);
            // A promotion naming today's weekday (GetChineseWeekday with 星期 removed) ranks first.
            // Next comes one listing today's day of month, then the highest agio. Only the top row
            // is kept.
            xdic dyy = ds_1.OrderBy(row => row.GetString("type").Contains(base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "")) ? 0 : 1).ThenBy(row => ("," + row.GetString("type").Replace("日期:", "") + ",").Contains("," + DateTime.Today.Day.ToString() + ",") ? 0 : 1).ThenByDescending(row => row.GetDecimal("agio")).FirstOrDefault();
            if (dyy != null)
            {
                // ll_gs stays −1 when no promotion is found, so the range check below is skipped
                // and ls_style3 keeps 100.
                ll_gs = dyy.GetInt32("agio");
                ls_days = dyy.GetString("type");
            }
            // An agio between 0 and 10000 percent is accepted. An empty type or 每天 applies on
            // every day. Otherwise the 日期:/星期: prefixes are stripped and today's weekday name or
            // day number must appear in the comma list.
            if (ll_gs >= 0 && ll_gs <= 10000)
            {
                switch (ls_days)
                {
                    case "":
                    case "每天":
                        ls_style3 = ll_gs.ToString();
                        break;
                    default:
                        ls_days = "," + ls_days.Replace("日期:", "").Replace("星期:", "") + ",";
                        if (ls_days.IndexOf("," + base_function.GetChineseWeekday(DateTime.Today).Replace("星期", "") + ",") >= 0)
                        {
                            ls_style3 = ll_gs.ToString();
                        }
                        else
                        {
                            if (ls_days.IndexOf("," + DateTime.Today.Day.ToString() + ",") >= 0)
                            {
                                ls_style3 = ll_gs.ToString();
                            }
                        }
                        break;
                }
            }
            if (ls_style3 == string.Empty || !ls_style3.IsNumber())
                ls_style3 = "100";

            // 特价商品
            if (SYS.VNT_MESSAGE.IndexOf("特价商品") >= 0)
                ls_condition += string.Format(" or salesitems.selltype in ({0}) ", ls_selltype);
            // 手工改价
            if (SYS.VNT_MESSAGE.IndexOf("修改商品价格") >= 0)
                ls_condition += string.Format(" or salesitems.selltype in (31) ", ls_selltype);
            // 折扣商品
            if (SYS.VNT_MESSAGE.IndexOf("卡类折扣") >= 0)
                ls_condition += string.Format(" or salesitems.selltype in (8,9) ", ls_selltype);
            // 满省商品
            if (SYS.VNT_MESSAGE.IndexOf("满省商品") >= 0)
                ls_condition += " or salesitems.pay_info like '#满省#:%' ";
            // 会员卡类折扣
            if (SYS.VNT_MESSAGE.IndexOf("会员卡类折扣") >= 0)
                ls_condition += " or salesitems.selltype in (8,9) ";
            // 会员价商品
            if (SYS.VNT_MESSAGE.IndexOf("会员价商品") >= 0)
                ls_condition += " or salesitems.selltype in (1) ";
            // 生鲜商品
            if (SYS.VNT_MESSAGE.IndexOf("生鲜商品") >= 0)
                ls_condition += " or salesitems.code in (select code from sh_tld) ";
            // 联营商品
            if (SYS.VNT_MESSAGE.IndexOf("联营商品") >= 0)
                ls_condition += " or commodity.nature like '联营%' ";
            // 组装商品
            if (SYS.VNT_MESSAGE.IndexOf("组装商品") >= 0)
                ls_condition += " or commodity.nature like '组装商品' ";
            // 10元以下小票
            if (SYS.VNT_MESSAGE.IndexOf("10元以下小票") >= 0 && Bill.pay_total < 10)
                ls_condition += " or commodity.code<>'' ";
            // 充值送积分
            if (SYS.VNT_MESSAGE.IndexOf("充值送积分") >= 0)
            {
                // For 充值送积分, option1_c of the IR/提货卡 code is read as one member type or a comma
                // list of them. Only 提货卡 tender paid with cards of those types is subtracted.
                ls_sql = "select option1_c from code_list where class='IR' and name='提货卡'";
                ls_work = sqlcnn.GetString(ls_sql);
                if (ls_work != string.Empty)
                {
                    ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='提货卡' " +
                        "and exists(select 1 from vip_cards where vip_cards.card_id=salestender.cardid and (vip_cards.vip_type='{1}' or ',{1},' like concat('%,',vip_cards.vip_type,',%'))) ", Bill.id, ls_work);
                    ldc_je = sqlcnn.GetDecimal(ls_sql);
                    // Each tender subtraction appends "* ratio" to ls_style3, so SQL multiplies it
                    // in. For example, pay_total 100 with 20 of that tender gives 0.8000, and
                    // ls_style3 reads "100 * 0.8000". Several tenders stack as further factors.
                    if (ldc_je > 0)
                        ls_style3 = ls_style3 + "      *     " + Math.Round((Bill.pay_total - ldc_je) / Bill.pay_total, 4).ToString("0.0000");
                }
            }
            if (SYS.VNT_MESSAGE.IndexOf("储值卡赠送") >= 0)
            {
                // Only 提货卡 tender with card types 01, 05 or 09 is subtracted here.
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='提货卡' and cardtype in ('01','05','09') ", Bill.id);
                ldc_je = sqlcnn.GetDecimal(ls_sql);
                if (ldc_je > 0)
                    ls_style3 = ls_style3 + "      *     " + Math.Round((Bill.pay_total - ldc_je) / Bill.pay_total, 4).ToString("0.0000");
            }
            // 储值卡消费
            if (SYS.VNT_MESSAGE.IndexOf("储值卡消费") >= 0)
            {
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='提货卡' ", Bill.id);
                ldc_je = sqlcnn.GetDecimal(ls_sql);
                if (ldc_je > 0)
                    ls_style3 = ls_style3 + "      *     " + Math.Round((Bill.pay_total - ldc_je) / Bill.pay_total, 4).ToString("0.0000");
            }
            // 提货卡返利
            if (SYS.VNT_MESSAGE.IndexOf("提货卡返利") >= 0)
            {
                ls_sql = string.Format("select 1 from salestender where id={0} and payment='提货卡' and cardtype='05' ", Bill.id);
                // Any 提货卡 tender with card type 05 appends "* 0", which zeroes every item's
                // multiplier for the whole bill.
                if (sqlcnn.Exists(ls_sql))
                    ls_style3 += "      * 0 ";
            }
            // 代金券
            if (SYS.VNT_MESSAGE.IndexOf("代金券") >= 0)
            {
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='代金券' ", Bill.id);
                ldc_je = sqlcnn.GetDecimal(ls_sql);
                if (ldc_je > 0)
                    ls_style3 = ls_style3 + "      *     " + Math.Round((Bill.pay_total - ldc_je) / Bill.pay_total, 4).ToString("0.0000");
            }
            // 抵用券
            if (SYS.VNT_MESSAGE.IndexOf("抵用券") >= 0)
            {
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='抵用券' ", Bill.id);
                ldc_je = sqlcnn.GetDecimal(ls_sql);
                if (ldc_je > 0)
                    ls_style3 = ls_style3 + "      *     " + Math.Round((Bill.pay_total - ldc_je) / Bill.pay_total, 4).ToString("0.0000");
            }
            // 折扣券
            if (SYS.VNT_MESSAGE.IndexOf("折扣券") >= 0)
            {
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='折扣券' ", Bill.id);
                ldc_je = sqlcnn.GetDecimal(ls_sql);
                if (ldc_je > 0)
                    ls_style3 = ls_style3 + "      *     " + Math.Round((Bill.pay_total - ldc_je) / Bill.pay_total, 4).ToString("0.0000");
            }
            // 微卡券
            if (SYS.VNT_MESSAGE.IndexOf("微卡券") >= 0)
            {
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='微卡券' ", Bill.id);
                ldc_je = sqlcnn.GetDecimal(ls_sql);
                if (ldc_je > 0)
                    ls_style3 = ls_style3 + "      *     " + Math.Round((Bill.pay_total - ldc_je) / Bill.pay_total, 4).ToString("0.0000");
            }
            // 积分支付
            if (SYS.VNT_MESSAGE.IndexOf("积分支付") >= 0)
            {
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='积分' ", Bill.id);
                ldc_je = sqlcnn.GetDecimal(ls_sql);
                if (ldc_je > 0)
                    ls_style3 = ls_style3 + "      *     " + Math.Round((Bill.pay_total - ldc_je) / Bill.pay_total, 4).ToString("0.0000");
            }
            // The "1 == 1" makes this branch run for every bill. Tender of type 其它 with card type
            // 0099 or the configured voucher code is what uf_bags_present records for free bags,
            // so that amount never earns points.
            if (SYS.VNT_MESSAGE.IndexOf("积分支付") >= 0 || 1 == 1)
            {
                ls_sql = string.Format("select sum(sum_sell) from salestender where id={0} and payment='其它' and cardtype in ('0099',(select code from code_list where class='OP' and name like '%券%' limit 1)) ", Bill.id);
                ldc_je = sqlcnn.GetDecimal(ls_sql);
                if (ldc_je > 0)
                    ls_style3 = ls_style3 + "      *     " + Math.Round((Bill.pay_total - ldc_je) / Bill.pay_total, 4).ToString("0.0000");
            }
            // A positive integral_num setting caps how many point postings a card may have per
            // day. Once the cap is reached, ls_style3 gets a zero factor.
            if (SYS.posetup["integral_num"] != string.Empty && SYS.posetup["integral_num"].IsNumber() && int.Parse(SYS.posetup["integral_num"]) > 0)
            {
                if (Bill.integral_num <= 0)
                {
                    // When Bill carries no count, today's postings for the card are counted in
                    // account_integral_bak, from midnight up to now.
                    ls_sql = string.Format("select count(*) from account_integral_bak where card_id='{0}' and busdate>=date_format(now(),'%Y-%m-%d') and busdate<=now()", uf_quote(Bill.vip));
                    ll_count = sqlcnn.GetInt32(ls_sql);
                }
                else
                {
                    ll_count = Bill.integral_num;
                }
                // The cap is inclusive: with a limit of 3 and 3 postings already made, this bill
                // earns zero.
                if (ll_count >= int.Parse(SYS.posetup["integral_num"]))
                    ls_style3 += "   * 0.00     ";
            }
            // 整单折扣
            if (SYS.VNT_MESSAGE.IndexOf("整单折扣") >= 0 && Bill.discount > 0 && Bill.discount < 100)
            {
                // A whole-bill discount strictly between 0 and 100 zeroes the multiplier, as does
                // any whole-bill rebate below.
                ls_style3 += "      * 0.00    ";
            }
            // 整单折让
            if (SYS.VNT_MESSAGE.IndexOf("整单折让") >= 0 && Bill.rebate > 0)
            {
                ls_style3 += "      * 0.00    ";
            }
            // The leading 1<>1 is always false. With no exclusion flags set, the CASE never zeroes
            // an item, and each flag adds an OR clause that does.
            ls_condition = " 1<>1 " + ls_condition;
            // For each live item, integral_cur is sum_sell × integral ÷ integral_line from the
            // organ's rule for the item's sort, or 0 when the rate is 0 or an exclusion clause
            // matches. style is the product of the five percentages, each ×0.01. style1 is the
            // item's own double-point agio, or 100 when there is none.
            ls_sql = string.Format(@"select 
					vip_integral_set.integral_line,
					vip_integral_set.integral,
					(case when vip_integral_set.integral_line=0 or vip_integral_set.integral=0 then 0
						when {3} then 0
						else salesitems.sum_sell * vip_integral_set.integral / vip_integral_set.integral_line
					end) as integral_cur,
					{4} * 0.01  * {5} * 0.01 * {6} * 0.01 * {7} * 0.01 * {8} * 0.01 as style,
					ifnull((select integral_info.agio from integral_info where integral_info.code=salesitems.code 
							and integral_info.bill_type='商品加倍积分单' 
							and integral_info.enddate>=date_format(now(),'%Y-%m-%d')
							and integral_info.startdate<=now() 
							and integral_info.starttime<=date_format(now(),'%H:%i')
							and integral_info.endtime>=date_format(now(),'%H:%i')
							and integral_info.agio>=0 limit 1 ),100) * 0.01 as style1,
					salesitems.*,
					commodity.nature,
					commodity.provider
				from salesitems,commodity left join vip_integral_set on vip_integral_set.organ='{0}' and vip_integral_set.sort=commodity.sort
				where salesitems.id={1}
					and commodity.code=salesitems.code
					and salesitems.type not in ('作废','清除','删除')
			", SYS.Organ, Bill.id, Bill.vip, ls_condition, ls_style, ls_style1, ls_style2, ls_style3, ls_style4);
            // 取积分对应的部门代码
            string ls_sql_book = string.Format("select book_id from vip_cards where card_id='{0}'", uf_quote(Bill.vip));
            // The card's book_id is copied into every item and header record.
            string ls_bookid = sqlcnn.GetString(ls_sql_book);
            // The exported bill supplies the header fields (posid, selldate, id, receid, receipt)
            // and then becomes the header record itself.
            xdic de_tender = Bill.ExportJson();
            ds_1 = sqlcnn.GetSQLJSon(ls_sql);
            foreach (xdic dic2 in ds_1)
            {
                // The loop maps each item row onto the columns of the account_integral_comm
                // tables. The rows stay in ds_1 so that the overrides and the header sum below see
                // the same values.
                dic2["busdate"] = dic2["selldate"];
                dic2["billid"] = SYS.posid + " " + Bill.receipt;
                dic2["book_id"] = ls_bookid;
                dic2["card_id"] = Bill.vip;
                dic2["card_face"] = Bill.card_face;
                dic2["organ"] = SYS.Organ;
                dic2["resume"] = "自动积分";
                dic2["sum_price"] = dic2["sum_sell"];
                dic2["state"] = 1;
                dic2["posid"] = SYS.posid;
                dic2["receid"] = de_tender["receid"];
                dic2["receipt"] = de_tender["receipt"];
                dic2["organ_code"] = SYS.Organ;
                // The key is corpid-organ-last 10 characters of posid-selldate as
                // yyMMddHHmmss-bill id-line_no. It is unique per item line of a bill.
                dic2["kd"] = SYS.corpid + "-" + SYS.Organ + "-" + de_tender.GetString("posid").right(10) + "-" + de_tender.GetDateTime("selldate").ToString("yyMMddHHmmss") + "-" + de_tender.GetString("id") + "-" + dic2.GetString("line_no");
                // For example, integral_cur 5.5 with style 1.5 (base 150, all others 100) and
                // style1 1.0 gives 8.25 points.
                dic2["integral_all"] = dic2.GetDecimal("integral_cur") * dic2.GetDecimal("style") * dic2.GetDecimal("style1");
                dic2["integral"] = dic2["integral_all"];
            }
            // 当当前班次实际积分大于班次累积积分设置时，不再积分
            if (!(ll_count > (SYS.posetup["integral_num"].IsNumber() && SYS.posetup["integral_num"] != "0" ? int.Parse(SYS.posetup["integral_num"]) : 99999)))
            {
                // 获得特价商品
                List<xdic> ds_temp = ds_1.FindAll(row => ls_selltype.Split(',').Contains(row.GetString("selltype")));
                // These overrides run unless ll_count exceeds the cap, with 99999 used when
                // integral_num is non-numeric or 0. ll_count stays 0 when the cap is not
                // configured.
                decimal de_sum = 0.00M;
                // When 特价商品 is not an exclusion flag, special-price rows get the organ's 特价商品 rate
                // instead. It replaces their computed points and ignores every multiplier.
                if (ds_temp != null && ds_temp.Count > 0 && SYS.VNT_MESSAGE.IndexOf("特价商品") < 0)
                {
                    //获得特价商品积分设置
                    string ls_sql_log = string.Format("select * from vip_integral_set where vip_integral_set.sort='特价商品' and vip_integral_set.organ='{1}' and vip_integral_set.integral_line>0 and vip_integral_set.integral>=0"
                        , Bill.id, SYS.Organ);
                    List<xdic> ds_log = sqlcnn.GetSQLJSon(ls_sql_log);
                    if (ds_log != null && ds_log.Count > 0)
                    {
                        // Only the first matching rate row is used.
                        xdic row_integral = ds_log.First();
                        //给所有特价商品赋新积分
                        foreach (xdic row in ds_temp)
                        {
                            // For example, sum_sell 30 with integral_line 10 and integral 1 gives
                            // 3 points.
                            de_sum = row.GetDecimal("sum_sell") / row_integral.GetDecimal("integral_line") * row_integral.GetDecimal("integral");
                            row["integral_all"] = de_sum;
                            row["integral"] = de_sum;
                        }
                    }
                }
                // 组装商品积分
                ds_temp = ds_1.FindAll(row => row.GetString("nature") == "组装商品");
                // Assembled items always take the organ's 组装商品 rate when one exists. This
                // overwrites the earlier value, including a zero from the 组装商品 exclusion flag.
                if (ds_temp != null && ds_temp.Count > 0)
                {
                    //获得组装商品积分设置
                    string ls_sql_log = string.Format("select * from vip_integral_set where vip_integral_set.sort='组装商品' and vip_integral_set.organ='{1}' and vip_integral_set.integral_line>0 and vip_integral_set.integral>=0"
                        , Bill.id, SYS.Organ);
                    List<xdic> ds_log = sqlcnn.GetSQLJSon(ls_sql_log);
                    if (ds_log != null && ds_log.Count > 0)
                    {
                        xdic row_integral = ds_log.First();
                        //给所有组装商品商品赋新积分
                        foreach (xdic row in ds_temp)
                        {
                            // The calculation is the same as for special-price items: sum_sell ÷
                            // integral_line × integral, with no multipliers.
                            de_sum = row.GetDecimal("sum_sell") / row_integral.GetDecimal("integral_line") * row_integral.GetDecimal("integral");
                            row["integral_all"] = de_sum;
                            row["integral"] = de_sum;
                        }
                    }
                }
            }
            // 表体
            ls_sql = ForestJson.to_sql(ds_1, "account_integral_comm", "replace", "busdate,billid,book_id,card_id,card_face,organ,code,resume,sum_price,integral,state,posid,receid,receipt,provider,organ_code,kd", "", ";");
            sb.AppendLine(ls_sql);
            ls_sql = ForestJson.to_sql(ds_1, "account_integral_comm_bak", "replace", "busdate,billid,book_id,card_id,card_face,organ,code,resume,sum_price,integral,state,posid,receid,receipt,provider,organ_code,kd", "", ";");
            sb.AppendLine(ls_sql);
            // 表头
            de_tender["busdate"] = System.DateTime.Now;
            de_tender["billid"] = SYS.posid + " " + Bill.receipt;
            de_tender["book_id"] = ls_bookid;
            de_tender["organ"] = SYS.Organ;
            de_tender["resume"] = "自动积分";
            // ReturnGoods is the sign factor, so both the amount and the point total flip for a
            // return. Only when it is 1 is a negative total clamped to 0.
            de_tender["sum_price"] = Bill.pay_total * Bill.ReturnGoods;
            de_tender["integral"] = ds_1.Sum(row => row.GetDecimal("integral_all")) * Bill.ReturnGoods;
            de_tender["state"] = 1;
            de_tender["organ_code"] = SYS.Organ;
            // The header key follows the item pattern but takes line_no from the exported bill.
            de_tender["kd"] = SYS.corpid + "-" + SYS.Organ + "-" + de_tender.GetString("posid").right(10) + "-" + de_tender.GetDateTime("selldate").ToString("yyMMddHHmmss") + "-" + de_tender.GetString("id") + "-" + de_tender.GetString("line_no");
            // 非退货时积分不为负
            if (Bill.ReturnGoods == 1 && de_tender.GetDecimal("integral") < 0)
                de_tender["integral"] = 0;
            // 积分规则
            if (SYS.posetup["integral_fail"] == "0" || SYS.posetup["integral_fail"] == "1")
            {
                // With integral_fail 0, points are cut to whole numbers (8.25 → 8). With 1, they
                // are cut to one decimal (8.25 → 8.2). Truncate moves toward zero, so −8.25
                // becomes −8. Any other setting keeps the exact value.
                switch (SYS.posetup["integral_fail"])
                {
                    case "0":
                        de_tender["integral"] = Math.Truncate(de_tender.GetDecimal("integral"));
                        break;
                    case "1":
                        de_tender["integral"] = Math.Truncate(de_tender.GetDecimal("integral") * 10) * 0.1M;
                        break;
                    default:
                        break;
                }
            }
            // The header goes to account_integral with an empty mode and to account_integral_bak
            // in replace mode.
            ls_sql = ForestJson.to_sql(de_tender, "account_integral", "", "busdate,billid,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd", "", ";");
            sb.AppendLine(ls_sql);
            ls_sql = ForestJson.to_sql(de_tender, "account_integral_bak", "replace", "busdate,billid,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd", "", ";");
            sb.AppendLine(ls_sql);
            // 更新会员卡积分
            ls_sql = string.Format("update vip_cards set integral={1},integral_all=ifnull(integral_all,0) + {1} where card_id='{0}';", uf_quote(Bill.vip), de_tender.GetDecimal("integral"));
            // The update sets the card's integral to this bill's points and adds them to the
            // running integral_all.
            sb.AppendLine(ls_sql);
            // 更新单据积分
            ls_sql = string.Format("update sales set integral={1} where id={0};", Bill.id, de_tender.GetDecimal("integral"));
            // The final, rounded point total is stored on the sale row too.
            sb.AppendLine(ls_sql);
            // 更新会员卡消费积分(积分支付)
            ls_sql = string.Format(@"update vip_cards inner join salestender on salestender.id={0} and salestender.payment='积分' and salestender.cardid=vip_cards.card_id
				set vip_cards.integral_all=ifnull(vip_cards.integral_all,0)-ifnull(salestender.sum_price,0);", Bill.id);
            // Any points spent as a 积分 tender on this bill are subtracted from the paying card's
            // integral_all.
            sb.AppendLine(ls_sql);
            // In debug mode the script is also written to Temp\autointegral.sql under the
            // application path, replacing any earlier file.
            if (SYS.posetup["DebugMode"] == "YES")
            {
                System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\autointegral.sql", sb.ToString(), Encoding.Default);
            }
            // Every appended statement ends in a semicolon, so the caller receives one
            // multi-statement script.
            return sb.ToString();
        }
        /// <summary>
        /// Pays for free shopping bags with a 其它 tender and can then settle the rest of the bill in
        /// cash. It returns 1 when nothing is needed or everything succeeded, and 0 when a payment
        /// call does not return 1.
        /// </summary>
        public virtual int uf_bags_present(string ls_func = "")
        {
            //购物袋免费
            string ls_sql = string.Empty;
            List<xdic> dsbag = null;
            // 其它返回值
            int li_return;
            //购物袋免额
            decimal ldc_bags_sum = 0.00M;
            // The free-bag quantity cap is 999999, far above any realistic count.
            decimal ld_limit = 999999.00M;
            decimal ldc_bags_total = 0.00M;

            // The method does nothing unless 购物袋免费 is set to YES, in any letter case.
            if (SYS.posetup["购物袋免费"].ToUpper() != "YES")
                return 1;
            // 是否用券
            ls_sql = string.Format("select 1 from salestender where id={0} and payment='其它' and cardtype in ('0099',(select code from code_list where class='OP' and name like '%券%' limit 1))", Bill.id);
            // An existing 其它 tender with card type 0099 or the voucher code means the bags were
            // already settled, which keeps the voucher from being added twice.
            if (sqlca.Exists(ls_sql))
                return 1;
            // Bag items are sale lines whose code has a 收银购物袋设置 setting with an end date no
            // earlier than today.
            ls_sql = string.Format(@"select salesitems.code,salesitems.amount,salesitems.sum_sell from salesitems inner join pop_info on pop_info.bill_type='收银购物袋设置' and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.code=salesitems.code
							where salesitems.id={0}", Bill.id);
            dsbag = sqlca.GetSQLJSon(ls_sql);
            if (dsbag == null || dsbag.Count <= 0)
                return 1;
            foreach (xdic d in dsbag)
            {
                // When a line would pass the cap, only the remaining quantity is priced at that
                // line's unit price and the loop stops. For example, a cap of 2, a running total
                // of 1 and a line of 3 bags for 1.50 adds 0.50.
                if (ldc_bags_total + d.GetDecimal("amount") > ld_limit)
                {
                    decimal ld_amt1 = ld_limit - ldc_bags_total;
                    ldc_bags_sum += Math.Round(d.GetDecimal("sum_sell") / d.GetDecimal("amount") * ld_amt1, 2);
                    break;
                }
                ldc_bags_total += d.GetDecimal("amount");
                ldc_bags_sum += d.GetDecimal("sum_sell");
            }
            // Bags are only paid when their value fits within the amount still owed. Otherwise the
            // bill is left unchanged and 1 is returned.
            if (ldc_bags_sum > 0 && ldc_bags_sum <= Bill.pay_total - Bill.paid)
            {
                // The tender code is the configured OP voucher code, or 0099 when none is set.
                // This matches the pair that uf_autointegral and the duplicate check look for.
                ls_sql = "select code from code_list where class='OP' and name like '%券%'";
                string ls_retquan = sqlca.GetString(ls_sql);
                if (ls_retquan == string.Empty)
                    ls_retquan = "0099";
                //其它方式
                li_return = uf_payment("其它", ldc_bags_sum, "", ls_retquan);
                if (li_return != 1)
                    return 0;
                // Only the total keys go on to pay the remaining balance in cash, and only when
                // some balance is left.
                if (ls_func == "ue_key_total" || ls_func == "ue_key_total_noprint" || ls_func == "ue_key_total_printfp")
                {
                    //现金方式
                    ldc_bags_sum = Bill.pay_total - Bill.paid;
                    if (ldc_bags_sum > 0)
                    {
                        li_return = uf_payment("现金", ldc_bags_sum);
                        if (li_return != 1)
                            return 0;
                    }
                }
            }

            // Reaching this point means no bags were paid or every payment succeeded.
            return 1;
        }
        /// <summary>
        /// Returns the sum_pre value of the two-argument overload, using sqlca when no connection
        /// is given.
        /// </summary>
        public decimal uf_calculate_ms(SQLDbConnection sqlcnn = null)
        {
            xdic ls_return = null;
            SQLDbConnection sqlcnn2 = null;
            if (sqlcnn != null)
                sqlcnn2 = sqlcnn;
            else
                sqlcnn2 = sqlca;
            // The as cast yields null when the overload returns something other than an xdic, and
            // this method then returns 0.
            ls_return = uf_calculate_ms(sqlcnn2, "") as xdic;
            if (ls_return == null)
                return 0;
            return ls_return.GetDecimal("sum_pre");
        }
    }
}
