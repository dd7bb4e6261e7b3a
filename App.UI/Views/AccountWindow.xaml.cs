using System.Windows;
using App.UI.ViewModels;

namespace App.UI.Views;

/// <summary>The account screen; its details load each time it opens.</summary>
public partial class AccountWindow : Window
{
    public AccountWindow(AccountInfoViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.LoadCommand.Execute(null);
    }
}
