/*
 * Records the coupons and rebates given for one sale, identified by its sale date, POS id and
 * receipt, and refuses any sale that is too old or that already has rows under that order id. When
 * ReturnGoods is 1, each entry of js["Result"] becomes either a member rebate row or a number of
 * system coupons. All the SQL for these is collected first and then run as one transaction. The
 * generated coupons are written back into each entry's "List", and the same dictionary is returned
 * with ReturnCode set to "OK".
 */
using Avalonia;
using Avalonia.Animation.Animators;
using Velvovio;
using System;
using Jalmevik;
using static Velvovio.g;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.ComponentModel.Design;
using System.Runtime.InteropServices.Marshalling;
using System.Security.AccessControl;
using Velvovio.XplatformUI;
using System.Speech.Recognition;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.Input;
using Velvovio;

namespace Jalmevik.Forest.Maxpos
{
	public class key_function
	{
		/// <summary>
		/// Runs every lookup and the final transaction, and its Database name prefixes every table,
		/// so it must be set before uf_execute_fq is called.
		/// </summary>
		public SQLDbConnection sqlca;

		/// <summary>
		/// Null or empty input is returned as it is. Otherwise backslashes and then single quotes
		/// are doubled, so O'Neil becomes O''Neil inside the quoted SQL literal.
		/// </summary>
		private static string uf_sql_escape(string as_value)
		{
			if (string.IsNullOrEmpty(as_value))
				return as_value;
			return as_value.Replace("\\", "\\\\").Replace("'", "''");
		}

		#region 发起预消费接口
		public g.xdic uf_execute_fq(g.xdic js)//发起预消费
		{
			string lks_return = string.Empty;
			DateTime ldt_selldate = DateTime.Now;
			string ls_sql = string.Empty;
			decimal ldec_money=0;
            decimal ldec_wkq_num = 0;
			string ls_wkq_id = string.Empty;
            List<g.xdic> ll_wh = null;
			decimal ll_i = 1;
			System.Text.StringBuilder lb = new System.Text.StringBuilder();
			string ls_orderid = string.Empty;
			List<g.xdic> ll_data = null;
			//1.检查数据小票号是否有效
			ldt_selldate = js.GetDateTime("selldate");
			// The order id has the form "yyyyMMdd,posid,receipt". Both duplicate checks and every
			// row written below carry it.
			ls_orderid = ldt_selldate.ToString("yyyyMMdd") + "," + js.GetString("posid") + "," + js.GetString("receipt");
			// The limit is exactly 48 hours before the current time, not two calendar days.
			if (ldt_selldate < DateTime.Now.AddDays(-2))
				throw new ServerWarningException("收银日期无效!");

			ls_sql = string.Format("select 1 from {0}.account_wkq where orderid='{1}'", sqlca.Database, uf_sql_escape(ls_orderid));
			lks_return = sqlca.GetString(ls_sql);
			// Any non-empty result means a coupon row already carries this order id.
			if (lks_return != string.Empty)
				throw new ServerWarningException("该张小票,已经进行过送券!");

			//查询is_orderid是否卡销售
			ls_sql = string.Format("select 1 from {0}.account_card where orderid='{1}' and state=1", sqlca.Database, uf_sql_escape(ls_orderid));
			lks_return = sqlca.GetString(ls_sql);
			if (lks_return != string.Empty)
				throw new ServerWarningException("该张小票,已经进行过送券!");

			// Any other value skips all writing, so the call only runs the checks and returns OK.
			if (js.GetInt32("ReturnGoods") == 1)
			{
				//接下来执行发券动作
				ll_wh = js["Result"] as List<g.xdic>;
				foreach (var js_wh in ll_wh)
				{
					ldec_money = js_wh.GetDecimal("send_money");
					ls_wkq_id = js_wh.GetString("ttype");
					// A rebate entry writes nothing when the sale has no card_id.
					if (ls_wkq_id == "送返利" || ls_wkq_id=="返利")//系统返利
					{
						if (js.GetString("card_id") != string.Empty)//存在会员卡号
						{
							g.xdic jnf = new g.xdic();
							jnf["organ"] = js["organ"];
							jnf["book_id"] = js["book_id"];
							jnf["card_id"] = js["card_id"];
							jnf["card_face"] = js["card_face"];
							jnf["card_type"] = js_wh["ttype"];
							// The number is built from the current time to milliseconds, the last
							// two characters of the receipt and ll_i padded to three digits. For
							// example, 1 becomes "001".
							jnf["card_num"] = DateTime.Now.ToString("yyMMddHHmmssfff") + g.xapi.right(js.GetString("receipt"),2) + ll_i.ToString("000");
							jnf["recdate"] = DateTime.Now;
							jnf["state"] = "正常";
							jnf["busdate"] = DateTime.Now;
							jnf["billid"] = js.GetString("posid") + " " + js.GetString("receipt");
							jnf["posid"] = js["posid"];
							jnf["receipt"] = js["receipt"];
							jnf["resume"] = "消费赠送";
							jnf["nature"] = "05";
							jnf["acceptid"] = "";
							jnf["sum_sell"] = js["sum_sell"];
							jnf["money"] = js_wh["send_money"];
							// This overwrites the "正常" set above, so account_card gets state 1.
							jnf["state"] = 1;
							jnf["statu"] = 0;
							jnf["depart"] = "";
							jnf["receid"] = js["receid"];
							jnf["orderid"] = ls_orderid;
							jnf["kd"] = base_function.GenerateGUID().ToLower();
							ls_sql = ForestJson.to_sql(jnf, sqlca.Database + ".account_card", "", @"busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,cs,kd");
							lb.AppendLine(ls_sql);
							ls_sql = ForestJson.to_sql(jnf, sqlca.Database + ".account_card_bak", "", @"busdate,book_id,card_id,card_face,billid,resume,nature,acceptid,sum_sell,money,state,statu,organ,depart,posid,receid,receipt,orderid,cs,kd");
							lb.AppendLine(ls_sql);
						}
					}
					else
					{
						//券送卡
						//1. 查询type_id
						ls_sql = string.Format("select * from {0}.wkq_type where id='{1}'", sqlca.Database, uf_sql_escape(ls_wkq_id));
						ll_data = sqlca.GetSQLJSon(ls_sql);
						if (ll_data == null || ll_data.Count <= 0)
							throw new ServerWarningException("送券类型无效,请检查送券规则!");
						g.xdic js_temp = ll_data[0];//券类型信息
						if (js_temp.GetDecimal("card_money") <= 0)
							throw new ServerWarningException("券信息配置不正确!");
						// For example, send_money 100 and card_money 50 give 2.00, which makes two
						// coupons. send_money 120 gives 2.40, which is not whole, so the call
						// throws.
						ldec_wkq_num = Math.Round(ldec_money / js_temp.GetDecimal("card_money"), 2);//送券数量
						if (ldec_wkq_num != Math.Round(ldec_wkq_num, 0))
							throw new ServerWarningException("券/送券信息配置不正确!");
						if (js_temp.GetString("type") != "系统卡券")
							throw new ServerWarningException("卡券必须为系统卡券才支持本功能!");
						ll_i = 1;
						List<g.xdic> js_cards = new List<xdic>();
						while (ll_i <= ldec_wkq_num)
						{
							js_temp["organ"] = js["organ"];
							js_temp["card_id"] = js["card_id"];
							js_temp["card_type"] = js_wh["ttype"];
							js_temp["card_num"] = DateTime.Now.ToString("yyMMddHHmmssfff") + g.xapi.right(js.GetString("receipt"), 2) + ll_i.ToString("000");
							js_temp["recdate"] = DateTime.Now;
							js_temp["state"] = "正常";
							// js_temp is reused. The wkq_list insert is built here while state is
							// still "正常", and the fields set after it change only the account_wkq
							// rows.
							ls_sql = ForestJson.to_sql(js_temp, sqlca.Database + ".wkq_list", "", @"organ,card_id,card_type,card_num,card_money,recdate,startdate,enddate,state");
							lb.AppendLine(ls_sql);
							js_temp["busdate"] = DateTime.Now;
							js_temp["billid"] = js.GetString("posid") + " " + js.GetString("receipt");
							js_temp["posid"] = js["posid"];
							js_temp["receipt"] = js["receipt"];
							js_temp["resume"] = "消费送券";
							js_temp["nature"] = "";
							js_temp["acceptid"] = "";
							js_temp["sum_sell"] = 0;
							js_temp["money"] = js_temp["card_money"];
							js_temp["state"] = 1;
							js_temp["depart"] = "";
							js_temp["orderid"] = ls_orderid;
							js_temp["kd"] = base_function.GenerateGUID().ToLower();
							ls_sql = ForestJson.to_sql(js_temp, sqlca.Database + ".account_wkq", "", @"busdate,card_id,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
							lb.AppendLine(ls_sql);
							ls_sql = ForestJson.to_sql(js_temp, sqlca.Database + ".account_wkq_bak", "", @"busdate,card_id,card_num,billid,resume,card_type,nature,acceptid,sum_sell,money,state,organ,depart,posid,receid,receipt,orderid,kd");
							lb.AppendLine(ls_sql);
							//更新book_id 及 card_face
							if (js.GetString("card_id") != string.Empty)
							{
								// The update finds the coupon row by the card_num just inserted,
								// so it must follow the inserts in the batch. It copies the
								// member's book_id and card_face from vip_cards.
								ls_sql = string.Format(@"update {0}.account_wkq inner join {0}.vip_cards vip_cards on vip_cards.card_id='{1}'
										set {0}.account_wkq.book_id=vip_cards.book_id,{0}.account_wkq.card_face=vip_cards.card_face
									where account_wkq.card_num='{2}';", sqlca.Database, uf_sql_escape(js.GetString("card_id")), uf_sql_escape(js_temp.GetString("card_num")));
								lb.AppendLine(ls_sql);
							}
							ll_i++;
							// js_temp is changed on every pass, so a clone is stored to keep each
							// coupon's own card_num.
							js_cards.Add(ForestJson.Clone(js_temp));
						}
						js_wh["List"] = js_cards;
					}
				}
				// When nothing was appended, the builder is empty and no transaction is run.
				if (lb.Length > 10)
				{
					// The statements run together, so a failure in any one throws the connection's
					// exception, or a new one carrying its error message.
					if (!sqlca.ExecuteSQLTransaction(lb.ToString()))
						throw (sqlca.ex ?? new Exception("执行送券失败:" + sqlca.ErrorMessage));
				}
			}
			js["ReturnCode"] = "OK";
			return js;
		}
        #endregion 发起预消费接口
    }
}
