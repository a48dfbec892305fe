/*
 * A login dialog that reads an operator code and a password and closes with its bf dictionary as
 * the result. TextBox_GotFocus records the focused box in CurrentEntry, and both OnKeyDown and
 * OperationKeyPress use it to decide what Enter or the on-screen keys do. Pressing Enter in the
 * code box either returns a scanned-looking code at once as OperatorInfo or moves focus to the
 * password box. Pressing Enter anywhere else closes the dialog.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.Threading.Tasks;
using Jalmevik;
using Jalmevik.Forest;
using static g;

namespace SSPOS
{
    public partial class w_authen : DialogMode
    {
        public w_authen(xdic rs) : base(rs)
        {
            InitializeComponent(true);
        }

        protected override void OnLoaded(RoutedEventArgs e)
        {
            // CurrentEntry is set both before and after base.OnLoaded, so the code box is current
            // whatever the base call does to it.
            this.CurrentEntry = this.Entry_Code;
            base.OnLoaded(e);
            Task.Delay(100);
            this.CurrentEntry = this.Entry_Code;
            this.Entry_Code.Focus();
        }
        public override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
            {
                if (CurrentEntry != null && CurrentEntry.Name == "Entry_Code")
                {
                    string code = Entry_Code.Text ?? "";
                    // "{...}" and "base64..." both match, and so does "12A3" because IndexOf
                    // returns 1. "A123" does not match because index 0 is excluded, and neither
                    // does "1001", so both of those move focus to the password box.
                    if ((code.StartsWith("{") && code.EndsWith("}")) || code.StartsWith("base64") || code.IndexOf("A") > 0)
                    {
                        //扫描二维码自动登录
                        this.bf["OperatorInfo"] = code;

                        this.Close(this.bf);
                    }
                    else
                    {
                        this.Entry_Password.Focus();
                    }
                }
                else 
                {
                    //回车键入 直接关闭
                    this.Close(this.bf);
                }
             
            }
        }

        private void Entry_Password_Completed(object? sender, EventArgs e)
        {
          
        }

        private void Entry_FocusChanged(object? sender, EventArgs e)
        {
          
        }

        private void TextBox_GotFocus(object? sender, GotFocusEventArgs e)
        {
            if (sender is TextBox)
            {
                // This records which box the Enter key and the 确定 key act on.
                this.CurrentEntry = (TextBox)sender;
            }
        }

        private void TextBox_LostFocus(object? sender, RoutedEventArgs e)
        {
        
        }

        public override void OperationKeyPress(string s)
        {
            if (s == "取消")
            {
                // Cancelling returns null so that the caller can tell it apart from a result
                // dictionary.
                this.Close(null);
            }
            else if (s == "确定")
            {
                // Unlike Enter, 确定 never checks for a scanned code.
                if (CurrentEntry != null && CurrentEntry.Name == "Entry_Code")
                {
                    this.Entry_Password.Focus();
                }
                else
                {
                    this.Close(this.bf);
                }
            }
        }


    }
}
