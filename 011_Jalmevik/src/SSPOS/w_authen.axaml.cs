/*
 * Collects a code and a password in a dialog driven by the physical keyboard and an on-screen key
 * map. CurrentEntry follows the focused text box. Enter and the key map's confirm label both act
 * on it: from the code entry they either move to the password entry or close; anywhere else they
 * close with bf.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using System;
using System.Threading.Tasks;
using Jalmevik.Forest;

namespace SSPOS
{
    public partial class w_authen : DialogMode
    {
        public w_authen(ExtendedDictionary rs) : base(rs)
        {
            this.InitializeComponent();
        }

        async protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
        {
            CurrentEntry = Entry_Code;
            base.OnLoaded(e);

            // After a 100 ms pause, once base loading has run, the code entry is made current and
            // focused again.
            await Task.Delay(100);
            this.CurrentEntry = Entry_Code;
            Entry_Code.Focus(NavigationMethod.Unspecified);


            kkk = this.FindControl<KeyBoardBaseView>("keymap");
            if (kkk != null)
            {
                // Key map presses are routed to OperationKeyPress, and the key map shares the same
                // current entry.
                kkk.KeyPressed += this.OperationKeyPress;
                kkk.CurrentEntry = CurrentEntry;
            }
        }



        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Enter)
            {
                if (CurrentEntry != null && CurrentEntry.Name == "Entry_Code")
                {
                    string ls_txtinfo = Entry_Code.Text ?? "";
                    // Matches text wrapped in braces, text starting with "base64", or an "A" past
                    // the first character (IndexOf > 0, so "12A" matches but "A12" does not).
                    // Matching text is stored under OperatorInfo and closes the dialog at once.
                    if ((ls_txtinfo.StartsWith("{") && ls_txtinfo.EndsWith("}")) || ls_txtinfo.StartsWith("base64") || ls_txtinfo.IndexOf("A") > 0)
                    {
                        bf["OperatorInfo"] = ls_txtinfo;
                    }
                    else
                    {
                        // Any other code leaves the dialog open and waits for a password.
                        Entry_Password.Focus(NavigationMethod.Unspecified);
                        return;
                    }

                    this.Close(bf);
                }
                else
                {
                    this.Close(bf);
                }
            }
        }


        private void TextBox_GotFocus(object sender, GotFocusEventArgs e)
        {
            if (sender is TextBox)
            {
                CurrentEntry = (sender as TextBox)!;
            }
        }


        public override void OperationKeyPress(object sender, string s)
        {
            if (s == "取消")
            {
                // Closes with null instead of bf.
                this.Close(null);
            }
            if (s == "确定")
            {
                if (CurrentEntry != null && CurrentEntry.Name == "Entry_Code")
                {
                    Entry_Password.Focus(NavigationMethod.Unspecified);
                }
                else
                {
                    this.Close(bf);
                }
            }
        }
    }
}
