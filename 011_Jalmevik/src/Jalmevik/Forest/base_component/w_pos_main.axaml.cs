/*
 * Runs the main point-of-sale window. It keeps the open bill, the system profile, the devices and
 * the speech engine in process-wide AppSettings and Fun properties, so every window instance
 * shares them. Scans, key commands and button clicks go in from the user. Commands are logged,
 * looked up in the keymap table and called by name through reflection, either on this window or on
 * Fun. The payment path checks the items, applies promotions, compares the item list with the
 * database and then opens a pay dialog chosen by terminal type. Results are written into the bound
 * `bf` dictionary and the `listdata` rows. Modal dialogs go through ShowDialog, which raises
 * AppSettings.IsDialogMode while open; DisplayItemInfo skips list refreshes while that flag is
 * set.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Collections.ObjectModel;
using Jalmevik.Ava;
using g;
using SSPOS;

using Touch.Dialogs;
using Jalmevik.Forest.Maxpos;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using Jalmevik.Tiger.Forest;

namespace Jalmevik.Forest.base_component;

/// <summary>
/// Base sales window that also implements MaxposInterface. Most properties below forward to
/// AppSettings or Fun instead of holding their own state, so two instances see and change the same
/// bill, profile and devices.
/// </summary>
public class w_pos_main : w_basic_touch, MaxposInterface
{
    /// <summary>
    /// Uses `as`, so the value is null when AppSettings.sqlca holds another connection type; the
    /// constructor only queries poslist when this is not null.
    /// </summary>
    public SQLDbConnection sqlca
    {
        get
        {
            return AppSettings.sqlca as SQLDbConnection;
        }
    }

    /// <summary>
    /// Reads and writes Fun.Bill, so assigning a bill here replaces it for every caller that goes
    /// through Fun.
    /// </summary>
    protected bill_status Bill
    {
        set { Fun.Bill = value; }
        get
        {
            return Fun.Bill;
        }
    }
    /// <summary>
    /// Held in AppSettings, so LoadWindowConfig and speak create one engine per process and reuse
    /// it afterwards.
    /// </summary>
    public n_speech __speech
    {
        set
        {
            AppSettings.__n_speech = value;
        }
        get
        {
            return AppSettings.__n_speech;
        }
    }

    /// <summary>
    /// Settings dictionary compared against "YES" flags; cmbPay_Clicked and w_basic_main_KeyPress
    /// also write computed promotion flags back into it before calling Fun.
    /// </summary>
    public xdicstring posetup
    {
        get
        {
            return Fun.SYS.posetup;
        }
    }

    /// <summary>
    /// Connection object kept in AppSettings.zg, shared across windows.
    /// </summary>
    protected BaseConnection hc
    {
        get
        {
            return AppSettings.zg;
        }
        set
        {
            AppSettings.zg = value;
        }
    }
    /// <summary>
    /// System profile held by Fun; posid, corpid, Organ and receid are filled in by the constructor
    /// the first time a window opens.
    /// </summary>
    public sys_profile SYS
    {
        set { Fun.SYS = value; }
        get
        {
            return Fun.SYS;
        }
    }
    /// <summary>
    /// The cash drawer, printer and scale forward to Fun; the line display below is a plain
    /// auto-property kept on this instance only.
    /// </summary>
    public n_device_cashdrawer n_cashdrawer
    {
        set { Fun.n_cashdrawer = value; }
        get { return Fun.n_cashdrawer; }
    }
    public n_device_printer n_printer
    {
        set { Fun.n_printer = value; }
        get { return Fun.n_printer; }
    }
    public n_device_scale n_scale
    {
        set { Fun.n_scale = value; }
        get { return Fun.n_scale; }
    }
    public n_device_linedisplay n_linedisplay { get; set; }
    /// <summary>
    /// Central function object. Replacing it swaps the bill, profile and devices seen through every
    /// property above at once.
    /// </summary>
    public key_function Fun
    {
        set
        {
            AppSettings.Fun = value;
        }
        get
        {
            return AppSettings.Fun;
        }
    }
    /// <summary>
    /// Each assignment first tries to move keyboard focus back to CurrentEntry, ignoring any
    /// exception from Focus, and then stores the dialog. ShowDialog sets it when a dialog opens and
    /// resets it to null when it closes.
    /// </summary>
    public IIIDialog DialogPage
    {
        set
        {
            if (value == value)
            {
                if (CurrentEntry != null)
                {
                    try
                    {
                        CurrentEntry.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
                    }
                    catch
                    {

                    }

                }
            }
            ____DialogPage = value;
        }
        get
        {
            return ____DialogPage;
        }
    }
    /// <summary>
    /// Stored in AppSettings and kept apart from the per-instance dialog field above.
    /// </summary>
    public TouchInterface __DialogPage
    {
        set
        {
            AppSettings.__DialogPage = value;
        }
        get
        {
            return AppSettings.__DialogPage;
        }
    }

    /// <summary>
    /// Rows bound to the item list. filldata appends and numbers them, and the pay and member flows
    /// compare their count with the database row count.
    /// </summary>
    public ObservableCollection<xobsdic> listdata { get; } = new ObservableCollection<xobsdic>();
    public string txtInput = string.Empty;

    /// <summary>
    /// Bound dictionary for totals, member text and status labels. Keys such as pay_total, paid,
    /// unpay, vip_info and suspend_info are written from many methods below.
    /// </summary>
    public xobsdic bf { get; } = new xobsdic();

    public object IsWorkRunning = new();
    public string ScanType = string.Empty;
    private IIIDialog ____DialogPage = null;
    public string nonce = string.Empty;

    public int LastKeyValue = 0;
    public int row = 0;

    /// <summary>
    /// Sets Fun.iw_parent before anything else so that callbacks made through Fun reach this
    /// window; Fun.sqlca is only filled when it is still null.
    /// </summary>
    public w_pos_main(xdic _receid, string barcode = "")
    {
        var ls_sql = string.Empty;
        var ds_data = new List<xdic>();
        Fun.iw_parent = this;
        Fun.sqlca ??= AppSettings.sqlca as SQLDbConnection;
        KeyDown += w_pos_main_KeyDown;
        // Copies the terminal type from the session; cmbPay_Clicked reads the same session key to
        // choose the pay window.
        RunningInfo["pType"] = SessionInfo.sInfo["pType"];
        // Identity lookup only runs while SYS.posid is empty, so later windows reuse the values
        // resolved by the first one.
        if (SYS.posid == string.Empty && sqlca != null)
        {
            SYS.posid = (string)SessionInfo.posid;
            try
            {
                // The ORDER BY sorts this terminal's row first and LIMIT 1 keeps one row, so when
                // no row matches posid another terminal's row supplies corpid and serverid; an
                // empty table leaves both null through the `?.` calls.
                ls_sql = $"select * from poslist order by (case when posid='{SqlText(SYS.posid)}' then 0 else 1 end) limit 1";
                ds_data = sqlca.GetSQLJSon(ls_sql);
                var dic = ds_data?.FirstOrDefault();
                SYS.corpid = dic?.GetString("corpid");
                SYS.Organ = dic?.GetString("serverid");
            }
            catch (Exception e)
            {
                // The exception is logged twice and then rethrown, so construction stops and no
                // window exists without corpid and Organ.
                xerr.save_exception(e);
                xerr.save_exception(e.Message + $"\r\nw_pos_main.cs,297行");
                throw;
            }
            // receid becomes null when no receiver dictionary is passed.
            SYS.receid = _receid?.GetString("receid");

        }
        // Clamps the layout width: 1024 gives 780, 600 gives 480, and 400 stays 400; the font size
        // stays at 60 whatever the width.
        SizeChanged += (object? s1, SizeChangedEventArgs e1) =>
        {
            RunningInfo["__width"] = Width > 720 ? 780 : Width > (480) ? 480 : Width;
            RunningInfo["__fontsize"] = 60;
        };
        // With the list still empty this sets total2 to 0.
        updatesum();
        // This virtual call runs from the base constructor, so an override in a derived class
        // executes before that class's own constructor body.
        LoadWindowConfig();
    }
    /// <summary>
    /// Creates the speech engine only when none exists yet. One SpeekType value selects
    /// n_speech_xf; any other value, including a missing one, selects the synthesizer.
    /// </summary>
    public virtual void LoadWindowConfig()
    {
        if (__speech != null) return;
        switch (SYS.posetup["SpeekType"])
        {
            case "讯飞":
                __speech = new n_speech_xf();
                break;
            default:
                __speech = new n_speech_Synthesizer();
                break;
        }
    }

    /// <summary>
    /// Empty hook attached to KeyDown in the constructor, for derived windows to override.
    /// </summary>
    public virtual void w_pos_main_KeyDown(object? sender, KeyEventArgs e)
    {

    }
    /// <summary>
    /// Default key handling accepts every key by returning true.
    /// </summary>
    public virtual async Task<bool> OnKeyPress(int ch)
    {
        return await Task.FromResult(true);
    }

    /// <summary>
    /// Runs system initialisation on the thread pool without awaiting it, and discards any
    /// exception so the timer tick itself never fails.
    /// </summary>
    protected override void TimerReached()
    {
        Task.Run(async () =>
        {
            try
            {
                Fun.uf_initial_system();
            }
            catch
            {

            }

        });

    }
    /// <summary>
    /// Payment entry point. It does nothing unless a bill exists with a positive total. A Button
    /// sender is disabled for the whole run, while a string sender is a barcode passed from
    /// ScanBarcode_Completed and becomes the scan type given to the pay window.
    /// </summary>
    public virtual async void cmbPay_Clicked(object sender, RoutedEventArgs e)
    {
        var ls_sql = string.Empty;
        var ls_func = string.Empty;
        var ls_scantype = string.Empty;
        // Snapshot of the last row number, compared later to detect items added while the checks
        // ran.
        var li_line_no = Bill.lastrow;
        // The default terminal keeps these large sizes when they are passed to ShowDialog; the
        // handheld and touch cases below replace them.
        var li_width = 99999;
        var li_height = 99999;
        if (Bill.id > 0 && Bill.total > 0)
        {
            // Re-enabled in the finally block, which also runs for the early returns and for the
            // goto exitgo jumps out of the try.
            if (sender is Button) (sender as Button).IsEnabled = false;
            else if (sender is string) ls_scantype = sender as string;
            w_pay win = null;
            try
            {
                try
                {
                    // Items are verified before anything else; any result other than 1 shows
                    // Fun.Errmsg and stops.
                    var li_rc = Fun.uf_salesitems_verify();
                    if (li_rc != 1)
                    {
                        await uf_errorwait(Fun.Errmsg);
                        return;
                    }
                    // Payment is only allowed while the system status equals the sales status
                    // string.
                    if (SYS.sys_status != "销售")
                    {
                        await uf_errorwait("当前处理" + SYS.sys_status + "状态,不允许进行本项操作!");
                        return;
                    }
                    // When the paid amount, with a 0.001 tolerance, already covers the smaller of
                    // pay_total and total, the bill is closed through ue_key_total instead of
                    // opening the pay window. For example, total 50, pay_total 45 and paid 44.999
                    // gives 45.000 >= 45, so the bill is closed.
                    if (Bill.paid + 0.001m >= Math.Min(Bill.pay_total, Bill.total))
                    {
                        li_rc = await Fun.ue_key_total();

                        if (li_rc != 1)
                        {
                            await uf_errorwait(Fun.Errmsg);
                            return;
                        }
                        return;

                    }

                    // A negative result from the member special-price step aborts the payment.
                    if (SYS.posetup["会员特价购"] == "YES")
                    {
                        li_rc = Fun.ue_key_hmcx();
                        if (li_rc < 0)
                        {
                            goto exitgo;
                        }
                    }
                    // The flag is reset on every run and set to YES only when a pop_info row of
                    // this type covers one of the bill's items. The row must be inside its date
                    // range, match the member type or be blank, and list the card face or '%'.
                    SYS.posetup["会员提货设置"] = "NO";
                    if (Fun.Bill.vip != string.Empty)
                    {
                        ls_sql = string.Format(@"select 1 from salesitems,pop_info 
								where salesitems.id={0} and pop_info.code=salesitems.code 
									and (pop_info.vip_type like '%{1}%' or pop_info.vip_type='') 
									and pop_info.remark in ('{2}','%')
									and pop_info.bill_type='会员提货设置'
									and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
									and pop_info.startdate<=date_format(now(),'%Y-%m-%d')", Fun.Bill.id, SqlText(Fun.Bill.vip_type), SqlText(Fun.Bill.card_face));
                        if (sqlca.Exists(ls_sql)) SYS.posetup["会员提货设置"] = "YES";
                    }

                    // Same reset-then-detect pattern for stacking price promotions, without the
                    // card-face condition.
                    SYS.posetup["商品叠加特价促销"] = "NO";

                    if (Fun.Bill.id > 0 || Fun.Bill.ab_yh)
                    {
                        ls_sql = string.Format(@"select 1 from salesitems,pop_info 
								where salesitems.id={0} and pop_info.code=salesitems.code 
									and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
									and pop_info.startdate<=date_format(now(),'%Y-%m-%d')
									and pop_info.bill_type in ('商品叠加特价促销','商品叠加特价促销(商品)')
									and (pop_info.vip_type like '%{1}%' or pop_info.vip_type='') 
									", Fun.Bill.id, SqlText(Fun.Bill.vip_type), SqlText(Fun.Bill.card_face));
                        if (sqlca.Exists(ls_sql)) SYS.posetup["商品叠加特价促销"] = "YES";
                    }

                    // When any promotion flag is on, or the bundle and quantity promotion lists
                    // are non-trivial strings (at least 5 and at least 2 characters), ue_key_xj
                    // runs unless ab_yh is already set; any result other than 1 aborts.
                    if (SYS.posetup["会员提货设置"] == "YES" || SYS.posetup["商品叠加特价促销"] == "YES" || SYS.posetup["商品换购促销单"] == "YES" ||
                        SYS.posetup["商品捆绑促销单"].Length >= 5 || SYS.posetup["商品达量促销单"].Length >= 2)
                    {
                        if (!Fun.Bill.ab_yh)
                        {
                            li_rc = await Fun.ue_key_xj();
                            if (li_rc != 1)
                            {
                                goto exitgo;
                            }
                        }

                    }
                    try
                    {
                        // The full-reduction result is applied only when sum_pre is positive; the
                        // xdic overload of DisplayTotalInfo then refreshes pay_total only.
                        if (Fun.uf_calculate_ms(sqlca, "aaa") is xdic dic && dic.GetDecimal("sum_pre") > 0)
                        {
                            li_rc = Fun.uf_execute_ms(dic);
                            if (li_rc != 1)
                            {
                                goto exitgo;
                            }
                            DisplayTotalInfo(new xdic("items", Bill.total - dic.GetDecimal("sum_pre") * 0, "rulecut", 0));
                        }
                    }
                    catch (Exception ex)
                    {
                        // Shows the inner exception's message when there is one and logs
                        // everything except WarningException, then aborts. If the reporting itself
                        // throws, the empty catch lets the flow continue to the next step.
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
                            if (ex is not WarningException)
                            {
                                xerr.save_exception(ex);
                            }
                            goto exitgo;
                        }
                        catch
                        {

                        }
                    }
                    if (ls_func == "ue_key_xj")
                    {
                        goto exitgo;
                    }
                    // Bag handling must return 1 for the payment to continue.
                    li_rc = Fun.uf_bags_present(ls_func);
                    if (li_rc != 1)
                    {
                        goto exitgo;
                    }
                    // Automatic stored-card pay runs when the setting is YES or true in any case
                    // and a member is on the bill; a negative result aborts.
                    if ((SYS.posetup["auto_flpay"].ToUpper() == "YES" || SYS.posetup["auto_flpay"].ToLower() == "true") && Bill.vip != string.Empty)
                    {
                        var li_keyvalue = await Fun.uf_cardpre_pay(false);
                        li_rc = li_keyvalue;
                        if (li_rc < 0)
                        {
                            goto exitgo;
                        }
                    }

                    // Pending online orders (status 0) for this receipt and terminal are attached
                    // to bf so the pay window can show them.
                    ls_sql = $"select * from vip_orders where receipt='{SqlText(Bill.receipt)}' and posid='{SqlText(Bill.posid)}' and status=0";
                    var rss = sqlca.GetSQLJSon(ls_sql);
                    // With wpay_dotpay on, the amount due is recomputed from the discount
                    // percentage and rebate. For example, total 100, discount 95 and rebate 2 give
                    // 93.00; with paid 50, unpay is 43. unpay never goes below 0.
                    if (SYS.posetup["wpay_dotpay"] == "YES")
                    {
                        bf["pay_total"] = Math.Round(Bill.total * Bill.discount * 0.01m - Bill.rebate, 2);
                        bf["paid"] = Bill.paid;
                        bf["unpay"] = bf.GetDecimal("pay_total") - Bill.paid > 0 ? bf.GetDecimal("pay_total") - Bill.paid : 0;
                    }
                    else
                    {
                        bf["pay_total"] = Bill.pay_total;
                        bf["paid"] = Bill.paid;
                        bf["unpay"] = Bill.pay_total - Bill.paid > 0 ? Bill.pay_total - Bill.paid : 0;
                    }
                    if (rss != null && rss.Count > 0) bf["vip_orders"] = rss;
                    // A larger last row number means items were added after this method started,
                    // so payment is refused.
                    if (li_line_no > Bill.lastrow)
                    {
                        await uf_errorwait("商品品项发生变化,请联系技术支持1!");
                        goto exitgo;
                    }
                    // Counts and sums the item rows that are not voided or deleted, to compare
                    // them with what the screen shows.
                    ls_sql = $"select count(*) as nums,sum(sum_sell) as sum_sell from salesitems where id={Bill.id} and type not in ('作废','删除')";
                    var sale = sqlca.GetSQLJSon(ls_sql).FirstOrDefault();
                    if (sale == null)
                    {
                        await uf_errorwait("商品品项发生变化,请联系技术支持2!");
                        goto exitgo;
                    }

                    // A count mismatch, or a sum drift above 0.2, reloads the bill. For example, a
                    // screen total of 100.00 against a database sum of 99.70 triggers a reload.
                    if (sale.GetInt32("nums") != listdata.Count || Math.Abs(Bill.total - sale.GetDecimal("sum_sell")) > 0.2m)
                    {
                        Fun.uf_reload_billinfo(Bill.id);
                    }
                    // Reads listdata.Count again after any reload, so the pay window only opens
                    // when the list now matches the database count; otherwise the details are
                    // logged and the bill is reloaded again.
                    if (sale.GetInt32("nums") != listdata.Count)
                    {
                        xerr.save_exception($"{SYS.corpid}-{SYS.Organ}" +
                            $"\r\n\r\nlistdata.Count:{listdata.Count}" +
                            $"\r\n\r\nsale:\r\n{xjson.to_string(sale)}" +
                            $"\r\n\r\nsql:\r\n{ls_sql}" +
                            $"\r\n\r\nsalesitems:\r\n{xjson.to_string(listdata)}" +
                            "\r\n\r\n商品品项发生变化,请联系技术支持3!");


                        await uf_errorwait("商品品项发生变化,请联系技术支持3!");
                        Fun.uf_reload_billinfo(Bill.id);
                        goto exitgo;
                    }
                    // The pay window is chosen by terminal type: the handheld gets size 0 with a
                    // 50 margin, the touch terminal 900 by 600, and any other type the default
                    // window.
                    switch (SessionInfo.sInfo.GetString("pType"))
                    {
                        case "移动收银机":
                            win = new w_hand_pay(bf, ls_scantype);
                            li_width = 0;
                            li_height = 0;
                            win.Margin = new Avalonia.Thickness(50);
                            break;
                        case "触屏收银机":
                            win = new w_touch_pay(bf, ls_scantype);
                            li_width = 900;
                            li_height = 600;
                            break;
                        default:
                            win = new w_sspos_pay(bf, ls_scantype);
                            break;
                    }

                    // Gives the pay window access to Fun through the "cmbPay_Clicked" entry built
                    // by InitQuery.
                    win.sFunc = InitQuery(bf, "cmbPay_Clicked");
                    ls_scantype = string.Empty;
                    xdic LastInfo = null;
                    Fun.uf_operator_log($"准备支付1,pay_total:{Bill.pay_total},paid:{Bill.paid}");
                    LastInfo = await ShowDialog(win, li_width, li_height);
                    await Task.Delay(100);
                    // A result whose id is 0 clears the screen state. A null result with an open
                    // bill is treated as a cancel, and a null result with no bill also clears.
                    if (LastInfo != null && LastInfo.Keys.Count > 0 && LastInfo.GetInt32("id") == 0)
                    {
                        bf.Clear();
                        listdata.Clear();
                    }
                    else if (LastInfo == null && Bill.id > 0)
                    {
                        if ((SYS.posetup["auto_flpay"].ToUpper() == "YES" || SYS.posetup["auto_flpay"].ToLower() == "true") && Bill.vip != string.Empty)
                        {
                            // On cancel after automatic card pay, if the only tenders left are
                            // provisional stored-card rows (cardtype '05', status -1), those rows
                            // are deleted and the bill reloaded.
                            ls_sql = $"select 1 from salestender where id={Bill.id} and not (payment='提货卡' and cardtype='05' and status=-1);";
                            if (!sqlca.Exists(ls_sql))
                            {
                                ls_sql = $"delete from salestender where id={Bill.id} and payment='提货卡' and cardtype='05' and status=-1;";
                                try
                                {
                                    sqlca.ExecuteTransaction(ls_sql);
                                }
                                catch (Exception e1)
                                {
                                    xerr.save_exception(e1);
                                    throw e1;
                                }
                                Fun.uf_reload_billinfo(Bill.id);
                            }
                        }
                    }
                    else if (LastInfo == null && Bill.id <= 0)
                    {
                        bf.Clear();
                        listdata.Clear();
                    }




                }
                catch (Exception ex)
                {
                    // Any exception from the steps above is shown through the alert dialog.
                    await uf_errorwait(ex);
                }
            }
            finally
            {
                if (sender is Button) (sender as Button).IsEnabled = true;
            }
// Shared exit for every goto; reached after the finally block has re-enabled the button.
exitgo:
            ls_sql = string.Empty;

        }
    }

    /// <summary>
    /// Builds a function map only for the "cmbPay_Clicked" type, where the entry returns Fun; any
    /// other type gets an empty dictionary.
    /// </summary>
    protected override Dictionary<string, Func<object, object>> InitQuery(xdic rq, string as_type = "")
    {
        var Funs = new Dictionary<string, Func<object, object>>();
        switch (as_type)
        {
            case "cmbPay_Clicked":
                Funs["cmbPay_Clicked"] = (obj) => Fun;
                break;
        }

        return Funs;
    }

    /// <summary>
    /// Changes the member on the bill. The bill is exported first as a snapshot, the customer
    /// command runs through the keymap, and the item rows are checked against the database; on any
    /// failure the member fields are restored from the snapshot.
    /// </summary>
    public virtual async Task cmbVipCard_Clicked(object sender, RoutedEventArgs e)
    {
        var ls_sql = string.Empty;
        var li_line_no = Bill.lastrow;
        xdic rs = default;
        try
        {
            try
            {
                if (sender is Button) (sender as Button).IsEnabled = false;


                rs = Bill.ExportJson();
                // Goes through sInvoke, so the call is logged and routed like a keymap command
                // rather than called directly.
                await sInvoke("ue_key_customerid");

                bf["total"] = Bill.total;
                bf["pay_total"] = Bill.pay_total;
                bf["pay_sum"] = Bill.pay_sum;
                bf["card_face"] = Bill.card_face;

                if (li_line_no > Bill.lastrow)
                {
                    throw new Exception("商品品项发生变化,请联系技术支持1!");
                }

                ls_sql = $"select count(*) as nums,sum(sum_sell) as sum_sell from salesitems where id={Bill.id} and type not in ('作废','删除')";
                var sale = sqlca.GetSQLJSon(ls_sql).FirstOrDefault();
                if (sale == null)
                {
                    throw new Exception("商品品项发生变化,请联系技术支持2!");
                }
                if (sale.GetInt32("nums") != listdata.Count)
                {
                    xerr.save_exception($"sale:\r\n{xjson.to_string(sale)}" +
                        $"\r\n\r\nsql:\r\n{ls_sql}" +
                        $"\r\n\r\nsalesitems:\r\n{xjson.to_string(listdata)}" +
                        "\r\n\r\n商品品项发生变化,请联系技术支持3!");


                    throw new Exception("商品品项发生变化,请联系技术支持3!");
                }
            }
            catch (Exception ex)
            {
                // Restores the Bill member fields and the matching bf display keys from the
                // snapshot taken before the change.
                Bill.vip = rs.GetString("vip");
                Bill.card_face = rs.GetString("card_face");
                Bill.nature = rs.GetString("nature");
                Bill.vip_type = rs.GetString("vip_type");
                bf["vip"] = rs.GetString("vip");
                bf["card_face"] = rs.GetString("card_face");
                bf["nature"] = rs.GetString("nature");
                bf["vip_type"] = rs.GetString("vip_type");
                // An empty card face clears the member label instead of showing a bare prefix.
                bf["vip_info"] = rs.GetString("card_face") == string.Empty ? "" : "会员:" + rs.GetString("card_face");
                Fun.uf_operator_log(ex.Message);
                await uf_errorwait(ex.Message);
            }
        }
        finally
        {
            if (sender is Button) (sender as Button).IsEnabled = true;
        }
    }

    /// <summary>
    /// Creates the bill first when none exists. When payments already exist only the member
    /// changes; otherwise the customer change also reprices, and the list and totals are rebuilt
    /// from obj's salesitems.
    /// </summary>
    public virtual void ModifyVipInfo(xdic obj)
    {
        var rs = new xdic();
        rs["posid"] = SYS.posid;
        if (Bill.id <= 0) Fun.uf_initial_bill(sqlca, rs);
        bf["card_face"] = obj["card_face"];
        bf["id"] = Bill.id;
        bf["receipt"] = Bill.receipt;
        bf["VipTips"] = 0;
        if (Bill.paid > 0)
        {
            Fun.uf_customerid(obj, sqlca);
        }
        else
        {
            Fun.uf_customerid(obj, sqlca, true);
            var sds = obj["salesitems"] as List<xdic>;
            listdata.Clear();
            filldata(sds);
            bf["total"] = obj["total"];
            bf["pay_total"] = obj["pay_total"];
            bf["pay_sum"] = obj["pay_sum"];
        }
    }

    /// <summary>
    /// Appends rows and numbers them after the current highest "no". For example, existing rows
    /// numbered 1, 2 and 3 give the new rows 4 and 5. A null source returns without touching bf.
    /// </summary>
    public virtual void filldata(IEnumerable L)
    {
        var maxno = 0;
        if (L == null) return;
        if (listdata.Count > 0) maxno = listdata.Max(row => row.GetInt32("no"));
        maxno++;
        foreach (xdic row in L)
        {
            // The number is written into the source dictionary as well as into the copy.
            row["no"] = maxno;
            var row1 = new xobsdic();
            // Subscribing here lets amount edits on a row update total2 through D_PropertyChanged.
            row1.PropertyChanged += D_PropertyChanged;
            foreach (var info in row)
            {
                row1[info.Key] = info.Value;
            }
            // Width keys are copied from RunningInfo; a missing or non-numeric width is ignored so
            // the row is still added.
            try
            {
                row1["font-width"] = RunningInfo["width"];
                row1["barcode-width"] = RunningInfo.GetDecimal("width") * 0.7m;
            }
            catch
            {

            }
            listdata.Add(row1);
            maxno++;
        }
        // Refreshes pay_total and copies the bill fields into bf after every fill.
        bf["pay_total"] = Fun.Bill.pay_total;
        Fun.Bill.ExportJson(bf);
    }

    private void D_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // "Item[amount]" is the indexer-style property name raised when the amount key of a row
        // changes.
        if (e.PropertyName == "Item[amount]")
        {
            updatesum();
        }
    }

    /// <summary>
    /// Sums amount times sum_sell over all rows; rows (2, 3.5) and (1, 10) give 17. An empty list
    /// gives 0.
    /// </summary>
    private void updatesum()
    {
        var sum = 0m;
        foreach (var row in listdata)
        {
            sum += row.dec("amount") * row.dec("sum_sell");
        }
        bf["total2"] = sum;

    }

    protected void onlistclear()
    {
    }
    /// <summary>
    /// "ALL" also resets the member and money fields; every call clears vip_info and the item list.
    /// </summary>
    public virtual void ResetSurface(object dws = null, string dropcolumn = "")
    {
        if (dropcolumn == "ALL")
        {
            bf["VipTips"] = 1;
            bf["card_face"] = "";
            bf["pay_total"] = 0;
            bf["paid"] = 0;
            bf["total"] = 0;
            bf["vip"] = "";
            bf["zq_info"] = 0;
        }
        bf["vip_info"] = "";
        listdata.Clear();
    }
    public virtual void SetStatusBarInfo(object obj1)
    {
    }
    /// <summary>
    /// 显示商品信息
    /// </summary>
    /// <param name="obj1"></param>
    /// <param name="as_value"></param>
    /// <param name="ai_row">-1 刷新整个列表</param>
    public virtual void DisplayItemInfo(object obj1, string as_value = "", int ai_row = 0)
    {
        int li_line_no = 0;
        // List refreshes are skipped while a modal dialog is open.
        if (AppSettings.IsDialogMode)
        {
            return;
        }
        // ai_row -1 rebuilds the whole list. Any other value merges each incoming row into the
        // existing rows with the same line_no, and rows with no match are ignored.
        if (obj1 is List<xdic> && ai_row == -1)
        {
            listdata.Clear();
            filldata(obj1 as List<xdic>);
            bf["pay_total"] = Fun.Bill.pay_total;
            Fun.Bill.ExportJson(bf);

        }
        else if (obj1 is List<xdic>)
        {
            foreach (xdic row in obj1 as List<xdic>)
            {
                li_line_no = row.GetInt32("line_no");
                var rss = listdata.Where(row => row.GetInt32("line_no") == li_line_no);
                foreach (var rs in rss)
                {
                    foreach (var info in row)
                    {
                        rs[info.Key] = info.Value;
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
    /// Ignores rs and only refreshes pay_total.
    /// </summary>
    public virtual void DisplayTotalInfo(xdic rs)
    {
        bf["pay_total"] = Fun.Bill.pay_total;
    }
    public virtual void DisplayTotalInfo(object obj1, string as_value = "")
    {
        bf["pay_total"] = Fun.Bill.pay_total;
        bf["paid"] = Fun.Bill.paid;
        // A negative tender is shown as 0.
        bf["tender"] = Fun.Bill.tender > 0 ? Fun.Bill.tender : 0;
    }

    public virtual void DisplayBillInfo(object obj1, string as_value = "")
    {

    }

    /// <summary>
    /// An integer or long argument is a bill id: its member, seller, item count and suspended-bill
    /// count are queried and turned into a dictionary, which is then copied into bf like a
    /// dictionary argument.
    /// </summary>
    public virtual void DisplayVipInfo(object obj1, string as_value = "")
    {
        xdic rs = null;
        var ls_sql = string.Empty;
        if (obj1 is int || obj1 is long)
        {
            ls_sql = $@"SELECT SALES.SELLER,   
         (case when ifnull(vip_cards.card_id,'')='' then SALES.CARDID else vip_cards.card_id end) as card_id,
		sum(SALESITEMS.AMOUNT) as amount,
		sum(case when exists(select 1 from sh_tld where sh_tld.code=salesitems.code) then 1 else salesitems.amount end) as itemnum,
		ifnull(vip_cards.integral_all,0) as integral_all,
		(case when ifnull(sales.client,'')<>'' then (select name from batch_client where batch_client.code=sales.client limit 1) else (select name from vip_customers where vip_customers.id=vip_cards.customer_id limit 1) end) as name,
		SALES.ID,
		 (case when ifnull(vip_cards.card_face,'')='' then SALES.CARDID else vip_cards.card_face end) as card_face,
		 ifnull(vip_cards.card_money,0) as card_money,
		 (select count(*) as rowx from sales s1 where suspend=1) as suspend,
		 sales.client,
		 (select name from seller where seller.code=sales.seller limit 1) as sellername
    FROM SALES left join vip_cards on sales.cardid = vip_cards.card_id and vip_cards.card_id<>''  left join salesitems on sales.id = salesitems.id and salesitems.type not in ('作废','删除')
	WHERE Sales.Id={obj1}  
group by 
	SALES.SELLER,   
	SALES.CLIENT,
     (case when ifnull(vip_cards.card_face,'')='' then SALES.CARDID else vip_cards.card_face end),vip_cards.integral_all";
            var rss = sqlca.GetSQLJSon(ls_sql);
            if (rss != null && rss.Count > 0) rs = rss.First();
            // A client on the sale takes the place of the card face; the seller is shown as
            // "[code]name".
            if (rs.GetString("client") != string.Empty) rs["card_face"] = rs["client"];
            if (rs.GetString("seller") != string.Empty) rs["seller"] = $"[{rs.GetString("seller")}]" + rs.GetString("sellername");
            // With the rebate balance hidden, card_pre is forced to 0.
            if (SYS.posetup["显示返利余额"] == "NO") rs["card_pre"] = 0;
            obj1 = rs;
        }

        if (obj1 is xdic)
        {
            foreach (var info in obj1 as xdic)
            {
                // Each key is first set to an empty string, then to its value.
                bf[info.Key] = "";
                bf[info.Key] = info.Value;
            }
            // The suspend label carries the count when suspended bills exist, for example 3 gives
            // the label with "(3)".
            if (bf.GetInt32("suspend") > 0)
            {
                bf["suspend_info"] = $"挂单({bf.GetInt32("suspend").ToString()})";
            }
            else
            {
                bf["suspend_info"] = $"挂单";
            }
            if (bf.GetString("card_face") != string.Empty)
            {
                // The "0.0" format rounds to one decimal, so points 1234.56 and money 50 show as
                // "1234.6 / 50.0" after the card face.
                bf["vip_info"] = $"{bf["card_face"]}    {bf.GetDecimal("integral_all").ToString("0.0")} / {bf.GetDecimal("card_money").ToString("0.0")}";
            }
        }
        else if (obj1 is string && obj1 as string == "t_suspend")
        {
            bf["suspend_info"] = "挂单";
        }
    }

    public virtual void DiaplayCurrentInfo(object obj1, string as_value = "")
    {
    }
    /// <summary>
    /// Runs a command given as a keymap row or as a program name. A name is looked up in keymap,
    /// with this terminal's row sorted first; a missing row or empty program shows an alert.
    /// </summary>
    public async Task sInvoke(object obj1)
    {
        var ls_sql = string.Empty;
        var rs = new xdic();
        var ls_data = string.Empty;
        var li_rc = 0;
        if (obj1 is xdic)
        {
            rs = obj1 as xdic;
        }
        else if (obj1 is string)
        {
            ls_sql = $"select * from keymap where program='{SqlText(obj1 as string)}' order by (case when posid='{SqlText(SYS.posid)}' then 0 else 1 end)";
            var list = sqlca.GetSQLJSon(ls_sql);
            rs = list.FirstOrDefault();

        }
        if (rs == null || rs.GetString("program") == string.Empty)
        {
            await uf_errorwait("功能未定义");
            return;
        }
        ls_data = rs.GetString("program");
        // Only ue_key_ programs are dispatched; anything else returns silently.
        if (!ls_data.StartsWith("ue_key_")) return;
        // keyvalue 999 passes the `<= 0` guard in w_basic_main_KeyPress, and ParmInfo is reset so
        // each command starts with empty parameters.
        rs["keyvalue"] = 999;
        Fun.ParmInfo = new xdic();
        // A public method of this window with the same name runs first and must return Task<int>.
        // The keymap handler runs only when it returns 1; with no such method the handler runs
        // directly.
        var mi2 = GetType().GetMethod(ls_data);
        try
        {
            if (mi2 != null)
            {
                var F = (Task<int>)mi2.Invoke(this, null);
                li_rc = await F;
                if (li_rc == 1)
                {
                    await w_basic_main_KeyPress(rs);
                }
            }
            else
            {
                await w_basic_main_KeyPress(rs);
            }
        }
        catch (Exception e)
        {
            await uf_errorwait(e);
        }

    }

    /// <summary>
    /// Main command dispatcher. It logs the command, checks for unfinished online payments, maps
    /// some commands to alternates, runs payment pre-checks, then calls the same-named method on
    /// Fun by reflection and logs the outcome.
    /// </summary>
    public virtual async Task w_basic_main_KeyPress(object sender)
    {
        var ls_sql = string.Empty;
        var rs = sender as xdic;
        var li_keyvalue = 0;
        var ls_func = string.Empty;
        var ls_code = string.Empty;
        var ls_name = string.Empty;
        var ls_temp = string.Empty;
        var ls_str = string.Empty;
        var as_payment = string.Empty;
        var as_billid = string.Empty;
        var as_resume = string.Empty;
        var as_paytype = string.Empty;
        var sb = new StringBuilder();
        var li_index = 0;
        var li_rc = 0;
        var li_loop = 0;
        var ls_receid = string.Empty;
        bool lb_read = false;
        // "loop" is the repeat index of the key; the alternate mappings below apply only when it
        // is above 0.
        li_index = rs.GetInt32("loop");
        li_keyvalue = rs.GetInt32("keyvalue");
        if (li_keyvalue <= 0) return;
        ls_code = rs.GetString("code");
        ls_func = rs.GetString("program");
        ls_name = rs.GetString("notes");
        // Calls uf_errornowait, which in this class writes the command's note text to the console.
        uf_errornowait(ls_name, true);
        rs["corpid"] = SYS.corpid;
        rs["id"] = Fun.Bill.id;
        rs["receipt"] = Fun.Bill.receipt;
        rs["line_no"] = Fun.Bill.lastrow;
        rs["oprtime"] = DateTime.Now;
        rs["posid"] = SYS.posid;
        rs["oprcode"] = SYS.receid;
        rs["oprname"] = SYS.name;
        // Backslashes and single quotes in the entry text are replaced before the log row is
        // built.
        rs["txtinfo"] = CurrentEntry == null ? "" : CurrentEntry?.Text?.Replace("\\", "/")?.Replace("'", "#");
        rs["cmd"] = ls_func;
        rs["cmdname"] = ls_name;
        rs["oprinfo"] = "";
        var ls_str1 = ForestJson.to_sql(rs, "operator_log", "", "corpid,id,line_no,oprtime,posid,oprcode,oprname,txtinfo,cmd,cmdname,oprinfo");

        try
        {
            // The command is logged before it runs; a logging failure is rethrown, so the command
            // does not execute.
            sqlca.ExecuteTransaction(ls_str1);
        }
        catch (Exception e)
        {
            xerr.save_exception(e);
            throw;
        }
        // With an open bill, any command other than the listed browse, query, suspend and lock
        // commands is blocked while an online order for this receipt exists that has no live
        // tender row; the order result dialog is shown instead.
        if (Fun.Bill.id > 0 && Fun.Bill.receipt != string.Empty)
        {
            switch (ls_func)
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
                        // For the listed wallet-style payments the payment name is used as
                        // paytype; for all others the stored paytype is used.
                        ls_sql = $"select payment,billid,resume,(case when payment in ('支付宝','微支付','翼支付','储值卡','银联云闪付','QQ钱包','微卡券','积分','数币','正禾刷卡') then payment else paytype end) as paytype from vip_orders where receipt='{SqlText(Fun.Bill.receipt)}' and status=0 and paytype not in ('信用卡','电子钱包','') and billid not in (select billid from salestender where id={Fun.Bill.id} and status<>-1);";
                        var rss = sqlca.GetSQLJSon(ls_sql);
                        if (rss != null && rss.Count > 0)
                        {
                            GetOnlinePayResult(rss.FirstOrDefault());
                            return;
                        }
                    }
                    catch (Exception e)
                    {
                        // An error containing "is corrupted" drops and recreates vip_orders with
                        // its indexes, ignoring any failure, and then lets the command continue;
                        // any other error is rethrown.
                        if (e.Message.IndexOf("is corrupted") > 0)
                        {
                            ls_sql = @$"flush tables;drop table if exists vip_orders;
create table VIP_ORDERS
(
ND INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
PAYTYPE VARCHAR(20) NOT NULL,
BUSDATE TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP,
BILLID VARCHAR(30) NOT NULL UNIQUE,
ORGAN VARCHAR(20) DEFAULT '' NOT NULL,
DEPART VARCHAR(20) DEFAULT '' NOT NULL,
POSID VARCHAR(20) NULL,
RECEID VARCHAR(20) NULL,
RECEIPT VARCHAR(20) NULL,
DEBITTYPE VARCHAR(20) NULL,
PAYMENT VARCHAR(20) NULL,
CARD_ID VARCHAR(32) NOT NULL,
CARD_FACE VARCHAR(32) NOT NULL,
PARM TEXT NULL,
SUM_PAY NUMERIC(12,2) DEFAULT 0 NOT NULL,
STATE INT DEFAULT 1 NOT NULL,
RESUME VARCHAR(20) NULL,
STATUS INT DEFAULT 0 NOT NULL,	
ISUPLOAD INT DEFAULT 0 NOT NULL,
PROCTIME DATETIME NULL,
PRORESULT VARCHAR(500) NULL,
MONEY_INFO TEXT NULL,
REMARK VARCHAR(50) NULL,
MODITIME TIMESTAMP NOT NULL DEFAULT CURRENT_TIMESTAMP ON UPDATE CURRENT_TIMESTAMP
);
CREATE INDEX BUSDATE ON VIP_ORDERS(BUSDATE);
CREATE INDEX DEPART ON VIP_ORDERS(DEPART);
CREATE INDEX RECEIPT ON VIP_ORDERS(RECEIPT);
CREATE INDEX PROCTIME ON VIP_ORDERS(PROCTIME);
CREATE INDEX MODITIME ON VIP_ORDERS(MODITIME);";
                            ls_sql = string.Format(ls_sql, DateTime.Now.ToString("yyMMddHHmmssfff"));
                            try
                            {
                                sqlca.Execute(ls_sql);
                            }
                            catch
                            { }
                        }
                        else
                        {
                            throw;
                        }

                    }
                    break;
            }
        }
        // Picks an alternate handler for repeated keys. For example, ue_key_storedcard with loop 1
        // becomes ue_key_cardpre_pay. Logout with loop 3 becomes ue_key_keymap, while loop 1
        // yields an empty name and the logout stays as it is.
        ls_temp = string.Empty;
        switch (ls_func)
        {
            case "ue_key_billrecur":
                ls_temp = "ue_key_billrecur_withwkq";
                break;
            case "ue_key_vipcard":
            case "ue_key_customerid":
                ls_temp = "ue_key_debitcard";
                break;
            case "ue_key_clearbalance":
                ls_temp = "ue_key_clearbalance";
                break;
            case "ue_key_logout":
            case "ue_key_logoff":
                ls_temp = li_index > 2 ? "ue_key_keymap" : "";
                break;
            case "ue_key_storedcard":
                ls_temp = "ue_key_cardpre_pay";
                break;
            case "ue_key_integral_pay":
                ls_temp = "ue_key_integral_comm";
                break;
            case "ue_key_wallet":
            case "ue_key_wallet1":
            case "ue_key_wallet2":
            case "ue_key_wallet3":
            case "ue_key_wallet4":
            case "ue_key_wallet5":
            case "ue_key_wallet6":
                ls_temp = "ue_key_wallet_choose";
                break;
            case "ue_key_quantity":
            case "ue_key_amount":
                ls_temp = "ue_key_opendevice";
                break;
            case "ue_key_functionswitch":
                ls_temp = "ue_key_keymap";
                break;
            case "ue_key_wkq_choose":
            case "ue_key_wkq":
                ls_temp = "ue_key_wkq_choose1";
                break;
            case "ue_key_djq":
            case "ue_key_djq_choose":
                ls_temp = "ue_key_wkq_choose1";
                break;
            default:
                break;
        }
        if (li_index > 0 && ls_temp != string.Empty)
        {
            ls_func = ls_temp;
        }


        // Payment keys share pre-checks: item verification, sales status, the member special
        // price, pickup promotions and full-reduction rules.
        switch (ls_func)
        {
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
            case "ue_key_ydsk":

            case "ue_key_payment":
                li_rc = Fun.uf_salesitems_verify();
                if (li_rc != 1)
                {
                    uf_errorwait(Fun.Errmsg);
                    return;
                }
                if (SYS.sys_status != "销售")
                {
                    uf_errorwait("当前处理" + SYS.sys_status + "状态,不允许进行本项操作!");
                    return;
                }
                if (SYS.posetup["会员特价购"] == "YES")
                {
                    li_rc = Fun.ue_key_hmcx();
                    if (li_rc < 0)
                    {
                        goto exitgo;
                    }
                }
                SYS.posetup["会员提货设置"] = "NO";
                if (Fun.Bill.vip != string.Empty)
                {
                    ls_sql = $@"select 1 from salesitems,pop_info 
								where salesitems.id={Fun.Bill.id} and pop_info.code=salesitems.code 
									and (pop_info.vip_type like '%{SqlText(Fun.Bill.vip_type)}%' or pop_info.vip_type='') 
									and pop_info.remark in ('{SqlText(Fun.Bill.card_face)}','%')
									and pop_info.bill_type='会员提货设置'
									and pop_info.enddate>=date_format(now(),'%Y-%m-%d')
									and pop_info.startdate<=date_format(now(),'%Y-%m-%d')";
                    if (sqlca.Exists(ls_sql)) SYS.posetup["会员提货设置"] = "YES";
                }

                // The bundle and quantity lists are matched per item by wrapping both sides in
                // commas. For example, the list "A1,B2" becomes ",A1,B2," and matches an item code
                // B2 through '%,B2,%'.
                if ((SYS.posetup["会员提货设置"] == "YES" || SYS.posetup["商品捆绑促销单"].Length >= 5 || SYS.posetup["商品达量促销单"].Length >= 2) && !Fun.Bill.ab_yh)
                {
                    ls_sql = $"select 1 from salesitems where id={Fun.Bill.id} and (',{SqlText(SYS.posetup["商品捆绑促销单"])},' like concat('%,',salesitems.code,',%') or ',{SqlText(SYS.posetup["商品达量促销单"])},' like concat('%,',salesitems.code,',%')) ";
                    if (sqlca.Exists(ls_sql) || SYS.posetup["会员提货设置"] == "YES")
                    {
                        li_rc = await Fun.ue_key_xj();
                        if (li_rc != 1)
                        {
                            goto exitgo;
                        }
                    }

                }
                try
                {
                    if (Fun.uf_calculate_ms(sqlca, "aaa") is xdic dic && dic.GetDecimal("sum_pre") > 0)
                    {
                        li_rc = Fun.uf_execute_ms(dic);
                        if (li_rc != 1)
                        {
                            goto exitgo;
                        }
                        // The "rulecut" entry is 0 and the xdic overload only refreshes pay_total.
                        DisplayTotalInfo(new xdic("items", Bill.total - dic.GetDecimal("sum_pre") * 0, "rulecut", 0));
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        if (e.InnerException?.Message == null)
                        {
                            uf_errorwait(e.Message);
                        }
                        else
                        {
                            uf_errorwait(e.InnerException.Message);
                        }
                        if (e is not WarningException)
                        {
                            // The command name is logged as its own exception entry just before
                            // the real exception, to show which key failed.
                            xerr.save_exception(new Exception(ls_func));
                            xerr.save_exception(e);
                        }


                        goto exitgo;
                    }
                    catch
                    {

                    }
                }
                // ue_key_xj is handled entirely by the pre-check above, so it clears the entry and
                // stops here.
                if (ls_func == "ue_key_xj")
                {
                    CurrentEntry.Text = string.Empty;
                    goto exitgo;
                }
                break;
        }

        // The remaining command is resolved by name on Fun; a name with no method shows "功能未指定"
        // followed by the name.
        var mi = Fun.GetType().GetMethod(ls_func);
        if (mi != null)
        {
            try
            {

                try
                {
                    // Fun sees which command is running through CurrentProcessName.
                    Fun.CurrentProcessName = ls_func;
                    var obj1 = mi.Invoke(Fun, null);
                    // An int return is the result code. A returned Task counts as success unless
                    // it has already faulted when Invoke returns.
                    if (obj1 is int) { li_rc = (int)obj1; }
                    else
                    {
                        // Faults from the task are rethrown as their inner exception. Reflection
                        // wraps thrown exceptions in TargetInvocationException, which is why the
                        // handler below prefers the InnerException message.
                        if (obj1 is Task 任务 && 任务.IsFaulted) throw 任务.Exception.InnerException;
                        li_rc = 1;
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        if (e.InnerException?.Message == null)
                        {
                            await uf_errorwait(e.Message);
                        }
                        else
                        {
                            await uf_errorwait(e.InnerException.Message);
                        }
                        if (e is not WarningException)
                        {
                            xerr.save_exception(e);
                        }


                        goto exitgo;
                    }
                    catch
                    {

                    }
                }
            }
            finally
            {
                if (CurrentEntry != null) CurrentEntry.Text = string.Empty;
                rs = new xdic();
                rs["corpid"] = SYS.corpid;
                rs["id"] = Fun.Bill.id;
                rs["receipt"] = Fun.Bill.receipt;
                rs["line_no"] = Fun.Bill.lastrow;
                rs["oprtime"] = DateTime.Now;
                rs["posid"] = SYS.posid;
                rs["oprcode"] = SYS.receid;
                rs["oprname"] = SYS.name;
                rs["txtinfo"] = $"nums:{Bill.lastrow},pay_total:{Bill.pay_total}";
                rs["cmd"] = ls_func;
                rs["cmdname"] = "";
                rs["oprinfo"] = xapi.left(xjson.to_string(Fun.ParmInfo), 2000);
                Fun.uf_operator_log(rs);
            }
        }
        else
        {
            await uf_errorwait("功能未指定" + ls_func);
        }
exitgo:
        ls_sql = string.Empty;
    }

    /// <summary>
    /// 有待确认的网上支付订单时，显示订单结果（w_result 查询、取消）
    /// </summary>
    public virtual async void GetOnlinePayResult(xdic rs)
    {
        // Shows the result page for the pending order. The method is async void, so the caller's
        // immediate return does not wait for the dialog.
        var page = new TALLEBEX.w_result(rs) { Fun = Fun };
        await ShowDialog(page);
    }

    public virtual void uf_errornowait(Exception ex, bool aHide = false)
    {
        uf_errornowait(ex.Message);
    }

    public virtual void uf_errornowait(string as_msg, bool aHide = false)
    {
        // Only writes to the console; no dialog is shown.
        Console.WriteLine(as_msg);
    }

    public async override Task uf_errorwait(Exception ex, bool aHide = false)
    {
        var rs = new xdic();
        var ls_info = string.Empty;
        // Messages that indicate a lost connection trigger a background close and reopen of sqlca.
        // The alert then waits 500 ms but does not wait for the reconnect to finish.
        if (ex.Message.IndexOf("Connection was killed") >= 0 || ex.Message.IndexOf("Connection is not open") >= 0 || ex.Message.IndexOf("Connection must be Open") >= 0
            || ex.Message.IndexOf("End of stack trace from previous location") >= 0
             || ex.Message.IndexOf("current state is Closed") >= 0)
        {
            Task.Run(() =>
            {
                try
                {
                    sqlca.Close();
                    sqlca.Open();
                }
                catch
                {

                }

            });
            await Task.Delay(500);
        }
        ls_info = ex.Message;
        try
        {
            // A failure while writing the operator log is ignored so the alert is still shown.
            Fun.uf_operator_log(ls_info);
        }
        catch
        {

        }
        uf_errornowait(ex.Message);
        // WarningException is shown but not saved; other exceptions are saved with corp, organ and
        // terminal as a prefix.
        if (ex is not WarningException) xerr.save_exception(SYS.corpid + "-" + SYS.Organ + "-" + SYS.posid + "\r\n" + ex.Message + "\r\n" + ex.StackTrace);
        // The alert shows the message followed by the stack trace.
        rs["error_message"] = ex.Message + "\r\n" + ex.StackTrace;
        DialogMode page = new w_display_alert(rs);
        var dsds = await ShowDialog(page);
    }
    /// <summary>
    /// Message-only alert: logs to the console and the operator log, ignoring log failures, then
    /// waits for the alert dialog to close.
    /// </summary>
    public async override Task uf_errorwait(string as_msg, bool aHide = false)
    {
        var rs = new xdic();
        rs["error_message"] = as_msg;
        uf_errornowait(as_msg);
        try
        {
            Fun.uf_operator_log(as_msg);
        }
        catch { }
        DialogMode page = new w_display_alert(rs);
        var dsds = await ShowDialog(page);
    }

    public virtual async void ScanButton_Clicked(object sender, EventArgs e)
    {
    }
    /// <summary>
    /// Handles a scanned string. It first classifies payment-style codes, which go to
    /// cmbPay_Clicked; otherwise it creates the bill when needed, adds the scanned item rows and
    /// warns about a likely duplicate scan.
    /// </summary>
    public virtual async Task ScanBarcode_Completed(object sender, EventArgs e = null)
    {
        var ls_barcode = string.Empty;
        var ls_sql = string.Empty;
        var ls_provider = string.Empty;
        var li_row = 0;
        var li_rc = 0;
        if (sender is string)
        {
            ls_barcode = sender as string;
        }
        // A non-string or empty sender does nothing.
        if (ls_barcode == string.Empty) return;
        Fun.iCommand = ls_barcode;

        // A disabled application state blocks scanning and shows the stored error message.
        if (AppSettings.ApplicationInfo.GetString("state") == "禁用")
        {
            await uf_errorwait(AppSettings.ApplicationInfo.GetString("error_message"));
            return;
        }
        var rs = new xdic();
        try
        {
            /*首先要获取条码类型*/
            if (Fun.iCommand.Length == 18 && SYS.posetup["DiscBarType"] == "YES")
            {
                if (SYS.sys_hjtm == "LONG" && base_function.IsNumber(Fun.iCommand) == true && Fun.iCommand.Substring(2, 5) == Fun.iCommand.Substring(12, 5))
                {
                }
                else
                {
                    // Otherwise a listed two-character prefix sends the code to payment unless
                    // characters 13–15 are "000". For example, a code starting "62" with "123" at
                    // characters 13–15 goes to payment.
                    switch (Fun.iCommand.Substring(0, 2))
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
                            if (Fun.iCommand.Substring(13, 3) == "000")
                            {

                            }
                            else
                            {
                                goto processgo;
                            }
                            break;
                    }
                }
            }
            else
            {
                // 19-character codes starting "62" and 22-character codes starting "12" also go to
                // payment when DiscBarType is on.
                if (Fun.iCommand.Length == 19 && SYS.posetup["DiscBarType"] == "YES" && Fun.iCommand.StartsWith("62"))
                {
                    goto processgo;
                }
                if (Fun.iCommand.Length == 22 && SYS.posetup["DiscBarType"] == "YES" && Fun.iCommand.StartsWith("12"))
                {
                    ls_provider = string.Empty;
                    goto processgo;
                }
                // This 13-character prefix form keeps only the last two characters as the command
                // and applies them as an item discount, without adding an item.
                if (Fun.iCommand.Length == 13 && Fun.iCommand.StartsWith("Z000000032"))
                {
                    Fun.iCommand = xapi.right(Fun.iCommand, 2);
                    li_rc = Fun.ue_key_itemdiscount();
                    goto exitgo;
                }
            }
            // Creates a bill on the first scan and rebuilds bf from the new bill, so no fields are
            // left over from an earlier bill.
            if (Bill.id <= 0)
            {
                if (SYS.posid == string.Empty) SYS.posid = SessionInfo.sInfo.GetString("posid");
                rs["posid"] = SYS.posid;
                rs["corpid"] = SYS.corpid;
                rs["organ"] = SYS.Organ;
                rs["receid"] = SYS.receid;
                rs["cardid"] = Bill.vip;
                rs["card_id"] = Bill.vip;
                rs["card_face"] = Bill.card_face;
                rs["cardtype"] = Bill.cardtype;
                var id = Fun.uf_initial_bill(sqlca, rs);
                bf.Clear();
                var r1 = Bill.ExportJson();
                foreach (var kv in r1)
                {
                    bf[kv.Key] = kv.Value;
                }
                bf["id"] = Bill.id;
                bf["receipt"] = Bill.receipt;
                bf["posid"] = SYS.posid;
                rs["id"] = Bill.id;
                rs["receipt"] = Bill.receipt;
            }

            rs["barcode"] = ls_barcode;
            Console.WriteLine("s:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));

            var ss = await Fun.uf_scanBarcode(sqlca, ls_barcode);
            Console.WriteLine("e1:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            var l_list = ss as List<xdic>;
            // Index of the row that was last before this scan; it is -1 when the list was empty.
            li_row = listdata.Count - 1;
            if (l_list != null)
            {
                filldata(l_list);
            }




            bf["total"] = Bill.total;
            bf["pay_total"] = Bill.pay_total;
            bf["pay_sum"] = Bill.pay_sum;
            Console.WriteLine("e2:" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ffffff"));
            // Warns by voice when the new last row has a fractional amount and the same amount,
            // price, code and barcode as the row that was last before. For example, 0.352 scanned
            // twice in a row triggers the warning.
            if (listdata.Count >= 2 && li_row >= 0)
            {
                var item = listdata.LastOrDefault();
                var last = listdata[li_row];
                if (item.GetDecimal("amount") != Math.Truncate(item.GetDecimal("amount")) && item.GetDecimal("amount") == last.GetDecimal("amount") && item.GetDecimal("sum_sell") == last.GetDecimal("sum_sell") && item.GetString("code") == last.GetString("code") && item.GetString("barcode") == last.GetString("barcode"))
                {
                    speak("可能存在重复扫码,请检查商品!");
                }
            }


            rs["plu"] = Bill.plu;
            goto exitgo;
        // The barcode becomes the sender, so cmbPay_Clicked uses it as the scan type; the async
        // void call is not awaited.
        processgo:
            cmbPay_Clicked(Fun.iCommand, null);
            goto exitgo;
        exitgo:
            ;
        }
        catch (Exception ex)
        {
            // Scan errors are saved, then shown through the alert dialog.
            xerr.save_exception(ex);
            await uf_errorwait(ex);
        }
    }
    public virtual void speak(string text)
    {
        speak(text, false);
    }
    /// <summary>
    /// Speaks on a thread-pool thread, creating the engine on first use with the same choice as
    /// LoadWindowConfig; any error is discarded so speech never interrupts a sale.
    /// </summary>
    public virtual void speak(string text, bool solidvoice)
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
                             __speech = new n_speech_xf();
                             break;
                         default:
                             __speech = new n_speech_Synthesizer();
                             break;
                     }
                 }
                 __speech?.Speak(obj as string, solidvoice);
             }
             catch
             {

             }


         }, text);
    }

    public override async Task<xdic> ShowDialog(IIIDialog dialog, int width = 0, int height = 0, decimal ad_zoom = 0)
    {
        xdic rs;
        try
        {
            // The dialog font starts at 36 and is scaled only in portrait layout when a zoom is
            // given.
            RunningInfo["dialog-font"] = 36;
            if (ad_zoom > 0 && Bounds.Height > Bounds.Width)
            {
                // The scale is screen width times zoom over the requested width. For example, a
                // screen width of 700, zoom 0.8 and a requested width of 700 give 0.8: 560 by 384
                // from 700 by 480, and font 28 from 36 after truncation.
                var ld_bl = (decimal)Bounds.Width * ad_zoom / width;
                width = (int)(width * ld_bl);
                height = (int)(height * ld_bl);
                RunningInfo["dialog-font"] = (int)(RunningInfo.GetDecimal("dialog-font") * ld_bl);
            }
            // IsDialogMode is reset and DialogPage cleared in finally, so a throwing dialog does
            // not leave list refreshes blocked.
            AppSettings.IsDialogMode = true;
            DialogPage = dialog;
            rs = await Navigation.ShowDialog(dialog, width, height);
        }
        finally
        {
            AppSettings.IsDialogMode = false;
            DialogPage = null;
        }
        return rs;
    }

    /// <summary>
    /// Creates the dialog with its parameterless constructor and uses the same sizing and mode
    /// handling.
    /// </summary>
    public virtual Task<xdic> ShowDialog<T>(int width = 0, int height = 0, decimal ad_zoom = 0)
     where T : IIIDialog, new()
    {
        return ShowDialog(new T(), width, height, ad_zoom);
    }

    public void SetMain(IIIView dialog)
    {
        Navigation.SetMain(dialog);
    }


    public xdic GetCurrentItem()
    {
        return null;
    }

    /// <summary>
    /// Customer entry is the same flow as member card entry.
    /// </summary>
    public virtual async Task<int> ue_key_customerid()
    {
        return await this.ue_key_vipcard();
    }

    /// <summary>
    /// Asks for a card number or mobile number and looks it up in order: card_id, then card_face,
    /// then the mobile number of active cards. Several mobile matches open a card list, and
    /// cancelling it returns 0. Empty input or a cancelled prompt also returns 0.
    /// </summary>
    public virtual async Task<int> ue_key_vipcard()
    {
        string ls_sql = string.Empty;
        string ls_barcode = string.Empty;
        int li_rc = 0;
        int li_index = 0;
        string ls_card_id = string.Empty;
        string ls_card_face = string.Empty;
        string ls_where = string.Empty;
        List<xdic> list;
        xdic rs = null;

        var ls_text = "请输入手机号或会员卡卡号!";
        AppSettings.__n_speech?.Speak(ls_text, "");
        DialogMode page = new w_vipcard(rs);
        if (await ShowDialog(page, 700, 480, 0.8m) is xdic x)
        {
            try
            {
                ls_card_id = x.GetString("txtInfo");
                if (ls_card_id == string.Empty) return 0;
                var ls_card_key = SqlText(ls_card_id);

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
                    list = sqlca.GetSQLJSon(ls_sql + ls_where);
                    if (list != null && list.Count > 0)
                    {
                        break;
                    }
                    ls_where = $" vip_cards.card_face='{ls_card_key}'";
                    list = sqlca.GetSQLJSon(ls_sql + ls_where);
                    if (list != null && list.Count > 0)
                    {
                        break;
                    }
                    //判断是否为手机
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
                    list = sqlca.GetSQLJSon(ls_sql);
                    if (list != null && list.Count > 1)
                    {
                        page = new w_vip_cards_list(list);
                        if (await Navigation.ShowDialog(page) is xdic c)
                        {
                            list = new List<xdic> { c };

                        }
                        else
                        {
                            return 0;
                        }

                    }

                    // On the first miss, a background thread fetches the card from the server and
                    // replaces the local card and customer rows. The loop waits up to 6 seconds
                    // for it, then searches once more; li_index stops a second fetch, so a second
                    // miss breaks with no row and raises the invalid-card error.
                    if ((list == null || list.Count <= 0) && li_index == 0)
                    {
                        li_index += 1;
                        var signal1 = new AutoResetEvent(false);
                        new Thread(() =>
                        {
                            try
                            {
                                Thread.CurrentThread.IsBackground = true;
                                using var hcz = Fun.uf_server_connect("ServerConfig");
                                var pay_info1 = new xdic("PayType", "储值卡", "item", "cardlist", "card_id", ls_card_id);
                                var sjson = hcz.GetCardMoney(xjson.to_string(pay_info1));
                                pay_info1 = xjson.to_object(sjson) as xdic;
                                if (pay_info1 != null)
                                {
                                    var ls_sql1 = ForestJson.to_sql(pay_info1["vip_cards"], "vip_cards", "replace", "", "authcode");
                                    ls_sql1 += ForestJson.to_sql(pay_info1["vip_customers"], "vip_customers", "replace", "", "mobile1");
                                    if (ls_sql.Length > 10)
                                    {
                                        // Uses a cloned connection so the background thread does
                                        // not share sqlca with the UI thread.
                                        using var sqlca1 = sqlca.Clone() as SQLDbConnection;
                                        sqlca1.Open();
                                        sqlca1.ExecuteSQLTransaction(ls_sql1);
                                    }
                                }
                            }
                            catch
                            {

                            }
                            finally
                            {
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
                    else
                    {
                        break;
                    }

                }
                rs = list?.FirstOrDefault();
                if (rs == null)
                {
                    ls_text = $"无效或未注册的会员卡";
                    AppSettings.__n_speech?.Speak(ls_text, "");
                    throw new Exception("无效或未注册的会员卡");
                }
                Bill.vip = rs.GetString("card_id");
                Bill.card_face = rs.GetString("card_face");
                Bill.cardtype = rs.GetString("vip_type");
                Bill.nature = rs.GetString("nature");
                bf["card_face"] = rs.GetString("card_face");
                // The customer name is masked to its first character plus "**"; for example,
                // "Wang" shows as "W**".
                bf["vip_info"] = "会员:" + rs.GetString("card_face") + (rs.GetString("name") == string.Empty ? string.Empty : " " + rs.GetString("name").Substring(0, 1) + "**");
                Fun.ParmInfo = rs;
                // With no bill yet, one is created with this card as its customer.
                if (Bill.id <= 0)
                {
                    rs["selldate"] = DateTime.Now;
                    rs["posid"] = SYS.posid;
                    rs["receid"] = SYS.receid;
                    rs["cardid"] = rs["card_id"];
                    rs["cardtype"] = rs["vip_type"];
                    var id = Fun.uf_initial_bill(sqlca, rs);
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
                // A successful entry is written to the operator log with the card face as its
                // text, and the method returns 1; an exception shows an alert and returns 0.
                Fun.uf_operator_log(rs);
                ls_text = $"会员录入成功";
                AppSettings.__n_speech?.Speak(ls_text, "");
                li_rc = 1;
            }
            catch (Exception ex)
            {
                uf_errorwait(ex);
            }
        }
        return li_rc;
    }
    /// <summary>
    /// Logout is refused while this terminal has any sale from the last three days that has items
    /// or tenders and a suspend value other than 8 or 9.
    /// </summary>
    public virtual async Task<int> ue_key_logout()
    {
        var ls_sql = string.Empty;
        //未收银交易检查
        ls_sql = @$"select 1 from sales where selldate>=date_add(now(),interval -3 day) and suspend not in (8,9)
				and sales.posid='{SqlText(SYS.posid)}'
				and (exists(select 1 from salesitems where salesitems.id=sales.id)
					or exists(select 1 from salestender where salestender.id=sales.id))";

        if (sqlca.exists(ls_sql))
        {
            await uf_errorwait("当前存在未完成交易,请先处理!");
            return 0;
        }
        return 1;
    }
    public virtual async Task<int> ue_key_reprint()
    {
        return await this.ue_key_billrecur();
    }
    /// <summary>
    /// 小票重打
    /// </summary>
    /// <returns></returns>
    public virtual async Task<int> ue_key_billrecur()
    {
        var ls_sql = string.Empty;
        xdic rs = null;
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
		and sales.posid='{SqlText(SYS.posid)}'
		and SALES.Suspend = 9
	ORDER BY SALES.id desc limit 20";
        var rss = sqlca.GetSQLJSon(ls_sql);
        if (rss != null && rss.Count > 0) rs = await ShowDialog(new SSPOS.w_receipt_choose(rss));
        if (rs == null) return 0;
        Fun.ParmInfo = rs;
        return 1;
    }

    /// <summary>
    /// Escapes a value for a quoted SQL literal by doubling backslashes and single quotes; for
    /// example, a'b\c becomes a''b\\c. Null becomes an empty string.
    /// </summary>
    private static string SqlText(object value)
    {
        return (value?.ToString() ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");
    }

}
