using Xamarin.Forms;

namespace WelviTix.Views
{
    public partial class TargetCellConfirmationView
    {
        /// <summary>
        /// Builds one row of the list in code: a swatch and name on the left, a thumbnail on the
        /// right. The bindings are by path only, so they resolve against whatever item the list
        /// gives the cell as its binding context.
        /// </summary>
        private ViewCell CreateTargetCellTemplate()
        {
            Frame cellFrame = new Frame
            {
                BackgroundColor = (Color)FindStaticResource("BackgroundColor1E1E1E"),
                Margin = new Thickness(0.0),
                Padding = new Thickness(0.0),
                CornerRadius = 5f,
                HasShadow = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            StackLayout rowLayout = new StackLayout
            {
                Spacing = 0.0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };

            StackLayout headerLayout = new StackLayout
            {
                Spacing = 0.0,
                Padding = new Thickness(ELLIPSE_SIZE, ELLIPSE_SIZE, ELLIPSE_SIZE, 5.0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                VerticalOptions = LayoutOptions.Start
            };

            Frame colorFrame = new Frame
            {
                HasShadow = false,
                HeightRequest = 15.0,
                WidthRequest = 15.0,
                Margin = new Thickness(0.0),
                Padding = new Thickness(0.0),
                HorizontalOptions = LayoutOptions.Start
            };
            // The swatch has no fixed colour; its whole fill comes from the item's Color.
            colorFrame.SetBinding(VisualElement.BackgroundColorProperty, "Color");
            headerLayout.Children.Add(colorFrame);

            Label nameLabel = new Label
            {
                FontSize = 10.0,
                Margin = new Thickness(ELLIPSE_SIZE, 0.0, 0.0, 0.0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = (Color)FindStaticResource("NormalTextColor")
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            headerLayout.Children.Add(nameLabel);

            rowLayout.Children.Add(headerLayout);

            // Setting both the minimum and the requested size keeps the thumbnail square at
            // THUMBNAIL_SIZE instead of letting the row squeeze it.
            Frame thumbnailFrame = new Frame
            {
                MinimumHeightRequest = THUMBNAIL_SIZE,
                MinimumWidthRequest = THUMBNAIL_SIZE,
                HeightRequest = THUMBNAIL_SIZE,
                WidthRequest = THUMBNAIL_SIZE,
                BorderColor = (Color)FindStaticResource("NormalTextColor"),
                BackgroundColor = (Color)FindStaticResource("BackgroundColor1E1E1E"),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                CornerRadius = 0f,
                Padding = new Thickness(0.0),
                HasShadow = false,
                Margin = new Thickness(ELLIPSE_SIZE, 5.0, ELLIPSE_SIZE, ELLIPSE_SIZE)
            };

            Image thumbnailImage = new Image
            {
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            thumbnailImage.SetBinding(Image.SourceProperty, "Image");
            thumbnailFrame.Content = thumbnailImage;

            rowLayout.Children.Add(thumbnailFrame);
            cellFrame.Content = rowLayout;

            return new ViewCell
            {
                View = cellFrame
            };
        }

        /// <summary>
        /// Looks a key up in this view's own resources first, then in the application's, so a local
        /// entry overrides an app-wide one with the same key. Returns null when neither has the
        /// key, and the (Color) casts in the template then throw.
        /// </summary>
        private object FindStaticResource(string key)
        {
            object value;
            if (Resources != null && Resources.TryGetValue(key, out value))
            {
                return value;
            }
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            {
                return value;
            }
            return null;
        }
    }
}
