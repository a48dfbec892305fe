/*
 * Maps a view model to its view by replacing every "ViewModel" in the full type name, e.g.
 * App.ViewModels.MainViewModel becomes App.Views.MainView, else shows a Not Found text.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace SSPOS;

public class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
            return null;

        var name = data.GetType().FullName!.Replace("ViewModel", "View");
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        else
            return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ViewModelBase;
    }
}
