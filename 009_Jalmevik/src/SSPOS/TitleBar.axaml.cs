/*
 * Title bar user control that only loads its markup layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using g;

namespace SSPOS;

//default:title，logo。
public partial class TitleBar : UserControl
{
    public TitleBar()
    {
        this.InitializeComponent();
    }
}
