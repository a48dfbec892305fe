/*
 * Handles a goods acceptance bill window. Scanned or typed text searches the commodity table, and
 * double-tapping a result opens an entry dialog for that item. Both paths share the bill header
 * `bf`. The first scan or tap writes a datachange_fath row keyed by a timestamp id. If the header
 * has no client yet, the user is asked to pick a provider before going on. The category list holds
 * a single "all goods" entry, and both on-screen keyboards type into the barcode box.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MySqlConnector;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalmevik.Forest;
using Jalmevik.Velvovio;
using static g;

namespace SSPOS;

/// <summary>
/// 商品验收
/// </summary>
public partial class w_bill_accept : w_basic_bill
{
    /// <summary>
    /// Category entries bound to xSort; the constructor adds the only entry, whose empty code
    /// stands for all goods.
    /// </summary>
    List<xobsdic> sort = new List<xobsdic>();
    public w_bill_accept()
    {
        InitializeComponent();

        //分类
        xobsdic rs = new xobsdic();
        rs["code"] = "";
        rs["name"] = "全部商品";
        rs["image"] = ImageHelper.Load("/Assets/image_checked.png");
        // Display keys read by the xSort item template, the checked icon and a 16 font width.
        rs["font-width"] = 16;
        sort.Add(rs);
        xSort.ItemsSource = sort;
        xlist.ItemsSource = listdata;

        // Both soft keyboards write into the barcode box, so scanner and on-screen input end up in
        // the same field.
        KeyBoardFullmap.CurrentEntry = ScanBarcode;
        KeyBoardNumber.CurrentEntry = ScanBarcode;
        RunningInfo["Title"] = "商品验收单";
        KeyBoardFullmap.KeyPressed += KeyBoardFullmap_KeyButtonClicked;
        KeyBoardNumber.KeyPressed += KeyBoardFullmap_KeyButtonClicked;
        // Focus requested here may not stick before the window is shown, so OnLoaded asks again
        // after a delay.
        ScanBarcode.Focus();
        DataContext = this;
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        await Task.Delay(300); // 稍微等一下，确保UI准备好
        ScanBarcode.Focus();
    }

   
    /// <summary>
    /// 后退
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    public void Label_Tapped(object sender, TappedEventArgs e)
    {
        // Going back reuses the cancel handler from the base bill window, with null sender and
        // arguments.
        this.cmbCancel_Clicked(null, null);
    }
    private void CancelButton_Tapped(object sender, TappedEventArgs e)
    {
        this.Close(null);
    }
    /// <summary>
    /// 商品检索
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        string ls_sql = string.Empty;
        string ls_txtinfo = string.Empty;
        string ls_where = string.Empty;
        string ls_code = string.Empty;
        string ls_value = string.Empty;
        string ls_provider = string.Empty;

        DialogMode page;
        List<xdic>? list;

        // Escape clears the box; every key other than Enter is ignored so searching happens only
        // on confirm.
        if (e.Key == Key.Escape)
        {
            ScanBarcode.Text = string.Empty;
            return;
        }
        if (e.Key != Key.Enter) return;

        // Surrounding spaces are trimmed; a blank entry does nothing.
        ls_txtinfo = ScanBarcode.Text!.Trim();
        if (ls_txtinfo.Length < 1)
        {
            return;
        }

        //该单尚未生成
        if (bf.GetString("id") == string.Empty)
        {
            // The header is created lazily on first search; its id is the current time formatted
            // to milliseconds, a 17-digit string.
            bf["corpid"] = SYS.corpid;
            bf["id"] = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            bf["COMMAND"] = "验收";
            bf["ORGAN"] = SYS.Organ;
            bf["DEPART"] = "卖场";
            bf["import"] = "卖场";
            bf["CLIENT"] = bf["provider"];
            bf["MAC"] = g.xapi.hostname();
            bf["RECDATE"] = DateTime.Now;
            bf["operator"] = SYS.name;
            bf["bill_type"] = "商品验收单";
            // The insert is built from bf for datachange_fath using the listed column names.
            ls_sql = ForestJson.to_sql(bf, "datachange_fath", "", "corpid,id,command,billid,organ,depart,export,import,client,parm,mac,recdate,operator,bill_type,remark");
            try
            {
                sqlca.ExecuteTransaction(ls_sql);
            }
            catch (Exception ex)
            {
                // A failed insert only shows the error; the search goes on with the id already set
                // in bf.
                uf_errorwait(ex, false);
            }
        }
        if (bf.GetString("client") == string.Empty)
        {
            // Active providers are offered with names shown as "[code]name".
            ls_sql = "select code,concat('[',code,']',name) as name,spell from provider where state='正常' order by code asc";
            list = sqlca.GetSQLJSon(ls_sql);
            page = new w_basic_choose(list!);
            xdic? rs1 = await page.ShowDialog<xdic>(this, 9999, 9999);
            // Closing the chooser without a pick stops here, so no search runs while the bill has
            // no client.
            if (rs1 == null) return;
            ls_provider = rs1.GetString("code");
            ls_sql = string.Format("update datachange_fath set client='{0}' where id='{1}';", MySqlHelper.EscapeString(ls_provider), MySqlHelper.EscapeString(bf.GetString("id")));
            try
            {
                sqlca.ExecuteTransaction(ls_sql);
            }
            catch (Exception ex)
            {
                uf_errorwait(ex, false);
            }
            // bf is updated after the attempt whether or not the update succeeded, so the prompt
            // is not shown again.
            bf["client"] = ls_provider;
            RunningInfo["Title"] = "商品验收单  " + rs1.GetString("name");
        }
        //唯品码\商品名称
        ls_sql = string.Format("select 1 from commodity where code='{0}'", MySqlHelper.EscapeString(ls_txtinfo));
        // An exact code hit returns a non-empty value. For example, "6901" matches only that code
        // when it exists, otherwise any name containing "6901".
        ls_value = sqlca.GetString(ls_sql);
        if (ls_value != string.Empty)
        {
            ls_where = string.Format(" and commodity.code='{0}' ", MySqlHelper.EscapeString(ls_txtinfo));
        }
        else
        {
            ls_where = string.Format(" and commodity.name like '%{0}%' ", MySqlHelper.EscapeString(ls_txtinfo));
        }
        ls_sql = string.Format(
            @"select
				commodity.code,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.costprice,
				commodity.price,
				commodity.memprice,
				commodity.nature,
				commodity.provider
			from commodity
			where commodity.state='正常'");
        // The code or name condition is appended to the base query, which keeps only goods in
        // normal state.
        ls_sql = base_function.gf_add_where(ls_sql, ls_where);
        // Results are capped at 30 rows so a short name fragment cannot flood the list.
        ls_sql = ls_sql + " limit 30";
        list = sqlca.GetSQLJSon(ls_sql);
        // No match shows an error and leaves the previous results on screen.
        if (list == null || list.Count <= 0)
        {
            uf_errorwait("无效的商品资料!", false);
            return;
        }
        // Old results are cleared before filling so the list shows only the latest search.
        listdata.Clear();
        filldata(list);
    }

    /// <summary>
    /// 软键盘
    /// </summary>
    /// <param name="s"></param>
    public virtual void KeyBoardFullmap_KeyButtonClicked(string s)
    {
        var v = s;
        switch (v)
        {
            // Confirm needs no keyboard change; entry handling stays in the text box key events.
            case "确定":
                break;
            case "数字":
                // The two keyboards are swapped by visibility so only one is shown at a time.
                this.KeyBoardFullmap.IsVisible = false;
                this.KeyBoardNumber.IsVisible = true;
                break;
            case "ABC":
                this.KeyBoardNumber.IsVisible = false;
                this.KeyBoardFullmap.IsVisible = true;
                break;
            default:
                break;
        }
    }

    public void cmbBackButton_Clicked(object sender, EventArgs e)
    {
    }
    public async void CommodityList_DoubleTapped(object sender, TappedEventArgs e)
    {
        string ls_txtInfo = string.Empty;
        // The tapped control's DataContext is the list row, so taps outside a row give null and
        // are ignored.
        xobsdic? rs = ((Control)sender).DataContext as xobsdic;

        string ls_sql = string.Empty;
        string ls_provider = string.Empty;

        if (rs == null) return;
        //该单尚未生成
        if (bf.GetString("id") == string.Empty)
        {
            // Same lazy header creation as the search path, so an item can be opened before any
            // search has built the bill.
            bf["corpid"] = SYS.corpid;
            bf["id"] = DateTime.Now.ToString("yyyyMMddHHmmssfff");
            bf["COMMAND"] = "验收";
            bf["ORGAN"] = SYS.Organ;
            bf["DEPART"] = "卖场";
            bf["import"] = "卖场";
            bf["CLIENT"] = bf["provider"];
            bf["MAC"] = g.xapi.hostname();
            bf["RECDATE"] = DateTime.Now;
            bf["operator"] = SYS.name;
            bf["bill_type"] = "商品验收单";
            ls_sql = ForestJson.to_sql(bf, "datachange_fath", "", "corpid,id,command,billid,organ,depart,export,import,client,parm,mac,recdate,operator,bill_type,remark");
            try
            {
                sqlca.ExecuteTransaction(ls_sql);
            }
            catch (Exception ex)
            {
                uf_errorwait(ex, false);
            }
        }
        // Commodity and organisation names are put on bf for the operation dialog to show.
        bf["cName"] = rs["name"];
        bf["oName"] = SYS.posetup["organ_name"];
        if (bf.GetString("client") == string.Empty)
        {
            ls_sql = "select code,concat('[',code,']',name) as name,spell from provider where state='正常' order by code asc";
            List<xdic>? list = sqlca.GetSQLJSon(ls_sql);
            DialogMode page = new w_basic_choose(list!);
            xdic? rs1 = await page.ShowDialog<xdic>(this, 9999, 9999);
            // Cancelling the provider choice leaves the item unopened.
            if (rs1 == null) return;
            ls_provider = rs1.GetString("code");
            ls_sql = string.Format("update datachange_fath set client='{0}' where id='{1}';", MySqlHelper.EscapeString(ls_provider), MySqlHelper.EscapeString(bf.GetString("id")));
            try
            {
                sqlca.ExecuteTransaction(ls_sql);
            }
            catch (Exception ex)
            {
                uf_errorwait(ex, false);
            }
            bf["client"] = ls_provider;
        }
        // Detail rows already saved for this bill and commodity code are loaded so the dialog can
        // show prior entries.
        ls_sql = string.Format("select * from datachange_chi where id='{0}' and code='{1}'", MySqlHelper.EscapeString(Convert.ToString(bf["id"])), MySqlHelper.EscapeString(Convert.ToString(rs["code"])));
        List<xdic>? list2 = sqlca.GetSQLJSon(ls_sql);
        DialogMode page2 = new w_operation(bf, rs,list2!);
        // The operation dialog opens modally at 720 by 640.
        xdic? rs2 = await page2.ShowDialog<xdic>(this, 720, 640);
    }
}
