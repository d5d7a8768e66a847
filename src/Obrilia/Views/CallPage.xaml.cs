namespace Obrilia.Views;

public partial class CallPage : ContentPage
{
	public CallPage()
	{
		InitializeComponent();
	}
}
