/*
 * Implements a mobile point-of-sale window on top of w_pos_main. Keystrokes collect in txtInput
 * until Enter, and the text is then handled as a scanned code. On Enter it creates a bill if none
 * is open, pauses the _aiface service for certain code shapes, resets the return timer and passes
 * the code to ScanBarcode_Completed. It then hands the resulting plu to AutoDetect. StartService
 * runs in the finally block whenever Enter is handled, including early returns. Tap and click
 * handlers switch to payment or welcome screens.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using Velvovio;
using Velvovio.Devices.Windows;
using MySqlConnector;
using System;
using System.Threading.Channels;
using Touch.Controls;
using Touch.TouchButton;
using Jalmevik.Forest.base_component;
using Jalmevik.Forest.scrap;

namespace SSPOS.Windows;

public partial class w_mobile_main : w_pos_main
{

    public w_mobile_main(g.xdic _receid, string __barcode = "")
       : base(_receid, __barcode)
    {
        this.InitializeComponent();
        xlist.ItemsSource = listdata;
        // Keeps the newest list row in view after every change to listdata.
        listdata.CollectionChanged += (s1, e1) =>
        {
            xview.ScrollToEnd();
        };
        // A zero id makes the first Enter create a new bill through uf_initial_bill.
        Bill.id = (0);
        bf["pay_total"] = 0.00;
        Fun.iw_parent = this;
        this.DataContext = this;
    }

    /// <summary>
    /// Reset before each scan is processed.
    /// </summary>
    private readonly CountDown ReturnTimer = new CountDown();
    public override void w_pos_main_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            try
            {
                if (!xlist.IsFocused) { xlist.Focus(); }
                Fun.iCommand = txtInput.Replace("\t", "").Trim();
                string barcode = string.Empty;
                barcode = txtInput.Replace("\t", "").Trim();
                // Input made only of tabs and spaces returns here before txtInput is cleared, and
                // finally still calls StartService.
                if (barcode == string.Empty) return;

                g.xdic dic = new g.xdic();
                //处理输入框
                txtInput = "";


                // After uf_initial_bill, bf and dic are filled from Bill.id and Bill.receipt as
                // they stand at that point.
                if (Bill.id <= 0)
                {
                    dic["posid"] = SYS.posid;
                    dic["corpid"] = SYS.corpid;
                    dic["organ"] = SYS.Organ;
                    var ochk = Fun.uf_initial_bill(sqlca, dic);
                    bf["id"] = Bill.id;
                    bf["receipt"] = Bill.receipt;
                    bf["posid"] = SYS.posid;
                    dic["id"] = Bill.id;
                    dic["receipt"] = Bill.receipt;
                }


                // Because && binds tighter than ||, this matches a 22-character code starting "12"
                // or a 19-character code starting "62".
                if (barcode.Length == 22 && barcode.StartsWith("12") || barcode.Length == 19 && barcode.StartsWith("62"))
                {
                    Jalmevik.AppSettings._aiface?.PauseService();
                }
                else if (barcode.StartsWith("Z000000032"))
                {
                    Jalmevik.AppSettings._aiface?.PauseService();
                }
                else if (barcode.Length == 18)
                {
                    switch (barcode.Substring(0, 2))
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
                // In dialog mode the handler returns here after any pause, and finally restarts
                // the service.
                dic["barcode"] = barcode;
                //弹出窗口时直接返回
                if (Jalmevik.AppSettings.IsDialogMode) return;
                
                ReturnTimer.Reset();

                // The task is not awaited, so a failure is rethrown here only if the task has
                // already faulted when it is returned.
                var taskx = this.ScanBarcode_Completed(barcode);
                if (taskx.IsFaulted) { throw taskx.Exception.InnerException; }
                // Bill.plu is read straight after the scan call and passed on to AutoDetect.
                dic["plu"] = Bill.plu;
                Jalmevik.AppSettings._aiface?.AutoDetect(dic, true);

                
            }
            catch (Exception exp)
            {
                this.uf_errorwait(exp);
            }
            finally
            {
                Jalmevik.AppSettings._aiface?.StartService();
            }
        }
        else if (e.KeySymbol != null)
        {
            // Any non-Enter key that has a symbol is appended to the pending input.
            txtInput += e.KeySymbol;
        }


    }
    /// <summary>
    /// Shows the exception message in a message box.
    /// </summary>
    public override async void uf_errorwait(Exception ex, bool aHide = false)
    {
        var retok = await MsgBox(ex.Message, "确定", "取消");
    }

    /// <summary>
    /// Hides this window, opens WelcomePage, then closes this window.
    /// </summary>
    private void cmbCancel_Clicked(object sender, RoutedEventArgs e)
    {

        this.Hide();
        var win = new WelcomePage();
        win.Show();
        Close();
    }
    /// <summary>
    /// Opens PayWindow modally and shows the dictionary it returns as JSON. Nothing is shown when
    /// it returns null.
    /// </summary>
    private async void ddd(object sender, RoutedEventArgs e)
    {
        PayWindow paywin = new PayWindow();
        var dicres = await paywin.ShowDialog<g.xdic>(this);
        if (dicres != null)
        {
            await MsgBox(g.xjson.stringify(dicres), "确定", "取消");
        }

    }
    private void eee(object sender, RoutedEventArgs e)
    {
        this.Hide();
        var win = new WelcomeWindow();
        win.Show();
        Close();
    }

    public void Button_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
    {
    }

    public void Button2_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
    {
        // A tap here starts the same flow as the pay button.
        cmbPay_Clicked(sender, e);
    }

    public void Label_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
    {
        cmbCancel_Clicked(sender, e);
    }
}
