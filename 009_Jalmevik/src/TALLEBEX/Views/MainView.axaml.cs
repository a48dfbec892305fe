/*
 * Once loaded, the view listens for key presses on its hosting top level and writes each key
 * event's identified form to the trace output.
 */
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Input;
using SSPOS;

namespace TALLEBEX.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        // This is deferred to Loaded because the control has no top level until it is attached to
        // a visual tree.
        Loaded += (s2, e2) =>
        {
            var window = TopLevel.GetTopLevel(this);
            window.KeyDown += keydown;
        };
    }

    private void keydown(object sender, KeyEventArgs e)
    {
        Trace.WriteLine(KeyEventArgsExtensions.Identify(e));
    }
}
