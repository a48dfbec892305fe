using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using MySqlConnector;
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Jalmevik.Forest;
using static Jalmevik.Forest.base_global;
using static g.xapi;
using static System.Net.Mime.MediaTypeNames;

namespace SSPOS.Windows;

public partial class w_touch_main : w_pos_touch
{
    public ObservableCollection<ObservableFieldDictionary> sGroup { get; } = new ObservableCollection<ObservableFieldDictionary>();

    public w_touch_main(ExtendedDictionary _receid, string __barcode = "") : base(_receid, __barcode)
    {
		string ls_sql = string.Empty, ls_name = string.Empty;

		RunningInfo["keymap-font-width"] = 12;

		InitializeComponent();

		//把XAML的控件赋给父对象
		xlist = __xlist;
		EntryBarcode = __EntryBarcode;
		xview = __xview;

		//设置父窗体变量
		KeyBoardFullmap.CurrentEntry = EntryBarcode;
		KeyBoardNumber.CurrentEntry = EntryBarcode;

		KeyBoardFullmap.KeyPressed+= KeyBoardFullmap_KeyButtonClicked;
		KeyBoardNumber.KeyPressed+= KeyBoardFullmap_KeyButtonClicked;

        bf["pay_total"] = 0;
        bf["paid"] = 0;
        bf["sum_zq"] = 0;
        bf["suspend_info"] = "挂单";
        bf["vip_info"] = "";
        bf["display_zq"] = true;
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        string ls_result = string.Empty;
        string ls_sql = string.Empty;

        base.OnLoaded(e);

        ls_result = ",屏幕锁定,交班,开柜,小计,现金,总计,数量,更正,联营单价,";
        ls_result = ",94,15,11,29,07,02,B1,17,";
        ls_result = ",94,15,11,07,02,B1,17,";
        ls_sql = $"select * from keymap where '{ls_result}' like concat('%,',code,',%') ";
        List<ExtendedDictionary> ss = sqlca.GetSQLJSon(ls_sql);
        {
            var rss = ss.OrderBy(row => ls_result.IndexOf(row.GetString("code")));

            foreach (var s in rss)
            {
                s["button-font-width"] = RunningInfo["button-font-width"];
            }
            xkey.ItemsSource = rss;
		}

        //显示分组
        ls_sql = $"select depart as name from pop_info where bill_type='收银机商品设置' and enddate>=now() and state='正常' group by depart";
		{
            List<ExtendedDictionary> rss = sqlca.GetSQLJSon(ls_sql);
            foreach (ExtendedDictionary i in rss)
            {
                i["background-color"] = "#FFFFFF";
                i["group-font_width"] = RunningInfo["width"];
            }

            UpgradeData(rss, sGroup);
		}
        xGroup.ItemsSource = sGroup;

		Fun.uf_reload_billinfo();
        Fun.uf_show_suspend();//刷新挂单按钮

        if (Fun.Bill.id > 0)
        {
            await uf_errorwait("上笔交易未完成!");
        }

        await System.Threading.Tasks.Task.Delay(300);

        this.EntryBarcode.Focus();
    }
    private void UpgradeData(IEnumerable L, ObservableCollection<ObservableFieldDictionary> t)
    {
        if (L == null) return;
        foreach (ExtendedDictionary p in L)
        {
            ObservableFieldDictionary s=new ObservableFieldDictionary();
            foreach (var s1 in p)
            {
                s[s1.Key] = s1.Value;
            }
            t.Add(s);
        }
    }

	public virtual async void KeyBoardFullmap_KeyButtonClicked(object sender, string s)
	{
		string ls_sql = string.Empty;
		Int64 ll_id = 0;
		bool lb_return = false;

		s = s ?? "";

		switch (s.Trim())
		{
			case "确定":
				lb_return = await KeymapButton_Click(EntryBarcode.Text?.Trim(), null);
                if (lb_return) EntryBarcode.Text = "";
				EntryBarcode.Focus();
				break;
			case "数字":
				KeyBoardFullmap.IsVisible = false;
				KeyBoardNumber.IsVisible=true;
				break;
			case "ABC":
				KeyBoardNumber.IsVisible = false;
				KeyBoardFullmap.IsVisible=true;
                break;
			default:
				break;	
		}
	}

	public virtual async Task<bool> KeymapButton_Click(object sender, EventArgs e)
	{
		string ls_sql = string.Empty, ls_txtinfo = string.Empty, ls_where = string.Empty, ls_code = string.Empty, ls_value = string.Empty, ls_provider = string.Empty, ls_filter = string.Empty;
		bool lb_found = false;

		//转化参数
		if (sender is string) ls_txtinfo = sender as string;

		if (string.IsNullOrEmpty(ls_txtinfo))
		{
			return false;
		}

		string ls_escaped = MySqlHelper.EscapeString(ls_txtinfo);

		ls_sql = $"select 1 from commodity where code='{ls_escaped}'";
		ls_value = sqlca.GetString(ls_sql);
		if (ls_value != string.Empty)
		{
			ls_where = $" and commodity.code='{ls_escaped}' ";
			ls_filter = string.Empty;
		}
		else
		{
			//寻找纯数字barcode
			ls_sql = $"select code from comm_barcode where barcode='{ls_escaped}'";
			ls_value = sqlca.GetString(ls_sql);
			if (ls_value != string.Empty)
			{
				ls_where = $" and commodity.code='{MySqlHelper.EscapeString(ls_value ?? "")}' ";
				ls_filter = string.Empty;
			}
			else
			{
				//理货机PLU编码配置
				if (ls_txtinfo.Length <= 5 && IsNumber(ls_txtinfo))
				{
					ls_sql = $"select code from sh_tld where plu={ls_escaped}";
					ls_value = sqlca.GetString(ls_sql);
					if (ls_value != string.Empty)
					{
						ls_where = $" and commodity.code='{MySqlHelper.EscapeString(ls_value ?? "")}' ";
						ls_filter = string.Empty;
						lb_found = true;
					}
				}
				if (!lb_found && ls_txtinfo.Length == 10 && ls_txtinfo.IndexOf("DH") > 0)
				{
					ls_sql = $"select provider from billdata_fath where id='{ls_escaped}'";
					ls_value = sqlca.GetString(ls_sql);
					if (ls_value != string.Empty)
					{
						ls_provider = ls_value;
						if (((ExtendedDictionary)bf).GetString("client") == string.Empty) bf["client"] = ls_provider;

						ls_where = $" and commodity.code in (select code from billdata_chi where id='{ls_escaped}') ";
						ls_filter = string.Empty;
						lb_found = true;
					}
				}
				if (!lb_found)
				{
					ls_where = $" and (commodity.spell like '%{ls_escaped}%' or commodity.name like '%{ls_escaped}%' or commodity.spec like '%{ls_escaped}%') ";
				}
			}
		}
		ls_sql = $"select\r\n\t\t\t\tcommodity.code,\r\n\t\t\t\tcommodity.name,\r\n\t\t\t\tcommodity.spec,\r\n\t\t\t\tcommodity.unit,\r\n\t\t\t\tcommodity.costprice,\r\n\t\t\t\tcommodity.price,\r\n\t\t\t\tcommodity.memprice,\r\n\t\t\t\tcommodity.nature,\r\n\t\t\t\tcommodity.provider,\r\n\t\t\t\t(select barcode from comm_barcode where comm_barcode.code=commodity.code order by (case when barcode='{ls_escaped}' then 0 when barcode like '%{ls_escaped}' then 1 end) limit 1) as barcode,\r\n\t\t\t\t(select plu from sh_tld where sh_tld.code=commodity.code limit 1) as plu,\r\n\t\t\t\t'商品列表' as type\r\n\t\t\tfrom commodity\r\n\t\t\twhere commodity.state='正常'";
		if (ls_filter != string.Empty) ls_where += ls_filter;
		ls_sql = ls_sql.gf_add_where(ls_where) + " limit 20";

		List<ExtendedDictionary> rss = sqlca.GetSQLJSon(ls_sql);
		if (rss == null || !(rss.Count > 0))
		{
			await uf_errorwait("无效的商品资料!");
			return false;
		}

		xlist1.ItemsSource = rss;

		return true;
	}

	public virtual void cmbBack_Tapped(object sender, TappedEventArgs e)
	{
		string ls_txt = string.Empty;

		ls_txt = EntryBarcode.Text ?? "";
		EntryBarcode.Text = ls_txt == string.Empty ? "" : ls_txt[..^1];
		EntryBarcode.Focus();
	}
    public async void cmbQuickButton_Click(object sender, RoutedEventArgs e)
    {
        string ls_txtInfo = string.Empty;
        ExtendedDictionary rs = (sender as Control).DataContext as ExtendedDictionary;
        string ls_sql = string.Empty;
        string ls_provider = string.Empty, ls_value= string.Empty;

        if (rs == null) return;
        w_pos_main_KeyDown(rs, null);
    }

    public void cmbGroupButton_Click(object sender, RoutedEventArgs e)
    {
        string ls_group=string.Empty;
        ObservableFieldDictionary rs = (sender as Control)?.DataContext as ObservableFieldDictionary;
        string ls_sql=string.Empty;
        string ls_code=string.Empty,ls_value=string.Empty,ls_txt=string.Empty;
        List<ExtendedDictionary> rrs=null;

        if (rs == null) return;
        foreach (ObservableFieldDictionary s in sGroup)
        {
            s["background-color"] = "#FFFFFF";
        }
        rs["background-color"] = "#D35F16";

        ls_sql = $"select commodity.* from commodity inner join pop_info " +
            $"on pop_info.depart='{MySqlHelper.EscapeString(Convert.ToString(rs["name"]) ?? "")}'" +
            $"	and pop_info.code=commodity.code " +
            $"	and pop_info.bill_type='收银机商品设置'" +
            $"	and pop_info.state='正常'" +
            $"	and pop_info.enddate>=now()" +
            $"where commodity.state='正常'";
        rrs = sqlca.GetSQLJSon(ls_sql);
        xlist1.ItemsSource = rrs;

        Console.WriteLine("aaa");
    }
}
