/*
 * Provides on-screen keyboard and dialog bases for the Avalonia UI. KeyBoardBaseView edits the
 * TextBox in CurrentEntry according to the pressed button's text and then raises KeyPressed.
 * DialogMode, once loaded, binds its txtInput box to a keymap keyboard, listens to that keyboard
 * and to the barcode scanner, and closes with bf on 确定 or with null on 取消. DialogMode also shows
 * error and confirm dialogs and copies rows into listdata, while LoginCorePage leaves the
 * navigation stack on cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using g;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Jalmevik.Ava;
using Jalmevik.Forest;
using Jalmevik.Forest.Controls;

namespace Jalmevik.Forest
{
    public class KeyBoardBaseView : UserControl
    {
        public event Action<object, string> KeyPressed;

        public TextBox CurrentEntry = null;
        public bool iTextTapped = false;

        /// <summary>
        /// The button's Content must be a string to act as a key. Non-string content yields a null
        /// key, which removes any selected text and otherwise leaves the text as it is.
        /// </summary>
        public virtual void Button_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            string t = string.Empty;

            Button control = sender as Button;
            if (control != null)
            {
                string s = control.Content as string;

                iTextTapped = false; 
                if (CurrentEntry != null)
                {
                    // Mode and confirm keys only return focus to the box; 现金, 清空 and 总计 leave the
                    // text untouched here and reach listeners only through KeyPressed.
                    switch (s)
                    {
                        case "数字":
                        case "确定":
                        case "ABC":
                            CurrentEntry.Focus();
                            break;
                        case "删除":
                        case "退格":
                            t = CurrentEntry.Text ?? "";
                            // Backspace drops the last character regardless of caret or selection;
                            // empty or null text ends up empty.
                            CurrentEntry.Text = t == string.Empty ? "" : t.Substring(0, t.Length - 1);
                            CurrentEntry.Focus();
                            break;
                        case "现金":
                        case "清空":
                        case "总计":
                            break;

                        case "1":
                        case "2":
                        case "3":
                        case "4":
                        case "5":
                        case "6":
                        case "7":
                        case "8":
                        case "9":
                        case "0":
                        case "00":
                        case ".":
                        // Digits and every unlisted label fall through to insertion.
                        default:
                            // A selection is replaced in place with the key.
                            if (CurrentEntry.SelectedText != string.Empty)
                            {
                                // Selection ends can be reversed, so the start is the smaller end
                                // and the length is their distance: start 5, end 2 and key 7
                                // replace three characters from index 2 and leave the caret at 3.
                                int a = Math.Min(CurrentEntry.SelectionStart, CurrentEntry.SelectionEnd);
                                int n = Math.Abs(CurrentEntry.SelectionEnd - CurrentEntry.SelectionStart);
                                CurrentEntry.Text = CurrentEntry.Text.Remove(a, n).Insert(a, s ?? "");
                                CurrentEntry.Focus();
                                CurrentEntry.SelectionStart = a + (s ?? "").Length;
                                CurrentEntry.SelectionEnd = a + (s ?? "").Length;
                            }
                            else
                            {
                                // Without a selection, the key is appended and the caret is moved
                                // to the end.
                                CurrentEntry.Text += s;
                                CurrentEntry.Focus();
                                CurrentEntry.SelectionStart = CurrentEntry.Text.Length;
                                CurrentEntry.SelectionEnd = CurrentEntry.Text.Length;
                            }
                            break;
                    }
                }
                // Raised for every Button press after any edit, even when no box is bound.
                KeyPressed?.Invoke(this, s);
            }
        }
    }

}

namespace Jalmevik.Forest
{
    public class DialogMode : IIIDialog
    {
        public Dictionary<string, Func<object, object>> sFunc { get=>__sFunc; set=>__sFunc = value; }
        private Dictionary<string, Func<object, object>> __sFunc = null;

        public SSPOS.TitleBar titlebar = null;

        public bool ResetMode = true;

        protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            base.OnLoaded(e);
            Task.Delay(100);
            {
                // The keyboard is wired only when a txtInput box exists. CurrentEntry is set
                // before kkk is found, so the keymap's entry is assigned again once kkk is known.
                TextBox txtKeyboard = this.FindControl<TextBox>("txtInput");
                if (txtKeyboard != null)
                {
                    this.CurrentEntry = txtKeyboard;
                    txtKeyboard.Focus();
                    this.kkk = this.FindControl<KeyBoardBaseView>("keymap");
                    if (this.kkk != null)
                    {
                        this.kkk.KeyPressed += this.OperationKeyPress;
                        this.kkk.CurrentEntry = this.CurrentEntry;
                    }
                }
            }

            try
            {
                // Scanner results reach scancompleted while the dialog is loaded; failures when
                // subscribing or unsubscribing are ignored.
                Com.Zxing.Launcher.Wrapper.Default.ScanCompleted += scancompleted;
            }
            catch { }
        }

        /// <summary>
        /// Empty by default; dialogs that take scanned codes override it.
        /// </summary>
        protected virtual void scancompleted(string result)
        {

        }
        protected override void OnUnloaded(RoutedEventArgs e)
        {

            try
            {
                Com.Zxing.Launcher.Wrapper.Default.ScanCompleted -= scancompleted;
            }
            catch
            {
            }
            base.OnUnloaded(e);
        }

        /// <summary>
        /// 确定 returns the bf map as the dialog result and 取消 returns null; other keys do nothing
        /// here.
        /// </summary>
        public virtual void OperationKeyPress(object sender, string s)
        {
            if (s == "取消")
                this.Close(null);
            else if (s == "确定")
                this.Close(bf);
        }

        public string txtInput { get; set; } = string.Empty;
        public xobsdic bf { get; } = new xobsdic();
        private TextBox __CurrentEntry = null;

        /// <summary>
        /// Setting the entry also rebinds the keyboard, so switching boxes keeps typed keys going
        /// to the current one.
        /// </summary>
        public TextBox CurrentEntry { get=>__CurrentEntry; 
            set {
                __CurrentEntry = value;
                if (kkk != null)
                {
                    kkk.CurrentEntry = __CurrentEntry;
                }
            }
        }

        public KeyBoardBaseView kkk = null;
        public string iw_parent = string.Empty;

        public System.Collections.ObjectModel.ObservableCollection<xobsdic> listdata { get; } = new System.Collections.ObjectModel.ObservableCollection<xobsdic>();

        public xobsdic RunningInfo => AppSettings.RunningInfo;


        public DialogMode()
        {

        }
        /// <summary>
        /// Seeds bf with the entries of rs; a null map leaves bf empty.
        /// </summary>
        public DialogMode(xdic rs)
        {
            foreach (var o in rs ?? new xdic())
            {
                this.bf[o.Key] = o.Value;
            }
        }

        public DialogMode(List<xdic> list)
        {

        }
        /// <summary>
        /// Passes the exception to xerr.save_exception twice, once as the object and once as
        /// message plus stack trace. It then shows the error in an alert dialog and refocuses this
        /// dialog after the alert closes.
        /// </summary>
        public virtual async Task uf_errorwait(System.Exception ex, bool aHide = false)
        {
            xdic rs = new xdic();
            rs["error_message"] = ex.Message + "\r\n" + ex.StackTrace;
            g.xerr.save_exception(ex);
            g.xerr.save_exception(ex.Message + "\r\n" + ex.StackTrace);
            DialogMode page = new SSPOS.w_display_alert(rs);
            var x = await this.Navigation.ShowDialog(page);
            this.Focus();
        }
        public virtual async Task uf_errorwait(string as_msg, bool aHide = false)
        {
            xdic rs = new xdic();
            rs["error_message"] = as_msg;
            DialogMode page = new SSPOS.w_display_alert(rs);
            var x = await this.Navigation.ShowDialog(page);
            this.Focus();
        }

        /// <summary>
        /// Returns whatever the confirm dialog closes with.
        /// </summary>
        public virtual async Task<xdic> uf_confirm(string as_msg, bool aHide = false)
        {
            xdic rs = new xdic();
            rs["error_message"] = as_msg;
            DialogMode page = new w_confirm(rs);
            var x = await this.Navigation.ShowDialog(page);
            return x;
        }
        public virtual void cmbEnter_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close(bf);
            }
            catch (System.Exception ex)
            {
                g.xerr.save_exception(ex);
            }
        }

        public virtual void cmbCancel_Clicked(object sender, RoutedEventArgs e)
        {
            try
            {
                this.Close(null);
            }
            catch (System.Exception ex2)
            {
                g.xerr.save_exception(ex2);
            }
        }

        /// <summary>
        /// Numbering continues after the highest existing no: with listdata numbered up to 4, three
        /// new rows get 5, 6 and 7. The no is also written into the source rows.
        /// </summary>
        public virtual void filldata(System.Collections.IEnumerable L)
        {
            int count = 0;
            if (L == null)
                return;
            if (listdata.Count > 0)
                count = listdata.Max(row => row.GetInt32("no"));
            count++;

            foreach (xdic rs in L)
            {
                rs["no"] = count;
                xobsdic dr = new xobsdic();
                // Each row must be a Dictionary<string, object>; its entries are copied into a new
                // observable row.
                foreach (var o in (System.Collections.Generic.Dictionary<string, object>)rs)
                {
                    dr[o.Key] = o.Value;
                }
                dr["font-width"] = RunningInfo["width"];
                // The barcode width is 70 percent of the running width, so a width of 100 gives
                // 70.
                dr["barcode-width"] = RunningInfo.GetDecimal("width") * 0.7m;
                listdata.Add(dr);
                count++;
            }
        }
    }
}

namespace Jalmevik.Forest
{
    public class LoginCorePage : base_component.ContentPage
    {
        /// <summary>
        /// Cancel pops this page off the navigation stack; Enter does nothing.
        /// </summary>
        public override void cmbCancel_Clicked(object sender, RoutedEventArgs e)
        {
            this.Navigation.Pop();
        }

        public override void cmbEnter_Clicked(object sender, RoutedEventArgs e)
        {
        }
    }
}
