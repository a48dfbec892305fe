/*
 * Turns a stored-value card top-up sale into the bookkeeping records for a 提货卡续款单 bill, and
 * separately supplies a MariaDB connection built on MySqlConnector. GetSupplyInfo validates the
 * order's salesitems and salestender, rewrites header fields of the passed order and derives one
 * supply bill id. It then walks each item: the item's disc_info entries produce integral, rebate
 * and coupon records, and the item itself is rewritten as a bill line with top-up and gift
 * card-account records. The header, the rewritten lines and any non-empty record lists are
 * returned in one xdic; the optional connection is used only to price coupons.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Linq;
using g;
using Microsoft.Win32;
using System.Threading;
using System.Security.Cryptography;

namespace Jalmevik.Forest
{
    public class ShareFunc
    {
        /// <summary>
        /// Mutates vip_orders and every xdic in its salesitems list in place, so callers see the
        /// rewritten values. It throws when there are no items or no tenders, and raises
        /// WarningException when any item has an empty book_id.
        /// </summary>
        public static xdic GetSupplyInfo(IForestConnection scc, xdic vip_orders)
        {
            string ls_sql = string.Empty;
            string ls_payment = string.Empty;
            StringBuilder lsb_sql = new StringBuilder();
            object[] lds_Rs = null;
            string ls_supply_id = string.Empty;
            string ls_resume = string.Empty;
            List<xdic> ldc_item = null;
            List<xdic> ldc_tender = null;
            List<xdic> llx_integral = new List<xdic>();
            List<xdic> llx_account_wxk = new List<xdic>();
            List<xdic> llx_account_card = new List<xdic>();
            string ls_wkq_type;
            string ls_card_num = string.Empty;
            string ls_book_id = string.Empty;
            int li_wxk_count = 0;
            ldc_item = vip_orders["salesitems"] as List<xdic>;
            ldc_tender = vip_orders["salestender"] as List<xdic>;
            if (ldc_item == null || ldc_item.Count <= 0)
                throw new Exception("salesitems无效!");
            if (ldc_tender == null || ldc_tender.Count <= 0)
                throw new Exception("salestender无效!");
            // FindAll returns an empty list rather than null, so the count decides; a single item
            // with an empty book_id rejects the whole order.
            List<xdic> find_row = ldc_item.FindAll(row => row.GetString("book_id") == string.Empty);
            if (find_row != null && find_row.Count > 0)
                throw new WarningException("请求参数book_id错误!");

            // The bill's payment comes from the tender with the largest sum_sell;
            // OrderByDescending is stable, so among equal amounts the earliest tender wins.
            ls_payment = ldc_tender.OrderByDescending(row => row.GetDecimal("sum_sell")).First().GetString("payment");
            // Header values are overwritten before supply_fath is built, which copies ver_date
            // from here.
            vip_orders["paytype"] = "储值卡";
            vip_orders["busdate"] = vip_orders["selldate"];
            vip_orders["ver_date"] = vip_orders["selldate"];
            vip_orders["depart"] = "";
            vip_orders["debittype"] = "储值卡";
            vip_orders["payment"] = "储值卡";
            vip_orders["card_id"] = "";
            vip_orders["card_face"] = "";
            vip_orders["parm"] = "";
            vip_orders["sum_pay"] = 0;
            vip_orders["state"] = 1;
            vip_orders["resume"] = "续款";
            vip_orders["status"] = 0;

            string as_pos_id = vip_orders.GetString("posid");
            // Under the maxpos module the id is five posid characters, then the yyMMdd sale date,
            // then five receipt characters starting at index 3, sixteen characters in all; receipt
            // must be at least eight characters long.
            if (NoName.ModuleFileName.ToLower() == "maxpos")
            {
                ls_supply_id = as_pos_id;
                // Short ids are right-padded with zeros and long ones keep their last five
                // characters: posid 12 gives 12000, and posid 1234567 gives 34567.
                if (ls_supply_id.Length < 5)
                    ls_supply_id = (ls_supply_id + "000000").Substring(0, 5);
                ls_supply_id = ls_supply_id.Substring(ls_supply_id.Length - 5);
                ls_supply_id = ls_supply_id + vip_orders.GetDateTime("selldate").ToString("yyyyMMdd").Substring(2, 6) + vip_orders.GetString("receipt").Substring(3, 5);
            }
            else
            {
                //提货卡单号
                ls_supply_id = "WX" + xapi.right(vip_orders.GetString("orderid"), 10) + new Random().Next(100, 999);
                // The id is WX, then the xapi.right part of orderid, then a number from 100 to
                // 998, so this check fails exactly when that part has fewer than five characters.
                if (ls_supply_id.Length < 10)
                    throw new Exception("单据号生成失败!");
            }

            xdic supply_fath = new xdic();
            supply_fath["id"] = ls_supply_id;
            supply_fath["busdate"] = vip_orders.GetDateTime("selldate").ToString("yyyy-MM-dd");
            supply_fath["organ"] = vip_orders["organ"];
            // Only order nature 05 carries over as money type 05; every other nature becomes 00.
            supply_fath["money_type"] = vip_orders.GetString("nature") == "05" ? "05" : "00";
            supply_fath["money"] = 0;
            supply_fath["money_pre"] = 0;
            supply_fath["payment"] = ls_payment;
            supply_fath["operator"] = vip_orders["name"];
            supply_fath["verifier"] = vip_orders["name"];
            supply_fath["recdate"] = vip_orders["selldate"];
            supply_fath["ver_date"] = vip_orders["ver_date"];
            supply_fath["organ_code"] = vip_orders["organ"];
            supply_fath["remark"] = vip_orders.GetString("posid") + " " + vip_orders.GetString("receipt") + "续款";
            supply_fath["orderid"] = vip_orders["billid"];
            supply_fath["bill_type"] = "提货卡续款单";

            string ls_parm = string.Empty;
            foreach (xdic row in ldc_item)
            {
                ls_book_id = "";
                ls_resume = "";
                //折扣信息
                ls_parm = row.GetString("disc_info").Replace("#", "\"");
                lds_Rs = null;
                if (ls_parm != string.Empty)
                {
                    // A single discount object is wrapped into a one-element array so that both
                    // shapes share the loop below.
                    object js = xjson.to_object(ls_parm);
                    if (js is xdic)
                    {
                        lds_Rs = new object[] { js };
                    }
                    else if (js is object[])
                    {
                        lds_Rs = js as object[];
                    }
                }
                // When disc_info is empty or parses to neither a map nor an array, one empty map
                // stands in. The key-count check below skips it, so the item gets no discount
                // records but is still rewritten.
                if (lds_Rs == null)
                    lds_Rs = new object[] { new xdic() };
                foreach (xdic ir_temp in lds_Rs)
                {
                    if (ir_temp == null)
                    {
                        continue;
                    }
                    // Entries with fewer than two keys are treated as carrying no discount.
                    if (ir_temp.Keys.Count < 2)
                    {
                        continue;
                    }
                    ls_wkq_type = ir_temp.GetString("t");

                    // Only the first usable entry writes the remark: c 100, s 20 and t 积分 give
                    // 充100.00送20积分, while type 赠送 adds no suffix.
                    if (ls_resume == string.Empty)
                    {
                        ls_resume = string.Format("充{0}送{1}{2}"
                            , ir_temp.GetDecimal("c").ToString("0.00"), ir_temp.GetDecimal("s"), (ls_wkq_type == "赠送" ? "" : ls_wkq_type));
                    }
                    // Types other than the three cases below only affect the remark.
                    switch (ls_wkq_type)
                    {
                        case "积分":
                            // Integral records carry the s value as points. Like the other
                            // discount records, they copy card_id and card_face before the item
                            // overwrites those fields from uncode and barcode further down.
                            xdic rs_sup_integral = new xdic();
                            rs_sup_integral["busdate"] = row["selldate"];
                            rs_sup_integral["book_id"] = row["book_id"];
                            rs_sup_integral["card_id"] = row["card_id"];
                            rs_sup_integral["card_face"] = row["card_face"];
                            rs_sup_integral["organ"] = vip_orders["organ"];
                            rs_sup_integral["depart"] = "";
                            rs_sup_integral["orderid"] = vip_orders.GetString("posid") + " " + vip_orders.GetString("receipt");
                            rs_sup_integral["billid"] = ls_supply_id;
                            rs_sup_integral["code"] = "";
                            //首款类型
                            rs_sup_integral["resume"] = "奖励积分";
                            rs_sup_integral["sum_price"] = 0;
                            rs_sup_integral["integral"] = ir_temp.GetDecimal("s");
                            rs_sup_integral["state"] = 1;
                            rs_sup_integral["posid"] = vip_orders["posid"];
                            rs_sup_integral["receid"] = vip_orders["receipt"];
                            rs_sup_integral["receipt"] = vip_orders["receipt"];
                            rs_sup_integral["organ_code"] = vip_orders["organ"];
                            //账目kd：门店代码,单据号,小票号,账目类型,详情序号(组内序号)
                            rs_sup_integral["kd"] = vip_orders.GetString("posid") + "," + vip_orders.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," + vip_orders.GetString("receipt") + ",积分," + row.GetString("line_no");
                            llx_integral.Add(rs_sup_integral);
                            break;
                        // A rebate becomes a card-account credit of s with nature 05 and resume
                        // 赠送.
                        case "会员返利":
                            xdic rs_sup_change = new xdic();
                            rs_sup_change["busdate"] = row["selldate"];
                            rs_sup_change["book_id"] = row["book_id"];
                            rs_sup_change["card_id"] = row["card_id"];
                            rs_sup_change["card_face"] = row["card_face"];
                            rs_sup_change["billid"] = ls_supply_id;
                            //首款类型
                            rs_sup_change["resume"] = "赠送";
                            rs_sup_change["nature"] = "05";
                            rs_sup_change["acceptid"] = "";
                            rs_sup_change["sum_sell"] = 0;
                            rs_sup_change["money"] = ir_temp.GetDecimal("s");
                            rs_sup_change["state"] = 1;
                            rs_sup_change["organ"] = vip_orders["organ"];
                            rs_sup_change["depart"] = "";
                            rs_sup_change["posid"] = vip_orders["posid"];
                            rs_sup_change["receid"] = vip_orders["receid"];
                            rs_sup_change["receipt"] = vip_orders["receipt"];
                            rs_sup_change["orderid"] = vip_orders["billid"];
                            //明晰
                            rs_sup_change["balance"] = 0;
                            rs_sup_change["cs"] = null;
                            rs_sup_change["statu"] = 0;
                            //账目kd：门店代码,单据号,小票号,账目类型,详情序号(组内序号)
                            rs_sup_change["kd"] = vip_orders.GetString("posid") + "," + vip_orders.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," + vip_orders.GetString("receipt") + ",05," + row.GetString("line_no");
                            // Rebate credits share the account_card list with the top-up and gift
                            // records added per item.
                            llx_account_card.Add(rs_sup_change);
                            break;
                        case "微卡券":
                            li_wxk_count = 0;
                            string id = "0";
                            if (scc != null)
                            {
                                // The coupon's card_money is looked up by the n value with single
                                // quotes doubled. Without a connection, id stays "0", so each
                                // coupon is worth zero.
                                ls_sql = string.Format("select card_money from wkq_type where id='{0}'", ir_temp.GetString("n").Replace("'", "''"));
                                id = scc.GetString(ls_sql);
                            }
                            // One coupon is issued per unit of s, comparing an int against a
                            // decimal, so s 2.5 issues three coupons and s 0 issues none.
                            while (li_wxk_count < ir_temp.GetDecimal("s"))
                            {
                                // A card number is the current yyMMddHHmmss time followed by a
                                // random number below 999999 padded to eight digits, twenty
                                // characters in all.
                                ls_card_num = DateTime.Now.ToString("yyMMddHHmmss") + RandomNumberGenerator.GetInt32(999999).ToString().PadLeft(8, '0');
                                List<xdic> ldc_found = llx_account_wxk.FindAll(row2 => row2.GetString("card_num") == ls_card_num);
                                // A number already issued in this call is redrawn after 80 ms;
                                // uniqueness is checked only against this call's coupon list.
                                while (ldc_found != null && ldc_found.Count > 0)
                                {
                                    Thread.Sleep(80);
                                    ls_card_num = DateTime.Now.ToString("yyMMddHHmmss") + RandomNumberGenerator.GetInt32(999999).ToString().PadLeft(8, '0');
                                    ldc_found = llx_account_wxk.FindAll(row2 => row2.GetString("card_num") == ls_card_num);
                                }

                                xdic rs_sup_card = new xdic();
                                rs_sup_card["busdate"] = row["selldate"];
                                rs_sup_card["book_id"] = row["book_id"];
                                rs_sup_card["card_id"] = row["card_id"];
                                rs_sup_card["card_face"] = row["card_face"];
                                rs_sup_card["card_num"] = ls_card_num;
                                rs_sup_card["billid"] = ls_supply_id;
                                //首款类型
                                rs_sup_card["resume"] = "赠送";
                                rs_sup_card["card_type"] = ir_temp.GetString("n");
                                rs_sup_card["nature"] = "";
                                rs_sup_card["acceptid"] = "";
                                rs_sup_card["sum_sell"] = 0;
                                // A card_money value that fails IsNumber gives a zero amount.
                                rs_sup_card["money"] = id.IsNumber() ? decimal.Parse(id) : decimal.Zero; ;
                                rs_sup_card["state"] = 1;
                                rs_sup_card["organ"] = vip_orders["organ"];
                                rs_sup_card["depart"] = "";
                                rs_sup_card["posid"] = vip_orders["posid"];
                                rs_sup_card["receid"] = vip_orders["receid"];
                                rs_sup_card["receipt"] = vip_orders["receipt"];
                                rs_sup_card["orderid"] = vip_orders["billid"];
                                rs_sup_card["recdate"] = DateTime.Now;
                                // Coupon kd is posid, receipt and the card number, unlike the
                                // per-line kd of the other records.
                                rs_sup_card["kd"] = vip_orders.GetString("posid") + "," + vip_orders.GetString("receipt") + "," + ls_card_num;
                                llx_account_wxk.Add(rs_sup_card);
                                li_wxk_count++;
                            }
                            break;
                    }
                }

                // Each item row becomes a supply_chi line of the bill; the fields written here are
                // read back by the account records below.
                row["id"] = ls_supply_id;
                // uncode and barcode replace card_id and card_face when they are non-null, so
                // records built after this point use the new values.
                row["card_id"] = row["uncode"] ?? row["card_id"];
                row["card_face"] = row["barcode"] ?? row["card_face"];
                row["acceptid"] = "";
                row["amount"] = 1;
                row["money"] = row["sum_sell"];
                // money_pre is the discount: price 120 with sum_sell 100 gives 20.
                row["money_pre"] = row.GetDecimal("price") - row.GetDecimal("sum_sell");
                row["money_old"] = 0;
                row["money_preold"] = 0;
                row["regular"] = "";
                // This nature is read again below, where empty becomes account nature 00 and 05
                // suppresses the gift record.
                row["nature"] = vip_orders.GetString("nature") == "05" ? "05" : "";
                row["integral_bl"] = 0;
                row["integral"] = 0;
                row["integral_all"] = 0;
                row["remark"] = ls_resume;
                //账目kd：门店代码,单据号,小票号,账目类型,详情序号(组内序号)
                row["kd"] = row.GetString("kd") != string.Empty ? row.GetString("kd") : vip_orders.GetString("posid") + "," + ls_supply_id + "," + row.GetString("line_no");
                row["tick"] = 0;

                // Items with a positive price credit their sum_sell to the card as a 续款 record.
                if (row.GetDecimal("price") > 0)
                {
                    xdic rs_account_card = new xdic();
                    rs_account_card["busdate"] = row["selldate"];
                    rs_account_card["book_id"] = row["book_id"];
                    rs_account_card["card_id"] = row["card_id"];
                    rs_account_card["card_face"] = row["card_face"];
                    rs_account_card["billid"] = ls_supply_id;
                    //首款类型
                    rs_account_card["resume"] = "续款";
                    rs_account_card["nature"] = row.GetString("nature") == "" ? "00" : row.GetString("nature");
                    rs_account_card["acceptid"] = "";
                    rs_account_card["sum_sell"] = 0;
                    rs_account_card["money"] = row.GetDecimal("sum_sell");
                    rs_account_card["state"] = 1;
                    rs_account_card["organ"] = vip_orders["organ"];
                    rs_account_card["depart"] = "";
                    rs_account_card["posid"] = vip_orders["posid"];
                    rs_account_card["receid"] = vip_orders["receid"];
                    rs_account_card["receipt"] = vip_orders["receipt"];
                    rs_account_card["orderid"] = vip_orders["billid"];
                    //明晰
                    rs_account_card["balance"] = 0;
                    rs_account_card["cs"] = null;
                    rs_account_card["statu"] = 0;
                    //账目kd：门店代码,单据号,小票号,账目类型,详情序号(组内序号)
                    rs_account_card["kd"] = vip_orders.GetString("kd") != string.Empty ? vip_orders.GetString("kd") : vip_orders.GetString("posid") + "," + vip_orders.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," + vip_orders.GetString("receipt") + ",00," + row.GetString("line_no");
                    llx_account_card.Add(rs_account_card);
                }

                // The gap between price and sum_sell is credited as a separate nature 01 gift,
                // unless the order nature is 05: price 120 with sum_sell 100 adds 20.
                if (row.GetDecimal("price") > row.GetDecimal("sum_sell") && row.GetString("nature") != "05")
                {
                    xdic rs_account_card = new xdic();
                    rs_account_card["busdate"] = row["selldate"];
                    rs_account_card["book_id"] = row["book_id"];
                    rs_account_card["card_id"] = row["card_id"];
                    rs_account_card["card_face"] = row["card_face"];
                    rs_account_card["billid"] = ls_supply_id;
                    //首款类型
                    rs_account_card["resume"] = "赠送";
                    rs_account_card["nature"] = "01";
                    rs_account_card["acceptid"] = "";
                    rs_account_card["sum_sell"] = 0;
                    rs_account_card["money"] = row.GetDecimal("price") - row.GetDecimal("sum_sell");
                    rs_account_card["state"] = 1;
                    rs_account_card["organ"] = vip_orders["organ"];
                    rs_account_card["depart"] = "";
                    rs_account_card["posid"] = vip_orders["posid"];
                    rs_account_card["receid"] = vip_orders["receid"];
                    rs_account_card["receipt"] = vip_orders["receipt"];
                    rs_account_card["orderid"] = vip_orders["billid"];
                    //明晰
                    rs_account_card["balance"] = 0;
                    rs_account_card["cs"] = null;
                    rs_account_card["statu"] = 0;
                    //账目kd：门店代码,单据号,小票号,账目类型,详情序号(组内序号)
                    rs_account_card["kd"] = vip_orders.GetString("posid") + "," + vip_orders.GetDateTime("selldate").ToString("yyMMddHHmmss") + "," + vip_orders.GetString("receipt") + ",01," + row.GetString("line_no");
                    llx_account_card.Add(rs_account_card);
                }
            }
            // Record lists are attached only when non-empty, so consumers must treat
            // account_integral, account_card and account_wkq as optional keys.
            xdic jr_data = new xdic("Func", "付款信息");
            jr_data["supply_fath"] = supply_fath;
            // supply_chi holds the same rewritten item rows, converted to an array.
            jr_data["supply_chi"] = ldc_item.ToArray();
            if (llx_integral != null && llx_integral.Count > 0)
                jr_data["account_integral"] = llx_integral;
            if (llx_account_card != null && llx_account_card.Count > 0)
                jr_data["account_card"] = llx_account_card;
            if (llx_account_wxk != null && llx_account_wxk.Count > 0)
                jr_data["account_wkq"] = llx_account_wxk;
            return jr_data;
        }
    }

    /// <summary>
    /// Supplies MySqlConnector connection and adapter objects to the SQLDbConnection base, and its
    /// dbinit names the DBMS MariaDB.
    /// </summary>
    public class xmysql : SQLDbConnection
    {
        protected override System.Data.Common.DbConnection GetConnection()
        {
            return new MySqlConnector.MySqlConnection();
        }

        protected override System.Data.Common.DbDataAdapter GetDataAdapter(System.Data.Common.DbCommand command)
        {
            // The command must be a MySqlCommand; a command of any other type is passed to the
            // adapter as null.
            return new MySqlConnector.MySqlDataAdapter(command as MySqlConnector.MySqlCommand);
        }
        protected override void dbinit()
        {
            this.DBMS = "MariaDB";
        }

        /// <summary>
        /// Builds a new instance carrying only the listed settings; nothing else of this instance
        /// is copied.
        /// </summary>
        public override object Clone()
        {
            xmysql tc = new xmysql();
            tc.ConnectionType = this.ConnectionType;
            tc.DBMS = this.DBMS;
            tc.Driver = this.Driver;
            tc.OdbcDriver = this.OdbcDriver;
            tc.OleDBDriver = this.OleDBDriver;

            tc.Server = this.Server;
            tc.ServerIP = this.ServerIP;
            tc.Port = this.Port;
            tc.Logid = this.Logid;
            tc.LogPass = this.LogPass;
            tc.Database = this.Database;
            tc.DBFile = this.DBFile;

            tc.ConnectionString = this.ConnectionString;
            tc.DBParm = this.DBParm;
            return tc;
        }
    }
}
