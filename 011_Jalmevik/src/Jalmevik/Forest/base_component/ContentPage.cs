/*
 * A base page that holds shared helpers and the reprint-a-recent-receipt flow. A click or
 * double-tap handler guards against re-entry and then calls cmbPrinelix_Clickx. That method
 * queries last month's sales for this POS and shows a chooser dialog. It then checks that the
 * printer exists, gets operator rights (from a preset operator_pur or an authentication dialog),
 * checks the "B2" permission and calls ue_key_reprint. Settings are read and written through
 * AppSettings, so every page shares them.
 */
using MySqlConnector;

using Avalonia.Controls;
using Jalmevik.Forest.base_component;
using System.Collections.Generic;
using g;
using System;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Threading.Tasks;
using Velvovio.Uni.Devices;
using Jalmevik.Ava;
using SSPOS;
using Avalonia.Layout;
using Avalonia.Media;


namespace Jalmevik.Forest.base_component
{
    public class ContentPage : IIIView
    {
        /// <summary>
        /// Set only while the double-tap handler runs, so extra taps are dropped until the current
        /// reprint finishes.
        /// </summary>
        public bool IsWorking = false;

        /// <summary>
        /// If set before a reprint, it is used in place of the authentication dialog; the finally
        /// block clears it, so it applies to one run only.
        /// </summary>
        public g.xdic operator_pur = null;
         
        private Dictionary<string, Func<object, object>> __sFunc = null;

        /// <summary>
        /// Passes straight through to AppSettings.Fun, so any change here is seen by every page
        /// that uses it.
        /// </summary>
        private Maxpos.key_function Fun
        {
            get
            {
                return AppSettings.Fun;
            }
            set
            {
                AppSettings.Fun = value;

            }
        }
        /// <summary>
        /// Reads and writes SYS on the shared Fun object; it assumes Fun is not null.
        /// </summary>
        private Maxpos.sys_profile SYS
        {
            get
            {
                return Fun.SYS;
            }
            set
            {
                Fun.SYS = value;
            }
        }


        public virtual async void cmbPrinelix_DoubleTapped(object sender, TappedEventArgs e)
        {
            if (IsWorking) return;
            try
            {
                IsWorking = true;
                await cmbPrinelix_Clickx(sender, e);
            }
            finally
            {
                IsWorking = false;
            }
        }
        /// <summary>
        /// Disables the clicked button for the whole await and re-enables it in finally, even when
        /// the run throws.
        /// </summary>
        public virtual async void cmbPrinelix_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                (sender as Button).IsEnabled = false;
                await cmbPrinelix_Clickx(sender, e);
            }
            finally
            {
                (sender as Button).IsEnabled = true;

            }
        }
        public virtual async Task cmbPrinelix_Clickx(object sender, RoutedEventArgs e)
        {
            string ls_sql=string.Empty,ls_text=string.Empty;
            IForestConnection sqlca = AppSettings.sqlca;
            // Returns at once while __Locker is set. This check sits before the try, so the
            // finally that clears __Locker does not run on this path.
            if (__Locker != null) return;

            try
            {
                xdic rs = null;

                // Joins the backup sales and item tables, keeping only the three listed item
                // types, the past month, this POS and suspend 9. It groups by receipt header,
                // summing amount and sum_sell and counting codes. It returns the 50 groups with
                // the highest sales.id, newest first. The posid is escaped before it is formatted
                // into the SQL.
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
                order by max(sales.id) desc limit 50
                ", MySqlHelper.EscapeString(Convert.ToString(SYS.posid) ?? string.Empty));

                List<xdic> list = sqlca.GetSQLJSon(ls_sql);
                // A null or empty result shows nothing, and the method just ends.
                if (list!=null && list.Count > 0)
                {
                    w_receipt_choose page = new w_receipt_choose(list);
                    string ls_barcode=string.Empty;
                    page.ResetMode = false;

                    rs = await Navigation.ShowDialog(page, 800, 500);

                    // A null result means the chooser closed without a selection.
                    if (rs==null) goto lb_return;
                   
                    if (Fun.n_printer==null)
                    {
                        await uf_errorwait("打印机初始化中,请稍候",false);
                        goto lb_return;
                    }
                    // The chosen row goes into the shared Fun.ParmInfo before the rights check, so
                    // it stays set even if authentication fails.
                    Fun.ParmInfo = rs;
                    string ls_receid = string.Empty, ls_password = string.Empty;
                    
                    if (operator_pur == null)
                    {
                        
                        w_authen page1 = new w_authen(null);
                        rs = await Navigation.ShowDialog(page1, 800,520);
                    } else
                    {
                        rs = operator_pur;
                    }

                    if (rs == null) goto lb_return;

                    //权限密码校验
                    if (!Fun.uf_checkpur(sqlca as SQLDbConnection, rs, "B2"))
                    {
                        await uf_errorwait("权限校验失败!");
                        goto lb_return;
                    }
                    await Fun.ue_key_reprint();


                    
                }
            }
            catch (Exception ex)
            {
                // Any exception from the query, the dialogs or the reprint is shown in an alert
                // instead of being passed up.
                await uf_errorwait(ex, false);
                
            }
            finally
            {
                operator_pur = null;
                __Locker = null;
            }
        // Every goto lands here from inside the try, so the finally block still clears
        // operator_pur and __Locker first.
        lb_return:
            ;
        }

        public Dictionary<string, Func<object, object>> sFunc
        { get { return __sFunc; } set { __sFunc = value; } }

        /// <summary>
        /// Holds the values given to the constructor; pages bind or read from it.
        /// </summary>
        public g.xobsdic bf { get; } = new g.xobsdic();

        private TextBox __CurrentEntry = null;

        public xobsdic RunningInfo => AppSettings.RunningInfo;
        public TextBox CurrentEntry { get { return __CurrentEntry; } set { __CurrentEntry = value; } }
        /// <summary>
        /// Defaults to true; the reprint flow sets it to false on the chooser page before showing
        /// it.
        /// </summary>
        public bool ResetMode = true;
        public string txtInput = string.Empty;
        public ContentPage() : base()
        {

        }
        public ContentPage(xdic rs) : base()
        {
            // Copies each pair from rs into bf; a null rs leaves bf empty.
            foreach (KeyValuePair<string, object> pair in rs ?? new xdic()) bf[pair.Key] = pair.Value;
        }
        /// <summary>
        /// Does not store the list; subclasses that take a list must handle it themselves.
        /// </summary>
        public ContentPage(List<xdic> list) : base() { }

        

        /// <summary>
        /// Puts the exception message under "error_message" and waits for the alert to close; the
        /// dialog result is thrown away.
        /// </summary>
        public async virtual Task uf_errorwait(Exception ex, bool aHide=false)
        {
            xdic rs = new xdic();
            rs["error_message"] = ex.Message;
            DialogMode page = new w_display_alert(rs);
            xdic x = await Navigation.ShowDialog(page,0,0);
            
        }
        public async virtual Task uf_errorwait(string as_msg, bool aHide = false)
        {
            xdic rs = new xdic();
            rs["error_message"] = as_msg;
            DialogMode page = new w_display_alert(rs);
            xdic x = await Navigation.ShowDialog(page,0,0);
        }

        
        /// <summary>
        /// Shows the message in a confirm dialog and returns whatever that dialog yields, which may
        /// be null.
        /// </summary>
        public async virtual Task<xdic> uf_confirm(string as_msg, bool aHide = false)
        {
            xdic rs = new xdic();
            rs["error_message"] = as_msg;
            DialogMode page = new w_confirm(rs);
            xdic x = await Navigation.ShowDialog(page,0,0);
            return x;
        }


        public object __Locker = null;
        
        public virtual void cmbEnter_Clicked(object sender, RoutedEventArgs e)
        {

        }
        public virtual void cmbCancel_Clicked(object sender, RoutedEventArgs e)
        {

        }

    }
}
