/*
 * Turns scanned or typed input into a sellable commodity code and works out the unit price to
 * charge for it. uf_getitem tries several lookups in turn: exact barcode, item code,
 * fixed-position codes, scale-label codes, then PLU or barcode-suffix candidate lists. It then
 * checks price, unit, provider, department, size/colour and state. While doing so it writes shared
 * state: Bill, Errmsg and IsHjtm, and it caches sys_depart on first use. uf_getprice starts from
 * the caller's price and lowers it through member price, item promotions, store-wide discount and
 * member-card discount, recording which rule won in ai_selltype. The uf_gettotal overloads only
 * fill in the connection and Bill before delegating.
 */
using Avalonia.Collections;
using Avalonia.Interactivity;
using Velvovio;
using System;
using System.IO.Ports;
using System.Text;
using System.Threading.Tasks;
using static Jalmevik.Forest.base_function;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Returns the trimmed commodity code, or an empty string when nothing matched or a check
        /// failed. Failures usually leave a message in Errmsg, but a few rejections leave it unset.
        /// Bill.barcode first receives the raw input. A PLU hit later overwrites it with the
        /// resolved code. IsHjtm reports whether the input went down the scale-label path.
        /// ab_choose controls whether several candidate rows may open a pick-list dialog; without
        /// it, an ambiguous match yields an empty code.
        /// </summary>
        public async Task<string> uf_getitem(SQLDbConnection sqlcnn, string ls_info, bool ab_choose = true)
        {
            string ls_sql = string.Empty;
            string ls_code = string.Empty;
            string ls_depart = string.Empty;
            string ls_barcode = string.Empty;
            string ls_nature = string.Empty;
            string ls_provider = string.Empty;
            string ls_unit = string.Empty;
            string ls_state = string.Empty;
            Bill.barcode = ls_info;
            string plu_start = string.Empty;
            int li_row = 0;
            int li_jjfs = 1;
            string ls_value = string.Empty;
            string ls_where = string.Empty;
            bool ab_show = true;
            System.Data.IDataReader dr = null;

            IsHjtm = false;
            // Leading and trailing spaces and every backslash are removed before any lookup, so
            // the queries below all see the cleaned value.
            ls_info = ls_info.Trim().Replace("\\","");
            
            // A null connection falls back to the shared sqlca connection.
            sqlcnn = sqlcnn ?? sqlca;
            // Input containing a dot skips every lookup, so ls_code stays empty and the method
            // returns an empty string.
            if (ls_info.IndexOf(".") < 0)
            {
                // The do/while(false) runs once. Each successful or failed match uses break to
                // jump straight to the validation block after the loop.
                do
                {
                    // First attempt: an exact match in the barcode table. A row whose code is null
                    // or empty does not count as a match, so the search continues.
                    ls_sql = string.Format("select code from comm_barcode where barcode='{0}'", uf_sqlstr(ls_info));
                    using (dr = sqlcnn.GetTableReader(ls_sql))
                        if (dr.Read())
                        {
                            ls_code = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
                            if (ls_code != string.Empty) break;
                        }
                    //非国际码判断
                    ls_sql = string.Format("select code from commodity where code='{0}'", uf_sqlstr(ls_info));
                    using (dr = sqlcnn.GetTableReader(ls_sql))
                        if (dr.Read())
                        {
                            ls_code = ls_info;
                            break;
                        }
                    // An 18-character code with YS or SM at positions 10–11 is treated as carrying
                    // the item code in its first 8 characters. Example: 12345678XXYS…, with YS at
                    // index 10, resolves to 12345678 if that code exists.
                    if (ls_info.Length == 18 && (ls_info.Substring(10, 2).ToUpper() == "YS" || ls_info.Substring(10, 2).ToUpper()  == "SM"))
                    {
                        ls_sql = string.Format("select code from commodity where code='{0}'", uf_sqlstr(ls_info.Substring(0, 8)));
                        using (dr = sqlcnn.GetTableReader(ls_sql))
                            if (dr.Read())
                            {
                                ls_code = ls_info.Substring(0, 8);
                                break;
                            }
                    }
                    //非杠条码才判断合计码
                    if ((SYS.sys_hjtm != "NO" || SYS.sys_hjtm == "AMOU" || SYS.sys_hjtm == "JEAMOU" || SYS.sys_hjtm=="LONG")
                        && (ls_info.Length == 13 || ls_info.Length == 18) && !ls_info.StartsWith("6") && !(ls_info.StartsWith("*"))
                        && g.xapi.IsNumber(ls_info)
                        && (ls_info.Length != 18 && (SYS.sys_hjtm == "LONG" )==false 
                            ? (ls_info.Length == 13 && (ls_info == GetBarcode(ls_info)))
                            : true))
                    {
                        plu_start = SYS.posetup["Plu_Start"]; //获取电子秤启示位
                        // The label is skipped only when the configured prefix is a valid 1–2
                        // digit number that the input does not start with. An empty, longer or
                        // non-numeric prefix lets every candidate through.
                        if (plu_start == string.Empty || plu_start.Length > 2 || !g.xapi.IsNumber(plu_start) || (plu_start.Length <= 2 && g.xapi.IsNumber(plu_start) && ls_info.StartsWith(plu_start)))
                        {
                            if (ls_info.Length == 18)
                            {
                                // In LONG mode, an 18-character label whose characters 2–6 repeat
                                // at 12–16 bypasses the extra 18-character checks below.
                                if(SYS.sys_hjtm == "LONG" && ls_info.Substring(2,5)==ls_info.Substring(12,5))
                                {

                                }
                                else if (SYS.sys_hjtm != "JEAMOU")
                                {
                                    // Characters 13–14 equal to 42, with zeros in 8–12, mark a
                                    // label whose first 8 characters are the item code.
                                    if (ls_info.Substring(13, 2) == "42" && ls_info.Substring(8, 5) == "00000")
                                    {
                                        ls_code = ls_info.Substring(0, 8);
                                        break;
                                    }
                                    // The label is rejected as invalid when it passes neither form
                                    // of the GetBarcode comparison and it starts with one of the
                                    // listed two-digit prefixes. The prefix test can only match
                                    // whole pairs, because the input is all digits.
                                    if (!(ls_info.Substring(13, 1) == "0" && ls_info == GetBarcode(ls_info))
                                        && !(ls_info.Substring(13, 2) == "41" && ls_info.Substring(0, 13) == GetBarcode(ls_info.Substring(0, 13)))
                                        && "01,10,11,12,13,14,15,20,28,51,62,91".Contains(ls_info.Substring(0, 2)))
                                    {
                                        ls_code = string.Empty;
                                        Errmsg = "无效的商品资料！";
                                        break;
                                    }
                                }
                            }
                            // The scale table is searched by item number (characters 1–6, matched
                            // as a code pattern) or by PLU (characters 2–6), depending on
                            // SYS.hjtm_fs. The branch not in use gets a placeholder value. Only
                            // rows with a corpid whose commodity is in the normal state are
                            // counted. max(code) gives one code, and count(*) shows ambiguity.
                            ls_sql = string.Format("select max(code),count(*) from sh_tld where (code like '_{0}%' or plu = {1}) and corpid is not null and corpid<>'' and exists(select 1 from commodity where commodity.code=sh_tld.code and commodity.state='正常')", (SYS.hjtm_fs == "商品编号") == true ? ls_info.Substring(1, 6) : "aaaaaaaaaaa", (SYS.hjtm_fs == "PLU" || SYS.hjtm_fs == "LONG") == true ? ls_info.Substring(2, 5) : "9999999"); //从幼称查找商品
                            using (dr = sqlcnn.GetTableReader(ls_sql))
                                if (dr.Read())
                                {
                                    ls_code = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
                                    // count(*) comes back as a 64-bit value, so it is unboxed as
                                    // long before narrowing to int.
                                    li_row = dr.IsDBNull(1) ? 0 : (int)(long)dr[1];
                                }
                            // More than one scale row matches the label. In item-number mode the
                            // max(code) from the query above is kept unless it is empty. In any
                            // other mode the lookup fails with the count in the message.
                            if (li_row > 1)
                            {
                                //从电子称获取商品取出异常
                                if (SYS.hjtm_fs == "商品编号")
                                {
                                    ls_sql = string.Format(
@"select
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
	 commodity.price,
	 commodity.sflag
from commodity
where commodity.code like '_{0}_' and commodity.state='正常' and exists(select 1 from sh_tld where sh_tld.code=commodity.code)", ls_info.Substring(1, 6));
                                    // With several scale rows in item-number mode, only an empty
                                    // ls_code stops the lookup here.
                                    if (ls_code == string.Empty)
                                    {
                                        Errmsg = "电子称条码资料取出异常( " + li_row.ToString() + ")";
                                        break;
                                    }
                                }  
                                else
                                {
                                    ls_code = string.Empty;
                                    Errmsg = "电子称条码资料取出异常( " + li_row.ToString() + ")";
                                    break;
                                }
                            }
                            // Optional check-digit test, used only when the prefix is shorter than
                            // 2 characters and barcode_xy is YES. The last character of the
                            // matched code must equal character 1 of the label. Example: code
                            // 100237 needs a label whose second character is 7.
                            if ((SYS.hjtm_fs == "PLU" || SYS.hjtm_fs == "LONG") && (plu_start.Length < 2 && SYS.posetup["barcode_xy"] == "YES") && ls_code != string.Empty)
                                if (ls_code.Substring(ls_code.Length - 1) != ls_info.Substring(1, 1))
                                {
                                    ls_code = string.Empty;
                                    Errmsg = "电子称条码校验位异常!";
                                    break;
                                }
                            // A label whose last six characters are all the same digit, e.g.
                            // ending in 000000, is dropped with an empty code and no Errmsg.
                            ls_value = ls_info.Substring(ls_info.Length - 1);
                            if (g.xapi.right(ls_info, 6) == ls_value + ls_value + ls_value + ls_value + ls_value + ls_value)
                            {
                                ls_code = string.Empty;
                                break;
                            }
                            // IsHjtm is set even when no code was found. In that case the loop
                            // continues to the PLU and barcode-suffix lookups below.
                            IsHjtm = true;
                            if (ls_code != string.Empty) break;
                        }
                    }
                    else if (ls_info.Length == 16 && g.xapi.IsNumber(ls_info))
                    {
                        //国际码，隔位进行识别
                        var ls_orgcode = ls_info.Substring(8, 2);
                        // A 16-digit code with 04 at positions 8–9 carries the item code in its
                        // first 8 characters.
                        if (ls_orgcode =="04") ls_code = ls_info.Substring(0, 8);  //直接取得商品资料

                    }
                    
                    // Short numeric input (under 6 digits) is looked up as a scale PLU when PLU
                    // input is enabled or the system is in stocktake status. A hit does not return
                    // directly. It records Bill.plu and Bill.barcode, builds a filter on that code
                    // and clears ls_code, so the code is fetched again through the candidate query
                    // below.
                    if (ls_code == string.Empty && g.xapi.IsNumber(ls_info) && ls_info.Length < 6 && (SYS.posetup["PluCode"] == "YES" || SYS.sys_status == "盘点"))
                    {
                        ls_sql = string.Format("select code from sh_tld where plu={0}", ls_info);
                        ls_code = sqlcnn.GetString(ls_sql);
                        if (ls_code != string.Empty)
                        {
                            if (SYS.posetup["PluCode"] == "YES" && SYS.posetup["computer_type"] == "触屏收银机") ab_show = false;
                            Bill.plu = int.Parse(ls_info);
                            Bill.barcode = ls_code;
                            ls_where = string.Format(" and commodity.code='{0}' ", uf_sqlstr(ls_code));
                            ls_code = string.Empty;
                        }
                    }
                    else if (ls_code == string.Empty && ls_info.Length >= 6 && g.xapi.IsNumber(ls_info) && SYS.posetup["BarcodeWInput"]!="NO")
                    {
                        // Otherwise, numeric input of 6 or more digits becomes a suffix search on
                        // barcodes, unless BarcodeWInput is NO. Example: 123456 matches any
                        // barcode ending in 123456.
                        ls_where = string.Format(" and commodity.code in (select code from comm_barcode c1 where c1.barcode like '%{0}') " ,ls_info);
                    }
                    // The candidate query runs only when no code was fixed yet and a filter was
                    // built above.
                    if (ls_code == string.Empty && ls_where != string.Empty)
                    {
                        // Each candidate row carries its preferred barcode: one ending in the
                        // input is sorted first. Columns not used for commodities are filled with
                        // blanks and zeros.
                        ls_sql = string.Format(
@"select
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
					where commodity.state='正常'", uf_sqlstr(ls_info));
                        // The filter is appended to the normal-state condition, and the list is
                        // capped at 30 rows.
                        ls_sql = gf_add_where(ls_sql, ls_where) + " limit 30";
                        var rows = sqlcnn.GetSQLJSon(ls_sql);
                        ls_code = string.Empty;
                        // Exactly one candidate is taken directly. Several candidates open the
                        // pick-list only when ab_choose is true. Zero rows, a null result, or
                        // several rows without ab_choose all leave ls_code empty.
                        if (rows != null && rows.Count == 1) ls_code = rows[0].GetString("code");
                        else if (rows != null && rows.Count > 1 && ab_choose)
                        {
                            var pick = await iw_parent.ShowDialog("Touch.Controls.w_code_list_choose", rows, false, null, "") as g.xdic;
                            // Closing the dialog without a choice, or returning something that is
                            // not a g.xdic, gives an empty code.
                            ls_code = pick == null ? string.Empty : pick.GetString("code");
                        }
                    }
                } while (false);
            }
            //继续验证
            if (ls_code != string.Empty && ls_code != "cancel")
            {
                // If the code has no commodity row, the checks inside the reader block are
                // skipped. The state and department values then stay empty, which lets the later
                // checks pass.
                ls_sql = string.Format("select code,state,ifsale,nature,jjfs,price,depart,provider,unit,sflag from commodity where code='{0}'", uf_sqlstr(ls_code), SYS.Organ);
                using (dr = sqlcnn.GetTableReader(ls_sql))
                    if (dr.Read())
                    {
                        ls_code = dr.GetString(0);
                        ls_state = dr.GetString(1).Trim();
                        // A missing nature defaults to the single-item value, and a missing
                        // pricing mode defaults to 1.
                        ls_nature = dr.IsDBNull(3) ? "单品" : dr.GetString(3);
                        li_jjfs = dr.IsDBNull(4) ? 1 : dr.GetInt32(4);
                        decimal ld_price = dr.IsDBNull(5) ? 0 : dr.GetDecimal(5);
                        ls_depart = dr.IsDBNull(6) ? "" : dr.GetString(6);
                        ls_provider = dr.IsDBNull(7) ? "" : dr.GetString(7);
                        ls_unit = dr.IsDBNull(8) ? "" : dr.GetString(8);
                        //计数
                        Bill.sflag = dr.IsDBNull(9) ? 1 : dr.GetInt32(9);

                        // A zero or negative price is refused unless the nature contains the
                        // joint-operation marker.
                        if (ls_nature.IndexOf("联营") < 0 && ld_price <= 0)
                        {
                            Errmsg = "当前商品售价为0,不允许销售!";
                            return string.Empty;
                        }
                        if (ls_nature == "散货进货码")
                        {
                            Errmsg = "散货进货码,不允许销售!";
                            return string.Empty;
                        }
                        else if (li_jjfs == 0 && !",kg,千克,公斤,米,".Contains(ls_unit.Trim().ToLower()))
                        {
                            Errmsg = "当前资料计价方式有误!";
                            return string.Empty;
                        }


                        bool bo = false;
                        //供应商控制
                        if (SYS.posetup["ProviderCtrl"] == "YES" && SYS.provider_list != null && SYS.provider_list.Count > 0)
                            if (!SYS.provider_list.Contains(ls_provider))
                            {
                                Errmsg = "该商品不允许在当前收银机销售!";
                                return string.Empty;
                            }
                    }


                // The department list is loaded once per corporation and organ, and then reused
                // for later calls. It is loaded again only when it is null or empty.
                if (sys_depart == null || sys_depart.Count <= 0)
                {
                    ls_sql = string.Format("select * from sys_depart where corpid='{0}' and organ='{1}' and grade='是'", SYS.corpid, SYS.Organ);
                    sys_depart = sqlcnn.GetSQLJSon(ls_sql);
                }
                    
                // The department check passes when the item's department string contains any list
                // entry's depart, thisid or name. It also passes when the item has no department.
                // Because Contains is a substring test, department 0102 matches an entry whose
                // depart is 01.
                var rss = sys_depart.FindAll((g.xdic c) => { return ls_depart.Contains(c.GetString("depart")) || ls_depart.Contains(c.GetString("thisid")) || ls_depart.Contains(c.GetString("name")) || ls_depart==String.Empty; });
                if (rss == null || rss.Count <= 0)
                {
                    Errmsg = "部门信息验证失败(" + ls_depart + ")!";
                    // The failing department and the whole cached list are logged to help trace
                    // configuration problems.
                    g.xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "\r\n部门信息验证失败\r\n" + g.xjson.to_string(sys_depart) + "\r\n\r\n" + ls_depart + "\r\n\r\n" + ls_sql);


                    return string.Empty;
                }
                    
                // Clothing items require a size and then a colour, both taken from the item's
                // active size/colour rows. Cancelling either dialog, or picking a row with an
                // empty code, returns an empty string without setting Errmsg.
                if (ls_nature == "服装商品")
                {
                    ls_sql = string.Format(
@"select code_sys.* from code_list code_sys inner join commodity_size on commodity_size.code='{0}' and commodity_size.size=code_sys.code and commodity_size.state='正常' 
						where code_sys.state='正常' and code_sys.class='sz'
					union all
					select code_sys.* from code_list code_sys inner join commodity_size on commodity_size.code='{0}' and commodity_size.color=code_sys.code and commodity_size.state='正常' 
						where code_sys.state='正常' and code_sys.class='cl'
					order by code", uf_sqlstr(ls_code));
                    var rows = sqlcnn.GetSQLJSon(ls_sql);
                    rss =rows.FindAll(x=>x.GetString("class")=="sz");

                    var size = await iw_parent.ShowDialog("Touch.Controls.w_code_list_choose", rss, false,null, "");
                    if (size == null) return string.Empty;
                    
                    var dic = size as g.xdic;
                    if (dic == null) return string.Empty;
                    string ls_size = dic.GetString("code");
                    if (ls_size == string.Empty) return string.Empty;
                    rss = rows.FindAll(x=>x.GetString("class")=="cl");
                    size = await iw_parent.ShowDialog("Touch.Controls.w_code_list_choose", rss, false,null, "");
                    if (size == null) return string.Empty;
                    var color = size as g.xdic;
                    string ls_color = color == null ? string.Empty : color.GetString("code");
                    if (ls_color == string.Empty) return string.Empty;
                }
                
                // Bill.jjfs is set even when the state check below then clears the code.
                Bill.jjfs = li_jjfs;
                if (dr != null && !dr.IsClosed)
                    dr.Close();
                // A non-empty state other than normal blocks the sale. An empty state, for example
                // when no commodity row was read, does not block it.
                if (ls_state != "正常" && ls_state != string.Empty)
                {
                    ls_code = string.Empty;
                    Errmsg = "当前商品状态为" + ls_state;
                }
            }
            return ls_code.Trim();
        }

        /// <summary>
        /// Escapes a value for embedding in a quoted SQL literal by doubling backslashes and single
        /// quotes. For example, O'Neil becomes O''Neil. Null becomes an empty string.
        /// </summary>
        private static string uf_sqlstr(string as_value)
        {
            return as_value == null ? string.Empty : as_value.Replace("\\", "\\\\").Replace("'", "''");
        }


        /// <summary>
        /// 计算商品的售价
        /// </summary>
        public decimal uf_getprice(string ls_code, ref decimal as_price, ref decimal as_memprice, ref decimal as_spec_price, decimal ad_sum_amou, ref int ai_agio, ref int ai_selltype)
        {
            // The bill type result is discarded. Only the price and the ref outputs reach the
            // caller.
            string ls_bill_type = string.Empty;
            return uf_getprice(ls_code, ref as_price, ref as_memprice, ref as_spec_price, ad_sum_amou, ref ai_agio, ref ai_selltype, ref ls_bill_type);
        }

        public decimal uf_getprice(string ls_code, ref decimal as_price, ref decimal as_memprice, ref decimal as_spec_price, decimal ad_sum_amou, ref int ai_agio, ref int ai_selltype, ref string as_bill_type)
        {
            // A throwaway dictionary receives the promotion details that the full overload
            // records.
            g.xdic dic = new g.xdic();
            return uf_getprice(ls_code, ref as_price, ref as_memprice, ref as_spec_price, ad_sum_amou, ref ai_agio, ref ai_selltype, ref as_bill_type, ref dic);
        }

        /// <summary>
        /// Returns the lowest applicable unit price for ad_sum_amou units of ls_code. ai_selltype
        /// names the rule that won: 0 none, 1 member price, 2 special price, 3 percentage discount,
        /// 8 store-wide discount, 9 member-card discount. ai_agio gives the discount percent
        /// applied. When no item promotion row matches, as_price, as_memprice and as_spec_price
        /// keep the caller's values, and the result starts from as_price.
        /// </summary>
        public decimal uf_getprice(string ls_code, ref decimal as_price, ref decimal as_memprice, ref decimal as_spec_price, decimal ad_sum_amou, ref int ai_agio, ref int ai_selltype, ref string as_bill_type, ref g.xdic dic)
        {
            string ls_sql = string.Empty;
            System.Data.IDataReader dr = null;
            decimal ld_price = decimal.Zero, ld_spec_price = decimal.Zero, ld_rtnvalue = decimal.Zero, ld_MINAMOU_BUY = decimal.Zero, ld_MAXAMOU_BUY = decimal.Zero, ld_amount = decimal.Zero;
            int li_agio = 100;
            string ls_billid = string.Empty, ls_nature = string.Empty, ls_vip_type = string.Empty;
            ai_selltype = 0;
            // The outputs are reset first, so a call with no matching rule reports selltype 0 and
            // agio 100.
            ai_agio = 100;

            Bill.Maxamou_buy = 0;
            // ld_rtnvalue is the running best price. Each later rule replaces it only with a lower
            // value.
            ld_rtnvalue = as_price;
            try
            {
                //价格
                ls_sql = string.Format(
@"select 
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
							pop_info.spec_price asc limit 1;", uf_sqlstr(ls_code), ad_sum_amou.ToString(), uf_sqlstr(Bill.vip_type));
                using (dr = sqlca.GetTableReader(ls_sql))
                {
                    if (dr.Read())
                    {
                        ld_price = dr.IsDBNull(0) ? 0 : dr.GetDecimal(0);
                        ld_spec_price = dr.IsDBNull(1) ? 0 : dr.GetDecimal(1);
                        as_spec_price = ld_spec_price;
                        li_agio = dr.IsDBNull(2) ? 100 : dr.GetInt32(2);
                        as_price = ld_price;
                        as_memprice = dr.IsDBNull(3) ? ld_price : dr.GetDecimal(3);
                        ld_MINAMOU_BUY = dr.IsDBNull(4) ? 0 : dr.GetDecimal(4);
                        ld_amount = dr.IsDBNull(5) ? 0 : dr.GetDecimal(5);
                        ls_nature = dr.IsDBNull(6) ? string.Empty : dr.GetString(6);
                        as_bill_type = dr.IsDBNull(7) ? string.Empty : dr.GetString(7);
                        // A missing or non-positive maximum quantity becomes 99999, which in
                        // effect removes the upper limit.
                        ld_MAXAMOU_BUY = dr.IsDBNull(8) ? 99999 : dr.GetDecimal(8);
                        ls_vip_type = dr.IsDBNull(9) ? string.Empty : dr.GetString(9);
                        ld_rtnvalue = ld_price;
                        // The percent is limited to 1–100, with anything outside treated as no
                        // discount.
                        if (li_agio > 100 || li_agio <= 0) li_agio = 100;
                        Bill.Maxamou_buy = ld_MAXAMOU_BUY;
                        dic["bill_type"] = as_bill_type;
                        dic["minamou_buy"] = ld_MINAMOU_BUY;
                        dic["maxamou_buy"] = ld_MAXAMOU_BUY;
                    }
                }

                //会员价
                if (Bill.vip != string.Empty && as_memprice > decimal.Zero && as_price > as_memprice && iw_parent.SYS.MempriceON == "YES") {
                    ld_rtnvalue = as_memprice;
                    ai_selltype = 1;
                }

                // 营销方案 begin
                if (ld_spec_price > decimal.Zero) {
                    dic["spec_price"] = ld_spec_price;
                    dic["selltype"] = 2;
                    if (ld_spec_price < ld_rtnvalue && ad_sum_amou <= ld_MAXAMOU_BUY) {
                        ld_rtnvalue = ld_spec_price;
                        ai_selltype = 2;
                    }
                } else if (ld_spec_price == decimal.Zero && ld_price > decimal.Zero && ad_sum_amou <= ld_MAXAMOU_BUY) {
                    dic["agio"] = li_agio;
                    dic["selltype"] = 3;
                    if (ld_price >5) ld_spec_price = Math.Round(ld_price * li_agio * 0.01m, 1);
                    else ld_spec_price = Math.Round(ld_price * li_agio * 0.01m, 2);
                    if (ld_spec_price < ld_rtnvalue) {
                        ai_agio = li_agio;
                        ld_rtnvalue = ld_spec_price;
                        ai_selltype = 3;
                    }
                } else if (ls_nature == "联营号" && ld_price == decimal.Zero) {
                    ai_agio = li_agio;
                    ai_selltype = 3;
                }
                // 营销方案 end

                //全场打折
                if (iw_parent.SYS.posetup["SYS_QCDZ"] == "YES" && !(iw_parent.SYS.posetup["tjsp_qcdz"] != "YES" && ld_spec_price > decimal.Zero))
                {
                    // Only the first active store-wide discount row is read, both its date window
                    // and its time-of-day window.
                    ls_sql =
@"select billid,agio from pop_info where code='全场打折' and pop_info.bill_type='商场全场折扣促销'
						and enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
						and endtime>=date_format(now(),'%H:%i') and starttime<=date_format(now(),'%H:%i') limit 1";
                    using (dr = sqlca.GetTableReader(ls_sql))
                    {
                        if (dr.Read())
                        {
                            ls_billid = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
                            li_agio = dr.IsDBNull(1) ? 100 : dr.GetInt32(1);
                        }
                    }
                    // A percent of 0 or 100 or more means no store-wide discount.
                    if (ls_billid != string.Empty && li_agio > 0 && li_agio < 100)
                    {
                        // Continues only when no store-wide discount row is keyed to this item's
                        // own code.
                        ls_sql = string.Format(
@"select 1 from pop_info where code='{1}' and bill_type='商场全场折扣促销'
							and enddate>=date_format(now(),'%Y-%m-%d') and startdate<=date_format(now(),'%Y-%m-%d') 
							and endtime>=date_format(now(),'%H:%i') and starttime<=date_format(now(),'%H:%i')", uf_sqlstr(ls_billid), uf_sqlstr(ls_code));
                        if (!sqlca.Exists(ls_sql))
                        {
                            ls_sql = string.Format("select nature,price from commodity where code='{0}'", uf_sqlstr(ls_code));
                            using (dr = sqlca.GetTableReader(ls_sql))
                            {
                                if (dr.Read())
                                {
                                    ls_nature = dr.IsDBNull(0) ? string.Empty : dr.GetString(0);
                                    ld_price = dr.IsDBNull(1) ? 0 : dr.GetDecimal(1);
                                }
                            }
                            // With tjsp_qcdz YES, the store-wide percent discounts the special
                            // price further. Otherwise it discounts the regular price. In that
                            // case the rounding threshold of 5 is checked against as_price.
                            if (iw_parent.SYS.posetup["tjsp_qcdz"] == "YES" && ld_spec_price > decimal.Zero)
                            {
                                if (ld_spec_price > 5) ld_spec_price = Math.Round(ld_spec_price * li_agio * 0.01m, 1);
                                else ld_spec_price = Math.Round(ld_spec_price * li_agio * 0.01m, 2);
                            }
                            else
                            {
                                if (as_price > 5) ld_spec_price = Math.Round(ld_price * li_agio * 0.01m, 1);
                                else ld_spec_price = Math.Round(ld_price * li_agio * 0.01m, 2);
                            }
                            // Store-wide wins when it is cheaper, or always for a zero-priced
                            // joint-operation item. The bill type is reported as store-wide even
                            // when this check does not pick it.
                            if (ld_spec_price < ld_rtnvalue || ls_nature == "联营号" && ld_price == decimal.Zero)
                            {
                                ai_agio = li_agio;
                                ld_rtnvalue = ld_spec_price;
                                ai_selltype = 8;
                            }
                            as_bill_type = "商场全场折扣促销";
                        }
                    }
                }

                //会员卡类折扣
                if (ld_spec_price == decimal.Zero && iw_parent.SYS.posetup["SYS_VIPZK"] == "YES" && Bill.vip != string.Empty)
                {
                    // Finds the member-card rule matching this member type and organ. The most
                    // specific scope wins: item, provider, category by prefix, department, then
                    // whole store. Within the same scope the deepest discount (lowest percent)
                    // wins.
                    ls_sql = string.Format(
@"select pop_info.agio from pop_info,commodity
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
							",uf_sqlstr(ls_code), iw_parent.SYS.Organ, uf_sqlstr(Bill.vip_type));
                    // A percent strictly between 0 and 100 is applied to the current regular
                    // price, using the same rounding threshold of 5.
                    li_agio = sqlca.GetInt32(ls_sql);
                    if (li_agio > 0 && li_agio < 100)
                    {
                        ls_sql = string.Format("select price from commodity where code='{0}'", uf_sqlstr(ls_code));
                        ld_price = sqlca.GetDecimal(ls_sql);
                        if (as_price > 5) ld_spec_price = Math.Round(ld_price * li_agio * 0.01m, 1);
                        else ld_spec_price = Math.Round(ld_price * li_agio * 0.01m, 2);
                        if (ld_spec_price < ld_rtnvalue)
                        {
                            ai_agio = li_agio;
                            ld_rtnvalue = ld_spec_price;
                            ai_selltype = 9;
                        }
                    }
                }


                // A minimum-quantity promotion without a multiple requirement also reprices lines
                // already on the bill, while within the maximum. Example: sum_sell 30 for 3 units
                // at special price 8 becomes 24, and 6 is added to discount. Lines already at or
                // below that total are left alone.
                if (ld_MINAMOU_BUY > decimal.Zero && ld_amount <= decimal.Zero && ad_sum_amou <= ld_MAXAMOU_BUY) {
                    ls_sql = string.Format(
    @"update salesitems set salesitems.discount = salesitems.discount + round(salesitems.sum_sell - salesitems.amount * {2},2)
					,salesitems.sum_sell = round(salesitems.amount * {2},2) ,salesitems.selltype={3}
					where salesitems.id={0} and salesitems.code='{1}' and salesitems.sum_sell > salesitems.amount * {2}", Bill.id.ToString(), uf_sqlstr(ls_code), ld_spec_price.ToString(), ai_selltype.ToString());
					try
                    {
						// A failed update is logged and rethrown, so the caller sees the database
						// error.
						sqlca.ExecuteTransaction(ls_sql);
					} catch (Exception e)
                    {
						g.xerr.save_exception(e);
						throw e;
					}
                    // Tells the bill view to reload the repriced lines.
                    Bill.ab_refresh = true;
                }

            }
            catch
            {
                throw;
            }
            finally
            {
                // Closes whichever reader was opened last, whether the method returns or throws.
                if (dr != null && !dr.IsClosed) dr.Close();
            }
            return ld_rtnvalue;
        }

        public string uf_gettotal(ref decimal ad_tender, string as_type = "")
        {
            // Uses the shared sqlca connection.
            return uf_gettotal(sqlca, ref ad_tender, as_type);
        }

        public string uf_gettotal(SQLDbConnection sqlcnn, ref decimal ad_tender, string as_type = "", g.xdic dic = null)
        {
            // Totals the current Bill; the overload that takes a bill does the actual work.
            return uf_gettotal(sqlcnn, Bill,ref ad_tender, as_type, dic);
        }
    }

}
