/*
 * Holds the state of one sale (identity, customer, totals, discounts, payment) and flattens it
 * into a shared key-value dictionary for export. Item and tender lists live only inside that
 * dictionary, while scalars live in fields until ExportJson copies them in under one or more keys.
 * The rounding of pay_total depends on the static RoundFS, which sys_profile sets, so the profile
 * must be configured before amounts are assigned. The static corpid and DisplayDotNum decide how
 * the exported "items" amount is computed.
 */
using System;
using System.Collections.Generic;
using g;
using Jalmevik.Ava;

namespace Jalmevik.Forest.Maxpos
{
    public class bill_status
    {
        public xdic CurrentInfo
        {
            get
            {
                return __bill_info;
            }
            set
            {
                __bill_info = value;
            }
        }
        
        /// <summary>
        /// Reads and writes straight through to the dictionary, so the list survives ExportJson;
        /// the "as" cast yields null when the stored entry is not a List&lt;xdic&gt;.
        /// </summary>
        public List<xdic> salesitems
        {
            get
            {
                return CurrentInfo["salesitems"] as List<xdic>;
            }
            set
            {
                CurrentInfo["salesitems"] = value;
            }
        }

        public List<xdic> salestender
        {
            get
            {
                return CurrentInfo["salestender"] as List<xdic>;
            }
            set
            {
                CurrentInfo["salestender"] = value;
            }
        }

        /// <summary>
        /// The rounding is applied once, on assignment; changing RoundFS later does not re-round a
        /// stored value.
        /// </summary>
        public decimal pay_total
        {
            get
            {
                return __pay_total;
            }
            set
            {
                // Each branch first adds 0.001 so that, under decimal Math.Round's default
                // round-half-to-even, a value like 12.345 becomes 12.35 rather than 12.34.
                switch (RoundFS)
                {
                    case "向下取整":
                        // Rounds to cents, then cuts to one decimal without rounding up: 12.345 →
                        // 12.346 → 12.35 → 123.50 → 123 → 12.30.
                        __pay_total = Math.Truncate(Math.Round(value + (decimal)0.001M, 2) * 10.00M) * (decimal)0.10M;
                        break;
                    case "原始数据":
                        // Keeps two decimals, e.g. 12.345 becomes 12.35.
                        __pay_total = Math.Round(value + (decimal)0.001M, 2);
                        break;
                    default:
                        // Any other or empty RoundFS rounds to one decimal, e.g. 12.345 becomes
                        // 12.3.
                        __pay_total = Math.Round(value + (decimal)0.001M, 1);
                        break;
                }
            }
        }

	
        /// <summary>
        /// Passing a dictionary makes it the bill's own store, so the caller's object is filled in
        /// place and returned; with null the existing store is reused and overwritten key by key.
        /// </summary>
        public xdic ExportJson(xdic dic = null)
        {
            if (dic != null) CurrentInfo = dic;
            
            CurrentInfo["id"] = id;
            CurrentInfo["selldate"] = selldate;
            CurrentInfo["posid"] = posid;
            CurrentInfo["receid"] = receid;
            CurrentInfo["vip"] = vip;
            CurrentInfo["card_id"] = vip;
            CurrentInfo["card_face"] = card_face;
            CurrentInfo["receipt"] = receipt;
            CurrentInfo["state"] = state;
            CurrentInfo["vip_type"] = vip_type;
            CurrentInfo["nature"] = nature;
            CurrentInfo["seller"] = seller;
            CurrentInfo["cardtype"] = cardtype;
            CurrentInfo["errmsg"] = errmsg;
            CurrentInfo["lastrow"] = lastrow;
            
            CurrentInfo["total"] = total;
            // The exported payable already has the rule cut removed, and "items" starts with the
            // same value.
            CurrentInfo["pay_total"] = pay_total - rulecut;
            CurrentInfo["paid"] = paid;
            CurrentInfo["rebate"] = rebate;
            CurrentInfo["discount"] = discount;
            CurrentInfo["ReturnGoods"] = ReturnGoods;
            CurrentInfo["barcode"] = barcode;
            CurrentInfo["uncode"] = uncode;
            CurrentInfo["lastcode"] = lastcode;
            CurrentInfo["showstore"] = showstore;

            CurrentInfo["items"] = pay_total - rulecut; 
            CurrentInfo["sum_sell"] = total;
            CurrentInfo["TENDER"] = paid;
            CurrentInfo["rulecut"] = rulecut;
            CurrentInfo["sum_ms"] = rulecut;
            CurrentInfo["skyh"] = skyh;
            CurrentInfo["sum_skyh"] = skyh;

            CurrentInfo["amount"] = amount;
            CurrentInfo["itemnum"] = itemnum;
            CurrentInfo["roomid"] = roomid;
            CurrentInfo["region"] = region;
            CurrentInfo["line_no"] = Line_no;
            
            
            // For these corpid values, or when DisplayDotNum is 2, "items" is recomputed from the
            // gross total: total 100, discount 95, rebate 2, rulecut 3 gives 95 − 2 − 3 = 90.00.
            if (corpid == "501677" || corpid == "501581" || corpid == "501970" || corpid == "501468" || corpid == "502207")
            {
                CurrentInfo["items"]  = Math.Round(total * discount *0.01M - rebate - rulecut + 0.0001M, 2);
            }
            else if(DisplayDotNum == 2)
            {
                CurrentInfo["items"] = Math.Round(total * discount * 0.01M - rebate - rulecut + 0.0001M, 2);
            }

            CurrentInfo["sum_paid"] = paid;
            CurrentInfo["sum_tender"] = tender;
            if (paid > 0)
            {
                CurrentInfo["sum_zq"] = tender;
            }
            else
            {
                // When nothing is paid, sum_zq gets the sentinel −9999999 instead of the tender
                // amount.
                CurrentInfo["sum_zq"] = -9999999;
            }
            // Reads sum_zq back, so zq_info carries tender only when the sentinel was not written,
            // i.e. when paid is positive; otherwise it is zero.
            CurrentInfo["zq_info"] = CurrentInfo.GetDecimal("sum_zq") > -9999999 ? tender : decimal.Zero; 

            return CurrentInfo;

        }


        /// <summary>
        /// Backing store for CurrentInfo; it starts empty, so salesitems and salestender have
        /// nothing to return until those keys are set.
        /// </summary>
        protected xdic __bill_info = new xdic();
        public List<xdic> sRules = null;
        public long id = 0L;
        public DateTime selldate = DateTime.Now;
        public string posid = string.Empty;
        public string receid = string.Empty;
        public string vip = string.Empty;
        public string card_face = string.Empty;
        public string vip_handset = string.Empty;
        public string vip_type = string.Empty;
        public bool ib_agio = true;
        /// <summary>
        /// Static, so one value applies to every bill in the process.
        /// </summary>
        public static string corpid = string.Empty;
        public string receipt = string.Empty;
        public int state = 0;
        public string nature = string.Empty;
        public string seller = string.Empty;
        public string client = string.Empty;
        public string roomid = string.Empty;
        public string region = string.Empty;
        public decimal rate = 0M;
        public string cardtype = string.Empty;
        public string errmsg = string.Empty;
        public int lastrow = 0;
        public int nums = 0;
        public decimal total = 0M;
        public decimal valiate_pre = 0M;

        private decimal __pay_total;
        public decimal pay_sum = 0M;
        public decimal paid = 0M;
        public decimal realTender = 0M;
        public decimal tender = 0M;
        public decimal rebate = 0M;
        public decimal rulecut = 0M;
        public decimal cxje;
        public decimal skyh = 0M;
        public decimal skje;
        /// <summary>
        /// Percentage applied in the "items" formula; 100 means no discount.
        /// </summary>
        public decimal discount = 100M;
        public int ReturnGoods = 1;
        public int Line_no = 0;
        public int plu = 0;
        public int jjfs = 1;
        public string barcode = string.Empty;
        public string uncode = string.Empty;
        public int sflag = 1;
        public string lastcode = string.Empty;
        public bool showstore = false;
        public string selltype = "单品销售";
        public decimal Maxamou_buy = 0M;
        public bool ab_refresh = false;
        public bool ab_yh = false;
        public decimal amount = 0M;
        public decimal itemnum = 0M;
        public int integral_num;
        public xdic oldReceipt = null;
        public string PriceMode = string.Empty;
        /// <summary>
        /// Shared by all bills and written through sys_profile.RoundFS; empty selects the
        /// one-decimal branch of pay_total.
        /// </summary>
        public static string RoundFS = string.Empty;
        public static DateTime nowdate = DateTime.Now;
        /// <summary>
        /// Shared setting; only the value 2 switches "items" to the discount formula.
        /// </summary>
        public static int DisplayDotNum = 1;
    }

}
