/*
 * A self-service checkout window built on w_pos_main. Scanner keystrokes build up in txtInput
 * until Enter, which creates a bill on the first scan, pauses the face service for payment or card
 * codes and passes the code to ScanBarcode_Completed. The +/- buttons and the double-tap editor
 * change line quantities through Fun.uf_modify_amou and merge the returned rows into listdata. A
 * 190-second ReturnTimer, restarted by taps, scans and mode changes, sends the kiosk back to
 * WelcomePage. AppSettings.IsDialogMode is the shared flag that sends key input to DialogPage and
 * stops the timer handlers while a dialog is open.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Synthesis;
using System.Text;
using System.Threading.Tasks;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Forest.base_component;
using TALLEBEX;
namespace SSPOS.Windows;

public partial class w_sspos_main : w_pos_main
{
    #region json变量
    /// <summary>
    /// Code passed in at construction; OnLoaded scans it once the window has loaded, and when it is
    /// empty speaks the scan prompt instead.
    /// </summary>
    private string barcode = string.Empty;
    /// <summary>
    /// Inactivity countdown: started in the constructor, restarted by taps, Enter scans and mode
    /// changes, and when it is reached it replaces this page with WelcomePage.
    /// </summary>
    private readonly Touch.Controls.CountDown ReturnTimer = new();
    #endregion json变量

    /// <summary>
    /// _receid may be null. When it carries a "receipt" the existing bill is reloaded; otherwise
    /// the bill state is cleared and an optional member card ("card_id", "card_face", "vip_type",
    /// "nature") is copied in.
    /// </summary>
    public w_sspos_main(g.xdic _receid, string __barcode = "")
        : base(_receid, __barcode)
    {
        InitializeComponent(true);
        //如果 RunningInfo中没有 width,或者width<20  设置默认值36
        if (!RunningInfo.ContainsKey("width") || RunningInfo.GetInt32("width") < 20) RunningInfo["width"] = 36;
        // Hidden at start; ReturnTimerTicked shows it only once the ticked value drops to 160 or
        // below.
        RunningInfo["tSecondVisible"] = false;
        barcode = __barcode;
        xlist.ItemsSource = listdata;
        // 190 against the 160 threshold in ReturnTimerTicked means the visible countdown starts
        // after the first 30 ticks.
        ReturnTimer.Seconds = 190;
        ReturnTimer.Start();
        ReturnTimer.Ticked += (int k) => { ReturnTimerTicked(k); };
        ReturnTimer.Reached += () => { ReturnTimerReached(); };
        // Any add or remove in the sales list scrolls the view so the newest row stays visible.
        listdata.CollectionChanged += (s1, e1) =>
        {
            xview.ScrollToEnd();
        };
        // If titleBar has no such label, no double-tap handler is attached.
        Label? label = titleBar.FindControl<Label>("label_prinelix");
        if (label != null) label.DoubleTapped += cmbPrinelix_DoubleTapped;
        this.Tapped += w_pos_main_Tapped;
        // Zero means no bill exists yet; the Enter handler creates one on the first scan.
        Bill.id = 0;
        bf["pay_total"] = 0.0;
        Fun.iw_parent = this;
        DataContext = this;
        // The presence check reads "receipt" as a string, and the reload reads it as an integer.
        if (_receid != null && _receid.GetString("receipt") != string.Empty)
        {
            #region 通过小票重新加载数据
            Fun.uf_reload_billinfo(_receid.GetInt32("receipt"));
            bf["pay_total"] = Bill.pay_total;
            bf["card_face"] = Bill.card_face;
            // Only the first character of the name is kept. For example, card_face "8001" and name
            // "Abc" give "会员:8001 A**"; an empty name gives "会员:8001".
            bf["vip_info"] = "会员:" + bf.GetString("card_face") + (bf.GetString("name") == string.Empty ? string.Empty : " " + bf.GetString("name").Substring(0, 1) + "**");
            #endregion
        } else
        {
            // Every bill field and its bound bf value is reset so nothing from an earlier sale
            // shows on screen.
            Bill.id = 0;
            Bill.vip = string.Empty;
            Bill.card_face = "";
            Bill.cardtype = "";
            Bill.total = default(decimal);
            Bill.pay_total=decimal.Zero;
            bf["pay_total"] = 0;
            bf["total"] = 0;
            bf["vip"] = "";
            bf["card_face"] = "";
            bf["card_id"] = "";
            bf["cardtype"] = "";
            bf["vip_type"] = "";
            bf["vip_info"] = "";
            // A member card chosen before this window opened is attached to the new bill, but only
            // card_face is copied to bf.
            if(_receid != null && _receid.GetString("card_id") != string.Empty)
            {
                Bill.vip = _receid.GetString("card_id");
                Bill.card_face = _receid.GetString("card_face");
                Bill.cardtype = _receid.GetString("vip_type");
                Bill.nature = _receid.GetString("nature");
                bf["card_face"] = Bill.card_face;
            }
        }
    }

    /// <summary>
    /// With no barcode it waits 200 ms and then speaks the prompt. With a barcode, that code goes
    /// through the same ScanBarcode_Completed path as a scan, with a null second argument.
    /// </summary>
    protected async override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        if (string.IsNullOrEmpty(barcode))
        {
            await Task.Delay(200);
            speak("请将商品条码对准扫描平台");
        } else
        {
            await ScanBarcode_Completed(barcode, null);
        }
    }

    /// <summary>
    /// Any tap on the window restarts the inactivity countdown.
    /// </summary>
    private void w_pos_main_Tapped(object? sender, TappedEventArgs e)
    {
        ReturnTimer.Reset();
    }

    /// <summary>
    /// Scanners type as a keyboard here: each KeySymbol is appended to txtInput, and Enter commits
    /// the buffered code.
    /// </summary>
    public override void w_pos_main_KeyDown(object? sender, KeyEventArgs e)
    {
        Task t = null;
        //当前是对话框模式  委托给对话框处理
        if (AppSettings.IsDialogMode)
        {
            // While a dialog is open, key events are re-raised on DialogPage and nothing is added
            // to the buffer.
            DialogPage.RaiseEvent(e);
            return;
        }
        if (e.Key == Key.Enter)
        {
            try
            {
                if (!xlist.IsFocused)
                {
                    xlist.Focus();
                }
                // Tabs are stripped and the result is trimmed. For example, "\t6901234567890 "
                // becomes "6901234567890", which is also stored in Fun.iCommand.
                Fun.iCommand = txtInput.Replace("\t", "").Trim();
                string ls_data = string.Empty;
                ls_data = txtInput.Replace("\t", "").Trim();
                // Empty input ends here, but the finally block still restarts the face service.
                if (ls_data == string.Empty) return;
                g.xdic rs = new g.xdic();
                txtInput = "";
                // On the first scan of a sale, Fun.uf_initial_bill creates the bill from posid,
                // corpid and organ. The new Bill.id and receipt are then copied into bf for
                // display and into rs for AutoDetect.
                if (Bill.id <= 0)
                {
                    rs["posid"] = SYS.posid;
                    rs["corpid"] = SYS.corpid;
                    rs["organ"] = SYS.Organ;
                    object result = Fun.uf_initial_bill(sqlca, rs);
                    bf["id"] = Bill.id;
                    bf["receipt"] = Bill.receipt;
                    bf["posid"] = SYS.posid;
                    rs["id"] = Bill.id;
                    rs["receipt"] = Bill.receipt;
                }
                //微信付款码
                if( (ls_data.Length == 22 && ls_data.StartsWith("12")) ||
                    (ls_data.Length == 19 && ls_data.StartsWith("62")) /*会员卡*/ ||
                    ls_data.StartsWith("Z000000032") /*会员卡*/)
                {
                    // Codes matching these payment or card patterns pause the face service while
                    // the scan runs; the finally block restarts it.
                    AppSettings._aiface?.PauseService();
                }
                else if (ls_data.Length == 18)
                {
                    // For 18-character codes only the first two characters decide. For example,
                    // "28…" pauses the service, while a prefix not listed, such as "69…", does
                    // not.
                    switch (ls_data.Substring(0, 2))
                    {
                        case "01":
                        case "10":
                        case "11":
                        case "12":
                        case "13":
                        case "14":
                        case "28":
                        case "20"://事业卡
                        case "51"://卡劵
                        case "62"://账户收银
                        case "91"://卡劵
                            AppSettings._aiface?.PauseService();
                            break;
                    }
                }
                rs["barcode"] = ls_data;
                // Checked again after bill creation; if a dialog is now open, the scan is skipped.
                if (AppSettings.IsDialogMode) return;
                ReturnTimer.Reset();
                // The scan task is not awaited, so the lines below run with Bill.plu as it is when
                // the task first yields.
                t = ScanBarcode_Completed(ls_data, null);
                // Only a failure the task already holds at this point is rethrown, unwrapped from
                // the AggregateException.
                if (t.IsFaulted) throw t.Exception.InnerException;
                rs["plu"] = Bill.plu;
                AppSettings._aiface?.AutoDetect(rs, true);
            }
            catch (Exception ex)
            {
                // The error is logged and the alert is shown without awaiting it, so control goes
                // straight on to the finally block.
                g.xerr.save_exception(ex);
                uf_errorwait(ex);
            }
            finally
            {
                // Runs after every Enter, including empty input and failures, so a pause from
                // either branch above never outlasts the scan.
                AppSettings._aiface?.StartService();
            }
        }
        else if (e.KeySymbol is not null)
        {
            txtInput += e.KeySymbol;
        }
    }

    protected override void OnWindow_ModeChanged(object? sender, EventArgs e)
    {
        bool bValue = false;   //状态
        base.OnWindow_ModeChanged(sender, e);
        // The new mode arrives as a boxed bool in sender; any other sender type throws
        // InvalidCastException.
        bValue = (bool)sender;
        if (bValue)
        {
            AppSettings._aiface?.PauseService();
        }
        else
        {
            AppSettings._aiface?.StartService();
            g.xdic rs = new g.xdic();
            rs["corpid"] = SYS.corpid;
            rs["id"] = Fun.Bill.id;
            rs["receipt"] = Fun.Bill.receipt;
            rs["line_no"] = Fun.Bill.lastrow;
            rs["oprtime"] = DateTime.Now;
            rs["posid"] = SYS.posid;
            rs["oprcode"] = SYS.receid;
            rs["oprname"] = SYS.name;
            rs["txtinfo"] = "";
            rs["cmd"] = "ue_key_enter";
            rs["cmdname"] = "";
            // Keeps at most the first 2000 characters of the current stack trace, with file and
            // line info.
            rs["oprinfo"] = g.xapi.left(new System.Diagnostics.StackTrace(true).ToString(), 2000);
        }
        // Both entering and leaving the mode restart the inactivity countdown.
        ReturnTimer.Reset();
    }

    private async void ReturnTimerReached()
    {
        // While a dialog is open, countDown is reset and the page stays where it is.
        if (AppSettings.IsDialogMode)
        {
            countDown.Reset();
            return;
        }
        ReturnTimer.Stop();
        // Removes operator_log rows older than the date two months back, with the cutoff formatted
        // as a date at midnight.
        string ls_sql = "delete from operator_log where oprtime<date_format(date_add(now(),interval -2 month),'%Y-%m-%d');";
        Fun.uf_operator_log(ls_sql, "sql");
        // Reached runs on the timer thread; the page change is made on the UI thread.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            WelcomePage W = new WelcomePage();
            SetMain(W);
        });
    }

    /// <summary>
    /// For example, a current value of 45 shows "45S", while 170 keeps the label hidden. Exceptions
    /// are swallowed so a failed RunningInfo write cannot break the timer callback.
    /// </summary>
    private void ReturnTimerTicked(int current)
    {
        try
        {
            // While a dialog is open the countdown label is forced hidden.
            if (AppSettings.IsDialogMode)
            {
                try
                {
                    RunningInfo["tSecondVisible"] = false;
                }
                catch
                {
                }
                return;
            }
            if (current <= 160)
            {
                RunningInfo["tSecondVisible"] = true;
                RunningInfo["tSecondText"] = $"{current}S";
            } else
            {
                RunningInfo["tSecondVisible"] = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The returned task ends when the alert closes; callers that do not await it carry on at once.
    /// </summary>
    public override async Task uf_errorwait(Exception ex, bool aHide = false)
    {
        // Puts the exception message under "error_message" for the w_display_alert dialog.
        g.xdic rs = new g.xdic();
        rs["error_message"] = ex.Message;
        DialogMode page = new w_display_alert(rs);
        g.xdic w = await ShowDialog(page);
    }
    /// <summary>
    /// Same alert as the exception overload, using the given text as the message.
    /// </summary>
    public async override Task uf_errorwait(string as_msg, bool aHide = false)
    {
        g.xdic rs=new g.xdic();
        rs["error_message"]=as_msg;
        DialogMode page=new w_display_alert(rs);
        g.xdic w= await ShowDialog(page);
    }
    /// <summary>
    /// vip卡 会员卡功能
    /// </summary>
    public async void cmbVipCard_Tapped(object? sender,TappedEventArgs e)
    {
        // Awaited inside an async void handler, so an exception from cmbVipCard_Clicked goes to
        // the UI synchronization context.
        await cmbVipCard_Clicked(sender,e);
    }
    /// <summary>
    ///确认支付
    /// </summary>
    public void cmbPay_Tapped(object? sender,TappedEventArgs e) {
        // cmbPay_Clicked is called without awaiting any result.
        cmbPay_Clicked(sender, e);
        
    }
    /// <summary>
    /// 取消交易
    /// </summary>
    public async void  cmbCancel_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // A bill with payments first goes through GetOnlinePayResult, which sets Bill.id to 0
            // when its result dialog returns null. If payments still remain, the "ue_key_clear"
            // command is invoked by name. A bill with nothing paid is simply dropped by setting
            // its id to 0.
            if(Bill.id>0 && Bill.pay_total > decimal.Zero)
            {
                await GetOnlinePayResult();
                //正在支付中不允许退出
                if (Bill.id > 0 && Bill.pay_total > decimal.Zero)
                {
                    await sInvoke("ue_key_clear");
                }
             }
            else{ 
                Bill.id = 0;
             }
        }
        catch (Exception ex)
        {
            // The alert is not awaited, so the home-page check below runs immediately.
            this.uf_errorwait(ex);
        }
        //清除完成后 回到主页
        if (Bill.id <= 0)
        {
            ReturnTimer.Stop();
            WelcomePage W = new WelcomePage();
            SetMain(W);
        }
    }

    /// <summary>
    /// 手工输入条码
    /// </summary>
    private async void Barcode_Tapped(object? sender, TappedEventArgs e)
    {
        string ls_data = string.Empty;
        g.xdic rs = new g.xdic();
        try
        {
            // The label is disabled while the dialog is open so a second tap cannot open another
            // one; the finally block re-enables it even on the early return.
            if (sender is Label) ((Label)sender).IsEnabled = false;
            rs["tips"] = "输入商品编号/条码";
            DialogMode page = new w_invoice(rs);
            g.xdic w = await ShowDialog(page);
            if (w is not null)
            {
                ls_data = w.GetString("txtInfo");
                if (ls_data == string.Empty) return;
                rs["corpid"] = SYS.corpid;
                rs["id"] = Fun.Bill.id;
                rs["receipt"] = Fun.Bill.receipt;
                rs["line_no"] = Fun.Bill.lastrow;
                rs["oprtime"] = DateTime.Now;
                rs["posid"] = SYS.posid;
                rs["oprcode"] = SYS.receid;
                rs["oprname"] = SYS.name;
                rs["txtinfo"] = ls_data;
                rs["cmd"] = "ue_key_enter";
                rs["cmdname"] = "手工输入条码";
                rs["oprinfo"] = "";
                // The manual entry is logged with the bill's current id, receipt and last row
                // before the code is scanned.
                Fun.uf_operator_log(rs);
                await ScanBarcode_Completed(ls_data, null);
            }
        }
        finally
        {
            if (sender is Label) ((Label)sender).IsEnabled = true;
        }
    }

    /// <summary>
    /// 选择购物袋
    /// </summary>
    private async void ChooseBag_Tapped(object? sender, TappedEventArgs e)
    {
        string ls_sql = string.Empty;
        string ls_data = string.Empty;
        try
        {
            if (sender is Label) ((Label)sender).IsEnabled = false;
            // Fetches at most 5 commodities whose code appears in pop_info under the bag setting
            // bill_type.
            ls_sql = $"select * from commodity where exists(select 1 from pop_info where pop_info.bill_type='收银购物袋设置' and pop_info.code=commodity.code) limit {5}";

            List<g.xdic> list = sqlca.GetSQLJSon(ls_sql);
            if (list.Count > 0)
            {
                DialogMode page = new w_commodity_list(list);
                g.xdic w = await ShowDialog(page);
                if (w is not null)
                {
                    ls_data = w.GetString("code");
                    if (ls_data == string.Empty) return;
                    // The chosen code is scanned like a barcode but not awaited, so the finally
                    // block re-enables the label right away.
                    Task ttt = ScanBarcode_Completed(ls_data, null);
                }
            } else
            {
                uf_errorwait("无可用购物袋!");
            }
        }
        finally
        {
            if (sender is Label) ((Label)sender).IsEnabled = true;
        }
    }


    /// <summary>
    /// 如果正在确认信用卡支付，终止
    /// </summary>
    public async Task GetOnlinePayResult()
    {
        string ls_sql = string.Empty;
        // Nothing to check unless a bill exists and something has been paid on it.
        if (Bill.id <= 0 || Bill.pay_total <= decimal.Zero) return;
        // The window runs from selldate's full timestamp to the same time one day later. For
        // example, a sale at 10:30 matches busdate from 10:30 until 10:30 the next day. Only
        // orders with status 0 or 1 are matched.
        ls_sql = string.Format("select * from vip_orders where busdate>='{0}' and busdate<date_add('{0}',interval 1 day) and receipt='{1}' and posid='{2}' and status in (0,1) ", Bill.selldate.ToString("yyyy-MM-dd HH:mm:ss"), Bill.receipt, SYS.posid);
        List<g.xdic> list = sqlca.GetSQLJSon(ls_sql);
        if (list == null || list.Count <= 0) return;
        g.xdic rs = list.FirstOrDefault() ?? new g.xdic();
        DialogMode page = new w_result(rs);
        ((w_result)page).Fun = Fun;
        // The first matching order is shown in w_result with this window's Fun. A null result
        // clears the list and sets Bill.id to 0, which lets cmbCancel_Tapped leave for the home
        // page.
        rs = await ShowDialog(page);
        if (rs == null)
        {
            listdata.Clear();
            Bill.id = 0;
        }
    }

    private async void PlusDec_Tapped(object? sender, TappedEventArgs e)
    {
        string ls_txtInfo = string.Empty;
        int index=0;
        decimal amount = 0;
        // The tapped control's DataContext is the bound sales row; taps outside a row do nothing.
        g.xobsdic? rs = (sender as Control)?.DataContext as g.xobsdic;
        if (rs is null)
        {
            return;
        }
        List<g.xdic>? list1 = null;
        //是否零售商
        bool IsRetailer = true;
        // Ignored while another dialog is open. IsDialogMode is held true for the whole edit so
        // key input and further taps are diverted, and the finally block releases it on every
        // return.
        if (!AppSettings.IsDialogMode)
        {
            try
            {
                AppSettings.IsDialogMode = true;
                ls_txtInfo = (sender as Label)?.Content as string;
                if (string.IsNullOrEmpty(ls_txtInfo)) return;
                index = rs.GetInt32("line_no");
                amount = rs.GetDecimal("amount");
                // For example, bill id "57" and line_no 3 give "57.3". If RunningInfo already
                // holds this id from an earlier "-" on the same row, no authorization is
                // requested.
                var row_id = rs.GetString("id") + "." + index.ToString();
                if (RunningInfo.GetString("line_no") == row_id) IsRetailer = false;
                // Works on a clone so the bound row keeps its values until the server result is
                // merged.
                g.xdic drs = Jalmevik.Forest.ForestJson.Clone(rs);
                switch (ls_txtInfo)
                {
                    case "-":
                        // Recorded so Salesitems_DoubleTapped ignores a double tap arriving within
                        // 300 ms.
                        AppSettings.TappedTime = DateTime.Now;
                        bool lb_zero = false;
                        if (Bill.lastrow > 1 && listdata.Count >= 2)
                        {
                            g.xdic drs1 = listdata[listdata.Count - 2];
                            //判断当前行与N-1行是否一样
                            if (drs1.GetString("code") == rs.GetString("code") && drs1.GetDecimal("amount") == rs.GetDecimal("amount") && drs1.GetDecimal("sum_sell") == rs.GetDecimal("sum_sell") && rs.GetDecimal("amount") != Math.Truncate(rs.GetDecimal("amount")) && (rs.GetDecimal("amount") < 3 || rs.GetDecimal("sum_sell") < 5))
                            {
                                lb_zero = true;
                            }
                        }
                        // For example, a row with sum_sell 0.30 is zeroed instead of reduced by
                        // one.
                        if (rs.GetDecimal("sum_sell") < 0.5m)
                        {
                            lb_zero = true;
                        }
                        if (lb_zero)
                        {
                            amount = default(decimal);
                            drs["amount"] = 0;
                        }
                        else
                        {
                            // For example, 2 becomes 1, while 0.6 becomes -0.4 and the row is
                            // removed below.
                            amount -= 1.00m;
                            drs["amount"] = amount;
                            // Authorization is asked for when either setup key is "yes" or "true"
                            // in any case. Cancelling or failing the "B2" check returns with the
                            // row unchanged.
                            if (IsRetailer && (SYS.posetup["sspos_jjsq"].ToLower().Equals("yes") || SYS.posetup["sspos_jjsq"].ToLower().Equals("true") || SYS.posetup["sspos_sqjj"].ToLower().Equals("yes") || SYS.posetup["sspos_sqjj"].ToLower().Equals("true")))
                            {
                                DialogMode page = new w_authen(null);
                                g.xdic? rs1 = await ShowDialog(page);
                                if (rs1 is null) return;
                                if (!Fun.uf_checkpur(sqlca, rs1, "B2"))
                                {
                                    uf_errorwait("权限校验失败!");
                                    return;
                                }
                                page = null;
                                rs1 = null;
                            }
                        }
                        List<g.xdic>? list2 = Fun.uf_modify_amou(sqlca, drs) as List<g.xdic>;
                        // A removed row triggers renumbering of "no" from 1 and clears the
                        // remembered row id.
                        if (amount <= 0)
                        {
                            listdata.Remove(rs);
                            //更新序号
                            int i1 = 1;
                            foreach (var xo in listdata)
                            {
                                xo["no"] = i1;
                                i1++;
                            }
                            RunningInfo["line_no"] = 0;
                        }
                        else
                        {
                            // Remembering the row lets further "-" taps on it skip authorization.
                            RunningInfo["line_no"] = row_id;
                            list1 = list2;
                        }
                        break;
                    case "+":
                        AppSettings.TappedTime = DateTime.Now;
                        // Increasing needs no authorization and does not change the remembered row
                        // id.
                        drs["amount"] = amount + 1;
                        list1 = Fun.uf_modify_amou(sqlca, drs) as List<g.xdic>;
                        break;
                }
                // Returned rows are matched to screen rows by line_no: a match has its amount,
                // sum_sell and sale_price updated, and an unmatched row is appended through
                // filldata.
                if (list1 != null)
                {
                    foreach (var item in list1)
                    {
                        var row = listdata.FirstOrDefault(row => row.GetInt32("line_no") == item.GetInt32("line_no"));
                        if (row == null)
                        {
                            filldata(item);
                        }
                        else
                        {
                            row["amount"] = item["amount"];
                            row["sum_sell"] = item["sum_sell"];
                            row["sale_price"] = item["sale_price"];
                        }
                    }
                }
                bf["pay_total"] = Bill.pay_total;
                Console.WriteLine("aaaaa");
                drs = null;
            }
            finally
            {
                AppSettings.IsDialogMode = false;
            }
        }
    }

    /// <summary>
    /// 双击修改数量
    /// </summary>
    private async void Salesitems_DoubleTapped(object? sender, TappedEventArgs e)
    {
        string ls_txtInfo = string.Empty;
        g.xobsdic? rs = (sender as Control)?.DataContext as g.xobsdic;
        if (rs == null) return;
        // A double tap within 300 ms of a +/- tap is ignored so those buttons don't open the
        // quantity editor.
        if (AppSettings.TappedTime >= DateTime.Now.AddMilliseconds(-300)) return;
        // The editor is prefilled with the row's current amount, written into the bound row
        // itself.
        rs["txtInfo"] = rs.GetDecimal("amount").ToString();
        DialogMode page = new w_invoice(rs);
        page.ResetMode = false;
        g.xdic w = await ShowDialog(page);
        if (w == null) return;
        ls_txtInfo = w.GetString("txtInfo");
        // Non-numeric input is dropped without change.
        if (!g.xapi.IsNumber(ls_txtInfo)) return;
        // Unlike PlusDec_Tapped, authorization here applies to every row whenever either setup key
        // is "yes" or "true".
        if (SYS.posetup["sspos_jjsq"].ToLower().Equals("yes") || SYS.posetup["sspos_jjsq"].ToLower().Equals("true") || SYS.posetup["sspos_sqjj"].ToLower().Equals("yes") || SYS.posetup["sspos_sqjj"].ToLower().Equals("true"))
        {
            AppSettings.IsDialogMode = true;
            page = new w_authen(null);
            page.ResetMode = true;
            g.xdic? rs1 = await ShowDialog(page);
            // 这个非常关键  为什么授权界面返回 对话框非要延迟100ms才能继续用
            await Task.Delay(100);
            if (rs1 == null) return;
            try
            {
                if (!Fun.uf_checkpur(sqlca, rs1, "B2"))
                {
                    uf_errorwait("权限校验失败!");
                    return;
                }
            }
            catch (Exception ex)
            {
                uf_errorwait(ex.Message);
                return;
            }

        }
        // For example, 150 is rejected, while 100 is accepted.
        if (decimal.Parse(ls_txtInfo) > 100) { uf_errorwait("数量超出允许值!"); return; }
        rs["amount"] = decimal.Parse(ls_txtInfo);
        object result = Fun.uf_modify_amou(sqlca, rs);
        // A list result is merged by line_no as in PlusDec_Tapped; any other result removes the
        // edited row from the screen.
        if (result is List<g.xdic> list)
        {
            foreach (var item in list)
            {
                var row = listdata.FirstOrDefault(row => row.GetInt32("line_no") == item.GetInt32("line_no"));
                if (row == null)
                {
                    filldata(item);
                }
                else
                {
                    row["amount"] = item["amount"];
                    row["sum_sell"] = item["sum_sell"];
                    row["sale_price"] = item["sale_price"];
                }
            }
        }
        else
        {
            var row = listdata.FirstOrDefault(row => row.GetInt32("line_no") == rs.GetInt32("line_no"));
            listdata.Remove(row);
        }
    }

    public override async Task<int> ue_key_logout()
    {
        string ls_sql = string.Empty;
        int li_rc = 0;
        // Only a bill with a positive total is checked. Payments by any listed electronic or card
        // method block cancelling and return 0.
        if (Bill.id > 0 && Bill.total > decimal.Zero)
        {
            ls_sql = string.Format("select 1 from salestender where id={0} and payment in ('微支付','支付宝','银联云闪付','提货卡','数币','储值卡')", Bill.id);
            if (sqlca.Exists(ls_sql))
            {
                uf_errorwait("当前状态不允许取消交易!");
                return 0;
            }
            // Clearing happens only when sspos_cancelauth is "YES" in any case and a "B2"
            // authorization passes; the result of Fun.ue_key_clear is returned. Any other setting,
            // or a cancelled dialog, returns 0.
            if (SYS.posetup["sspos_cancelauth"].ToUpper().Equals("YES"))
            {
                DialogMode page = new w_authen(null);
                g.xdic? w = await ShowDialog(page);
                if (w is not null)
                {
                    if (!Fun.uf_checkpur(sqlca, w, "B2"))
                    {
                        uf_errorwait("权限校验失败!");
                        return 0;
                    }
                    try
                    {
                        li_rc = Fun.ue_key_clear();
                    }
                    catch (Exception ex)
                    {
                        uf_errorwait(ex);
                    }
                }
            }
        }
        return li_rc;
    }

    public async Task<int> ue_key_clear()
    {
        string ls_receid = string.Empty;
        string ls_code = string.Empty;
        string ls_password = string.Empty;
        string ls_sql = string.Empty;
        string ls_txtinfo = string.Empty;
        int li_index = 0;
        // "NO" or "FALSE" in any case returns 1 at once, with no authorization.
        if (posetup["sspos_cancelauth"].ToUpper() == "NO" || posetup["sspos_cancelauth"].ToUpper() == "FALSE") return 1;
        if (Bill.id > 0)
        {
            g.xdic? li_authorize;
            // An authorization already held in operator_pur is reused; otherwise the operator is
            // prompted. A cancel or a failed "B2" check returns 0.
            if (operator_pur == null)
            {
                DialogMode page = new w_authen(null);
                li_authorize = await ShowDialog(page);
                if (li_authorize is null) return 0;
                if (!Fun.uf_checkpur(sqlca, li_authorize, "B2"))
                {
                    uf_errorwait("权限校验失败!");
                    return 0;
                }
            }
            else
            {
                li_authorize = operator_pur;
            }
            if (li_authorize == null) return 0;
            return 1;
        }
        // With no bill there is nothing to authorize, so 1 is returned.
        return 1;
    }
}
