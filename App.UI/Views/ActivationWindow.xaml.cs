using System.Windows;
using App.UI.ViewModels;

namespace App.UI.Views;

/// <summary>The licence gate's screen; the host reacts to the view model's Activated event.</summary>
public partial class ActivationWindow : Window
{
    public ActivationWindow(ActivationViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
