/*
 * Builds one rounded dark card for a contact entry in code, as a grid with two rows and three
 * columns. Every text in it is bound by property name to the BindingContext the card inherits. It
 * shows data only once that context has Initial, Nathlink, SharedRoomsText, RecentRoomText and
 * LastActiveText.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
namespace Obrilia.Views;
public partial class CallPage:ContentPage{
private static object CreateContactCard()
{
    // Only the bottom margin is set, so stacked cards are 10 apart with no gap at the sides.
    var card = new Border
    {
        Margin = new Thickness(0d, 0d, 0d, 10d),
        Background = new SolidColorBrush(Color.FromArgb("#151515")),
        StrokeThickness = 0d,
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(18d) },
        Padding = new Thickness(14d),
    };

    // The fixed 44 column fits the badge, the star column takes the leftover width, and the auto
    // column sizes to the wider right-hand label.
    var grid = new Grid
    {
        ColumnDefinitions =
        {
            new ColumnDefinition(new GridLength(44d)),
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Auto),
        },
        RowDefinitions =
        {
            new RowDefinition(GridLength.Auto),
            new RowDefinition(GridLength.Auto),
        },
        ColumnSpacing = 12d,
    };

    // A corner radius of 22 is half the 44 width and height, so the badge draws as a circle.
    var badge = new Border
    {
        Background = new SolidColorBrush(Color.FromArgb("#242424")),
        StrokeThickness = 0d,
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(22d) },
        HeightRequest = 44d,
        WidthRequest = 44d,
    };
    // Spanning both rows puts the badge beside both text lines.
    Grid.SetRowSpan(badge, 2);

    var initialLabel = new Label
    {
        TextColor = Color.FromArgb("#D4AF37"),
        FontAttributes = FontAttributes.Bold,
        HorizontalOptions = LayoutOptions.Center,
        VerticalOptions = LayoutOptions.Center,
    };
    initialLabel.SetBinding(Label.TextProperty, "Initial");
    badge.Content = initialLabel;
    grid.Children.Add(badge);

    var linkLabel = new Label
    {
        TextColor = Colors.White,
        FontAttributes = FontAttributes.Bold,
        FontSize = 15d,
    };
    // No row is set, so this label stays in row 0.
    Grid.SetColumn(linkLabel, 1);
    linkLabel.SetBinding(Label.TextProperty, "Nathlink");
    grid.Children.Add(linkLabel);

    var sharedRoomsLabel = new Label
    {
        TextColor = Color.FromArgb("#D4AF37"),
        FontSize = 12d,
        HorizontalOptions = LayoutOptions.End,
    };
    Grid.SetColumn(sharedRoomsLabel, 2);
    sharedRoomsLabel.SetBinding(Label.TextProperty, "SharedRoomsText");
    grid.Children.Add(sharedRoomsLabel);

    // Long room text is cut with an ellipsis rather than wrapping onto more lines.
    var recentRoomLabel = new Label
    {
        TextColor = Color.FromArgb("#BEBEBE"),
        FontSize = 13d,
        LineBreakMode = LineBreakMode.TailTruncation,
    };
    Grid.SetColumn(recentRoomLabel, 1);
    Grid.SetRow(recentRoomLabel, 1);
    recentRoomLabel.SetBinding(Label.TextProperty, "RecentRoomText");
    grid.Children.Add(recentRoomLabel);

    var lastActiveLabel = new Label
    {
        TextColor = Color.FromArgb("#9A9A9A"),
        FontSize = 12d,
        HorizontalOptions = LayoutOptions.End,
    };
    Grid.SetColumn(lastActiveLabel, 2);
    Grid.SetRow(lastActiveLabel, 1);
    lastActiveLabel.SetBinding(Label.TextProperty, "LastActiveText");
    grid.Children.Add(lastActiveLabel);

    card.Content = grid;
    return card;
}
}
