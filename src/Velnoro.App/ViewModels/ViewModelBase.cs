using CommunityToolkit.Mvvm.ComponentModel;

namespace Velnoro.App.ViewModels;

/// <summary>
/// Base for each velnoro view model.
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
