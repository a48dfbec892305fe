/*
 * Turns scanned or typed input into a commodity code, then works out the selling price for that
 * code. uf_getitem tries several matches in turn: an exact barcode, an exact commodity code, an
 * 18-character code carrying an 8-character prefix, a scale-barcode lookup in sh_tld, a 16-digit
 * form, a PLU lookup and a trailing-barcode search that may open a selection dialog. Every path
 * ends at label L1, where the chosen code is checked against commodity, department and size/colour
 * rules. Both methods write shared state such as Bill, IsHjtm, Errmsg and the cached sys_depart
 * list, so a caller reads Errmsg when an empty string comes back. uf_getprice keeps the lowest of
 * member price, promotion special price, promotion discount, store-wide discount and member-card
 * discount, and reports which one won in ai_selltype; the shorter overloads only fill in the
 * trailing ref arguments.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using g;
using MySqlConnector;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
		/// <summary>
		/// 获取商品
		/// </summary>
		/// <param name="sqlcnn"></param>
		/// <param name="ls_info"></param>
		/// <param name="ab_choose">是否选择</param>
		/// <returns></returns>
		public async System.Threading.Tasks.Task<string> uf_getitem(SQLDbConnection sqlcnn, string ls_info, bool ab_choose = true)
		{
			string ls_sql = string.Empty, ls_code = string.Empty, ls_barcode = string.Empty, ls_depart = string.Empty, ls_nature = string.Empty, ls_provider = string.Empty, ls_unit = string.Empty;
			string ls_state = string.Empty;
			string plu_start = string.Empty;
			int li_row = 0, li_jjfs = 1;
			string ls_value = string.Empty;
			string ls_where = String.Empty;
			bool ab_show = true;
			// IsHjtm is cleared on every call and set to true only after the input passes the
			// scale-barcode checks further down.
			IsHjtm = false;
			// Bill.barcode keeps the raw, untrimmed input; the PLU branch may later replace it
			// with the code it finds.
			Bill.barcode = ls_info;
			// Cleaning happens after Bill.barcode is stored, so every lookup below uses the
			// trimmed value without backslashes.
			ls_info= ls_info.Trim().Replace("\\", "");
			// Input that contains a period skips every lookup, so ls_code stays empty and the
			// method returns an empty string from L1 without setting Errmsg.
			if (ls_info.IndexOf(".") < 0)
			{
				// First match is a comm_barcode row; a row whose code is null or empty falls
				// through to the commodity code check.
				ls_sql = string.Format(@"select code from comm_barcode where barcode='{0}'", MySqlHelper.EscapeString(ls_info));
				using (var e = sqlcnn.GetReader(ls_sql))
				{
					var dr = e;
					if (dr.Read())
					{
						ls_code = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
						if (ls_code != string.Empty) goto L1;
					}
				}
				// Second match treats the input itself as a commodity code.
				ls_sql = string.Format(@"select code from commodity where code='{0}'", MySqlHelper.EscapeString(ls_info));
				using (var e2 = sqlcnn.GetReader(ls_sql))
				{
					var dr2 = e2;
					if (dr2.Read())
					{
						ls_code = ls_info;
						goto L1;
					}
				}
				// An 18-character input with "YS" or "SM" (any case) at positions 10–11 is looked
				// up by its first 8 characters, e.g. "12345678" for "12345678abYS000000".
				if (ls_info.Length == 18 && (ls_info.Substring(10, 2).ToUpper() == "YS" || ls_info.Substring(10, 2).ToUpper() == "SM"))
				{
					ls_sql = string.Format("select code from commodity where code='{0}'", MySqlHelper.EscapeString(ls_info.Substring(0, 8)));
					using (var e5 = sqlcnn.GetReader(ls_sql))
					{
						var dr5 = e5;
						if (dr5.Read())
						{
							ls_code = ls_info.Substring(0, 8);
							goto L1;
						}
					}
				}
				// Scale-barcode branch: only all-digit inputs of length 13 or 18 that start with
				// neither "6" nor "*" qualify, and a 13-digit input must also equal
				// base_function.GetBarcode of itself unless sys_hjtm is "LONG".
				if ((SYS.sys_hjtm != "NO" || SYS.sys_hjtm == "AMOU" || SYS.sys_hjtm == "JEAMOU" || SYS.sys_hjtm == "LONG")
					&& (ls_info.Length == 13 || ls_info.Length == 18)
					&& !ls_info.StartsWith("6")
					&& !ls_info.StartsWith("*")
					&& xapi.IsNumber(ls_info)
					&& ((ls_info.Length != 18 && SYS.sys_hjtm != "LONG") ? ls_info == base_function.GetBarcode(ls_info) : true))
				{
					//内码校验
					plu_start = SYS.posetup["Plu_Start"];
					// When Plu_Start holds a 1–2 digit number, the input must begin with it; any
					// other Plu_Start value lets every prefix through.
					if (!(plu_start != string.Empty && plu_start.Length <= 2 && xapi.IsNumber(plu_start)) || ls_info.StartsWith(plu_start))
					{
						if (ls_info.Length == 18)
						{
							// Under "LONG", an input whose characters 2–6 equal characters 12–16
							// skips the prefix rejection below.
							if (SYS.sys_hjtm == "LONG" && ls_info.Substring(2, 5) == ls_info.Substring(12, 5))
							{

							}
							else if (SYS.sys_hjtm != "JEAMOU")
							{
								// These two-digit prefixes on an 18-character input give an error
								// and an empty code instead of a scale lookup.
								if (ls_info.StartsWith("10")
									|| ls_info.StartsWith("11")
									|| ls_info.StartsWith("12")
									|| ls_info.StartsWith("13")
									|| ls_info.StartsWith("14")
									|| ls_info.StartsWith("15")
									|| ls_info.StartsWith("28")
									|| ls_info.StartsWith("51")
									|| ls_info.StartsWith("62"))
								{
									ls_code = string.Empty;
									Errmsg = "无效的商品资料！";
									goto L1;
								}
							}
						}
						// Depending on hjtm_fs, either characters 1–6 feed the code pattern or
						// characters 2–6 feed the plu comparison; the condition not in use gets a
						// fixed filler value. max(code) gives one candidate and count(*) tells
						// whether it was unique.
						ls_sql = string.Format(
							@"select max(code),count(*) from sh_tld where (code like '_{0}%' or plu = {1}) and corpid is not null and corpid<>'' and exists(select 1 from commodity where commodity.code=sh_tld.code and commodity.state='正常')",
							SYS.hjtm_fs == "商品编号" ? MySqlHelper.EscapeString(ls_info.Substring(1, 6)) : "aaaaaaaaaaa",
							(SYS.hjtm_fs == "PLU" || SYS.hjtm_fs == "LONG") ? ls_info.Substring(2, 5) : "9999999");
						using (var e3 = sqlcnn.GetTableReader(ls_sql))
						{
							IDataReader dr3 = e3;
							if (dr3.Read())
							{
								ls_code = dr3.IsDBNull(0) ? string.Empty : dr3.GetString(0);
								// count(*) comes back from MySQL as a 64-bit integer, hence the
								// cast through long before int.
								li_row = dr3.IsDBNull(1) ? 0 : (int)(long)dr3[1];
							}
						}
						// Several matches are accepted only in "商品编号" mode, keeping max(code) when
						// it is not empty; in any other mode they become an error.
						if (li_row > 1)
						{
							if (SYS.hjtm_fs == "商品编号")
							{
								ls_sql = string.Format(@"select
	commodity.code as card_id,
	commodity.code as code,
	commodity.name as name,
	'' as id_card,
	'' as homephone,
	'' as mobile,
	'' as smallmobile,
	0 as integral_all,
	 0 as sort,
	 (select comm_barcode.barcode from comm_barcode where comm_barcode.code=commodity.code order by (case when comm_barcode.barcode like '%{0}' then 0 else 1 end) limit 1) as barcode,
	 commodity.spec,
	 commodity.unit,
	 commodity.costprice,
	 commodity.price
from commodity
where commodity.code like '_{0}_' and commodity.state='正常' and exists(select 1 from sh_tld where sh_tld.code=commodity.code)", MySqlHelper.EscapeString(ls_info.Substring(1, 6)));
								if (ls_code == string.Empty)
								{
									Errmsg = "电子称条码资料取出异常( " + li_row.ToString() + ")";
									goto L1;
								}
							}
							else
							{
								ls_code = string.Empty;
								Errmsg = "电子称条码资料取出异常( " + li_row.ToString() + ")";
								goto L1;
							}
						}
						// Check-digit test in PLU/LONG mode with barcode_xy on and Plu_Start
						// shorter than two characters: the found code's last character must equal
						// input character 1, e.g. code "0012345" with input "23…" fails because
						// '3' differs from '5'.
						if ((SYS.hjtm_fs == "PLU" || SYS.hjtm_fs == "LONG") && plu_start.Length < 2 && (SYS.posetup["barcode_xy"] == "YES" && (ls_code != string.Empty)) && ls_code.Substring(ls_code.Length - 1) != ls_info.Substring(1, 1))
						{
							ls_code = string.Empty;
							Errmsg = "电子称条码校验位异常!";
							goto L1;
						}

						// An input ending in six identical characters, such as "…000000", yields
						// no code and no Errmsg.
						ls_value = ls_info.Substring(ls_info.Length - 1);
						if (ls_info.right(6) == ls_value + ls_value + ls_value + ls_value + ls_value + ls_value)
						{
							ls_code = String.Empty;
							goto L1;
						}

						// IsHjtm is set even when no code was found; the input then falls through
						// to the PLU and wildcard searches below.
						IsHjtm = true;
						if (ls_code != string.Empty) goto L1;
					}
				}
				else if (ls_info.Length == 16 && ls_info.IsNumber())
				{
					// A 16-digit input with "04" at positions 8–9 takes its first 8 characters as
					// the code without jumping; the non-empty code then skips the PLU and wildcard
					// searches.
					string ps = ls_info.Substring(8, 2);
					switch (ps)
					{
						case "04":
							ls_code = ls_info.Substring(0, 8);
							break;
						default:
							break;
					}
				}
				//plu码搜索
				if (ls_code == string.Empty && ls_info.IsNumber() && ls_info.Length < 6 && (SYS.posetup["PluCode"] == "YES" || SYS.sys_status == "盘点"))
				{
					// This branch runs only for all-digit inputs shorter than six characters,
					// which is why the value goes into the query without quotes.
					ls_sql = string.Format("select code from sh_tld where plu={0}", ls_info);
					ls_code = sqlcnn.GetString(ls_sql);
					if (ls_code != string.Empty)
					{
						// With PluCode on a touch-screen till, ab_show turns off the choice
						// dialog, so several matches below give no code.
						if (SYS.posetup["PluCode"] == "YES" && SYS.posetup["computer_type"] == "触屏收银机")
							ab_show = false;
						// int.Parse cannot overflow here because the input has fewer than six
						// digits.
						Bill.plu = int.Parse(ls_info);
						Bill.barcode = ls_code;
						ls_where = string.Format(" and commodity.code='{0}' ", MySqlHelper.EscapeString(ls_code));
						// The PLU hit is not accepted directly; it is cleared and turned into a
						// filter, so it goes through the query below and is taken when that query
						// returns exactly one row.
						ls_code = string.Empty;
					}
				}
				else if (ls_code == string.Empty && ls_info.Length >= 6 && ls_info.IsNumber() && SYS.posetup["BarcodeWInput"] != "NO")
				{
					//.条码wilds
					ls_where = string.Format(" and commodity.code in (select code from comm_barcode c1 where c1.barcode like '%{0}') ", MySqlHelper.EscapeString(ls_info));
				}
				// The query returns at most 30 commodities, each with a barcode column that
				// prefers a barcode ending in the input. One row is taken as is, several open a
				// choice dialog when both ab_show and ab_choose are true, and none leaves the code
				// empty.
				if (ls_code == string.Empty && ls_where != string.Empty)
				{
					#region 获取商品wilds
					ls_sql = string.Format(@"select
						commodity.code as card_id,
						commodity.code as code,
						commodity.name as name,
						'' as id_card,
						'' as homephone,
						'' as mobile,
						'' as smallmobile,
						0 as integral_all,
						 0 as sort,
						 (select comm_barcode.barcode from comm_barcode where comm_barcode.code=commodity.code order by (case when comm_barcode.barcode like '%{0}' then 0 else 1 end) limit 1) as barcode,
						 commodity.spec,
						 commodity.unit,
						 commodity.costprice,
						 commodity.price
					from commodity
					where commodity.state='正常'", MySqlHelper.EscapeString(ls_info));
					ls_sql = base_function.gf_add_where(ls_sql, ls_where) + " limit 30";
					// This query runs on sqlca, not on the sqlcnn argument used by the other
					// lookups.
					var rs = sqlca.GetSQLJSon(ls_sql);
					ls_code = string.Empty;
					if (rs != null && rs.Count > 0)
					{
						if (rs.Count == 1)
							ls_code = rs[0].GetString("code");
						else if (ab_show && ab_choose)
						{
							object oc = await iw_parent.ShowDialog("Touch.Controls.w_code_list_choose", rs, false, null, "");
							xdic? dc = oc as xdic;
							// A dialog result that is not an xdic leaves the code empty.
							if (dc != null) ls_code = dc.GetString("code");
						}
					}
					#endregion
				}
			}
			// The loop body runs at most once because it ends with an unconditional break; the
			// while only lets the early returns and the break leave the checks. A code of "cancel"
			// is treated like no code.
			L1:
			while (ls_code != string.Empty && ls_code != "cancel")
			{
				ls_sql = string.Format(
					@"select code,state,ifsale,nature,jjfs,price,depart,provider,unit from commodity where code='{0}'",
					MySqlHelper.EscapeString(ls_code), SYS.Organ);
				using (var e4 = sqlcnn.GetTableReader(ls_sql))
				{
					IDataReader dr4 = e4;
					// If no commodity row exists, ls_state and ls_depart stay empty, so the state
					// check later passes and the department check runs with an empty department.
					if (dr4.Read())
					{
						// Code and state are read without null checks, unlike the columns after
						// them.
						ls_code = dr4.GetString(0);
						ls_state = dr4.GetString(1).Trim();
						ls_nature = dr4.IsDBNull(3) ? "单品" : dr4.GetString(3);
						li_jjfs = dr4.IsDBNull(4) ? 1 : dr4.GetInt32(4);
						decimal ld_price2 = dr4.IsDBNull(5) ? 0 : dr4.GetDecimal(5);
						ls_depart = dr4.IsDBNull(6) ? "" : dr4.GetString(6);
						ls_provider = dr4.IsDBNull(7) ? "" : dr4.GetString(7);
						ls_unit = dr4.IsDBNull(8) ? "" : dr4.GetString(8);
						// Rejections go in order: a price of zero or less unless nature contains
						// "联营", then the "散货进货码" nature, then jjfs 0 with a unit outside the comma
						// list. Because the unit test is a substring search on that list, an empty
						// unit also passes.
						if (ls_nature.IndexOf("联营") < 0 && ld_price2 <= 0)
						{
							Errmsg = "当前商品售价为0,不允许销售!";
							return string.Empty;
						}
						else if (ls_nature == "散货进货码")
						{
							Errmsg = "散货进货码,不允许销售!";
							return string.Empty;
						}
						else if (li_jjfs == 0 && !",kg,千克,公斤,米,".Contains(ls_unit.Trim().ToLower()))
						{
							Errmsg = "当前资料计价方式有误!";
							return string.Empty;
						}
						//供应商使用控制
						if (SYS.posetup["ProviderCtrl"] == "YES" && SYS.provider_list != null && SYS.provider_list.Count > 0)
						{
							// Provider control applies only when ProviderCtrl is "YES" and
							// provider_list has entries; the commodity's provider must then be in
							// it.
							if (!SYS.provider_list.Contains(ls_provider))
							{
								Errmsg = "该商品不允许在当前收银机销售!";
								return string.Empty;
							}
						}
					}
				}
				//.商场部门信息	
				if (sys_depart == null)
				{
					// The department list is loaded once per instance and reused by later calls;
					// it is never reloaded here.
					ls_sql = string.Format(@"select * from sys_depart where corpid='{0}' and organ='{1}' and grade='是'", SYS.corpid, SYS.Organ);
					this.sys_depart = sqlcnn.GetSQLJSon(ls_sql);
				}
				var rss = sys_depart.FindAll(x => x.GetWilds("organ",SYS.Organ) && x.GetWilds("depart",ls_depart));
				// With no department row matched by GetWilds on organ and department, the item is
				// refused.
				if (rss == null || rss.Count <= 0)
				{
					Errmsg = "部门信息验证失败!";
					return string.Empty;
				}

				#region 选择尺码

				// Clothing items need a size and then a colour, each chosen from the same combined
				// list, and cancelling or an empty choice at either step returns an empty string.
				if (ls_nature == "服装商品")
				{
					ls_sql = $@"select code_sys.* from code_list code_sys inner join commodity_size on commodity_size.code='{MySqlHelper.EscapeString(ls_code)}' and commodity_size.size=code_sys.code and commodity_size.state='正常' 
						where code_sys.state='正常' and code_sys.class='sz'
					union all
					select code_sys.* from code_list code_sys inner join commodity_size on commodity_size.code='{MySqlHelper.EscapeString(ls_code)}' and commodity_size.color=code_sys.code and commodity_size.state='正常' 
						where code_sys.state='正常' and code_sys.class='cl'
					order by code";
					var rlist = sqlcnn.GetSQLJSon(ls_sql);
					rss = rlist.FindAll(x => x.GetWilds("class", "sz"));

					object o = await iw_parent.ShowDialog("Touch.Controls.w_code_list_choose", rss, false, null, "");
					if (o == null) return string.Empty;
					xdic? dic = o as xdic;
					if (dic == null) return string.Empty;
					string ls_size = dic.GetString("code");
					if (ls_size == string.Empty) return string.Empty;

					rss = rlist.FindAll(x => x.GetWilds("class", "cl"));

					o = await iw_parent.ShowDialog("Touch.Controls.w_code_list_choose", rss, false, null, "");
					if (o == null) return string.Empty;
					dic = o as xdic;
					if (dic == null) return string.Empty;
					string ls_color = dic.GetString("code");
					if (ls_color == string.Empty) return string.Empty;
				}
				#endregion

				// Bill.jjfs is set before the state check, so it changes even when the code is
				// then rejected.
				Bill.jjfs = li_jjfs;
				// A state other than "正常" clears the code and puts the state in Errmsg; an empty
				// state is let through.
				if (ls_state != "正常" && ls_state != string.Empty)
				{
					ls_code = string.Empty;
					Errmsg = "当前商品状态为" + ls_state;
				}
				break;
			}
			return ls_code.Trim();
		}

		/// <summary>
		/// 获取销售价格
		/// </summary>
		/// <param name="ls_code"></param>
		/// <param name="as_price"></param>
		/// <param name="as_memprice"></param>
		/// <param name="as_spec_price"></param>
		/// <param name="ad_sum_amou"></param>
		/// <param name="ai_agio"></param>
		/// <param name="ai_selltype"></param>
		/// <returns></returns>
		public decimal uf_getprice(string ls_code, ref decimal as_price, ref decimal as_memprice, ref decimal as_spec_price, decimal ad_sum_amou, ref int ai_agio, ref int ai_selltype)
		{
			// Supplies an empty bill type for callers that do not need it.
			string as_bill_type = string.Empty;
			return uf_getprice(ls_code, ref as_price, ref as_memprice, ref as_spec_price, ad_sum_amou, ref ai_agio, ref ai_selltype, ref as_bill_type);
		}

		public decimal uf_getprice(string ls_code, ref decimal as_price, ref decimal as_memprice, ref decimal as_spec_price, decimal ad_sum_amou, ref int ai_agio, ref int ai_selltype, ref string as_bill_type)
		{
			// A fresh xdic receives the promotion details, and it is discarded on return.
			xdic dic = new xdic();
			return uf_getprice( ls_code,  ref  as_price,  ref  as_memprice,  ref  as_spec_price,  ad_sum_amou,  ref  ai_agio,  ref  ai_selltype,  ref as_bill_type, ref dic);
		}
		/*
		计算价格
		 */
		public decimal uf_getprice(string ls_code, ref decimal as_price, ref decimal as_memprice, ref decimal as_spec_price, decimal ad_sum_amou, ref int ai_agio, ref int ai_selltype, ref string as_bill_type,ref xdic dic)
		{
			string ls_sql = string.Empty, ls_billid = string.Empty, ls_nature = string.Empty, ls_vip_type = string.Empty;
			decimal ld_price = 0, ld_specprice = 0, ld_curprice = 0, ld_minamou_buy = 0, ld_amount = 0, ld_maxamou_buy = 0;
			int li_agio = 100;
			IDataReader? dr = null;

			// ai_selltype 0 and ai_agio 100 mean no promotion; ld_curprice starts from the
			// caller's as_price, which stays the result if nothing cheaper is found.
			ai_selltype = 0;
			ai_agio = 100;
			Bill.Maxamou_buy = 0;
			ld_curprice = as_price;
			try
			{
				// Picks one promotion row for today, the current time window (time-limited types
				// only), the VIP type (matched inside a comma-wrapped list) and the minimum
				// quantity. A "商品二次打折" row matches only when the quantity is a multiple of its
				// amount, e.g. amount 2 matches quantity 4 but not 3. A special price at or above
				// list price becomes 0, an agio outside 1–100 becomes 100, and a max quantity of 0
				// or less becomes 99999.
				ls_sql = string.Format(@"select 
						commodity.price,
						(case when ifnull(pop_info.spec_price,0) >= commodity.price then 0 else pop_info.spec_price end),
						(case when ifnull(pop_info.agio,100) > 100 or ifnull(pop_info.agio,100)<=0 then 100 else ifnull(pop_info.agio, 100) end),
						commodity.memprice,
						ifnull(pop_info.MINAMOU_BUY,0),
						ifnull(pop_info.amount,0),
						commodity.nature,
						ifnull(pop_info.bill_type,''),
						(case when ifnull(pop_info.MAXAMOU_BUY,0)<=0 then 99999 else pop_info.MAXAMOU_BUY end) as MAXAMOU_BUY,
						ifnull(pop_info.vip_type,'') as vip_type
					from pop_info,commodity 
					where pop_info.code='{0}'
						and commodity.code='{0}'
						and pop_info.code=commodity.code
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
						and pop_info.bill_type in ('商品特价促销','商品二次打折','商品限时特价','生鲜限时促销')
						and (pop_info.vip_type='' or (pop_info.vip_type like '%,{2},%' and '{2}'<>''))
						and (case when pop_info.bill_type in ('商品限时特价','生鲜限时促销') then pop_info.endtime else '23:59' end)>=date_format(now(),'%H:%i')
						and (case when pop_info.bill_type in ('商品限时特价','生鲜限时促销') then pop_info.starttime else '00:00' end)<=date_format(now(),'%H:%i') 
						and (case when pop_info.bill_type='商品二次打折' then {1} else 1 end) % (case when ifnull(pop_info.amount,0)<= 0 then 1 else pop_info.amount end) = 0
						and {1} >= ifnull(pop_info.MINAMOU_BUY,0)
						-- and {1} <= (case when ifnull(pop_info.maxamou_buy,0)<=0 then 999999 else pop_info.maxamou_buy end)
					order by (case when pop_info.bill_type='商品限时特价' then 0 else 1 end) asc,
							pop_info.MINAMOU_BUY desc,
							pop_info.spec_price asc limit 1;"
					, MySqlHelper.EscapeString(ls_code), ad_sum_amou.ToString(), MySqlHelper.EscapeString(Bill.vip_type ?? string.Empty));
				using (var ee = sqlca.GetReader(ls_sql))
				{
					dr = ee;
					if (dr.Read())
					{
						ld_price = dr.IsDBNull(0) ? 0 : dr.GetDecimal(0);
						ld_specprice = dr.IsDBNull(1) ? 0 : dr.GetDecimal(1);
						as_spec_price = ld_specprice;
						li_agio = dr.IsDBNull(2) ? 100 : dr.GetInt32(2);
						as_price = ld_price;
						as_memprice = dr.IsDBNull(3) ? ld_price : dr.GetDecimal(3);
						//活动最小满减
						ld_minamou_buy = dr.IsDBNull(4) ? 0 : dr.GetDecimal(4);
						ld_amount = dr.IsDBNull(5) ? 0 : dr.GetDecimal(5);
						ls_nature = dr.IsDBNull(6) ? String.Empty : dr.GetString(6);
						as_bill_type = dr.IsDBNull(7) ? string.Empty : dr.GetString(7);
						ld_maxamou_buy = dr.IsDBNull(8) ? 99999 : dr.GetDecimal(8);
						ls_vip_type = dr.IsDBNull(9) ? string.Empty : dr.GetString(9);
						//开始计算
						ld_curprice = ld_price;
						// Repeats the 1–100 clamp that the SQL already applies to agio.
						if(li_agio > 100 || li_agio <=0)
						{
							li_agio=100;
						}

						// Bill.Maxamou_buy keeps the promotion's quantity cap, and stays 0 when no
						// promotion row matched.
						Bill.Maxamou_buy = ld_maxamou_buy;

						dic["bill_type"] = as_bill_type;
						dic["minamou_buy"] = ld_minamou_buy;
						dic["maxamou_buy"] = ld_maxamou_buy;

					}
				}
				// Member price wins only with a VIP on the bill, MempriceON "YES" and a member
				// price above 0 and below list price.
				if (Bill.vip != string.Empty && as_memprice > 0 && as_price > as_memprice && iw_parent.SYS.MempriceON == "YES")
				{
					ld_curprice = as_memprice;
					ai_selltype = 1;
				}
				if (ld_specprice > 0)
				{
					dic["spec_price"] = ld_specprice;
					dic["selltype"] = 2;

					// dic records the special price even if it loses here, either because it is
					// not lower or because the quantity exceeds the cap.
					if (ld_specprice < ld_curprice && ad_sum_amou <= ld_maxamou_buy)
					{
						ld_curprice = ld_specprice;
						ai_selltype = 2;
					}
				}
				else if (ld_specprice == 0 && ld_price > 0 && ad_sum_amou <= ld_maxamou_buy)
				{
					// Discount price is list price × agio / 100, rounded to 1 decimal above 5 and
					// to 2 otherwise: 12.35 at 85 gives 10.4975, then 10.5; 3.99 at 85 gives
					// 3.3915, then 3.39. With agio 100 the result equals list price and is not
					// used, but ld_specprice is now non-zero.
					dic["agio"] = li_agio;
					dic["selltype"] = 3;
					if (ld_price > 5)
						ld_specprice = Math.Round(ld_price * li_agio * new decimal(0.01), 1);
					else
						ld_specprice = Math.Round(ld_price * li_agio * new decimal(0.01), 2);
					if (ld_specprice < ld_curprice)
					{
						ai_agio = li_agio;
						ld_curprice = (decimal)ld_specprice;
						ai_selltype = 3;
					}
				}
				else if (ls_nature == "联营号" && ld_price == 0)
				{
					// A "联营号" item with zero price still reports a discount sale with the
					// promotion agio.
					ai_agio = li_agio;
					ai_selltype = 3;
				}
				//全场折扣
				if (iw_parent.SYS.posetup["SYS_QCDZ"] == "YES")
				{
					//如果是已经特价，并且不参加全场折扣，则不处理;
					if (iw_parent.SYS.posetup["tjsp_qcdz"] != "YES" && ld_specprice > 0)
					{
						// A price already cut by a special or discount skips the store-wide
						// discount unless tjsp_qcdz is "YES".
						goto L0;
					}
					// At most one active store-wide promotion is read; its agio counts only when
					// strictly between 0 and 100.
					ls_sql = @"select billid,agio from pop_info where code='全场打折' and pop_info.bill_type='商场全场折扣促销'
						and enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
						and endtime>=date_format(now(),'%H:%i') and starttime<=date_format(now(),'%H:%i') limit 1";
					using (var e2 = sqlca.GetReader(ls_sql))
					{
						dr = e2;
						if (dr.Read())
						{
							ls_billid = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
							li_agio = dr.IsDBNull(1) ? 100 : dr.GetInt32(1);
						}
					}

					if (ls_billid != string.Empty && li_agio > 0 && li_agio < 100)
					{
						// Only the commodity code is placed into this query; an active row for
						// this commodity under the same bill type exempts it from the store-wide
						// discount.
						ls_sql = string.Format(@"select 1 from pop_info where code='{1}' and bill_type='商场全场折扣促销'
							and enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
							and endtime>=date_format(now(),'%H:%i') and starttime<=date_format(now(),'%H:%i')", ls_billid, MySqlHelper.EscapeString(ls_code));
						if (!sqlca.Exists(ls_sql))
						{
							ls_sql = string.Format("select nature,price from commodity where code='{0}'", MySqlHelper.EscapeString(ls_code));
							using (var e3 = sqlca.GetReader(ls_sql))
							{
								dr = e3;
								if (dr.Read())
								{
									ls_nature = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
									ld_price = dr.IsDBNull(1) ? 0 : dr.GetDecimal(1);
								}
							}
							// With tjsp_qcdz "YES" the store-wide agio is applied on top of an
							// existing special or discount price; otherwise it applies to the list
							// price just reread.
							if (iw_parent.SYS.posetup["tjsp_qcdz"] == "YES" && ld_specprice > 0)
							{
								if (ld_specprice > 5)
									ld_specprice = Math.Round(ld_specprice * li_agio * new decimal(0.01), 1);
								else
									ld_specprice = Math.Round(ld_specprice * li_agio * new decimal(0.01), 2);
							}
							else
							{
								// The rounding threshold here uses as_price, the list price read
								// by the first query.
								if (as_price > 5)
									ld_specprice = Math.Round(ld_price * li_agio * new decimal(0.01), 1);
								else
									ld_specprice = Math.Round(ld_price * li_agio * new decimal(0.01), 2);
							}

							//从小到大金额
							if (ld_specprice < ld_curprice || (ls_nature == "联营号" && ld_price == 0))
							{
								// Selltype 8 marks the store-wide discount, which wins when lower,
								// or for a "联营号" item with zero price.
								ai_agio = li_agio;
								ld_curprice = (decimal)ld_specprice;
								ai_selltype = 8;
							}
							// The bill type is set to the store-wide type whenever it was
							// computed, even if it did not win.
							as_bill_type = "商场全场折扣促销";
						}
					}
				}
			// The member-card discount runs only when ld_specprice is still 0, i.e. no special,
			// discount or store-wide price was computed above.
			L0:
				//会员折扣，会员收银机必须先识别会员，再进行销售
				if (ld_specprice == 0 && iw_parent.SYS.posetup["SYS_VIPZK"] == "YES" && Bill.vip != string.Empty)
				{
					// The most specific rule wins: commodity, then provider, sort, department,
					// then whole store, and the lowest agio within that level. A sort rule matches
					// any sort code that starts with its code.
					ls_sql = string.Format(@"select pop_info.agio from pop_info,commodity
						where commodity.code='{0}' and pop_info.bill_type='会员卡类折扣促销' and pop_info.depart='{1}'
							and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
							and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
							and pop_info.endtime>=date_format(now(),'%H:%i')
							and pop_info.starttime<=date_format(now(),'%H:%i')
							and pop_info.agio>0 and pop_info.agio<=100
							and pop_info.vip_type is not null
							and pop_info.vip_type<>''
							and pop_info.vip_type like '%{2}%'
							and (case when pop_info.type='商品折扣' then commodity.code
								  when pop_info.type='供应商折扣' then commodity.provider
								  when pop_info.type='类别折扣' then commodity.sort
								  when pop_info.type='部门折扣' then commodity.depart
								  when pop_info.type='商场折扣' then '{1}' end) like concat(pop_info.code,case when pop_info.type='类别折扣' then '%' else '' end)
						order by 
							(case when pop_info.type='商品折扣' then 0
								  when pop_info.type='供应商折扣' then 1
								  when pop_info.type='类别折扣' then 2
								  when pop_info.type='部门折扣' then 3
								  when pop_info.type='商场折扣' then 9 end),
							pop_info.agio asc limit 1
							", MySqlHelper.EscapeString(ls_code), iw_parent.SYS.Organ, MySqlHelper.EscapeString(Bill.vip_type ?? string.Empty));
					li_agio = sqlca.GetInt32(ls_sql);
					if (li_agio > 0 && li_agio < 100)
					{
						ls_sql = string.Format(@"select price from commodity where code='{0}'", MySqlHelper.EscapeString(ls_code));
						ld_price = sqlca.GetDecimal(ls_sql);
						// The rounding threshold here also uses as_price, while the discounted
						// value comes from the freshly read price.
						if (as_price > 5)
							ld_specprice = Math.Round(ld_price * li_agio * new decimal(0.01), 1);
						else
							ld_specprice = Math.Round(ld_price * li_agio * new decimal(0.01), 2);
						if (ld_specprice < ld_curprice)
						{
							ai_agio = li_agio;
							ld_curprice = (decimal)ld_specprice;
							// Selltype 9 marks the member-card discount.
							ai_selltype = 9;
						}
					}
				}

				//部分满减
				if (ld_minamou_buy > 0 && ld_amount <= 0 && ad_sum_amou <= ld_maxamou_buy)
				{
					// For a minimum-quantity promotion with no amount, lines of this bill and
					// commodity priced above quantity × ld_specprice are cut to that total and the
					// difference moves to discount; e.g. quantity 3, sum_sell 30 and ld_specprice
					// 8 give sum_sell 24 and discount +6.
					ls_sql = string.Format(@"update salesitems set salesitems.discount = salesitems.discount + round(salesitems.sum_sell - salesitems.amount * {2},2)
					,salesitems.sum_sell = round(salesitems.amount * {2},2) ,salesitems.selltype={3}
					where salesitems.id={0} and salesitems.code='{1}' and salesitems.sum_sell > salesitems.amount * {2}"
					, Bill.id.ToString(), MySqlHelper.EscapeString(ls_code), ld_specprice.ToString(), ai_selltype.ToString());
					sqlca.ExecuteTransaction(ls_sql);
					// Bill.ab_refresh is set after the update so the bill's lines can be
					// redisplayed.
					Bill.ab_refresh = true;
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				// dr holds only the last reader assigned; it is closed here if still open.
				if (dr != null && !dr.IsClosed) dr.Close();
			}
			// The result is the lowest price found, and ai_selltype and ai_agio tell which rule
			// produced it.
			return ld_curprice;
		}


		/// <summary>
		/// 获取金额
		/// </summary>
		/// <param name="ad_tender"></param>
		/// <param name="as_type"></param>
		/// <returns></returns>
		public string uf_gettotal(ref decimal ad_tender, string as_type = ""
			) { return uf_gettotal(sqlca, ref ad_tender, as_type, null); }


	}



}
