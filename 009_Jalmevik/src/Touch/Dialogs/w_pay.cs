/*
 * A payment dialog that takes a payment code, picks the payment kind from the code's prefix and
 * length, works out the amount still due on the current bill and submits it through Fun as a card
 * or an online payment. An online payment that is not settled at once is polled about every two
 * seconds until it succeeds, fails or the dialog closes. On success the bill is totalled, its id
 * is cleared and a countdown confirms the dialog. Codes come from the constructor barcode, the
 * system scanner, typed keys or the face device, and all of them go through StartPay.
 */
using g;
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Text.Json;
using System.Threading.Tasks;
using System.Collections.Generic;

using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Controls;
using Avalonia.Platform;

using Microsoft.Win32;
using Jalmevik;
using Jalmevik.Forest;
using TALLEBEX;
using Velvovio.Uni.Devices;

namespace Touch.Dialogs;

public class w_pay : DialogMode
{
    /// <summary>
    /// Set by cancel and by unload; the poll loop and the countdown check it after each wait and
    /// leave StartPay when it is set.
    /// </summary>
    bool cancelquery = false;

    /// <summary>
    /// Bill and SYS read through Fun, so both are null until OnLoaded has obtained Fun.
    /// </summary>
    protected Jalmevik.Forest.Maxpos.bill_status Bill => Fun?.Bill;
    Jalmevik.Forest.Maxpos.sys_profile SYS => Fun?.SYS;
    protected Jalmevik.Forest.Maxpos.key_function Fun = null;

    public string ScanType = string.Empty, as_barcode = string.Empty;
    /// <summary>
    /// IsFinished turns true once a payment has covered the bill, and StartPay then ignores every
    /// later code; IsPayWorking marks a StartPay run in progress.
    /// </summary>
    bool IsFinished = false;
    bool IsPayWorking = false;
    /// <summary>
    /// Turned false once the bill has been totalled after a successful payment.
    /// </summary>
    public bool aKeyPress = true;
    /// <summary>
    /// The dialog opens on the payment info panel with an empty exit text; a non-empty barcode is
    /// kept and paid as soon as the dialog has loaded.
    /// </summary>
    public w_pay(xdic rs, string ls_barcode) : base(rs)
    {
        bf["xPayInfo_Visible"] = true;
        bf["xResult_Visible"] = false;
        bf["xExit_Text"] = "";

        as_barcode = ls_barcode;
    }

    private void ReadCard(string cardid)
    {
        _ = StartPay(cardid);
    }

    private void ReadError(Exception ex)
    {
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        // Fun comes from invoking the cmbPay_Clicked entry of sFunc with null; an exception, or a
        // result of another type, leaves Fun null.
        if (sFunc != null && sFunc.ContainsKey("cmbPay_Clicked"))
        {
            try
            {
                var f1 = sFunc["cmbPay_Clicked"];
                if (f1!=null) {
                    Fun = f1.Invoke(null) as Jalmevik.Forest.Maxpos.key_function;
                }
            }
            catch { }
        }
        // This subscription is undone in OnUnloaded, so the scanner stops feeding this dialog once
        // it closes.
        if(SysScanner.Default != null)
        {
            SysScanner.Default.Completed += A8Scanner_Completed;
        }
        // Without a preset barcode the dialog only speaks a scan prompt and waits for a scanner,
        // key or face-pay code.
        if (string.IsNullOrEmpty(as_barcode))
        {
            AppSettings.__n_speech?.Speak("请扫描微信或支付宝付款码进行付款", "");
        }
        else
        {
            await StartPay(as_barcode);
        }

    }

    private void A8Scanner_Completed(string obj)
    {
        // Not awaited; StartPay's own flags keep overlapping codes from starting a second payment.
        _ = StartPay(obj);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        lock(txtInput)
        {
            string ls_func = string.Empty;
            xdic js = new xdic();
            string ls_temp = string.Empty;

            // Keys build up a code in txtInput. Back drops the last character, and Enter hands the
            // whole buffer to StartPay and empties it.
            if (e.Key == Avalonia.Input.Key.Back)
            {
                if (txtInput.Length > 0)
                {
                    txtInput = txtInput[..^1];
                }
            }
            else if (e.Key == Avalonia.Input.Key.Enter)
            {
                ls_temp = txtInput;
                txtInput = "";
                _ = StartPay(ls_temp);
            }
            else if (e.KeySymbol != null)
            {
                txtInput += e.KeySymbol;
            }
        }
    }

    protected async void ScanButton_Tapped(object sender, TappedEventArgs e)
    {

    }

    protected async Task StartPay(string ls_cardid)
    {
        string ls_billid = string.Empty, ls_payment = string.Empty, sProvider = string.Empty, ls_subject = string.Empty;
        string ls_barcode = string.Empty;
        string ls_trade_status = "WAIT_BUYER_PAY", ls_errmsg = string.Empty, ls_text = string.Empty;
        long li_id = 0;
        // li_loop is the number of seconds in the closing countdown, and li_index is the poll
        // counter shown while the buyer is paying.
        int li_loop = 9, li_rc = 0,li_index=1;

        xdic js = new xdic();

        // The check sits before the try so that a call rejected here does not reach the finally
        // and clear IsPayWorking for the run that is still working.
        if (IsFinished || IsPayWorking) return;
        try
        {
            IsPayWorking = true;

            // The trade number is the yyMMdd date, then Bill.receipt, then six random digits, e.g.
            // a random 4217 is appended as 004217.
            int iRandom = new Random().Next(999999);
            ls_billid = iRandom.ToString().PadLeft(6, '0');
            ls_billid = DateTime.Now.ToString("yyMMdd") + Bill.receipt + ls_billid;

            // Nothing is attempted unless the bill has a saved id.
            if (Bill.id > 0)
            {
                // A code that starts with one of these marker characters, or is shorter than 16
                // characters, is treated as 储值卡. Every marker character is removed wherever it
                // appears in the code, not only at the start.
                if (ls_cardid.StartsWith(";") || ls_cardid.StartsWith("?") || ls_cardid.StartsWith("+") ||
                    ls_cardid.StartsWith("；") || ls_cardid.StartsWith("？") ||
                    ls_cardid.StartsWith("*") || ls_cardid.StartsWith("＊") || ls_cardid.Length < 16)
                {
                    ls_cardid = ls_cardid.Replace(";", "").Replace("?", "").Replace("+", "");
                    ls_cardid = ls_cardid.Replace("；", "").Replace("？", "");
                    ls_cardid = ls_cardid.Replace("*", "").Replace("＊", "");
                    ls_payment = "储值卡";
                }
                ls_barcode = ls_cardid;
                if (string.IsNullOrEmpty(ls_barcode) && string.IsNullOrEmpty(ls_payment))
                {
                    if (Bill.ReturnGoods == -1 && ls_payment == string.Empty)
                    {  //退货
                        List<xdic> choices = new(){ new("payment","微支付"), new("payment", "支付宝"),
                                        new("payment", "银联云闪付"), new("payment", "数币") };
                        xdic rs = null;
                        if (rs.GetString("payment") == string.Empty) { goto quit; }
                        ls_payment = rs.GetString("payment");
                    }
                }
                // A code shorter than 5 characters after stripping ends the attempt.
                if (ls_barcode.Length < 5) goto quit;

                decimal ld_pay;

                // With wpay_dotpay set and nothing paid yet, the amount due is the total after the
                // discount percentage and the rebate, minus paid and rulecut. The extra 0.001
                // makes a half-cent round up instead of to even. Example: total 100, discount 95,
                // rebate 0.5 gives 95.00 - 0.5 = 94.50, then 94.501, which rounds to 94.50.
                if (SYS.posetup["wpay_dotpay"] == "YES")
                {
                    if (Bill.paid == 0)
                    {
                        //无找零应付 
                        ld_pay = decimal.Round(decimal.Round(Bill.total * Bill.discount * 0.01M - Bill.rebate, 2) - Bill.paid - Bill.rulecut + 0.001M, 2);

                        // When that amount equals pay_total and pay_total is above total, only
                        // total is charged.
                        if (ld_pay == Bill.pay_total && Bill.pay_total > Bill.total)
                            ld_pay = Bill.total;
                    }
                    else
                    {
                        //找零应付 20150926
                        ld_pay = decimal.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001M, 2);
                        if (Bill.pay_total > Bill.total)
                            ld_pay = decimal.Round(Bill.total - Bill.paid - Bill.rulecut + 0.001M, 2);
                    }
                }
                else
                {
                    // Without wpay_dotpay a first payment is rounded to one decimal (12.36 due
                    // becomes 12.361, then 12.4), and later payments are rounded to cents.
                    if (Bill.paid == 0)
                    {
                        ld_pay = decimal.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001M, 1);    //20160323 不洗找零            
                    }
                    else
                    {
                        ld_pay = decimal.Round(Bill.pay_total - Bill.paid - Bill.rulecut + 0.001M, 2);
                    }
                }
                // js is the single request used for card payment, online payment and polling.
                // billid and out_trade_no carry the trade number, and total_fee, sum_pay and
                // cur_pay all carry the same amount due.
                js["billid"] = ls_billid;
                js["Func"] = "createandpay";
                js["product_code"] = "BARCODE_PAY_OFFLINE";
                js["dynamic_id_type"] = "bar_code";
                js["dynamic_id"] = ls_barcode;
                js["ScanPayNo"] = ls_barcode;
                js["subject"] = ls_subject;
                js["out_trade_no"] = ls_billid;
                js["Total"] = Bill.pay_total;
                js["total_fee"] = ld_pay.ToString("0.00");
                js["sum_pay"] = ld_pay.ToString("0.00");
                js["cur_pay"] = ld_pay.ToString("0.00");

                // When no kind has been chosen yet, a 20-character code that starts with 19, with
                // 2 or with the current two-digit year becomes 微卡券 with provider 正禾软件. Longer
                // codes become 微卡券, except codes exactly 24 long, which become 提货卡.
                if (ls_payment == string.Empty && ls_barcode.Length == 20 &&
                    (ls_barcode.StartsWith("19") || ls_barcode.StartsWith("2") || ls_barcode[..2] == DateTime.Today.ToString("yy")))
                {
                    //AKA储卡
                    ls_payment = "微卡券";
                    sProvider = "正禾软件";
                }
                else if (ls_payment == string.Empty && ls_barcode.Length > 20 && ls_barcode.Length != 24)
                {
                    ls_payment = "微卡券";
                    sProvider = "";
                }
                else if (ls_payment == string.Empty && ls_barcode.Length > 20 && ls_barcode.Length == 24)
                {
                    ls_payment = "提货卡";
                    sProvider = "";
                }
                else
                {
                    // Otherwise the first two characters pick the kind, e.g. an 18-digit code
                    // starting 13 becomes 微支付. Unmatched prefixes become 提货卡, and a code already
                    // marked 储值卡 skips the switch.
                    if (ls_payment == string.Empty) switch (ls_barcode[..2])
                    {
                        case "01":
                            ls_payment = "数币";
                            break;
                        case "10"
                            or "11"
                            or "12"
                            or "13"
                            or "14"
                            or "15":
                            ls_payment = "微支付";
                            break;
                        case "28":
                            ls_payment = "支付宝";
                            break;
                        case "51":
                            ls_payment = "翼支付";
                            break;
                        case "20":
                            ls_payment = "邮政支付";
                            break;
                        case "91":
                            ls_payment = "QQ钱包";
                            break;
                        case "62":
                            ls_payment = "银联云闪付";
                            break;
                        default:
                            ls_payment = "提货卡";
                            break;
                    }
                }
                if((ls_payment == "银联云闪付" || ls_payment == "数币") && sProvider is "正禾支付" or "正禾支付宝" or "正禾微信")
                {
                    //如使用数币或者云闪付，提供商应该是空
                    sProvider = "";
                }
                // payment also names the server configuration that uf_server_connect opens below.
                js["PayType"] = ls_payment;
                js["payment"] = ls_payment;
                js["name"] = Fun.SYS.name;
                js["AppName"] = "Maxpos";

                js["organ"] = Fun.SYS.Organ;
                js["billid"] = ls_billid;
                js["posid"] = Fun.SYS.posid;
                js["receid"] = Bill.receid;
                js["receipt"] = Bill.receipt;
                js["debittype"] = sProvider;

                js["card_id"] = ls_barcode;
                js["card_face"] = ls_barcode;
                js["returngoods"] = Bill.ReturnGoods.ToString();
                js["sum_pay"] = ld_pay.ToString("0.00");
                js["resume"] = Bill.ReturnGoods == -1 ? "退货" : "消费";
                js["state"] = "-1";

                BaseConnection hc = null;
                try
                {
                    // A failed connection shows the error and ends the attempt without submitting
                    // anything.
                    hc = hc ?? Fun.uf_server_connect("ServerConfig", js.GetString("payment"));
                }
                catch (Exception ex)
                {
                    uf_errorwait(ex, false);
                    goto quit;
                }
                try
                {
                    ls_text = $"正在支付,请稍候.";
                    AppSettings.__n_speech?.Speak(ls_text, "");
                    bf["xExit_Text"] = ls_text;

                    // Card kinds are settled by uf_cardpay and every other kind by uf_onlinepay. A
                    // return of 1 marks success and -1 shows Fun.Errmsg; any other value leaves
                    // the status at WAIT_BUYER_PAY, so the loop below polls.
                    switch (ls_payment)
                    {
                        case "提货卡":
                        case "储值卡":
                        case "微卡券":
                            li_rc = Fun.uf_cardpay(hc, js);
                            break;
                        default:
                            li_rc = Fun.uf_onlinepay(hc, js, "");
                            break;
                    }
                }
                catch (Exception ex)
                {
                    bf["xExit_Text"] = ex.Message;
                    goto quit;
                }

                if (li_rc == 1)
                {
                    ls_trade_status = "TRADE_SUCCESS";
                    // The result panel shows at once for card kinds, or when the bill is already
                    // covered.
                    if (ls_payment == "储值卡" || ls_payment == "提货卡" || Bill.paid >= Math.Min(Bill.total, Bill.pay_total))
                    {
                        try
                        {
                            bf["xPayInfo_Visible"] = false;
                            bf["xResult_Visible"] = true;
                            bf["xExit_Text"] = "交易完成。" + li_loop.ToString() + "秒后自动退出....";
                        }
                        catch { }
                    }
                }
                else if (li_rc == -1)
                {
                    uf_errorwait($"出错了{Fun.Errmsg}", false);
                    goto quit;
                }

                // Each pass acts on the current status and waits a second; on even passes it then
                // asks the server for the result, so the query runs every two seconds. An
                // exception is shown and the loop keeps going.
                while (true)
                {
                    try
                    {
                        switch (ls_trade_status)
                        {
                            case "TRADE_SUCCESS" or "TRADE_FINISHED":
                                li_id = Bill.id;    //更新余额需用，支付失败时将状态重新清零
                                // Card kinds skip uf_payment here; only the other kinds go through
                                // it with the amount and code.
                                if (ls_payment != "储值卡" && ls_payment != "提货卡")
                                    li_rc = Fun.uf_payment(ls_payment, ld_pay, ls_barcode, "", "", Fun.SYS.Organ);

                                bf["paid"] = Bill.paid;
                                // unpay never drops below zero, e.g. pay_total 50 with paid 60
                                // shows 0.
                                bf["unpay"] = Bill.pay_total - Bill.paid < 0 ? 0 : Bill.pay_total - Bill.paid;
                                // Covered means paid has reached the smaller of total and
                                // pay_total. In that case the item count is read from salesitems,
                                // counting a PLU line as one item and any other line by its
                                // amount, and it is spoken with the amount.
                                if (Bill.paid >= Math.Min(Bill.total, Bill.pay_total))
                                {
                                    //银行支付后，数量为0时，休想知道支付多少钱
                                    string ls_sql = $@"select sum(case when salesitems.isplu=1 then 1 else salesitems.amount end) from salesitems 
										where id={Bill.id} and type not in ('作废','删除')";
                                    int nums = Fun.sqlca.GetInt32(ls_sql);
                                    Bill.nums = nums;
                                    ls_text = string.Format("成功进行{0}付款{1}元,共{2}件商品,欢迎您再次光临!",
                                        ls_payment, ld_pay.ToString("0.00"), nums.ToString("0"));

                                    AppSettings.__n_speech?.Speak(ls_text, "");
                                }
                                else
                                {
                                    ls_text = string.Format("{0}付款{1}元,您还需要支付{2}元!", ls_payment, ld_pay.ToString("0.00"), ((xdic)bf).GetDecimal("unpay").ToString("0.00"));
                                    AppSettings.__n_speech?.Speak(ls_text, "");
                                }
                                // A partial payment ends here with IsFinished still false, so the
                                // next code pays the rest.
                                if (Bill.paid < Math.Min(Bill.total, Bill.pay_total)) goto quit;

                                // Set before totalling so that no further code can start a payment
                                // while the bill is being closed.
                                IsFinished = true;

                                //保存完成后，需要立即清空该指针的ID，避免下一笔交易失败，又进入计数系统
                                //但是必须保留收据的张数和单号
                                //但是一定不能在此修改SYS["receipt"],依然需要用其打印收据
                                try
                                {
                                    // Only a return of 1 from ue_key_total clears the bill id; any
                                    // other value shows Fun.Errmsg and ends.
                                    if (await Fun.ue_key_total() == 1)
                                    {
                                        bf["id"] = 0;
                                        Bill.id = 0;
                                    }
                                    else
                                    {
                                        uf_errorwait($"出错了{Fun.Errmsg}", false);
                                        goto quit;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The exception is saved and its text is posted to a support
                                    // web method in the background.
                                    g.xerr.save_exception(ex);
                                    _ = Task.Run(() => n_httpobject.GetWebMethodResult(
                                        "http://support.example:3000/803.aspx", "POST", null, ex.ToString()));
                                    // The message is shown and polling stops.
                                    uf_errorwait(ex, false);
                                    goto quit;
                                }

                                aKeyPress = false;
                                try
                                {
                                    bf["xResult_Visible"] = true;
                                }
                                catch { }

                                try
                                {
                                    // Counts down from 9 seconds, then clears the bill id and
                                    // confirms the dialog; it ends early when the dialog closes.
                                    while (true)
                                    {
                                        await Task.Delay(1000);
                                        // The countdown stops when the dialog has been cancelled
                                        // or unloaded, so it never confirms a closed dialog.
                                        if (cancelquery) goto quit;
                                        li_loop--;

                                        bf["xPayInfo_Visible"] = false;
                                        bf["xResult_Visible"] = true;
                                        bf["xExit_Text"] = "交易完成。" + li_loop.ToString() + "秒后自动退出....";

                                        if (li_loop <= 0)
                                        {
                                            bf["id"] = 0;
                                            Bill.id = 0;
                                            cmbEnter_Clicked(null, null);
                                            goto quit;
                                        }
                                    }
                                }
                                catch { goto quit; }
                            // A failure status shows the sub_msg from the last query and ends
                            // polling.
                            case "TRADE_PENDING" or "ORDER_FAIL":

                                try
                                {
                                    bf["xPayInfo_Visible"] = false;
                                    bf["xResult_Visible"] = true;
                                    bf["xExit_Text"] = "支付失败:" + ls_errmsg;
                                    goto quit;
                                }
                                catch { goto quit; }
                            // Still waiting: the panel shows the pass counter, and the loop keeps
                            // polling until cancel.
                            case "WAIT_BUYER_PAY":
                            default:
                                try
                                {
                                    bf["xPayInfo_Visible"] = false;
                                    bf["xResult_Visible"] = true;
                                    bf["xExit_Text"] = "用户正在付款中...." + "(" + li_index.ToString() + ")秒,按取消关闭交易!";
                                }
                                catch { }
                                break;
                        }
                        await Task.Delay(1000);
                        if (li_index % 2 == 0)
                        {
                            // The reply's trade_status decides the next pass, and its sub_msg is
                            // kept as the failure text.
                            var q = Fun.SServicePosGetOnlinePayResult(hc, js, 0) as xdic;
                            (ls_trade_status, ls_errmsg) = (q.GetString("trade_status"), q.GetString("sub_msg"));
                            if (cancelquery) goto quit;
                        }
                        li_index++;
                    }
                    catch (Exception ex)
                    {
                        g.xerr.save_exception(ex);
                        bf["xPayInfo_Visible"] = false;
                        bf["xResult_Visible"] = true;
                        bf["xExit_Text"] = ex.Message;
                    }
                }
            }
        }
        finally
        {
            // Runs on every exit, including each goto quit out of the try, so after a failed
            // attempt another code can be tried.
            IsPayWorking = false;
        }

    quit:
        return;
    }

    /// <summary>
    /// Pays whatever is still due in cash, then totals the bill the same way a completed scan does,
    /// clears its id and confirms the dialog.
    /// </summary>
    protected async void CashButton_Tapped(object sender, TappedEventArgs e)
    {
        int li_rc = 1;
        long li_id = 0;
        decimal ld_pay = Bill.pay_total - Bill.paid;

        // When nothing is due, uf_payment is skipped and li_rc stays 1, so the bill is still
        // totalled.
        if (ld_pay > 0) li_rc = Fun.uf_payment("现金", ld_pay, "", "", "", SYS.Organ);
        li_id = Bill.id;    //更新余额需用                
        if (li_rc == 1)
        {
            xdic dic = Bill.ExportJson();
            //保存完成后，需要立即清空该指针的ID，避免下一笔交易失败，又进入计数系统
            //但是必须保留收据的张数和单号
            //但是一定不能在此修改SYS["receipt"],依然需要用其打印收据
            try
            {
                int n = await Fun.ue_key_total();
                if (n != 1)
                {
                    uf_errorwait($"出错了{Fun.Errmsg}", false);
                    goto quit;
                }
            }
            catch (Exception ex)
            {
                uf_errorwait(ex, false);
                goto quit;
            }
            Bill.id = 0;
            bf["id"] = 0;
            cmbEnter_Clicked(null, null);
        }
        quit:
        return;
    }

    public override void cmbCancel_Clicked(object sender, RoutedEventArgs e)
    {
        // Set before the base handler runs, so a poll or countdown in progress leaves StartPay
        // after its next wait.
        cancelquery = true;
        base.cmbCancel_Clicked(sender, e);
    }

    // However the dialog closes (取消, Esc, cash, 确定), a running poll stops after its next query
    // and the scanner no longer starts a payment in it.
    protected override void OnUnloaded(RoutedEventArgs e)
    {
        cancelquery = true;
        base.OnUnloaded(e);
        if (SysScanner.Default != null)
        {
            SysScanner.Default.Completed -= A8Scanner_Completed;
        }
    }

    /// <summary>
    /// Sets up the face device on first use, asks it for an auth code, and pays that code through
    /// StartPay; any failure is shown and nothing is paid.
    /// </summary>
    public void FacePay_Tapped(object sender, TappedEventArgs e)
    {
        string ls_wfacepay = string.Empty;
        object o = null;

        ls_wfacepay = SYS.posetup["wfacepay"];
        xdic init = null;
        if (Fun.pay == null)
        {
            init = InitWFaceDevice() as xdic;
        }
        xdic dic = null;
        try
        {
            // The error text from initialization is shown when there is one; otherwise the generic
            // message is used.
            if (Fun.pay == null)
                throw new Exception(init?.GetString("errmsg") is { Length: > 0 } ls_err ? ls_err : "未正确配置刷脸设备！");

            dic = Fun.pay.GetAuthCode(o) as xdic;
        }
        catch (Exception ex)
        {
            dic = new xdic();
            dic["errcode"] = "1";
            dic["errmsg"] = ex.Message;
            uf_errorwait(ex, false);
            return;
        }
        // The device answers errcode SUCCESS with the face code, which is paid as a scanned code is.
        if (dic.GetString("errcode") != "SUCCESS")
        {
            uf_errorwait(dic.GetString("errmsg"), false);
            return;
        }
        _ = StartPay(dic.GetString("code"));
    }

    /// <summary>
    /// Returns null when the device already has a status or the connection fails. Otherwise it
    /// returns a dictionary that holds errcode and errmsg only on failure; on success Fun.pay is
    /// set.
    /// </summary>
    public object InitWFaceDevice()
    {
        string ls_wfacepay, ls_assemble;
        xdic dic = new();
        string ls_faceid = string.Empty;
        string s = string.Empty;
        BaseConnection hc = null;
        string ls_text = string.Empty;
        string ls_plain = string.Empty;
        List<xdic> diclist = null;

        //该函数需要在组件完成加载后调用，只能在ue_key_enter、key(cash、pay..)


        if (Fun.pay != null)
            if (Fun.pay.WxpayFaceStatus != null) return null;

        ls_wfacepay = SYS.posetup["wfacepay"];
        try
        {
            hc = hc ?? Fun.uf_server_connect("ServerConfig", ls_wfacepay);
        }
        catch (Exception ex)
        {
            uf_errorwait(ex, false);
            return null;
        }
        try
        {
            switch (ls_wfacepay)
            {
                case "支付宝":
                    ls_assemble = hc.GetServiceProperty("sys_config", "AliPay");
                    break;
                case "微信":
                    ls_assemble = hc.GetServiceProperty("sys_config", "WeiXin");
                    break;
            }
            if (ls_wfacepay == string.Empty)
                throw new Exception("未正确配置刷脸设备！");

            ls_assemble = "正禾支付";

            // The sys_config entry is JSON that must carry appid and SecretKey. These are copied
            // into posetup as corpcode and AppSecret before the device interface is created and
            // initialised with SYS.
            s = hc.GetServiceProperty("sys_config", ls_assemble);
            if (s == string.Empty)
            {
                throw new Exception("未能读取配置信息");
            }
            xdic jse = xjson.to_object(s) as xdic;
            if (jse == null) throw new Exception("未能读取配置信息");

            if (jse.GetString("appid") == string.Empty)
                throw new Exception("Appid不能为空");
            if (jse.GetString("SecretKey") == string.Empty)
                throw new Exception("AppSecret不能为空!");

            //将客户端的配置信息传回
            SYS.posetup["corpcode"] = jse.GetString("appid");
            SYS.posetup["AppSecret"] = jse.GetString("SecretKey");

            var pay = Jalmevik.Forest.Maxpos.WFacePay.GetInterFace(ls_wfacepay, ls_assemble);
            if (pay == null)
                throw new Exception("无正确配置刷脸设备！");

            pay.Init(SYS);
            Fun.pay = pay;
        }
        catch (Exception ex)
        {
            // The error goes to the console, and the caller receives it in the returned
            // dictionary.
            Console.WriteLine(ex.Message);
            dic["errcode"] = "1";
            dic["errmsg"] = ex.Message;
        }
        return dic;
    }
}
