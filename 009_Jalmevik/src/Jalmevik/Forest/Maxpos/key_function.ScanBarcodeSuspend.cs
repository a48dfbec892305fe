/*
 * Adds one scanned item to the current sale. The scan path resolves the code, checks the bill
 * state, stock and expiry, and parses price-embedded barcodes. It then records the line through
 * uf_modify_amou, starts a background thread that recalculates tiered and card discounts on a
 * second connection, refreshes the customer line display and the parent window, and can print the
 * receipt line by line. The other members open a connection to a payment or service server,
 * restore today's suspended bills and show how many there are, and write a card payment row into
 * salestender while adding it to Bill.paid. All of them share the Bill, SYS, sqlca and iw_parent
 * state of key_function.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalmevik;
using g;

using Jalmevik.Forest.Shared;
using Jalmevik.Forest.Maxpos.PosFormBase;
using Jalmevik.Forest.Maxpos.DataWindowApp1_Data;
using Jalmevik.Forest.Maxpos.DeviceInterface;

namespace Jalmevik.Forest.Maxpos
{
    /// <summary>
    /// 主收银业务类
    /// </summary>
    public partial class key_function
    {
        #region 商品录入
        /// <summary>
        /// 扫描商品条码        
        /// 超市商品扫带价码，App长按商品保留条码窗口，会依收银机销售模式不停读取条码录入，窗口按'取消'按钮
        /// </summary>
        /// <param name="sqlcnn"></param>
        /// <param name="as_info"></param>
        /// <returns></returns>
        public async Task<object> uf_scanBarcode(SQLDbConnection sqlcnn,string as_info, decimal ad_amount = 0m, bool ab_choose = true)
        {
            // The steps run in a fixed order: resolve the item, create or check the bill, verify
            // its lines, move the bill to the item-entry step, check stock, parse the barcode, and
            // only then write the sale line. An early failure shows a message and returns 0 before
            // the bill is changed.
            string ls_code = string.Empty;
            decimal ld_cut_money = 0;

            decimal ld_sum_skyh = 0;

            string ls_name = string.Empty;
            string ls_sql = string.Empty;
            decimal ld_sum_sell = 0;
            decimal ld_amount = 1;
            string ls_depart = string.Empty;
            string ls_spec = string.Empty;
            string ls_unit = string.Empty;
            string ls_nature = string.Empty;
            string ls_bill_type = string.Empty;

            decimal ld_weight = 0;
            decimal ld_stock_amou = 0;
            DateTime ld_validate = DateTime.Today;
            IDataReader dr = null;
            string ls_tmp = string.Empty;
            Errmsg = string.Empty;

            // These per-scan Bill fields are cleared before uf_getitem runs, so values left over
            // from the previous scan cannot carry into this line.
            Bill.barcode = string.Empty;
            Bill.uncode = string.Empty;
            Bill.ab_yh = false;
            //获取并校验商品
            ls_code = await uf_getitem(sqlcnn, as_info, ab_choose);
            // An empty result means the item was not found or failed validation. If Errmsg is
            // still empty, the raw scanned text is shown so the cashier can see what was read.
            if (ls_code == string.Empty) {
                uf_errorwait(Errmsg == string.Empty ? "无效商品资料" + as_info : Errmsg);
                return 0;
            }
            // The literal "cancel" is a sentinel from uf_getitem. It is raised as a
            // WarningException instead of returning 0, so the caller can tell a user cancel apart
            // from an error.
            if (ls_code == "cancel")
            {
                throw new Jalmevik.WarningException("用户取消");
            }
            int li_rc = uf_initial_bill();
            if (li_rc != 1) {
                uf_errorwait("生成票据失败！");
                return 0;
            }

            li_rc = uf_salesitems_verify(sqlcnn);
            if (li_rc != 1) {
                uf_errorwait(Errmsg);
                return 0;
            }

            // Items can only be added while the bill has not moved past the item step. Any later
            // state, such as payment, is refused by name. Otherwise the state is set to items.
            if (Bill.state > (int)gs_step.items) {
                string ls_staname = uf_get_staname(Bill.state);
                uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
                return 0;
            }
            Bill.state = (int)gs_step.items;

            // Stock and expiry are checked only in sales mode, and only when expiry control is on
            // or selling out of stock is disallowed.
            if (SYS.sys_status == "销售") {
                if (SYS.posetup["validate_control"] == "YES" || SYS.posetup["sys_fkcxs"] == "NO") {
                    // When several stock rows exist for this code and organ, the one with the
                    // earliest validity is used, so the expiry warning reflects the oldest batch.
                    // A null validity is replaced by a fixed early date.
                    ls_sql = string.Format(@"select shop_stock.amount,ifnull(shop_stock.validate,'2000-01-01') as validate,commodity.nature from shop_stock,commodity 
							where commodity.code='{1}' and shop_stock.code='{1}' and shop_stock.organ='{0}' and shop_stock.code=commodity.code order by shop_stock.validate asc limit 1", SYS.Organ, ls_code.Replace("\\", "\\\\").Replace("'", "\\'"));
                    List<xdic> ls_ret = sqlcnn.GetSQLJSon(ls_sql);
                    if (ls_ret.Count > 0) {
                        ld_stock_amou = ls_ret[0].GetDecimal("amount");
                        ld_validate = ls_ret[0].GetDateTime("validate");
                        ls_nature = ls_ret[0].GetString("nature");

                    } else {
                        // With no stock row, stock counts as zero and the validity is set far in
                        // the future, so no expiry warning can fire. The nature is still read from
                        // commodity so the stock rule can apply.
                        ld_stock_amou = 0;
                        ld_validate = new DateTime(2099, 12, 31);
                        List<xdic> ls_com = sqlcnn.GetSQLJSon("select nature from commodity where code=?", ls_code);
                        if (ls_com.Count > 0) ls_nature = ls_com[0].GetString("nature");
                    }
                    // Only these two natures are checked. Zero or negative stock blocks the sale
                    // unless the code is a price-embedded barcode.
                    if (ls_nature == "单品" || ls_nature == "散货") {
                        if (SYS.posetup["sys_fkcxs"] == "NO" && ld_stock_amou <= 0 && !IsHjtm) {
                            uf_errorwait("商品库存为:" + ld_stock_amou.ToString("0.00") + ",不允许进行本项操作!");
                            return 0;
                        }
                        //检查过期情况
                        if (SYS.posetup["validate_control"] == "YES" && ld_validate < DateTime.Today && ld_validate > new DateTime(2015, 1, 1)) {
                            uf_errorwait("该商品存在过期情况，请检查商品保质期!");
                        }
                    }
                }
            }

            if (IsHjtm) {				//含价条码处理
                // A price-embedded barcode must be all digits and either 13 or 18 characters long.
                // Both checks run before any Substring call, so the fixed offsets below cannot go
                // out of range.
                if (as_info.Length != 13 && as_info.Length != 18) {
                    uf_errorwait("无效的含价条码格式");
                    return 0;
                }
                if (! as_info.IsNumber()) {
                    uf_errorwait("无效的含价条码格式");
                    return 0;
                }

                switch (SYS.sys_hjtm) {
                    case "AMOU":        //金额码
                        ld_sum_sell = 0;
                        if (Bill.jjfs == (int)gs_saletype.limit) {
                            // Digits 7 to 11 hold a quantity in thousandths. For example, "01500"
                            // gives 1.5. In limit sale mode this is rounded to a whole number. A
                            // result of 0 or less falls back to 1. IsHjtm is cleared so the line
                            // is not treated as a priced code afterwards.
                            ld_amount = Math.Round(decimal.Parse(as_info.Substring(7, 5)) / 1000m, 0);
                        } else {
                            ld_amount = decimal.Parse(as_info.Substring(7, 5)) / 1000m;
                        }
                        if (ld_amount <= 0) ld_amount = 1;
                        IsHjtm = false;			//非普通含价条码
                        break;
                    case "JEAMOU":              //金额码,优化，不找数量
                         // Digits 7 to 11 hold the amount in cents, so "01234" gives 12.34 and the
                         // quantity stays 0 for uf_modify_amou to work out. An 18-digit code also
                         // carries the quantity in thousandths at 12 to 16, so "00500" gives 0.5.
                         ld_sum_sell = decimal.Parse(as_info.Substring(7, 5)) * 0.01m;
                        ld_amount = 0;
                        if (as_info.Length == 18) { //有数量含价码
                            ld_amount = decimal.Parse(as_info.Substring(12, 5)) * 0.001m;
                            if (Bill.jjfs == (int)gs_saletype.limit) {
                                // In limit mode with JJFS_TYPE1 set to 1, the five quantity digits
                                // are taken whole, so "00500" becomes 500 instead of 0.5. In
                                // either case the value is then rounded to an integer.
                                bool NoWeightCut = SYS.posetup["JJFS_TYPE1"] == "1";   //限额售货模式忽略小数点后部分(秤称重量) 
                                if (NoWeightCut) ld_amount = decimal.Parse(as_info.Substring(12, 5));
                                ld_amount = Math.Round(ld_amount, 0);

                            }
                            if (ld_amount <= 0) ld_amount = 1;
                            IsHjtm = true;			//普通含价条码
                        }
                        break;
                    case "NO":     //不处理含价条码0级含价码
                        break;
                    default:        //其它按商品小数位数
                        // Other modes read digits 7 to 11 as the price, scaled by a tenth or a
                        // hundredth according to hjtm_prec. For example, "01234" gives 123.4 or
                        // 12.34. The quantity stays 0.
                        ld_sum_sell= Math.Round(decimal.Parse(as_info.Substring(7, 5)) * (SYS.hjtm_prec == 1 ? 0.1m : 0.01m),2);
                        ld_amount = 0;
                        break;
                }
            } else {
                ld_sum_sell = 0;
                // An ordinary barcode sells the quantity passed by the caller, or 1 when none
                // above zero is given, with no preset amount.
                ld_amount = ad_amount > 0 ? ad_amount : 1;
            }

            // Quantities or amounts above six digits are rejected as a bad read before anything is
            // written.
            if (ld_amount > 999999 || ld_sum_sell > 999999)
            {
                uf_errorwait("商品资料读取失败!");
                return 0;
            }

            object or = null;
            try {
                // For an 18-digit discount barcode, a self-discount promotion for this item must
                // be active today and within its time window. The last five digits are the
                // requested discount. It is refused if it is below the promotion's agio, and also
                // refused if no promotion row exists.
                if(IsHjtm && SYS.sys_hjtm != "NO" && SYS.sys_hjtm != "AMOU" &&  SYS.sys_hjtm != "JEAMOU" &&  as_info.Length == 18 && SYS.sys_hjtm != "LONG") {  //含价折扣码销售
                    ls_sql = string.Format(@"select agio * 1.000 as agio from pop_info where pop_info.code='{0}' 
						and pop_info.bill_type='商品自主打折促销'
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.starttime<=date_format(now(),'%H:%i')
						and pop_info.endtime>=date_format(now(),'%H:%i')", ls_code.Replace("\\", "\\\\").Replace("'", "\\'"));
                    dr = sqlca.GetTableReader(ls_sql);
                    if(dr.Read()) {
                        decimal ld_newagio = decimal.Parse(as_info.right(5));
                        // A null agio becomes -1, so any requested discount passes the comparison.
                        decimal ld_agio = dr.IsDBNull(0) ? -1: dr.GetDecimal(0);
                        if(ld_agio >ld_newagio) {
                            uf_errorwait("折扣码超出允许折扣范围!");
                            return 0;
                        }
                    } else {
                        uf_errorwait("该商品不允行使用折扣码进行销售!");
                        return 0;
                    }
                }
                Console.WriteLine("s:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                // uf_modify_amou writes the sale line and returns the bill's lines as a list. The
                // last entry is taken as the line just added. Any other return type ends the scan
                // with 0.
                or = uf_modify_amou(sqlcnn, 0, ls_code, Bill.barcode, ld_amount, ld_weight, 0, ld_sum_sell, (IsHjtm) ? 1 : 0, true ,"","");
                if(or == null || !(or is List<xdic>)) {
                    uf_errorwait("提取收银结果失败!");
                    return 0;
                }
                Console.WriteLine("e:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                List<xdic> dws = or as List<xdic>;
                xdic dic = dws[dws.Count - 1];
                if(IsHjtm && SYS.sys_hjtm != "NO" && SYS.sys_hjtm != "AMOU" &&  SYS.sys_hjtm != "JEAMOU" &&  as_info.Length == 18) {  //含价折扣码销售
                    if(SYS.sys_hjtm != "LONG") {
                        // The discount is applied through ue_key_itemdiscount, which reads
                        // iCommand. On success the line's sum_sell is re-read from salesitems for
                        // Bill.lastrow, and the last two barcode digits are shown as its agio.
                        iCommand = as_info.right(5);
                         li_rc= ue_key_itemdiscount();
                        if(li_rc == 1) {
                            dic["sum_sell"] = sqlca.GetDecimal("select sum_sell from salesitems where id={0} && line_no={1}", Bill.id, Bill.lastrow);
                            dic["agio"] = as_info.right(2);
                        }
                    }
                }
                ls_name = dic.GetItem("name");
                ld_sum_sell = dic.GetDecimal("sum_sell");
                ls_spec = dic.GetItem("spec");


                // Tiered and card discounts run on a background thread so the scan returns
                // quickly. The thread uses its own cloned connection sqlth, created the first time
                // and then reused. The lock serializes runs from quick repeated scans. Its errors
                // are only logged.
                Thread thUpdate = new Thread(() => {
                    try {
                        if(sqlth == null) {
                            sqlth = sqlca.Clone() as SQLDbConnection;
                            sqlth.Open();
                        }
                        lock(sqlth) {
                            ld_cut_money = uf_calculate_ms(sqlth);				//计算日阶梯优惠
                            Bill.rulecut = ld_cut_money;
                            if(SYS.posetup["刷卡优惠促销"] == "YES") {
                                List<xdic>  ldsSpec = uf_card_discount(sqlth);
                                ld_sum_skyh = ldsSpec.Sum(row => row.GetDecimal("sum_sell") - row.GetDecimal("skje"));
                                // Adding 0.001 before rounding to one decimal lifts a value that
                                // sits just below a rounding boundary. For example, 0.26 becomes
                                // 0.3 and 0.24 becomes 0.2.
                                ld_sum_skyh = Math.Round(ld_sum_skyh + 0.001m, 1);      //四舍五入，优惠金额超过十分钱才抹零
                                Bill.skyh = ld_sum_skyh;
                            }
                            // The bill and total panels are refreshed from the thread only when a
                            // discount was found. Display errors there are swallowed so they
                            // cannot stop the thread.
                            if(ld_cut_money != 0 || ld_sum_skyh != 0) {
                                try {
                                    iw_parent?.DisplayBillInfo(Bill.ExportJson(), "");
                                    iw_parent?.DisplayTotalInfo(Bill.ExportJson(), "");
									} catch {
                                }
                            }
                        }
                    } catch(Exception ex) {
                        xerr.save_exception(ex);
                        Console.WriteLine(ex.Message);
                    }
                });
                thUpdate.IsBackground = true;
                thUpdate.Start();	//含会员优惠，促销

                if (this.iw_parent?.n_linedisplay != null) { //此为小屏显示。
                    this.iw_parent.n_linedisplay.CurrentName = ls_name;
                    this.iw_parent.n_linedisplay.Pay_Total = Bill.pay_total;
                }
                try {
                    if (iw_parent.SYS.posetup["linedisplay_mode"] == "总计" || iw_parent.SYS.posetup["linedisplay_mode"] == "应收") {
                        // In total or receivable mode, once there are more than four lines, the
                        // unit price is shown instead of the total during seconds divisible by
                        // five. This alternates the two on the display.
                        if (Bill.lastrow > 4 && DateTime.Now.Second % 5 == 0) {
                            iw_parent?.n_linedisplay?.DisplayText("单价", ld_sum_sell);
                        } else {
                            if (iw_parent.SYS.posetup["linedisplay_mode"] == "应收") {
                                iw_parent?.n_linedisplay?.DisplayText("总计", Bill.pay_sum);
                            } else {
                                iw_parent?.n_linedisplay?.DisplayText("总计", Bill.pay_total);
                            }
                        }
                    } else {
                        iw_parent?.n_linedisplay?.DisplayText("单价", ld_sum_sell);
                    }
                } catch {
                }
                // The bill is exported once and the same snapshot goes to the total, bill and
                // member panels. A display error is logged and shown without a wait, and it does
                // not undo the sale.
                xdic rs = Bill.ExportJson();
                try {
                    iw_parent?.DisplayItemInfo(or, "", 0);
                    iw_parent?.DisplayTotalInfo(rs, "");
                    iw_parent?.DisplayBillInfo(rs, "");
                    iw_parent?.DisplayVipInfo(rs, "");
                } catch(Exception ex) {
                    xerr.save_exception(ex);
                    uf_errornowait(ex.Message);
                }

                //超额单申报优惠
                if (SYS.posetup["商品超额促销单"] == "YES") {        //是否开启商品超额单
                                                                // With excess-purchase promotions enabled, this
                                                                // groups the bill's lines per code against active
                                                                // promotions whose threshold the bill total meets,
                                                                // filtered by member type. It computes the quantity
                                                                // still eligible under maxamou_buy, which is treated
                                                                // as unlimited when 0 or below, and the discounted
                                                                // target amount.
                                                                ls_sql = string.Format(@"select salesitems.id,
							salesitems.code,
							max(salesitems.barcode) as barcode,
							commodity.name,
							sum(salesitems.amount) as amount,
							sum(case when salesitems.selltype in (26,27) then salesitems.amount else 0 end) as amou_yh,
							sum(salesitems.sum_sell) as sum_sell,
							pop_info.spec_price,
							pop_info.agio,
							pop_info.maxamou_buy,
							(case when sum(salesitems.amount)<=(case when ifnull(pop_info.maxamou_buy,0)<=0 then 99999 else pop_info.maxamou_buy end) then sum(salesitems.amount) else pop_info.maxamou_buy end)  - sum(case when salesitems.selltype in (26,27) then salesitems.amount else 0 end) as amou_bcyh,
							-- 以下两列,在数据窗口中用计算列实现
							((case when ifnull(pop_info.maxamou_buy,0)<=0 then 99999 else pop_info.maxamou_buy end) - sum(case when salesitems.selltype in (26,27) then salesitems.amount else 0 end)) * (sum(salesitems.sum_sell) / sum(salesitems.amount) - pop_info.spec_price) as sum_yhje,
							sum(salesitems.sum_sell) - ((case when sum(salesitems.amount)<=(case when ifnull(pop_info.maxamou_buy,0)<=0 then 99999 else pop_info.maxamou_buy end) then sum(salesitems.amount) else pop_info.maxamou_buy end) - sum(case when salesitems.selltype in (26,27) then salesitems.amount else 0 end)) * (sum(salesitems.sum_sell) / sum(salesitems.amount) - pop_info.spec_price) as sum_target
						from salesitems,pop_info,commodity
						where salesitems.id={0}
							and commodity.code=salesitems.code
							and pop_info.code=salesitems.code
							and pop_info.enddate>=date_format(now(),'%Y-%m-%d') 
							and pop_info.startdate<=date_format(now(),'%Y-%m-%d') 
							and pop_info.enddate>=pop_info.startdate
							and pop_info.bill_type='商品超额促销单'
							and {1} >=pop_info.sum_sell
							and (pop_info.vip_type='' or (pop_info.vip_type like '%{2}%' and '{2}'<>'') or pop_info.vip_type='{2}')
						group by 
							salesitems.id,
							salesitems.code,
							commodity.name,
							pop_info.spec_price,
							pop_info.agio,
							pop_info.maxamou_buy,
							pop_info.sum_sell
						having (case when sum(salesitems.amount)<=(case when ifnull(pop_info.maxamou_buy,0)<=0 then 99999 else pop_info.maxamou_buy end) then sum(salesitems.amount) else (case when ifnull(pop_info.maxamou_buy,0)<=0 then 99999 else pop_info.maxamou_buy end) end) - sum(case when salesitems.selltype in (26,27) then salesitems.amount else 0 end) >0
							and {1} - sum(salesitems.sum_sell) >= pop_info.sum_sell", Bill.id, Bill.pay_total, (Bill.vip_type ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'"));
                                                        List<xdic>  SpExRs= sqlca.GetSQLJSon(ls_sql);
                }

                //显示当前录入商品
                iw_parent?.DiaplayCurrentInfo(dws[0], "");

                if (iw_parent != null && iw_parent.SYS.posetup["realtimeprint"] == "在线打印") {        //实时小票打印
                    if (Bill.lastrow == 1) {
                        ls_tmp = iw_parent.n_printer.uf_print_header(Bill.id);
                    }
                    if (Bill.lastrow >= 2) {
                        ls_tmp += ((Bill.lastrow == 2) ? "\r\n" : string.Empty);       //增加空行
                        ls_tmp += iw_parent.n_printer.uf_print_detail(Bill.id, Bill.lastrow - 1, "在线打印", "");
                    }
                    if (ls_tmp != string.Empty) iw_parent.n_printer.uf_print_text(ls_tmp);
                }
            } catch (Exception ex) {
                xerr.save_exception(ex);
                uf_errorwait(ex.Message);
                return 0;
            } finally {
                if(dr != null && ! dr.IsClosed) dr.Close();
            }
            return or;
        }
        #endregion

        #region 服务器连接处理,切换服务
        /// <summary>
        /// The iniSec argument is not used. Host and port always come from the POS setup and are
        /// passed to the two-argument overload.
        /// </summary>
        public BaseConnection uf_server_connect(string iniSec)
        {
            string ls_ServerHost = string.Empty;
            string ls_ServerPort = string.Empty;
            string ini_filename = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";
            ls_ServerHost = SYS.posetup["server_name"];
            ls_ServerPort = SYS.posetup["server_port"];
            return uf_server_connect(ls_ServerHost, ls_ServerPort);        //连接支付服务器
        }
        public BaseConnection uf_server_connect(string ServerHost, string ServerPort)
        {
            BaseConnection server_sock = null;
            string idHost = ServerHost;
            string idPort = string.Empty;
            string ini_filename = NoName.ApplicationPath + "\\" + NoName.ModuleFileName + ".ini";

            // The host "ServerConfig" marks a request by payment channel name. The port argument
            // then names the channel, not a port number.
            if (ServerHost== "ServerConfig")
            {
                switch (ServerPort) {
                    case "支付宝"://微信，支付宝。
                    case "微支付":
                    case "微信":
                    case "翼支付":
                    case "邮政支付":
                    case "QQ钱包":
                    case "数币":
                    case "数字货币":
                    case "银联云闪付":
                        // A direct connection is used when configured, or when the PumaService is
                        // off. It is authenticated with the setup table and the system token, and
                        // nothing is opened here.
                        if (SYS.ConnectionType == "DirectConnection" || SYS.posetup["PumaService"] == "NO") {    //网关方式调用,直接连接
                            server_sock = new DirectConnection();
                            server_sock.corpid = SYS.corpid;
                            server_sock.organ = SYS.Organ;
                            server_sock.sAuthen(new List<object>() { SYS.posetup, SYS.sys_token.ToList<object>() });
                            
                            // When the PumaService is enabled, a background thread tries to open a
                            // Tero connection with the original arguments. On success it switches
                            // ConnectionType, so the next call takes the Tero branch below.
                            // Failure is ignored.
                            if(SYS.posetup["PumaService"] != "NO") {
                                Thread thPuma = new Thread(() => {
                                    try {
                                        TeroConnection puma_sock = new TeroConnection();
                                        puma_sock.Server = ServerHost;
                                        puma_sock.Port = ServerPort;
                                        puma_sock.Open();
                                        SYS.ConnectionType = "TeroConnection";
                                    } catch {     //连接TERO服务失败，不用管
                                    }
                                });
                                thPuma.IsBackground = true;
                                thPuma.Start();
                                }
                        } else {
                            ServerHost = SYS.posetup["server_name"];
                            ServerPort = SYS.posetup["server_port"];
                            // A configured host in the form "host:port" is split only when the
                            // part after the colon is numeric. Otherwise server_port is kept.
                            if (ServerHost.IndexOf(":") > 0) {
                                string[] vHost = ServerHost.Split(':');
                                if (vHost[1].IsNumber()) {
                                    ServerHost = vHost[0];
                                    ServerPort = vHost[1];
                                }
                            }

                            server_sock = new TeroConnection();
                            server_sock.Server = ServerHost;
                            server_sock.Port = ServerPort;
                            try {
                                // If opening fails, ConnectionType is set to a value other than
                                // "DirectConnection" and the exception is rethrown to the caller.
                                server_sock.Open();
                            } catch(Exception) {
                                SYS.ConnectionType = "DirectConnection待开发";
                                throw;
                            }
                        }
                        break;
                    default:
                        // Any other channel name only replaces host and port with the setup
                        // values. The connection itself is made below.
                        ServerHost = SYS.posetup["server_name"];		//界面设置覆盖INI中配置
                        ServerPort = SYS.posetup["server_port"];
						if (ServerHost.IndexOf(":") > 0) {
							string[] vHost = ServerHost.Split(':');
							if (vHost[1].IsNumber()) {
								ServerHost = vHost[0];
								ServerPort = vHost[1];
							}
						}
						break;
                }
            } 
            // When no connection was created yet, a non-numeric port returns null instead of
            // throwing. Otherwise a Tero connection is opened here, and its exceptions go to the
            // caller.
            if(server_sock == null) {
                if(!ServerPort.IsNumber())
                    return null;
                else {
                    server_sock = new TeroConnection();
                    server_sock.Server = ServerHost;
                    server_sock.Port = ServerPort;
                    server_sock.Open();
                }
            }
            return server_sock;
        }
        #endregion

        #region 分币分类
        /// <summary>
        /// Both overloads do no work and always return 1. The parameterless one uses sqlca.
        /// </summary>
        public int uf_setCents() {
            return uf_setCents(sqlca);
        }
        public int uf_setCents(SQLDbConnection sqlcnn)
        {
            return 1;
        }
        #endregion


        #region 挂单显示
        public int uf_show_suspend() {
            string ls_sql = string.Empty;
            int ll_rc = 0;
            // Today's suspended bills found only in sales_bak are copied back into sales, so the
            // suspended count survives the backup. Bills already present in sales are left alone.
            ls_sql = "replace into sales\r\n\t\t\t\tselect * from sales_bak where selldate>=date_format(now(),'%Y-%m-%d') and suspend=1\r\n\t\t\t\t\tand not exists(select 1 from sales where sales.id=sales_bak.id);";
            sqlca.ExecuteTransaction(ls_sql);
            ls_sql = "select count(*) as rowx from sales where suspend=1";
            ll_rc = sqlca.GetInt32(ls_sql);
            // The count and a label go to the member panel when there are suspended bills.
            // Otherwise the label is cleared. The count is returned.
            if(ll_rc > 0) {
                iw_parent?.DisplayVipInfo(new xdic("t_suspend", ll_rc <= 0 ? "" : ll_rc.ToString(),"suspend", ll_rc), "");
            } else {
                iw_parent?.DisplayVipInfo("t_suspend", "");
            }
            return ll_rc;
        }
        #endregion


        #region 口岸支付服务 国际支付宝
        /// <summary>
        /// 口岸支付服务 国际支付宝
        /// </summary>
        /// <param name="dic"></param>
        /// <returns></returns>
        public virtual object uf_SServicePosBankmisPay(SQLDbConnection sqlcnn,xdic dic) {
            string ls_sql = string.Empty;
            int ll_row = 0;
            string ls_face = "信用卡";
            string ls_receipt = string.Empty;
            string ls_card_id = string.Empty;
            string ls_card_no = string.Empty;
            string ls_card_type= string.Empty;
            decimal ld_sum_sell = 0;

            // The payment amount is copied into sum_sell on the caller's dictionary before
            // validation, so the caller sees it even when an exception follows.
            dic["sum_sell"] = dic["cur_pay"];
            ls_receipt = dic.GetItem("receipt");
            ld_sum_sell = dic.GetDecimal("cur_pay");
            // The amount must be above zero and the receipt must be numeric, since it is placed
            // unquoted into the SQL as the bill id.
            if (ld_sum_sell <= 0) throw new Jalmevik.ServerWarningException("无效的付款金额!");
            if (string.IsNullOrEmpty(ls_receipt) || !ls_receipt.IsNumber()) throw new Jalmevik.ServerWarningException("无效的单据号!");
            // The new tender row takes the next line number after the highest one already stored
            // for this receipt.
            ls_sql = string.Format("select max(line_no) from salestender where id={0};", ls_receipt);
            ll_row= sqlcnn.GetInt32(ls_sql);
            ll_row++;			//取当前销售的付款行索引
            // The row is stored as a credit card payment with a zero sum_price. The organ and
            // card_money come from the setup and the dictionary.
            ls_sql = string.Format(@"insert into salestender(id,line_no,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values({0},{1},'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});", ls_receipt, ll_row, ls_face, ld_sum_sell, 0, "", ls_card_id, ls_card_no, dic.GetDecimal("card_money"), SYS.Organ, ls_card_type, 0);
            // A failed insert rethrows the connection's stored exception. Bill.paid is increased
            // only after the row is written, and the method returns null.
            if(! sqlcnn.ExecuteSQLTransaction(ls_sql)) throw sqlcnn.ex;		//新增当前这笔付款
            Bill.paid += ld_sum_sell;
            return null;
        }
        #endregion
    }
}
