/*
 * Touch-screen sales window, built on the shared POS main window, that keeps keyboard focus on a
 * barcode entry box and processes a scanned code each time Enter is pressed. On Enter it trims the
 * text, opens a new bill when no bill id is set, and pauses the _aiface service for certain code
 * shapes. It then passes the code to ScanBarcode_Completed and sends the barcode and the bill's
 * plu to AutoDetect. The finally block restarts the service and clears the box after every Enter,
 * including early returns.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;


using Jalmevik;
using Jalmevik.Forest;
using Jalmevik.Forest.base_component;
using Jalmevik.Forest.Controls;


namespace SSPOS.Windows;

public partial class w_touch_main_yb : w_pos_main
{
    private readonly CountDown ReturnTimer = new();

    public w_touch_main_yb(ExtendedDictionary _receid,
    string __barcode = ""
    ) : base(_receid, __barcode)
    {
        InitializeComponent(true);

        // Enforces a minimum "width" of 20: a stored 12 becomes 20, and a missing key is added as
        // 20.
        if (!RunningInfo.ContainsKey("width") || RunningInfo.GetInt32("width") < 20)
        {
            RunningInfo["width"] = 20;
        }


        xlist.ItemsSource = listdata;
        // Every change to listdata scrolls the view to the end, so the newest line stays visible.
        listdata.CollectionChanged += (s1, e1) => xview.ScrollToEnd();

        // Setting the id to 0 makes the first non-empty scan open a new bill.
        Bill.id = 0;
        bf["pay_total"] = 0.0;

        Fun.iw_parent = this;
        DataContext = this;

        // Focus is pulled back whenever the box loses it, so scanner input always lands there.
        EntryBarcode.LostFocus += EntryBarcode_LostFocus;
    }


    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);

        await Task.Delay(300);

        EntryBarcode.Focus();
    }

    private void EntryBarcode_LostFocus(object sender, RoutedEventArgs e)
    {
        EntryBarcode.Focus();
    }

    public override void w_pos_main_KeyDown(object sender, Avalonia.Input.KeyEventArgs e)
    {
        Task vtask = null;
        if (e.Key != Avalonia.Input.Key.Enter)
        {
            return;
        }

        try
        {
            string s = this.EntryBarcode.Text.Trim();
            Fun.iCommand = s;
            // An empty entry returns here, but the finally block still restarts the service and
            // clears the box.
            if(s == string.Empty) return;
            // 商品条码


            ExtendedDictionary cdl = new();


            txtInput = "";
            // Runs only while no bill exists; afterwards bf and cdl carry the new id and receipt.
            if (Bill.id <= 0)
            {
                cdl["posid"] = SYS.posid;
                cdl["corpid"] = SYS.corpid;
                cdl["organ"] = SYS.Organ;

                var X = Fun.uf_initial_bill(sqlca, cdl);
                bf["id"] = Bill.id;
                bf["receipt"] = Bill.receipt;
                bf["posid"] = SYS.posid;

                cdl["id"] = Bill.id;
                cdl["receipt"] = Bill.receipt;
            }

            //赋码
            if ((s.Length == 22 && s.StartsWith("12")) || (s.Length == 19 && s.StartsWith("62")) || s.StartsWith("Z000000032"))
            {
                // Pauses for 22-character codes starting "12", 19-character codes starting "62",
                // or any code starting "Z000000032".
                AppSettings._aiface?.PauseService();
            }
            else if (s.Length == 18)
            {
                // An 18-character code pauses the service only if its first two characters are
                // listed here: "91…" pauses, "30…" does not.
                switch (s.Substring(0, 2))
                {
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
                    default:
                        break;
                }

            }

            cdl["barcode"] = s;
            // In dialog mode the scan is dropped, though the box is still cleared by the finally
            // block.
            if (Jalmevik.AppSettings.IsDialogMode)
            {
                return;
            }
            ReturnTimer.Reset();
            vtask = ScanBarcode_Completed(s, null);

            // Rethrows only if the task has already faulted by the time it returns; the catch
            // block passes that error to uf_errorwait.
            if (vtask.IsFaulted) throw vtask.Exception!.InnerException!;


            cdl["plu"] = Bill.plu;
            AppSettings._aiface?.AutoDetect(cdl,true);
            return;
        }
        catch (Exception ex)
        {
            uf_errorwait(ex, false);
        }
        finally
        {
            AppSettings._aiface?.StartService();
            this.EntryBarcode.Text = "";
        }
    }

    public void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
    }
}
