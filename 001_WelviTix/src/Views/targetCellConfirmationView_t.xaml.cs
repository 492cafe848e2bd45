using System;
using System.Linq;
using Syncfusion.XForms.Core;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

using WelviTix.Utilities;
using WelviTix.Models;
using WelviTix.ViewModels;

namespace WelviTix.Views
{
    /// <summary>
    /// This class is the code-behind for the TargetCellConfirmationView.xaml XAML file.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TargetCellConfirmationView_t : ContentView
    {
        #region Constants

        public const double THUMBNAIL_SIZE = 110;

        private const double PIXELS_PER_TILE = 16.6; // The number of device pixels that represent each section/tile of the slide.
        private const double ELLIPSE_SIZE = 10;      // The diameter of the ellipses drawn on the slide to identify cells.
        private const double COMMENT_WIDTH = 150;    // The width of the width of the comment column.

        #endregion

        #region Fields

        public TargetCellConfirmationViewModel_t targetCellConfirmationViewModel_t;
        private Xamarin.Forms.Shapes.Ellipse cellIndicator;

        /// <summary>
        /// The dimensions of the virtual slide-as it appears in this view.
        /// </summary>
        private double gridWidth;
        private double gridHeight;

        /// <summary>
        /// The nominal WxH of the images captured in this slide-in microns.  Note that this does not take into consideration the potential for capturing more microns in a tile
        /// than the nominal template settings.
        /// </summary>
        double imgWidth;
        double imgHeight;

        private static readonly ColorConverter_t colorConverter = new ColorConverter_t();

        #endregion

        #region Constructor

        /*
         * The Constructor for the TargetCellConfirmationView_t class.
         */
        public TargetCellConfirmationView_t()
        {
            InitializeComponent();
            // Removing the handler before adding it keeps it from being attached twice, which
            // would run the check twice per drag.
            DataGrid.QueryColumnDragging -= GridQueryColumnDragging;
            DataGrid.QueryColumnDragging += GridQueryColumnDragging;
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
                e.Cancel = true;
            }

            // Disallow moving any column from location 0, 1 or 2
            if ((e.From == 0 || e.From == 1 || e.From == 2) && e.Reason == QueryColumnDraggingReason.DropStart)
            {
                e.Cancel = true;
            }
        }

        /*
         * Update the view of the virtual slide.
         */
        public void UpdateSlide()
        {
            // Slide size in microns is the image pixel size times the micron-per-pixel scale. For
            // example, 1000 px × 0.5 = 500 µm.
            imgHeight = ResultsManagerModel.results.ImageSize.Height * TemplateManagerModel.templateSettings.ImageInformation.MicronPerPixelScale;
            imgWidth = ResultsManagerModel.results.ImageSize.Width * TemplateManagerModel.templateSettings.ImageInformation.MicronPerPixelScale;
            // When stacked, one image covers a single tile, so the size is multiplied by the tile
            // counts to span the whole slide. For example, 500 µm × 4 rows = 2000 µm.
            if (TemplateManagerModel.templateSettings.ImageInformation.PreferStacked == true)
            {
                imgHeight *= TemplateManagerModel.templateSettings.ImageInformation.RowTileCount;
                imgWidth *= TemplateManagerModel.templateSettings.ImageInformation.ColumnTileCount;
            }

            // View size is the tile count times PIXELS_PER_TILE. For example, 10 rows × 16.6 =
            // 166.
            gridHeight = TemplateManagerModel.templateSettings.ImageInformation.RowTileCount * PIXELS_PER_TILE;
            gridWidth = TemplateManagerModel.templateSettings.ImageInformation.ColumnTileCount * PIXELS_PER_TILE;

            // This clears SlideGrid, so it must run before the indicator is added. Otherwise the
            // indicator would be removed again.
            InitializeSlideViewGrid();

            // The indicator starts at -100,-100, outside the drawn grid, until a selected row
            // gives it a position.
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

            // Places the indicator for a row that is already selected. Without this call it would
            // stay hidden until the selection next changes.
            SetCellLocationOnSlide();
        }

        /*
         * The the table of cell results.
         */
        public void UpdateTable(string[] headers, string[] members)
        {
            Style cs;
            // Columns are rebuilt from scratch, so repeated calls replace the table instead of
            // appending to it.
            DataGrid.Columns.Clear();

            // First the non-target cells (while defining a common style)
            for (int i = 0; i < UIConstants.MEMBER_SPECIAL.Length; i++)
            {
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
                // Column 0 is the editable confirmation flag. It is a switch on UWP and a checkbox
                // template on macOS. Other platforms add no column for it.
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
                cs = new Style(typeof(GridCell));
                cs.Setters.Add(new Setter
                {
                    Property = BackgroundColorProperty,
                    Value = (Color)Application.Current.Resources["BackgroundColor1E1E1E"]
                });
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
            SetCellLocationOnSlide();
        }

        /*
         * Calculate the location of the indicator showing the selected row on the slide.
         */
        private void SetCellLocationOnSlide()
        {
            uint index;
            double x, y;

            // A selection that is not a CellResults_t, or no selection at all, leaves the
            // indicator unchanged.
            if (DataGrid.SelectedItem is CellResults_t cs)
            {
                index = cs.Index;
            }
            else
            {
                return;
            }

            ResultsManagerModel.results.CellIdentificationResults.GetCellLocation(index, out x, out y);

            // A negative coordinate means no location is used, and the size checks avoid dividing
            // by zero before the slide size is known. In either case the indicator stays where it
            // was.
            if (x >= 0 && y >= 0 && imgHeight > 1e-7 && imgWidth > 1e-7)
            {
                // Set the location of the ellipse depends on where it was picked
                double yy = y * gridHeight / imgHeight;
                double xx = x * gridWidth / imgWidth;
                // Subtracting half of ELLIPSE_SIZE (5) centres the marker on the point instead of
                // putting its top-left corner there. For example, xx = 83 gives TranslationX = 78,
                // and the 10-unit ellipse spans 78 to 88.
                cellIndicator.TranslationY = yy - 5;
                cellIndicator.TranslationX = xx - 5;
            }
        }

        /*
         * Draw ellipses at the locations of cells identified by the algorithm.
         */
        private void CreateEllipses()
        {
            foreach (CellResults_t cell in ResultsManagerModel.results.CellIdentificationResults.Cells)
            {
                // Uses the same micron-to-view scaling as SetCellLocationOnSlide, so each mark
                // lines up with the selection indicator.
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

            SlideGrid.Children.Clear();

            uint cols = TemplateManagerModel.templateSettings.ImageInformation.ColumnTileCount;
            uint rows = TemplateManagerModel.templateSettings.ImageInformation.RowTileCount;

            // When this returns non-zero, twice as many row lines are drawn. gridHeight, which
            // positions the markers, is not changed by this.
            if(MainModel_t.GetNorvenoKludge() != 0)
            {
                rows = rows * 2;
            }

            // Using <= draws rows + 1 lines, so the bottom edge is closed. For example, 10 rows
            // gives 11 lines.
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

            // Using <= draws cols + 1 vertical lines, which closes the right edge.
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
