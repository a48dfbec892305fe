/*
 * Handles several till operations on the current bill. The main one scans a code into the bill: it
 * resolves the item, checks stock and expiry, and decodes a barcode that carries a price, quantity
 * or discount. It then adds the line, recomputes promotions on a background thread, updates the
 * screens and customer display, and prints the receipt as it goes. Other methods open a connection
 * to the payment server, bring back suspended bills and record a bank-card tender. They all work
 * on the shared Bill and SYS state and report to iw_parent when it is present.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalmevik.Forest.Maxpos
{
    public partial class key_function
    {
        /// <summary>
        /// Returns the List&lt;g.xdic&gt; produced by uf_modify_amou on success, or 0 after showing
        /// a message when any check fails. A user cancel in uf_getitem is raised as
        /// WarningException instead. The steps must run in order: resolve the code, make sure a
        /// bill exists, verify its lines, then check the bill state, because each later step relies
        /// on Bill being set up.
        /// </summary>
        public async Task<object> uf_scanBarcode(SQLDbConnection sqlcnn, string as_info, decimal ad_amount = 0, bool ab_choose = true)
        {
            decimal ld_cut_money, ld_sum_sell;
            string ls_code = string.Empty, ls_name = string.Empty, ls_sql = string.Empty;
            decimal ld_sum_sell2;
            ld_sum_sell2 = 0;
            decimal ld_amount = 1;
            string ls_depart = string.Empty, ls_spec = string.Empty, ls_unit = string.Empty, ls_nature = string.Empty, ls_bill_type = string.Empty;
            ld_sum_sell = 0;
            IDataReader dr = null;
            string ls_tmp = string.Empty;
            ld_cut_money = 0;
            decimal ld_weight;
            ld_weight = 0;
            decimal ld_stock_amou;
            ld_stock_amou = 0;
            DateTime ld_validate = DateTime.Today;
            // Errmsg is cleared here so that any text left in it afterwards must have come from
            // uf_getitem or the verify step.
            this.Errmsg = string.Empty;
            Bill.barcode = string.Empty;
            Bill.uncode = String.Empty;
            Bill.sflag = 1;
            Bill.ab_yh = false;
            // uf_getitem signals "not found" with an empty string and a user abort with the
            // literal "cancel". Any other value is the commodity code.
            ls_code = await uf_getitem(sqlcnn, as_info, ab_choose);

            if (ls_code == string.Empty)
            {
                // Uses uf_getitem's own error text when it set one, and otherwise a generic
                // invalid-item message with the scanned input appended.
                uf_errorwait(Errmsg == string.Empty ? "无效商品资料" + as_info : Errmsg);
                return 0;
            }
            else if (ls_code == "cancel")
            {
                throw new WarningException("用户取消");
            }
            int li_rc = uf_initial_bill();
            if (li_rc != 1)
            {
                uf_errorwait("生成票据失败！");
                return 0;
            }
            li_rc = uf_salesitems_verify(sqlcnn);
            if (li_rc != 1)
            {
                uf_errorwait(Errmsg);
                return 0;
            }
            // A bill state above 1 is a mode named by uf_get_staname, and scanning is refused in
            // it. Otherwise the bill is put into state 1.
            if (Bill.state > 1)
            {
                string ls_staname = uf_get_staname(Bill.state);
                uf_errorwait("当前处于" + ls_staname + "状态,不允许进行此项操作");
                return 0;
            }
            Bill.state = 1;
            List<g.xdic> li;
            // The stock and expiry checks run only in sales mode, and only when expiry control is
            // on, selling without stock is off, or Bill.sflag is 0.
            if (SYS.sys_status == "销售" && ((SYS.posetup["validate_control"] == "YES") || (SYS.posetup["sys_fkcxs"] == "NO") || Bill.sflag == 0))
            {
                // Takes the shop_stock row with the earliest validity date. A missing date is
                // replaced by a fixed early date so the expiry test below treats it as not
                // expired.
                ls_sql = string.Format(@"select shop_stock.amount,ifnull(shop_stock.validate,'2000-01-01') as validate,commodity.nature from shop_stock,commodity 
						where commodity.code='{1}' and shop_stock.code='{1}' and shop_stock.organ='{0}' and shop_stock.code=commodity.code order by shop_stock.validate asc limit 1", SYS.Organ, MySqlConnector.MySqlHelper.EscapeString(ls_code));
                li = sqlcnn.GetSQLJSon(ls_sql);
                if (li.Count > 0)
                {
                    ld_stock_amou = li[0].GetDecimal("amount");
                    ld_validate = li[0].GetDateTime("validate");
                    ls_nature = li[0].GetString("nature");
                }
                else
                {
                    // With no stock row the item counts as having zero stock and an expiry far in
                    // the future, so only the stock rule can reject it. The nature is read
                    // straight from commodity.
                    ld_stock_amou = 0;
                    ld_validate = new DateTime(2099, 12, 31);
                    ls_nature = sqlcnn.GetString("select nature from commodity where code=?", ls_code);
                }
                // Only single items and bulk goods are stock-checked. Other natures skip both the
                // stock and the expiry test.
                if (ls_nature == "单品" || ls_nature == "散货")
                {
                    // Zero or negative stock blocks the sale when selling without stock is
                    // disallowed or sflag is 0. A price-embedded barcode (IsHjtm) is exempt.
                    if ((SYS.posetup["sys_fkcxs"] == "NO" || Bill.sflag == 0) && (ld_stock_amou <= 0) && !IsHjtm)
                    {
                        uf_errorwait("商品库存为:" + ld_stock_amou.ToString("0.00") + ",不允许进行本项操作!");
                        return 0;
                    }
                    else
                    {
                        if (SYS.posetup["validate_control"] == "YES")
                        {
                            // An expired item only produces a message. No return follows, so the
                            // scan goes on.
                            if (ld_validate < DateTime.Today && ld_validate > new DateTime(2015, 1, 1))
                                uf_errorwait("该商品存在过期情况，请检查商品保质期!");
                        }
                    }
                }
            }

            if (IsHjtm)     // 处理含价条码
            {
                // A price-embedded barcode must be exactly 13 or 18 characters, all digits. The
                // Substring calls below rely on this length.
                if (as_info.Length != 13 && as_info.Length != 18)
                {
                    uf_errorwait("无效的含价条码格式");
                    return 0;
                }
                if (!g.xapi.IsNumber(as_info))
                {
                    uf_errorwait("无效的含价条码格式");
                    return 0;
                }

                switch (SYS.sys_hjtm)
                {
                    // Characters 7 to 11 hold the quantity in thousandths. For example "02500"
                    // gives 2.5; when jjfs is 1 this is rounded to a whole number, and
                    // Math.Round's default to-even rule gives 2. A result of zero or less becomes
                    // 1. IsHjtm is then cleared so the line is added as a plain quantity.
                    case "AMOU":// 数量
                        ld_cut_money = ld_sum_sell2 = 0;
                        if (Bill.jjfs == 1)
                            ld_amount = Math.Round(decimal.Parse(as_info.Substring(7, 5)) / 1000m, 0);
                        else
                            ld_amount = decimal.Parse(as_info.Substring(7, 5)) / 1000m;
                        if (ld_amount <= 0) ld_amount = 1;
                        IsHjtm = false;
                        break;
                    // Characters 7 to 11 hold the amount in cents, so "01250" gives 12.50. A
                    // 13-digit code stops here with quantity 0. An 18-digit code also reads
                    // characters 12 to 16 as the quantity.
                    case "JEAMOU":// 金额+数量
                        ld_sum_sell2 = decimal.Parse(as_info.Substring(7, 5)) * 0.01m;
                        ld_amount = 0;
                        if (as_info.Length != 18)
                            break;
                        // When jjfs is 1, a raw value of 1000 or more is taken as thousandths:
                        // "03000" becomes 3.000 and then rounds to 3. A raw value below 1000, such
                        // as "00003", is taken as the count itself. Otherwise the value is always
                        // thousandths.
                        if (Bill.jjfs == 1)
                        {
                            ld_amount = decimal.Parse(as_info.Substring(12, 5));
                            if (ld_amount >= 1000)
                                ld_amount *= 0.001m;
                        }
                        else
                            ld_amount = decimal.Parse(as_info.Substring(12, 5)) * 0.001m;
                        if (Bill.jjfs == 1)
                            ld_amount = Math.Round(ld_amount, 0);
                        if (ld_amount <= 0)
                            ld_amount = 1;
                        IsHjtm = true;
                        break;
                    case "NO":
                        break;
                    default:
                        // Any other mode reads characters 7 to 11 as an amount. With hjtm_prec of
                        // 1 the unit is 0.1, otherwise 0.01, so "01234" gives 123.4 or 12.34. The
                        // quantity is left at 0.
                        int intPrec = SYS.hjtm_prec;
                        decimal dxx;
                        decimal dxw = decimal.Parse(as_info.Substring(7, 5));
                        if (intPrec == 1)
                        {
                            dxx = 0.1m;
                        }
                        else
                            dxx = 0.01m;
                        ld_sum_sell2 = Math.Round((dxw * dxx), 2);
                        ld_amount = 0;
                        break;
                }
            }
            else
            {
                ld_sum_sell2 = 0;
                // For an ordinary scan the caller's amount is used when it is positive, and
                // otherwise one unit.
                ld_amount = ad_amount > 0 ? ad_amount : 1;
            }
            // Decoded or passed values above 999999 are refused before any line is written.
            if (ld_amount > 999999 || ld_sum_sell2 > 999999)
            {
                uf_errorwait("商品资料读取失败!");
                return 0;
            }
            IDataReader drx;
            try
            {
                // An 18-digit code in a discount-code mode (anything except NO, AMOU, JEAMOU and
                // LONG) must match a self-discount promotion for this item that is active at
                // today's date and the current time.
                if (IsHjtm && as_info.Length == 18 && SYS.sys_hjtm != "NO" && SYS.sys_hjtm != "AMOU" && SYS.sys_hjtm != "JEAMOU" && SYS.sys_hjtm != "LONG")
                {
                    ls_sql = string.Format(@"select agio * 1.000 as agio from pop_info where pop_info.code='{0}' 
						and pop_info.bill_type='商品自主打折促销'
						and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
						and pop_info.enddate>=date_format(now(),'%Y-%m-%d') and pop_info.starttime<=date_format(now(),'%H:%i')
						and pop_info.endtime>=date_format(now(),'%H:%i')", MySqlConnector.MySqlHelper.EscapeString(ls_code));
                    using (drx = sqlcnn.GetTableReader(ls_sql))
                    {
                        if (drx.Read())
                        {
                            // The last five digits are the requested discount. It is rejected when
                            // the promotion's allowed agio is larger; a null agio counts as -1 and
                            // so never rejects. When no active promotion row exists, the attempt
                            // is logged and refused.
                            decimal ld_newagio = decimal.Parse(g.xapi.right(as_info, 5));
                            decimal ld_agio = drx.IsDBNull(0) ? -1 : drx.GetDecimal(0);
                            if (ld_agio > ld_newagio)
                            {
                                uf_errorwait("折扣码超出允许折扣范围!");
                                return 0;
                            }
                        }
                        else
                        {
                            g.xerr.save_exception(SYS.posid + ",sys_hjtm=" + SYS.sys_hjtm + ",该商品不允许使用折扣码进行销售!");
                            uf_errorwait("该商品不允许使用折扣码进行销售!");
                            return 0;
                        }
                    }
                }

                Console.WriteLine("s:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                // Adds or updates the bill line with the decoded quantity, zero weight and any
                // embedded amount. The last argument tells uf_modify_amou whether the line came
                // from a price-embedded barcode.
                var rs = uf_modify_amou(sqlcnn, 0, ls_code, Bill.barcode, ld_amount, ld_weight, 0, ld_sum_sell2, IsHjtm ? 1 : 0);
                if (rs == null || !(rs is List<g.xdic>))
                {
                    uf_errorwait("提取收银结果失败!");
                    return 0;
                }
                Console.WriteLine("e:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));

                li = rs as List<g.xdic>;

                // The last element of the returned list is the row for the item just scanned. Its
                // values feed the display and may be overwritten below.
                g.xdic dicFinished = li[li.Count - 1];
                if (IsHjtm && SYS.sys_hjtm != "NO" && SYS.sys_hjtm != "AMOU" && SYS.sys_hjtm != "JEAMOU" && as_info.Length == 18)
                {
                    if (SYS.sys_hjtm != "LONG")
                    {
                        // Positions 13 and 14 equal to 41 or 42 mean the discount is the two
                        // digits at positions 15 and 16. Any other value means the last five
                        // digits are passed to ue_key_itemdiscount through iCommand.
                        if ("41,42".Contains(as_info.Substring(13, 2)))
                        {
                            iCommand = as_info.Substring(15, 2);
                            li_rc = ue_key_itemdiscount();
                            if (li_rc == 1)
                            {
                                // After the discount is applied, the line's sum_sell is read back
                                // from salesitems for Bill.lastrow, so the display shows the
                                // discounted amount.
                                dicFinished["sum_sell"] = sqlcnn.GetDecimal("select sum_sell from salesitems where id={0} && line_no={1}", Bill.id, Bill.lastrow);
                                dicFinished["agio"] = as_info.Substring(15, 2);
                            }
                        }
                        else
                        {
                            iCommand = g.xapi.right(as_info, 5);
                            li_rc = ue_key_itemdiscount();
                            if (li_rc == 1)
                            {
                                dicFinished["sum_sell"] = sqlcnn.GetDecimal("select sum_sell from salesitems where id={0} && line_no={1}", Bill.id, Bill.lastrow);
                                dicFinished["agio"] = g.xapi.right(as_info, 2);
                            }
                        }
                    }
                }

                ls_name = dicFinished.GetItem("name");
                ld_sum_sell = dicFinished.GetDecimal("sum_sell");
                ls_spec = dicFinished.GetItem("spec");
                // Whole-bill markdown and card discount are recalculated on a background thread so
                // the scan returns without waiting. The thread uses its own connection, sqlth,
                // cloned from sqlca whenever it is missing or not open. The lock keeps two scans
                // from using that connection at the same time.
                Thread thUpdate = new Thread(() =>
                {
                    try
                    {
                        if (sqlth == null || sqlth.BaseConnection.State != ConnectionState.Open)
                        {
                            this.sqlth = this.sqlca.Clone() as SQLDbConnection;
                            this.sqlth.Open();
                        }
                        lock (sqlth)
                        {
                            ld_cut_money = uf_calculate_ms(sqlth);
                            Bill.rulecut = ld_cut_money;
                            decimal ld_sum_skyh = 0;
                            if (SYS.posetup["刷卡优惠促销"] == "YES")
                            {
                                List<g.xdic> w = uf_card_discount(sqlth);
                                // The card discount is the sum of sum_sell minus skje over the
                                // returned rows. Adding 0.001 before rounding to one decimal turns
                                // 2.25 into 2.3 instead of the to-even 2.2.
                                ld_sum_skyh = w.Sum(row => row.GetDecimal("sum_sell") - row.GetDecimal("skje"));
                                ld_sum_skyh = Math.Round(ld_sum_skyh + 0.001m, 1);
                                Bill.skyh = ld_sum_skyh;
                            }

                            // The bill and total panels are redrawn only when either discount is
                            // non-zero. Errors from the redraw are ignored so they cannot end the
                            // thread.
                            if (ld_cut_money != 0 || ld_sum_skyh != 0)
                            {
                                try
                                {
                                    iw_parent?.DisplayBillInfo(Bill.ExportJson(), "");
                                    iw_parent?.DisplayTotalInfo(Bill.ExportJson(), "");
                                }
                                catch
                                {

                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        g.xerr.save_exception(ex);
                        Console.WriteLine(ex.Message);
                    }
                });
                thUpdate.IsBackground = true;
                thUpdate.Start();

                if (iw_parent?.n_linedisplay != null)
                {
                    iw_parent.n_linedisplay.CurrentName = ls_name;
                    iw_parent.n_linedisplay.Pay_Total = this.Bill.pay_total;
                }

                try
                {
                    // In total or receivable mode, a bill with more than four lines shows the unit
                    // price instead of the total whenever the current second is a multiple of 5.
                    // Receivable mode shows pay_sum and total mode shows pay_total. Any error from
                    // the customer display is swallowed so the scan still completes.
                    if (iw_parent.SYS.posetup["linedisplay_mode"] == "总计" || iw_parent.SYS.posetup["linedisplay_mode"] == "应收")
                    {

                        if (Bill.lastrow > 4 && DateTime.Now.Second % 5 == 0)
                        {
                            iw_parent?.n_linedisplay?.DisplayText("单价", ld_sum_sell);
                        }
                        else
                        {
                            if (iw_parent.SYS.posetup["linedisplay_mode"] == "应收")
                                iw_parent?.n_linedisplay?.DisplayText("总计", Bill.pay_sum);
                            else
                                iw_parent?.n_linedisplay?.DisplayText("总计", Bill.pay_total);
                        }
                    }
                    else
                        iw_parent?.n_linedisplay?.DisplayText("单价", ld_sum_sell);
                }
                catch
                {

                }

                // The bill is exported after the line was added, so the item, total, bill and
                // member panels all show the updated figures. A display failure is logged and
                // shown without waiting.
                g.xdic dicReturn = Bill.ExportJson();
                try
                {
                    iw_parent?.DisplayItemInfo(rs, "");
                    iw_parent?.DisplayTotalInfo(dicReturn, "");
                    iw_parent?.DisplayBillInfo(dicReturn, "");
                    iw_parent?.DisplayVipInfo(dicReturn, "");
                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(ex);
                    uf_errornowait(ex.Message);
                }

                if (SYS.posetup["商品超额促销单"] == "YES")
                {
                    //超额促销单明细清单取得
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
							and {1} - sum(salesitems.sum_sell) >= pop_info.sum_sell",
                        Bill.id, Bill.pay_total, MySqlConnector.MySqlHelper.EscapeString($"{Bill.vip_type}"));
                    var liTmp = sqlcnn.GetSQLJSon(ls_sql);
                }
                iw_parent?.DiaplayCurrentInfo(li[0]);
                if (iw_parent != null && iw_parent.SYS.posetup["realtimeprint"] == "在线打印")
                {
                    if (Bill.lastrow == 1)
                        ls_tmp = iw_parent.n_printer.uf_print_header(Bill.id);
                    if (Bill.lastrow >= 2)
                        ls_tmp = ls_tmp + (Bill.lastrow == 2 ? "\r\n" : string.Empty) + iw_parent.n_printer.uf_print_detail(Bill.id, Bill.lastrow - 1, "在线打印");
                    if (ls_tmp != string.Empty)
                        iw_parent.n_printer.uf_print_text(ls_tmp);
                }
            }
            catch (Exception ex)
            {
                // Any exception from adding the line onward is logged, shown to the user and
                // turned into a return value of 0.
                g.xerr.save_exception(ex);
                uf_errorwait(ex.Message);
                return 0;
            }
            finally
            {
                if (dr != null && !dr.IsClosed)
                    dr.Close();
            }
            return li;
        }
        /// <summary>
        /// Connects using the server name and port from the till setup, through the overload below.
        /// </summary>
        public BaseConnection uf_server_connect(string iniSec)
        {
            string ServerHost = string.Empty;
            string ServerPort = string.Empty;
            string ls_inifile = NoName.ApplicationPath + '\\' + NoName.ModuleFileName + ".ini";
            ServerHost = SYS.posetup["server_name"];
            ServerPort = SYS.posetup["server_port"];
            return uf_server_connect(ServerHost, ServerPort);
        }
        /// <summary>
        /// Returns an opened connection, or null when no numeric port can be found. ServerHost
        /// "ServerConfig" with a payment name as the port means the real host and port are taken
        /// from the till setup.
        /// </summary>
        public BaseConnection uf_server_connect(string ServerHost, string ServerPort)
        {
            BaseConnection tcp = null;
            string dbname = ServerHost;
            string dbuser = string.Empty;
            string ls_inifile = NoName.ApplicationPath + '\\' + NoName.ModuleFileName + ".ini";

            if (ServerHost == "ServerConfig")
            {
                switch (ServerPort)
                {
                    case "支付宝":
                    case "微支付":
                    case "微信":
                    case "翼支付":
                    case "邮政支付":
                    case "QQ钱包":
                    case "数币":
                    case "数字货币":
                    case "银联云闪付":
                    case "微卡券":
                    case "提货卡":
                    case "储值卡":
                        string ls_payname = ServerPort;
                        ServerHost = SYS.posetup["server_name"];
                        ServerPort = SYS.posetup["server_port"];
                        if (ServerHost == string.Empty)
                            ServerHost = SYS.posetup["server_name"];
                        // A server name written as host:port overrides the separate port setting,
                        // but only when the part after the colon is numeric. A port that is still
                        // not numeric is replaced by a fixed default.
                        if (ServerHost.IndexOf(":") > 0)
                        {
                            string[] seqPort = ServerHost.Split(':');
                            if (g.xapi.IsNumber(seqPort[1]))
                            {
                                ServerHost = seqPort[0];
                                ServerPort = seqPort[1];
                            }
                        }
                        if (!g.xapi.IsNumber(ServerPort))
                            ServerPort = "7296";
                        //1 直联 2 帕萨迪娜 
                        if ((SYS.ConnectionType == "DirectConnection" || SYS.posetup["PumaService"] == "NO") && !"微卡券,提货卡,储值卡".Contains(ls_payname))
                        {
                            tcp = new DirectConnection();
                            tcp.corpid = SYS.corpid;
                            tcp.organ = SYS.Organ;
                            // The direct connection is authenticated with the full setup
                            // dictionary and the session token list, passed together as one list.
                            tcp.sAuthen(new List<object> { SYS.posetup, SYS.sys_token.Cast<object>().ToList() });
                            //直连模式下,再行开启帕萨迪娜的连接通道
                            if (SYS.posetup["PumaService"] != "NO")
                            {
                                // In direct mode with the Puma service enabled, a background
                                // thread also tries to open a TeroConnection. On success it
                                // switches SYS.ConnectionType to TeroConnection for later calls,
                                // and any failure is ignored.
                                Thread oThread = new Thread(() =>
                                {
                                    try
                                    {
                                        TeroConnection tcpTero = new TeroConnection();
                                        tcpTero.Server = ServerHost;
                                        tcpTero.Port = ServerPort;
                                        tcpTero.Open();
                                        this.SYS.ConnectionType = "TeroConnection";
                                    }
                                    catch
                                    {

                                    }
                                });
                                oThread.IsBackground = true;
                                oThread.Start();
                            }
                        }
                        else
                        {
                            tcp = new TeroConnection();
                            tcp.Server = ServerHost;
                            tcp.Port = ServerPort;
                            try
                            {
                                tcp.Open();
                            }
                            catch (System.Exception ex)
                            {
                                // If the Tero connection fails to open, the connection type is
                                // marked with a distinct value before the exception reaches the
                                // caller.
                                SYS.ConnectionType = "DirectConnectionxx";
                                throw;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            // Any other host, or a payment name outside the list, falls back to a TeroConnection
            // on the given host and port. Errors from Open propagate to the caller.
            if (tcp == null)
            {
                if (!g.xapi.IsNumber(ServerPort))
                    return null;
                tcp = new TeroConnection();
                tcp.Server = ServerHost;
                tcp.Port = ServerPort;
                tcp.Open();
            }

            return tcp;
        }

        /// <summary>
        /// Runs the overload below on the main connection sqlca.
        /// </summary>
        public int uf_setCents()
        {
            return uf_setCents(sqlca);
        }
        public int uf_setCents(SQLDbConnection sqlcnn)
        {
            if (sqlcnn == null || sqlcnn != null)
                return 1;
            string ls_sql = string.Empty;
            IDataReader dr = null;
            decimal ld_diff = 0.00m;
            int i = 0;
            decimal line_sum_sell = 0.00m;
            decimal line_sum_sell_new = 0.00m;
            decimal ld_current = 0.00m;
            decimal ld_total = 0.00m;
            string ls_nature = string.Empty;
            ls_sql = string.Format("update salesitems set discount=round(amount * price - sum_sell,2) where id={0} and type not in ('作废','删除');", Bill.id);
            ls_sql += string.Format("update salesitems set sum_price = sum_sell where id={0} and ifnull(sum_price,0)<=0 and type not in ('作废','删除');", Bill.id);
            if (Bill.paid == Bill.pay_total && Bill.pay_sum == Bill.pay_total)
            {
                //付款额等于 应收金额
            }
            else
            {
                if (Bill.paid == Bill.pay_sum)
                {
                    //付款额等于商品金额-整单折扣,无须制造付款金额
                }
                else
                {
                    ld_diff = Math.Round(Bill.total + 0.001m - Math.Round(Bill.pay_total + 0.001m, 1), 2);
                    try
                    {
                        sqlcnn.ExecuteTransaction(ls_sql);
                    }
                    catch (Exception ex)
                    {
                        g.xerr.save_exception(ex);
                        throw ex;
                    }
                    ls_sql = string.Format("select sum(sum_price) - round(sum(sum_sell),1) from salesitems where id={0} and type not in ('作废','删除')", Bill.id);
                    ld_diff = sqlcnn.GetDecimal(ls_sql);
                    ls_sql = string.Empty;
                    //误差调整从商品折扣折让中加减---------------
                    if (ld_diff != 0)
                    {
                        decimal ld_qty = sqlcnn.GetDecimal("select sum(sum_sell) from salesitems where id={0} and sum_sell <> round(sum_sell,1) and selltype <> -1", Bill.id.ToString());
                        if (ld_qty != 0)
                        {
                            //整单折扣误差调整
                            Bill.total = Bill.total - ld_diff;
                            string ls_select = String.Format(@"select line_no,sum_sell from salesitems where id={0} and sum_sell <> round(sum_sell,1) and selltype <> -1 
							and type<>'更正' and type not in ('作废','删除') and ifnull(specflag,'')<>'更正' order by sum_sell asc", Bill.id.ToString());
                            using (dr = sqlcnn.GetTableReader(ls_select))
                            {
                                while (dr.Read())
                                {
                                    i = dr.GetInt32(0);
                                    line_sum_sell = dr.GetDecimal(1);
                                    ld_current = Math.Round(((line_sum_sell / ld_qty) * ld_diff), 2);
                                    if (ld_current == 0 && Math.Abs(line_sum_sell) < 0.1m)
                                        ld_current = ld_diff <= line_sum_sell ? ld_diff : line_sum_sell;
                                    line_sum_sell_new = Math.Round(line_sum_sell - ld_current, 2);
                                    ls_sql += String.Format(@"update salesitems set sum_sell = {2},sell_price=round({2}/amount,2) where id={0} and line_no={1};", Bill.id.ToString(), i.ToString(), line_sum_sell_new.ToString("0.00"));
                                    ld_diff = Math.Round(ld_diff - ld_current, 2);
                                    if (ld_diff == 0)//check current finished
                                    {
                                        break;
                                    }
                                }
                            }
                            // 全单分摊失败，强行将尾差抵消，指定在最后一个商品上修正
                            if (ld_diff != 0)
                            {
                                line_sum_sell_new -= ld_diff;
                                if (line_sum_sell_new < 0 || i <= 0)
                                    throw new Exception("整单折扣折让分摊出错1!");
                                ls_sql += String.Format(@"update salesitems set sum_sell = {2},sell_price=round({2}/amount,2) where id={0} and line_no={1};", Bill.id.ToString(), i.ToString(), line_sum_sell_new.ToString("0.00"));
                            }
                            ld_diff = 0;
                        }
                    }
                }
            }
            if (ls_sql != string.Empty)
            {
                try
                {
                    sqlcnn.ExecuteTransaction(ls_sql);
                }
                catch (Exception ex)
                {
                    g.xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "\r\n\r\n" + ex.Message + "\r\n\r\n" + ls_sql + "\r\n\r\n" + ex.StackTrace);
                    g.xerr.save_exception(ex);
                    this.Errmsg = ex.Message;
                    return 0;
                }
            }
            return 1;
        }
        /// <summary>
        /// Copies today's suspended bills from sales_bak back into sales, skipping ids already
        /// there. It then counts every suspended bill in sales. A failed copy is logged and
        /// rethrown before the count runs.
        /// </summary>
        public int uf_show_suspend()
        {

            string ls_sql = string.Empty;
            int li_count = 0;
            ls_sql = "replace into sales\r\n\t\t\t\tselect * from sales_bak where selldate>=date_format(now(),'%Y-%m-%d') and suspend=1\r\n\t\t\t\t\tand not exists(select 1 from sales where sales.id=sales_bak.id);";
            try
            {
                sqlca.ExecuteTransaction(ls_sql);
            }
            catch (Exception Errcm)
            {
                g.xerr.save_exception(Errcm);
                throw Errcm;
            }
            ls_sql = "select count(*) as rowx from sales where suspend=1";
            li_count = sqlca.GetInt32(ls_sql);
            // A non-zero count is shown in the member panel with the suspend tag. A zero count
            // clears that field.
            if (li_count > 0)
            {
                iw_parent?.DisplayVipInfo(new g.xdic("t_suspend", li_count <= 0 ? "" : li_count.ToString(), "suspend", li_count), "");
            }
            else
            {
                iw_parent?.DisplayVipInfo("t_suspend", "");
            }
            return li_count;
        }
        /// <summary>
        /// Records a credit-card tender of dic["cur_pay"] against the bill whose id is in
        /// dic["receipt"] and always returns null. The dic passed in is changed: its sum_sell is
        /// set to cur_pay.
        /// </summary>
        public virtual object uf_SServicePosBankmisPay(SQLDbConnection sqlcnn, g.xdic dic)
        {
            string ls_sql = string.Empty;
            int ll_line_no = 0;
            string ls_payment = "信用卡";
            string ls_receipt = string.Empty;
            string cardid = string.Empty;
            string card_face = string.Empty;
            string OuterTradeNo = string.Empty;
            dic["sum_sell"] = dic["cur_pay"];
            ls_receipt = dic.GetItem("receipt");
            decimal ld_logo = dic.GetDecimal("cur_pay");
            // A payment of zero or less, or a receipt that is not a whole number, stops the call
            // before anything is written.
            if (ld_logo <= 0)
                throw new ServerWarningException("无效的付款金额!");
            if (!long.TryParse(ls_receipt, out long ll_receipt))
                throw new ServerWarningException("无效的票据号!");
            ls_sql = string.Format("select max(line_no) from salestender where id={0};", ll_receipt);
            ll_line_no = sqlcnn.GetInt32(ls_sql);
            // The new tender line number is one more than the highest line_no already stored for
            // that receipt.
            ll_line_no++;
            ls_sql = string.Format(@"insert into salestender(id,line_no,payment,sum_sell,sum_price,cardType,cardid,card_face,card_money,organ,billid,status)
					values({0},{1},'{2}',{3},{4},'{5}','{6}','{7}',{8},'{9}','{10}',{11});",
               ll_receipt, ll_line_no, ls_payment, ld_logo, 0, "", cardid, card_face, dic.GetDecimal("card_money"), SYS.Organ, OuterTradeNo, 0);
            // Bill.paid grows only after the insert succeeds. A failed insert throws the
            // connection's stored exception and leaves the bill unchanged.
            if (!sqlcnn.ExecuteSQLTransaction(ls_sql))
                throw sqlcnn.ex;
            Bill.paid += ld_logo;
            return null;
        }
    }
}
