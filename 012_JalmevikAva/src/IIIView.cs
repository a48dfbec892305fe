// base classs for your pages avalonia

using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace Jalmevik.Ava{
public class IIIView : UserControl{ // your page

Spinner1? _spinner1;
bool? _isBusy;
public IIINavigation  Navigation{get; internal set;}
public bool           IsBusy{
    get => (_isBusy == true);
    set{
        // The nullable backing field makes the first assignment of false still pass through and
        // run Remove, which has nothing to remove.
        if (_isBusy == value) return;
        _isBusy = value;
        // Navigation is set only after construction, so before Push or SetMain there is no
        // grid to use.
        var g = Navigation?.g;
        if (_isBusy.Value){
            if (_spinner1 == null){
                _spinner1 = new Spinner1();
            }
            // The spinner is added as the top child of the navigation grid, so while busy it
            // covers the page and canpop counts it.
            g?.Children.Add(_spinner1);
        }else{
            g?.Children.Remove(_spinner1);
        }
    }
}

public IIIView(){
    Focusable  = true;        // implies that keyboard input can come here
    Background = Brushes.White;
}

protected override void OnLoaded(RoutedEventArgs e) {
    base.OnLoaded(e);

    Focus(); // to implicitly force input here

    // Bindings in the page resolve against the page itself.
    DataContext = this; // self as datacontext
}

// assistants

public Window? GetWindow(){
    return TopLevel.GetTopLevel(this) as Window;
}

public void SetWindowTitle(string title){
    Window? window = GetWindow();
    if (window != null){
        window.Title = title;
    }
}

} // class
} // namespace
