/*
 * Locks the screen as a dialog: a tap on the label or any key press runs one unlock check. When a
 * receiver code is set, the entered password must match that receiver's stored row before the
 * dialog closes.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Jalmevik.Forest.Maxpos;

using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Media.Imaging;


namespace Jalmevik.Forest;

public partial class w_screen_lock : DialogMode
{
    SQLDbConnection sqlca => AppSettings.sqlca as SQLDbConnection;
    public Maxpos.sys_profile SYS => AppSettings.Fun.SYS;
    public w_screen_lock(ExtendedDictionary rs) : base(rs)
    {
        this.InitializeComponent();
    }

    public void Label_Tapped(object sender, TappedEventArgs e)
    {
        Label_Tapped1(sender,e);
    }

    public async Task Label_Tapped1(object sender, TappedEventArgs e)
    {
        string ls_sql = string.Empty;

        // 员工密码
        if(this.SYS.receid!= string.Empty)
        {
            var page = new SSPOS.w_authen(null);

            // A cancelled authentication dialog returns null and leaves the screen locked.
            var rs1 = (await this.Navigation.ShowDialog(page, 800, 520)); if (rs1 == null) return;

            // Doubling backslashes and single quotes keeps the code inside the SQL literal, e.g.
            // O'Neil becomes O''Neil.
            string ls_receid = (this.SYS.receid ?? string.Empty).Replace("\\", "\\\\").Replace("'", "''");

            ls_sql = string.Format("select * from receiver where code='{0}'", ls_receid);

            var rs = this.sqlca.GetSQLJSon(ls_sql).FirstOrDefault(); if (rs == null) return;

            if (rs.GetString("password") != rs1.GetString("password")) return;
        }

        try
        {
            this.Close(null);
        }
        catch (Exception e1)
        {
            ErrorLog.save_exception(e1);
        }
    }

    /// <summary>
    /// Every key, whatever it is, starts the same unlock check.
    /// </summary>
    protected override async void OnKeyDown(KeyEventArgs e)
    {
        string ls_sql = string.Empty;

        await this.Label_Tapped1(null,null);
    }

}
