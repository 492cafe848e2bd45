/*
 * Builds the target-cell confirmation screen in code and keeps its results table and slide preview
 * in step with the selected cell. InitializeComponent lays out the header with the back and report
 * buttons, the editable results table, the channel thumbnail list and the slide preview, and binds
 * them to the binding context's properties. The constructor must run it first, because every later
 * method uses the DataGrid, SlideGrid and template fields it assigns. UpdateTable rebuilds the
 * table columns from parallel header and member arrays. UpdateSlide reads the shared
 * ResultsManagerModel and TemplateManagerModel state to size the slide, draw its tile grid and a
 * marker per identified cell, and add a selection indicator. Each table selection then asks the
 * view model to refresh channel info and moves that indicator to the selected cell's scaled
 * position.
 */
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using GlobalizationResources = WelviTix.Resources.GlobalizationResources.GlobalizationResources;
using System;
using System.Linq;
using Xamarin.Forms.Shapes;
using Xamarin.Essentials;

using WelviTix.Utilities;
using WelviTix.Models;
using WelviTix.ViewModels;

namespace WelviTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TargetCellConfirmationView_t : ContentView
    {
        // Built by InitializeComponent below.
        private Button ExportButton;
        /// <summary>
        /// Created before DataGrid so it can be added to the grid's resources and later reused by
        /// UpdateTable for the macOS confirmation column.
        /// </summary>
        private DataTemplate CheckBoxDataTemplate;
        private SfDataGrid DataGrid;
        private Syncfusion.ListView.XForms.SfListView ThumbnailList;
        private Grid SlideGrid;

        /// <summary>
        /// Reads straight from the application dictionary with no fallback, unlike
        /// FindStaticResource; the unboxing cast needs the stored value to be exactly of type T.
        /// </summary>
        private static T GetAppResource<T>(string key)
        {
            return (T)Application.Current.Resources[key];
        }

        /// <summary>
        /// The string returns convert implicitly to file image sources; any platform other than UWP
        /// and macOS gets null, so the buttons, the expand arrow and its triggers show no image
        /// there.
        /// </summary>
        private static ImageSource PlatformImage(string uwpPath, string macFile)
        {
            switch (Device.RuntimePlatform)
            {
                case Device.UWP:
                    return uwpPath;
                case Device.macOS:
                    return macFile;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Root grid row 0 (120 high) holds the header, whose ten columns place the title in column
        /// 1, the 200-wide file name frame in 3, the 102-wide back button in 6 and the report
        /// buttons in 8, with star columns as padding. Row 1 holds a two-column body: the table,
        /// and a viewer column whose width is bound to ChannelViewSize. The table freezes three
        /// columns, and the thumbnail span count and the arrow triggers both follow
        /// NumberOfColumns, so the arrow shows backward at one column and forward at two.
        /// </summary>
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
                Margin = new Thickness(10d, 0d),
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
                Padding = new Thickness(10d),
                WidthRequest = 45,
                BackgroundColor = GetAppResource<Color>("GreenAccentColor"),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                CornerRadius = 4,
                ImageSource = PlatformImage("Resources/Assets/settings_icon.png", "settings_icon")
            };
            reportConfigButton.SetBinding(Button.CommandProperty, "ReportConfig");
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

            CheckBoxDataTemplate = CreateCheckBoxDataTemplate();

            DataGrid = new SfDataGrid
            {
                StyleId = "DataGrid",
                FrozenColumnsCount = 3,
                SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single,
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
                Padding = new Thickness(10d, 0d, 0d, 10d),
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
                ItemSpacing = new Thickness(5d, 0d, 5d, 10d),
                SelectionMode = Syncfusion.ListView.XForms.SelectionMode.Multiple,
                ItemSize = 160,
                BackgroundColor = Color.Transparent,
                Margin = new Thickness(0d),
                IsScrollBarVisible = false,
                HorizontalOptions = LayoutOptions.StartAndExpand,
                VerticalOptions = LayoutOptions.StartAndExpand,
                LayoutManager = thumbnailLayout,
                ItemTemplate = new DataTemplate(CreateTargetCellTemplate)
            };
            ThumbnailList.SetBinding(Syncfusion.ListView.XForms.SfListView.ItemsSourceProperty, "ChannelInformation");
            ThumbnailList.SetValue(Xamarin.Forms.Layout.PaddingProperty, new Thickness(0d));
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
                Padding = new Thickness(10d),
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
namespace WelviTix.Views
{
    /// <summary>
    /// This class is the code-behind for the TargetCellConfirmationView.xaml XAML file.
    /// </summary>
    public partial class TargetCellConfirmationView_t : ContentView
    {
        #region Constants

        /// <summary>
        /// Used as both the minimum and the requested size of each thumbnail frame, so thumbnails
        /// stay square at this size.
        /// </summary>
        public const double THUMBNAIL_SIZE = 110;

        /// <summary>
        /// Display size of one tile: a template with 10 columns draws a slide 10 × 16.6 = 166 units
        /// wide.
        /// </summary>
        private const double PIXELS_PER_TILE = 16.6; // The number of device pixels that represent each section/tile of the slide.
        /// <summary>
        /// Marker placement subtracts 5, half of this, so each ellipse is centered on its point
        /// rather than hung from its top-left corner.
        /// </summary>
        private const double ELLIPSE_SIZE = 10;      // The diameter of the ellipses drawn on the slide to identify cells.
        /// <summary>
        /// Applied only to the column at index 2 in UpdateTable.
        /// </summary>
        private const double COMMENT_WIDTH = 150;    // The width of the width of the comment column.

        #endregion

        #region Fields

        /// <summary>
        /// Taken once from BindingContext in the constructor; DataGridSelectionChanged reads
        /// BindingContext again instead of this field.
        /// </summary>
        public TargetCellConfirmationViewModel_t targetCellConfirmationViewModel_t;
        /// <summary>
        /// Null until UpdateSlide runs; each UpdateSlide call replaces it, because
        /// InitializeSlideViewGrid clears SlideGrid first.
        /// </summary>
        private Xamarin.Forms.Shapes.Ellipse cellIndicator;

        /// <summary>
        /// The dimensions of the virtual slide-as it appears in this view.
        /// </summary>
        private double gridWidth;
        /// <summary>
        /// Set by UpdateSlide as tile count × PIXELS_PER_TILE.
        /// </summary>
        private double gridHeight;

        /// <summary>
        /// The nominal WxH of the images captured in this slide-in microns.  Note that this does not take into consideration the potential for capturing more microns in a tile
        /// than the nominal template settings.
        /// </summary>
        double imgWidth;
        /// <summary>
        /// Both stay zero until UpdateSlide runs, which makes the guard in SetCellLocationOnSlide
        /// skip the indicator before then.
        /// </summary>
        double imgHeight;

        /// <summary>
        /// A single shared instance serves as the foreground binding converter for every
        /// target-cell column.
        /// </summary>
        private static readonly ColorConverter_t colorConverter = new ColorConverter_t();

        #endregion

        #region Constructor

        /*
         * The Constructor for the TargetCellConfirmationView_t class.
         */
        public TargetCellConfirmationView_t()
        {
            // Must come first, because it assigns DataGrid, which the next lines subscribe to.
            InitializeComponent();
            // Removing before adding leaves exactly one subscription even if this handler was
            // already attached.
            DataGrid.QueryColumnDragging -= GridQueryColumnDragging;
            DataGrid.QueryColumnDragging += GridQueryColumnDragging;
            // A null context leaves the field null, and a context of any other type makes this
            // cast throw.
            targetCellConfirmationViewModel_t = (TargetCellConfirmationViewModel_t)BindingContext;
        }

        #endregion

        #region Methods

        /*
         * This event responds when this component's back button is clicked.  When that happens this code raises
         * a GoToTargetCellGraphView event.
         */
        void BackButtonClicked(object sender, System.EventArgs args)
        {
            // Sends the named notification with no payload instead of navigating directly.
            Navigator.Notify("GoToTargetCellGraphView", null);
        }

        /*
         * Overide default behaviour of moving columns in the table.
         */
        private void GridQueryColumnDragging(object sender, QueryColumnDraggingEventArgs e)
        {
            // Disallow moving any column to the location 0, 1 or 2
            if ((e.To == 0 || e.To == 1 || e.To == 2) && e.Reason == QueryColumnDraggingReason.DragOver)
            {
                // Keeps the three frozen columns in place: dragging column 5 over index 1 is
                // cancelled.
                e.Cancel = true;
            }

            // Disallow moving any column from location 0, 1 or 2
            if ((e.From == 0 || e.From == 1 || e.From == 2) && e.Reason == QueryColumnDraggingReason.DropStart)
            {
                // Cancels any drag that starts on the first three columns; other drag reasons pass
                // through unchecked.
                e.Cancel = true;
            }
        }

        /*
         * Update the view of the virtual slide.
         */
        public void UpdateSlide()
        {
            // Pixels × microns per pixel: a 1000-pixel height at 0.5 µm/pixel gives 500 µm.
            imgHeight = ResultsManagerModel.results.ImageSize.Height * TemplateManagerModel.templateSettings.ImageInformation.MicronPerPixelScale;
            imgWidth = ResultsManagerModel.results.ImageSize.Width * TemplateManagerModel.templateSettings.ImageInformation.MicronPerPixelScale;
            // With stacked tiles the size spans the whole slide: 500 µm × 4 rows = 2000 µm;
            // otherwise it stays the size of one image.
            if (TemplateManagerModel.templateSettings.ImageInformation.PreferStacked == true)
            {
                imgHeight *= TemplateManagerModel.templateSettings.ImageInformation.RowTileCount;
                imgWidth *= TemplateManagerModel.templateSettings.ImageInformation.ColumnTileCount;
            }

            // Example: 4 rows × 16.6 = 66.4 display units. This uses the template's row count as
            // it stands, whatever InitializeSlideViewGrid doubles for drawing.
            gridHeight = TemplateManagerModel.templateSettings.ImageInformation.RowTileCount * PIXELS_PER_TILE;
            gridWidth = TemplateManagerModel.templateSettings.ImageInformation.ColumnTileCount * PIXELS_PER_TILE;

            // Grid lines first, because they clear SlideGrid; then the markers; then the
            // indicator, added last so it draws above them.
            InitializeSlideViewGrid();
            CreateEllipses();

            // Starts at −100, −100, outside the visible slide, until SetCellLocationOnSlide finds
            // a valid position.
            cellIndicator = new Xamarin.Forms.Shapes.Ellipse
            {
                Stroke = Color.White,
                Fill = Color.FromHex("#BB1E569A"),
                StrokeThickness = 1,
                WidthRequest = ELLIPSE_SIZE,
                HeightRequest = ELLIPSE_SIZE,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TranslationX = -100,
                TranslationY = -100
            };
            SlideGrid.Children.Add(cellIndicator);

            // Places the indicator at once for any row that is already selected.
            SetCellLocationOnSlide();
        }

        /*
         * The the table of cell results.
         */
        public void UpdateTable(string[] headers, string[] members)
        {
            Style cs;
            // Columns are rebuilt from scratch; members[i] must line up with headers[i], and
            // members needs at least headers.Length entries.
            DataGrid.Columns.Clear();

            // First the non-target cells (while defining a common style)
            for (int i = 0; i < UIConstants.MEMBER_SPECIAL.Length; i++)
            {
                // Each column gets its own style instance, all with the same dark background and
                // white text.
                cs = new Style(typeof(GridCell));
                cs.Setters.Add(new Setter
                {
                    Property = BackgroundColorProperty,
                    Value = (Color)Application.Current.Resources["BackgroundColor1E1E1E"]
                });
                cs.Setters.Add(new Setter
                {
                    Property = GridCell.ForegroundProperty,
                    Value = Color.White
                });
                // Column 0 is the confirmation toggle: a switch column on UWP and the check box
                // template on macOS. On other platforms no column is added for this index.
                if (i == 0)
                {
                    if (DeviceInfo.Platform == DevicePlatform.UWP)
                    {
                        DataGrid.Columns.Add(new GridSwitchColumn
                        {
                            MappingName = members[i],
                            HeaderText = headers[i],
                            AllowEditing = true,
                            Width = 70
                        });
                    }
                    else if (DeviceInfo.Platform == DevicePlatform.macOS)
                    {
                        DataGrid.Columns.Add(new GridTemplateColumn
                        {
                            MappingName = members[i],
                            HeaderText = headers[i],
                            AllowEditing = true,
                            CellTemplate = CheckBoxDataTemplate,
                            Width = 70
                        });
                    }
                }
                // Special treatment for the comments column
                else if (i == 2)
                {
                    // The comments column is the only editable text column and has a fixed width.
                    DataGrid.Columns.Add(new GridTextColumn
                    {
                        MappingName = members[i],
                        HeaderText = headers[i],
                        AllowEditing = true,
                        CellStyle = cs,
                        Width = COMMENT_WIDTH
                    });
                }
                // Treat all other non numberic fields the same-userID and FinalClassification
                else if (i < 3)
                {
                    // Only index 1 reaches this branch, since 0 and 2 are handled above; it is
                    // read-only with automatic width.
                    DataGrid.Columns.Add(new GridTextColumn
                    {
                        MappingName = members[i],
                        HeaderText = headers[i],
                        AllowEditing = false,
                        CellStyle = cs
                    });
                }
                else
                {
                    // Remaining special indices, from 3 up to MEMBER_SPECIAL.Length, are read-only
                    // numeric columns 70 wide.
                    DataGrid.Columns.Add(new GridNumericColumn
                    {
                        MappingName = members[i],
                        HeaderText = headers[i],
                        AllowEditing = false,
                        CellStyle = cs,
                        Width = 70
                    });
                }
            }

            // Now the target cells (while defining a common style)
            for (int i = UIConstants.MEMBER_SPECIAL.Length; i < headers.Length; i++)
            {
                // Target-cell columns run from the end of the special members to the last header.
                cs = new Style(typeof(GridCell));
                cs.Setters.Add(new Setter
                {
                    Property = BackgroundColorProperty,
                    Value = (Color)Application.Current.Resources["BackgroundColor1E1E1E"]
                });
                // Text color is bound to the same member the column shows, so each cell's color
                // comes from its own value through colorConverter.
                cs.Setters.Add(new Setter
                {
                    Property = GridCell.ForegroundProperty,
                    Value = new Binding(members[i], BindingMode.Default, colorConverter, null)  // Find the correct color for this cell
                });
                DataGrid.Columns.Add(new GridNumericColumn
                {
                    MappingName = members[i],
                    HeaderText = headers[i],
                    AllowEditing = false,
                    CellStyle = cs,
                    Width = 70
                });
            }
        }

        /*
         * Update critical calculations and slide indicator whenever a cell in the table is selected.
         */
        void DataGridSelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            ((TargetCellConfirmationViewModel_t)BindingContext).UpdateChannelInfo();
            // Runs after the view model update so the indicator follows the newly selected row.
            SetCellLocationOnSlide();
        }

        /*
         * Calculate the location of the indicator showing the selected row on the slide.
         */
        private void SetCellLocationOnSlide()
        {
            uint index;
            double x, y;

            // A null selection, or a selection that is not CellResults_t, leaves the indicator
            // where it was.
            if (DataGrid.SelectedItem is CellResults_t cs)
            {
                index = cs.Index;
            }
            else
            {
                return;
            }

            ResultsManagerModel.results.CellIdentificationResults.GetCellLocation(index, out x, out y);

            // Negative coordinates, or image sizes still near zero, skip the move. Example: x =
            // 1000 µm, imgWidth = 2000 µm, gridWidth = 166 gives xx = 83 and TranslationX = 78.
            if (x >= 0 && y >= 0 && imgHeight > 1e-7 && imgWidth > 1e-7)
            {
                // Set the location of the ellipse depends on where it was picked
                double yy = y * gridHeight / imgHeight;
                double xx = x * gridWidth / imgWidth;
                // Subtracting half the ellipse size centers the indicator on the cell.
                cellIndicator.TranslationY = yy - 5;
                cellIndicator.TranslationX = xx - 5;
            }
        }

        /*
         * Draw ellipses at the locations of cells identified by the algorithm.
         */
        private void CreateEllipses()
        {
            // Every identified cell gets its own marker, scaled from microns to display units the
            // same way as the indicator.
            foreach (CellResults_t cell in ResultsManagerModel.results.CellIdentificationResults.Cells)
            {
                double y = cell.Y * gridHeight / imgHeight;
                double x = cell.X * gridWidth / imgWidth;
                Xamarin.Forms.Shapes.Ellipse mark = new Xamarin.Forms.Shapes.Ellipse
                {
                    Stroke = Color.White,
                    Fill = Color.FromHex("#BB1E569A"),
                    StrokeThickness = 1,
                    WidthRequest = ELLIPSE_SIZE,
                    HeightRequest = ELLIPSE_SIZE,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    TranslationX = x - 5,
                    TranslationY = y - 5
                };

                SlideGrid.Children.Add(mark);
            }

            return;
        }

        /*
         * Draw a pretty Grid on the slide with the proper incriments.
         */
        public void InitializeSlideViewGrid()
        {
            double x = 0;
            double y = 0;

            // Clearing removes earlier lines, markers and the old indicator, so UpdateSlide can
            // run repeatedly without stacking shapes.
            SlideGrid.Children.Clear();

            uint cols = TemplateManagerModel.templateSettings.ImageInformation.ColumnTileCount;
            uint rows = TemplateManagerModel.templateSettings.ImageInformation.RowTileCount;

            // A non-zero result doubles only the drawn rows: 4 rows becomes 8, drawn 132.8 units
            // tall.
            if(MainModel_t.GetBiotekKludge() != 0)
            {
                rows = rows * 2;
            }

            // The <= bound draws rows + 1 lines: 4 rows give lines at y = 0, 16.6, 33.2, 49.8 and
            // 66.4.
            for (short i = 0; i <= rows; i++)
            {
                Line line = new Line
                {
                    Stroke = Color.FromHex("#707070"),
                    X1 = 0,
                    X2 = (cols * PIXELS_PER_TILE),
                    Y1 = y,
                    Y2 = y
                };
                SlideGrid.Children.Add(line);
                y += PIXELS_PER_TILE;
            }

            // Likewise, cols + 1 vertical lines close the right edge.
            for (short i = 0; i <= cols; i++)
            {
                Line line = new Line
                {
                    Stroke = Color.FromHex("#707070"),
                    X1 = x,
                    X2 = x,
                    Y1 = 0,
                    Y2 = (rows * PIXELS_PER_TILE)
                };

                SlideGrid.Children.Add(line);
                x += PIXELS_PER_TILE;
            }
        }
        #endregion
    }
}
namespace WelviTix.Views
{
	public partial class TargetCellConfirmationView_t : ContentView
	{
		/// <summary>
		/// Each realized cell gets its own check box, bound to the row's IsConfirmed, so toggling
		/// it edits that row's item.
		/// </summary>
		private DataTemplate CreateCheckBoxDataTemplate()
		{
			return new DataTemplate(() =>
			{
				var layout = new StackLayout
				{
					Orientation = StackOrientation.Horizontal,
					HorizontalOptions = LayoutOptions.Center,
					VerticalOptions = LayoutOptions.FillAndExpand
				};

				var checkBox = new CheckBox();
				checkBox.SetBinding(CheckBox.IsCheckedProperty, "IsConfirmed");
				// A missing key makes FindStaticResource return null, and unboxing null into Color
				// then throws.
				checkBox.Color = (Xamarin.Forms.Color)FindStaticResource("GreenAccentColor");
				checkBox.Margin = new Thickness(10d, 0d);
				checkBox.HorizontalOptions = LayoutOptions.Center;

				layout.Children.Add(checkBox);
				return layout;
			});
		}
	}
}
namespace WelviTix.Views
{
    public partial class TargetCellConfirmationView_t
    {
        /// <summary>
        /// Item template for the channel thumbnails: a color swatch and a name on the left, and the
        /// channel image in a framed square on the right, all bound to the fields of each
        /// ChannelInformation item.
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
                Padding = new Thickness(10.0, 10.0, 10.0, 5.0),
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
            // The swatch takes the item's Color, matching the channel to its color.
            colorFrame.SetBinding(VisualElement.BackgroundColorProperty, "Color");
            headerLayout.Children.Add(colorFrame);

            Label nameLabel = new Label
            {
                FontSize = 10.0,
                Margin = new Thickness(10.0, 0.0, 0.0, 0.0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                TextColor = (Color)FindStaticResource("NormalTextColor")
            };
            nameLabel.SetBinding(Label.TextProperty, "Name");
            headerLayout.Children.Add(nameLabel);

            rowLayout.Children.Add(headerLayout);

            // Fixed THUMBNAIL_SIZE square; AspectFit below keeps the whole image visible inside
            // it.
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
                Margin = new Thickness(10.0, 5.0, 10.0, 10.0)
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
        /// Looks in this view's own resources first, then in the application's, and returns null
        /// when neither has the key, so callers that unbox the result need the key to exist.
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
