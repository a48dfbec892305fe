/*
 * Welcome screen that buffers typed keys and opens the main sales window on Enter or a start tap.
 * Double-tapping the unfinished-orders control lists this terminal's open sales from the last
 * month; the first time, a supervisor must give a code and password, as JSON, base64 JSON or an
 * A-separated string, and hold the required grade. The chosen receipt then reopens in the main
 * window, or a clear-all closes the open sales and refreshes the running count.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Touch.Logins;
using System.Linq;
using g;
using System;
using g.Bussiness;
using Jalmevik;

namespace SSPOS
{
    public partial class WelcomePage : LoginPage
    {

        /// <summary>
        /// Reads and writes the shared AppSettings slot, so every page sees the same dialog.
        /// </summary>
        public IIIDialog DialogPage
        {
            get { return AppSettings.DialogPage; }
            set { AppSettings.DialogPage = value; }
        }


        public string txtInput = string.Empty;
        /// <summary>
        /// Null until a supervisor passes every check; after that it is reused, so later
        /// double-taps on this page skip authentication.
        /// </summary>
        private g.xdic operator_pur = null;
        public object IsWorkRunning = new object();
        public WelcomePage()
        {
            // Fun is wired to this page's connection and profile before the UI is built; a missing
            // AppSettings.SYS falls back to a fresh profile.
            Fun = new Jalmevik.Forest.Maxpos.key_function();
            Fun.sqlca = this.sqlca as Jalmevik.Forest.SQLDbConnection;
            Fun.SYS = AppSettings.SYS ?? new Jalmevik.Forest.Maxpos.sys_profile();

            InitializeComponent(true);

            // The handler is attached only when the title bar actually contains that label.
            if (this.titleBar.FindControl<Label>("label_prinelix") is { } _resultlbl)
                _resultlbl.DoubleTapped += this.cmbPrinelix_DoubleTapped;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            var key = "";
            // In dialog mode every key goes to the shared dialog and nothing is buffered.
            if (AppSettings.IsDialogMode)
            {
                DialogPage.OnKeyDown(e);
            }
            else if (e.Key == Key.Enter)
            {
                // The buffered text is handed to the main window and the buffer is cleared.
                key = txtInput;
                txtInput = "";
                Hide();
                var win = new Windows.w_sspos_main(null, key);
                win.Show();
                this.Close();
            }
            else if (e.KeySymbol != null)
            {
                txtInput += e.KeySymbol;
            }
        }

        private void cmbStart_Clicked(object sender, TappedEventArgs e)
        {
            Hide();
            // Both window arguments are null, so the main window opens with no receipt and no key
            // input.
            var win = new Windows.w_sspos_main(null, null);
            win.Show();
            this.Close();
        }

        public async virtual void cmbSetting_Clicked(object sender, TappedEventArgs e)
        {
            // Both sender and event args are passed as null.
            await this.TapGestureRecognizer_SettingTapped(null, null);
        }

        private async void uFinished_DoubleTapped(object? sender, TappedEventArgs e)
        {
            string ls_sql = string.Empty;
            string ls_text = string.Empty;
            string ls_value = string.Empty;
            string ls_txtinfo = string.Empty;
            string ls_code = string.Empty;
            int li_index = 0;
            int li_row = 0;

            try
            {
                //查询所有最近1个月未完成的订单
                ls_sql = $"""
				select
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
				where 
					sales.selldate>=date_add(now(),interval -1 month) 
					and sales.posid='{SYS.posid}' 
					and sales.suspend not in (8,9)
				group by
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
					sales.vip_handset
				having sum(salesitems.amount)<>0
				order by max(sales.id) desc
				""";

                // Rows are open sales for this posid from the last month whose suspend is not 8 or
                // 9 and whose item amounts do not sum to zero, newest first.
                var sales = this.sqlca.GetSQLJSon(ls_sql);
                //有未完成订单弹窗查看主管输入才放行去查看
                if (sales != null && sales.Count > 0)
                {
                    //首次需要输入主管授权码，且有权限
                    if (operator_pur == null)
                    {
                        string ls_receid = string.Empty;
                        string ls_password = string.Empty;

                        var auth = new w_authen(null);
                        var rs = await auth.ShowDialog(this);
                        // A cancelled authorization dialog ends the handler silently.
                        if (rs == null) return;
                        // Uses txtInfo when OperatorInfo is absent, otherwise OperatorInfo.
                        ls_txtinfo = rs["OperatorInfo"] == null ? rs.GetString("txtInfo") : rs.GetString("OperatorInfo");
                        // ls_text is still empty at this point, so any non-empty code replaces the
                        // text chosen above.
                        if (string.IsNullOrEmpty(ls_text) && rs.GetString("code") != "")
                            ls_txtinfo = rs.GetString("code");

                        //判断是否json字符串
                        if (ls_txtinfo.StartsWith("{") && ls_txtinfo.EndsWith("}"))
                        {
                            var obj = xjson.to_object(ls_txtinfo) as g.xdic;
                            // Accepts either the long keys receid/password or the short keys r/p.
                            rs["code"] = obj["receid"] ?? obj["r"];
                            rs["password"] = obj["password"] ?? obj["p"];
                        }
                        //判断是否base64
                        else if (ls_txtinfo.StartsWith("base64"))
                        {
                            // Drops the six-character "base64" prefix; a decode failure is
                            // reported and the handler stops.
                            ls_text = ls_txtinfo.Substring(6);             //把base64解码为json字符串
                            try
                            {
                                ls_text = xapi.base64_decode(ls_text);
                            }
                            catch (Exception abc)
                            {
                                this.uf_errorwait(abc, false);
                                return;
                            }

                            var obj = xjson.to_object(ls_text) as g.xdic;
                            rs["code"] = obj["receid"] ?? obj["r"];
                            rs["password"] = obj["password"] ?? obj["p"];
                        }
                        //判断是否加入a分割的代码和密码
                        else if (ls_txtinfo.IndexOf("A") > 0)
                        {
                            li_index = ls_txtinfo.IndexOf("A");
                            ls_code = ls_txtinfo.Substring(0, li_index);
                            ls_password = ls_txtinfo.Substring(li_index + 1);

                            rs["code"] = ls_code;
                            rs["password"] = ls_password;
                        }

                        ls_receid = rs.GetString("code");
                        ls_password = rs.GetString("password");
                        // Backslashes and single quotes are doubled because the code is pasted
                        // into SQL string literals below.
                        var ls_receid_sql = (ls_receid ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");

                        ls_sql = $"select * from receiver where code='{ls_receid_sql}'";
                        var rs2 = this.sqlca.GetSQLJSon(ls_sql);
                        if (rs2 == null || rs2.Count <= 0)
                        {
                            this.uf_errorwait("授权操作无效!");
                            return;
                        }
                        //授权码正确
                        rs = rs2.FirstOrDefault();
                        //主管密码不正确
                        if (ls_password != rs.GetString("password"))
                        {
                            this.uf_errorwait("授权密码无效!");
                            return;
                        }
                        //验证主管的操作权限
                        ls_sql = $"select 1 from receiver_pur where code='{ls_receid_sql}' and pur_grade like '%,B2,%'";
                        if (!this.sqlca.Exists(ls_sql))
                        {
                            this.uf_errorwait("授权人员无此权限!");
                            return;
                        }

                        // Cached only after code, password and grade all pass.
                        operator_pur = rs;
                    }


                    //直接显示未完成订单，主管权限查看明细和清除未完成
                    //多主管会不会影响收银员操作关闭收银画面
                    var win = new w_receipt_proc(sales);
                    var barcode = string.Empty;
                    var rs1 = await win.ShowDialog(this);
                    // Closing the receipt dialog without a result does nothing further.
                    if (rs1 == null) return;
                    //支持单个清除和批量清除暂不全部提供，此处判断是否选择了-清除-按钮
                    if (rs1.GetString("clearall") == "YES")
                    {
                        // Marks all open sales from the last month for this posid as suspend 8,
                        // except those whose receipt has a vip_orders row in the same period.
                        var sqlc = $"""
							update sales set suspend=8 where selldate>='{DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd")}' and posid='{SYS.posid}'
							and sales.suspend not in (8,9)
							and not exists(select 1 from vip_orders where vip_orders.busdate>='{DateTime.Today.AddMonths(-1).ToString("yyyy-MM-dd")}' and vip_orders.receipt=sales.receipt and vip_orders.posid='{SYS.posid}');
							""";

                        sqlca.ExecuteTransaction(sqlc);
                        lock (sqlca)
                        {
                            // Recount uses the main query's posid and suspend filter without the
                            // amount check.
                            ls_sql = $"select count(*) from sales where selldate>=date_add(now(),interval -1 month) and posid='{SYS.posid}' and suspend not in (8,9)";
                            ls_value = this.sqlca.GetString(ls_sql);
                            // A count like "3" shows 未完成交易3笔; zero or a non-numeric result clears
                            // the banner.
                            if (xapi.IsNumber(ls_value) && (li_row = int.Parse(ls_value)) > 0)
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
                        Hide();
                        // The selected receipt row opens in the main window with the cached
                        // supervisor attached.
                        var winmain = new Windows.w_sspos_main(rs1, null);
                        winmain.operator_pur = operator_pur;
                        winmain.Show();
                        this.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including database errors, is reported through uf_errorwait instead
                // of propagating.
                this.uf_errorwait(ex);
            }
        }
    }
}
