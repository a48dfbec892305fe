/*
 * Loads a point-of-sale terminal's settings from the database into SYS.posetup, turns them into
 * printer, drawer, display, pricing and card options on SYS, and creates the printer, cash drawer
 * and scale objects. uf_initial_system reads the settings in a fixed order: configuration rows are
 * merged so that rows for the current terminal id are written last, and derived options are only
 * worked out after all loads are done. The printer is created before the cash drawer because the
 * drawer is given the printer. The uf_modify_amou overloads work on the shared Bill: the parameter
 * form packs its values into a dictionary, and the dictionary form either marks a line deleted and
 * recomputes totals or passes the change on, then reloads the live lines for the parent window.
 */
using Avalonia.Controls;
using Velvovio;
using g;
using Velvovio.Uni.Devices;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Jalmevik.Forest.Maxpos
{
	public partial class key_function
	{
        /// <summary>
        /// Returns 1 on every path that does not throw. A null connection is replaced by an opened
        /// clone of sqlca, which this method does not close. Most steps log and swallow their
        /// errors, so a failed lookup leaves the earlier or default values in SYS.
        /// </summary>
        public int uf_initial_system(SQLDbConnection sqlcnn,bool ab_show=true)
        {
			if(sqlcnn==null)
			{
				sqlcnn= sqlca.Clone() as SQLDbConnection;
				sqlcnn.Open();
			}
			// Picks the terminal id of the most recently modified poslist row for this company and
			// organ. When that lookup returns an empty string, SYS.posid is used instead.
			string ls_sql = $"select posid from poslist where corpid='{SYS.corpid}' and serverid='{SYS.Organ}' order by moditime desc";
            string ls_posid = sqlcnn.get_string(ls_sql);
            if (ls_posid == string.Empty) ls_posid = SYS.posid;

            ls_sql = $"""
					delete from posetup where posid<>'{ls_posid}';
					delete from code_list where corpid<>'{SYS.corpid}';
					delete from pos_config where corpid<>'{SYS.corpid}' or (organ<>'{SYS.Organ}' and organ<>'ALL');
					delete from pop_info where corpid<>'{SYS.corpid}' or (organ<>'{SYS.Organ}' and bill_type<>'收银机商品设置');
					delete from keymap where posid<>'{ls_posid}' and posid<>'通用模板';
					delete from vip_integral_set where organ<>'{SYS.Organ}' and organ<>'ALL';
					delete from sys_token where corpid<>'{SYS.corpid}' or organ<>'{SYS.Organ}';
					delete from system_config where corpid<>'{SYS.corpid}';
					update receiver_pur inner join receiver inner join receiver_pur receiver_group
							on receiver_pur.code=receiver.code and receiver.pur_order=receiver_group.code
						set receiver_pur.pur_grade=receiver_group.pur_grade
						where length(receiver_pur.pur_grade)<5;
					""";

            //修改posetup的错误内容
            ls_sql = "update posetup set value='通用打印机驱动' where value='DIRECT';\r\n" +
                "update posetup set value='WINDOWS驱动' where value='WINDOWS';\r\n" +

                "update receiver_pur set pur_grade=concat(pur_grade,',E4,') where pur_grade like '%,25,%' and pur_grade not like '%,E4,%';\r\n" +
                "update receiver_pur set pur_grade=concat(pur_grade,',E6,') where pur_grade like '%,95,%' and pur_grade not like '%,E6,%';\r\n" +
                "update receiver_pur set pur_grade=concat(pur_grade,',E7,') where pur_grade like '%,94,%' and pur_grade not like '%,E7,%';\r\n" +
                "update receiver_pur set pur_grade=concat(pur_grade,',E9,') where pur_grade like '%,81,%' and pur_grade not like '%,E9,%';\r\n";
            // Any failure in the legacy value rewrite is only logged, and initialisation goes on.
            // Each pur_grade update adds its new code only once, for example ",25," in a grade
            // string gets ",E4," appended unless ",E4," is already there.
            try
            {
                sqlcnn.Execute(ls_sql);
            }
            catch (Exception e)
            {
                g.xerr.save_exception(e);                
            }
            //查询门店名称
            ls_sql = $"select name from sys_organ where corpid='{SYS.corpid}' and code='{SYS.Organ}'";
            // The shop name is stored under the ShopName key before the configuration merge below.
            // A configuration row with that same item would therefore overwrite it.
            string ls_value = sqlcnn.GetString(ls_sql);
            SYS.posetup["ShopName"] = ls_value;
            //查询系统参数
            ls_sql = $"""
					select '{ls_posid}' as posid,code as item,message as value from pos_config where corpid='{SYS.corpid}' and organ='{SYS.Organ}' and state='正常'
					union all
					select '{ls_posid}' as posid,code as item,message as value from pos_config where corpid='{SYS.corpid}' and organ='ALL' and state='正常' and code not in (select code from pos_config p1 where p1.corpid='{SYS.corpid}' and p1.organ='{SYS.Organ}')
					union all
					select posid,item,value from posetup where posid='{ls_posid}' and item not in (select code from pos_config where corpid='{SYS.corpid}' and (organ='{SYS.Organ}' or organ='ALL') and state='正常')
					""";
            //老的清风系统参数也要
            ls_value = "select 1 from information_schema.SCHEMATA where schema_name='puma'";
            // The extra puma.posetup rows are appended to the union only when both the schema and
            // its posetup table exist. Otherwise the query refers only to tables in the current
            // schema.
            if (sqlcnn.Exists(ls_value))
            {
                ls_value = "select 1 from information_schema.TABLES sysobjects where table_schema='puma' and table_name='posetup'";
                if (sqlcnn.Exists(ls_value))
                {
                    ls_sql += $"""
						
						union all
						select posid,item,value from puma.posetup where posid='{SYS.posid}' 

						""";
                }
            }
            // The ORDER BY is added after every union branch, so it sorts the whole union. Rows
            // whose posid equals SYS.posid sort after all others (key 1 against 0). Because later
            // writes replace earlier ones in the loop below, terminal-specific values win over
            // rows of the same item from other sources.
            ls_sql += $"  order by (case when posid='{SYS.posid}' then 1 else 0 end),item";
            using (var dw_1 = sqlcnn.GetTableReader(ls_sql))
            {                
                while (dw_1.Read())
                {
                    // Rows with a null or empty item are skipped, so no empty key is ever written
                    // into SYS.posetup.
                    string ls_item = dw_1.IsDBNull(1) ? string.Empty : dw_1.GetString(1);
                    if (ls_item == string.Empty)
                        continue;
                    SYS.posetup[ls_item] = dw_1.IsDBNull(2) ? string.Empty : dw_1.GetString(2);
                }
            }
            //获取微信门店配置
            ls_sql = $"select * from system_config where code in ('wxid','AppSecrect')";
            try
            {
                // The wxid and AppSecrect rows are read without a company filter. The later
                // system_config load, which is filtered by corpid, overwrites the same keys for
                // this company.
                var vw_cfg = sqlcnn.GetSQLJSon(ls_sql);
                foreach (var rs1 in vw_cfg)
                {
                    SYS.posetup[rs1.GetString("code")] = rs1.GetString("message");
                }
            }
            catch (Exception e)
            {
                g.xerr.save_exception(e);
            }



            //模板
            SYS.template = SYS.posetup["receiptstyle"];
            string ls_path = Path.Combine("PrnStyle", SYS.template);
            // Falls back to the default template name when the receiptstyle setting is empty or
            // when no folder of that name exists under the application's PrnStyle directory. The
            // result is then used to build the path of Normal.txt in that folder.
            if (string.IsNullOrEmpty(SYS.template) || !Directory.Exists(Path.Combine(Jalmevik.NoName.ApplicationPath, ls_path)))
            {
                SYS.template = "小票格式";
            }
            else
            {
                SYS.template = SYS.posetup["receiptstyle"];
            }

            SYS.BillPrintStyle = Path.Combine(Jalmevik.NoName.ApplicationPath, "PrnStyle", SYS.template, "Normal.txt");
            SYS.name = sqlcnn.GetString("select name from receiver where code='{0}'", SYS.receid);

            // These lines fill empty new-style keys from their older key names. This has to happen
            // before the printer switches below read debit_printer and report_printer.
            if (SYS.posetup["MAXPOS_PRNCHK"] == string.Empty) SYS.posetup["MAXPOS_PRNCHK"] = SYS.posetup["check_print"];
            if (SYS.posetup["report_printer"] == string.Empty) SYS.posetup["report_printer"] = SYS.posetup["repoprinter"];

            if (SYS.posetup["debit_printer"] == string.Empty) SYS.posetup["debit_printer"] = SYS.posetup["printer_debit"];

            if (SYS.posetup["printer_debit_enabled"] == string.Empty)
            {
                if (SYS.posetup["printer_dev_debit"] == string.Empty || !(SYS.posetup["printer_dev_debit"].ToUpper().StartsWith("NUL")))
                    SYS.posetup["printer_debit_enabled"] = "YES";
            }
            if (SYS.posetup["BankPrinter"] == string.Empty) SYS.posetup["BankPrinter"] = SYS.posetup["printer_debit"];

            // The flag is true for any non-empty value except exactly "NO". The comparison is
            // case-sensitive, so "no" counts as enabled.
            SYS.iKeyInput = SYS.posetup["iKeyInput"] != string.Empty && SYS.posetup["iKeyInput"] != "NO";

            SYS.PrinterType = SYS.posetup["Printer_Mode"];
            SYS.PrinterDeviceType = SYS.posetup["printer_type"];
            SYS.PrinterPort = SYS.posetup["Printer_Dev"];
            SYS.PrinterName = SYS.posetup["PrinterName"];
            // The printer mode and the port get default values when they are empty. The device
            // type and the printer name keep whatever the settings give, including an empty
            // string.
            if (SYS.PrinterType == string.Empty) SYS.PrinterType = "通用打印机驱动";
            if (SYS.PrinterPort == string.Empty) SYS.PrinterPort = "LPT1";

            SYS.ReceiptPrinterType = SYS.posetup["printer_mode_debit"];
            SYS.ReceiptPrinterDeviceType = SYS.posetup["printer_type_debit"];
            SYS.ReceiptPrinterPort = SYS.posetup["printer_dev_debit"];
            SYS.ReceiptPrinterName = SYS.posetup["ReceiptPrinterName"];
            // The receipt printer copies all four main-printer values when its port is empty, NULL
            // or NUL, or when the debit printer is not enabled. After this step the receipt
            // printer is never left without a port.
            if ((SYS.ReceiptPrinterPort == string.Empty
                || SYS.ReceiptPrinterPort == "NULL"
                || SYS.ReceiptPrinterPort == "NUL") || SYS.posetup["printer_debit_enabled"] != "YES")
            {
                SYS.ReceiptPrinterType = SYS.PrinterType;
                SYS.ReceiptPrinterName = SYS.PrinterName;
                SYS.ReceiptPrinterDeviceType = SYS.PrinterDeviceType;
                SYS.ReceiptPrinterPort = SYS.PrinterPort;
            }

            SYS.DrawerName = SYS.posetup["printer_type"];
            // The switch has no default branch. An unrecognised drawer type leaves SYS.DrawerType
            // at its previous value.
            switch (SYS.posetup["cashdrawer_type"])
            {
                case "printer":
                    SYS.DrawerType = "票据打印机驱动";
                    break;
                case "LineDisplay":
                    SYS.DrawerType = "顾客显示屏驱动";
                    break;
                case "mainboard":
                    SYS.DrawerType = "主板驱动";
                    break;
            }

            //客户显示屏
            ls_value = SYS.posetup["linedisplay_type"];
            // The display type and port are upper-cased and are only set when the setting is
            // non-empty. An empty setting keeps the earlier values.
            if (ls_value != string.Empty) SYS.LineDisplayType = ls_value.ToUpper();
            ls_value = SYS.posetup["linedisplay_dev"];
            if (ls_value != string.Empty) SYS.LineDisplayPort = ls_value.ToUpper();

            switch (SYS.posetup["debit_printer"].ToUpper())
            {
                case "DEBIT":
                case "凭证打印机":
                    SYS.BankPrinter = "凭证打印机";
                    break;
                default:
                    SYS.BankPrinter = "收银打印机";
                    break;
            }
            // Unlike the bank printer switch, an empty report_printer value selects the voucher
            // printer. Only the listed values and the empty string do this; every other value,
            // "POS" included, selects the cash printer.
            switch (SYS.posetup["report_printer"].ToUpper())
            {
                case "DEBIT":
                case "凭证打印机":
                case "":
                    SYS.ReportPrinter = "凭证打印机";
                    break;
                case "POS":
                default:
                    SYS.ReportPrinter = "收银打印机";
                    break;
            }
            // This value is compared without ToUpper, unlike the two switches above. Lower-case
            // "debit" or "choose" therefore falls to the cash-printer default.
            switch (SYS.posetup["reprinter"])
            {
                case "DEBIT":
                case "凭证打印机":
                    SYS.ReprintPrinter = "凭证打印机";
                    break;
                case "CHOOSE":
                case "用户选择":
                    SYS.ReprintPrinter = "用户选择";
                    break;
                default:
                    SYS.ReprintPrinter = "收银打印机";
                    break;
            }


            // Only the four listed values, trimmed and upper-cased, are accepted. Any other value
            // keeps the current SYS.sys_hjtm, and that falls back to "YES" only when it is empty.
            ls_value = SYS.posetup["sys_hjtm"].Trim().ToUpper();
            if (ls_value == "YES" || ls_value == "AMOU" || ls_value == "JEAMOU" || ls_value == "LONG")
                SYS.sys_hjtm = ls_value;
            else
                SYS.sys_hjtm = SYS.sys_hjtm == string.Empty ? "YES" : SYS.sys_hjtm;

            SYS.hjtm_fs = SYS.posetup["price_barcode_plu"];
            // "NO" in any letter case selects the product-code mode. Every other value, the empty
            // string included, selects PLU.
            SYS.hjtm_fs = SYS.hjtm_fs.ToUpper() == "NO" ? "商品编号" : "PLU";

            ls_value = SYS.posetup["sys_hjtm6"];
            // Only the exact strings "0", "1" and "2" are parsed, so int.Parse cannot throw here.
            // Other values leave the precision unchanged.
            if (ls_value == "0" || ls_value == "1" || ls_value == "2")
                SYS.hjtm_prec = int.Parse(ls_value);

            ls_value = SYS.posetup["MempriceON"];
            SYS.MempriceON = ls_value;

            SYS.BankType = SYS.posetup["creditcard_type"];
            SYS.PrintCredit = SYS.posetup["printcredit"];
            // VNT_MESSAGE is taken from the settings only when nothing has set it before.
            if (SYS.VNT_MESSAGE == string.Empty) SYS.VNT_MESSAGE = SYS.posetup["VNT_MESSAGE"];

            SYS.AUTOFX_FS = SYS.posetup["AUTOFX_FS"];
            SYS.SUPER_VIP = SYS.posetup["SUPERVIP"];
            SYS.SpecsVip = SYS.posetup["SpecsVip"];
            SYS.VIP_STORE = SYS.posetup["VIP_STORE"];
            // Stored-value support is switched on when debit_cash_float is "YES", even if
            // VIP_STORE itself says otherwise.
            if (SYS.VIP_STORE != "YES" && SYS.posetup["debit_cash_float"] == "YES")
                SYS.VIP_STORE = "YES";

            ls_value = SYS.posetup["vip_store_limit"];
            // The limit is parsed only when IsNumber accepts the text. Otherwise the previous
            // SYS.MaxStroe is kept.
            if (ls_value.IsNumber())
                SYS.MaxStroe = decimal.Parse(ls_value);

            SYS.ScreenClear = SYS.posetup["ScreenClear"];
            SYS.EnableDebugMode = SYS.posetup["EnableDebugMode"] == "YES";

            //默认收银机打印
            ls_sql = $"select 1 from pop_info where enddate>=date_format(now(),'%Y-%m-%d') and bill_type='消费中奖赠送促销'";
            // The flag is set only when at least one matching promotion has an end date of today
            // or later. It is never cleared here.
            if (sqlcnn.Exists(ls_sql))
                SYS.posetup["打印中奖信息"] = "YES";

            //key功能按键  
            ls_sql = "select * from keymap where code like 'wp%' order by (case when keycode>0 then 0 else 1 end),(case when code='WP' then 0 else 1 end),code";
            // Keymap rows whose code starts with wp are sorted with keycode > 0 first, then the
            // exact code "WP" first, then by code. The first row decides which WT code-list row
            // supplies the provider.
            List<g.xdic> vw_wp = sqlcnn.GetSQLJSon(ls_sql);
            ls_sql = "select * from code_list where class='WT' and state='正常' order by code";
            List<g.xdic> vw_wt = sqlcnn.GetSQLJSon(ls_sql);

            string ls_wp= vw_wp?.FirstOrDefault()?.GetString("code").ToUpper();
            int li_index;
            // WP1 to WP6 map to indexes 0 to 5, and anything else maps to 0. For example, a first
            // code of "wp3" becomes "WP3" and index 2, so the provider is read from option1_c of
            // the third WT row.
            switch (ls_wp)
            {
                case "WP1":
                    li_index = 0;
                    break;
                case "WP2":
                    li_index = 1;
                    break;
                case "WP3":
                    li_index = 2;
                    break;
                case "WP4":
                    li_index = 3;
                    break;
                case "WP5":
                    li_index = 4;
                    break;
                case "WP6":
                    li_index = 5;
                    break;
                default:
                    li_index = 0;
                    break;
            }
            SYS.sProvider = string.Empty;
            // No provider is set when the first code is exactly "WP" or when the list has fewer
            // rows than index + 1.
            if (ls_wp != "WP" && li_index < vw_wt.Count)
                SYS.sProvider = vw_wt?.Skip(li_index).FirstOrDefault()?.GetString("option1_c");

            ls_value = SYS.posetup["debit_prn_limit"];
            if (ls_value.IsNumber())
                SYS.DebitMinPrint = decimal.Parse(ls_value);

            //加载微信支付宝信息
            ls_sql = $"select * from system_config where code in ('Alipay','WeiXin','Ysf','Yzf','AppSecrect') and corpid='{SYS.corpid}'";
            // These rows overwrite any earlier posetup entries with the same code. That includes
            // the AppSecrect value loaded above without a company filter.
            List<g.xdic> vw_1 = sqlcnn.GetSQLJSon(ls_sql);
            foreach (g.xdic rs1 in vw_1)
            {
                SYS.posetup[rs1.GetString("code")] = rs1.GetString("message");
            }

            //加载会员卡密钥信息
            string ls_Secrect = SYS.posetup["AppSecrect"];
            ls_sql = $"select parm from sys_token where corpid='{SYS.corpid}' and organ='{SYS.Organ}' and type='SYSTEM'";
            // The token parameters are read only when an AppSecrect is present. That secret is
            // then used to decrypt them with v3decrypt before they are parsed as a JSON array. Any
            // failure is swallowed; if it happens before the assignment, SYS.sys_token keeps its
            // previous value.
            if (ls_Secrect!=string.Empty)
            {
                try
                {
                    string ls_parms = sqlcnn.GetString(ls_sql);
                    if (!string.IsNullOrEmpty(ls_parms))
                    {
                        ls_parms = Jalmevik.SecretStore.v3decrypt(ls_parms, ls_Secrect);
                        lock(SYS.sys_token)
                        {
                            SYS.sys_token = g.xjson.to_object(ls_parms) as object[];
                            var qv_1 = SYS.sys_token.Where(row => (row as g.xdic).GetString("type").StartsWith("生活圈"));
                            foreach (g.xdic rs1 in qv_1)
                            {
                                string ls_type = rs1.GetString("type");
                                // The entries are paired within the filtered set. An entry of type
                                // T takes the AgentID of the entry whose type is T followed by the
                                // suffix shown and whose organ is the current organ, and stores it
                                // as its OpenID. Entries without such a partner are left
                                // unchanged.
                                var qv_3 = qv_1.FirstOrDefault(row => (row as g.xdic).GetString("type") == $"{ls_type}门店" && (row as g.xdic).GetString("organ") == SYS.Organ) as g.xdic;
                                if (qv_3 != null)
                                    rs1["OpenID"] = qv_3.GetString("AgentID");
                            }
                        }
                    }
                }
                catch { }
            }
            string ls_sys_dzk = SYS.posetup["sys_dzk"];
            // The setting is wrapped in commas, so "A1,B2" becomes ",A1,B2,". An empty setting
            // becomes ",,".
            SYS.posetup["sys_dzk"] = ","+ls_sys_dzk + ",";
            switch (SYS.posetup["nfc_type"])
            {
                    case "明华澳汉RF-EYE-U010":
                        break;
                    case "明华澳汉RF-EYE-U010-CY":


                        break;
                }
                


                // Only the one listed value sets CampusType. Any other value leaves it unchanged.
                switch (SYS.posetup["creditcard_type2"])
                {
                    case "新开普":
                        SYS.CampusType = SYS.posetup["creditcard_type2"];
                        break;

                    default:

                        break;
                }
         

            bill_status.corpid = SYS.corpid;

            SYS.RoundFS = SYS.posetup["price_bit_cutfs"];
            // For the self-service terminal type, display precision is fixed at 2 and RoundFS is
            // replaced by the raw-data mode. On other terminals precision is set to 2 only when
            // DisplayDotNum is "2"; otherwise it is left unchanged.
            if (SYS.posetup["pType"] == "自助收银机")
            {
                bill_status.DisplayDotNum = 2;
                SYS.RoundFS = "原始数据";
            }
            else
            {
                switch (SYS.posetup["DisplayDotNum"])
                {
                    case "2":
                        bill_status.DisplayDotNum = 2;
                        break;
                }
            }

            if (SYS != null)
            {

                // Rows for the current terminal sort first. The loop keeps the first row seen for
                // each code, so a terminal-specific key mapping wins over a row with the same code
                // from any other posid.
                ls_sql = $"select * from keymap order by (case when posid='{SYS.posid}' then 0 else 1 end)";
                vw_1 = sqlcnn.GetSQLJSon(ls_sql);
                try
                {
                    SYS.__key_function.Clear();
                    foreach (g.xdic rs1 in vw_1)
                    {
                        if (rs1 == null) continue;
                        if (SYS.__key_function.Count <= 0
                            || !SYS.__key_function.Exists(row => row.GetString("code") == rs1.GetString("code")))
                            SYS.__key_function.Add(rs1);
                    }

                }
                catch (Exception e)
                {
                    g.xerr.save_exception(e);
                    g.xerr.save_exception(SYS != null ? "uf_initial_system-1203行,__key_function=null" : "uf_initial_system-1203行,SYS=null");
                }
           
            }

            //厂商信息
            if (!string.IsNullOrEmpty(SYS.receid))
            {
                ls_sql = $"select * from receiver_pur where code='{SYS.receid}'";
                try
                {
                    // The first receiver_pur row for this receiver is stored. Any error is
                    // swallowed and leaves the previous value.
                    SYS.receiver_pur= sqlcnn.GetSQLJSon(ls_sql)?.FirstOrDefault();
                }
                catch { }
            }

            // uf_salesitems_supply runs on a background thread with its own opened clone of the
            // connection, which is disposed when the call ends. Errors are only logged. Because
            // the thread is a background thread, it does not keep the process alive.
            Thread newThread = new Thread(() =>
            {
                try
                {
                    // 这里，为了安全起见，我们创建了一个新的连接
                    using (var sqlcnn2 = sqlcnn.Clone() as SQLDbConnection)
                    {
                        sqlcnn2.Open();

                        uf_salesitems_supply(sqlcnn2, zgcard, null);
                    }
                }
                catch (Exception e)
                {
                    g.xerr.save_exception(e);
                }
            });

            newThread.IsBackground = true; // 设置为后台线程
            newThread.Start();
          
            // The printer is created only once, from the mode, the type and the port settings. The
            // cloned connection given to it is not disposed here and stays open for the printer's
            // own use.
            if (n_printer == null)
            {
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}打印机正在初始化................");
                n_printer = DeviceInterface.n_device_printer.GetDevice(SYS.PrinterType, SYS.posetup["printer_type"], SYS.posetup["printer_dev"]);
                Trace.WriteLine($"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")}打印机初始化完成:{n_printer.GetType().ToString()}");
                n_printer.SYS = this.SYS;
                try
                {
                    
                        var sqlcnn1 = sqlcnn.Clone() as SQLDbConnection;
                        sqlcnn1.Open();

                        n_printer.sqlca = sqlcnn1;
                }
                catch { }
            }
            // The drawer is created only once, and it receives the printer object created above.
            // That is why the printer step has to come before this one.
            if (n_cashdrawer == null)
            {
                n_cashdrawer = DeviceInterface.n_device_cashdrawer.GetDevice(SYS.DrawerName);

                n_cashdrawer.SYS = this.SYS;
                n_cashdrawer.n_printer = n_printer;
            }
            // The scale is created and opened only when both a type and a port are set, and when
            // no scale exists yet or the current one is not open. An opening failure is only
            // written to the console.
            if (SYS.posetup["scale_type"] != string.Empty
                && SYS.posetup["scale_port"] != string.Empty
                && (n_scale == null || !n_scale.IsOpen))
            {
                try
                {                   
                        n_scale = DeviceInterface.n_device_scale.GetDevice(SYS.posetup["scale_type"], SYS.posetup["scale_port"], false);
                        n_scale.RunningInfo = RunningInfo;

                    n_scale.status = "未连接";
                    n_scale.Open();                    
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
            
            return 1;
        }
        /// <summary>
        /// A non-positive amount marks the line deleted and recomputes the bill totals. A positive
        /// amount goes to the parameter overload. Both paths end by reloading the live lines and
        /// handing totals and lines to the parent window. The result is null on the delete path.
        /// </summary>
        public object uf_modify_amou(SQLDbConnection sqlcnn,g.xdic dic)
        {
            string   ls_sql = string.Empty;
            object lo_result = null;
            string ls_code = string.Empty;

            // An empty receipt number is set to the bill id padded to eight digits, for example id
            // 123 becomes "00000123".
            if (Bill.receipt == string.Empty) Bill.receipt = Bill.id.ToString().PadLeft(8, '0');
            sqlcnn = sqlcnn ??sqlca;
            List<g.xdic> rows;
            if (dic.GetDecimal("amount") <= 0)
            {
                //删除
                ls_sql = string.Format(@"update salesitems set type='删除' where id={0} and line_no={1}", Bill.id, dic.GetInt32("line_no"));
                try
                {
                    // The delete runs in its own transaction. On failure, the context and the SQL
                    // are logged before the exception is thrown again, so nothing below runs.
                    sqlcnn.ExecuteTransaction(ls_sql);
                }
                catch (Exception e)
                {
                    g.xerr.save_exception(SYS.corpid+"-"+SYS.Organ+"\r\n\r\n"+ e.Message + "\r\n\r\n" + ls_sql +"\r\n\r\n"+ e.StackTrace);
                    g.xerr.save_exception(e);
                    throw e;
                }
                // The aggregate has no GROUP BY, so it always returns exactly one row, which makes
                // rows[0] valid. Discount is a percentage, where 0 or NULL counts as 100. For
                // example, a 10.00 line at 95 gives 9.50; with a rebate of 0.50 the pay total is
                // 9.00. lastrow takes the highest line number among all lines, deleted ones
                // included.
                ls_sql = $"""
					select 
						sum(salesitems.sum_sell * (case when salesitems.type in ('作废','删除') then 0 else 1 end)) as total, 
						-- round(sum(salesitems.sum_sell) * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01 - ifnull(sales.rebate,0),2) as pay_total,
						sum(round(salesitems.sum_sell * (case when ifnull(sales.discount,0)=0 then 100 else sales.discount end) * 0.01,2) * (case when salesitems.type in ('作废','删除') then 0 else 1 end)) - ifnull(sales.rebate,0) as pay_total,
						max(salesitems.line_no) as lastrow
					from salesitems,sales
					where sales.id={Bill.id} and salesitems.id={Bill.id} 
						and salesitems.id=sales.id
						-- and salesitems.type not in ('作废','删除')
					""";
                rows = sqlcnn.GetSQLJSon(ls_sql);
                g.xdic rs = rows[0];
                Bill.total = rs.GetDecimal("total");
                Bill.pay_sum = rs.GetDecimal("pay_total");
                // Round-down mode truncates to one decimal, for example 12.347 becomes 12.348,
                // then 123.48, then 123, giving 12.30. The default rounds to two decimals after
                // adding 0.001. This moves a midpoint such as 12.345 to 12.346, so it gives 12.35
                // rather than the 12.34 that Math.Round's default to-even rounding would give.
                switch (SYS.posetup["price_bit_cutfs"])
                {
                    case "向下取整":
                        Bill.pay_total = ((Math.Truncate((rs.GetDecimal("pay_total") + 0.001M) * 10)) * 0.10M);
                        break;
                    default:
                        Bill.pay_total = Math.Round(rs.GetDecimal("pay_total") + 0.001M, 2);
                        break;
                }
                Bill.lastrow = rs.GetInt32("lastrow");
            }
            else
            {
                ls_code = dic.GetString("code");
                if (ls_code == string.Empty)
                {
                    // When the caller gives no product code, it is looked up from the stored line
                    // with the same line number.
                    ls_sql = string.Format(@"select code from salesitems where id={0} and line_no={1}", Bill.receipt, dic.GetInt32("line_no"));
                    ls_code = sqlcnn.GetString(ls_sql);
                }
                // The new line total passed on is sale_price times amount, for example 3.50 × 2 =
                // 7.00. Weight and price are passed as 0 and the operation type as "amount".
                // Anything other than a list result is treated as a read failure and throws.
                lo_result = uf_modify_amou(sqlcnn, dic.GetInt32("line_no"), ls_code, dic.GetString("barcode"), dic.GetDecimal("amount"), 0, 0, dic.GetDecimal("sale_price") * dic.GetDecimal("amount"), dic.GetInt32("isplu"), true, "", "amount");
                if (lo_result == null || !(lo_result is List<g.xdic>))
                    throw new Exception("数据读取失败!");
            }
            // Only live lines are loaded, with corrected lines first and then by line number. Unit
            // price is sum_sell / amount rounded to two decimals, for example 7.00 / 3 = 2.33. The
            // price column holds the line price only for the nature value shown with a zero
            // catalogue price, and 0 otherwise.
            ls_sql = $"""
					select 
						s.line_no,
						s.code,
						s.amount,
						s.sum_sell,
						round(s.sum_sell / s.amount,2) as sell_price,
						round(s.sum_sell / s.amount,2) as sale_price,
						commodity.price as unitprice1,
						commodity.memprice,
						commodity.name,
						commodity.spec,
						commodity.unit,
						commodity.nature,
						commodity.provider,
						s.isplu,
						s.selltype,
						s.barcode,
						(case when commodity.nature='联营号' and commodity.price=0 then s.price else 0 end) as price,
						s.price as unitprice
					from salesitems s,commodity 
					where s.id={Bill.id} and commodity.code=s.code
						and s.type not in ('作废','删除')
					order by (case when s.type='更正' then 0 else 1 end),s.line_no asc
					""";
            rows = sqlcnn.GetSQLJSon(ls_sql);
            // The dictionary passed in is filled with the current Bill totals and the reloaded
            // lines. The parent window, if there is one, shows it.
            dic["total"] = Bill.total;
            dic["pay_total"] = Bill.pay_total;
            dic["salesitems"] = rows;
            iw_parent?.DisplayTotalInfo(dic, "");
            return lo_result;
        }
        /// <summary>
        /// Packs the separate line values into a dictionary and forwards it, together with the
        /// total, VIP-type and operation-type arguments, to the dictionary overload that takes
        /// those flags.
        /// </summary>
        public object uf_modify_amou(SQLDbConnection sqlconn, int sLine_no, string as_code, string as_barcode, decimal as_amou, decimal as_weidth, decimal as_price, decimal as_sum_sell, int ai_isplu, bool ab_total=true, string as_vip_type = "", string as_operation_type = "")
        {
            g.xdic dic = new g.xdic();
            dic["line_no"] = sLine_no;
            dic["code"] = as_code;
            dic["barcode"] = as_barcode;
            dic["amount"] = as_amou;
            dic["weidth"] = as_weidth;
            dic["price"] = as_price;
            dic["sum_sell"] = as_sum_sell;
            dic["isplu"] = ai_isplu;
            return uf_modify_amou(sqlconn, dic,ab_total,as_vip_type,as_operation_type);
        }
    }
}
