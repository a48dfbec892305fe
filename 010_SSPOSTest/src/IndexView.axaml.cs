/*
 * A debug settings page. On load it fills the key-value view model `vm` with the debug flags and
 * hot-update timestamps, then rebinds itself as the data context. Its buttons go back, clear the
 * hot-update cache (and may reload through StubView), or open the print test. Its toggle switches
 * store the local debug setting or turn HTTP error reporting and socket tracing on and off.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Velvovio;
using Jalmevik;
using Jalmevik.Ava;
using g;

namespace SSPOS.Test;

public partial class IndexView:IIIView
{
    public xobsdic vm { get; } = new();
    public IndexView()
    {
        InitializeComponent();
    }

    protected override async void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        vm["debug_local"] = ForestApp.GetConfigBool("app_debug_local"); 
        vm["debug_remote"] = ForestApp.GetConfigBool("app_debug_remote"); 
        vm["err_use_http"] = xerr.UseHttp; 
        
        var hot = await Jalmevik.Hots.GetInfo();
        // The local time gets a suffix only when it equals the remote time, and a placeholder is
        // shown when there is no local time.
        vm["hot_local_time"] = hot.LocalTime != null ? ($"{hot.LocalTime}" + ((hot.LocalTime != null && hot.LocalTime == hot.RemoteTime) ? "（已是最新）" : "")) : "(尚未使用)";
        vm["hot_remote_time"] = hot.RemoteTime != null ? $"{hot.RemoteTime}" : "(未知)";
            
        // Clearing the context first makes the bindings re-read the new vm values, because
        // assigning the same object again would not count as a change.
        this.DataContext = null;
        this.DataContext = this;
    }

    private void Back_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.Navigation.Pop();
    }

    private async void Reload_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // In local debug mode the reload button is only disabled. Otherwise the cache is reset
        // before StubView reloads using this view's navigation.
        if (ForestApp.GetConfigBool("app_debug_local"))
        {
            var b = (sender as Button);
            if (b != null)
            {
                b.IsEnabled = false;
            }
        }
        else
        {
            Hots.Reset();
            await StubView.load(this.Navigation);
        }
    }

    private void CleanCache_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        Hots.Reset();
    }
    
    private void PrintTest_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        this.Navigation.Push<PrintTestView>();
    }

    private void ToggleSwitch_Tapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        var ts = sender as ToggleSwitch;
        if (ts != null)
        {
            // Switches are told apart by Name, so unknown names are ignored, and a null IsChecked
            // counts as off.
            switch (ts.Name)
            {
                case "local":
                    ForestApp.SetConfig("app_debug_local", ts.IsChecked ?? false); 
                    break;
                case "http":
                    xerr.UseHttp = ts.IsChecked ?? false;
                    System.Diagnostics.Trace.AutoFlush = ts.IsChecked ?? false;
                    
                    Debug.WriteLine(ts.IsChecked);
                    if (ts.IsChecked ?? false)
                    {
                        // The listener starts before the entry message is written so that message
                        // reaches it, and on exit the message is written before Stop.
                        SocketTraceListener.Start("tracehost.example", 5588);
                        Trace.WriteLine("已进入调试模式");
                    }
                    else
                    {
                        Trace.WriteLine("已退出调试模式");
                        SocketTraceListener.Stop();
                    }
                    break;
            }
        }
    }
}
