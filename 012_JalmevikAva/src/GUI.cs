/*
 * Hosts a page inside a Grid that serves as the page stack, and gives the page a navigation object
 * sharing that grid. The platform back request is routed to that navigation and marked handled
 * only when a page was removed. MainWindow just shows a MainView.
 */
namespace Jalmevik.Ava{
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Interactivity;

public class MainView : UserControl{
Grid _container;
IIINavigation _navigation;
public MainView(IIIView page){ 
    this._container  = new Grid();
    this.Content     = _container;
    this._navigation = new IIINavigation();
    page.Navigation = this._navigation;
    // The grid must be assigned before any Push, SetMain or ShowDialog, which throw while it is
    // null.
    page.Navigation.g = _container;
    _container.Children.Add(page);
}

protected override void OnLoaded(RoutedEventArgs e) {
    base.OnLoaded(e);
    var top = TopLevel.GetTopLevel(this);
    if (top != null){
        // TopLevel is only found once the control is attached, so the handler is added here and
        // removed on unload.
        top.BackRequested += Top_BackRequested;
    }
}

protected override void OnUnloaded(RoutedEventArgs e) {
    var top = TopLevel.GetTopLevel(this);
    if (top != null){
        top.BackRequested -= Top_BackRequested;
    }
    base.OnUnloaded(e);
}

private void Top_BackRequested(object? sender, RoutedEventArgs e) {
    // With only the root page left, back returns false and the request stays unhandled.
    e.Handled = _navigation.back();
}

} // class

public class MainWindow : Window{ // sub class for easy markup enjoy
private readonly MainView _view;

public MainWindow(IIIView page){
    this._view = new MainView(page);
    this.Content = this._view;
}

}// class
}// namespace
