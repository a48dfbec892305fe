/*
 * Reuses all of MaxposPage's login behaviour and only replaces the title, which works because the
 * base constructor runs first.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using s = Synergy;
using g = Gboxt;
using Y = YesSir;
using Touch.Devices;
using Touch.Notifications;
using Gboxt.Devices;
using Gboxt.Logging;
using Touch.Controls;
using Touch.Logins;
using Gboxt.Languages;
using Touch.Errors;
using SSPOS.Windows;
using Avalonia.Media;
using Avalonia;

namespace SSPOS;

public partial class PickerPage : MaxposPage
{    
    public PickerPage() : base()
    {        
        RunningInfo["Title"] = "正禾快捷分货系统";
    }
}
