/*
 * Main window of the picker point-of-sale app, built on a shared POS base window. The constructor
 * fills the operator fields and the list of launchable windows. LoadWindowConfig opens the
 * configured electronic scale into the shared Fun.n_scale slot, and the settings button closes
 * that scale and calls LoadWindowConfig again to reopen it. Errors are shown in an alert dialog.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Velvovio;
using SSPOS;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jalmevik;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using Jalmevik.Forest.Maxpos.SaleInterface;

namespace SSPOS.Windows;
public partial class w_picker_main : Jalmevik.Forest.base_component.w_pos_main
{

    /// <summary>
    /// Forwards to AppSettings.sqlca, so every reader and writer uses the same connection object.
    /// </summary>
    public Jalmevik.Forest.IForestConnection sqlca
    {
        get { return AppSettings.sqlca; }
        set { AppSettings.sqlca = value; }
    }


    private readonly Touch.Controls.CountDown ReturnTimer = new Touch.Controls.CountDown();
    public w_picker_main(g.xdic _receid, string __barcode = "") : base(_receid, __barcode)
    {
        InitializeComponent();

        this.posetup["receid"] = _receid.GetString("code");
        this.posetup["name"] = _receid.GetString("name");
        // The display name is the code in brackets followed by the name, e.g. code 007 and name Li
        // gives "[007]Li".
        this.posetup["username"] = "[" + _receid.GetString("code") + "]" + _receid.GetString("name");

        this.RunningInfo["Title"] = "恒远快捷分货系统";
        this.DataContext = this;

        // Only rows of type WINDOW whose state is the 正常 value are listed.
        this.xlist.ItemsSource = SYS.sys_app.FindAll(row => row.GetString("type") == "WINDOW" && row.GetString("state") == "正常");
    }
    public override void LoadWindowConfig()
    {
        string ls_scale = string.Empty, ls_port = string.Empty, ls_portname = string.Empty;
        base.LoadWindowConfig();
        try    // 电子秤
        {
            ls_scale = SessionInfo.sInfo.GetString("ScaleType");
            ls_port = SessionInfo.sInfo.GetString("ScalePort");
            // A four-character port such as "COM3" yields "3", which must be numeric; any other
            // length returns quietly below with no scale opened.
            if (ls_port.Length == 4) ls_portname = ls_port.Substring(3);
            if (ls_scale == string.Empty || ls_port.Length != 4) return;
            if (!g.xapi.IsNumber(ls_portname))
            {
                this.uf_errorwait("电子称端口不正确!", false);
                return;
            }
            // The previous device is closed before it is replaced, so only one scale holds the
            // port.
            if (Fun.n_scale != null) Fun.n_scale.Close(true);
            Fun.n_scale = n_device_scale.GetDevice(ls_scale, ls_port);
            // The scale shares this window's RunningInfo dictionary.
            Fun.n_scale.RunningInfo = RunningInfo;
            Fun.n_scale.Open();
        }
        catch (Exception ex)
        {
            this.uf_errorwait(ex, false);
        }
    }

    private async void Grid_DoubleTapped(object? sender, TappedEventArgs e)
    {
        string ls_txtInfo = string.Empty;
        g.xdic rs = (sender as Control)?.DataContext as g.xdic;
        string ls_title = string.Empty;
        // The title is saved and put back after the dialog, undoing any change the dialog makes to
        // the shared RunningInfo.
        ls_title = RunningInfo["Title"] as string;
        Jalmevik.Forest.DialogMode page = new Windows.w_bill_accept();
        g.xdic ret = await page.ShowDialog(this, 99999, 99999);
        RunningInfo["Title"] = ls_title;
        System.Console.WriteLine("aaa");
    }

    private void StackPanel_Tapped(object? sender, TappedEventArgs e)
    {
        // Opens PickerPage in place of this window.
        this.Hide();

        Window window = new PickerPage();
        window.Show();
        this.Close();
    }
    private async void cmbSetting_Click(object? sender, RoutedEventArgs e)
    {
        string ls_sql = string.Empty;
        ls_sql = "select code,name from code_sys where class='JZ' and state='正常' order by code";
        // The JZ code rows become the choices offered by the scale settings dialog.
        List<g.xdic> ld_result2 = this.sqlca.GetSQLJSon(ls_sql);

        Jalmevik.Forest.DialogMode page = new Windows.w_scale_set(ld_result2);
        g.xdic? ret = await page.ShowDialog(this, 640, 560);
        // A null result means the dialog was dismissed, so the current scale stays open.
        if (ret == null) return;
        try
        {
            if (Fun.n_scale != null) Fun.n_scale.Close(true);
        }
        catch
        {

        }
        // Reopens the scale with the settings now stored in SessionInfo.
        LoadWindowConfig();
    }

    public override async void uf_errorwait(System.Exception ex, bool aHide = false)
    {
        g.xdic rs = new g.xdic();
        // The alert dialog reads its text from the error_message key.
        rs["error_message"] = ex.Message;
        Jalmevik.Forest.DialogMode page = new Windows.w_display_alert(rs);
        var x = await page.ShowDialog(this, 0, 0);
    }
    public override async void uf_errorwait(string as_msg, bool aHide = false)
    {
        g.xdic rs = new g.xdic();
        rs["error_message"] = as_msg;
        Jalmevik.Forest.DialogMode page = new Windows.w_display_alert(rs);
        var x = await page.ShowDialog(this, 0, 0);
    }

    /// <summary>
    /// Empty override: this window runs none of the base class's key handling for this event.
    /// </summary>
    public override void w_pos_main_KeyDown(object? sender, KeyEventArgs e)
    {
    }
}
