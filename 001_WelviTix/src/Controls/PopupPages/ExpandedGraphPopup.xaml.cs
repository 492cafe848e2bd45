/*
 * Shows a graph view model in a popup page whose chart axes can be narrowed to a given zoom
 * rectangle. The constructor binds the model and sets axis spacing and bounds, and the close
 * button pops the popup off the navigation stack.
 */
using System;

using Syncfusion.SfChart.XForms;
using Rect = Syncfusion.SfChart.XForms.Rect;

using Rg.Plugins.Popup.Services;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using WelviTix.ViewModels;

namespace WelviTix.Controls.PopupPages
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ExpandedGraphPopup_t : Rg.Plugins.Popup.Pages.PopupPage
	{
		public ExpandedGraphPopup_t(GraphViewModel_t viewModel, Rect zoomRectIn)
		{
			InitializeComponent();

			BindingContext = viewModel;

            Rect zoomRect = zoomRectIn;
            // Grid spacing comes from each axis span and INTERVAL_COUNT via the view model helper,
            // and is set even when the rectangle is all zero.
            GraphYAxis.Interval = GraphViewModel_t.CalculateLineInterval(zoomRect.Top, zoomRect.Bottom, INTERVAL_COUNT);
            GraphXAxis.Interval = GraphViewModel_t.CalculateLineInterval(zoomRect.Left, zoomRect.Right, INTERVAL_COUNT);
            // An all-zero rectangle leaves the axis bounds as the chart sets them. Any nonzero
            // edge applies all four edges, with Top as the Y minimum and Bottom as the Y maximum.
            if (zoomRect.Left != 0.0 || zoomRect.Top != 0.0 || zoomRect.Right != 0.0 || zoomRect.Bottom != 0.0)
            {
                GraphXAxis.Minimum = zoomRect.Left;
                GraphXAxis.Maximum = zoomRect.Right;
                GraphYAxis.Minimum = zoomRect.Top;
                GraphYAxis.Maximum = zoomRect.Bottom;
            }
		}

		private async void CloseButtonClicked(object sender, EventArgs e)
		{
			// Passing true animates the popup's removal.
			await PopupNavigation.Instance.PopAsync(true);
		}

        private const int INTERVAL_COUNT = 35;
	}
}
