/*
 * Holds the terminal's configuration: identity, printer and cash-drawer choices, receipt template
 * paths, operating flags and session state. Most members are plain public fields with defaults, so
 * callers read and write them directly. RoundFS is the one link to bill_status: its setter copies
 * the value into the static bill_status.RoundFS, which every bill then uses when pay_total is
 * assigned. ExportJson returns a small dictionary with only the identity fields.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using g;
using Velvovio;
using Jalmevik.Ava;

namespace Jalmevik.Forest.Maxpos
{
    public class sys_profile
    {
        public DateTime starttime = DateTime.Today;
        /// <summary>
        /// Separate from the static bill_status.corpid; assigning this field does not change that
        /// one.
        /// </summary>
        public string corpid = string.Empty;
        public string Organ = string.Empty;
        public string posid = string.Empty;
        public string supervip = string.Empty;
        public string receid = string.Empty;
        public string name = string.Empty;
        public string sys_hjtm = "JEAMOU";
        public string hjtm_fs = "PLU";
        public int hjtm_prec = 1;
        public string sys_status = "销售";
        public string ReadWebOrder = "NO";
        public string template = "小票格式";
        /// <summary>
        /// Public, so writing it directly skips the copy into bill_status; assign through RoundFS
        /// so bills round the same way.
        /// </summary>
        public string __RoundFS = string.Empty;

        public string RoundFS
        {
            get
            {
                return __RoundFS;
            }
            set
            {
                // Updates the static shared by every bill, so amounts assigned to pay_total
                // afterwards, on any bill, use the new rounding; values already stored keep their
                // old rounding.
                bill_status.RoundFS = value;
                __RoundFS =  value;
            }
        }
        public int OrderNum = 0;
        public string computer_type = string.Empty;
        public string computer_mark = string.Empty;
        public string PrinterType = "通用驱动";
        public string PrinterDeviceType = string.Empty;
        public string PrinterName = string.Empty;
        public string PrinterPort = "LPT1";
        public string ReceiptPrinterType = "通用驱动";
        public string ReceiptPrinterDeviceType = string.Empty;
        public string ReceiptPrinterName = string.Empty;

        public string ReceiptPrinterPort = "LPT1";

        // < 开钱箱设置
        public string DrawerType = "打印机开钱箱";
        public string DrawerPrinter = "票据打印机";
        public string DrawerName = string.Empty;

        // 开钱箱设置 >

        // < 银行发票设置
        public string BankType = string.Empty;
        public string PrintCredit = "NO";

        // 银行发票设置 >

        // < 打印机设置
        public string BankPrinter = "收银打印机";
        public string DebitPrinter = "凭证打印机";
        public string ReportPrinter = "凭证打印机";
        public string ReprintPrinter = "收银打印机";
        public string LogoutPrinter = "凭证打印机";

        /// <summary>
        /// These template paths are computed once, when the profile is constructed, from
        /// Velvovio.Platform.ExDiskPath at that moment.
        /// </summary>
        public string BillPrintStyle = g.Utils.EnsurePath(Velvovio.Platform.ExDiskPath,
            "Jalmevik/Touch/PrnStyle/Receipt/Normal.txt");
        
        public string DebitPrintStyle = g.Utils.EnsurePath(Velvovio.Platform.ExDiskPath,
            "Jalmevik/Touch/PrnStyle/Receipt/刷卡凭条.txt");
        
        public string DebitSupplyPrintStyle = g.Utils.EnsurePath(Velvovio.Platform.ExDiskPath,
            "Jalmevik/Touch/PrnStyle/Receipt/续卡凭条.txt");
        
        public string ReceiveRepoStyle = g.Utils.EnsurePath(Velvovio.Platform.ExDiskPath,
            "Jalmevik/Touch/PrnStyle/Receipt/收银日报.txt");
        
        public string LogoutPrintStyle = g.Utils.EnsurePath(Velvovio.Platform.ExDiskPath,
            "Jalmevik/Touch/PrnStyle/Receipt/交班条.txt");

        // < 管理方式设置
        public bool pur_control = true;
        public string OpeationType = string.Empty;
        public string StripDecryptType = "Wusoft";
        public string MempriceON = "NO";

        // 管理方式设置 >

        public string LineDisplayType = string.Empty;
        public string LineDisplayPort = string.Empty;

        public string SpecsVip = "NO";
        public string AUTOFX_FS = "NO";
        public string VNT_MESSAGE = string.Empty;
        public string SUPER_VIP = "NO";
        public string VIP_STORE = "NO";
        public decimal MaxStroe = 20;
        /// <summary>
        /// Same −9999999 value that bill_status uses as its "not set" marker for sum_zq.
        /// </summary>
        public decimal DebitMinPrint = -9999999;
        public string ScreenClear = "YES";
        public bool EnableDebugMode = false;
        public xdicstring posetup = new();
        public bool IsNightMode = false;
        public bool ibRuleMS = false;
        public string CurrentCommand = string.Empty;
        public int ItemsBrowKeyCode = 0;
        public string Pur_grade = string.Empty;
        public string sProvider = string.Empty;
        public string CampusType = string.Empty;
        string __Class = string.Empty;

        public string Class
        {
            get
            {
                // Returns an empty string instead of null, so ExportJson's "class" entry is never
                // null.
                return __Class??"";
            }
            set
            {
                __Class = value;
            }
        }

        /// <summary>
        /// Builds a new dictionary on each call, so changes to the result do not affect the
        /// profile.
        /// </summary>
        public xdic ExportJson()
        {
            xdic rs = new xdic();
            rs["corpid"] = corpid;
            rs["organ"] = Organ;
            rs["posid"] = posid;
            rs["receid"] = receid;
            rs["name"] = name;
            rs["class"] = Class;
            return rs;
        }

        public List<string> provider_list = null;
        public List<xdic> InterfaceList = null;
        /// <summary>
        /// Get-only, so the list object cannot be replaced, though its contents can be changed.
        /// </summary>
        public List<xdic> __key_function { get; } = new();

        public string PriceMode = string.Empty;
        public xdic receiver_pur = null;
        public string SsposOperator = string.Empty;
        public bool iKeyInput = false;
        public DateTime ValiTime = DateTime.Now;
        public string Errmsg = string.Empty;
        public string NetStatus = "联网";
        public string ActionName = string.Empty;
        public string TotalAction = null;
        /// <summary>
        /// Readonly, so code that locks on these objects always locks on the same instance.
        /// </summary>
        public readonly object __locker = new();
        public readonly object __up_locker = new();

        public string ConnectionType = string.Empty;

        /// <summary>
        /// One-slot array; the slot starts null.
        /// </summary>
        public object[] sys_token = new object[1];

        public List<xdic> sys_app = null;
        
        /// <summary>
        /// Fixed list of integer codes, grouped by tens after the single digits.
        /// </summary>
        public int[] selltype = new int[]
        {
            0,
            1, 2, 3, 4, 5, 6, 7, 8, 9,
            22, 23, 24, 25, 26, 27,
            31, 32, 33, 34, 35,
            41, 42, 43, 44, 45,
            51, 52
        };
    }
}
