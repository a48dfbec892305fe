/*
 * Implements an on-screen keyboard whose button handler edits the TextBox in CurrentEntry using
 * each button's string content. Three label keys are ignored. One key drops the last character.
 * Any other key appends its text, unless text is selected, in which case only the selection is
 * removed. Every click from a Button then raises KeyPressed with that content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Interactivity;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System;
using


   System.ComponentModel;

namespace TALLEBEX;

public class KeyBoardBaseView : UserControl
{
    /// <summary>
    /// While this is null, clicks make no edits and only raise KeyPressed.
    /// </summary>
    public TextBox CurrentEntry = null;
    public event Action<string> KeyPressed;

    public virtual void Button_Clicked(object sender, RoutedEventArgs e)
    {
        string SelectTexts = string.Empty;
        if (sender is Button btn)
        {
            // Content that is not a string gives null, which reaches the default case and appends
            // nothing.
            var numStr = btn.Content as string;

            if (CurrentEntry != null)
            {
                switch (numStr)
                {
                    case "数字":
                    case "确定":
                    case "ABC":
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
                    default:

                        // The key's own text is not inserted here; for example, "12345" with "23"
                        // selected becomes "145".
                        if (CurrentEntry.SelectedText != string.Empty)
                        {
                            CurrentEntry.Text = CurrentEntry.Text.Remove(Math.Min(CurrentEntry.SelectionStart, CurrentEntry.SelectionEnd), CurrentEntry.SelectedText.Length);
                        }
                        else
                        {
                            CurrentEntry.Text += numStr;
                            // Focusing first and then setting both selection ends to the length
                            // puts the caret after the appended text.
                            CurrentEntry.Focus(NavigationMethod.Unspecified);
                            CurrentEntry.SelectionStart = CurrentEntry.Text.Length;
                            CurrentEntry.SelectionEnd = CurrentEntry.Text.Length;
                        }
                        break;
                    case "删除":
                        SelectTexts = CurrentEntry.Text;
                        // Removes one trailing character, so "120" becomes "12"; null or empty
                        // text becomes "".
                        CurrentEntry.Text = (string.IsNullOrEmpty(SelectTexts) ? "" : SelectTexts.Substring(0, SelectTexts.Length - 1)) + "";
                        break;
                }
            }

            // Raised even for the ignored label keys and when no edit happened.
            KeyPressed?.Invoke(numStr);
        }
    }
}
