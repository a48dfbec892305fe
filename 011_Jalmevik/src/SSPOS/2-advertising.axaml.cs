using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Interactivity;
using g;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos;

namespace SSPOS
{
	public class w_basic_bill : Jalmevik.Forest.DialogMode
	{
		/// <summary>
		/// 统一设置的商品过滤条件
		/// </summary>
		public string isFilter
		{
			// Assigning null clears the cache, so the next read rebuilds the filter from the
			// session settings.
			set { __isFilter = value; }
			get
			{
				// The filter is built once per instance on first read and reused after that.
				if (__isFilter == null)
				{
					string ls_filter = string.Empty;
					switch (SessionInfo.sInfo.GetString("global_spfw"))
					{
						case "生鲜商品":
							// Under this scope setting, only commodities with a matching sh_tld
							// row pass the filter.
							ls_filter += " and exists(select 1 from sh_tld where sh_tld.code=commodity.code) ";
							break;
					}
					if (SessionInfo.sInfo.GetString("global_sort") != string.Empty)
					{
						string ls_sort = SessionInfo.sInfo.GetString("global_sort");
						string[] ls_sorts = ls_sort.Split(',');
						ls_sort = string.Empty;
						foreach (string sv_sort in ls_sorts)
						{
							if (string.IsNullOrEmpty(sv_sort)) continue;
							// Each prefix adds a clause that ends in "  or ". For example,
							// "01,,02" gives two clauses because the empty segment is skipped.
							ls_sort += string.Format("commodity.sort like '{0}%'  or ", uf_sqlstr(sv_sort));
						}
						if (ls_sort.Length > 2)
						{
							// Cutting the last three characters removes the trailing "or ",
							// leaving " and (commodity.sort like '01%'  or commodity.sort like
							// '02%'  ) ".
							ls_sort = ls_sort.Substring(0, ls_sort.Length - 3);
							ls_filter += " and (" + ls_sort + ") ";
						}
					}
					__isFilter = ls_filter;
				}
				return __isFilter ?? "";
			}
		}

		private string __isFilter = null;


		public ObservableCollection<xobsdic> listdata { get; } = new ObservableCollection<xobsdic>();

		/// <summary>
		/// Each read returns the connection held in the application settings.
		/// </summary>
		public new Jalmevik.Forest.IForestConnection sqlca => Jalmevik.AppSettings.sqlca;
		/// <summary>
		/// 商场参数表
		/// </summary>
		public sys_profile SYS
		{
			// This reads and writes the profile stored in the application settings, so every
			// dialog sees the same object.
			set { Jalmevik.AppSettings.Fun.SYS = value; }
			get { return Jalmevik.AppSettings.Fun.SYS; }
		}

		public KeyBoardFullView KeyBoardFullmap = null;
		public KeyBoardFullNumber KeyBoardNumber = null;
		/// <summary>
		/// 商品分类表
		/// </summary>
		public List<xobsdic> sort = new List<xobsdic>();


		public w_basic_bill()
		{
			// This is the base keymap font width at the 1024×768 design size; OnLoaded rescales
			// it.
			RunningInfo["keymap-font-width"] = 12;
		}


		protected override void OnLoaded(RoutedEventArgs e)
		{
			decimal k, kh;
			k = 0;
			kh = 0;
			base.OnLoaded(e);
			if (this.Bounds.Height != 768 || this.Bounds.Width != 1024)
			{
				k = (decimal)this.Bounds.Width / 1024;
				kh = (decimal)this.Bounds.Height / 768;
				// The smaller ratio keeps the keymap inside both dimensions. At 1280×800, k=1.25
				// and kh≈1.042, so the width becomes 12×1.042≈12.5.
				var sk = Math.Min(k, kh);
				RunningInfo["keymap-font-width"] = ((g.xdic)RunningInfo).GetDecimal("keymap-font-width") * sk;
			}
		}

		/// <summary>
		/// 转义SQL字符串中的特殊字符
		/// </summary>
		private static string uf_sqlstr(string ls_value)
		{
			if (string.IsNullOrEmpty(ls_value)) return ls_value ?? string.Empty;
			// Backslashes are doubled and single quotes are written twice, so O'Brien becomes
			// O''Brien. A null input returns an empty string.
			return ls_value.Replace("\\", "\\\\").Replace("'", "''");
		}

		public virtual async Task<bool> ScanBarcode_Completed(object sender, EventArgs e = null)
		{
			string ls_sql = string.Empty, ls_txtinfo = string.Empty, ls_where = string.Empty, ls_code = string.Empty, ls_value = string.Empty,
				ls_provider = string.Empty, ls_filter = string.Empty;
			bool lb_match = false;

			// Only string senders are handled; any other sender, or an empty string, returns
			// false.
			if (sender is string) ls_txtinfo = sender as string;
			if (string.IsNullOrEmpty(ls_txtinfo)) return false;
			ls_filter = isFilter;//统一设置的商品过滤条件
			string ls_key = uf_sqlstr(ls_txtinfo);
			//检查扫到的条码是否为条码表的条码
			ls_sql = string.Format("select 1 from commodity where code='{0}'", ls_key);
			ls_value = sqlca.GetString(ls_sql);
			if (ls_value != string.Empty)
			{
				ls_where = string.Format(" and commodity.code='{0}' ", ls_key);
				// On an exact code match the global filter is dropped so the scanned item is
				// always found; the same holds for the barcode, PLU and document matches below.
				ls_filter = string.Empty;
			}
			else
			{
				//检查扫到的条码是否为厂商条码
				ls_sql = string.Format("select code from comm_barcode where barcode='{0}'", ls_key);
				ls_value = sqlca.GetString(ls_sql);
				if (ls_value != string.Empty)
				{
					ls_where = string.Format(" and commodity.code='{0}' ", uf_sqlstr(ls_value));
					ls_filter = string.Empty;
				}
				else
				{
					//检查扫到的条码是否为plu条码
					if (ls_txtinfo.Length <= 5 && g.xapi.IsNumber(ls_txtinfo))
					{
						ls_sql = string.Format("select code from sh_tld where plu={0}", ls_txtinfo);
						ls_value = sqlca.GetString(ls_sql);
						if (ls_value != string.Empty)
						{
							ls_where = string.Format(" and commodity.code='{0}' ", uf_sqlstr(ls_value));
							ls_filter = string.Empty;
							lb_match = true;
						}
					}
					//检查扫到的条码是否为单据条码
					if (!lb_match && ls_txtinfo.Length == 10 && ls_txtinfo.IndexOf("DH") > 0)
					{
						ls_sql = string.Format("select provider from billdata_fath where id='{0}'", ls_key);
						ls_value = sqlca.GetString(ls_sql);
						if (ls_value != string.Empty)
						{
							ls_provider = ls_value;
							if (bf.GetString("client") == string.Empty) bf["client"] = ls_provider;
							ls_where = string.Format(" and commodity.code in (select code from billdata_chi where id='{0}') ", ls_key);
							ls_filter = string.Empty;
							lb_match = true;
						}
					}
					//商品查询
					if (!lb_match)
					{
						// If nothing matched, the input is searched as a substring of spell, name
						// or spec, and only this path keeps the global filter.
						ls_where = string.Format(" and (commodity.spell like '%{0}%' or commodity.name like '%{0}%' or commodity.spec like '%{0}%') ", ls_key);
					}
				}
			}
			ls_sql = @"select
				commodity.code,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.costprice,
				commodity.price,
				commodity.memprice,
				commodity.nature,
				commodity.provider,
				commodity.main_barcode,
				commodity.main_barcode as barcode,
				(select plu from sh_tld where sh_tld.code=commodity.code limit 1) as plu
			from commodity
			where commodity.state='正常'";
			if (ls_filter != string.Empty) ls_where += ls_filter;
			// At most 20 rows are returned.
			ls_sql = base_function.gf_add_where(ls_sql, ls_where) + " limit 20";
			List<g.xdic> xl = sqlca.GetSQLJSon(ls_sql);
			if (xl == null || xl.Count <= 0)
			{
				await uf_errorwait("无效的商品资料!", false);
				return false;
			}

			// The list is cleared only when rows were found, so a failed scan leaves the current
			// list in place.
			listdata.Clear();
			filldata(xl);
			return true;
		}

		/// <summary>
		/// 插入listdata
		/// </summary>
		/// <param name="L">数据</param>
		public override void filldata(System.Collections.IEnumerable L)
		{
			int ix = 0;

			if (L == null) return;

			// Numbering continues after the highest existing "no"; after the Clear in
			// ScanBarcode_Completed it starts at 1.
			if (listdata.Count > 0) ix = listdata.Max(row => row.GetInt32("no"));
			ix++;
			foreach (g.xdic xv in L)
			{
				// The source row is also given its number, not just the copy.
				xv["no"] = ix;
				var xo = new xobsdic();
				foreach (var o in xv)
				{
					xo[o.Key] = o.Value;
				}
				xo["font-width"] = RunningInfo["width"];
				xo["barcode-width"] = ((g.xdic)RunningInfo).GetDecimal("width") * (decimal)0.7;
				// If send_amou is positive and at least sendapply_amou, the row is green; if it is
				// positive but smaller, it is orange (send 5, apply 8 gives #F5CC84); otherwise it
				// is red.
				if (xv.GetDecimal("send_amou") > 0 && xv.GetDecimal("send_amou") >= xv.GetDecimal("sendapply_amou"))
				{
					xo["ItemBackground"] = "#89D961";
				}
				else if (xv.GetDecimal("send_amou") > 0 && xv.GetDecimal("send_amou") < xv.GetDecimal("sendapply_amou"))
				{
					xo["ItemBackground"] = "#F5CC84";
				}
				else
				{
					xo["ItemBackground"] = "#FF0000";
				}
				listdata.Add(xo);
				ix++;
			}
		}


		/// <summary>
		/// 插入同步更新一条到listdata，若唯一值不存在会插入，反之唯一值存在则根据kss参数的字段更新内容
		/// </summary>
		/// <param name="rs">数据</param>
		/// <param name="kss">更新字段，,号分割，为空的时候，所有的字段均会更新，包含唯一键</param>
		public virtual void ImportOrUpdateData(g.xdic rs, string kss = "")
		{
			int ix = 0;
			xobsdic xo = new xobsdic();
			// The next number is used only when a new row is created; a matched row keeps its own
			// "no" unless kss lets rs overwrite it.
			if (listdata.Count > 0) ix = listdata.Max(row => row.GetInt32("no"));
			ix++;
			xo["no"] = ix;
			if (rs.GetString("no") == string.Empty)
			{
				listdata.Add(xo);
			}
			else
			{
				var xo1 = listdata.FirstOrDefault(row => row.GetString("no") == rs.GetString("no"));
				if (xo1 == null) listdata.Add(xo);
				else xo = xo1;
			}
			foreach (var o in rs)
			{
				// Wrapping both sides in commas makes the match whole-name and case-insensitive:
				// kss "price,Name" becomes ",price,name," and matches the key "NAME" but not
				// "nam".
				if (kss == string.Empty || ("," + kss.ToLower() + ",").Contains("," + o.Key.ToLower() + ","))
				{
					xo[o.Key] = o.Value;
				}
			}
			// The colour is recomputed after the update, so changed quantities recolour the row
			// with the same rules as filldata.
			if (xo.GetDecimal("send_amou") > 0 && xo.GetDecimal("send_amou") >= xo.GetDecimal("sendapply_amou"))
			{
				xo["ItemBackground"] = "#89D961";
			}
			else if (xo.GetDecimal("send_amou") > 0 && xo.GetDecimal("send_amou") < xo.GetDecimal("sendapply_amou"))
			{
				xo["ItemBackground"] = "#F5CC84";
			}
			else
			{
				xo["ItemBackground"] = "#FF0000";
			}
		}
	}

}
