/*
 * Shows a message with an OK button and an optional cancel button, closing with true on OK and
 * false on cancel.
 */
using Avalonia.Controls;
using SSPOS;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TALLEBEX;

public partial class MsgBoxWindow : BaseWindow
{
    public MsgBoxWindow(string message, string ok, string cancel = null)
    {
        InitializeComponent();
        label.Content = message;
        btnok.Content = ok;
        if (cancel != null)
        {
            btncancel.Content = cancel;
        }
        else 
        {
            // A null cancel text hides that button.
            btncancel.IsVisible = false;
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key== Key.Escape) 
        {
            // Escape closes with no result, unlike the buttons' true or false.
            Close();
        }
    }

    private void ok(object sender, RoutedEventArgs e)
    {
        Close(true);
    }

    private void cancel(object sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
