/*
 * Start page for checkout. It builds a key_function helper that shares the page's connection and
 * system profile, and it opens the sale window either from a tap or from typed keys ended with
 * Return. A double tap on the unfinished-sales label lists recent receipts with nonzero totals.
 * The first time, it asks for an authorising operator. Then it either marks this till's open sales
 * as cleared and refreshes the count, or resumes the chosen receipt in a new sale window that
 * carries the authoriser.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SSPOS.Windows;
using System.Linq;
using Jalmevik;
using Jalmevik.Ava;
using Jalmevik.Forest;
using Jalmevik.Forest.Maxpos;
using Avalonia.Input;
using System;

namespace SSPOS;

public partial class WelcomePage : MaxposBasePage
{
	/// <summary>
	/// Passes straight through to AppSettings.DialogPage, so any page reading that setting sees the
	/// change.
	/// </summary>
	public DialogMode DialogPage
	{
		get { return AppSettings.DialogPage; }
		set { AppSettings.DialogPage = value; }
	}
	public string txtInput = string.Empty;

	public object IsWorkRunning = new();
	/// <summary>
	/// Fun is set up before InitializeComponent. Fun.sqlca is null if the page's connection is not
	/// a SQLDbConnection, and Fun.SYS gets a fresh sys_profile when AppSettings.SYS is null. The
	/// title bar's label and button are wired only if they are found under those names.
	/// </summary>
	public WelcomePage()
	{
		this.Fun = new key_function();
		this.Fun.sqlca = this.sqlca as SQLDbConnection;
		this.Fun.SYS = AppSettings.SYS ?? new sys_profile();

		InitializeComponent();
		if (titleBar.FindControl<Label>("label_prinelix") is Label tapEvent)
		{
			tapEvent.DoubleTapped += cmbPrinelix_DoubleTapped;
		}
		if (titleBar.FindControl<Button>("but_prinelix") is Button mag)
		{
			mag.Click += cmbPrinelix_Click;
		}
    }

	/// <summary>
	/// Collects KeySymbol text until Return, then clears the buffer and pushes a sale window with
	/// that text as its sale code. A Return with nothing typed passes an empty string.
	/// </summary>
	protected override void OnKeyDown(KeyEventArgs e)
	{
		string ls_salecode = string.Empty;
		if (e.Key == Key.Return)
		{
			ls_salecode = txtInput;
			txtInput = "";


			w_sspos_main win = new w_sspos_main(null, ls_salecode);
			this.Navigation.Push(win);



		}
		else if (e.KeySymbol != null)
		{
			txtInput += e.KeySymbol;
		}
	}

	/// <summary>
	/// Starts a sale with no preset record or code.
	/// </summary>
	private void cmbStart_Clicked(object sender, TappedEventArgs e)
	{
		var win = new w_sspos_main(null, null);


		this.Navigation.Push(win);
		
	}

	public virtual async void cmbSetting_Clicked(object sender, TappedEventArgs e)
	{
		await this.TapGestureRecognizer_SettingTapped(null, null);
	}


	private async void uFinished_DoubleTapped(object sender, TappedEventArgs e)
	{
		string ls_sql = string.Empty;
		string ls_text = string.Empty;
		string ls_value = string.Empty;
		string ls_txtinfo = string.Empty;
		string ls_code = string.Empty;

        var ls_posid = SYS.posid;
        int li_index = 0;
        int li_row = 0;
        // With posid set to %, the LIKE filter matches every till. The equality in the cutoff CASE
        // then holds for no normal posid, so each row uses the two-minute cutoff.
        ls_posid = "%";
        try
        {

            // Groups each receipt's header columns over the past month and sums its items of the
            // three listed types. Sales with suspend 8 or 9 are excluded, receipts whose amount
            // sum is zero are dropped, and the newest come first by highest sales id.
            ls_sql = $@"select
					sales.selldate,
					sales.posid,
					sales.receipt,
					sales.receid,
					sales.seller,
					sales.client,
					sales.cardid,
					sales.card_face,
					sales.cardtype,
					sales.suspend,
					sales.rebate,
					sales.rulecut,
					sales.discount,
					sales.region,
					sales.integral,
					sales.integral_all,
					sales.returngoods,
					sales.line_no,
					sales.xj,
					sales.roomid,
					sales.vip_handset,
					sum(salesitems.amount) as amount,
					sum(salesitems.sum_sell) as sum_sell,
					count(salesitems.code) as nums
				from sales inner join salesitems on salesitems.id=sales.id and salesitems.type in ('单品销售','退货','更正')
				where " + "\r\n\t\t\t\t\tsales.selldate>=date_add(now(),interval -1 month) " + $"\r\n\t\t\t\t\tand sales.selldate<(case when sales.posid='{ls_posid}' then now() else date_add(now(),interval -2 minute) end)" + $"\r\n\t\t\t\t\tand sales.posid like '{ls_posid}' " + "\r\n\t\t\t\t\tand sales.suspend not in (8,9)\r\n\t\t\t\tgroup by\r\n\t\t\t\t\tsales.selldate,\r\n\t\t\t\t\tsales.posid,\r\n\t\t\t\t\tsales.receipt,\r\n\t\t\t\t\tsales.receid,\r\n\t\t\t\t\tsales.seller,\r\n\t\t\t\t\tsales.client,\r\n\t\t\t\t\tsales.cardid,\r\n\t\t\t\t\tsales.card_face,\r\n\t\t\t\t\tsales.cardtype,\r\n\t\t\t\t\tsales.suspend,\r\n\t\t\t\t\tsales.rebate,\r\n\t\t\t\t\tsales.rulecut,\r\n\t\t\t\t\tsales.discount,\r\n\t\t\t\t\tsales.region,\r\n\t\t\t\t\tsales.integral,\r\n\t\t\t\t\tsales.integral_all,\r\n\t\t\t\t\tsales.returngoods,\r\n\t\t\t\t\tsales.line_no,\r\n\t\t\t\t\tsales.xj,\r\n\t\t\t\t\tsales.roomid,\r\n\t\t\t\t\tsales.vip_handset\r\n\t\t\t\thaving sum(salesitems.amount)<>0\r\n\t\t\t\torder by max(sales.id) desc\r\n\t\t\t\t";
            var rs_list = sqlca.GetSQLJSon(ls_sql);
            if (rs_list != null && rs_list.Count > 0)
            {
               
                
                // Authorisation is asked for only while operator_pur is unset. An operator who
                // passes is reused for later double taps.
                if (operator_pur == null)
				{
					string ls_receid = string.Empty;
					string ls_password = string.Empty;
					var page = new w_authen(null);
					var rs1 = await this.Navigation.ShowDialog(page, 800, 520);
					if (rs1 == null)
					{
						return;
					}
					
					// Takes OperatorInfo when present, else txtInfo. ls_text is still empty here,
					// so any non-empty code field replaces that value.
					ls_txtinfo = (rs1["OperatorInfo"] == null ?  rs1.GetString("txtInfo") : rs1.GetString("OperatorInfo"));
					if (string.IsNullOrEmpty(ls_text) && rs1.GetString("code") != string.Empty) ls_txtinfo = rs1.GetString("code");

					// Accepts three formats: a JSON object with receid/r and password/p keys, that
					// JSON base64-encoded after a base64 prefix, or code and password split at the
					// first A. For example, 1001A1 gives code 1001 and password 1. An A at index 0
					// does not split, and any other text keeps rs1's own code and password.
					if (ls_txtinfo.StartsWith("{") && ls_txtinfo.EndsWith("}"))
					{
						var dic = JsonHelper.to_object(ls_txtinfo) as ExtendedDictionary;
						rs1["code"] = dic["receid"] ?? dic["r"];
						rs1["password"] = dic["password"] ?? dic["p"];
					}
					else if (ls_txtinfo.StartsWith("base64"))
					{
						ls_text = ls_txtinfo.Substring(6);

						try
						{
							
							ls_text = ApiHelper.base64_decode(ls_text);
						}
						catch (Exception ex )
						{
							// A decode failure is shown and ends the flow.
							await this.uf_errorwait(ex);
							
							return;
						}

						var dic = JsonHelper.to_object(ls_text) as ExtendedDictionary;
						rs1["code"] = dic["receid"] ?? dic["r"];
						rs1["password"] = dic["password"] ?? dic["p"];
					}
					else if (ls_txtinfo.IndexOf("A") > 0)
					{
						li_index = ls_txtinfo.IndexOf("A");
						ls_code = ls_txtinfo.Substring(0, li_index);
						ls_password = ls_txtinfo.Substring(li_index + 1);

						rs1["code"] = ls_code;
						rs1["password"] = ls_password;
					}

					ls_receid = rs1.GetString("code");
					ls_password = rs1.GetString("password");
					// The authoriser must exist, match the stored password exactly and hold grade
					// B2. That grade is matched as ,B2, inside pur_grade, so the value needs
					// commas on both sides.
					ls_sql = string.Format("select * from receiver where code='{0}'", MySqlConnector.MySqlHelper.EscapeString(ls_receid ?? ""));
					var rs_list1 = sqlca.GetSQLJSon(ls_sql);
					if (rs_list1 == null || rs_list1.Count <= 0)
					{
						await uf_errorwait("授权操作无效!");
						return;
					}
					rs1 = rs_list1.FirstOrDefault();
					if (ls_password != rs1.GetString("password"))
					{
						await uf_errorwait("授权密码无效!");
						return;
					}

					ls_sql = string.Format("select 1 from receiver_pur where code='{0}' and pur_grade like '%,B2,%'", MySqlConnector.MySqlHelper.EscapeString(ls_receid ?? ""));
					if (!sqlca.Exists(ls_sql))
					{
						await uf_errorwait("授权人员无此权限!");
						return;
					}
					operator_pur = rs1;

				}


				var page1 = new w_receipt_proc(rs_list);
				string ls_barcode = string.Empty;
				// A null result means the dialog was cancelled. clearall YES clears the open
				// sales, and any other record goes to a new sale window.
				var rs = await this.Navigation.ShowDialog(page1, 1000, 600);
				if (rs == null)
				{
					return;
				}
				// Marks this till's sales from the last month as suspend 8, unless a vip_orders
				// row from that period for the same receipt and till has a status other than 100
				// or -1.
				if (rs.GetString("clearall") == "YES")
				{
					//清空未完成
					ls_sql = $@"update sales set suspend=8 where selldate>='{DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd")}' and posid='{SYS.posid}'
							and sales.suspend not in (8,9)
							and not exists(select 1 from vip_orders where vip_orders.busdate>='{DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd")}' and vip_orders.receipt=sales.receipt and vip_orders.posid='{SYS.posid}' and vip_orders.status not in (100,-1));";
					try
					{
						sqlca.ExecuteTransaction(ls_sql);

					}
					catch (Exception ex)
					{

						ErrorLog.save_exception(ex);
						// Logs the error and rethrows it, so the outer catch shows it to the user.
						throw ex;
					}

					// Recounts this till's open sales while holding a lock on sqlca. A numeric
					// count above zero, such as 3, is inserted into the uFinished label; otherwise
					// the label is emptied.
					lock (sqlca)
					{
						ls_sql = string.Format("select count(*) from sales where selldate>=date_add(now(),interval -1 month) and posid='{0}' and suspend not in (8,9)", SYS.posid);
						ls_value = sqlca.GetString(ls_sql);
						if (ApiHelper.IsNumber(ls_value) && (li_row = int.Parse(ls_value)) > 0)
						{
							this.RunningInfo["uFinished"] = "未完成交易" + li_row.ToString() + "笔";
						}
						else
						{
							this.RunningInfo["uFinished"] = "";
						}
					}


				}
				else
				{
					// Hands the authorising operator to the sale window.
					var win = new w_sspos_main(rs);
					win.operator_pur = operator_pur;

					this.Navigation.Push(win);
				}
			}
		}
		catch (Exception ex)
		{
			await this.uf_errorwait(ex);
		}
	}
}
