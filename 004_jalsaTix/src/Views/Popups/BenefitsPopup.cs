/*
 * Builds a popup in code as a dark card with a gold border, holding a bold gold heading, one
 * wrapping white label for each benefit line and a gold button that closes the popup. The heading,
 * the benefit labels and the button all sit in one vertical stack, which becomes the card's
 * content. The card is then set as the popup's content. All displayed text comes from localized
 * resources.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System;
using jalsaTix.Resources;

namespace jalsaTix.Views.Popups;

public class BenefitsPopup : Popup
{
    public BenefitsPopup()
    {
        // Width is capped at 350, so long benefit lines wrap inside the card instead of widening
        // it. The rounded corners come from the stroke shape.
        var border = new Border
        {
            BackgroundColor = Color.FromArgb("#1a1a1a"),
            Stroke = Color.FromArgb("#FFD700"),
            StrokeThickness = 2,
            Padding = new Thickness(20, 15),
            MaximumWidthRequest = 350,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = 12
            }
        };

        var stack = new VerticalStackLayout
        {
            Spacing = 8
        };

        stack.Add(new Label
        {
            Text = AppResource.NewYearSubscriptionDesc2,
            FontSize = 18,
            TextColor = Color.FromArgb("#FFD700"),
            FontAttributes = FontAttributes.Bold,
            Margin = new Thickness(0, 0, 0, 10)
        });

        // Lines appear on screen in array order, so reordering or adding entries here changes the
        // list directly.
        string[] benefits =
        {
            AppResource.NewYearSubscriptionDescLine1,
            AppResource.NewYearSubscriptionDescLine2,
            AppResource.NewYearSubscriptionDescLine3,
            AppResource.NewYearSubscriptionDescLine4,
            AppResource.NewYearSubscriptionDescLine5,
            AppResource.NewYearSubscriptionDescLine6,
            AppResource.NewYearSubscriptionDescLine7
        };
        foreach (var line in benefits)
        {
            // WordWrap lets a long line grow taller instead of being cut off at the capped width.
            stack.Add(new Label
            {
                Text = line,
                FontSize = 14,
                TextColor = Colors.White,
                LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap
            });
        }

        var closeButton = new Button
        {
            Text = AppResource.NewYearSubscriptionClear,
            BackgroundColor = Color.FromArgb("#FFD700"),
            TextColor = Colors.Black,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 20,
            HeightRequest = 40,
            Margin = new Thickness(0, 15, 0, 0)
        };

        // Awaiting CloseAsync in the handler keeps closing asynchronous, and the popup returns no
        // result.
        closeButton.Clicked += async (s, e) => await CloseAsync();

        stack.Add(closeButton);
        border.Content = stack;
        Content = border;
    }
}
