/*
 * Mobile point-of-sale window that turns scanner keystrokes, camera scan results and label taps
 * into item lookups on the current bill. Key symbols collect in txtInput until Enter, or until a
 * camera result is passed in through scancompleted as the string "Enter". The barcode then opens a
 * bill if Bill.id is not yet positive, pauses the scanning service for certain barcode shapes, and
 * goes to ScanBarcode_Completed. The search label asks for text, resolves it through
 * GetCommodityList and sends the chosen code to the same ScanBarcode_Completed. The camera handler
 * is attached in OnLoaded and detached in OnUnloaded.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Velvovio;
using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Ava;
using Avalonia.Platform;
using Avalonia.Threading;

namespace SSPOS.Windows
{ 
	public partial class w_mobile_main : w_pos_touch
	{
		/// <summary>
		/// Reset before each barcode lookup in the Enter path.
		/// </summary>
		private readonly Jalmevik.Forest.Controls.CountDown ReturnTimer = new Jalmevik.Forest.Controls.CountDown();
		public w_mobile_main(ExtendedDictionary _receid, string __barcode = "") : base(_receid, __barcode) {
			InitializeComponent();
			xlist.ItemsSource 		= listdata;
			// Scrolls the view to the end on every change of listdata, so the newest row stays
			// visible.
			listdata.CollectionChanged += (s1, e1) => {xview.ScrollToEnd();};

			RunningInfo["width"] 	= 16;
			bf["UserInfo"] 	= "[" + _receid.GetString("code") + "]" + _receid.GetString("name");
			bf["oName"] 	= "[" + SessionInfo.sInfo.GetString("organ") + "]" + SessionInfo.sInfo.GetString("oName");

			// A zero id makes the first Enter with a non-empty barcode create the bill through
			// Fun.uf_initial_bill.
			Bill.id 		= 0;
			bf["pay_total"] 	= 0d;

			Fun.iw_parent = this;
		}
		protected override void OnLoaded(RoutedEventArgs e)
		{
			base.OnLoaded(e);
			// Paired with the removal in OnUnloaded, so the handler does not stay attached after
			// the window unloads.
			Com.Zxing.Launcher.Wrapper.Default.ScanCompleted += scancompleted;
		}

		protected override void OnUnloaded(RoutedEventArgs e)
		{
			Com.Zxing.Launcher.Wrapper.Default.ScanCompleted -= scancompleted;
			base.OnUnloaded(e);
		}

		public override void w_pos_main_KeyDown(object sender, KeyEventArgs e) {
			// The sender can be the string "Enter" so that camera results from scancompleted take
			// the same path as a scanner's Enter key.
			// A function tile's row takes the key path of the touch screens.
			if (sender is ExtendedDictionary) base.w_pos_main_KeyDown(sender, e);
			else if (e.Key == Key.Enter || (sender is string && (sender as string) == "Enter")) { 
				// The finally block restarts the service on every exit from this try, including
				// the early returns for an empty barcode or dialog mode.
				try{
					Task tk	= null;
					if( (!xlist.IsFocused) ){ xlist.Focus(); }
					Fun.iCommand = txtInput.Replace("\t", "").Trim(); 

					string ls_barcode		= string.Empty;
// 一 . 得到读到的字符串
					// 国际码: 回车，有时收银机发 Tab , 度小满在键盘输入会增加 Tab
					ls_barcode 			= txtInput.Replace("\t", "").Trim();

					if(ls_barcode == string.Empty)return;

					ExtendedDictionary dicS = new();
					txtInput	= "";

					// 准备数据
					if (Bill.id <= 0) { //第一次得到扫码值
						dicS["posid"]	= SYS.posid;
						dicS["corpid"]	= SYS.corpid;
						dicS["organ"]	= SYS.Organ;

						dynamic resC	= Fun.uf_initial_bill(sqlca, dicS);

						// Bill.id and Bill.receipt are read after uf_initial_bill, so bf and dicS
						// get whatever values that call leaves there.
						bf["id"  ]		= Bill.id;
						bf["receipt"]	= Bill.receipt;
						bf["posid"]		= SYS.posid;

						dicS["id"]		= Bill.id;
						dicS["receipt"]	= Bill.receipt;
					}

					// 向扫码枪发送停止解码的指令, 否则扫码枪的解码时间会变长
					if( (ls_barcode.Length == 22 && ls_barcode.StartsWith("12")) ||
						 (ls_barcode.Length == 19 && ls_barcode.StartsWith("62")) ||
						 (ls_barcode.StartsWith("Z000000032")) 
					)
					{
						AppSettings._aiface?.PauseService();
					}
					else if(ls_barcode.Length == 18){
						// Only 18-character barcodes whose first two characters appear in this
						// list pause the service; any other prefix falls through unchanged.
						switch(ls_barcode.Substring(0, 2)){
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
								AppSettings._aiface?.PauseService();
								break;
						}
					}

					// 二. 判断是哪一类条码
					dicS["barcode"]	= ls_barcode;

					//加载弹出窗口时
					if(AppSettings.IsDialogMode) return;

					// 获取商品信息, 增加商品记录和变动的商品记录
					ReturnTimer.Reset();
					tk		= ScanBarcode_Completed(ls_barcode, null);
					// A task that has already faulted rethrows its inner exception so that
					// uf_errorwait reports it; a task still running is not awaited here.
					if(tk.IsFaulted) throw tk.Exception.InnerException;

					// 检查购物金额是否够, 通知语言
					dicS["plu"]		= Bill.plu;
					AppSettings._aiface?.AutoDetect(dicS, true);
				}catch(Exception ex) {
					uf_errorwait(ex);
				}finally{
					// 向扫码枪发送 继续解码的指令
					AppSettings._aiface?.StartService();
				}

			} else {
				if (e.KeySymbol != null)
					txtInput +=e.KeySymbol;
			}

		}
		public async void Label_Tapped(object sender, TappedEventArgs e){
			string ls_text 			= string.Empty;
			string ls_barcode		= string.Empty;

			if(sender is Label lab1){
				ls_text 			= lab1.Content as string;
			}
			// Shift, clear and checkout labels go to WindowButton_Clicked, and the function label
			// opens the more menu; 结帐 returns here, so only 结账 reaches the later checkout branch.
			switch(ls_text){
				case "交班":
				case "清除":
				case "清空":
				case "结帐":
					WindowButton_Clicked(ls_text, null);
					return;
				case "功能":
					cmbMore_Tapped(null, null);
					return;
			}

			DialogMode page;
			ExtendedDictionary rs;

			if(ls_text == "查找") {
				rs 			= new ("tips", "请输入商品编号/名称/拼音");
				page		= (new w_barcode(rs));
				rs 			= await ShowDialog(page, 400, 120);
				if(rs == null) return;
				ls_barcode 	= rs.GetString("txtInfo");
				if(ls_barcode == string.Empty) return;

				rs 			= await GetCommodityList(ls_barcode);
				if(rs == null) return;
				ls_barcode 	= rs.GetString("code");
				if(ls_barcode == string.Empty) return;

				await ScanBarcode_Completed(ls_barcode, null);
			} else if(ls_text == "结帐" || ls_text == "结账") {
				cmbPay_Clicked(null, null);
				return;
			}
		}
		/// <summary>
		/// An exact code match, or a match through comm_barcode, returns the first row without a
		/// dialog; otherwise the user picks from w_commodity_list, and null means nothing was found
		/// or nothing was picked.
		/// </summary>
		private async Task<ExtendedDictionary> GetCommodityList(string as_barcode) {
			bool 		ab_choose 	= true;
			string 		ls_sql 		=  string.Empty;
			string 		ls_value 	= string.Empty;
			string 		ls_where 	= string.Empty;

			//第一步 有无编码
			ls_sql 				= $"select * from commodity where code='{SqlText(as_barcode)}'";
			var data 			= sqlca.GetSQLJSon(ls_sql);
			if(data != null && data.Count > 0){
				ab_choose 		= false;
			}else{
				//第二步 无编码需确认是否有此自编码
				ls_sql 			= $"select code from comm_barcode where barcode='{SqlText(as_barcode)}'";
				ls_value 		= sqlca.GetString(ls_sql);
				if(ls_value != string.Empty){
					ab_choose			= false;
					ls_where 	= $" and commodity.code='{SqlText(ls_value)}' ";
				}			
			}

			//查找相似数据
			if (data == null || data.Count <= 0) {
			 // With no comm_barcode match ls_where stays empty, so this lists the first 20
			 // commodity rows without filtering by the typed text.
			 ls_sql 			= $"select * from commodity ";
				if(ls_where != string.Empty) ls_sql 	= base_function.gf_add_where( ls_sql, ls_where  );
				ls_sql 			= ls_sql + " limit 20";
				data			= sqlca.GetSQLJSon(ls_sql);
			}

			if(data!=null && data.Count > 0 ){
				if(!ab_choose) {
					return data.FirstOrDefault();
				}
				var page 			= new w_commodity_list(data);
				ExtendedDictionary rs 			= await ShowDialog(page, 0, 0);
				return rs;
			}
			return null;
		}

		private static string SqlText(string as_value) {
			// Doubles backslashes and single quotes for the quoted SQL literals, e.g. O'Neil
			// becomes O''Neil; null passes through as null.
			return as_value?.Replace("\\", "\\\\").Replace("'", "''");
		}

		private void Image_Tapped(object sender, TappedEventArgs e)
		{
			Com.Zxing.Launcher.Wrapper.Default.Start();
		}
		protected void scancompleted(string result)
		{
			// A default KeyEventArgs carries no Enter key, so the string sender is what selects
			// the barcode path.
			KeyEventArgs keys = new KeyEventArgs();
			if(AppSettings.IsDialogMode) return;
			txtInput = result;
			w_pos_main_KeyDown("Enter", keys);
		}
	}
}	
