/*
 * Code-behind that links a chart's picker and selection-zoom gestures to the GraphViewModel_t held
 * in BindingContext. Starting a selection zoom clears any existing selection. Ending one collects
 * the scatter points inside the dragged rectangle as SelectionData, resets the zoom/pan behavior
 * and reapplies axis intervals from currentZoom.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfChart.XForms;
using WelviTix.ViewModels;

namespace WelviTix.Views.Graphing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CopyView_t : ContentView
    {
        public CopyView_t()
        {
            InitializeComponent();
        }

        private void PickerSelectedIndexChanged(object sender, System.EventArgs e)
        {
            // BindingContext must be a GraphViewModel_t, or the cast throws.
            GraphViewModel_t viewModel = (GraphViewModel_t)BindingContext;
            viewModel.UpdateZoomData();
        }

        private void SfChartSelectionZoomStart(object sender, ChartSelectionZoomEventArgs e)
        {
            GraphViewModel_t viewModel = (GraphViewModel_t)BindingContext;
            
            // After the zoom has started, clear any previous selection.
            if (!(viewModel.SelectionData is IList<object> selectedData))
                return;
           
            // The pattern match has already returned for a null or non-list SelectionData, so only
            // a non-empty list gets cleared.
            if (viewModel.SelectionData != null && selectedData.Count > 0)
            {
                viewModel.SelectionData = null;
                viewModel.UpdateCellSelection();
            }
        }

        private void SfChartSelectionZoomEnd(object sender, ChartSelectionZoomEventArgs e)
        {
            // Update the SelectionData property with zoomed data. 

            Syncfusion.SfChart.XForms.Rect zoomedRect = e.ZoomRect;
            // Turns corner coordinates into origin plus size, e.g. Left 2, Right 5, Top 1, Bottom
            // 4 gives width 3, height 3.
            Rectangle zoomedRectangleData = new Rectangle(zoomedRect.Left, zoomedRect.Top, zoomedRect.Right - zoomedRect.Left, zoomedRect.Bottom - zoomedRect.Top);
            GraphViewModel_t viewModel = (GraphViewModel_t)BindingContext;
            viewModel.SelectionData = ScatterSeries.GetDataPoints(zoomedRectangleData);

            
            viewModel.UpdateCellSelection();

            // Reset the ZoomPan Behavior
            ZoomPan.Reset();

            // Runs after the reset, so intervals derived from currentZoom are applied last.
            viewModel.UpdateAxisIntervals(viewModel.currentZoom);
        }
    }
}
