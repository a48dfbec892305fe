/*
 * Base window with a receipt-history action for reprinting a recent sale, plus two alert helpers.
 * The double-tap handler queries the last month of finished receipts for this till and lets the
 * user pick one. It then checks the printer, asks for authentication, verifies the reprint
 * permission and calls the shared reprint routine. Fun and SYS pass through to AppSettings.Fun, so
 * every window reads and writes the same shared object and profile.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Input;

using System;
using System.Collections.Generic;
using SSPOS;
using Jalmevik.Forest.Maxpos.DeviceInterface;
using Jalmevik.Database;

using Velvovio;

namespace Jalmevik.Forest.base_component
{
    /// <summary>
    /// ContentPage component
    /// 继承类 ContentPage，系统中所有窗口继承这个类，包括标准功能菜单窗口（w_face_keys.axaml.cs）
    /// 扩张新功能时，继承这个类
    /// </summary>
    public class ContentPage : BaseWindow
    {
        /// <summary>
        /// The setter replaces the application-wide object, not a per-window copy.
        /// </summary>
        Maxpos.key_function Fun { get { return AppSettings.Fun; } set { AppSettings.Fun = value; } }
        Maxpos .sys_profile SYS { get { return Fun.SYS; } set { Fun.SYS = value; } }

        /// <summary>
        /// 小票查询
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public virtual async void cmbPrinelix_DoubleTapped(object sender, Avalonia.Input.TappedEventArgs e)
        {

            String ls_sql,ls_text;
            IForestConnection sqlca = AppSettings.sqlca;
            try
            {
                // Returns one row per receipt from the backup tables from the last month for this
                // posid with suspend 9. Only sale, return and correction lines are counted; amount
                // and sum_sell are summed, item codes counted, and the newest receipt comes first
                // by highest id. Backslashes and single quotes in posid are doubled before it goes
                // into the literal.
                ls_sql = string.Format(@"select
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
				from sales_bak sales inner join salesitems_bak salesitems on salesitems.id=sales.id and salesitems.type in ('单品销售','退货','更正')
				where 
					sales.selldate>=date_add(now(),interval -1 month) 
					and sales.posid='{0}' 
					and sales.suspend in (9)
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
				order by max(sales.id) desc
				", SYS.posid?.Replace("\\", "\\\\").Replace("'", "''"));
                List<g.xdic> rs = sqlca.GetSQLJSon(ls_sql);
                // With no matching receipts nothing is shown and the handler simply ends.
                if (rs != null && rs.Count > 0)
                {
                    w_receipt_choose page = new w_receipt_choose(rs);
                    string ls_barcode = string.Empty;
                    page.ResetMode = false;
                    // Null means the chooser closed without a selection.
                    g.xdic code1 = await page.ShowDialog(this);
                    if (code1 != null)
                    {

                        //1. 校验打印机是正常状态
                        if (Fun.n_printer == null)
                        {
                            // A null printer object is treated as still initialising; the user is
                            // told to wait and no reprint happens.
                            uf_errorwait("打印机初始化中,请稍候", false);
                            return;
                        }

                        // The chosen receipt is stored before code1 is reused for the
                        // authentication result, so ParmInfo keeps the selected row for the later
                        // reprint steps.
                        Fun.ParmInfo = code1;

                        //3.权限认证
                        string ls_receid = string.Empty;
                        string ls_password = string.Empty;
                        w_authen page2 = new w_authen(null);
                        code1 = await page2.ShowDialog(this, 800, 450);
                        if (code1 == null)
                            return;

                        //4.校验是否有重打小票权限
                        if (!AppSettings.Fun.uf_checkpur(AppSettings.sqlca as SQLDbConnection,code1, "B2"))
                        {
                            // Reached when uf_checkpur rejects the authentication result for code
                            // "B2"; nothing is printed.
                            uf_errorwait("权限校验失败!", false);
                            return;
                        }
                        //6. 重打收银小票
                        await Fun.ue_key_reprint();
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // Because the handler is async void, catching here keeps failures from the query
                // and awaited dialogs inside the window instead of letting them escape the event.
                uf_errorwait(ex, false);
            }
        }

        //异常提示
        public virtual async void uf_errorwait(Exception ex, bool aHide = false)
        {
            // Wraps the exception's Message under the "error_message" key for the alert dialog;
            // the dialog result is not used.
            g.xdic rs = new g.xdic();
            rs["error_message"] = ex.Message;
            DialogMode page = new w_display_alert(rs);
            var dlg = await page.ShowDialog(this);
        }
        /// <summary>
        /// Same as the exception overload, but shows caller-supplied text.
        /// </summary>
        public virtual async void uf_errorwait(String as_msg, bool aHide = false)
        {
            g.xdic rs = new g.xdic();
            rs["error_message"] = as_msg;
            DialogMode page = new w_display_alert(rs);
            var dlg = await page.ShowDialog(this);
        }
    }
}
