/*
 * Runs a goods acceptance bill screen: barcodes typed in ScanBarcode or entered through the two
 * on-screen keyboards go to the inherited ScanBarcode_Completed, and double-tapping a commodity
 * opens a w_operation dialog for that item. The inherited bf dictionary holds the current bill's
 * "id" and "client" and is shared by every handler. A provider must be chosen from the right-hand
 * menu before items can be added. The first added item writes a header row to datachange_fath.
 * Later handlers read the bill's lines from datachange_chi, either to show details or to rebuild
 * listdata with one row per commodity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MySqlConnector;
using Jalmevik.Forest;
namespace SSPOS;

public partial class w_bill_accept : w_basic_bill
{
	/// <summary>
	/// Category entries bound to xSort. It starts with one checked entry whose code is empty,
	/// standing for all commodities.
	/// </summary>
	List<ObservableFieldDictionary> sort = new List<ObservableFieldDictionary>();

	public w_bill_accept()
    {
        this.InitializeComponent();
		ObservableFieldDictionary dic;
		dic = new ObservableFieldDictionary();
        dic["code"] = "";
        dic["name"] = "全部商品";
        dic["image"] = ImageHelper.Load("/Assets/image_checked.png");
        dic["font-width"] = 16;
        sort.Add(dic);
        this.xSort.ItemsSource = sort;
        this.xlist.ItemsSource = listdata;
        // Both keyboards type into ScanBarcode and report their special keys to the same handler,
        // so switching keyboards never changes the target field.
        KeyBoardFullmap.CurrentEntry = ScanBarcode;
        KeyBoardNumber.CurrentEntry = ScanBarcode;
        this.RunningInfo["Title"] = "商品验收单";
        this.KeyBoardFullmap.KeyPressed += KeyBoardFullmap_KeyButtonClicked;
		this.KeyBoardNumber.KeyPressed += KeyBoardFullmap_KeyButtonClicked;
        ScanBarcode.Focus();
	}

    /// <summary>
    /// Focus is requested again 300 ms after loading, in addition to the request made in the
    /// constructor.
    /// </summary>
    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        await Task.Delay(300);
        ScanBarcode.Focus();
        base.SetWindowTitle("商品验收单管理");
    }
	public void Label_Tapped(object sender, TappedEventArgs e)
    {
        // Passes null sender and args, so cmbCancel_Clicked must not depend on them.
        this.cmbCancel_Clicked(null, null);
    }
	private void CancelButton_Tapped(object sender, TappedEventArgs e)
    {
		Navigation.Pop();
    }
	/// <summary>
	/// Escape clears the field and any key other than Enter is ignored. On Enter, blank or
	/// whitespace-only text is dropped before any lookup.
	/// </summary>
	private async void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        string ls_txtinfo = string.Empty;
		bool lb_return=false;

        if ((e.Key == Key.Escape))
        {
            this.ScanBarcode.Text = String.Empty;
            return;
        }
        if ((e.Key != Key.Enter))
        {
            return;
        }
        
        ls_txtinfo = (this.ScanBarcode.Text ?? "").Trim();
        if (ls_txtinfo.Length < 1)
        {
            return;
        }
		lb_return= await this.ScanBarcode_Completed(ls_txtinfo);
		// The text is cleared only on success, so a rejected code stays visible for correction.
		if(lb_return == true)
		{
			this.ScanBarcode.Text = "";
		}      
        ScanBarcode.Focus();
    }

	public virtual async void KeyBoardFullmap_KeyButtonClicked(object sender,string s)
    {
		string ls_text= String.Empty;
		string ls_start = String.Empty;
        string ls_end = String.Empty;
        int li_index = 0;
        bool lb_return=false;
		ls_text = s;
		// Only these three labels are handled here. Any other label passes through the switch with
		// no effect.
		switch (ls_text)
		{
			case "确定":
				// Unlike the Enter path, there is no blank check here, so an empty string can
				// reach ScanBarcode_Completed.
				lb_return= await this.ScanBarcode_Completed(((this.ScanBarcode.Text ?? "").Trim()));
				if(lb_return == true)
				{
					this.ScanBarcode.Text = "";
				}      
                ScanBarcode.Focus();
				break;
			// The two keyboards replace each other, so exactly one of them is visible after either
			// switch.
			case "数字":
				this.KeyBoardFullmap.IsVisible = false;
				this.KeyBoardNumber.IsVisible = true;
				break;
			case "ABC":
				this.KeyBoardNumber.IsVisible = false;
				this.KeyBoardFullmap.IsVisible = true;
				break;
		}
    }
	public async void CommodityList_DoubleTapped(object sender, TappedEventArgs e)
    {
        string ls_txtInfo = string.Empty;
        // The tapped control's DataContext is the commodity row. Any other type yields null and
        // the tap is ignored.
        ObservableFieldDictionary rs = (sender as Control).DataContext as ObservableFieldDictionary;
        string ls_sql = string.Empty;
		string ls_provider = String.Empty;
		string ls_value = String.Empty;
		if (rs == null)
        {
            return;
        }
        // A provider is required first, because the item is later checked against that provider's
        // price list.
        if (this.bf.GetString("client") == String.Empty)
        {
            await this.uf_errorwait("请先设置供应商!",false);
            return;
        }
        // The first item of a bill creates the header. The id is the current time to the
        // millisecond, a 17-digit string.
        if (this.bf.GetString("id") == String.Empty)
        {
            bf["corpid"]=SYS.corpid;
            bf["id"] =System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
            bf["COMMAND"] = "验收";
            bf["ORGAN"] = SYS.Organ;
            bf["DEPART"] = "卖场";
            bf["import"] = "卖场";
            bf["CLIENT"] = bf["provider"];
            bf["MAC"] = ApiHelper.hostname();
            bf["RECDATE"] = System.DateTime.Now;
            bf["operator"] = SYS.name;
            bf["bill_type"] = "商品验收单";
            bf["lastrow"] = 0;
            ls_sql = ForestJson.to_sql(bf, "datachange_fath", "",
                                      "corpid,id,command,billid,organ,depart,export,import,client,parm,mac,recdate,operator,bill_type,remark",
                                      "", ";");
            try
            {
                sqlca.ExecuteTransaction(ls_sql);
            }
            catch (Exception ex)
            {
                // On a failed insert the error is shown but the handler continues with the same
                // id.
                await this.uf_errorwait(ex,false);
            }
        }
        else
        {
            // For an existing bill, lastrow becomes the highest stored line_no. If the query
            // returns nothing numeric, the previous value is kept.
            ls_sql = String.Format("select max(line_no) from datachange_chi where id='{0}'", SqlText(bf["id"]));
            ls_value = sqlca.GetString(ls_sql);
            if (ApiHelper.IsNumber(ls_value)) bf["lastrow"] = ls_value;
        }
        bf["cName"] = rs["name"];
        bf["oName"] = SYS.posetup["organ_name"];

        // Only provider_price rows with an empty organ count. No match means the item is rejected
        // before any dialog opens.
        ls_sql = String.Format("select 1 from provider_price where code='{0}' and provider='{1}' and organ=''",
            SqlText(rs["code"]), SqlText(bf["client"]));
        ls_value = sqlca.GetString(ls_sql);
        if (ls_value == String.Empty)
        {
            await this.uf_errorwait("该商品不属于当前供应商!",false);
            return;
        }
        // Lines already saved for this code in this bill are passed to the dialog together with bf
        // and the tapped row.
        ls_sql = String.Format("select * from datachange_chi where id='{0}' and code='{1}' order by line_no,moditime", SqlText(bf["id"]), SqlText(rs["code"]));
        List<ExtendedDictionary> dw=sqlca.GetSQLJSon(ls_sql);
        //打开对话框

        DialogMode page = new w_operation(bf, rs, dw);
        Task<ExtendedDictionary> rs1 = this.Navigation.ShowDialog(page, 720, 640);
    }
	
	/*快捷功能菜单*/
	public virtual async void RightMenuClicked(
			object sender, RoutedEventArgs e
			)
    {
		string ls_text = String.Empty;
		string ls_sql = string.Empty;
		string ls_provider = String.Empty;
		// The label comes from a Button's Content or a MenuItem's Header. Any other sender leaves
		// it empty, and nothing in the switch matches.
		if (sender is Button)
        {
            ls_text = (sender as Button).Content as string;
        }
        else if (sender is MenuItem)
        {
            ls_text = (sender as MenuItem).Header as string;
        }
		switch (ls_text)
        {
            case "设置":
            case "更多功能":
				DialogMode page1 = new TALLEBEX.w_picker_set(null);
				ExtendedDictionary rs1 = await this.Navigation.ShowDialog(page1, 9999, 9999);
				if(rs1== null )
				{
					return;
				}
				// After settings are confirmed, isFilter is reset to null. Cancelling the dialog
				// leaves it unchanged.
				isFilter = null;
				break;
			case "供应商":
				// Only providers in state '正常' are listed, each shown as "[code]name", for example
				// "[001]name".
				ls_sql = "select code,concat('[',code,']',name) as name,spell from provider where state='正常' order by code asc";
				List<ExtendedDictionary> dw = sqlca.GetSQLJSon(ls_sql);
				DialogMode page = new w_basic_choose(dw);
				ExtendedDictionary rs = await this.Navigation.ShowDialog(page, 9999, 9999);
				if(rs == null) return;
				ls_provider = rs.GetString("code");
				// Both keys get the code. "provider" is copied into CLIENT when the header is
				// first written.
				bf["client"] = ls_provider;
				bf["provider"] = ls_provider;
				this.RunningInfo["Title"] = "商品验收单  "+rs.GetString("name");
				// If a header already exists, its stored client is updated too.
				if(bf.GetString("id") != string.Empty)
                {
                    ls_sql = String.Format("update datachange_fath set client='{0}' where id='{1}';", SqlText(ls_provider), SqlText(bf.GetString("id")));
                    try
                    {
                        sqlca.ExecuteTransaction(ls_sql);
                    }
                    catch (Exception ex)
                    {
                        await this.uf_errorwait(ex,false);
                    }
                }
			    break;
            case "单据详情":
			case "提交单据":
                await DisplayBillInfo(bf);
                break;
            
			// Clearing id and client means the next double tap asks for a provider again and then
			// creates a new header.
			case "新建单据":
                bf["id"] = String.Empty;
                bf["client"] = String.Empty;
				this.RunningInfo["Title"] = "商品验收单";
				this.listdata.Clear();
				break;
        }
	}
	private async Task DisplayBillInfo(ObservableFieldDictionary __bf)
    {
		string ls_sql = String.Empty;
        // Without a saved bill there is nothing to show.
        if (__bf.GetString("id") == String.Empty) return;
        // The comma join keeps only lines whose code exists in commodity, ordered by line_no and
        // then moditime.
        ls_sql = String.Format(
        @"select
				datachange_chi.id,
				datachange_chi.line_no,
				datachange_chi.code,
				datachange_chi.barcode,
				datachange_chi.amount,
				datachange_chi.costprice,
				datachange_chi.price,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.sort,
				commodity.nature
			from datachange_chi,commodity
			where datachange_chi.id='{0}'
				and commodity.code=datachange_chi.code
			order by
				datachange_chi.line_no,
				datachange_chi.moditime", SqlText(__bf["id"]));
        List<ExtendedDictionary> o_dw = sqlca.GetSQLJSon(ls_sql);
        var page = new w_bill_detailmx(__bf, o_dw);
        var rs = await Navigation.ShowDialog(page, 9999, 9999);
        {
            // Returns early unless the dialog's result has an empty "id". A null result also
            // returns, since null is not equal to an empty string.
            if (rs?.GetString("id") != string.Empty) return;
        }
        this.RunningInfo["title"] = "商品验收单";
    }
	/* 回退一个字符 */
	private void cmbBack_Tapped(object sender, TappedEventArgs e)
    {
        string ls_txtinfo = string.Empty;
        ls_txtinfo = this.ScanBarcode.Text ?? "";

        // Drops the last character, so "123" becomes "12". An empty field stays empty.
        this.ScanBarcode.Text =
            (ls_txtinfo == String.Empty ? "" : ls_txtinfo[..^1]);

        ScanBarcode.Focus();
    }
	/// <summary>
	/// Rebuilds listdata from the database with one row per commodity and amounts summed. For
	/// example, lines of 2 and 3 for one code become a single row of 5. Rows are ordered by each
	/// code's first line_no.
	/// </summary>
	private void StackPanel_Tapped_1(object? sender, TappedEventArgs e)
    {
        string ls_sql = String.Empty;
        string ls_billid = String.Empty;
        List<ExtendedDictionary> o_dw = null;
        ls_billid = bf.GetString("id");
        // Nothing is loaded until a bill header exists.
        if (ls_billid == string.Empty) return;
        ls_sql = String.Format(@"select
				commodity.code,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.costprice,
				commodity.price,
				commodity.memprice,
				commodity.nature,
				commodity.provider,
				commodity.main_barcode,
				commodity.main_barcode as barcode,
				sum(datachange_chi.amount) as amount
			from datachange_chi inner join commodity  on datachange_chi.code=commodity.code
			where 
				datachange_chi.id='{0}'
				and datachange_chi.code=commodity.code
			group by
				commodity.code,
				commodity.name,
				commodity.spec,
				commodity.unit,
				commodity.costprice,
				commodity.price,
				commodity.memprice,
				commodity.nature,
				commodity.provider,
				commodity.main_barcode
			order by min(datachange_chi.line_no),
				min(datachange_chi.moditime)
			", SqlText(ls_billid));
        o_dw = sqlca.GetSQLJSon(ls_sql);
        listdata.Clear();
        filldata(o_dw);
    }

	/// <summary>
	/// Turns null into an empty string and escapes the text with MySqlHelper so it can sit inside
	/// the single-quoted literals built above.
	/// </summary>
	private static string SqlText(object value)
	{
		return MySqlHelper.EscapeString(Convert.ToString(value) ?? string.Empty);
	}
}
