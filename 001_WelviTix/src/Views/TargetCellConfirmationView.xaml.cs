using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GlobalizationResources = WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TargetCellConfirmationView : ContentView
    {
        public TargetCellConfirmationView()
        {
            InitializeComponent();
        }

        private static T GetAppResource<T>(string key)
        {
            // Throws if the key is absent from the app resources or holds a value of another type,
            // so the constructor fails.
            return (T)Application.Current.Resources[key];
        }

        private static ImageSource PlatformImage(string uwpPath, string macFile)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.UWP:
                    return uwpPath;
                case Device.macOS:
                    return macFile;
                default:
                    // Platforms other than UWP and macOS get no image, so icon buttons show blank
                    // there.
                    return null;
            }
        }

        private void InitializeComponent()
        {
            // Header row
            var headerGrid = new Grid
            {
                BackgroundColor = GetAppResource<Color>("BackgroundColor232323")
            };
            Grid.SetRow(headerGrid, 0);
            Grid.SetColumn(headerGrid, 0);
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(102) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.25, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) });

            var titleLabel = new Label
            {
                Text = GlobalizationResources.TargetCellConfirmation,
                FontSize = 36,
                TextColor = GetAppResource<Color>("NormalTextColor"),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(titleLabel, 1);
            headerGrid.Children.Add(titleLabel);

            var templateFileLabel = new Label
            {
                FontSize = 16,
                TextColor = GetAppResource<Color>("NormalTextColor"),
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(ELLIPSE_SIZE, 0d),
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            templateFileLabel.SetBinding(Label.TextProperty, "TemplateFileName");

            var templateFileFrame = new Frame
            {
                HeightRequest = 42,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 200,
                BackgroundColor = Color.Transparent,
                BorderColor = GetAppResource<Color>("BorderColorB4B4B4"),
                Padding = new Thickness(0d),
                IsClippedToBounds = true,
                Content = templateFileLabel
            };
            Grid.SetColumn(templateFileFrame, 3);
            headerGrid.Children.Add(templateFileFrame);

            var backButton = new Button
            {
                Text = GlobalizationResources.BACK,
                HeightRequest = 45,
                WidthRequest = 102,
                BackgroundColor = GetAppResource<Color>("BackgroundColor121212"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                TextColor = GetAppResource<Color>("NormalTextColor"),
                FontSize = 24,
                CornerRadius = 4
            };
            backButton.Clicked += BackButtonClicked;
            Grid.SetColumn(backButton, 6);
            headerGrid.Children.Add(backButton);

            var reportButtons = new StackLayout { Orientation = StackOrientation.Horizontal };
            Grid.SetColumn(reportButtons, 8);

            var reportConfigButton = new Button
            {
                HeightRequest = 45,
                Padding = new Thickness(ELLIPSE_SIZE),
                WidthRequest = 45,
                BackgroundColor = GetAppResource<Color>("GreenAccentColor"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                CornerRadius = 4,
                ImageSource = PlatformImage("Resources/Assets/settings_icon.png", "settings_icon")
            };
            var reportConfigTap = new TapGestureRecognizer();
            reportConfigTap.SetBinding(TapGestureRecognizer.CommandProperty, "ReportConfig");
            reportConfigButton.GestureRecognizers.Add(reportConfigTap);
            reportButtons.Children.Add(reportConfigButton);

            var createReportButton = new Button
            {
                Text = GlobalizationResources.CreateReport,
                HeightRequest = 45,
                WidthRequest = 200,
                BackgroundColor = GetAppResource<Color>("GreenAccentColor"),
                VerticalOptions = LayoutOptions.Center,
                TextColor = GetAppResource<Color>("NormalTextColor"),
                FontSize = 24,
                CornerRadius = 4,
                HorizontalOptions = LayoutOptions.Center,
                MinimumWidthRequest = 200
            };
            createReportButton.SetBinding(Button.CommandProperty, "CreateReport");
            reportButtons.Children.Add(createReportButton);
            headerGrid.Children.Add(reportButtons);

            // Target cell table
            var targetCellTitle = new Label
            {
                Text = GlobalizationResources.TargetCellList,
                FontSize = 16,
                Margin = new Thickness(0d, 0d),
                MaxLines = 1,
                TextColor = GetAppResource<Color>("NormalTextColor"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };

            ExportButton = new Button
            {
                StyleId = "ExportButton",
                Text = GlobalizationResources.ExportTable,
                ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Left, 0),
                ImageSource = PlatformImage("Resources/Assets/file_export_icon.png", "file_export_icon"),
                WidthRequest = 120,
                HeightRequest = 37,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                TextColor = GetAppResource<Color>("LightTextColor"),
                FontSize = 14,
                BackgroundColor = Color.Transparent,
                CornerRadius = 4
            };
            ExportButton.SetBinding(Button.CommandProperty, "ExportTable");

            var confirmedCountTitle = new Label
            {
                Text = GlobalizationResources.ConfirmedCellCount,
                FontSize = 14
            };
            var confirmedCountValue = new Label();
            confirmedCountValue.SetBinding(Label.TextProperty, "ConfirmedCellCount");

            var confirmedCountPanel = new StackLayout
            {
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.End,
                Margin = new Thickness(0d, 0d)
            };
            confirmedCountPanel.Children.Add(confirmedCountTitle);
            confirmedCountPanel.Children.Add(confirmedCountValue);

            var tableToolbar = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 40,
                Margin = new Thickness(0d),
                Padding = new Thickness(0d)
            };
            tableToolbar.Children.Add(targetCellTitle);
            tableToolbar.Children.Add(ExportButton);
            tableToolbar.Children.Add(confirmedCountPanel);

            CheckBoxDataTemplate = new DataTemplate(LoadCheckBoxTemplate);

            DataGrid = new SfDataGrid
            {
                StyleId = "DataGrid",
                FrozenColumnsCount = 3,
                SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.None,
                NavigationMode = NavigationMode.Cell,
                AllowSorting = true,
                AllowTriStateSorting = true,
                AllowDraggingColumn = true,
                AutoGenerateColumns = false,
                EnableDataVirtualization = true,
                AllowEditing = true,
                EditTapAction = TapAction.OnTap,
                EditorSelectionBehavior = EditorSelectionBehavior.Default,
                LostFocusBehavior = LostFocusBehavior.Default,
                HorizontalScrollBarVisibility = true,
                VerticalScrollBarVisibility = true,
                HeaderRowHeight = 50
            };
            DataGrid.SetBinding(SfDataGrid.ItemsSourceProperty, "TargetCellData", BindingMode.OneWay);
            DataGrid.SetBinding(SfDataGrid.SelectedItemProperty, "SelectedData");
            DataGrid.SelectionChanged += DataGridSelectionChanged;
            DataGrid.Resources.Add("CheckBoxDataTemplate", CheckBoxDataTemplate);
            DataGrid.GridStyle = new DataGridStyle
            {
                GridLinesVisibility = GridLinesVisibility.Horizontal,
                RowForegroundColor = GetAppResource<Color>("NormalTextColor"),
                HeaderForegroundColor = GetAppResource<Color>("NormalTextColor"),
                CurrentCellBorderColor = GetAppResource<Color>("BorderColorB4B4B4"),
                HeaderBackgroundColor = GetAppResource<Color>("BackgroundColor1E1E1E"),
                GridBackgroundColor = GetAppResource<Color>("BackgroundColor1E1E1E"),
                RowBackgroundColor = GetAppResource<Color>("BackgroundColor1E1E1E"),
                SwitchOnColor = GetAppResource<Color>("GreenAccentColor"),
                SwitchOffColor = Color.Gray
            };

            var dataGridFrame = new Frame
            {
                CornerRadius = 5f,
                Padding = new Thickness(ELLIPSE_SIZE, 0d, 0d, ELLIPSE_SIZE),
                HasShadow = false,
                Margin = new Thickness(0d),
                VerticalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = GetAppResource<Color>("BackgroundColor1E1E1E"),
                Content = DataGrid
            };

            var tablePanel = new StackLayout { Orientation = StackOrientation.Vertical };
            tablePanel.Children.Add(tableToolbar);
            tablePanel.Children.Add(dataGridFrame);

            var tableFrame = new Frame
            {
                BackgroundColor = GetAppResource<Color>("BackgroundColor2F2F2F"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasShadow = false,
                Padding = new Thickness(20d, 5d, 20d, 20d),
                Content = tablePanel
            };
            Grid.SetColumn(tableFrame, 0);

            // Channel thumbnails
            var expandImage = new Image
            {
                HeightRequest = 16,
                WidthRequest = 16,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Aspect = Aspect.AspectFit,
                Source = PlatformImage("Resources/Assets/forward.png", "forward")
            };

            var oneColumnTrigger = new DataTrigger(typeof(Image))
            {
                Binding = new Binding("NumberOfColumns"),
                Value = "1"
            };
            oneColumnTrigger.Setters.Add(new Setter
            {
                Property = Image.SourceProperty,
                Value = PlatformImage("Resources/Assets/backward.png", "backward")
            });
            expandImage.Triggers.Add(oneColumnTrigger);

            var twoColumnTrigger = new DataTrigger(typeof(Image))
            {
                Binding = new Binding("NumberOfColumns"),
                Value = "2"
            };
            twoColumnTrigger.Setters.Add(new Setter
            {
                Property = Image.SourceProperty,
                Value = PlatformImage("Resources/Assets/forward.png", "forward")
            });
            expandImage.Triggers.Add(twoColumnTrigger);

            var expandTap = new TapGestureRecognizer();
            expandTap.SetBinding(TapGestureRecognizer.CommandProperty, "ExpandChannelView");
            expandImage.GestureRecognizers.Add(expandTap);

            var channelViewLabel = new Label
            {
                Text = GlobalizationResources.ChannelView,
                FontSize = 16,
                TextColor = GetAppResource<Color>("NormalTextColor"),
                VerticalOptions = LayoutOptions.Start,
                Margin = new Thickness(0d, 0d),
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };

            var channelHeader = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            channelHeader.Children.Add(expandImage);
            channelHeader.Children.Add(channelViewLabel);

            var thumbnailLayout = new Syncfusion.ListView.XForms.GridLayout();
            thumbnailLayout.SetBinding(Syncfusion.ListView.XForms.GridLayout.SpanCountProperty, "NumberOfColumns");

            ThumbnailList = new Syncfusion.ListView.XForms.SfListView
            {
                StyleId = "ThumbnailList",
                ItemSpacing = new Thickness(5d, 0d, 5d, ELLIPSE_SIZE),
                SelectionMode = Syncfusion.ListView.XForms.SelectionMode.Multiple,
                ItemSize = 160,
                BackgroundColor = Color.Transparent,
                Margin = new Thickness(0d),
                IsScrollBarVisible = false,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                LayoutManager = thumbnailLayout,
                ItemTemplate = new DataTemplate(LoadThumbnailTemplate)
            };
            ThumbnailList.SetBinding(Syncfusion.ListView.XForms.SfListView.ItemsSourceProperty, "ChannelInformation");
            ThumbnailList.SetValue(Layout.PaddingProperty, new Thickness(0d));
            ThumbnailList.SetValue(Grid.ColumnSpacingProperty, 0d);
            ThumbnailList.SetValue(Grid.RowSpacingProperty, 0d);

            var channelPanel = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand
            };
            channelPanel.Children.Add(channelHeader);
            channelPanel.Children.Add(ThumbnailList);

            var channelFrame = new Frame
            {
                HasShadow = false,
                Margin = new Thickness(0d),
                Padding = new Thickness(0d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Content = channelPanel
            };
            Grid.SetColumn(channelFrame, 0);

            // Slide preview
            var slideViewLabel = new Label
            {
                Text = GlobalizationResources.SlideView,
                FontSize = 16,
                TextColor = GetAppResource<Color>("NormalTextColor"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(0d, 0d),
                MaxLines = 1
            };
            Grid.SetRow(slideViewLabel, 0);

            SlideGrid = new Grid
            {
                StyleId = "SlideGrid",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            var slideFrame = new Frame
            {
                Padding = new Thickness(ELLIPSE_SIZE),
                Margin = new Thickness(0d),
                HasShadow = false,
                BackgroundColor = GetAppResource<Color>("BackgroundColor1E1E1E"),
                CornerRadius = 10f,
                Content = SlideGrid
            };

            var slideScroll = new ScrollView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Margin = new Thickness(0d, 5d, 0d, 0d),
                Padding = new Thickness(0d),
                Orientation = ScrollOrientation.Both,
                VerticalOptions = LayoutOptions.Fill,
                Content = slideFrame
            };
            Grid.SetRow(slideScroll, 1);

            var slidePanel = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 2,
                Margin = new Thickness(0d),
                Padding = new Thickness(0d)
            };
            slidePanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            slidePanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            slidePanel.Children.Add(slideViewLabel);
            slidePanel.Children.Add(slideScroll);

            var slidePanelFrame = new Frame
            {
                HasShadow = false,
                Padding = new Thickness(0d),
                Margin = new Thickness(0d),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = slidePanel
            };
            Grid.SetColumn(slidePanelFrame, 1);

            var viewerGrid = new Grid
            {
                Padding = new Thickness(0d),
                Margin = new Thickness(0d),
                RowSpacing = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            viewerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            viewerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(204) });
            viewerGrid.Children.Add(channelFrame);
            viewerGrid.Children.Add(slidePanelFrame);

            var viewerFrame = new Frame
            {
                Margin = new Thickness(0d),
                BackgroundColor = GetAppResource<Color>("BackgroundColor2F2F2F"),
                Content = viewerGrid
            };
            Grid.SetColumn(viewerFrame, 1);

            // Body
            var bodyGrid = new Grid
            {
                Padding = new Thickness(90d, 30d),
                RowSpacing = 15,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            bodyGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            var channelColumn = new ColumnDefinition();
            channelColumn.SetBinding(ColumnDefinition.WidthProperty, "ChannelViewSize");
            bodyGrid.ColumnDefinitions.Add(channelColumn);
            bodyGrid.Children.Add(tableFrame);
            bodyGrid.Children.Add(viewerFrame);

            var bodyStack = new StackLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                StyleId = "StackLayout",
                IsClippedToBounds = true,
                Orientation = StackOrientation.Vertical
            };
            Grid.SetRow(bodyStack, 1);
            bodyStack.Children.Add(bodyGrid);

            var rootGrid = new Grid
            {
                BackgroundColor = GetAppResource<Color>("BackgroundColor121212")
            };
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(120) });
            rootGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            rootGrid.Children.Add(headerGrid);
            rootGrid.Children.Add(bodyStack);

            Content = rootGrid;
        }
    }
}
