using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Thickness = Xamarin.Forms.Thickness;
using GlobalizationResources = WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.Controls.PopupPages;

[XamlCompilation(XamlCompilationOptions.Compile)]

public partial class ReportConfigurationPopup : PopupPage
{
    public ReportConfigurationPopup()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Throws if the key is missing from the application resources or its value is not a Color.
    /// </summary>
    private static Color ResourceColor(string key)
    {
        return (Color)Application.Current.Resources[key];
    }

    /// <summary>
    /// The root grid's binding context is this page, so the "ReportModel..." and "ChannelList"
    /// paths resolve against its own properties.
    /// </summary>
    private void InitializeComponent()
    {
        ReportConfigurationView = this;
        CloseWhenBackgroundIsClicked = false;

        var titleLabel = new Label
        {
            Text = GlobalizationResources.ReportFileSettings,
            FontSize = 16,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.Start,
            TextColor = ResourceColor("NormalTextColor")
        };

        // Report logo
        var logoTitleLabel = new Label
        {
            Text = GlobalizationResources.ReportLogo,
            FontSize = 14,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            TextColor = ResourceColor("NormalTextColor")
        };

        LogoImage = new Image
        {
            VerticalOptions = LayoutOptions.Center,
            Aspect = Aspect.AspectFit,
            Margin = new Thickness(10),
            HeightRequest = 70,
            HorizontalOptions = LayoutOptions.Center
        };

        var logoContainer = new StackLayout
        {
            BackgroundColor = Color.White,
            MinimumWidthRequest = 300,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Children = { LogoImage }
        };
        var logoTap = new TapGestureRecognizer();
        logoTap.Tapped += PickImageClicked;
        logoContainer.GestureRecognizers.Add(logoTap);

        var logoFrame = new Frame
        {
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(10),
            HasShadow = false,
            CornerRadius = 2,
            BackgroundColor = ResourceColor("BackgroundColor1E1E1E"),
            Content = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = { logoTitleLabel, logoContainer }
            }
        };

        // Output location
        var locationTitleLabel = new Label
        {
            Text = GlobalizationResources.Location,
            FontSize = 14,
            MaxLines = 1,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            TextColor = ResourceColor("NormalTextColor")
        };

        LocationLabel = new Label
        {
            LineBreakMode = LineBreakMode.CharacterWrap,
            MaxLines = 1,
            WidthRequest = 125,
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.FillAndExpand,
            TextColor = ResourceColor("NormalTextColor"),
            BackgroundColor = ResourceColor("BackgroundColor121212"),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            FontSize = 16
        };
        LocationLabel.SetBinding(Label.TextProperty, "ReportModel.ReportOutputLocation");

        FolderButton = new Image
        {
            HeightRequest = 25,
            WidthRequest = 25,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End,
            BackgroundColor = Color.Transparent
        };
        if (Device.RuntimePlatform == Device.UWP)
        {
            FolderButton.Source = "Resources/Assets/folder_icon_small.png";
        }
        else if (Device.RuntimePlatform == Device.macOS)
        {
            FolderButton.Source = "folder_icon_small";
        }

        var locationRow = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Children = { LocationLabel, FolderButton }
        };
        var locationTap = new TapGestureRecognizer();
        locationTap.Tapped += SelectReportPathClicked;
        locationRow.GestureRecognizers.Add(locationTap);

        var locationBorder = new Frame
        {
            CornerRadius = 4,
            IsClippedToBounds = true,
            BackgroundColor = Color.Transparent,
            HeightRequest = 40,
            BorderColor = ResourceColor("NormalTextColor"),
            Padding = new Thickness(0),
            Content = locationRow
        };

        var locationFrame = new Frame
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(10),
            CornerRadius = 2,
            HasShadow = false,
            BackgroundColor = ResourceColor("BackgroundColor1E1E1E"),
            Content = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Children = { locationTitleLabel, locationBorder }
            }
        };

        // Channel
        var channelTitleLabel = new Label
        {
            Text = GlobalizationResources.Channel,
            FontSize = 14,
            MaxLines = 1,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            TextColor = ResourceColor("NormalTextColor")
        };

        ChannelListPicker = new Picker
        {
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Start,
            FontSize = 12,
            BackgroundColor = ResourceColor("BackgroundColor2F2F2F"),
            TextColor = ResourceColor("NormalTextColor")
        };
        ChannelListPicker.SetBinding(Picker.ItemsSourceProperty, "ChannelList");
        ChannelListPicker.SelectedIndexChanged += ChannelListClicked;

        var channelFrame = new Frame
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.Start,
            Padding = new Thickness(10),
            CornerRadius = 2,
            HasShadow = false,
            BackgroundColor = ResourceColor("BackgroundColor1E1E1E"),
            Content = new StackLayout
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = { channelTitleLabel, ChannelListPicker }
            }
        };

        var leftColumn = new StackLayout
        {
            Orientation = StackOrientation.Vertical,
            HorizontalOptions = LayoutOptions.Start,
            Children = { logoFrame, locationFrame, channelFrame }
        };

        // Header configuration
        var headerTitleLabel = new Label
        {
            Text = GlobalizationResources.HeaderConfig,
            FontSize = 14,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.Start,
            TextColor = ResourceColor("NormalTextColor")
        };

        var companyNameTitleLabel = new Label
        {
            Text = GlobalizationResources.CompanyName,
            FontSize = 12,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            TextColor = ResourceColor("NormalTextColor")
        };

        CompanyNameLabel = new Entry
        {
            VerticalTextAlignment = TextAlignment.Center,
            VerticalOptions = LayoutOptions.FillAndExpand,
            TextColor = ResourceColor("NormalTextColor"),
            BackgroundColor = ResourceColor("BackgroundColor121212"),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            FontSize = 16
        };
        CompanyNameLabel.SetBinding(Entry.TextProperty, "ReportModel.CompanyName");

        var companyNameRow = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                companyNameTitleLabel,
                new Frame
                {
                    CornerRadius = 4,
                    IsClippedToBounds = true,
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 40,
                    BorderColor = ResourceColor("NormalTextColor"),
                    Padding = new Thickness(0),
                    Content = CompanyNameLabel
                }
            }
        };

        var webAddressTitleLabel = new Label
        {
            Text = GlobalizationResources.WebAddress,
            FontSize = 12,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            TextColor = ResourceColor("NormalTextColor")
        };

        WebsiteOrAddressLabel = new Entry
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            TextColor = ResourceColor("NormalTextColor"),
            BackgroundColor = ResourceColor("BackgroundColor121212"),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            FontSize = 16
        };
        WebsiteOrAddressLabel.SetBinding(Entry.TextProperty, "ReportModel.WebsiteOrAddress");

        var webAddressRow = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                webAddressTitleLabel,
                new Frame
                {
                    CornerRadius = 4,
                    IsClippedToBounds = true,
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 40,
                    BorderColor = ResourceColor("NormalTextColor"),
                    Padding = new Thickness(0),
                    Content = WebsiteOrAddressLabel
                }
            }
        };

        var reportTitleTitleLabel = new Label
        {
            Text = GlobalizationResources.ReportTitle,
            FontSize = 12,
            HorizontalOptions = LayoutOptions.StartAndExpand,
            VerticalOptions = LayoutOptions.StartAndExpand,
            TextColor = ResourceColor("NormalTextColor")
        };

        ReportTitleLabel = new Entry
        {
            VerticalOptions = LayoutOptions.FillAndExpand,
            TextColor = ResourceColor("NormalTextColor"),
            BackgroundColor = ResourceColor("BackgroundColor121212"),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            FontSize = 16
        };
        ReportTitleLabel.SetBinding(Entry.TextProperty, "ReportModel.ReportTitle");

        var reportTitleRow = new StackLayout
        {
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children =
            {
                reportTitleTitleLabel,
                new Frame
                {
                    CornerRadius = 4,
                    IsClippedToBounds = true,
                    BackgroundColor = Color.Transparent,
                    HeightRequest = 40,
                    BorderColor = ResourceColor("NormalTextColor"),
                    Padding = new Thickness(0),
                    Content = ReportTitleLabel
                }
            }
        };

        PageNumberCheckBox = new CheckBox
        {
            VerticalOptions = LayoutOptions.Center,
            Color = Color.Gray
        };
        PageNumberCheckBox.SetBinding(CheckBox.IsCheckedProperty, "ReportModel.IncludePageNumber");

        var pageNumberRow = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Children =
            {
                PageNumberCheckBox,
                new Label
                {
                    Text = GlobalizationResources.PageNum,
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = ResourceColor("NormalTextColor")
                }
            }
        };

        IncludeLogoCheckbox = new CheckBox
        {
            VerticalOptions = LayoutOptions.Center,
            Color = Color.Gray
        };
        IncludeLogoCheckbox.SetBinding(CheckBox.IsCheckedProperty, "ReportModel.IncludeLogo");

        var includeLogoRow = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            Children =
            {
                IncludeLogoCheckbox,
                new Label
                {
                    Text = GlobalizationResources.IncludeLogo,
                    FontSize = 14,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center,
                    TextColor = ResourceColor("NormalTextColor")
                }
            }
        };

        var rightColumn = new StackLayout
        {
            Padding = new Thickness(10),
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            BackgroundColor = ResourceColor("BackgroundColor1E1E1E"),
            Children =
            {
                new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    Orientation = StackOrientation.Vertical,
                    Children = { headerTitleLabel, companyNameRow, webAddressRow, reportTitleRow, pageNumberRow, includeLogoRow }
                }
            }
        };

        var columns = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            VerticalOptions = LayoutOptions.FillAndExpand,
            Children = { leftColumn, rightColumn }
        };

        // Buttons
        var cancelButton = new Button
        {
            Text = GlobalizationResources.CANCEL,
            HeightRequest = 35,
            WidthRequest = 151,
            BackgroundColor = ResourceColor("BackgroundColor121212"),
            VerticalOptions = LayoutOptions.Center,
            MinimumWidthRequest = 139,
            TextColor = ResourceColor("NormalTextColor"),
            FontSize = 20,
            Padding = new Thickness(0),
            CornerRadius = 4,
            HorizontalOptions = LayoutOptions.StartAndExpand
        };
        cancelButton.Clicked += CancelButtonClicked;

        var applyButton = new Button
        {
            Text = GlobalizationResources.ApplyLower,
            HeightRequest = 35,
            WidthRequest = 151,
            BackgroundColor = ResourceColor("GreenAccentColor"),
            VerticalOptions = LayoutOptions.Center,
            MinimumWidthRequest = 139,
            TextColor = ResourceColor("NormalTextColor"),
            FontSize = 20,
            Padding = new Thickness(0),
            CornerRadius = 4,
            HorizontalOptions = LayoutOptions.EndAndExpand
        };
        applyButton.Clicked += ApplyButtonClicked;

        var buttonRow = new StackLayout
        {
            Orientation = StackOrientation.Horizontal,
            HorizontalOptions = LayoutOptions.FillAndExpand,
            Children = { cancelButton, applyButton }
        };

        var mainFrame = new Frame
        {
            BackgroundColor = ResourceColor("BackgroundColor232323"),
            CornerRadius = 4,
            Margin = new Thickness(0),
            Padding = new Thickness(10),
            Content = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HeightRequest = 380,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 10,
                Children = { titleLabel, columns, buttonRow }
            }
        };

        var rootGrid = new Grid
        {
            BindingContext = ReportConfigurationView
        };
        rootGrid.Children.Add(new StackLayout
        {
            VerticalOptions = LayoutOptions.CenterAndExpand,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            HeightRequest = 400,
            WidthRequest = 500,
            Children = { mainFrame }
        });

        Content = rootGrid;
    }
}
