/*
 * Point-of-sale key handlers that read and change the current sale held in the shared Bill object,
 * using the sqlca connection, the typed input in iCommand and switches in SYS.posetup.
 * LoadReceiptInfo fills Bill from a sales row and recomputes its totals from salesitems and
 * salestender. The item, quantity, bag and whole-bill handlers first check Bill.id, Bill.lastrow
 * and Bill.state, then read or update salesitems or sales rows, and finally call
 * uf_reload_billinfo or the display methods so Bill and the screen match the database. The reprint
 * handlers print from backup tables, and their wrappers set a posetup switch for the duration of
 * one reprint and restore it in a finally block.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using g;
using MySqlConnector;

namespace Jalmevik.Forest.Maxpos;


public partial class key_function
{
    /// <summary>
    /// Every handler below reads and writes the current sale through this property, which wraps the
    /// __Bill field.
    /// </summary>
    public bill_status Bill
    {
        get => __Bill;
        set => __Bill = value;
    }

    /// <summary>
    /// Escapes text with MySqlConnector's MySqlHelper.EscapeString before it is placed inside
    /// single-quoted SQL literals; a null value becomes an empty string, so lookups then compare
    /// against ''.
    /// </summary>
    private static string SqlText(string value) => MySqlHelper.EscapeString(value ?? string.Empty);

    /// <summary>
    /// obj is a connection (null falls back to sqlca) used to fetch the sales row by id, or an
    /// already loaded g.xdic row. as_func only changes how finished receipts are handled, and
    /// ab_doit forces a reload of the current receipt. The return value is null on every path, so
    /// callers read the result from Bill.
    /// </summary>
    public virtual object LoadReceiptInfo(object obj, string as_receipt,string as_func="",bool ab_doit=false)
    {
        string ls_sql = string.Empty;
        List<g.xdic> toprow = null;
        string ls_roomid = string.Empty;
        string ls_nature = string.Empty;
        g.xdic rs = null;
        SQLDbConnection db = null;
        string ls_stopdate=string.Empty;
		decimal ldec_agio=0;
        //开始重新获取交易信息
		if((as_receipt==Bill.receipt || as_receipt==string.Empty) && !ab_doit)
        {
			// Receipt unchanged or empty and no forced reload: Bill keeps its state, and only the
			// id is set from the text. long.Parse throws on non-numeric text.
			if(as_receipt!=string.Empty) Bill.id = long.Parse(as_receipt);
            return null;
        }
		
		if(obj is SQLDbConnection || obj==null)
		{
			db = obj as SQLDbConnection; if(db==null) db = sqlca;
            // The receipt text is parsed as a number and used as sales.id, so no quoting is
            // needed.
            ls_sql = string.Format("select * from sales where id={0}", long.Parse(as_receipt));
            toprow = db.GetSQLJSon(ls_sql);
            // Both a null result and an empty result raise a "failed to read the current receipt"
            // exception.
            if (toprow == null || toprow.Count <= 0)
                throw new Exception("读取当前小票号失败!");
            rs = toprow[0];
		}
		else if(obj is g.xdic)
			rs = obj as g.xdic;
		// When obj is a preloaded row, db stays null. The vip_type lookup below falls back to
		// sqlca, and only the totals block is guarded against null.
		Bill.id = rs.GetLong("id");
        // Bill.receipt keeps the caller's text, while Bill.id comes from the row.
        Bill.receipt = as_receipt;
        Bill.receid = rs.GetString("receid");
        Bill.selldate = rs.GetDateTime("selldate");
        Bill.posid = rs.GetString("posid");
        Bill.seller = rs.GetString("seller");
        Bill.vip = rs.GetString("cardid");
        Bill.card_face = rs.GetString("card_face");
        Bill.cardtype = rs.GetString("cardtype");
        // vip_type starts as the card type. It drives the nature lookup below and the member
        // filter in ue_key_advent's promotion query.
        Bill.vip_type = Bill.cardtype;
        // suspend 8 or 9 marks a completed receipt. The two certify functions clear Bill.id and
        // return quietly, and every other caller gets a "already completed, cannot be reused"
        // exception.
        if(rs.GetInt32("suspend") == 9 || rs.GetInt32("suspend") == 8)
        {
			if(as_func=="CANCELTRADECERTIFY" || as_func=="FINISHCERTIFY")
			{
				Bill.id = 0;
				return null;
			}
            else
                throw new Exception("该小票已完成交易,不允许重复使用!");
        }
		//处理会员信息
		uf_card_discount(null);
		//恢复js计算出来的刷卡优惠
		ldec_agio = Bill.skyh;
		Bill.skyh = ldec_agio;
		//判断会员卡是否有效
		if(Bill.vip_type!=null && Bill.vip_type!=string.Empty)
		{
			// The card type's nature is copied to Bill.nature. db ?? sqlca covers the
			// preloaded-row case.
			ls_sql = string.Format("select nature from vip_type where type='{0}' ",SqlText(Bill.vip_type));
			ls_nature = (db ?? sqlca).GetString(ls_sql);
			Bill.nature = ls_nature;
			if(SYS.posetup["VIP_DATECTRL"]=="YES")
			{
				// A null stopdate is replaced by a far-future default, so cards without an end
				// date never expire. When the stored date is before today, Bill.ib_agio is cleared
				// and member discounts are switched off.
				ls_sql = string.Format("select date_format(ifnull(stopdate,'2099-12-31'),'%Y-%m-%d') as stopdate from vip_cards where card_id='{0}' ",SqlText(Bill.vip));
				ls_stopdate = (db ?? sqlca).GetString(ls_sql);
				if(xapi.IsDateTime(ls_stopdate) && DateTime.Parse(ls_stopdate)<DateTime.Today) Bill.ib_agio=false;
			}
		}
		
        Bill.ReturnGoods = rs.GetInt32("returngoods");
        Bill.rebate = rs.GetDecimal("rebate");
        Bill.discount = rs.GetDecimal("discount");
        // A roomid of "盘点" puts the system into stocktaking status. ue_key_amount checks that
        // status to relax its quantity and permission checks.
        ls_roomid = ForestJson.GetItem(rs, "roomid");
        Bill.Line_no = rs.GetInt32("line_no");
        if (ls_roomid == "盘点") SYS.sys_status = "盘点";
        // One row with three values: the goods total excluding voided and deleted lines, the
        // highest line number, and "赠送" if any gift line exists. MAX over the type or '' returns
        // the non-empty value whenever one is present.
        ls_sql = $@"select sum(case when type in ('作废','删除') then 0 else sum_sell end),max(line_no),max(case when type='赠送' then type else '' end) from salesitems where id={Bill.id}";
		//不取trigger小计 重新计算
		if(db!=null)
		{
			using(IDataReader rd = db.GetTableReader(ls_sql))
			{
				if(rd.Read())
				{
					Bill.total = rd.IsDBNull(0) ? 0 : rd.GetDecimal(0);
					
					// pay_sum = total × discount% − rebate, with 0.001 added before rounding to
					// two places. Example: total 100.00, discount 95, rebate 2 → 95.00 + 0.001 − 2
					// = 93.001 → 93.00.
					Bill.pay_sum = Math.Round(Bill.total * Bill.discount * 0.01m + 0.001m - Bill.rebate,2);
					// "向下取整" truncates to one decimal: 93.47 × 10 = 934.7 → 934 → 93.4. Any other
					// setting rounds to two places after the same 0.001 nudge.
					switch(SYS.posetup["price_bit_cutfs"])
					{
						case "向下取整":
							Bill.pay_total = Math.Truncate(Bill.pay_sum * 10m) * 0.1m;
							break;
						default:
							Bill.pay_total = Math.Round(Bill.pay_sum + 0.001m,2);
							break;
					}					
					// lastrow is the highest line number. ue_key_advent and ue_key_amount both act
					// on that line.
					Bill.lastrow = rd.IsDBNull(1) ? 0 : rd.GetInt32(1);
					Bill.selltype = rd.IsDBNull(2) ? string.Empty : rd.GetString(2);
				}
			}
			// paid is the sum of all tender rows for the sale. ue_key_billrebate compares it with
			// the totals.
			ls_sql = $@"select sum(sum_sell) from salestender where id={Bill.id}";
			Bill.paid = db.GetDecimal(ls_sql);
		}
        // A returngoods value of −1 forces state 4. Otherwise the previous state is kept.
        Bill.state = Bill.ReturnGoods == -1 ? 4 : Bill.state;
        return null;
    }
    /// <summary>
    /// 超期商品（效期商品）处理；
    /// 方案一：临期自动打折（自建POP优惠规则，与单品临期打折的区别是这里是按商品规格时间来，给一个天数系数（比如15天），定义什么时候打几折，生成后自动参与销售计算；）
    /// 方案二：临期自动绑定（类似临期自动打折，但不需要自建POP优惠规则，而是关联查找现有的单品打折规则（可以是单品折扣，或是单品促销等），当前差异在于增加了打折商品选择一个绑定规则（所以更加灵活））
    ///方案三：到期自动重算(要结合效期管理功能参数，不管POP是否建立规则都会响应到期价的价格)
    /// </summary>
    /// <returns></returns>
    public int ue_key_advent()
    {
        string ls_sql = string.Empty;
        decimal ldec_price=0,ldec_memprice=0,ldec_newsell=0,ldec_spec_price=0.00m;
        string ls_curCode=string.Empty;
        IDataReader dataReader = null;
        decimal ldec_amount=0.0m,ldec_sumSell=0.0m,ldec_ah_spec_price=0.00m;
        int li_selltype=0;
        int li_type=0;
        // Needs a loaded sale with at least one line. Otherwise it shows "no item entered" without
        // waiting and returns 0.
        if(Bill.id<=0 || Bill.lastrow<=0)
        {
            uf_errornowait("未录入商品");
            return 0;
        }
        // Reads only the last line, and only if it is not voided or deleted. When no row matches,
        // the code stays empty and selltype stays 0, so the promotion branch runs with an empty
        // code.
        ls_sql = $"select code,amount,sum_sell,selltype from salesitems where id={Bill.id} and line_no={Bill.lastrow} and type not in ('作废','删除')";
        using(dataReader = sqlca.GetTableReader(ls_sql))
        {
            if(dataReader.Read())
            {
                ls_curCode = dataReader.IsDBNull(0)? string.Empty:dataReader.GetString(0);
                ldec_amount = dataReader.IsDBNull(1)?0.0m:dataReader.GetDecimal(1);
                ldec_sumSell = dataReader.IsDBNull(2)?0.0m:dataReader.GetDecimal(2);
                li_selltype = dataReader.IsDBNull(3)? 0 :dataReader.GetInt32(3);
            }
        }
        // selltype 4 is the value this method writes when it applies a near-expiry price. Such a
        // line is repriced through uf_getprice instead of being matched against promotions again.
        if(li_selltype == 4) //表示已经被超期商品价格处理了，临时单价重算
        {
            ls_sql = $"select price,memprice from commodity where code='{SqlText(ls_curCode)}'";
            using (dataReader = sqlca.GetReader(ls_sql))
            {
                if (dataReader.Read())
                {
                    ldec_price = dataReader.IsDBNull(0) ? 0 : dataReader.GetDecimal(0);
                    ldec_memprice = dataReader.IsDBNull(1) ? 0 : dataReader.GetDecimal(1);
                }
            }
            // The quantity is summed over every live line with the same code, so quantity-based
            // rules in uf_getprice see the whole bill's amount, not just the last line.
            decimal ldec_CurAmount = sqlca.GetDecimal($"select sum(amount) from salesitems where id={Bill.id} and code='{SqlText(ls_curCode)}' and type not in ('作废','删除') ");
            ldec_newsell = uf_getprice(ls_curCode,ref ldec_price,ref ldec_memprice,ref ldec_ah_spec_price,ldec_CurAmount,ref li_type,ref li_selltype);
            // Only a positive price is applied. li_selltype is passed by ref, so whatever
            // uf_getprice sets is written back into the line.
            if(ldec_newsell > 0)
            {
                // Example: amount 2, list price 10, new price 8 → sum_sell 16.00, sell_price 8,
                // discount 20 − 16 = 4.00.
                ls_sql = $@"update salesitems set sum_sell = round(amount*{ldec_newsell},2),sell_price={ldec_newsell},discount=round(amount*price - amount * {ldec_newsell},2),selltype={li_selltype}
						where salesitems.id={Bill.id} and salesitems.line_no={Bill.lastrow}";
                try
                {
                    sqlca.ExecuteTransaction(ls_sql);
                }
                catch (Exception ex)
                {
                    uf_errorwait(ex.Message);
                    return 0;
                }
                // Bill is reloaded only after a successful update, so its totals match the changed
                // line.
                uf_reload_billinfo();
            }
        }
        else
        {
             // Takes active "临期商品促销" rows for this code whose date window includes today, and uses
             // the fixed spec_price if positive, otherwise list price × agio%. A row matches when
             // the member type appears in its vip_type list or when its list is empty. The row
             // that ends earliest wins.
             ls_sql = $@"select (case when pop_info.spec_price>0 then pop_info.spec_price else round(commodity.price * pop_info.agio * 0.01,2) end) as spec_price from pop_info,commodity 
					where pop_info.code='{SqlText(ls_curCode)}' and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and commodity.code='{SqlText(ls_curCode)}'
							and pop_info.startdate<=date_format(now(),'%Y-%m-%d') 
							and (pop_info.spec_price>0 or pop_info.agio>=20) 
							and pop_info.bill_type='临期商品促销'
							and ((pop_info.vip_type like '%{SqlText(Bill.vip_type)}%' and '{SqlText(Bill.vip_type)}'<>'') or pop_info.vip_type='')
						order by pop_info.enddate asc limit 1";
            ldec_spec_price = sqlca.GetDecimal(ls_sql);
            // Applied only if it lowers the line. Example: amount 3, sum_sell 30, spec price 8 →
            // 30 > 24, so the line becomes 24 with discount amount×price − 24 and selltype 4.
            if(ldec_spec_price>0 && ldec_sumSell > ldec_amount*ldec_spec_price) //临期商品打折设置；
            {
                ls_sql = $@"update salesitems set sum_sell=amount * {ldec_spec_price},sell_price={ldec_spec_price},discount=amount * price - amount * {ldec_spec_price},selltype=4
						where id={Bill.id} and line_no={Bill.lastrow};";
                try
                {
                    sqlca.ExecuteTransaction(ls_sql);
                }
                catch (Exception ex)
                {
                    uf_errorwait(ex.Message);
                    return 0;
                }
                uf_reload_billinfo();
            }
        }
        // Also returns 1 when no price changed. Only a missing line or a failed update returns 0.
        return 1;
    }

    /// <summary>
    /// 修改数量
    /// </summary>
    public int ue_key_amount()
    {
        // A missing Bill, sale or last line ends the method silently with 0.
        if (Bill == null || Bill.id <= 0L || Bill.lastrow <= 0L)
        {
            return 0;
        }

        // Quantity changes are allowed only while Bill.state is 0 or 1. uf_get_staname turns the
        // state into the name shown in the message.
        if (Bill.state > 1)
        {
            var ls_staname = uf_get_staname(Bill.state);
            uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
            return 0;
        }

        // The price column is non-zero only for consignment ("联营号") items with a zero list price,
        // so the entered line price reaches uf_modify_amou. isplu is selected twice: column 2 is
        // read as the PLU flag and column 10 as li_amou0isnot. Column 9, type, is read into
        // ls_suspend.
        var ls_sql = $@"select salesitems.code,
					salesitems.barcode,
					salesitems.isplu,
					(case when commodity.nature='联营号' and commodity.price=0 then salesitems.price else 0 end) as price,
					salesitems.selltype,
					ifnull(salesitems.disc_info,''),
					salesitems.amount,
					commodity.jjfs,
					commodity.unit,
					salesitems.type,
					salesitems.isplu,
					salesitems.sum_sell
				from salesitems,commodity 
				where salesitems.id={Bill.id} and salesitems.line_no={Bill.lastrow} and commodity.code=salesitems.code
					and salesitems.type not in ('作废','删除')";

        List<g.xdic> toprow = null;
        string ls_code = string.Empty;
        string ls_barcode = string.Empty;
        string ls_plu = string.Empty;
        decimal ldec_price = decimal.Zero;
        int ln_selltype = 0;
        string ls_disc_info = string.Empty;
        decimal ldec_oldamou = decimal.Zero;
        int li_jjfs = 1;
        string ls_unit = string.Empty;
        int li_plu_barcode = 0;
        decimal ldec_old_sumsell = decimal.Zero;
        decimal ldec_amount = decimal.Zero;
        decimal ldec_newamou = decimal.Zero;
        decimal ldec_rulecut = decimal.Zero;
        string ls_suspend = string.Empty;
        int li_amou0isnot = 0;
        decimal ls_weight;
        using (var dataReader = sqlca.GetReader(ls_sql))
        {
            if (dataReader.Read())
            {
                ls_code = dataReader.IsDBNull(0) ? string.Empty : dataReader.GetString(0);
                ls_barcode = dataReader.IsDBNull(1) ? string.Empty : dataReader.GetString(1);
                li_plu_barcode = dataReader.IsDBNull(2) ? 0 : dataReader.GetInt32(2);
                ldec_price = dataReader.IsDBNull(3) ? 0 : dataReader.GetDecimal(3);
                ln_selltype = dataReader.IsDBNull(4) ? 0 : dataReader.GetInt32(4);
                ls_disc_info = dataReader.IsDBNull(5) ? string.Empty : dataReader.GetString(5);
                ldec_oldamou = dataReader.IsDBNull(6) ? 0 : dataReader.GetDecimal(6);
                li_jjfs = dataReader.IsDBNull(7) ? 1 : dataReader.GetInt32(7);
                ls_unit = dataReader.IsDBNull(8) ? string.Empty : dataReader.GetString(8);
                ls_suspend = dataReader.IsDBNull(9) ? string.Empty : dataReader.GetString(9);
                li_amou0isnot = dataReader.IsDBNull(10) ? 0 : dataReader.GetInt32(10);
                ldec_old_sumsell = dataReader.IsDBNull(11) ? 0 : dataReader.GetDecimal(11);
            }
        }

        if (string.IsNullOrEmpty(ls_code))
        {
            uf_errornowait("未录入商品");
            return 0;
        }

        if (ls_suspend == "作废")
        {
            uf_errornowait("更正商品不允许修改数量!");
            return 0;
        }

        // A flag value of 2 forbids quantity changes for this item.
        if (li_amou0isnot == 2)
        {
            uf_errorwait("当前商品不允许修改数量!");
            return 0;
        }

        // The quantity is taken from the scale only when nothing was typed, the flag is 0, the
        // item is weighed (jjfs 0), a scale is enabled and present, and stocktaking is off. All
        // other cases use the typed quantity.
        if (iCommand == string.Empty //是空命令
            && li_amou0isnot == 0           //不是前台负毛数量商品
            && li_jjfs == 0                 // 不是称重商品
            && iw_parent.SYS.posetup["UseWeigthScale"]=="YES" //启用电子称
            && iw_parent.n_scale!=null  //电子称不为空
            #pragma warning disable CS0252 // 可能无意中对引用类型使用了参照相等。该比较的左侧没有类型转换，因此可能需要修复该比较。
            && iw_parent.SYS.sys_status!="盘点" //不是盘点状态
            )
            #pragma warning restore CS0252
        {
            ls_weight = 0;
            //取电子称的重量
            var signal = new AutoResetEvent(false);
            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                var nCount = 0;
                var weight = -1.0m;
                iw_parent.n_scale.ReadTime = new DateTime(2000, 1, 1);
                while (nCount < 50)
                {
                    if (signal == null)
                    {
                        break;
                    }

                    weight = iw_parent.n_scale.NetWeight;
                    if (iw_parent.n_scale.status == "正常" &&
                        iw_parent.n_scale.ReadTime >= DateTime.Now.AddMilliseconds(-200))
                    {
                        //清空重量读取时间，避免重复判断
                        iw_parent.n_scale.ReadTime = new DateTime(2000, 1, 1);
                        if (weight >= 0)
                        {
                            break;
                        }
                    }

                    Thread.Sleep(80);
                    nCount++;
                }

                if (signal != null)
                {
                    ls_weight = weight;
                    signal.Set();
                }
            }).Start();

            // Waits at most 5 s for the thread, then closes the event and clears the reference the
            // thread checks before it writes back.
            signal.WaitOne(5000);
            signal.Close();
            signal = null;
            
            // Zero or negative weight, including the loop's −1 start value when no fresh reading
            // arrives, aborts with a scale error.
            if (ls_weight <= 0.0m)
            {
                uf_errornowait("电子称读取失败，请检查！");
                return 0;
            }

            // The weighed amount becomes the new quantity, and the status bar shows it with four
            // decimals.
            ldec_newamou = ls_weight;
            if (iw_parent != null)
            {
                iw_parent?.SetStatusBarInfo(new g.xdic
                {
                    { "status", "重量:" + ls_weight.ToString("0.0000") }
                });
            }
            else
            {
                uf_errornowait("重量:" + ldec_newamou.ToString("0.000"));
            }
        }
        else
        {
            // With no typed value and the scale path not taken, the key does nothing.
            if (iCommand == string.Empty)
            {
                return 0;
            }

            if (!base_function.IsNumber(iCommand))
            {
                uf_errorwait("无效的数量!");
                return 0;
            }

            ldec_newamou = decimal.Parse(iCommand);
            #pragma warning disable CS0252 // 可能无意中对引用类型使用了参照相等。该比较的左侧没有类型转换，因此可能需要修复该比较。
            // Outside stocktaking, zero and negative quantities are rejected here. The range check
            // further down applies in every mode.
            if (ldec_newamou <= 0.0m && iw_parent.SYS.sys_status != "盘点")
            #pragma warning restore CS0252
            {
                uf_errorwait("无效的数量!");
                return 0;
            }

            // && binds tighter than ||, so this covers any 13-character barcode, or an 8-character
            // barcode starting with "69".
            if (ls_barcode.Length == 13 || ls_barcode.Length == 8 && ls_barcode.StartsWith("69"))
            {
                #pragma warning disable CS0252 // 可能无意中对引用类型使用了参照相等。该比较的左侧没有类型转换，因此可能需要修复该比较。
                // Lowering the quantity needs the "CS" permission, except during stocktaking.
                if (ldec_newamou < ldec_oldamou 
                    && !uf_checkpur("CS") 
                    && iw_parent.SYS.sys_status != "盘点")
                #pragma warning restore CS0252
                {
                    uf_errorwait("无数量改小权限!");
                    return 0;
                }

                #pragma warning disable CS0252 // 可能无意中对引用类型使用了参照相等。该比较的左侧没有类型转换，因此可能需要修复该比较。
                // Price-embedded barcode in item-code mode: the first 7 characters match the item
                // code. An item code shorter than 7 characters never matches.
                if (iw_parent.SYS.hjtm_fs == "商品编号" 
                    && ls_code.Length >= 7
                    && ls_barcode.Substring(0, 7) == ls_code.Substring(0, 7))
                #pragma warning restore CS0252
                {
                    li_plu_barcode = 0; //重取条码是不应该是PLU条码了。
                    if (SYS.posetup["sh_amou"] != "YES") 
                    { 
                        uf_errorwait("含价条码不允许修改数量!");
                        return 0; 
                    }
                }
                #pragma warning disable CS0252 // 可能无意中对引用类型使用了参照相等。该比较的左侧没有类型转换，因此可能需要修复该比较。
                else if (iw_parent.SYS.hjtm_fs == "PLU" && base_function.IsNumber(ls_barcode) )
                #pragma warning restore CS0252
                {
                    // In PLU mode, characters 3 to 7 of the barcode form the PLU number. IsNumber
                    // has already ensured digits, so it can be placed unquoted into the sh_tld
                    // lookup.
                    ls_plu = ls_barcode.Substring(2, 5);
                    if (sqlca.Exists($"select 1 from sh_tld where code='{SqlText(ls_code)}' and plu={ls_plu}"))
                    {
                        li_plu_barcode = 0; //重取条码是不应该是PLU条码了。
                        if (SYS.posetup["sh_amou"] != "YES") 
                        { 
                            uf_errorwait("含价条码不允许修改数量!");
                            return 0; 
                        }
                    }
                }
            }
        }
        // Non-weighed items (jjfs not 0) must have whole quantities unless the unit is "米".
        // Example: 1.5 of a piece item is rejected, while 1.5 米 passes.
        if (ldec_newamou != Math.Floor(ldec_newamou) && li_jjfs != 0
            && ls_unit != "米") //不允许小数
        {
            uf_errornowait("该商品数量不允许存在小数!");
            return 0;
        }

        // Accepted range is 0.0001 to 10000 inclusive. Scale and typed quantities both pass
        // through here.
        if (ldec_newamou < 0.0001m || ldec_newamou > 10000m)
        {
            uf_errornowait("商品数量错误!");
            return 0;
        }

        object log = null;
        bool isRebate = false;
        // Quantity promotions (selltype 31–33), or disc_info containing "itemrebate" at a position
        // after the first character, keep the line's unit price and only rescale it. Other lines
        // are recomputed.
        switch (ln_selltype)
        {
            case 31: //数量折扣
            case 32: //数量折让
            case 33: //数量赠送
                isRebate = true;
                break;
            default:
                isRebate = ls_disc_info.IndexOf("itemrebate") > 0;
                break;
        }

        if (isRebate)//修改折扣
        {
            // MySQL evaluates single-table UPDATE assignments left to right, so sell_price uses
            // the new sum_sell and amount. Example: sum_sell 20, amount 2, new quantity 5 →
            // sum_sell 50.00, amount 5, sell_price 10.00.
            ls_sql = string.Format(@"update salesitems set sum_sell=round(sum_sell / amount * {2},2),amount={2},IsPlu=0,sell_price=round(sum_sell / amount,2) where id={0} and line_no={1}", 
                Bill.id, Bill.lastrow, ldec_newamou);
            sqlca.ExecuteTransaction(ls_sql);
            ls_sql = string.Format("select * from salesitems where id={0} and line_no={1}", Bill.id, Bill.lastrow);
            log = sqlca.GetSQLJSon(ls_sql);
            uf_reload_billinfo(Bill.id);
        }
        else //计算
        {
            int li_org_line_no = Bill.lastrow;
            // The non-rebate path recalculates the line through uf_modify_amou. Its result must be
            // a List<g.xdic>, which is shown as the item info.
            log = uf_modify_amou(sqlca, Bill.lastrow, ls_code, ls_barcode, ldec_newamou, decimal.Zero, ldec_price, ldec_old_sumsell, li_plu_barcode, true, "", "amount");
            if (log == null || !(log is List<g.xdic>))
            {
                uf_errorwait("提取收银结果失败!");
                return 0;
            }
            //清除本行后面所有行的PLU条码标志
            ls_sql = $"update salesitems set isplu=0 where id={Bill.id} and line_no>={li_org_line_no};";
            // Clears the PLU flag on this line and every later line.
            sqlca.ExecuteTransaction(ls_sql);
        }

        // Recomputes bill-level promotions into rulecut. The card discount is recalculated only
        // when "刷卡优惠促销" is YES; otherwise skyh is set to 0 below.
        ldec_rulecut = uf_calculate_ms(null);
        if (SYS.posetup["刷卡优惠促销"] == "YES")
        {
            //计算刷卡优惠
            uf_card_discount(null);
            ldec_amount = Bill.skyh;
        }

        Bill.skyh = ldec_amount;
        Bill.rulecut = ldec_rulecut;
        iw_parent?.DisplayItemInfo(log);
        iw_parent?.DisplayTotalInfo(Bill.ExportJson());
        iw_parent?.DisplayBillInfo(Bill.ExportJson());
        //trigger 执行后再取会员信息
        ls_sql = string.Format(@"select salesitems.id,sum(case when commodity.jjfs=0 then 1 else salesitems.amount end) as itemnum,sum(salesitems.amount) as amount from salesitems,commodity
				where salesitems.id={0} and commodity.code=salesitems.code
					group by salesitems.id", Bill.id);
        // Weighed items count as one each and others by quantity. Example: two bottles plus 0.75
        // kg of a weighed item → itemnum 3, amount 2.75.
        toprow = sqlca.GetSQLJSon(ls_sql);
        if (toprow != null && toprow.Count > 0)
            iw_parent?.DisplayVipInfo(toprow[0]);
        try{
            // Errors from the customer line display are ignored, so a missing display does not
            // fail the quantity change.
            iw_parent.n_linedisplay.DisplayText("单价",ldec_price); //显示单价
        }
        catch{}

        return 1;
    }

    /// <summary>
    /// 收款袋
    /// </summary>
    public async Task<int> ue_key_bags()
    {
        string ls_sql = string.Empty;
        string ls_region = string.Empty;
        // The bill's items must pass uf_salesitems_verify first. A failure shows Errmsg.
        int li_rc = uf_salesitems_verify();
        
        if (li_rc != 1)
        {
            uf_errorwait(Errmsg);
            return 0;
        }

        if (Bill.state > 1)
        {
            var ls_staname = uf_get_staname(Bill.state);
            uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
            return 0;
        }
        // Bag items are commodities with an active "收银购物袋设置" row and state "正常". The barcode
        // prefers one starting with "69", and the name gets the price appended for the picker.
        ls_sql = $@"select 
				commodity.code,
				(select barcode from comm_barcode where comm_barcode.code=commodity.code order by case when comm_barcode.barcode like '69%' then 0 else 1 end limit 1) as barcode,
				concat(commodity.name,'(',cast(commodity.price as char),')') as name,
				commodity.unit,
				commodity.price,
				commodity.memprice
			from commodity,pop_info
			where pop_info.bill_type='收银购物袋设置'
				and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
				and commodity.code=pop_info.code
				and commodity.state='正常'";
        var comm_list = sqlca.GetSQLJSon(ls_sql);
        if (comm_list != null && comm_list.Count > 0)
        {
            // The cashier picks a bag from the list, and cancelling returns 0. The chosen code
            // goes through uf_scanBarcode like a scan, and a non-null result counts as success. If
            // no bag items are configured, the verify result is returned.
            var obj = await iw_parent.ShowDialog("Touch.Controls.w_commodity_list", comm_list, false, null, "");
            if (obj == null)
                return 0;
            ls_region = (obj as g.xdic).GetString("code");
            obj = await uf_scanBarcode(sqlca, ls_region);
            li_rc = obj==null?0:1;
        }
        return li_rc;
    }

    /// <summary>
    /// 整单折扣
    /// </summary>
    public int ue_key_billdiscount()
    {
        decimal ldec_rate = 0.00m;
        string ls_sql = string.Empty;
        string ls_busdate = string.Empty;
        // Empty or non-numeric input is ignored without a message.
        if (iCommand == string.Empty)
            return 0;
        if (!base_function.IsNumber(iCommand))
            return 0;
        // Allowed while Bill.state is 2 or lower, one state more than the quantity key allows.
        if(Bill.state > 2)
        {
            var ls_staname = uf_get_staname(Bill.state);
            uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
            return 0;
        }
        ldec_rate = decimal.Parse(iCommand);
        // The rate is a percentage of the total, from 10 up to but excluding 100. Example: 88
        // makes LoadReceiptInfo's pay_sum 88% of the goods total.
        if(ldec_rate < 10 || ldec_rate >= 100)
        {
            uf_errorwait("整单折扣扣率错误！");
            return 0;
        }
        ls_sql = $"update sales set discount = {ldec_rate} where id={Bill.id}";
        try
        {
            sqlca.ExecuteTransaction(ls_sql);
        }
        catch(Exception e)
        {
            uf_errorwait(e.Message);
            return 0;
        }
        // Reloading the bill recomputes pay_sum and pay_total with the new discount.
        uf_reload_billinfo(Bill.id);
        return 1;
    }

    /// <summary>
    /// 整单折让
    /// </summary>
    public int ue_key_billrebate()
    {
        decimal ldec_rate = 0.00m;
        string ls_sql = string.Empty;
        string ls_curtime = string.Empty;
        if (iCommand == string.Empty)
            return 0;
        if (!base_function.IsNumber(iCommand))
            return 0;
        // Blocked only when the state is above 3 and something has been paid. The tender check
        // below catches payments in any state.
        if (Bill.state > 3 && Bill.paid>0)
        {
            var ls_staname = uf_get_staname(Bill.state);
            uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
            return 0;
        }
        // Any tender row with a positive amount means payment has started, so the rebate is
        // refused.
        ls_sql = $"select 1 from salestender where id={Bill.id} and sum_sell>0";
        if (sqlca.Exists(ls_sql))
        {
            uf_errorwait("当前已付款,不允许进行此项操作");
            return 0;
        }
        ldec_rate = decimal.Parse(iCommand);
        // Example: total 100, pay_total 95 → the largest accepted rebate is 95.
        if (ldec_rate  > Bill.total || ldec_rate > Bill.pay_total ) 
        {
            uf_errorwait("折让金额错误！");
            return 0;
        }
        // Rebate plus what is already paid must stay within the smaller of pay_total and total.
        if (ldec_rate + Bill.paid  > Math.Min(Bill.pay_total, Bill.total))
        {
            uf_errorwait("当前已付款,不允许进行此项操作");
            return 0;
        }
        // The new rebate replaces the stored one; it is not added to it.
        ls_sql = $"update sales set rebate = {ldec_rate} where id={Bill.id}";
        try
        {
            sqlca.ExecuteTransaction(ls_sql);
        }
        catch (Exception e)
        {
            uf_errorwait(e.Message);
            return 0;
        }
        uf_reload_billinfo(Bill.id);
        return 1;
    }

    /// <summary>
    /// 重打小票
    /// </summary>
    public async Task<int> ue_key_billrecur()
    {
        long li_id = 0;
        string ls_sql = string.Empty;
        string ls_text = string.Empty;
        string ls_busdate = string.Empty;
        string ls_enddate = string.Empty;
        string ls_receipt = string.Empty;
        string ls_time = "00:00:00";
        string ls_where = string.Empty;
        string ls_sortstr = "ORDER BY SALES.id desc";
        string ls_result = string.Empty;
        string ls_type = "local";
        g.xdic[] toprow = null;

        // ParmInfo carries the receipt row to reprint, and its receipt text is parsed as the sale
        // id.
        ls_text = iCommand;
        var rs = ParmInfo;
        ls_receipt = rs.GetString("receipt");
        li_id = long.Parse(ls_receipt);
        if (rs == null)
            return 0;
        var sales = new List<g.xdic>();
        sales.Add(rs);
        // ls_type is set to "local" above and not changed, so this branch runs every time.
        if (ls_type == "local")
        {
           foreach (var rsale in sales)
            {
                rs = rsale;
                ls_receipt = rs.GetString("receipt");
                li_id = long.Parse(ls_receipt);
                // The items are read on the first pass only. The list holds the single ParmInfo
                // row.
                if (toprow == null || toprow.Count() <= 0)
                {
                    ls_receipt = rs.GetString("receipt");
                    // Items come from sell_waste_bak for this receipt, with voided, deleted and
                    // returned rows excluded, ordered by nd.
                    ls_sql = string.Format($@"select 
							commodity.name,
							commodity.spec,
							commodity.unit,
							commodity.sort,
							commodity.provider,
							sell_waste_bak.* 
						from sell_waste_bak left join commodity on commodity.code=sell_waste_bak.code
						where sell_waste_bak.receipt='{SqlText(ls_receipt)}' 
							and sell_waste_bak.type not in ('作废','删除') 
							and sell_waste_bak.type<>'退货'
							order by sell_waste_bak.nd");
                    toprow = sqlca.GetSQLJSon(ls_sql).ToArray();
                }
                object obj = li_id;
                // For a "remote" receipt, the row itself is printed after gaining salesitems,
                // amount (summed quantity), nums (line count) and salestender (payment and change
                // rows ordered by nd). For other receipts, the numeric id is printed.
                if(rs.GetString("type") == "remote") //处理联机交易小票内容
                {
                    var salesitems = from row in toprow
                        where row.GetString("posid") == rs.GetString("posid") 
                            && row.GetString("receipt") == rs.GetString("receipt") 
                            && (row.GetString("type") == "单品销售" || row.GetString("type") == "更正" || row.GetString("type") == "退货")
                        select row;
                    rs["salesitems"] = salesitems.ToArray();
                    rs["amount"] = salesitems.Sum(row=>row.GetDecimal("amount"));
                    rs["nums"] = salesitems.Count();
                    var salestender = from row in toprow
                        where row.GetString("posid") == rs.GetString("posid")
                            && row.GetString("receipt") == rs.GetString("receipt")
                            && (row.GetString("type") == "付款" || row.GetString("type") == "找钱")
                        orderby row.GetInt32("nd")
                        select row;
                    rs["salestender"] = salestender.ToArray();
                    obj = rs;
                }
                //根据配置的打印机
                switch(SYS.ReprintPrinter)
                {
                    case "凭证打印机":
                        n_printer.uf_printbill(obj,"ALL","重打","凭证打印机",true);
                        break;
                    case "用户选择":
                        break;
                    default:
                        n_printer.uf_printbill(obj,"ALL","重打","收银打印机",true);
                        break;
                }
                try{
                    // The parking QR code is printed only when "打印停车二维码" is YES. The printer
                    // choice is read from iw_parent.SYS.
                    if(SYS.posetup["打印停车二维码"].ToUpper()=="YES")
                    switch(iw_parent.SYS.ReprintPrinter) //根据配置的打印机
                    {
                        case "凭证打印机":
                            iw_parent.n_printer.uf_printplate(obj,"ALL","重打","凭证打印机",true);
                            break;
                        case "用户选择":
                            break;
                        default:
                            iw_parent.n_printer.uf_printplate(obj,"ALL","重打","收银打印机",true);
                            break;
                    }
                }
                catch(Exception){ throw;}
            }
            // After logging, the sales row is looked up for this POS. If none is found, the method
            // returns before any coupon printing.
            uf_operator_log("重打小票","sell_waste_day");
            // 记录该重打记录
            ls_sql = $"select * from sales where id={li_id}"+
                " and posid='"+SqlText(SYS.posid)+"'";
            toprow = sqlca.GetSQLJSon(ls_sql).ToArray();
            if (toprow == null || toprow.Count() <= 0)
                return 1;
            rs = toprow.FirstOrDefault();
            if (rs == null)
                return 1;
        }
        //以防是将微卡券和小票内容放在一起迁移的情况，所以两边都读取。
        if(SYS.posetup["重打小票"] != "重打小票打印微卡券")
            return 1;

        // Coupons come from account_wkq_bak with the same POS and receipt and a busdate from the
        // sale time up to one day later, joined to wkq_type for name and validity dates.
        ls_sql = $@"select
				wkq_type.name,
				wkq_type.startdate,
				wkq_type.enddate,
				account_wkq.busdate as selldate,
				account_wkq.money as card_money,
				account_wkq.* 
				from account_wkq_bak account_wkq,wkq_type
				where 
					account_wkq.busdate>='{rs.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss")}' 
					and account_wkq.busdate<date_add('{rs.GetDateTime("selldate").ToString("yyyy-MM-dd HH:mm:ss")}',interval 1 day) 
					and account_wkq.posid='{SqlText(rs.GetString("posid"))}' 
					and account_wkq.receipt='{SqlText(rs.GetString("receipt"))}'
					and account_wkq.card_type=wkq_type.id";
        toprow = sqlca.GetSQLJSon(ls_sql).ToArray();
        if (toprow == null || toprow.Count() <= 0)
            return 1;
        
        // 微卡券不分凭证机还是收银机
        iw_parent.n_printer.uf_print_json(toprow, Jalmevik.NoName.ApplicationPath +
                                                  @"\PrnStyle\促销送微卡券凭条\促销送微卡券凭条.txt");
        return 1;
    }

    /// <summary>
    /// Forces coupon reprinting for one call and blocks on the async reprint. In finally, the
    /// switch is set to the non-printing value whatever it was before.
    /// </summary>
    public int ue_key_billrecur_withwkq()
    {
        try {
            this.SYS.posetup["重打小票"] = "重打小票打印微卡券";//直接把参数设置成微卡券
            return this.ue_key_billrecur().Result;
        }
        finally{
            this.SYS.posetup["重打小票"] = "重打小票不打印微卡券";//调用结束后把参数再设置回去。
        }
    }

    /// <summary>
    /// Sets the reprint mode to "打印开票二维码", deletes any existing 开票二维码.bmp in the application
    /// folder, then reprints. The mode is reset to an empty string in finally.
    /// </summary>
    public async Task<int> ue_key_billrecur_invoice()
    {
        string ls_file=string.Empty;
        try {
            this.SYS.posetup["重打小票方式"] = "打印开票二维码";//直接把参数设置成打印开票二维码
            ls_file = Jalmevik.NoName.ApplicationPath+@"\开票二维码.bmp";
            if(File.Exists(ls_file))
                File.Delete(ls_file);
            return await this.ue_key_billrecur();
        }
        finally{
            this.SYS.posetup["重打小票方式"] = "";//调用结束后把参数再设置回去。
        }
    }
}
