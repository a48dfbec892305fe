/*
 * Runs the main point-of-sale window: it scans barcodes into an item list, keeps a bill open,
 * takes payments and dispatches function keys. Most state is shared through AppSettings and the
 * key_function object Fun (current bill, system profile, database connection, speech engine), so
 * several windows see the same values. A scan passes through ScanBarcode_Completed, which opens a
 * bill when needed, asks Fun for item rows and fills listdata, or hands payment-style codes to
 * cmbPay_Clicked. Function keys are resolved by sInvoke from the keymap table and passed to
 * w_basic_main_KeyPress. That method logs the key to operator_log, applies payment prechecks, and
 * invokes the matching public method on Fun by reflection before logging the result again.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Drawing.Printing;
using System.ComponentModel.Design;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using static System.Net.Mime.MediaTypeNames;
using System.Runtime.ConstrainedExecution;
using static System.Net.WebRequestMethods;
using System.Runtime.InteropServices.ComTypes;
using System.Resources;
using System.Net.Http;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

using g;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos;
using Jalmevik.Tiger.Forest;
using SSPOS.ViewModels;

namespace Jalmevik.Forest.base_component
{
    /// <summary>
    /// Base window that subclasses extend. Many display and message members here are empty virtual
    /// hooks, so the visible behaviour of a concrete window depends on its overrides.
    /// </summary>
    public class w_pos_main : w_basic_touch, MaxposInterface
    {
        /// <summary>
        /// Reads and writes AppSettings.RunningInfo directly, so every window shares one settings
        /// dictionary and a write here is seen everywhere.
        /// </summary>
        public g.xobsdic RunningInfo { get { return AppSettings.RunningInfo; } set { AppSettings.RunningInfo = value; } }     

        public Jalmevik.Forest.SQLDbConnection sqlca
        {
            // Reopens the shared connection before returning it when its state is Closed or
            // Broken. When AppSettings.sqlca or its BaseConnection is null, both comparisons are
            // false, nothing is reopened and the getter returns null.
            get
            {
                if (AppSettings.sqlca?.BaseConnection?.State == System.Data.ConnectionState.Closed ||
                    AppSettings.sqlca?.BaseConnection?.State == System.Data.ConnectionState.Broken)
                {
                    AppSettings.sqlca.Close();
                    AppSettings.sqlca.Open();     
                }
                return AppSettings.sqlca as SQLDbConnection;
            }
            set { AppSettings.sqlca = value; }
        }
          
        /// <summary>
        /// The bill lives on Fun, not on the window. Assigning a new Fun therefore also changes
        /// which bill this window sees.
        /// </summary>
        protected Jalmevik.Forest.Maxpos.bill_status Bill { get { return Fun.Bill; } set { Fun.Bill = value; } }
        public g.xdic operator_pur = null;
        public Jalmevik.Tiger.Forest.n_speech __speech { get { return AppSettings.__n_speech; } set { AppSettings.__n_speech = value; } }
        public g.xdicstring posetup { get { return Fun.SYS.posetup; } }
        /// <summary>
        /// Rows bound to the item list. filldata adds the rows, DisplayItemInfo merges changes into
        /// them, and the payment and member checks compare their count with the database.
        /// </summary>
        public ObservableCollection<g.xobsdic> listdata { get; } = new ObservableCollection<g.xobsdic>();
        public string txtInput = string.Empty;
        /// <summary>
        /// Forwards to AppSettings.zg, so the connection is shared rather than owned by this
        /// window.
        /// </summary>
        protected BaseConnection hc
        {
            get { return AppSettings.zg; }
            set { AppSettings.zg = value; }
        }
        public Jalmevik.Forest.Maxpos.sys_profile SYS { get { return Fun.SYS; } set { Fun.SYS = value; } }
        public Jalmevik.Forest.Maxpos.DeviceInterface.n_device_cashdrawer n_cashdrawer { get; set; }
        public Jalmevik.Forest.Maxpos.DeviceInterface.n_device_printer n_printer { get { return Fun.n_printer; } set { Fun.n_printer = value; } }
        public Jalmevik.Forest.Maxpos.DeviceInterface.n_device_linedisplay n_linedisplay { get; set; }
        public Jalmevik.Forest.Maxpos.DeviceInterface.n_device_scale n_scale { get; set; }
        public Jalmevik.Forest.Maxpos.key_function Fun
        {
            get { return AppSettings.Fun; }
            set { AppSettings.Fun = value; }
        }

        /// <summary>
        /// Binding dictionary for totals, member text and bill identity. Many methods write into
        /// it, and it is cleared when a sale ends or a bill disappears.
        /// </summary>
        public g.xobsdic bf { get; } = new g.xobsdic();
        public object IsWorkRunning = new object();
        public TextBox CurrentEntry = null;
        public string ScanType = string.Empty;
        public string nonce = string.Empty;
        public SSPOS.IIIDialog DialogPage { get { return AppSettings.DialogPage; } set { AppSettings.DialogPage = value; } }
        public TouchInterface __DialogPage { get { return AppSettings.__DialogPage; } set { AppSettings.__DialogPage = value; } }
        public int LastKeyValue = 0;
        public int row = 0;
        /// <summary>
        /// The order of these steps matters. Fun gets this window and the shared connection first,
        /// so later Fun calls made from this constructor, such as bill queries, use them. Reading
        /// this.sqlca here also reopens a closed connection.
        /// </summary>
        public w_pos_main(xdic _receid, string barcode="")
        {
            string ls_sql = string.Empty, ls_where = string.Empty;
            List<g.xdic> list = null;
            Fun.iw_parent = this;
            Fun.sqlca = this.sqlca;
            this.WindowState = Avalonia.Controls.WindowState.Maximized;
            // The setting is upper-cased before the comparison, so "yes" and "Yes" also remove the
            // window chrome and extend the client area over the title bar.
            if (AppSettings.RunningInfo.GetString("fullscreen").ToUpper() == "YES")
            {
                this.ExtendClientAreaToDecorationsHint = true;
                this.ExtendClientAreaChromeHints = Avalonia.Platform.ExtendClientAreaChromeHints.NoChrome;
                this.ExtendClientAreaTitleBarHeightHint = -1;
            }
            this.WindowState = Avalonia.Controls.WindowState.Maximized;
            this.KeyDown += w_pos_main_KeyDown;
            // Copies the device type from the session so later code can read it from RunningInfo.
            RunningInfo["pType"] = SessionInfo.sInfo["pType"];
            // Creates a profile only when none is shared yet, so an existing profile keeps its
            // values.
            SYS = (SYS ?? new sys_profile());
            // POS identity is loaded only once per shared profile. When posid is already set,
            // corpid, Organ and receid keep their earlier values.
            if (SYS.posid==string.Empty)
            {
                SYS.posid = SessionInfo.posid;
                // The CASE ordering puts the row whose posid matches first, and LIMIT 1 takes it.
                // If no row matches, the first other row is used instead. For example, with posid
                // 'P2' and rows P1 and P2, P2 comes back.
                ls_sql = $"select * from poslist order by (case when posid='{SYS.posid}' then 0 else 1 end) limit 1";
                list = sqlca.GetSQLJSon(ls_sql);
                // When poslist is empty, rq is null, and corpid and Organ become null rather than
                // empty strings.
                var rq = list.FirstOrDefault();
                SYS.corpid = rq?.GetString("corpid");
                SYS.Organ = rq?.GetString("serverid");
                SYS.receid = _receid?.GetString("receid");
            }  

            // Stores a capped layout width on every resize. For example, a width of 1024 stores
            // 780, 600 stores 480, and 400 stores 400, because the cases are tested from top to
            // bottom.
            SizeChanged+= (s1, e1) => {
                g.xobsdic rq = RunningInfo;
                switch ((double)this.Width)
                {
                    case > 720:
                        rq["__width"] = (double)780; break;
                    case > 480:
                        rq["__width"] = (double)480; break;
                    default:
                        rq["__width"] = (double)this.Width; break;
                }
               // The font size is always reset to 60, whatever the width.
               RunningInfo["__fontsize"] = 60;
            };
            // With an empty list this sets total2 to 0, so the binding has a value from the start.
            updatesum();
            // A virtual call from the constructor runs a subclass override before that subclass's
            // own constructor body has run, so overrides must not depend on fields set there.
            LoadWindowConfig();
        }

        /// <summary>
        /// Creates the speech engine once. __speech is stored in AppSettings, so a second window
        /// reuses the first engine. The SpeekType setting is written just before the switch, so the
        /// first case is the one chosen here.
        /// </summary>
        public virtual void LoadWindowConfig()
        {
            SYS.posetup["SpeekType"] = "讯飞";   // c#:SpeechSynthesizer, xv: 讯飞
            if (__speech != null) return;
            switch (SYS.posetup["SpeekType"])
            {
                case "讯飞":
                    __speech = new Jalmevik.Tiger.Forest.n_speech_xf();
                    break;
                default:
                    __speech = new Jalmevik.Tiger.Forest.n_speech_Synthesizer();
                    break;
            }              
        }
        public virtual void w_pos_main_KeyDown(object sender, KeyEventArgs e)
        {

        }
        /// <summary>
        /// Default key hook; it always reports true.
        /// </summary>
        public virtual async Task<bool> OnKeyPress(int ch)
        {
            return await Task.FromResult(true);
        }
        /// <summary>
        /// Runs system initialisation on a thread-pool task, so the caller does not wait. Any
        /// exception is swallowed, so a failing initialisation never reaches the timer.
        /// </summary>
        protected override void TimerReached()
        {
            Task.Run(async () =>
            {
                try
                {
                    this.Fun.uf_initial_system();
                }
                catch
                {
                }
            });
        }
        /// <summary>
        /// Payment entry point. sender is either the pay button, which is disabled until the
        /// finally block, or a barcode string passed from ScanBarcode_Completed and forwarded to
        /// the pay page. li_line_no records Bill.lastrow at the start, so a row added during the
        /// checks can be detected before the dialog opens. Being async void, the caller cannot
        /// await it, and exceptions are handled inside.
        /// </summary>
        public virtual async void cmbPay_Clicked(object sender, global::Avalonia.Interactivity.RoutedEventArgs e)
        {
            int li_rc = 0, li_line_no = Bill.lastrow, li_row = this.listdata.Count;
            string ls_sql = string.Empty, ls_func = string.Empty, ls_provider = string.Empty, ls_vip = string.Empty, ls_rule = string.Empty, ls_barcode=string.Empty;
            Touch.Dialogs.w_pay page = null;
            try
            {
                // Without an open bill or a positive total the method returns quietly. The finally
                // block still runs and resets IsDialogMode.
                if (Bill.id <= 0 || Bill.total <= 0) return;
                if (sender is Button)
                {
                    ((sender as Button)).IsEnabled = false;
                }
                else if (sender is string)
                { 
                    ls_barcode = sender as string;
                }
                // Fun checks the sale items first. Any result other than 1 shows Fun.Errmsg and
                // stops the payment.
                li_rc = Fun.uf_salesitems_verify();
                if (li_rc != 1)
                {
                    Fun.uf_errorwait(Fun.Errmsg);
                    return;
                }
                // Payment is only allowed while the profile status equals the selling status
                // value. Any other status is named in the message.
                if (SYS.sys_status != "销售")
                {
                    this.uf_errorwait("当前处理" + SYS.sys_status + "状态,不允许进行本项操作!");
                    return;
                }
                // Member special pricing runs first when enabled. A negative result cancels the
                // payment.
                if (SYS.posetup["会员特价购"] == "YES")
                {
                    li_rc = Fun.ue_key_hmcx();
                    if (li_rc < 0) return;
                }

                // The flag is reset on every payment and set to YES only when the query below
                // finds a match, so a stale YES from an earlier bill does not carry over.
                SYS.posetup["会员提货设置"] = "NO";
                if (Fun.Bill.vip != string.Empty)
                {
                    // Matches sale items to active promotion rows of this bill type that are valid
                    // today. vip_type matches as a substring or is blank. remark must equal the
                    // card face or the literal '%' (an IN list compares exactly, without
                    // wildcards).
                    ls_sql = $@"select 1 from salesitems,pop_info 
								where salesitems.id={Fun.Bill.id} and pop_info.code=salesitems.code 
									and (pop_info.vip_type like '%{Fun.Bill.vip_type}%' or pop_info.vip_type='') 
									and pop_info.remark in ('{Fun.Bill.card_face}','%')
									and pop_info.bill_type='会员提货设置'
									and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
									and pop_info.startdate<=date_format(now(),'%Y-%m-%d')";
                    if (sqlca.Exists(ls_sql)) SYS.posetup["会员提货设置"] = "YES";
                }

                SYS.posetup["商品叠加特价促销"] = "NO";
                // The bundle and quantity settings hold comma-separated code lists. Their length
                // thresholds (at least 5 and at least 2 characters) decide whether a list is worth
                // checking. The whole check is skipped when Bill.ab_yh is set.
                if ((SYS.posetup["会员提货设置"] == "YES" ||
                    SYS.posetup["商品叠加特价促销"] == "YES" ||
                    SYS.posetup["商品换购促销单"] == "YES" ||
                    SYS.posetup["商品捆绑促销单"].Length >= 5 ||
                    SYS.posetup["商品达量促销单"].Length >= 2)
                    && !Fun.Bill.ab_yh)
                {
                    // 先去排查有没有商品在商品捆绑促销单中
                    ls_sql = $@"select 1 from salesitems where id={Fun.Bill.id} and (',{SYS.posetup["商品捆绑促销单"]},' like concat('%,',salesitems.code,',%') or ',{SYS.posetup["商品达量促销单"]},' like concat('%,',salesitems.code,',%')) ";
                    // The lists are wrapped in commas so only whole codes match. For example, list
                    // '1001,1002' and code '100' give ',1001,1002,' like '%,100,%', which is
                    // false. A match or any enabled flag runs Fun.ue_key_xj, and a result other
                    // than 1 stops the payment.
                    if (sqlca.Exists(ls_sql) || SYS.posetup["会员提货设置"] == "YES" || SYS.posetup["商品换购促销单"] == "YES" || SYS.posetup["商品叠加特价促销"] == "YES")
                    {
                        li_rc = Fun.ue_key_xj();
                        if (li_rc != 1) return;
                    }
                }
                try
                {
                    // When the calculation reports a positive sum_pre, it is applied through
                    // uf_execute_ms, and only a result of 1 lets payment continue.
                    // DisplayTotalInfo in this base class only refreshes pay_total.
                    g.xdic dic= Fun.uf_calculate_ms(sqlca,"aaa") as g.xdic;
                    if (dic !=null && dic.GetDecimal("sum_pre")>0)
                    {
                        li_rc = Fun.uf_execute_ms(dic);
                        if (li_rc != 1) return;
                        DisplayTotalInfo(new g.xdic("items", Fun.Bill.total - dic.GetDecimal("sum_pre")*0, "rulecut", 0));
                    }
                }
                catch (Exception ex)
                { 
                    // Shows the inner exception's message when there is one. WarningException is
                    // shown but not saved. If the reporting itself throws, the empty catch lets
                    // execution continue past this block.
                    try
                    {
                        if (ex.InnerException?.Message == null)
                        {
                            Fun.uf_errorwait(ex.Message);
                        }
                        else
                        {
                            Fun.uf_errorwait(ex.InnerException.Message);
                        }
                        if (!(ex is WarningException))
                        {
                            g.xerr.save_exception(ex);
                        }
                        return;
                    }
                    catch { }
                }
                if (ls_func == "ue_key_xj") { return; }
                // Bag handling runs with ls_func, which is still empty here. A result other than 1
                // stops the payment.
                li_rc = Fun.uf_bags_present(ls_func);
                if (li_rc != 1) return;
                // Auto prepayment from the member card needs the setting to be YES or true (any
                // case) and a member on the bill. A negative result stops the payment.
                if ((SYS.posetup["auto_flpay"].ToUpper() == "YES" || SYS.posetup["auto_flpay"].ToLower() == "true") && Bill.vip != string.Empty)
                {
                    li_rc = await Fun.uf_cardpre_pay(false);
                    if (li_rc < 0) return;
                }
                bf["pay_total"] = Bill.pay_total;
                bf["paid"]= Bill.paid;
                // Outstanding amount clamped at zero. For example, pay_total 100 and paid 120 give
                // 0, while paid 30 gives 70.
                bf["unpay"] = ((Bill.pay_total - Bill.paid) > 0 ? Bill.pay_total - Bill.paid : 0);
                // Bill.lastrow greater than the value captured at entry means items changed while
                // the checks ran.
                if (li_line_no > Bill.lastrow)
                {
                    this.uf_errorwait("商品品项发生变化,请联系技术支持1!");
                    return;
                }
                // Counts the live item rows (two item types are excluded) so the count can be
                // compared with the rows on screen.
                ls_sql = $"select count(*) as nums,sum(sum_sell) as sum_sell from salesitems where id={Bill.id} and type not in ('作废','删除')";
                var sale = sqlca.GetSQLJSon(ls_sql).FirstOrDefault();
                if (sale == null)
                {
                    this.uf_errorwait("商品品项发生变化,请联系技术支持2!");
                    return;
                }
                // A count that differs from listdata means the screen and the database disagree,
                // so payment is refused rather than settling an unseen bill.
                if (sale.GetInt32("nums") != this.listdata.Count)
                {
                    this.uf_errorwait("商品品项发生变化,请联系技术支持3!");
                    return;
                }

                // The session device type picks the handheld pay page for its value and the touch
                // pay page otherwise. Both get bf and the pending barcode.
                switch(Jalmevik.SessionInfo.sInfo.GetString("pType"))
                {
                    case "移动收银机": page = new SSPOS.w_hand_pay(bf, ls_barcode);break;
                    default: page = new SSPOS.w_touch_pay(bf, barcode: ls_barcode);break;
                }
                // Gives the pay page access to Fun through the function map built by InitQuery.
                page.sFunc = InitQuery(bf, "cmbPay_Clicked");
                ls_barcode = string.Empty;
                var rs = await page.ShowDialog(this, 99999, 99999);
                 
                // Marks dialog mode and waits 100 ms, so DisplayItemInfo ignores item refreshes
                // raised while the result is handled. The finally block clears the flag.
                AppSettings.IsDialogMode = true;
                await Task.Delay(100);
                // A result with keys and id 0 is taken as a finished bill, so the totals and the
                // item list are cleared.
                if (rs != null && rs.Keys.Count > 0 && rs.GetInt32("id") == 0)
                {
                    bf.Clear();
                    this.listdata.Clear();
                }
                else if (rs == null && Bill.id > 0)
                {
                    // Dialog cancelled with the bill still open. If the only tenders left are the
                    // pending automatic card entries (status -1), they are deleted and the bill is
                    // reloaded, which undoes the automatic prepayment.
                    if (SYS.posetup["auto_flpay"] .ToUpper()== "YES" || (SYS.posetup["auto_flpay"].ToLower()=="true") && Bill.vip != string.Empty)
                    {
                        ls_sql = $"select 1 from salestender where id={Bill.id} and not (payment='提货卡' and cardtype='05' and status=-1);";
                        if (!sqlca.Exists(ls_sql))
                        {
                            ls_sql = $"delete from salestender where id={Bill.id} and payment='提货卡' and cardtype='05' and status=-1;";
                            sqlca.ExecuteTransaction(ls_sql);
                            Fun.uf_reload_billinfo(Bill.id, null, true);
                        }
                    }
                }
                else if (rs == null && Bill.id <= 0)
                {  
                    bf.Clear();
                    this.listdata.Clear();
                }
            }
            catch (System.Exception ex)
            {
                // Any unexpected error is shown with its full text in a message box, not thrown
                // out of the async void handler.
                await MsgBox("click ->\n" + ex?.ToString(), "确定", "取消");
            }
            finally
            {
                if (sender is Button)
                {
                    ((sender as Button)).IsEnabled = true;
                }
                AppSettings.IsDialogMode = false;
            }
        }
        /// <summary>
        /// Builds the function map passed to dialogs. Only "cmbPay_Clicked" adds an entry, which
        /// returns Fun. Any other type gives an empty dictionary.
        /// </summary>
        protected override Dictionary<string, Func<object, object>> InitQuery(g.xdic rq, string as_type = "")
        {
            Dictionary<string, Func<object, object>> obj1 = new Dictionary<string, Func<object, object>>();
            switch (as_type)
            {
                case "cmbPay_Clicked":
                    obj1["cmbPay_Clicked"] = (o) => { return this.Fun; };
                    break;
            }
            return obj1;
        }
        /// <summary>
        /// Member entry from a button. The bill's JSON is taken before entry, so any exception,
        /// including the three consistency checks, restores the previous member fields on both Bill
        /// and bf. Errors inside the key itself are already shown by sInvoke and do not reach this
        /// catch.
        /// </summary>
        public virtual async Task cmbVipCard_Clicked(object sender, RoutedEventArgs e)
        {
            xdic rs = null;
            string ls_sql = string.Empty,ls_provider= string.Empty,ls_vip= string.Empty;
            int li_line_no = Bill.lastrow;
            try
            {
                if (sender is Button)
                {
                    ((sender as Button)).IsEnabled = false;
                }
                rs = Bill.ExportJson();
                // Goes through keymap lookup and reflection, so the ue_key_customerid override on
                // this window runs, followed by the key logging in w_basic_main_KeyPress.
                await this.sInvoke("ue_key_customerid");
                bf["total"] = Bill.total;
                bf["pay_total"] = Bill.pay_total;
                bf["pay_sum"] = Bill.pay_sum;

                bf["card_face"] = Bill.card_face;
                if (li_line_no > Bill.lastrow) throw new Exception("商品品项发生变化,请联系技术支持1!");
                ls_sql = $"select count(*) as nums,sum(sum_sell) as sum_sell from salesitems where id={Bill.id} and type not in ('作废','删除')";
                var sale = sqlca.GetSQLJSon(ls_sql).FirstOrDefault();
                if (sale == null) throw new Exception("商品品项发生变化,请联系技术支持2!");
                if (sale.GetInt32("nums") != this.listdata.Count) throw new Exception("商品品项发生变化,请联系技术支持3!");
            }
            catch (Exception ex)
            {
                Bill.vip = rs.GetString("vip");
                Bill.card_face = rs.GetString("card_face");
                Bill.nature = rs.GetString("nature");
                Bill.vip_type = rs.GetString("vip_type");
                bf["vip"] = rs.GetString("vip");
                bf["card_face"] = rs.GetString("card_face");
                bf["nature"] = rs.GetString("nature");
                bf["vip_type"] = rs.GetString("vip_type");
                // Member text is empty when the restored bill had no card face; otherwise it shows
                // the card face.
                bf["vip_info"] = rs.GetString("card_face") == string.Empty ? "" : "会员:" + rs.GetString("card_face");

                Fun.uf_operator_log(ex.Message);
                this.uf_errorwait(ex.Message);

            }
            finally
            {
                if (sender is Button)
                {
                    ((sender as Button)).IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Applies a member to the bill, creating a bill for this POS first when none is open. Once
        /// anything has been paid, uf_customerid runs with false and the item list is left as it
        /// is. Otherwise the list is rebuilt from obj["salesitems"]. When that entry is not a
        /// List&lt;g.xdic&gt;, filldata receives null and the list stays empty.
        /// </summary>
        public virtual void ModifyVipInfo(g.xdic obj)
        {
            xdic xdic = new g.xdic();
            xdic["posid"] = SYS.posid;
            if (Bill.id <= 0) Fun.uf_initial_bill(this.sqlca, xdic);

            bf["card_face"] = obj["card_face"];

            bf["id"] = Bill.id;
            bf["receipt"] = Bill.receipt;
            bf["VipTips"] = 0;
            if (Bill.paid > 0)
            {
                Fun.uf_customerid(obj, sqlca, false);
            }
            else
            {
                Fun.uf_customerid(obj, sqlca, true);
                List<g.xdic> L = obj["salesitems"] as List<g.xdic>;
                this.listdata.Clear();
                filldata(L);
                bf["total"] = obj["total"];
                bf["pay_total"] = obj["pay_total"];
                bf["pay_sum"] = obj["pay_sum"];
            }
        }
        /// <summary>
        /// Appends rows and numbers them after the highest existing "no". For example, existing
        /// numbers 1, 2 and 5 make two new rows 6 and 7. The number is also written back into the
        /// source dictionaries. A null sequence adds nothing.
        /// </summary>
        public virtual void filldata(System.Collections.IEnumerable L)
        {
            int li_no = 0;
            if (L == null) return;
            if (listdata.Count >0)
            {
                li_no = this.listdata.Max(row => ((global::g.xdic)row).GetInt32("no"));
            }
            li_no++;

            foreach(g.xdic obj in L)
            {
                obj["no"] = li_no;
                g.xobsdic obj1 = new g.xobsdic();
                // The handler is attached to each new row, so later changes to its amount
                // recompute total2.
                obj1.PropertyChanged += D_PropertyChanged;
                foreach (KeyValuePair<string, object> item in (g.xdic)obj)
                {
                    obj1[item.Key] = item.Value;
                }
                obj1["font-width"] = RunningInfo["width"];
                // Barcode width is 70% of the running width. For example, a width of 400 gives
                // 280.
                obj1["barcode-width"] = RunningInfo.GetDecimal("width") * 0.7m;
                this.listdata.Add(obj1);
                li_no++;
            }
        }
        /// <summary>
        /// Only the indexer change for the "amount" key triggers a recount. A change to sum_sell
        /// alone leaves total2 as it was.
        /// </summary>
        private void D_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Item[amount]")
            {
                updatesum();
            }
        }
        /// <summary>
        /// total2 is the sum of amount times sum_sell over all rows. For example, rows (2 × 3.5)
        /// and (1 × 4) give 11. An empty list gives 0.
        /// </summary>
        private void updatesum()
        {
            decimal Total = 0;
            foreach (g.xobsdic item in listdata)
            {
                Total += item.dec("amount") * item.dec("sum_sell");
            }
            this.bf["total2"] = Total;
        }
        protected void onlistclear()
        {
        }
        /// <summary>
        /// Both parameters are ignored. The member tip flag is set and the card face cleared.
        /// </summary>
        public virtual void ResetSurface(object dws = null, string dropcolumn = "")
        {
            this.bf["VipTips"] = 1;
            this.bf["card_face"] = "";
        }
        public virtual void SetStatusBarInfo(object obj1)
        {
        }

        /// <summary>
        /// Ignored while a payment dialog result is handled. A list with ai_row -1 replaces all
        /// rows. Any other list merges its fields into rows with the same line_no: an incoming
        /// line_no 3 updates every row numbered 3, and none when no row has that number. Non-list
        /// input changes nothing.
        /// </summary>
        public virtual void DisplayItemInfo(object obj1, string as_value = "", int ai_row = 0)
        {
            int li_line_no = 0;
            if (AppSettings.IsDialogMode) return;
            if (obj1 is List<g.xdic> && ai_row == -1)
            {
                this.listdata.Clear();
                this.filldata(obj1 as List<g.xdic>);
                bf["pay_total"] = Fun.Bill.pay_total;
                // Fun.Bill.ExportJson is given bf, after pay_total has been set from the bill.
                Fun.Bill.ExportJson(bf);
            }
            else if (obj1 is List<g.xdic>)
            {
                foreach (xdic obj in obj1 as List<g.xdic>)
                {
                    li_line_no = obj.GetInt32("line_no");

                    var rows = ((IEnumerable<g.xobsdic>)this.listdata).Where(row => row.GetInt32("line_no") == li_line_no);

                    foreach(xobsdic iobj in rows)
                    {
                        foreach(var item in obj)
                        {
                            iobj[item.Key] = item.Value;
                        }
                    }
                }
                bf["pay_total"] = Fun.Bill.pay_total;
                Fun.Bill.ExportJson(bf);
            }
            Console.WriteLine("aaaaa");
        }
        public virtual void DisplayPaymentInfo(object obj1, string as_value = "")
        {
        }
        /// <summary>
        /// Both overloads ignore their argument and only copy the bill's pay_total into bf.
        /// </summary>
        public virtual void DisplayTotalInfo(g.xdic rs)
        {
            bf["pay_total"] = Fun.Bill.pay_total;
        }
        public virtual void DisplayTotalInfo(object obj1, string as_value = "")
        {
            bf["pay_total"] = Fun.Bill.pay_total;
        }
        public virtual void DisplayBillInfo(object obj1, string as_value = "")
        {
        }
        public virtual void DisplayVipInfo(object obj1, string as_value = "")
        {
        }
        public virtual void DiaplayCurrentInfo(object obj1, string as_value = "")
        {
        }
        /// <summary>
        /// Runs a function either from a keymap row or from a program name. For a name, the keymap
        /// row for this POS is preferred, as in the constructor query. Input of any other type
        /// leaves an empty dictionary, which ends at the "not defined" message. Only names starting
        /// with "ue_key_" go further.
        /// </summary>
        public async Task sInvoke(object obj1)
        {
            string ls_sql = string.Empty, ls_data = string.Empty;
            g.xdic rq = new g.xdic();
            int li_rc = 0;
            if (obj1 is g.xdic)
            {
                rq = obj1 as g.xdic;
            }
            else if (obj1 is string)
            {
                ls_sql = $"select * from keymap where program='{obj1 as string}' order by (case when posid='{SYS.posid}' then 0 else 1 end)";
                List<g.xdic> list = sqlca.GetSQLJSon(ls_sql);
                rq = list.FirstOrDefault();
            }
            if (rq == null || rq.GetString("program") == string.Empty)
            {
                this.uf_errorwait("功能未定义");
                return;
            }
            ls_data = rq.GetString("program");
            if (!ls_data.StartsWith("ue_key_")) return;
            // Setting keyvalue to 999 gets past the keyvalue > 0 check in w_basic_main_KeyPress,
            // which ignores zero or negative values.
            rq["keyvalue"] = 999;
            Fun.ParmInfo = new g.xdic();
            // A public method on this window with the same name runs first and must return
            // Task<int>. Only a result of 1 lets the key continue, so a window method can veto the
            // Fun action. Without such a method, the key goes straight to w_basic_main_KeyPress.
            System.Reflection.MethodInfo mi = this.GetType().GetMethod(ls_data);
            try
            {
                if (mi != null)
                {
                    Task<int> task = (Task<int>)mi.Invoke(this, null);
                    li_rc = await task;
                    if (li_rc != 1) return;
                    w_basic_main_KeyPress(rq);
                }
                else
                {
                    w_basic_main_KeyPress(rq);
                }
            }
            catch (Exception ex)
            {
                // A failed cast or any error from the window method or the key handling is shown,
                // not rethrown.
                this.uf_errorwait(ex);
            }
        }
        /// <summary>
        /// Central key dispatcher. It logs the key to operator_log, may divert to pending online
        /// payments, maps repeated presses to a follow-up function, runs payment prechecks, invokes
        /// the Fun method of that name by reflection, and logs again in finally. rq must be a
        /// g.xdic; keyvalue 0 or less ends it quietly.
        /// </summary>
        public virtual void w_basic_main_KeyPress(object sender)
        {
            string ls_sql = string.Empty, ls_code = string.Empty, ls_program = string.Empty, ls_notes = string.Empty, ls_next = string.Empty;
            g.xdic rq = sender as g.xdic;
            int li_keyvalue = 0, li_loop = 0, li_rc = 0;
            System.Reflection.MethodInfo mi = null;
            li_loop = rq.GetInt32("loop");
            li_keyvalue = rq.GetInt32("keyvalue");
            if (li_keyvalue <= 0) return;
            ls_code = rq.GetString("code");
            ls_program = rq.GetString("program");
            ls_notes = rq.GetString("notes");
            uf_errornowait(ls_notes, true);
            rq["corpid"] = SYS.corpid;
            rq["id"] = Fun.Bill.id;
            rq["receipt"] = Fun.Bill.receipt;
            rq["line_no"] = Fun.Bill.lastrow;
            rq["oprtime"] = DateTime.Now;
            rq["posid"] = SYS.posid;
            rq["oprcode"] = SYS.receid;
            rq["oprname"] = SYS.name;
            // Backslashes and single quotes in the entry text are replaced so the text can go into
            // the generated insert as a plain value.
            rq["txtinfo"] = CurrentEntry == null ? "" : CurrentEntry?.Text?.Replace("\\", "/")?.Replace("'", "#");
            rq["cmd"] = ls_program;
            rq["cmdname"] = ls_notes;
            rq["oprinfo"] = "";
            ls_sql = ForestJson.to_sql(rq, "operator_log", "", "corpid,id,line_no,oprtime,posid,oprcode,oprname,txtinfo,cmd,cmdname,oprinfo");
            sqlca.ExecuteTransaction(ls_sql);
            // Only with an open bill that has a receipt does the pending online payment check run.
            // The browse, query, suspend, withdraw and lock keys skip it.
            if (Fun.Bill.id > 0 && Fun.Bill.receipt != string.Empty)
            {
                switch (ls_program)
                {
                    case "ue_key_itemsbrow":
                    case "ue_key_cardquery":
                    case "ue_key_dataquery":
                    case "ue_key_suspend":
                    case "ue_key_withdrawing":
                    case "ue_key_screenlock":
                        break;
                    default:
                        try
                        {
                            // Finds online orders for this receipt still at status 0 that have no
                            // live tender on the bill. The first one goes to GetOnlinePayResult
                            // and the key is dropped, so a pending payment is resolved before any
                            // other function runs.
                            ls_sql = $"select payment,billid,resume,(case when payment in ('支付宝','微支付','翼支付','储值卡','银联云闪付','QQ钱包','微卡券','积分','数币') then payment else paytype end) as paytype from vip_orders where receipt='{Fun.Bill.receipt}' and status=0 and paytype not in ('信用卡','电子钱包','') and billid not in (select billid from salestender where id={Fun.Bill.id} and status<>-1);";
                            List<g.xdic> orders = sqlca.GetSQLJSon(ls_sql);
                            if (orders != null && orders.Count > 0)
                            {
                                GetOnlinePayResult(orders.FirstOrDefault());
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            // IndexOf greater than 0 means the text appears after the start of the
                            // message. In that case the vip_orders table is dropped and rebuilt,
                            // errors during the rebuild are ignored, and the key continues. Any
                            // other error is rethrown to the caller, which shows it in sInvoke.
                            if (ex.Message.IndexOf("is corrupted") > 0)
                            {
                                ls_sql = "flush tables;drop table if exists vip_orders;\r\n" +
                                    "create table VIP_ORDERS\r\n" +
                                    "(\r\n" +
                                    "ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,\r\n" +
                                    "PAYTYPE VARCHAR(20) NOT NULL,\r\n" +
                                    "BUSDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,\r\n" +
                                    "BILLID VARCHAR(30) NOT NULL UNIQUE,\r\n" +
                                    "ORGAN VARCHAR(20) DEFAULT '' NOT NULL,\r\n" +
                                    "DEPART VARCHAR(20) DEFAULT '' NOT NULL,\r\n" +
                                    "POSID VARCHAR(20) NULL,\r\n" +
                                    "RECEID VARCHAR(20) NULL,\r\n" +
                                    "RECEIPT VARCHAR(20) NULL,\r\n" +
                                    "DEBITTYPE VARCHAR(20) NULL,\r\n" +
                                    "PAYMENT VARCHAR(20) NULL,\r\n" +
                                    "CARD_ID VARCHAR(32) NOT NULL,\r\n" +
                                    "CARD_FACE VARCHAR(32) NOT NULL,\r\n" +
                                    "PARM TEXT NULL,\r\n" +
                                    "SUM_PAY NUMERIC(12,2) DEFAULT 0 NOT NULL,\r\n" +
                                    "STATE INT DEFAULT 1 NOT NULL,\r\n" +
                                    "RESUME VARCHAR(20) NULL,\r\n" +
                                    "STATUS INT DEFAULT 0 NOT NULL,\t\r\n" +
                                    "ISUPLOAD INT DEFAULT 0 NOT NULL,\r\n" +
                                    "PROCTIME DATETIME NULL,\r\n" +
                                    "PRORESULT VARCHAR(500) NULL,\r\n" +
                                    "MONEY_INFO TEXT NULL,\r\n" +
                                    "REMARK VARCHAR(50) NULL,\r\n" +
                                    "MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP\r\n" +
                                    ");\r\n" +
                                    "CREATE INDEX BUSDATE ON VIP_ORDERS(BUSDATE);\r\n" +
                                    "CREATE INDEX DEPART ON VIP_ORDERS(DEPART);\r\n" +
                                    "CREATE INDEX RECEIPT ON VIP_ORDERS(RECEIPT);\r\n" +
                                    "CREATE INDEX PROCTIME ON VIP_ORDERS(PROCTIME);\r\n" +
                                    "CREATE INDEX MODITIME ON VIP_ORDERS(MODITIME);";
                                try
                                {
                                    sqlca.Execute(ls_sql);
                                }
                                catch
                                {
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }
                        break;
                }
            }
            // Repeated presses (loop > 0) switch to a follow-up function. For example, loop 1 on
            // ue_key_vipcard runs ue_key_storedpay. Logout and logoff go to the key map only when
            // loop exceeds 2, and keys not listed keep their own program.
            ls_next = string.Empty;
            switch (ls_program)
            {
                case "ue_key_billrecur":
                    ls_next = "ue_key_billrecur_withwkq";
                    break;
                case "ue_key_vipcard":
                case "ue_key_customerid":
                    ls_next = "ue_key_storedpay";
                    break;
                case "ue_key_clearbalance":
                    ls_next = "ue_key_clearbalanceandvip";
                    break;
                case "ue_key_logout":
                case "ue_key_logoff":
                    ls_next = li_loop > 2 ? "ue_key_keymap" : "";
                    break;
                case "ue_key_storedcard":
                    ls_next = "ue_key_cardpre_pay";
                    break;
                case "ue_key_integral_pay":
                    ls_next = "ue_key_integral_comm";
                    break;
                case "ue_key_wallet":
                case "ue_key_wallet1":
                case "ue_key_wallet2":
                case "ue_key_wallet3":
                case "ue_key_wallet4":
                case "ue_key_wallet5":
                case "ue_key_wallet6":
                    ls_next = "ue_key_wallet_choose";
                    break;
                case "ue_key_quantity":
                case "ue_key_amount":
                    ls_next = "ue_key_opendevice";
                    break;
                case "ue_key_functionswitch":
                    ls_next = "ue_key_functionchoose";
                    break;
                case "ue_key_wkq_choose":
                case "ue_key_wkq":
                    ls_next = "ue_key_wkq_choose1";
                    break;
                case "ue_key_djq":
                case "ue_key_djq_choose":
                    ls_next = "ue_key_djq_choose";
                    break;
            }
            if (li_loop > 0 && ls_next != string.Empty) ls_program = ls_next;
            switch (ls_program)
            {
                // Payment keys get the same item, status, member special and promotion checks as
                // cmbPay_Clicked. Here the promotion step is triggered only by the member pickup
                // flag and the bundle and quantity lists.
                case "ue_key_alipay":
                case "ue_key_bankmis":
                case "ue_key_bankpay":
                case "ue_key_bankwalt":
                case "ue_key_bankyd":
                case "ue_key_bestpay":
                case "ue_key_cardyq":
                case "ue_key_campus":
                case "ue_key_cheque":
                case "ue_key_coupons":
                case "ue_key_cash":
                case "ue_key_creditcard":
                case "ue_key_debitcard":
                case "ue_key_djzf":
                case "ue_key_discounts":
                case "ue_key_dyq":
                case "ue_key_dzq":
                case "ue_key_ffzf":
                case "ue_key_foreign":
                case "ue_key_groupbuy":
                case "ue_key_jdfk":
                case "ue_key_jhzk":
                case "ue_key_jhdiscount":
                case "ue_key_jawbone":
                case "ue_key_integral_pay":
                case "ue_key_magcard":
                case "ue_key_mlgpay":
                case "ue_key_qqfk":
                case "ue_key_storedcard":
                case "ue_key_cardpre_pay":
                case "ue_key_storedpay":
                case "ue_key_smzf":
                case "ue_key_total":
                case "ue_key_transfer":
                case "ue_key_wallet":
                case "ue_key_wallet1":
                case "ue_key_wallet2":
                case "ue_key_wallet3":
                case "ue_key_wallet4":
                case "ue_key_wallet5":
                case "ue_key_wallet6":
                case "ue_key_weixin":
                case "ue_key_wxzf":
                case "ue_key_wkq":
                case "ue_key_wkqfk":
                case "ue_key_xj":
                case "ue_key_yhq":
                case "ue_key_yzf":
                case "ue_key_ysf":
                case "ue_key_zfbfk":
                case "ue_key_zkq":
                case "ue_key_payment":
                    li_rc = Fun.uf_salesitems_verify();
                    if (li_rc != 1)
                    {
                        this.uf_errorwait(Fun.Errmsg);
                        return;
                    }
                    if (SYS.sys_status != "销售")
                    {
                        this.uf_errorwait("当前处理" + SYS.sys_status + "状态,不允许进行本项操作!");
                        return;
                    }
                    if (SYS.posetup["会员特价购"] == "YES")
                    {
                        li_rc = Fun.ue_key_hmcx();
                        if (li_rc < 0) return;
                    }
                    SYS.posetup["会员提货设置"] = "NO";
                    if (Fun.Bill.vip != string.Empty)
                    {
                        ls_sql = $@"select 1 from salesitems,pop_info 
								where salesitems.id={Fun.Bill.id} and pop_info.code=salesitems.code 
									and (pop_info.vip_type like '%{Fun.Bill.vip_type}%' or pop_info.vip_type='') 
									and pop_info.remark in ('{Fun.Bill.card_face}','%')
									and pop_info.bill_type='会员提货设置'
									and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
									and pop_info.startdate<=date_format(now(),'%Y-%m-%d')";
                        if (sqlca.Exists(ls_sql)) SYS.posetup["会员提货设置"] = "YES";
                    }
                    if ((SYS.posetup["会员提货设置"] == "YES" ||
                        SYS.posetup["商品捆绑促销单"].Length >= 5 ||
                        SYS.posetup["商品达量促销单"].Length >= 2)
                        && !Fun.Bill.ab_yh)
                    {
                        ls_sql = $@"select 1 from salesitems where id={Fun.Bill.id} and (',{SYS.posetup["商品捆绑促销单"]},' like concat('%,',salesitems.code,',%') or ',{SYS.posetup["商品达量促销单"]},' like concat('%,',salesitems.code,',%')) ";
                        if (sqlca.Exists(ls_sql) || SYS.posetup["会员提货设置"] == "YES")
                        {
                            li_rc = Fun.ue_key_xj();
                            if (li_rc != 1) return;
                        }
                    }
                    try
                    {
                        g.xdic dic = Fun.uf_calculate_ms(sqlca, "aaa") as g.xdic;
                        if (dic != null && dic.GetDecimal("sum_pre") > 0)
                        {
                            li_rc = Fun.uf_execute_ms(dic);
                            if (li_rc != 1) return;
                            DisplayTotalInfo(new g.xdic("items", Fun.Bill.total - dic.GetDecimal("sum_pre") * 0, "rulecut", 0));
                        }
                    }
                    catch (Exception ex)
                    {
                        try
                        {
                            if (ex.InnerException?.Message == null)
                            {
                                this.uf_errorwait(ex.Message);
                            }
                            else
                            {
                                this.uf_errorwait(ex.InnerException.Message);
                            }
                            if (!(ex is WarningException))
                            {
                                // The program name is saved as its own entry before the exception,
                                // so the saved log shows which key failed.
                                g.xerr.save_exception(new Exception(ls_program));
                                g.xerr.save_exception(ex);
                            }
                            return;
                        }
                        catch { }
                    }
                    // For this key the promotion steps above already ran Fun.ue_key_xj when
                    // needed. It only clears the entry box and returns without the reflection
                    // call.
                    if (ls_program == "ue_key_xj")
                    {
                        CurrentEntry.Text = string.Empty;
                        return;
                    }
                    break;
            }
            // Looks up a public method on Fun with the program's exact name and calls it without
            // arguments. An int result becomes li_rc. Any other result, including a Task from an
            // async method that is not awaited, counts as 1.
            mi = Fun.GetType().GetMethod(ls_program);
            if (mi != null)
            {
                try
                {
                    Fun.CurrentProcessName = ls_program;
                    object result = mi.Invoke(Fun, null);
                    if (result is int)
                    {
                        li_rc = (int)result;
                    }
                    else
                    {
                        li_rc = 1;
                    }
                }
                catch (Exception ex)
                {
                    // MethodInfo.Invoke wraps exceptions from the called method in
                    // TargetInvocationException, so the inner message is the one that describes
                    // the failure. The return here still runs the finally logging.
                    try
                    {
                        if (ex.InnerException?.Message == null)
                        {
                            this.uf_errorwait(ex.Message);
                        }
                        else
                        {
                            this.uf_errorwait(ex.InnerException.Message);
                        }
                        if (!(ex is WarningException))
                        {
                            g.xerr.save_exception(ex);
                        }
                        return;
                    }
                    catch { }
                }
                finally
                {
                    // Runs whether the call succeeded or failed. It clears the entry box and logs
                    // item count, pay total and Fun.ParmInfo as JSON cut to 2000 characters. For
                    // example, a 3000-character JSON keeps its first 2000.
                    if (CurrentEntry != null) CurrentEntry.Text = string.Empty;
                    rq = new g.xdic();
                    rq["corpid"] = SYS.corpid;
                    rq["id"] = Fun.Bill.id;
                    rq["receipt"] = Fun.Bill.receipt;
                    rq["line_no"] = Fun.Bill.lastrow;
                    rq["oprtime"] = DateTime.Now;
                    rq["posid"] = SYS.posid;
                    rq["oprcode"] = SYS.receid;
                    rq["oprname"] = SYS.name;
                    rq["txtinfo"] = $"nums:{Bill.lastrow},pay_total:{Bill.pay_total}";
                    rq["cmd"] = ls_program;
                    rq["cmdname"] = "";
                    rq["oprinfo"] = g.xapi.left(g.xjson.to_string(Fun.ParmInfo), 2000);
                    Fun.uf_operator_log(rq);
                }
            }
            else
            {
                // A program name with no matching Fun method is reported with the name appended.
                this.uf_errorwait("功能未指定" + ls_program);
            }
        }
        public virtual void GetOnlinePayResult(g.xdic rs)
        {
           
        }
        /// <summary>
        /// Default non-blocking message only writes to the console; aHide is not used.
        /// </summary>
        public virtual void uf_errornowait(string as_msg, bool aHide = false)
        {
            Console.WriteLine(as_msg);
        }
        public virtual void uf_errorwait(string as_msg,bool aHide=false)
        {
        }
        public virtual void uf_errorwait(System.Exception ex, bool aHide = false)
        {
        }
        public virtual async void ScanButton_Clicked(object sender, EventArgs e)
        {


        }
        /// <summary>
        /// Handles a scanned code passed as a string. Other sender types and empty codes are
        /// ignored. With DiscBarType YES, some code shapes are treated as payment codes and sent to
        /// cmbPay_Clicked. Everything else is looked up as an item, opening a bill first when none
        /// exists. An application state of disabled stops the scan with the stored message.
        /// </summary>
        public virtual async Task ScanBarcode_Completed(object sender, EventArgs e)
        {
            string ls_barcode = string.Empty, ls_sql = string.Empty, ls_provider = string.Empty;
            int li_row = 0;
            bool lb_pay = false;
            if (sender is string)
            {
                ls_barcode = sender as string;
            }
            if (ls_barcode == string.Empty) return;
            Fun.iCommand = ls_barcode;
            if (AppSettings.ApplicationInfo.GetString("state") == "禁用")
            {
                uf_errorwait(AppSettings.ApplicationInfo.GetString("error_message"));
                return;
            }
            g.xdic rs = new g.xdic();
            try
            {
                // An 18-character code is checked only when DiscBarType is YES. With the LONG
                // setting, a numeric code whose characters at index 2 to 6 equal those at index 12
                // to 16 stays an item code.
                if (this.Fun.iCommand.Length == 18 && SYS.posetup["DiscBarType"] == "YES")
                {
                    if (SYS.sys_hjtm =="LONG" && base_function.IsNumber(Fun.iCommand) && this.Fun.iCommand.Substring(2, 5) == this.Fun.iCommand.Substring(12, 5))
                    {
                    }
                    else switch (this.Fun.iCommand.Substring(0, 2))
                    {
                        // For the listed two-character prefixes, the code is a payment code unless
                        // the characters at index 13 to 15 are "000".
                        case "01":
                        case "10":
                        case "11":
                        case "12":
                        case "13":
                        case "14":
                        case "28":
                        case "20":
                        case "51":
                        case "62":
                        case "91":
                            if (this.Fun.iCommand.Substring(13, 3) == "000") { break; }
                            lb_pay = true;
                            break;
                    }
                }
                else
                {
                    // Other lengths: 19 characters starting with "62", or 22 starting with "12",
                    // are payment codes when DiscBarType is YES. A 13-character code with the
                    // given prefix is reduced to its last two characters and then handled as an
                    // item.
                    if (this.Fun.iCommand.Length == 19 && SYS.posetup["DiscBarType"] == "YES" && this.Fun.iCommand.StartsWith("62"))
                    {
                        lb_pay = true;
                    }
                    else if (this.Fun.iCommand.Length == 22 && SYS.posetup["DiscBarType"] == "YES" && this.Fun.iCommand.StartsWith("12"))
                    {
                        ls_provider = string.Empty;
                        lb_pay = true;
                    }
                    else if (this.Fun.iCommand.Length == 13 && this.Fun.iCommand.StartsWith("Z000000032"))
                    {
                        this.Fun.iCommand = xapi.right(this.Fun.iCommand, 2);
                    }
                }
                if (lb_pay)
                {
                    // The call is not awaited because cmbPay_Clicked is async void. The scan
                    // handler returns right away while the payment flow goes on.
                    this.cmbPay_Clicked(Fun.iCommand, null);
                    return;
                }

                // Opens a bill carrying this POS and the current member details, then copies every
                // exported bill field into a freshly cleared bf.
                if (Bill.id <=0)
                {
                    //请先初始化处理单再进行操作
                    rs["posid"] = SYS.posid;
                    rs["corpid"] = SYS.corpid;
                    rs["organ"] = SYS.Organ;
                    rs["receid"] = SYS.receid;
                    rs["cardid"] = Bill.vip;
                    rs["card_id"] = Bill.vip;
                    rs["card_face"] = Bill.card_face;
                    rs["cardtype"] = Bill.cardtype;
                    var bill = Fun.uf_initial_bill(this.sqlca, rs);
                    bf.Clear();
                    g.xdic xxx = Bill.ExportJson(null);
                    foreach (var kk in xxx)
                    {
                        bf[kk.Key] = kk.Value;
                    }
                    bf["id"] = Bill.id;
                    bf["receipt"] = Bill.receipt;
                    bf["posid"] = SYS.posid;
                    rs["id"] = Bill.id;
                    rs["receipt"] = Bill.receipt;
                }
                rs["barcode"] = ls_barcode;
                Console.WriteLine("s:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
                // Fun returns the rows to add. A result that is not a List<g.xdic> adds nothing,
                // but the totals below are still refreshed.
                var obj = await this.Fun.uf_scanBarcode(sqlca,ls_barcode);
                Console.WriteLine("e1:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
                List<g.xdic> li = obj as List<g.xdic>;
                // Index of the previous last row, taken before filling. It is -1 when the list was
                // empty, which skips the duplicate check.
                li_row = this.listdata.Count - 1;
                if (li != null)
                {
                    filldata(li);
                }
                bf["total"] =Bill.total;
                bf["pay_total"] = Bill.pay_total;
                bf["pay_sum"] = Bill.pay_sum;

                Console.WriteLine("e2:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
                if (listdata.Count >= 2 && li_row >=0)
                {
                    xobsdic item = listdata.LastOrDefault() as g.xobsdic;
                    xobsdic last = listdata[li_row] as g.xobsdic;
                    // Warns about a possible double scan when the new last row and the previous
                    // last row have the same code, barcode, amount and sum_sell, and the amount
                    // has a fraction. For example, two rows of 0.35 match, while two rows of 1 do
                    // not, because whole amounts are normal repeats.
                    if (item.GetDecimal("amount") != Math.Truncate(item.GetDecimal("amount")) && item.GetDecimal("amount")==last.GetDecimal("amount") && item.GetDecimal("sum_sell") == last.GetDecimal("sum_sell") &&
                         item.GetString("code") == last.GetString("code") && item.GetString("barcode")==last.GetString("barcode"))
                    {
                        speak("可能存在重复扫码,请检查商品!");
                    }
                }
                rs["plu"] = Bill.plu;
            }
            catch (Exception ex)
            {
                // The exception is saved and shown; it is not rethrown.
                g.xerr.save_exception(ex);
                uf_errorwait(ex);
            }
        }


        public virtual void speak(string text)
        {
            speak(text, false);
        }
        /// <summary>
        /// Speech runs on the thread pool so the caller never waits. The text travels as the work
        /// item's state. The engine is created on first use from SpeekType, and any speech error is
        /// swallowed.
        /// </summary>
        public virtual void speak(string text,bool solidvoice)
        {
            ThreadPool.QueueUserWorkItem(obj =>
            {
                try
                {
                    if (__speech == null)
                    {
                        switch (SYS.posetup["SpeekType"])
                        {
                            case "讯飞":
                                __speech = new Jalmevik.Tiger.Forest.n_speech_xf();
                                break;
                            default:
                                __speech = new Jalmevik.Tiger.Forest.n_speech_Synthesizer();
                                break;
                        }
                    }
                    __speech?.Speak(obj as string, solidvoice);
                }
                catch { }
            }, text);
        }

        /// <summary>
        /// Customer entry reuses the member-card flow and its result.
        /// </summary>
        public virtual async Task<int> ue_key_customerid()
        {
            return await ue_key_vipcard();
        }
        /// <summary>
        /// Asks for a phone number or card number and binds the matching member to the bill. It
        /// returns 1 on success, and 0 when the dialog is cancelled or empty, a card list is
        /// cancelled, or any error occurs. Lookup tries card_id, then card_face, then the customer
        /// mobile. If the first pass finds nothing, cards are fetched from the server into the
        /// local tables and the loop runs once more.
        /// </summary>
        public virtual async Task<int> ue_key_vipcard()
        {
            string ls_sql = string.Empty,ls_barcode= string.Empty;
            int li_rc = 0,li_index=0;
            string ls_card_id = string.Empty, ls_card_face = string.Empty,ls_where=string.Empty;
            g.xdic rs = null;

            string ls_text = "请输入手机号或会员卡卡号!";
            AppSettings.__n_speech?.Speak(ls_text, "");
            DialogMode page = new SSPOS.w_vipcard(rs);

            var r = await page.ShowDialog(this,0, 0);
            List<g.xdic> q = null;
            if (r != null)
            {
                try
                {
                    ls_card_id = r.GetString("txtInfo");
                    if( ls_card_id == string.Empty) return 0;
                    // Backslashes and single quotes are doubled so the entered text stays inside
                    // the SQL string literals. For example, O'Neil becomes O''Neil.
                    string ls_card_key = ls_card_id.Replace("\\", "\\\\").Replace("'", "''");
                    while (true)
                    {
                        ls_sql = $@"select
								vip_cards.card_id,
								vip_cards.card_face,
								vip_cards.vip_type,
								vip_customers.name,
								vip_customers.mobile,
								vip_customers.sex,
								vip_cards.state,
								vip_cards.integral_all,
								vip_cards.card_money,
								(select nature from vip_type where vip_type.type=vip_cards.vip_type limit 1) as nature
							from vip_cards left join vip_customers on vip_customers.id=vip_cards.customer_id
								where ";
                        ls_where = $" vip_cards.card_id='{ls_card_key}'";
                        q = this.sqlca.GetSQLJSon(ls_sql + ls_where);
                        if (q !=null && q.Count > 0 ) break;
                        ls_where = $" vip_cards.card_face='{ls_card_key}'";
                        q = this.sqlca.GetSQLJSon(ls_sql + ls_where);
                        if (q != null && q.Count > 0) break;
                        // The mobile lookup returns only cards in the normal state, joined through
                        // the customer's id.
                        ls_sql = $@"select 
								vip_cards.card_id,
								vip_cards.card_face,
								vip_cards.vip_type,
								vip_customers.name,
								vip_customers.mobile,
								vip_customers.sex,
								vip_cards.state,
								vip_cards.integral_all,
								vip_cards.card_money,
								(select nature from vip_type where vip_type.type=vip_cards.vip_type limit 1) as nature
							from vip_cards inner join vip_customers 
							on vip_customers.mobile='{ls_card_key}' and vip_customers.id=vip_cards.customer_id
							where vip_cards.state='正常'";
                        q = this.sqlca.GetSQLJSon(ls_sql);
                        // More than one card for the mobile number opens a chooser. Cancelling
                        // returns 0, and a choice becomes the only result.
                        if (q != null && q.Count > 1)
                        {
                            page = new SSPOS.w_vip_cards_list(q);
                            var rq= await page.ShowDialog(this,0, 0);
                            if (rq == null) return 0;
                            q = new List<g.xdic>() { rq };
                        }
                        // li_index allows a single server refresh. On the second pass an empty
                        // result falls to the else branch and leaves the loop with no member.
                        if ((q == null || q.Count <= 0) && li_index == 0)
                        {
                            li_index++;
                            // The worker signals in finally, so the wait ends as soon as the fetch
                            // finishes or fails, or after 6000 ms.
                            AutoResetEvent signal1 = new AutoResetEvent(false);                           
                            new Thread(() =>
                            {
                                Thread.CurrentThread.IsBackground = true;
                                try
                                {                                  
                                    using (BaseConnection hx = Fun.uf_server_connect("ServerConfig"))
                                    {
                                        var rss = new xdic("PayType", "储值卡", "item", "cardlist", "card_id", ls_card_id);
                                        string ls_msg = hx.GetCardMoney(g.xjson.to_string(rss));
                                        rss = g.xjson.to_object(ls_msg) as xdic;
                                        if (rss != null)
                                        {
                                            // Server results are written as replace statements for
                                            // cards and customers. A script of 10 characters or
                                            // fewer is taken as nothing to save.
                                            string ls_save = ForestJson.to_sql(rss["vip_cards"], "vip_cards", "replace", "", "authcode");
                                            ls_save += ForestJson.to_sql(rss["vip_customers"], "vip_customers", "replace", "", "mobile1");
                                            if (ls_save.Length > 10)
                                            {
                                                // The save uses its own cloned connection, opened on
                                                // the worker thread, rather than the shared one.
                                                using (SQLDbConnection hx_sql = sqlca.Clone() as SQLDbConnection)
                                                {
                                                    hx_sql.Open();
                                                    hx_sql.ExecuteSQLTransaction(ls_save);
                                                }
                                            }
                                        }

                                    }
                                }
                                catch
                                {

                                }
                                finally
                                {
                                    // After a timeout, the waiting side closes the event and sets
                                    // the captured variable to null. The worker then either skips
                                    // the signal or hits a closed handle, whose exception is
                                    // caught.
                                    if (signal1 != null)
                                    {
                                        try
                                        {
                                            signal1.Set();
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                                

                            }).Start();
                            signal1.WaitOne(6000);
                            signal1.Close();
                            signal1 = null;                          
                        }
                        else break;
                    }
                    rs = q?.FirstOrDefault();
                    if (rs == null)
                    {
                        ls_text =$"无效或未注册的会员卡";
                        AppSettings.__n_speech?.Speak(ls_text, "");
                        throw new Exception("无效或未注册的会员卡");
                    }
                    Bill.vip = rs.GetString("card_id");
                    Bill.card_face = rs.GetString("card_face");
                    Bill.cardtype= rs.GetString("vip_type");
                    Bill.nature= rs.GetString("nature");
                    bf["card_face"] = rs.GetString("card_face");
                    // Shows the card face plus a masked name. For example, the name "Anna" becomes
                    // "A**". An empty name shows the card face alone.
                    bf["vip_info"] = "会员:" + rs.GetString("card_face") + (rs.GetString("name") == string.Empty ? string.Empty : " " + rs.GetString("name").Substring(0, 1) + "**");
                    Fun.ParmInfo = rs;


                    // A bill is opened with the member already attached when none exists yet.
                    if (Bill.id <= 0)
                    {
                        rs["selldate"] = DateTime.Now;
                        rs["posid"] = SYS.posid;
                        rs["receid"] = SYS.receid;
                        rs["cardid"] = rs["card_id"];
                        rs["cardtype"] = rs["vip_type"];
                        var bill = Fun.uf_initial_bill(this.sqlca, rs);
                    }
                    rs["corpid"] = SYS.corpid;
                    rs["id"] = Fun.Bill.id;
                    rs["receipt"] = Fun.Bill.receipt;
                    rs["line_no"] = Fun.Bill.lastrow;
                    rs["oprtime"] = DateTime.Now;
                    rs["posid"] = SYS.posid;
                    rs["oprcode"] = SYS.receid;
                    rs["oprname"] = SYS.name;
                    rs["txtinfo"] = rs["card_face"];
                    rs["cmd"] = "ue_key_vipcard";
                    rs["cmdname"] = "输入会员";
                    rs["oprinfo"] = "";
                    Fun.uf_operator_log(rs);
                    ls_text = $"会员录入成功";
                    AppSettings.__n_speech?.Speak(ls_text, "");
                    li_rc = 1;
                }
                catch (Exception ex)
                {
                    // Errors, including an unknown card, are shown and li_rc stays 0.
                    this.uf_errorwait(ex);
                }

            }

            return li_rc;
        }
        /// <summary>
        /// Logout is refused while any sale at this POS from the last three days, with suspend not
        /// 8 or 9, still has items or tenders. It returns 0 when refused and 1 otherwise.
        /// </summary>
        public virtual async Task<int> ue_key_logout()
        {
            string ls_sql = string.Empty;
            ls_sql = $@"select 1 from sales where selldate>=date_add(now(),interval -3 day) and suspend not in (8,9)
				and sales.posid='{SYS.posid}'
				and (exists(select 1 from salesitems where salesitems.id=sales.id)
					or exists(select 1 from salestender where salestender.id=sales.id))";
            if (sqlca.exists(ls_sql))
            {
                this.uf_errorwait("当前存在未完成交易,请先处理!");
                return 0;
            }
            return 1;
        }
        /// <summary>
        /// Reprint uses the same receipt choice as bill recall.
        /// </summary>
        public virtual async Task<int> ue_key_reprint()
        {
            return await ue_key_billrecur();
        }
        /// <summary>
        /// Lists up to 20 of today's sales with suspend 9 from the backup tables for this POS,
        /// newest first. Each total is rounded to two decimals and leaves out deleted items. The
        /// chosen receipt is stored in Fun.ParmInfo and 1 is returned. It returns 0 when there are
        /// no rows or the chooser is cancelled.
        /// </summary>
        public virtual async Task<int> ue_key_billrecur()
        {
            string ls_sql = string.Empty;
            g.xdic rs = null;

            ls_sql = $@"SELECT 
	   sales.id,
	   SALES.Suspend,   
         SALES.SELLDATE,   
         SALES.RECEIPT,
	    round((SELECT SUM(SUM_SELL) FROM salesitems_bak SALESITEMS WHERE SALESITEMS.ID = SALES.ID and salesitems.type not in ('删除')) ,2) AS total,
		 sales.posid,
		'' as type,
		sales.cardid,
		sales.card_face
    FROM sales_bak SALES   
	WHERE sales.selldate>=date_format(now(),'%Y-%m-%d')
		and sales.posid='{SYS.posid}'
		and SALES.Suspend = 9
	ORDER BY SALES.id desc limit 20";
            List<g.xdic> rss = sqlca.GetSQLJSon(ls_sql);
            if (rss != null && rss.Count > 0) rs = await ShowDialog(new SSPOS.w_receipt_choose(rss));
            if (rs == null) return 0;
            Fun.ParmInfo = rs;
            return 1;
        }
    }
}
