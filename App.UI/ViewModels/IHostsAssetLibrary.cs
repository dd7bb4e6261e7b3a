using App.Core.Mvvm;

namespace App.UI.ViewModels;

/// <summary>
/// A view model that shows the asset library as an overlay; the library panel closes it through
/// here when the backdrop is clicked. The member is a <see cref="RelayCommand"/>, as the hosts
/// declare it.
/// </summary>
public interface IHostsAssetLibrary
{
    RelayCommand HideAssetLibraryCommand { get; }
}
