using System.Windows;
using App.UI.ViewModels;

namespace App.UI.Views;

/// <summary>The main window; dialogs opened from the home screen belong to it.</summary>
public partial class HomeWindow : Window
{
    public HomeWindow(HomeViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.Owner = this;
    }
}
