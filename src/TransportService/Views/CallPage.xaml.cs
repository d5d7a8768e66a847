/*
 * Page that loads its XAML layout and binds it to the given MainViewModel.
 */
using Obrilia.ViewModels;

namespace Obrilia.Views;

public partial class CallPage : ContentPage
{
    public CallPage(MainViewModel viewModel)
    {
        InitializeComponent();
        BindingContext = viewModel;
    }
}
