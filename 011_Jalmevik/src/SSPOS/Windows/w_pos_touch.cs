/*
 * A touch-screen till window built on w_pos_main that turns barcode scans, keyboard keys, tapped
 * list tiles and on-screen buttons into commands for the base class's sInvoke. Enter in the
 * barcode box calls Fun.uf_initial_bill when Bill.id is not positive, pauses the _aiface service
 * for certain code shapes, runs ScanBarcode_Completed, then passes the row to AutoDetect and
 * restarts the service. Other keys become numeric codes looked up in the keymap table, and the
 * first matching row is invoked. Function tiles check the receiver's rights and then re-enter the
 * key handler with the tile row as sender. Bill, bf, RunningInfo, txtInput and Fun.iCommand are
 * shared across these paths.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using g;
using Velvovio;
using SSPOS;
using System;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Jalmevik;
using Jalmevik.Forest.base_component;
using static Avalonia.Input.KeyModifiers;

namespace SSPOS.Windows
{
    public class w_pos_touch : w_pos_main
    {
        /// <summary>
        /// Reset before each scanned or tapped code is processed.
        /// </summary>
        public readonly Jalmevik.Forest.Controls.CountDown ReturnTimer = new Jalmevik.Forest.Controls.CountDown();
        /// <summary>
        /// When assigned, OnLoaded makes this the current entry and its LostFocus handler pulls
        /// focus back whenever no dialog is open.
        /// </summary>
        public TextBox EntryBarcode = null;

        /// <summary>
        /// Bound to listdata in OnLoaded; xview is scrolled to its end whenever listdata changes.
        /// </summary>
        public ItemsControl xlist = null;
        public ScrollViewer xview = null;

        /// <summary>
        /// Bill.id is set to 0 so the first scan or commodity tap calls Fun.uf_initial_bill; a
        /// stored width that is missing or below 20 is replaced by 17 (19 becomes 17, 25 is kept).
        /// </summary>
        public w_pos_touch(xdic _receid, string __barcode = "") : base(_receid, __barcode)
        {
            if (!(RunningInfo.ContainsKey("width")) || RunningInfo.GetInt32("width") < 20)
                RunningInfo["width"] = 17;
            RunningInfo["keymap-font-width"] = 20;
            RunningInfo["button-font-width"] = 20;
            RunningInfo["NetWeight"] = "None";
            RunningInfo["ScaleColor"] = "#A31515";
            Bill.id = 0;
            bf["pay_total"] = 0d;

            // Fun gets this window and the same RunningInfo dictionary, so values it writes are
            // seen here.
            Fun.iw_parent = this;
            Fun.RunningInfo = this.RunningInfo;
        }

        /// <summary>
        /// Sizes are scaled from a 1024x768 design by the smaller of the two ratios. For example,
        /// at 1280x800 the ratios are 1.25 and about 1.0417, so a width of 17 becomes about 17.71;
        /// at 1024x600 the factor is 0.78125.
        /// </summary>
        protected override async void OnLoaded(RoutedEventArgs e)
        {
            base.OnLoaded(e);
            if (this.Bounds.Height != 768 || this.Bounds.Width != 1024)
            {
                decimal ld_bl1 = (decimal)(this.Bounds.Width) / 1024;
                decimal ld_bl2 = (decimal)(this.Bounds.Height) / 768;
                decimal ld_bl = Math.Min(ld_bl1, ld_bl2);
                RunningInfo["width"] = RunningInfo.GetDecimal("width") * ld_bl;
                RunningInfo["button-font-width"] = RunningInfo.GetDecimal("button-font-width") * ld_bl;
                RunningInfo["keymap-font-width"] = RunningInfo.GetDecimal("keymap-font-width") * ld_bl;
            }

            if (xlist != null)
                xlist.ItemsSource = this.listdata;
            // Because OnLoaded runs on the UI thread, the code after this await also resumes
            // there, so the focus calls below touch controls safely from that thread.
            await Task.Delay(300);
            if (EntryBarcode != null)
            {
                // CurrentEntry is the box that SaveLogAndClearEntry empties after each command.
                CurrentEntry = EntryBarcode;
                EntryBarcode.LostFocus += EntryBarcode_LostFocus;
                EntryBarcode.Focus(NavigationMethod.Unspecified, None);
            }
            // Fires on every change, removals included, so the newest line stays in view.
            this.listdata.CollectionChanged += (s1, e1) =>
            {
                xview?.ScrollToEnd();
            };
        }

        /// <summary>
        /// Has two callers: real key presses, and CommodityList_Tapped, which passes a keymap-style
        /// row as sender with a null e. Nothing runs while a dialog page is open.
        /// </summary>
        public override void w_pos_main_KeyDown(object sender, KeyEventArgs e)
        {
            if (DialogPage != null)
                return;
            int k = 0;
            xdic rs = null;
            string ls_barcode = "";
            string ls_sql = "";

            // A row sent in is invoked directly; e is never read on this path.
            if (sender is xdic)
            {
                rs = sender as xdic;
                if (rs == null)
                    return;
            }
            else
            {
                if (e.Key == Key.Enter)
                {
                    try
                    {
                        // Enter submits the barcode box; a blank box returns at once, but the
                        // finally block still restarts the service and clears the box.
                        ls_barcode = EntryBarcode.Text?.Trim();
                        if (string.IsNullOrEmpty(ls_barcode)) return;

                        Fun.iCommand = ls_barcode;

                        rs = new xdic();

                        // txtInput is cleared once a scan is taken, so typed-ahead text is not
                        // reused as a later command argument.
                        txtInput = "";
                        // The ids from the opened bill are copied into bf and into the row before
                        // the scan is processed.
                        if (Bill.id <= 0)
                        {
                            rs["posid"] = this.SYS.posid;
                            rs["corpid"] = this.SYS.corpid;
                            rs["organ"] = this.SYS.Organ;
                            rs["receid"] = this.SYS.receid;

                            var jobid = Fun.uf_initial_bill(this.sqlca, rs);
                            bf["id"] = Bill.id;
                            bf["receipt"] = Bill.receipt;
                            bf["posid"] = SYS.posid;

                            rs["id"] = Bill.id;
                            rs["receipt"] = Bill.receipt;
                        }

                        // && binds tighter than ||, so this matches three cases: 22 characters
                        // starting "12", 19 characters starting "62", or any length starting with
                        // the Z prefix.
                        if (ls_barcode.Length == 22 && ls_barcode.StartsWith("12") 
                            || ls_barcode.Length == 19 && ls_barcode.StartsWith("62")
                            || ls_barcode.StartsWith("Z000000032"))
                        {
                            Jalmevik.AppSettings._aiface?.PauseService();
                        }
                        else if (ls_barcode.Length == 18)
                        {
                            switch (ls_barcode.Substring(0, 2))
                            {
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
                                    Jalmevik.AppSettings._aiface?.PauseService();
                                    break;
                            }
                        }

                        // The row records the code and the Enter command so that AutoDetect and
                        // the operator log see what was entered.
                        rs["barcode"] = ls_barcode;
                        rs["txtInfo"] = ls_barcode;
                        rs["cmd"] = "ue_key_enter";
                        rs["cmdname"] = "确定";

                        ReturnTimer.Reset();

                        // The task is not awaited; IsFaulted only catches a failure that happened
                        // before the method's first await, and its InnerException is rethrown so
                        // the handler reports the original error rather than the
                        // AggregateException.
                        var ttt = ScanBarcode_Completed(ls_barcode);
                        if (ttt.IsFaulted)
                            throw ttt.Exception.InnerException;

                        // Bill.plu is read after the scan, so it reflects the item the scan just
                        // processed.
                        rs["plu"] = Bill.plu;

                        Jalmevik.AppSettings._aiface?.AutoDetect(rs, true);
                    }
                    catch (Exception ex)
                    {
                        uf_errorwait(ex, false);
                    }
                    finally
                    {
                        // Runs on every exit from the try, including the early blank-box return,
                        // so StartService is called even when nothing was paused.
                        Jalmevik.AppSettings._aiface?.StartService();
                        EntryBarcode.Text = "";
                    }
                    // Runs after an error too, but not after the blank-box return, which leaves
                    // the method inside the try.
                    SaveLogAndClearEntry(rs);
                    return;
                }
                else if (e.Key >= Key.A && e.Key <= Key.Z)
                {
                    // Avalonia's Key values put A at 44, so adding 21 gives 65, the Windows
                    // virtual-key code for A; Z maps to 90.
                    k = (int)e.Key + 21;
                }
                else if (e.Key >= Key.F1 && e.Key <= Key.F12)
                {
                    // F1 is 90 in Avalonia's Key enum, so adding 22 gives 112, its virtual-key
                    // code; F12 maps to 123.
                    k = (int)e.Key + 22;
                }
                else
                {
                    // Only the keys listed get a code; any other key, digits included, leaves k at
                    // 0 and is ignored by the check below.
                    switch (e.Key)
                    {
                        case Key.Tab:
                            k = 9;
                            break;
                        case Key.CapsLock:
                            k = 20;
                            break;
                        case Key.LeftShift:
                        case Key.RightShift:
                            k = 16;
                            break;
                        case Key.LeftCtrl:
                        case Key.RightCtrl:
                            k = 17;
                            break;
                        case Key.Escape:
                            k = 27;
                            break;
                        case Key.LeftAlt:
                        case Key.RightAlt:
                            k = 18;
                            break;
                        case Key.Up:
                            k = 38;
                            break;
                        case Key.Down:
                            k = 40;
                            break;
                        case Key.Left:
                            k = 37;
                            break;
                        case Key.Right:
                            k = 39;
                            break;
                        case Key.OemComma:
                            k = 188;
                            break;
                        case Key.OemPeriod:
                            k = 190;
                            break;
                        case Key.OemQuestion:
                            k = 191;
                            break;
                        case Key.OemSemicolon:
                            k = 186;
                            break;
                        case Key.OemQuotes:
                            k = 222;
                            break;
                        case Key.Insert:
                            k = 45;
                            break;
                        case Key.Delete:
                            k = 46;
                            break;
                        case Key.Home:
                            k = 36;
                            break;
                        case Key.End:
                            k = 35;
                            break;
                        case Key.PageUp:
                            k = 33;
                            break;
                        case Key.PageDown:
                            k = 34;
                            break;
                        case Key.OemMinus:
                            k = 189;
                            break;
                        case Key.OemPlus:
                            k = 187;
                            break;
                        case Key.Divide:
                            k = 111;
                            break;
                        case Key.Multiply:
                            k = 106;
                            break;
                        case Key.Subtract:
                            k = 109;
                            break;
                        case Key.Add:
                            k = 107;
                            break;
                    }
                }

                if (k <= 0) return;
                // Rows for this till's posid sort first, so a till-specific mapping overrides a
                // shared one with the same keycode.
                ls_sql = string.Format("select * from keymap where keycode={0} order by (case when posid='{1}' then 0 else 1 end)", k, this.SYS.posid);
                var list = this.sqlca.GetSQLJSon(ls_sql);
                if (list == null || list.Count <= 0)
                {
                    // An unmapped code is shown in the message, which helps when filling in the
                    // keymap table.
                    uf_errornowait("按下了无效键" + k.ToString(), true);
                    return;
                }

                rs = list.FirstOrDefault();
            }

            // The current box text is passed on as the command argument for the mapped function,
            // for example a quantity typed before a function key; a screen without the box (the
            // mobile till) passes what was typed since the last scan.
            ls_barcode = this.EntryBarcode?.Text?.Trim() ?? txtInput.Trim();
            txtInput = "";
            Fun.iCommand = ls_barcode ?? "";
            // txtInput and Fun.iCommand are already updated when a null row stops the command
            // here.
            if (rs == null)
                return;

            try { 
                // Same pattern as the scan: only a fault present when sInvoke returns is rethrown;
                // the error task is not awaited because this method is synchronous.
                var t = sInvoke(rs);
                if (t.IsFaulted)
                    throw t.Exception.InnerException;
            }
            catch(Exception ex)
            {
                var t = uf_errorwait(ex, false);
            }

            SaveLogAndClearEntry(rs);
        }

        /// <summary>
        /// Logging and clearing run off the calling thread; after 100 ms the clear is posted back
        /// to the UI thread, since controls may only be touched there, and any exception from it is
        /// swallowed.
        /// </summary>
        private void SaveLogAndClearEntry(xdic rs)
        {
            Task.Run(async () =>
            {
                this.SaveOperatorLog(rs);
                await Task.Delay(100);
                Dispatcher.UIThread.Post(() =>
                {
                    try
                    {
                        if (this.CurrentEntry != null)
                            this.CurrentEntry.Text = "";
                    }
                    catch
                    {
                    }
                });
            });
        }

        public void SaveOperatorLog(xdic rs)
        {
        }

        /// <summary>
        /// Keeps the barcode box focused so a scanner's keystrokes always land in it, except while
        /// a dialog page is showing.
        /// </summary>
        private void EntryBarcode_LostFocus(object sender, RoutedEventArgs e)
        {
            if (this.DialogPage == null)
            {
                EntryBarcode.Focus(NavigationMethod.Unspecified, None);
            }
        }


        /// <summary>
        /// Tiles are either functions (type 收银功能, from cmbMore_Tapped) or commodities. A function
        /// tile is routed through the key handler; a commodity's code is processed like a scanned
        /// barcode.
        /// </summary>
        public virtual async void CommodityList_Tapped(object sender, TappedEventArgs e)
        {
            xdic rs = (sender as Control).DataContext as xdic;
            try
            {
                string ls_sql = string.Empty;

                string ls_barcode = rs.GetString("code");
                if (rs.GetString("type") == "收银功能")
                {
                    Fun.iCommand = this.EntryBarcode?.Text?.Trim() ?? txtInput.Trim();
                    // The receiver's rights row is loaded once and cached in SYS; a query that
                    // returns nothing caches an empty row.
                    if (SYS.receiver_pur == null)
                    {
                        ls_sql = string.Format("select * from receiver_pur where code='{0}'", SYS.receid);

                        try
                        {
                            SYS.receiver_pur = this.sqlca.GetSQLJSon(ls_sql)?.FirstOrDefault() ?? new xdic();
                        }
                        catch
                        {
                        }
                    }
                    // pur_grade is a comma-delimited list searched for ",code,", so with ",A1,B2,"
                    // the code B2 matches but B is not matched by a substring.
                    if (this.SYS.receiver_pur.GetString("pur_grade").IndexOf("," + rs.GetString("code") + ",") < 0)
                    {
                        // Without the right, another operator must authenticate; a cancelled
                        // dialog returns null and the function is dropped.
                        w_authen page = new w_authen(null);
                        var rstemp = await this.Navigation.ShowDialog(page, 800, 520);
                        if (rstemp == null)
                            return;
                        // The receid is replaced by the authenticating operator's code, so
                        // uf_checkpur checks that operator's rights.
                        if (rstemp.ContainsKey("receid")) rstemp["receid"] = rstemp["code"];
                        if (!Fun.uf_checkpur(this.sqlca, rstemp, rs.GetString("code")))
                            return;

                        Console.WriteLine("aaaa");
                    }
                    // Passing the row as sender makes the key handler skip the keymap lookup and
                    // invoke this row.
                    this.w_pos_main_KeyDown(rs, null);
                }
                else
                {
                    // Commodity tiles follow the Enter path, without the cmd and txtInfo fields;
                    // an empty code stops before a bill is opened.
                    Fun.iCommand = ls_barcode;
                    if (ls_barcode == string.Empty)
                        return;
                    txtInput = "";
                    if (Bill.id <= 0)
                    {
                        rs["posid"] = this.SYS.posid;
                        rs["corpid"] = this.SYS.corpid;
                        rs["organ"] = this.SYS.Organ;
                        rs["receid"] = this.SYS.receid;

                        var jobid = Fun.uf_initial_bill(this.sqlca, rs);
                        bf["id"] = Bill.id;
                        bf["receipt"] = Bill.receipt;
                        bf["posid"] = SYS.posid;

                        rs["id"] = Bill.id;
                        rs["receipt"] = Bill.receipt;
                    }

                    if (ls_barcode.Length == 22 && ls_barcode.StartsWith("12") 
                        || ls_barcode.Length == 19 && ls_barcode.StartsWith("62")
                        || ls_barcode.StartsWith("Z000000032"))
                    {
                        Jalmevik.AppSettings._aiface?.PauseService();
                    }
                    if (ls_barcode.Length == 18)
                    {
                        switch (ls_barcode.Substring(0, 2))
                        {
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
                                Jalmevik.AppSettings._aiface?.PauseService();
                                break;
                        }
                    }

                    rs["barcode"] = ls_barcode;

                    // In dialog mode the bill is opened and the row updated, but the scan is not
                    // processed; the finally block still runs.
                    if (Jalmevik.AppSettings.IsDialogMode)
                        return;

                    ReturnTimer.Reset();

                    var ttt = ScanBarcode_Completed(ls_barcode);
                    if (ttt.IsFaulted)
                        throw ttt.Exception.InnerException;

                    rs["plu"] = Bill.plu;

                    Jalmevik.AppSettings._aiface?.AutoDetect(rs, true);
                }
            }
            catch (Exception ex)
            {
                await uf_errorwait(ex, false);
            }
            finally
            {
                Jalmevik.AppSettings._aiface?.StartService();
                // Guarded here because some screens have no barcode box.
                if (EntryBarcode != null) EntryBarcode.Text = "";
            }
        }

        /// <summary>
        /// Releasing the pointer on any text box opens the member card function.
        /// </summary>
        public virtual async void TextBox_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null)
            {
                WindowButton_Clicked("会员卡", null);
            }
        }

        public virtual async void Border_Tapped(object sender, TappedEventArgs e)
        {
            WindowButton_Clicked("会员卡", null);
        }

        /// <summary>
        /// Accepts either a Button, whose text content is used, or a caption string from the
        /// handlers above; the caption picks the function name passed to sInvoke.
        /// </summary>
        public async void WindowButton_Clicked(object sender, RoutedEventArgs e)
        {
            string ls_value = string.Empty;
            string ls_func = string.Empty;
            xdic rs = new xdic();
            Button bn = null;
            if (sender is Button)
            {
                bn = sender as Button;
                ls_value = bn.Content as string;
            }
            else if (sender is string)
            {
                ls_value = sender as string;
            }

            // A negative tender is stored as 0.
            bf["tender"] = Bill.tender > 0 ? Bill.tender : 0;

            // The prefix match catches suspend captions with a count appended, such as 挂单(3).
            if (ls_value.StartsWith("挂单("))
            {
                ls_func = "ue_key_suspend";
            }
            else
            {
                switch (ls_value)
                {
                    case "会员":
                    case "会员卡":
                        ls_func = "ue_key_customerid";
                        break;
                    case "清除":
                        ls_func = "ue_key_clear";
                        break;
                    case "挂单":
                        ls_func = "ue_key_suspend";
                        break;
                    case "交班":
                        ls_func = "ue_key_logout";
                        break;
                    case "总计":
                        ls_func = "ue_key_total";
                        break;
                    case "结帐":
                        // Checkout is called directly and leaves ls_func empty, so the method
                        // returns right after.
                        this.cmbPay_Clicked(null, null);
                        break;
                }
            }

            if (ls_func == string.Empty)
                return;

            try
            {
                // The button is disabled while the function runs and re-enabled in finally, which
                // blocks repeat taps.
                if (bn != null) bn.IsEnabled = false;
                // Fun receives this window's Navigation before each invocation so that dialogs
                // opened by the function use it.
                Fun.Navigation = this.Navigation;
                await this.sInvoke(ls_func);
            }
            catch (Exception ex)
            {
                await uf_errorwait(ex, false);
            }
            finally
            {
                if (bn != null) bn.IsEnabled = true;
            }
        }

        /// <summary>
        /// The first query, ordered by name, serves the dialog; the tile view uses the query below
        /// instead.
        /// </summary>
        public virtual async void cmbMore_Tapped(object sender, TappedEventArgs e)
        {
            string ls_sql = string.Empty;
            ls_sql = "select * from keymap where keycode>0 order by notes asc";

            // A screen with the xlist1 tile list (the touch till) shows the functions there; one
            // without it (the mobile till) shows them in w_keymap_choose.
            if (this.FindControl<ItemsControl>("xlist1") != null)
            {
                // Keymap rows are shaped like commodity rows, with empty or null price and unit
                // columns and type 收银功能, so the same tile template and CommodityList_Tapped serve
                // both.
                ls_sql = string.Format(@"select
	keymap.code,
	keymap.notes as name,
	'' as spec,
	'' as unit,
	null as costprice,
	null as price,
	null as memprice,
	'' as nature,
	'' as provider,
	'' as barcode,
	null as plu,
	keymap.program,
	'收银功能' as type
from keymap
where keymap.keycode>0");
                var xlist1 = this.FindControl<ItemsControl>("xlist1");
                if (xlist1 != null)
                {
                    // Tag works as a toggle: a second tap clears the function tiles, and the next
                    // tap loads them again.
                    if (xlist1.Tag as string == "收银功能")
                    {
                        xlist1.Tag = "";
                        xlist1.ItemsSource = null;
                    }
                    else
                    {
                        var list = this.sqlca.GetSQLJSon(ls_sql);
                        xlist1.Tag = "收银功能";
                        xlist1.ItemsSource = list;
                    }
                }
            }
            else
            {
                var list = this.sqlca.GetSQLJSon(ls_sql);
                w_keymap_choose page = new w_keymap_choose(list);
                // A null result means the dialog was closed without a choice.
                var rs = await this.ShowDialog(page, 650, 480);
                if (rs == null) return;
                // The chosen function runs as a tapped tile: rights first, then its key.
                rs["type"] = "收银功能";
                CommodityList_Tapped(new Control { DataContext = rs }, null);
            }
        }
    }
}
