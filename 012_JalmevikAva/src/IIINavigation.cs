// navigation object for Avalonia

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Collections;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

using g;

namespace Jalmevik.Ava{

public class IIINavigation{
/// <summary>
/// Assigned by MainView. Its children act as a stack: the last child is drawn on top and counts as
/// the current page.
/// </summary>
internal Grid? g; // grid that contains all views

// public API

public void Push(IIIView page) { // add page on top of exisiting pages. hide previous page(s).
    if (g == null) throw new NullReferenceException("IIINavigation.Push(...)");
    page.Navigation = this;
    g.Children.Add(page);
}

public void Push<T>() where T : IIIView, new(){ // add page of this type as top of stack
    var p = new T();
    this.Push(p);
}

public void Pop(){ // pop topmost page on stack, revealing page beneath.
    if (this.canpop()){
        this.pop();
    }
}

public void SetMain(IIIView page){ // as Push, but clears whole stack first. use this for your root page(s)
    if (g == null) throw new NullReferenceException("IIINavigation.SetMain(...)");
    // A dialog belongs on top of another page, so it cannot become the only child.
    if (page is IIIDialog) throw new InvalidOperationException("dialog can not be set as main");
    page.Navigation = this;
    g.Children.Clear();
    g.Children.Add(page);
}

// assists

public void SetMain<T>() where T : IIIView, new(){
    this.SetMain(new T());
}

public Task<xdic> ShowDialog(IIIDialog dialog, int width = 0, int height = 0){ // push as dialog and await close(d)
    if (g == null) throw new NullReferenceException("IIINavigation.ShowDialog(...)");
    var container = new Grid();
    // The first layer is a translucent black cover over the pages beneath. The second, white grid
    // holds the dialog, and Top relies on that index 1 order.
    var fg        = new Grid() { Opacity = 0.6, Background = Brushes.Black };
    container.Children.Add(fg);
    var bg        = new Grid() { Background = Brushes.White };
    // Zero means a default: (0, 0) gives 600x400 and (800, 0) gives 800x400. If either value is
    // 9999 or more, no size is set and the dialog fills the grid.
    if (width < 9999 && height < 9999){
        if (width == 0 ) width = 600;
        if (height == 0) height = 400;
        if (width > 0 || height > 0){
            bg.Width  = width;
            bg.Height = height;
        }
    }
    dialog.Navigation = this;
    bg.Children.Add(dialog);
    container.Children.Add(bg);
    var tcs = new TaskCompletionSource<xdic>();
    // The Tag lets pop find this task and complete it with null when the dialog is removed by back
    // instead of by Closed.
    container.Tag = tcs;
    dialog.Closed += (d) =>{
        this.g.Children.Remove(container);
        // Focus goes back to whatever is now topmost.
        if (this.g.Children.Count > 0) this.g.Children[this.g.Children.Count - 1].Focus();
        try{
            // SetResult throws if pop already completed the task, so that case is ignored.
            tcs.SetResult(d);
        }catch(InvalidOperationException){
            return; // does not matter
        }
    };
    this.g.Children.Add(container);
    return tcs.Task;
}

public Task<xdic> ShowDialog<T>(int width = 0, int height = 0) where T : IIIDialog, new(){ // helper
    var p = new T();
    return this.ShowDialog(p, width, height);
}

// internals

internal bool canpop(){
    Debug.WriteLine($"[IIIcanPOP] count: {g.Children.Count}");
    // The root page is never popped, so at least two children are needed.
    return g.Children.Count > 1;
}

private void pop(){
    Debug.WriteLine($"[IIIPOP] {g.Children.Count}");
    var top = g.Children[g.Children.Count - 1];
    // Only a dialog that is itself the top child, as after Push, gets OnClosing. A ShowDialog
    // dialog sits inside its container Grid.
    if (top is IIIDialog d){
        var state = new CancelState();
        d.OnClosing(state);
        if (state.Cancel) return;
    }
    Debug.WriteLine($"[IIIPOP] to remove: {top.GetType()}");
    g.Children.Remove(top);
    if (top is Grid cg && cg.Tag is TaskCompletionSource<xdic> t) t.TrySetResult(null);
    // canpop guaranteed more than one child, so one remains after removal.
    top = g.Children[g.Children.Count - 1];
    Debug.WriteLine($"[IIIPOP] current {top.GetType()}");
    top.Focus();
}

internal bool back(){
    if (!this.canpop()) return false;
    this.pop();
    return true;
}

/// <summary>
/// Unwraps a ShowDialog container by taking the first IIIView inside its second child grid.
/// </summary>
private IIIView Top{
    get{
        if (g == null) throw new NullReferenceException("IIINavigation.Top(...)");
        var top = g.Children[g.Children.Count - 1];
        if (top is IIIView iv) return iv;
        if (top is Grid tg){
            if (tg.Children.Count > 1){
                if (tg.Children[1] is Grid bg){
                    foreach (var ch in bg.Children){
                        if (ch is IIIView iv2) return iv2;
                    }
                }
            }
        }
        throw new InvalidOperationException("not IIIView");
    }
}

} // class

} // namespace
