/*
 * Runs a 300-second countdown from construction, calls an overridable hook when it runs out, and
 * resets the count whenever the app-wide dialog mode changes. The page subscribes to that event
 * while loaded and unsubscribes on unload. The dialog helpers build a dialog page from a type name
 * by reflection and hand it to navigation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Timers;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using g;
using Jalmevik.Forest.Controls;
using Jalmevik;
using Jalmevik.Ava;
using File = System.IO.File;

namespace Jalmevik.Forest.base_component;

public class w_basic_touch : ContentPage
{
    protected readonly CountDown countDown = new CountDown();

    public w_basic_touch()
    {
        AppSettings.DialogModeChanged += OnWindow_ModeChanged;

        countDown.Seconds = 300;
        countDown.Start();
        countDown.Reached += TimerReached;
        this.Unloaded += (s1, e1) =>
        {
            countDown.Stop();
            AppSettings.DialogModeChanged -= OnWindow_ModeChanged;
        };
        this.Loaded += (s1, e1) =>
        {
            // Removing before adding stops a reload from subscribing a second time, since the
            // constructor already subscribed.
            AppSettings.DialogModeChanged -= OnWindow_ModeChanged;
            AppSettings.DialogModeChanged += OnWindow_ModeChanged;
        };
    }

    protected virtual void TimerReached()
    {
    }

    protected virtual void OnWindow_ModeChanged(object sender, EventArgs e)
    {
        // Any exception from Reset is swallowed, so a mode change never throws out of this
        // handler.
        try
        {
            countDown.Reset();
        }
        catch
        {

        }
    }

    /// <summary>
    /// Opens the dialog class named by window (full type name), built with data, and waits for
    /// its result.
    /// </summary>
    public virtual async Task<object> ShowDialog(string window, object data, Dictionary<string, Func<object, object>>? sFunc = null)
    {
        // Throws unless window resolves through Type.GetType to a DialogMode subtype with a
        // constructor that accepts data.
        var page = (DialogMode)Activator.CreateInstance(Type.GetType(window), data);
        page.sFunc = sFunc;
        return await ShowDialog(page);
    }

    public virtual Task<object> ShowDialog(string window, object data, bool vKeymap,
        ExtendedDictionary? sobj = null,
        string ChooseMode = "")
    {
        // Only window and data are passed on; vKeymap, sobj and ChooseMode go unused here.
        return ShowDialog(window, data);
    }

    public virtual Task<xdic> ShowDialog(IIIDialog dialog, int width = 0, int height = 0, decimal ad_zoom = 0)
    {
        return Navigation.ShowDialog(dialog, width, height);
    }

    protected virtual Dictionary<string, Func<object, object>> InitQuery(ExtendedDictionary? rq, string? as_type = "")
    {
        Dictionary<string, Func<object, object>> lst = new Dictionary<string, Func<object, object>>();

        return lst;
    }
}
