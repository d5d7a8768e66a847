/*
 * Code-behind for the shared header, which only loads its XAML.
 */
namespace Obrilia.Views.Shared;

public partial class HeaderView : ContentView
{
    public HeaderView()
    {
        InitializeComponent();
    }
}
