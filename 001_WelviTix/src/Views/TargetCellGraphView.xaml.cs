/*
 * Builds, in code, a dark-themed page. It has a header bar with the title, the bound template file
 * name, and Back and Proceed buttons. Below it, a left pane switches between a chart-channel list
 * and a target-cell data grid, and a right pane shows graph views that wrap across rows. Most
 * content and every command come from bindings on the BindingContext. UpdateTable rebuilds the
 * grid's numeric columns after its frozen ID column. The drag and selection handlers keep that
 * column first and pass single-row selection changes to the view model.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfDataGrid.XForms;

using WelviTix.Controls;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using WelviTix.ViewModels;

namespace WelviTix.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TargetCellGraphView_t : ContentView
	{
		/// <summary>
		/// Every numeric column's foreground binding sends the cell's member value through this
		/// single shared converter.
		/// </summary>
		private static readonly ColorConverter_t colorConverter = new ColorConverter_t();

		// Built by InitializeComponent below.
		private SfDataGrid TargetCellGrid;
		private StackLayout ChartsStackLayout;
		private FlexLayoutControl GraphsLayout;

		public TargetCellGraphView_t()
		{
			InitializeComponent();

			// Removing the handler before adding it leaves exactly one subscription.
			TargetCellGrid.QueryColumnDragging -= GridQueryColumnDragging;
			TargetCellGrid.QueryColumnDragging += GridQueryColumnDragging;
		}

		/// <summary>
		/// Update grid using the passed in set of mappings.
		/// </summary>
		public void UpdateTable(string[] headers, string[] members)
		{
			// Remove all columns except first
			while (TargetCellGrid.Columns.Count > 1)
			{
				// Removing from the end keeps column 0, the ID column created in
				// InitializeComponent.
				TargetCellGrid.Columns.RemoveAt(TargetCellGrid.Columns.Count-1);
			}

			// Headers and members are paired by index, so members needs at least as many entries
			// as headers. For example, three headers produce four columns: ID plus three 70-wide
			// read-only numeric columns.
			for (int i=0; i < headers.Length; i++)
			{
				Style cellStyle = new Style(typeof(GridCell));
				cellStyle.Setters.Add(new Setter{ Property = VisualElement.BackgroundColorProperty, Value = (Color)Application.Current.Resources["BackgroundColor1E1E1E"]});
				cellStyle.Setters.Add(new Setter{ Property = GridCell.ForegroundProperty, Value = new Binding(members[i], converter: colorConverter)});
				TargetCellGrid.Columns.Add(new GridNumericColumn()
				{
					MappingName = members[i],
					HeaderText = headers[i],
					AllowEditing = false,
					CellStyle = cellStyle,
					Width = 70,
				});
			}
		}

		/// <summary>
		/// Go back to previous screen.
		/// </summary>
		void BackButtonClicked(object sender, EventArgs e)
		{
			Navigator.Notify("GoToTemplateConfigView");
		}

		private void GridQueryColumnDragging(object sender, Syncfusion.SfDataGrid.XForms.QueryColumnDraggingEventArgs e)
		{
			// FrozenColumnsCount is 1, so dragging column 0 is cancelled when it starts, and any
			// drop at index 0 is cancelled too.
			if ((e.From < this.TargetCellGrid.FrozenColumnsCount) && (e.Reason == Syncfusion.SfDataGrid.XForms.QueryColumnDraggingReason.DragStarted))
				e.Cancel = true;
			if ((e.To < this.TargetCellGrid.FrozenColumnsCount) && (e.Reason == Syncfusion.SfDataGrid.XForms.QueryColumnDraggingReason.Dropping))
				e.Cancel = true;
		}

		/// <summary>
		/// Updates the cell selection from the table when a single row is added or removed.
		/// </summary>
		void TargetCellGridSelectionChanged(object sender, GridSelectionChangedEventArgs e)
		{
			// Runs when a single row was added or removed, including a move from row A to row B.
			if (e.AddedItems.Count == 1 || e.RemovedItems.Count == 1)
			{
				// The cast requires the BindingContext to be a TargetCellGraphViewModel_t.
				TargetCellGraphViewModel_t vm = (TargetCellGraphViewModel_t)BindingContext;
				vm.UpdateCellSelectionFromTable();
			}
		}
	}
}
namespace WelviTix.Views
{
    public partial class TargetCellGraphView_t : ContentView
    {
        /// <summary>
        /// Row 0 is a 120-high header. Row 1 splits into a 400-wide tab pane, a 10-wide gap and a
        /// star-sized graphs pane.
        /// </summary>
        private void InitializeComponent()
        {
            Grid rootGrid = new Grid
            {
                BackgroundColor = (Color)Application.Current.Resources["BackgroundColor121212"],
                RowSpacing = 0,
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(120) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                }
            };

            Grid topButtonGrid = new Grid
            {
                BackgroundColor = (Color)Application.Current.Resources["BackgroundColor232323"],

                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(200) },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(102) },
                    new ColumnDefinition { Width = new GridLength(0.25, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(156) },
                    new ColumnDefinition { Width = new GridLength(0.5, GridUnitType.Star) }
                }
            };
            Grid.SetRow(topButtonGrid, 0);
            Grid.SetColumn(topButtonGrid, 0);

            Label graphAndTargetListTitle = new Label
            {
                Text = GlobalizationResources.TargetCellListsAndGraphs,
                FontSize = 36,
                TextColor = (Color)Application.Current.Resources["NormalTextColor"],
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(graphAndTargetListTitle, 1);

            topButtonGrid.Children.Add(graphAndTargetListTitle);

            Label templateFileNameLabel = new Label
            {
                FontSize = 16,
                TextColor = (Color)Application.Current.Resources["NormalTextColor"],
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(10, 0),
                MaxLines = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            templateFileNameLabel.SetBinding(Label.TextProperty, "TemplateFileName");

            Frame templateFileFrame = new Frame
            {
                HeightRequest = 42,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                WidthRequest = 200,
                BackgroundColor = Color.Transparent,
                BorderColor = (Color)Application.Current.Resources["BorderColorB4B4B4"],
                Padding = new Thickness(0),
                IsClippedToBounds = true,
                Content = templateFileNameLabel
            };
            Grid.SetColumn(templateFileFrame, 3);

            topButtonGrid.Children.Add(templateFileFrame);

            Button BackButton = new Button
            {
                Text = GlobalizationResources.BACK,
                HeightRequest = 45,
                WidthRequest = 102,
                BackgroundColor = (Color)Application.Current.Resources["BackgroundColor121212"],
                VerticalOptions = LayoutOptions.Center,
                TextColor = (Color)Application.Current.Resources["NormalTextColor"],
                FontSize = 24,
                CornerRadius = 4,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(BackButton, 6);

            BackButton.Clicked += BackButtonClicked;

            topButtonGrid.Children.Add(BackButton);

            Button proceedButton = new Button
            {
                Text = GlobalizationResources.PROCEED,
                HeightRequest = 45,
                WidthRequest = 151,
                BackgroundColor = Color.FromRgb(0, 166, 81),
                VerticalOptions = LayoutOptions.Center,
                TextColor = (Color)Application.Current.Resources["NormalTextColor"],
                FontSize = 24,
                CornerRadius = 4,
                HorizontalOptions = LayoutOptions.Center,
                MinimumWidthRequest = 156
            };
            Grid.SetColumn(proceedButton, 8);
            proceedButton.SetBinding(Button.CommandProperty, "Proceed");

            topButtonGrid.Children.Add(proceedButton);

            rootGrid.Children.Add(topButtonGrid);

            Grid dataGridLayout = new Grid
            {
                Padding = new Thickness(90, 30),
                RowSpacing = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                BackgroundColor = (Color)Application.Current.Resources["BackgroundColor121212"],
                Resources = new ResourceDictionary
                {
                    new Style(typeof(Frame))
                    {
                        Setters =
                        {
                            new Setter {Property = VisualElement.BackgroundColorProperty, Value = Application.Current.Resources["BackgroundColor2F2F2F"]},
                            new Setter {Property = Frame.CornerRadiusProperty, Value = 2f},
                            new Setter {Property = Xamarin.Forms.Layout.PaddingProperty, Value = new Thickness(0)}
                        }
                    },
                    new Style(typeof(Label))
                    {
                        Setters =
                        {
                            new Setter {Property = Label.TextColorProperty, Value = Application.Current.Resources["NormalTextColor"]}
                        }
                    }
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = new GridLength(400) },
                    new ColumnDefinition { Width = new GridLength(10) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            Grid.SetRow(dataGridLayout, 1);

            StackLayout topTabButtonsLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Spacing = -4
            };
            Grid.SetColumn(topTabButtonsLayout, 0);

            Button chartsButton = new Button
            {
                Text = GlobalizationResources.Charts,
                HeightRequest = 45,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 110,
                HorizontalOptions = LayoutOptions.Start,
                TextColor = (Color)Application.Current.Resources["NormalTextColor"],
                CornerRadius = 2,
                FontSize = 23
            };
            chartsButton.SetBinding(VisualElement.BackgroundColorProperty, "ChartsButtonColor");
            chartsButton.SetBinding(Button.CommandProperty, "DisplayChartsView");

            Button targetCellListButton = new Button
            {
                Text = GlobalizationResources.TargetCellList,
                HeightRequest = 45,
                VerticalOptions = LayoutOptions.Start,
                WidthRequest = 190,
                HorizontalOptions = LayoutOptions.Start,
                TextColor = (Color)Application.Current.Resources["NormalTextColor"],
                CornerRadius = 2,
                FontSize = 23
            };
            targetCellListButton.SetBinding(VisualElement.BackgroundColorProperty, "TargetCellListButtonColor");
            targetCellListButton.SetBinding(Button.CommandProperty, "DisplayCellListView");

            StackLayout tabSwitchButtonsLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 20,
                Children =
                {
                    chartsButton,
                    targetCellListButton
                }
            };

            topTabButtonsLayout.Children.Add(tabSwitchButtonsLayout);

            StackLayout chartsStackLayout = new StackLayout
            {
                StyleId = "ChartsStackLayout",
                Padding = new Thickness(12),
                Spacing = 10
            };
            chartsStackLayout.SetBinding(BindableLayout.ItemsSourceProperty, "ChartChannels");

            ScrollView chartsScrollView = new ScrollView
            {
                StyleId = "ScrollView",
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                Content = chartsStackLayout
            };

            Frame chartsScrollFrame = new Frame
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasShadow = false,
                Content = chartsScrollView
            };
            chartsScrollFrame.SetBinding(VisualElement.IsVisibleProperty, "ChartsIsCurrentTab");

            ChartChannelTemplateLoader chartChannelTemplateLoader = new ChartChannelTemplateLoader();
            DataTemplate chartChannelTemplate = new DataTemplate(chartChannelTemplateLoader.LoadDataTemplate);
            chartChannelTemplateLoader.parentValues = new object[]
            {
                chartChannelTemplate, chartsStackLayout, chartsScrollView, chartsScrollFrame,
                topTabButtonsLayout, dataGridLayout, rootGrid, this
            };
            chartChannelTemplateLoader.root = this;
            BindableLayout.SetItemTemplate(chartsStackLayout, chartChannelTemplate);

            ChartsStackLayout = chartsStackLayout;

            topTabButtonsLayout.Children.Add(chartsScrollFrame);

            SfDataGrid targetCellGrid = new SfDataGrid
            {
                StyleId = "TargetCellGrid",
                BackgroundColor = (Color)Application.Current.Resources["BackgroundColor232323"],
                FrozenColumnsCount = 1,
                SelectionUnit = SelectionUnit.Row,
                SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single,
                AllowSorting = true,
                AllowTriStateSorting = true,
                AllowDraggingColumn = true,
                AutoGenerateColumns = false,
                EnableDataVirtualization = true,
                HorizontalScrollBarVisibility = true,
                VerticalScrollBarVisibility = true,
                HeaderRowHeight = 65,
                GridStyle = new DefaultStyle
                {
                    HeaderBackgroundColor = (Color)Application.Current.Resources["BackgroundColor1E1E1E"],
                    HeaderForegroundColor = Color.White,
                    HeaderCellBorderWidth = 0,
                    RowBackgroundColor = Color.Transparent,
                    RowForegroundColor = Color.White,
                    SelectionBackgroundColor = (Color)Application.Current.Resources["BlueAccentColor"],
                    SelectionForegroundColor = Color.White,
                    GridLinesVisibility = GridLinesVisibility.Horizontal,
                    SwitchOffColor = Color.Gray,
                    SwitchOnColor = (Color)Application.Current.Resources["GreenAccentColor"],
                    CurrentCellBorderColor = (Color)Application.Current.Resources["GreenAccentColor"],
                    CurrentCellBorderWidth = 1
                }
            };
            targetCellGrid.SetBinding(SfDataGrid.ItemsSourceProperty, "TargetCellData");
            targetCellGrid.SetBinding(SfDataGrid.SelectedItemsProperty, new Binding("TargetCellDataSelectedItems", BindingMode.TwoWay));
            targetCellGrid.SelectionChanged += TargetCellGridSelectionChanged;

            GridTextColumn idColumn = new GridTextColumn
            {
                HeaderText = GlobalizationResources.ID,
                MappingName = "Index",
                AllowEditing = false,
                CellStyle = new Style(typeof(GridCell))
                {
                    Setters =
                    {
                        new Setter {Property = VisualElement.BackgroundColorProperty, Value = Application.Current.Resources["BackgroundColor1E1E1E"]},
                        new Setter {Property = GridCell.ForegroundProperty, Value = Color.White}
                    }
                }
            };
            targetCellGrid.Columns.Add(idColumn);

            TargetCellGrid = targetCellGrid;

            Frame cellListFrame = new Frame
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                HasShadow = false,
                Content = new Frame
                {
                    BackgroundColor = (Color)Application.Current.Resources["BackgroundColor232323"],
                    Margin = 12,
                    CornerRadius = 10,
                    HasShadow = false,
                    Content = targetCellGrid
                }
            };
            cellListFrame.SetBinding(VisualElement.IsVisibleProperty, "CellListIsCurrentTab");

            topTabButtonsLayout.Children.Add(cellListFrame);

            dataGridLayout.Children.Add(topTabButtonsLayout);

            Grid graphsGrid = new Grid
            {
                RowSpacing = 0,
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = new GridLength(50) },
                    new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }
                },
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                }
            };

            Label graphsTitle = new Label
            {
                Text = GlobalizationResources.Graphs,
                FontSize = 23,
                Margin = new Thickness(15, 10, 10, 0),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(graphsTitle, 0);
            Grid.SetColumn(graphsTitle, 0);
            graphsGrid.Children.Add(graphsTitle);

            Button refreshFilteringButton = new Button
            {
                Margin = new Thickness(0, 10, 0, 0),
                HeightRequest = 40,
                Padding = new Thickness(10),
                CornerRadius = 4,
                BackgroundColor = (Color)Application.Current.Resources["BackgroundColor232323"],
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Text = GlobalizationResources.RefreshFiltering
            };
            Grid.SetRow(refreshFilteringButton, 0);
            Grid.SetColumn(refreshFilteringButton, 1);
            refreshFilteringButton.SetBinding(Button.CommandProperty, "ApplyFiltering");
            graphsGrid.Children.Add(refreshFilteringButton);

            Label targetCellCountLabel = new Label
            {
                FontSize = 18
            };
            targetCellCountLabel.SetBinding(Label.TextProperty, "TargetCellCount");

            StackLayout targetCellCountLayout = new StackLayout
            {
                Margin = new Thickness(15, 16, 15, 0),
                VerticalOptions = LayoutOptions.Center,
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Label
                    {
                        FontSize = 18,
                        Text = GlobalizationResources.IdentifiedTargetCellCount
                    },
                    targetCellCountLabel
                }
            };
            Grid.SetRow(targetCellCountLayout, 0);
            Grid.SetColumn(targetCellCountLayout, 3);
            graphsGrid.Children.Add(targetCellCountLayout);

            FlexLayoutControl graphsLayout = new FlexLayoutControl
            {
                JustifyContent = FlexJustify.SpaceEvenly,
                Direction = FlexDirection.Row,
                Wrap = FlexWrap.Wrap,
                Margin = new Thickness(0, 0, 0, 10)
            };
            graphsLayout.SetBinding(BindableLayout.ItemsSourceProperty, "GraphViewCollection");

            ScrollView graphsScrollView = new ScrollView
            {
                StyleId = "ScrollView",
                Orientation = ScrollOrientation.Vertical,
                VerticalScrollBarVisibility = ScrollBarVisibility.Always,
                Content = graphsLayout
            };
            Grid.SetRow(graphsScrollView, 1);
            Grid.SetColumn(graphsScrollView, 0);
            Grid.SetColumnSpan(graphsScrollView, 4);

            Frame TargetCellFrame = new Frame
            {
                BackgroundColor = (Color)Application.Current.Resources["BackgroundColor2F2F2F"],
                CornerRadius = 2,
                Content = graphsGrid
            };
            Grid.SetColumn(TargetCellFrame, 2);

            GraphTemplateLoader graphTemplateLoader = new GraphTemplateLoader();
            DataTemplate graphTemplate = new DataTemplate(graphTemplateLoader.LoadDataTemplate);
            graphTemplateLoader.parentValues = new object[]
            {
                graphTemplate, graphsLayout, graphsScrollView, graphsGrid,
                TargetCellFrame, dataGridLayout, rootGrid, this
            };
            graphTemplateLoader.root = this;
            BindableLayout.SetItemTemplate(graphsLayout, graphTemplate);

            GraphsLayout = graphsLayout;

            graphsGrid.Children.Add(graphsScrollView);

            dataGridLayout.Children.Add(TargetCellFrame);

            rootGrid.Children.Add(dataGridLayout);

            Content = rootGrid;
        }
    }
}
namespace WelviTix.Views
{
    public partial class TargetCellGraphView_t : ContentView
    {
        private object LoadChartsViewTemplate()
        {
            return new ChartsView_t();
        }

        private object LoadGraphViewTemplate()
        {
            GraphView_t graphView = new GraphView_t();
            // A fixed 550x600 request with Grow 1 lets the wrapping SpaceEvenly flex layout
            // stretch each graph to fill spare row width.
            graphView.SetValue(VisualElement.WidthRequestProperty, 550.0);
            graphView.SetValue(VisualElement.HeightRequestProperty, 600.0);
            graphView.SetValue(FlexLayout.GrowProperty, 1f);
            return graphView;
        }

        /// <summary>
        /// Item template loaders for the DataTemplates InitializeComponent builds; each call makes
        /// a new view through the page's own template method.
        /// </summary>
        private sealed class ChartChannelTemplateLoader
        {
            public object[] parentValues;
            public TargetCellGraphView_t root;

            public object LoadDataTemplate()
            {
                return root.LoadChartsViewTemplate();
            }
        }

        private sealed class GraphTemplateLoader
        {
            public object[] parentValues;
            public TargetCellGraphView_t root;

            public object LoadDataTemplate()
            {
                return root.LoadGraphViewTemplate();
            }
        }
    }
}
