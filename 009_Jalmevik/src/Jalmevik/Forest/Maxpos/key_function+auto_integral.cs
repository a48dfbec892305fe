/*
 * Builds the loyalty-point SQL for the current bill and pays for free shopping bags.
 * uf_autointegral reads the card, its vip_type settings, active promotions and the bill's tenders,
 * and turns them into five percentage factors. It puts those factors into one per-line query, then
 * rewrites the point values of special-price and 组装商品 lines. It returns a script of replace and
 * update statements and does not run it, so the caller must execute it. uf_bags_present adds 其它
 * and cash tenders through uf_payment. uf_calculate_ms picks a connection and forwards to its
 * two-argument overload.
 */
using Avalonia.Media;
using Velvovio;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Media;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Unicode;
using System.Xml.Schema;
using TTS;
using static g;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
    {
        #region 方法

        /// <summary>
        /// Reads the bill state in Bill and the settings in SYS.posetup and SYS.VNT_MESSAGE, and
        /// may write Bill.vip_type. The card and promotion lookups use sqlcnn, but the book_id
        /// lookup, the main item query and the vip_integral_set lookups use the sqlca field. It
        /// returns string.Empty when the card type is "02" or "04", or when integral_state is "N".
        /// Otherwise it returns the whole script, one statement per line.
        /// </summary>
        public string uf_autointegral(SQLDbConnection sqlcnn, g.xdic dic = null)
        {

            System.Collections.Generic.List<g.xdic> aaa;
			string ls_filter;
			string ls_nature;

			string ls_vipmem_str;
			string ls_vipmem_ret;		

			string ls_vipbirt_str ;
			
			string ls_idcard;

			string ls_book_id;

			string ls_str;
			System.Data.IDataReader dr;
			int li_pip_time;

			// Comma list of salesitems.selltype codes. It goes into the SQL IN list when the 特价商品
			// setting is on. It is also split to find the lines that get the special-price point
			// rate.
			string ls_selltype = "2,3,4,5,6,7,8,22,23,24,25,26,27,32,33,35,42,43,44,45";//特价
			StringBuilder str=new StringBuilder();

			int day;
			int agiopip;
			DateTime date_begin_vip;
			DateTime date_end_vip;
			// 1900-01-01 is the "no birthday" marker. Later checks compare against this exact
			// value.
			DateTime birthday = new DateTime(1900, 1, 1);
			string valuename;
			string ls_agio_card;//非常规积分赠送比例
			string ls_agio_idep;
			string ls_agio_idep_time;
			string ls_agio_crarv;
			string ls_agio_order;


			ls_filter = string.Empty;
			ls_nature = string.Empty;
			ls_vipmem_str = string.Empty;
			ls_vipbirt_str = string.Empty;

			// The value is reused. It first holds the weekday used for the member-day match, then
			// the weekday of the birthday for the week window.
			day = 100;
			// -1 means no promotion row was found. It sits outside the accepted range of 0 to
			// 10000, so the promotion switch is skipped.
			agiopip = -1;
			
			ls_vipmem_ret = string.Empty;
			
			aaa = null;
			ls_book_id = string.Empty;

			// Holds the number of point postings already made today. It stays 0 when no daily
			// limit is configured, so the limit test near the end passes.
			li_pip_time = 0;
			//积分倍数
			ls_agio_card = "100";//非常规积分赠送比例
			// Each ls_agio_* value is a percentage string put straight into the SQL as "{n} *
			// 0.01". "100" means a factor of 1. ls_agio_crarv can grow into a longer product such
			// as "100      *     0.8000".
			ls_agio_idep = "100";
			ls_agio_idep_time = "100";
			ls_agio_crarv = "100";
			ls_agio_order = "100"; 

			string ls_card_type = string.Empty;
			dr = null;
            
			
			//第2种积分倍数方法

			if (Bill.vip_type == string.Empty && Bill.vip != string.Empty)
			{
                // Runs only when the bill has a card but no vip_type yet. A NULL vip_type becomes
                // "01", and a NULL integral_state counts as "Y".
                ls_str = string.Format("select vip_type,card_type,integral_state from vip_cards where vip_cards.card_id='{0}'", MySqlHelper.EscapeString(Bill.vip));
                dr = sqlcnn.GetTableReader(ls_str);
				if (dr.Read())
				{
					// This sets Bill.vip_type on the shared bill, so later calls on the same bill
					// skip this lookup.
					Bill.vip_type = dr.IsDBNull(0) ? "01" : dr.GetString(0);
					ls_card_type = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
					ls_vipmem_ret = dr.IsDBNull(2) ? "Y" : dr.GetString(2);
					
				}
				dr.Close();

				//无需求积分的卡类
				if (ls_card_type == "02" || ls_card_type == "04")
				{
					return string.Empty;
				}

				if (ls_vipmem_ret == "N")
				{
					return string.Empty;
				}
			}
			// style gives ls_agio_card. memday and BIRTH_CONFIG are the raw member-day and
			// birthday rules. If no row is found, all three keep their defaults.
			ls_str = string.Format("select vip_type.style,vip_type.memday,vip_type.BIRTH_CONFIG from vip_type where type='{0}'", MySqlHelper.EscapeString(Bill.vip_type));
			dr = sqlcnn.GetTableReader(ls_str);
			if (dr.Read())
			{
				ls_agio_card = dr.IsDBNull(0) ? "100" : dr.GetString(0);
				ls_vipmem_str = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);
				ls_vipbirt_str = dr.IsDBNull(2) ? string.Empty : dr.GetString(2);
			}
			dr.Close();

			// Any value that is not numeric falls back to 100 here. This keeps the percentage text
			// going into the SQL numeric.
			if(ls_agio_card == string.Empty || !g.xapi.IsNumber(ls_agio_card))
			{
				ls_agio_card = "100";
			}

			//会员日倍数   MEMDAY
			string[] arr_vipmem_str = ls_vipmem_str.Split(':');
			// The member-day rule must have exactly three colon parts: kind, a bracketed list and
			// a percentage. For example, "W:[6,7]:200" becomes ",6,7," and gives 200 on Saturdays
			// and Sundays. Any other shape leaves ls_agio_idep at 100.
			if (ls_vipmem_str != string.Empty && arr_vipmem_str.Length == 3)
			{
				// The list is wrapped in commas so IndexOf matches whole numbers only. For
				// example, ",1," does not match inside ",11,".
				ls_vipmem_str = "," + arr_vipmem_str[1].Replace("[", "").Replace("]", "") + ",";
				switch(arr_vipmem_str[0])
				{
					case "M":

						// For "M", the list holds days of the month, compared with today's day
						// number.
						ls_str = "," + System.DateTime.Now.Day.ToString() + ",";
						if (ls_vipmem_str.IndexOf(ls_str) >= 0)
						{
							ls_agio_idep = arr_vipmem_str[2];
						}

						break;
					case "W":

						// DayOfWeek puts Sunday at 0. Here Sunday is mapped to 7, so the list uses
						// 1 for Monday through 7 for Sunday.
						day = (int)System.DateTime.Now.DayOfWeek;
						if (day == 0)
						{
							day = 7;
						}
						ls_str = "," + day.ToString() + ",";
						if (ls_vipmem_str.IndexOf(ls_str) >= 0)
						{
							ls_agio_idep = arr_vipmem_str[2];
						}

						break;
					default:

						// An unknown kind resets to 100 even if the list would have matched.
						ls_agio_idep = "100";
						break;
				}
			}

			// A non-numeric third part from memday also falls back to 100 here.
			if(ls_agio_idep == string.Empty || !g.xapi.IsNumber(ls_agio_idep))
			{
				ls_agio_idep = "100";
			}

			//生日倍数 VIPTYPE 

			string[] arr_vipbirt_str = ls_vipbirt_str.Split(':');
			// The birthday rule must have two parts, a window kind and a percentage. Other shapes
			// skip the customer lookup.
			if (ls_vipbirt_str!=string.Empty&&arr_vipbirt_str.Length==2)
			{
                ls_str = string.Format("select vip_customers.BIRTHDAY,vip_customers.id_card from vip_customers,vip_cards where vip_cards.card_id='{0}' and vip_cards.customer_id=vip_customers.id", MySqlHelper.EscapeString(Bill.vip));
                dr = sqlcnn.GetTableReader(ls_str);
                if (dr.Read())
				{
					// A NULL BIRTHDAY becomes the 1900 marker, which allows the id_card fallback
					// below.
					birthday = dr.IsDBNull(0) ? new DateTime(1900, 1, 1) : dr.GetDateTime(0);

					ls_idcard = dr.IsDBNull(1) ? string.Empty : dr.GetString(1);

					if(birthday == new DateTime(1900,1,1))
					{
						//从身份证号取生日
						if(ls_idcard.Length == 18)
						{
							// Only an 18-character id_card is used. Characters 6–9, 10–11 and
							// 12–13 are read as year, month and day. The date is used only if
							// base_function.IsDateTime accepts the resulting yyyy-MM-dd string.
							valuename = ls_idcard.Substring(6, 4) + "-" + ls_idcard.Substring(10,2) + "-" + ls_idcard.Substring(12,2);
							if (base_function.IsDateTime(valuename))
							{
								birthday = DateTime.Parse(valuename);
							}
						}

					}

				}
				dr.Close();
				// With no usable birthday, ls_agio_idep_time stays at 100.
				if (birthday != new DateTime(1900,1,1))
				{
					switch (arr_vipbirt_str[0])
					{
						case "M":
							// "M" uses the whole birthday month of the current year, from day 1 to
							// DaysInMonth.
							date_begin_vip = new DateTime(DateTime.Now.Year, birthday.Month, 1);
							date_end_vip = new DateTime(DateTime.Now.Year, birthday.Month, DateTime.DaysInMonth(DateTime.Now.Year, birthday.Month));
							break;
						case "W":
							// "W" uses this year's birthday. If that date does not exist in this
							// year, such as 29 February, it uses the last day of that month
							// instead.
							valuename = DateTime.Now.Year.ToString("0000") + "-" + birthday.Month.ToString("00") + "-" + birthday.Day.ToString("00");
							if (!g.xapi.IsDateTime(valuename))
							{
								valuename = DateTime.Now.Year.ToString("0000") + "-" + birthday.Month.ToString("00") + "-" + DateTime.DaysInMonth(DateTime.Now.Year, birthday.Month).ToString("00");
							}
							date_begin_vip = DateTime.Parse(valuename);
							// Moves back to Monday. A Wednesday birthday gives day=3, so the
							// window starts 2 days earlier, on Monday. The end is set 7 days
							// later, on the next Monday at midnight.
							day = (int)date_begin_vip.DayOfWeek;
							if (day == 0)
							{
								day = 7;
							}
							date_begin_vip = date_begin_vip.AddDays(0 - ( day- 1));
							date_end_vip = date_begin_vip.AddDays(7);
							break;
						case "D":
							valuename = DateTime.Now.Year.ToString("0000") + "-" + birthday.Month.ToString("00") + "-" + birthday.Day.ToString("00");
							// "D" uses only the birthday itself, with the same fallback to the
							// last day of the month. The test below compares begin with Now and
							// end with Today, so the whole day counts.
							if (!base_function.IsDate(valuename))
							{
								valuename = DateTime.Now.Year.ToString("0000") + "-" + birthday.Month.ToString("00") + "-" + DateTime.DaysInMonth(DateTime.Now.Year, birthday.Month).ToString("00");
							}
							date_begin_vip = DateTime.Parse(valuename);
							date_end_vip = date_begin_vip;
							break;
						default:
							date_begin_vip = new DateTime(1900, 1, 1);
							date_end_vip = new DateTime(1900, 1, 1);
							break;

					}
					

					// The window is open when it has started by now and does not end before today.
					if (date_begin_vip <= DateTime.Now && date_end_vip >= DateTime.Today)
					{
						ls_agio_idep_time = arr_vipbirt_str[1];
					}

				}
				 
			}

			if(ls_agio_idep_time == string.Empty || !g.xapi.IsNumber(ls_agio_idep_time))
			{
				ls_agio_idep_time = "100";
			}
			//储值卡 消费卡

			//促销倍数
            ls_str = string.Format(
				"select agio,ifnull(type,'') as type from pop_info where enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d')\r\n" +
				"				and pop_info.bill_type='会员卡加倍积分单' and pop_info.starttime<=date_format(now(),'%H:%i') and pop_info.endtime>=date_format(now(),'%H:%i')\r\n" +
				"				and pop_info.code='{0}'", MySqlHelper.EscapeString(Bill.vip_type));
            
			// Among the active 会员卡加倍积分单 rows for this vip_type, a type naming today's weekday
			// (with 星期 removed) comes first. Next comes a date list containing today's day number.
			// Ties go to the higher agio. Only the first row is used.
			var ll_popinfo = sqlcnn.GetSQLJSon(ls_str).OrderBy(row=>row.GetString("type").Contains(base_function.GetChineseWeekday(DateTime.Today).Replace("星期",""))?0:1).ThenBy(row=>(","+row.GetString("type").Replace("日期:","")+",").Contains(","+DateTime.Today.Day.ToString()+",")? 0 : 1).ThenByDescending(row=>row.GetDecimal("agio")).FirstOrDefault();

			
			if(ll_popinfo != null)
			{
				agiopip = ll_popinfo.GetInt32("agio");
				ls_str = ll_popinfo.GetString("type");
			}
			// agio is accepted only from 0 to 10000, which is 0% to 100× points.
			if ( agiopip >= 0 && agiopip <= 10000)
			{
				
                switch (ls_str)
				{
					case "":
					case "每天":
                        ls_agio_crarv = agiopip.ToString();
						break;
                    default:

                        // Both prefixes are removed and the list is wrapped in commas. The weekday
                        // and the day-of-month are then tried against it. Either match applies the
                        // agio, otherwise it stays at 100.
                        ls_str = "," + ls_str.Replace("日期:", "").Replace("星期:", "") + ",";
                        if (ls_str.IndexOf( "," + base_function.GetChineseWeekday(DateTime.Today).Replace("星期","") + ",") >= 0)
                        {
                            ls_agio_crarv = agiopip.ToString();
                            break;
                        }
						if (ls_str.IndexOf("," + DateTime.Today.Day.ToString() + ",") >= 0)
						{
							ls_agio_crarv = agiopip.ToString();
						}
						
						break;

				}
				
			}
            // An empty or non-numeric value resets to 100. This runs before any tender factor is
            // appended.
            if(ls_agio_crarv == string.Empty || !g.xapi.IsNumber(ls_agio_crarv))
			{
				ls_agio_crarv = "100";
			}

			//设置项
			ls_filter = string.Empty;

			// Each enabled setting adds an OR condition. After " 1<>1 " is put in front, the
			// condition marks the lines whose base points become 0 in the CASE in the query. If no
			// setting is on, no line is marked.
			if(SYS.VNT_MESSAGE.IndexOf("特价商品") >= 0)
            {
				ls_filter+=string.Format( " or salesitems.selltype in ({0}) ", ls_selltype);
			}
			if (SYS.VNT_MESSAGE.IndexOf("修改商品价格") >= 0)
			{
				ls_filter += string.Format(" or salesitems.selltype in (31) ");
			}
			if (SYS.VNT_MESSAGE.IndexOf("卡类折扣") >= 0)
			{
				ls_filter += string.Format(" or salesitems.selltype in (9) ");
			}
			if (SYS.VNT_MESSAGE.IndexOf("满省商品") >= 0)
			{
				ls_filter += " or salesitems.pay_info like '#满省#:%' ";
			}
			if (SYS.VNT_MESSAGE.IndexOf("会员卡类折扣") >= 0)
			{
				ls_filter += " or salesitems.selltype in (9) ";
			}
			if (SYS.VNT_MESSAGE.IndexOf("会员价商品") >= 0)
			{
			    ls_filter += " or salesitems.selltype in (1) ";
			}
			if (SYS.VNT_MESSAGE.IndexOf("生鲜商品") >= 0)
			{
				ls_filter += " or salesitems.code in (select code from sh_tld) ";
			}
			if (SYS.VNT_MESSAGE.IndexOf("联营商品") >= 0)
			{
				ls_filter += " or commodity.nature like '联营%' ";
			}
			if (SYS.VNT_MESSAGE.IndexOf("组装商品") >= 0)
			{
				ls_filter += " or commodity.nature like '组装商品' ";
			}
			// With "10元以下小票" on and a total under 10, the condition matches every commodity, so
			// every line gets 0 points.
			if (SYS.VNT_MESSAGE.IndexOf("10元以下小票") >= 0 && Bill.pay_total < 10)
			{
				ls_filter += " or commodity.code<>'' ";
			}

			// Card types come from code_list option1_c. A 提货卡 tender counts if the card's vip_type
			// equals that value or appears in it as a comma-separated item.
			if (SYS.VNT_MESSAGE.IndexOf("充值送积分") >= 0)
			{
				ls_str = "select option1_c from code_list where class='IR' and name='提货卡'";
				ls_card_type = sqlcnn.GetString(ls_str);
				if (ls_card_type != string.Empty)
				{
					ls_str = string.Format("select sum(sum_sell) from salestender where id={0} and payment='提货卡' \r\n" +
						"						and exists(select 1 from vip_cards where vip_cards.card_id=salestender.cardid and (vip_cards.vip_type='{1}' or ',{1},' like concat('%,',vip_cards.vip_type,',%'))) ", Bill.id,ls_card_type);
					decimal d = sqlcnn.GetDecimal(ls_str);
					if(d > 0)
					{
						// Multiplies by the share of the bill not paid with this tender, rounded
						// to 4 places. A total of 100 with 20 paid this way appends "* 0.8000".
						// Each enabled tender kind can append its own factor, so the factors
						// multiply.
						ls_agio_crarv = ls_agio_crarv + "      *     " + (Math.Round( (Bill.pay_total - d) / Bill.pay_total,4)).ToString("0.0000");
					}
				}

			}
            // Counts only 提货卡 tenders with cardtype 01, 05 or 09. The 储值卡消费 block below counts
            // every 提货卡 tender.
            if (SYS.VNT_MESSAGE.IndexOf("储值卡赠送") >= 0)
            {

                ls_str = string.Format("select sum(sum_sell) from salestender where id={0} and payment='提货卡' and cardtype in ('01','05','09') ", Bill.id);
                decimal d = sqlcnn.GetDecimal(ls_str);
                if (d > 0)
                {
                    ls_agio_crarv = ls_agio_crarv + "      *     " + (Math.Round((Bill.pay_total - d) / Bill.pay_total, 4)).ToString("0.0000");
                }
            }
			if (SYS.VNT_MESSAGE.IndexOf("储值卡消费") >= 0)
            {

                ls_str = string.Format("select sum(sum_sell) from salestender where id={0} and payment='提货卡' ", Bill.id);
                decimal d = sqlcnn.GetDecimal(ls_str);
                if (d > 0)
                {
                    ls_agio_crarv = ls_agio_crarv + "      *     " + (Math.Round((Bill.pay_total - d) / Bill.pay_total, 4)).ToString("0.0000");
                }
            }

			// Any 提货卡 tender with cardtype 05 appends "* 0", which sets the bill's points to zero.
			if (SYS.VNT_MESSAGE.IndexOf("提货卡返利") >= 0)
			{
				ls_str = string.Format("select 1 from salestender where id={0} and payment='提货卡' and cardtype='05' ",Bill.id);
				if (sqlcnn.Exists(ls_str))
				{
					ls_agio_crarv += "      * 0 ";
				}
			}

			if (SYS.VNT_MESSAGE.IndexOf("代金券") >= 0)
			{
				ls_str = string.Format("select sum(sum_sell) from salestender where id={0} and payment='代金券' ", Bill.id);
                decimal d = sqlcnn.GetDecimal(ls_str);
				if(d > 0)
				{
					ls_agio_crarv = ls_agio_crarv + "      *     " + (Math.Round( (Bill.pay_total - d) / Bill.pay_total,4)).ToString("0.0000");
				}
			}

			if (SYS.VNT_MESSAGE.IndexOf("抵用券") >= 0)
			{
				ls_str = string.Format("select sum(sum_sell) from salestender where id={0} and payment='抵用券' ", Bill.id);
                decimal d = sqlcnn.GetDecimal(ls_str);
                if (d > 0)
                {
                    ls_agio_crarv = ls_agio_crarv + "      *     " + (Math.Round((Bill.pay_total - d) / Bill.pay_total, 4)).ToString("0.0000");
                }
            }
			if (SYS.VNT_MESSAGE.IndexOf("折扣券") >= 0)
			{
				ls_str = string.Format("select sum(sum_sell) from salestender where id={0} and payment='折扣券' ", Bill.id);
                decimal d = sqlcnn.GetDecimal(ls_str);
                if (d > 0)
                {
                    ls_agio_crarv = ls_agio_crarv + "      *     " + (Math.Round((Bill.pay_total - d) / Bill.pay_total, 4)).ToString("0.0000");
                }
            }
			if (SYS.VNT_MESSAGE.IndexOf("微卡券") >= 0)
			{
				ls_str = string.Format("select sum(sum_sell) from salestender where id={0} and payment='微卡券' ", Bill.id);
                decimal d = sqlcnn.GetDecimal(ls_str);
                if (d > 0)
                {
                    ls_agio_crarv = ls_agio_crarv + "      *     " + (Math.Round((Bill.pay_total - d) / Bill.pay_total, 4)).ToString("0.0000");
                }
            }
			if (SYS.VNT_MESSAGE.IndexOf("积分支付") >= 0)
			{
				ls_str = string.Format("select sum(sum_sell) from salestender where id={0} and payment='积分' ", Bill.id);
                decimal d = sqlcnn.GetDecimal(ls_str);
                if (d > 0)
                {
                    ls_agio_crarv = ls_agio_crarv + "      *     " + (Math.Round((Bill.pay_total - d) / Bill.pay_total, 4)).ToString("0.0000");
                }
            }

			// The condition always holds, so a 其它 tender with cardtype 0099 always reduces the
			// points by its share of the total.
			if (SYS.VNT_MESSAGE.IndexOf("积分支付") >= 0|| 1==1)
			{
				ls_str = string.Format("select sum(sum_sell) from salestender where id={0} and payment='其它' and cardtype='0099' ", Bill.id);
                decimal d = sqlcnn.GetDecimal(ls_str);
                if (d > 0)
                {
                    ls_agio_crarv = ls_agio_crarv + "      *     " + (Math.Round((Bill.pay_total - d) / Bill.pay_total, 4)).ToString("0.0000");
                }
            }

			//积分上限
			if (SYS.posetup["integral_num"] != string.Empty && g.xapi.IsNumber(SYS.posetup["integral_num"]) && int.Parse(SYS.posetup["integral_num"]) > 0)
			{
				// A positive Bill.integral_num is used as today's count. Otherwise the postings
				// for this card since midnight are counted in account_integral_bak.
				if (!(Bill.integral_num > 0))
                {
                    ls_str = string.Format("select count(*) from account_integral_bak where card_id='{0}' and busdate>=date_format(now(),'%Y-%m-%d') and busdate<=now()", MySqlHelper.EscapeString(Bill.vip));
                    li_pip_time = sqlcnn.GetInt32(ls_str);
                }
				else
				{
					li_pip_time = Bill.integral_num;
				}
				// Once the count reaches the limit, "* 0.00" stops this bill from earning points.
				if (li_pip_time >= int.Parse(SYS.posetup["integral_num"]))
				{
					ls_agio_crarv += "   * 0.00     ";
				}
			}

			// A whole-bill discount strictly between 0 and 100, or any positive rebate, sets the
			// points to zero when the matching setting is on.
			if (SYS.VNT_MESSAGE.IndexOf("整单折扣") >= 0 && Bill.discount > 0 && Bill.discount < 100 )
			{
				ls_agio_crarv += "      * 0.00    ";
			}
			if (SYS.VNT_MESSAGE.IndexOf("整单折让") >= 0 && Bill.rebate > 0)
			{
				ls_agio_crarv += "      * 0.00    ";
			}


			// The always-false " 1<>1 " lets every condition above start with " or ". It also
			// keeps the CASE valid when no condition was added.
			ls_filter = " 1<>1 " + ls_filter;
			ls_str = string.Format("select \r\n" +
				"					vip_integral_set.integral_line,\r\n" +
				"					vip_integral_set.integral,\r\n" +
				"					(case when vip_integral_set.integral_line=0 or vip_integral_set.integral=0 then 0\r\n" +
				"						when {3} then 0\r\n" +
				"						else salesitems.sum_sell * vip_integral_set.integral / vip_integral_set.integral_line\r\n" +
				"					end) as integral_cur,\r\n" +
				"					{4} * 0.01  * {5} * 0.01 * {6} * 0.01 * {7} * 0.01 * {8} * 0.01 as style,\r\n" +
				"					ifnull((select integral_info.agio from integral_info where integral_info.code=salesitems.code \r\n" +
				"							and integral_info.bill_type='商品加倍积分单' \r\n" +
				"							and integral_info.enddate>=date_format(now(),'%Y-%m-%d')\r\n" +
				"							and integral_info.startdate<=now() \r\n" +
				"							and integral_info.starttime<=date_format(now(),'%H:%i')\r\n" +
				"							and integral_info.endtime>=date_format(now(),'%H:%i')\r\n" +
				"							and integral_info.agio>=0 limit 1 ),100) * 0.01 as style1,\r\n" +
				"					salesitems.*,\r\n" +
				"					commodity.nature,\r\n" +
				"					commodity.provider\r\n" +
				"				from salesitems,commodity left join vip_integral_set on vip_integral_set.organ='{0}' and vip_integral_set.sort=commodity.sort\r\n" +
				"				where salesitems.id={1}\r\n" +
				"					and commodity.code=salesitems.code\r\n" +
				"					and salesitems.type not in ('作废','清除','删除')\r\n" +
				"			", SYS.Organ, Bill.id, Bill.vip, ls_filter, ls_agio_card, ls_agio_idep, ls_agio_idep_time, ls_agio_crarv, ls_agio_order);

			

            // book_id is copied onto every item row and the bill row. An unknown card gives
            // whatever GetString returns for no row.
            ls_nature = string.Format("select book_id from vip_cards where card_id='{0}'", MySqlHelper.EscapeString(Bill.vip));
            ls_book_id = sqlca.GetString(ls_nature);
			
			// The bill's own fields become the base of the bill-level row. Its receid, receipt,
			// posid, selldate and id are also copied into the item rows.
			g.xdic larac = this.Bill.ExportJson();

			aaa = sqlca.GetSQLJSon(ls_str);


			// Each query row gets the columns listed in the account_integral_comm statements
			// below. The values come from the bill and SYS.
			foreach (g.xdic row in aaa)
			{
				row["busdate"] = row["selldate"];
				row["billid"] = SYS.posid + " "  + Bill.receipt;
				row["book_id"] = ls_book_id;
				row["card_id"] = Bill.vip;
				row["card_face"] = Bill.card_face;
				row["organ"] = SYS.Organ;
				row["resume"] = "自动积分";
				row["sum_price"] = row["sum_sell"];
				row["state"] = 1;
				row["posid"] = SYS.posid;
				row["receid"] = larac["receid"];
				row["receipt"] = larac["receipt"];
				row["organ_code"] = SYS.Organ;
				// The item key joins posid, selldate as yyMMddHHmmss, bill id and line_no with
				// commas. This gives each line of a bill its own key.
				row["kd"] = larac.GetString("posid") + "," + larac.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," + larac.GetString("id") + "," + row.GetString("line_no");
				// Actual points are base points × style × style1. Some rows are overwritten below.
				row["integral_all"] = row.GetDecimal("integral_cur") * row.GetDecimal("style") * row.GetDecimal("style1");//实际积分
				row["integral"] = row["integral_all"];
			}


			// The limit is integral_num when that value is numeric and not "0", otherwise 99999.
			// The overrides run only while the count is within the limit.
			if (li_pip_time <= int.Parse((!(g.xapi.IsNumber(SYS.posetup["integral_num"]) && SYS.posetup["integral_num"] != "0")) ? ("99999") : SYS.posetup["integral_num"]))
			{
				// These are the lines whose selltype is in the special-price list. They are
				// re-rated only when the 特价商品 setting is off; when it is on, their base points
				// were already set to 0.
				var ll_filter = aaa.FindAll(row => ls_selltype.Split(',').Contains(row.GetString("selltype")));
				decimal ldc_sum=0.00M;

				//特价积分
				if (ll_filter != null && ll_filter.Count > 0 && SYS.VNT_MESSAGE.IndexOf("特价商品") < 0)
				{
					// Uses the first 特价商品 row with a positive integral_line. Its plain rate
					// replaces integral_all and integral, so style and style1 are not applied to
					// these lines.
					ls_str = string.Format("select * from vip_integral_set where vip_integral_set.sort='特价商品' and vip_integral_set.organ='{1}' and vip_integral_set.integral_line>0 and vip_integral_set.integral>=0", Bill.id, SYS.Organ);
					var result_integra = sqlca.GetSQLJSon(ls_str);
					if (result_integra != null && result_integra.Count > 0)
					{

						g.xdic result_integra_row = result_integra.First();

						foreach(g.xdic row in ll_filter)
						{
							ldc_sum = row.GetDecimal("sum_sell") / result_integra_row.GetDecimal("integral_line") * result_integra_row.GetDecimal("integral");
							row["integral_all"] = ldc_sum;
							row["integral"] = ldc_sum;
						}
						
					}

				}


				//组装积分
				ll_filter = aaa.FindAll(row => row.GetString("nature") == "组装商品");
				// Lines whose commodity nature is exactly 组装商品 are re-rated the same way from the
				// 组装商品 row of vip_integral_set.
				if (ll_filter != null && ll_filter.Count > 0)
				{
					ls_str = string.Format("select * from vip_integral_set where vip_integral_set.sort='组装商品' and vip_integral_set.organ='{1}' and vip_integral_set.integral_line>0 and vip_integral_set.integral>=0", Bill.id, SYS.Organ);
					var result_integra = sqlca.GetSQLJSon(ls_str);
					if (result_integra != null && result_integra.Count > 0)
					{

						g.xdic result_integra_row = result_integra.First();

						foreach (g.xdic row in ll_filter)
						{
							ldc_sum = row.GetDecimal("sum_sell") / result_integra_row.GetDecimal("integral_line") * result_integra_row.GetDecimal("integral");
							row["integral_all"] = ldc_sum;
							row["integral"] = ldc_sum;
						}
					}
				}


			}
			
			
			// The same item rows are written with replace to account_integral_comm and
			// account_integral_comm_bak. Only the listed columns are written.
			ls_str = ForestJson.to_sql(aaa, "account_integral_comm",  "replace", "busdate,billid,book_id,card_id,card_face,organ,code,resume,sum_price,integral,state,posid,receid,receipt,provider,organ_code,kd");
			str.AppendLine (ls_str);
			ls_str = ForestJson.to_sql(aaa, "account_integral_comm_bak", "replace", "busdate,billid,book_id,card_id,card_face,organ,code,resume,sum_price,integral,state,posid,receid,receipt,provider,organ_code,kd");
			str.AppendLine(ls_str);
			
			//main
			larac["busdate"] = DateTime.Now;
			larac["billid"] = SYS.posid + " " + Bill.receipt;
			larac["book_id"] = ls_book_id;
			larac["organ"] = SYS.Organ;
			larac["resume"] = "自动积分";
			// ReturnGoods multiplies both sum_price and points, so its sign decides whether the
			// bill adds or removes points.
			larac["sum_price"] = Bill.pay_total * (decimal)Bill.ReturnGoods;
			// The bill's points are the sum of the item integral_all values after the overrides.
			larac["integral"] = aaa.Sum(row=>row.GetDecimal("integral_all")) * (decimal)Bill.ReturnGoods;
			larac["state"] = 1;
			larac["organ_code"] = SYS.Organ;
			// The bill key uses dashes and a four-digit year, unlike the item key.
			larac["kd"]= larac.GetString("posid") + "-" + larac.GetDateTime("selldate").ToString("yyyyMMddHHmmss") + "-" + larac.GetString("id") + "-" + larac.GetString("line_no");
			// A normal sale (ReturnGoods 1) never posts negative points.
			if (Bill.ReturnGoods == 1 && larac.GetDecimal("integral") < 0)
			{
				larac["integral"] = 0;
			}
			// "0" truncates to whole points and "1" truncates to one decimal: 12.37 becomes 123.7,
			// then 123, then 12.3. Truncate moves toward zero, so negative returns lose their
			// fraction the same way.
			if (SYS.posetup["integral_fail"] == "0" || SYS.posetup["integral_fail"] == "1")
			{
				switch (SYS.posetup["integral_fail"])
				{
					case "0":
						larac["integral"] = Math.Truncate(larac.GetDecimal("integral"));
						break;
					case "1":
						larac["integral"] = Math.Truncate(larac.GetDecimal("integral") * 10) * 0.1M;
						break;
				}

			}

			// The bill row is written with replace to account_integral and account_integral_bak,
			// using the rounded points.
			ls_str = ForestJson.to_sql(larac, "account_integral", "replace", "busdate,billid,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
			str.AppendLine(ls_str);
			ls_str = ForestJson.to_sql(larac, "account_integral_bak", "replace", "busdate,billid,book_id,card_id,card_face,organ,resume,sum_price,integral,state,posid,receid,receipt,organ_code,kd");
			str.AppendLine(ls_str);

			//vipcard
			ls_str = string.Format("update vip_cards set integral={1},integral_all=ifnull(integral_all,0) + {1} where card_id='{0}';", MySqlHelper.EscapeString(Bill.vip), larac.GetDecimal("integral"));
            // The update sets vip_cards.integral to this bill's points, replacing the old value.
            // It also adds those points to integral_all, with NULL treated as 0.
            str.AppendLine(ls_str);


			//sales
			ls_str = string.Format("update sales set integral={1} where id={0};", Bill.id, larac.GetDecimal("integral"));
			// This records the same point value on the sales row of the bill.
			str.AppendLine(ls_str);

			//积分支付处理
			ls_str = $@"update vip_cards inner join salestender on salestender.id={Bill.id} and salestender.payment='积分' and salestender.cardid=vip_cards.card_id
				set vip_cards.integral_all=ifnull(vip_cards.integral_all,0)-ifnull(salestender.sum_price,0);";

			// Points spent through a 积分 tender are subtracted from integral_all of the paying
			// card, using salestender.sum_price.
			str.AppendLine(ls_str);
			//调试
			if (SYS.posetup["DebugMode"] == "YES")
			{
				// With DebugMode YES, the script is also written to Temp\autointegral.sql under
				// the application path.
				System.IO.File.WriteAllText(Jalmevik.NoName.ApplicationPath + "\\Temp\\autointegral.sql", str.ToString(), Encoding.Default);
			}

			return str.ToString();

		}

        /// <summary>
        /// Returns 1 when there is nothing to do or the bag payment succeeded. Returns 0 when a
        /// uf_payment call does not return 1. ls_func is compared only to decide whether the rest
        /// of the bill is settled in cash.
        /// </summary>
        public virtual int uf_bags_present(string ls_func)
        {
            string ls_str;			
            System.Collections.Generic.List<g.xdic> aaa = null; 
            int ll_row;
            decimal ldc_pre;
            decimal ldc_maxnum;
            decimal ldc_amount;
            
            ls_str = string.Empty;            

            ldc_pre = 0.00M;
            ldc_maxnum = 999999.00M;
            ldc_amount = 0.00M;


            // Works only when the 购物袋免费 setting is YES, in any letter case.
            if (SYS.posetup["购物袋免费"].ToUpper() != "YES")
            {
                return 1;
            }
            

            // If a 其它 tender under the bag tender code (the configured 券 code or 0099) already
            // exists on this bill, the method returns at once, so the bags are not paid twice.
            ls_str = string.Format("select 1 from salestender where id={0} and payment='其它' and cardtype in ('0099',(select code from code_list where class='OP' and name like '%券%' limit 1))", Bill.id);
            if (sqlca.Exists(ls_str))
            {
                return 1;
            }

            // Bag lines are the bill items whose code has a 收银购物袋设置 pop_info row that has not
            // expired.
            ls_str = string.Format("select salesitems.code,salesitems.amount,salesitems.sum_sell from salesitems inner join pop_info on pop_info.bill_type='收银购物袋设置' and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.code=salesitems.code\r\n" +
                                    "							where salesitems.id={0}", Bill.id);
            aaa = sqlca.GetSQLJSon(ls_str);

            
            // With no bag lines, the method returns without adding any tender.
            if (aaa == null || ! (aaa.Count > 0))
            {
                return 1;
            }

            // Adds up bag quantity and value up to ldc_maxnum.
            foreach(var row in aaa)
            {
                // The line that would pass the limit is priced only for the remaining quantity,
                // and the loop stops. With a limit of 10, 8 counted and a line of 5 bags worth
                // 2.50, it adds 2.50 / 5 × 2 = 1.00.
                if(ldc_amount + row.GetDecimal("amount") > ldc_maxnum)
                {
					decimal changeamount = ldc_maxnum-ldc_amount;

                    ldc_pre += Math.Round(row.GetDecimal("sum_sell") / row.GetDecimal("amount") * changeamount,2);
					break;
                }
                ldc_amount += row.GetDecimal("amount");
                ldc_pre += row.GetDecimal("sum_sell");
            }


            // The bag value is paid only if it is positive and does not exceed the amount still
            // due, pay_total minus paid.
            if (ldc_pre > 0 && ldc_pre <= Bill.pay_total - Bill.paid)
            {

				// The card type is the first code_list OP code whose name contains 券, or 0099 when
				// none is found. The early-exit check above uses the same pair.
				ls_str = "select code from code_list where class='OP' and name like '%券%'";
                string ls_cardtype = sqlca.GetString(ls_str);
				if (ls_cardtype == string.Empty)
				{
					ls_cardtype = "0099";
				}
				ll_row = uf_payment("其它", ldc_pre,"",ls_cardtype);
				if(ll_row != 1)
				{
					return 0;
				}
                
                // For the three total keys, any balance left after the bag tender is paid in cash
                // so the bill is fully settled.
                if (ls_func == "ue_key_total" || ls_func == "ue_key_total_noprint" || ls_func == "ue_key_total_printfp")
				{
					ldc_pre = Bill.pay_total - Bill.paid;
                    if (ldc_pre > 0)
                    {
                        ll_row = uf_payment("现金", ldc_pre);
                        if (ll_row != 1)
                        {
                            return 0;
                        }
                    }
                }
                
                    

            }


            // Reaching here means the bags were paid, or their value was zero or larger than the
            // amount due.
            return 1;
        }
        #endregion


        #region  自动促销 
		/// <summary>
		/// 计算自动促销的优惠金额
		/// </summary>
		/// <returns></returns>
		public decimal uf_calculate_ms(SQLDbConnection sqlcnn=null)
		{
			// Holds the result of the two-argument overload.
			g.xdic result;
			SQLDbConnection sqlca;

			// When no connection is passed, the instance's sqlca field is used.
			if (sqlcnn != null)
				sqlca = sqlcnn;
			else
				sqlca = this.sqlca;


			// The empty second argument is passed as it stands. The "as" cast yields null if the
			// overload's result is not that type.
			result = uf_calculate_ms(sqlca, "") as g.xdic;

			// A null result gives zero. Otherwise the result's sum_pre is returned.
			if(result == null) return decimal.Zero;

			return result.GetDecimal("sum_pre");
		}
		#endregion
	}

}
