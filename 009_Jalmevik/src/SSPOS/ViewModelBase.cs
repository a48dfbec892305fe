using CommunityToolkit.Mvvm.ComponentModel;

namespace SSPOS;

/// <summary>
/// Base of the view models that ViewLocator maps to views.
/// </summary>
public class ViewModelBase : ObservableObject
{
}
