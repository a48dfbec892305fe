/*
 * Shows a bill's detail rows and, on confirmation, submits the bill through the
 * up_exchange_process stored procedure. The constructor binds the detail list to xlist and keeps
 * the bill header dictionary bf. RightMenuClicked dispatches on the clicked caption, builds an
 * escaped CALL statement, reports failure through uf_errorwait, and on success closes returning
 * bf; cancelling returns null.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using MySqlConnector;

namespace SSPOS;

public partial class w_bill_detailmx : w_basic_bill
{
    private List<ExtendedDictionary> list = null;

    private ObservableFieldDictionary bf { get; set; } = new ObservableFieldDictionary();

    public w_bill_detailmx(ObservableFieldDictionary __bf, List<ExtendedDictionary> __detail)
    {
        InitializeComponent();

        list = __detail;
        bf = __bf;
        xlist.ItemsSource = __detail;
    }

    private void CancelButton_Tapped(object sender, TappedEventArgs e)
    {
        Close(null);
    }

    /// <summary>
    /// Null becomes an empty string before escaping, so every value is quoted safely into the
    /// literal.
    /// </summary>
    private static string EscapeSqlValue(object value)
    {
        return MySqlHelper.EscapeString(Convert.ToString(value) ?? string.Empty);
    }

    public async void RightMenuClicked(object sender, RoutedEventArgs e)
    {
        string ls_text = string.Empty;
        string ls_sql = string.Empty;
        string ls_provider = string.Empty;
        string ls_billid = string.Empty;
        string ls_proc = string.Empty;

        // Non-string content yields null, matching no case, so the click does nothing.
        if (sender is Button button)
        {
            ls_text = button.Content as string;
        }
        else if (sender is MenuItem item)
        {
            ls_text = item.Header as string;
        }

        switch (ls_text)
        {
            case "确认提交":
                ls_billid = ((ExtendedDictionary)bf).GetString("id");
                // With no bill id there is nothing to submit, so the handler returns silently.
                if (ls_billid == string.Empty) return;

                ls_proc = "up_exchange_process";
                ls_sql = string.Format("call up_exchange_process('{0}','{1}','{2}')", EscapeSqlValue(bf["corpid"]), EscapeSqlValue(ls_billid), EscapeSqlValue(bf["operator"]));
                // A negative result means failure; the error is shown and the window stays open.
                if (sqlca.ExecuteSQL(ls_sql) < 0)
                {
                    await uf_errorwait(sqlca.ErrorMessage, false);
                    return;
                }

                await uf_errorwait("单据提交成功!", false);
                // Clearing these before closing means the returned dictionary no longer carries
                // this bill's id and client.
                bf["id"] = "";
                bf["client"] = "";
                Close((ExtendedDictionary)bf);
                break;

            case "取消":
                Close(null);
                break;
        }
    }
}
