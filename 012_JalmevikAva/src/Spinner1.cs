// busy overlay for IIIView.IsBusy

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Jalmevik.Ava{
public class Spinner1 : UserControl{ // dims the page and shows a running bar

public Spinner1(){
    Background = new SolidColorBrush(Colors.Black, 0.3); // input under it is blocked while busy
    Content    = new ProgressBar(){
        IsIndeterminate     = true,
        Width               = 200,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment   = VerticalAlignment.Center,
    };
}

} // class
} // namespace
