/*
 * Hosts a chart and its settings menu. Tapping settings builds a menu popup whose commands each
 * close the menu, then copy the graph image, open an expanded view or axis editor, or add or
 * remove a graph through the view model. The view model is cast from BindingContext each time a
 * command runs, so it must be a GraphViewModel_t by then. The axis editor reports zoom changes
 * back through UpdateParentZoom.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelviTix.ViewModels;

using Syncfusion.SfChart.XForms;
using Rect = Syncfusion.SfChart.XForms.Rect;
using Syncfusion.SfDataGrid.XForms;


using WelviTix.Controls.PopupPages;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;

namespace WelviTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GraphView_t : ContentView
    {     
        public GraphView_t()
        {
            InitializeComponent();
        }

        private void CopyButtonClicked(object sender, EventArgs e)
        {
            // Only UWP and macOS copy anything, each from its own element. On other platforms the
            // button does nothing, and the copy call is not awaited.
            if(Device.RuntimePlatform == "UWP")
                App.PlatformInterface.CopyImageToClipboardAsync(GraphFrameUWP);

            else if(Device.RuntimePlatform == "macOS")
                App.PlatformInterface.CopyImageToClipboardAsync(GraphContentViewMacOS);
        }

        private async void GraphSettingsButtonClicked(object sender, EventArgs e)
        {
            GraphMenuPopup_t popup = new GraphMenuPopup_t(SettingsButton);
            popup.CopyGraphCommand = new Command(async () => {
                // The menu is popped before the action runs, so the next popup opens on a stack
                // without the menu.
                await PopupNavigation.Instance.PopAsync();
                CopyButtonClicked(this, null);
            });

            popup.ExpandGraphCommand = new Command(async () => {
                await PopupNavigation.Instance.PopAsync();

                GraphViewModel_t viewModel = (GraphViewModel_t)this.BindingContext;
                // Passing currentZoom makes the expanded view open at the same axis range as this
                // chart.
                ExpandedGraphPopup_t expandedView = new ExpandedGraphPopup_t(viewModel, viewModel.currentZoom);
                await PopupNavigation.Instance.PushAsync(expandedView);
            });

            popup.EditAxesCommand = new Command(async () => {
                await PopupNavigation.Instance.PopAsync();

                GraphViewModel_t viewModel = (GraphViewModel_t)this.BindingContext;
                // Passing this lets the settings popup call UpdateParentZoom. defaultZoom is
                // passed alongside currentZoom.
                GraphSettingsPopup_t graphSettings = new GraphSettingsPopup_t(this, viewModel.currentZoom, viewModel.defaultZoom);
                await PopupNavigation.Instance.PushAsync(graphSettings);
            });

            popup.AddGraphCommand = new Command(async () => {
                await PopupNavigation.Instance.PopAsync();
                GraphViewModel_t viewModel = (GraphViewModel_t)this.BindingContext;
                viewModel.AddGraph();
            });

            popup.RemoveGraphCommand = new Command(async () => {
                await PopupNavigation.Instance.PopAsync();
                GraphViewModel_t viewModel = (GraphViewModel_t)this.BindingContext;
                viewModel.RemoveGraph();
            });

            // Any popups already open are closed first, so the menu is the only one on the stack.
            if (PopupNavigation.Instance.PopupStack.Count > 0)
                await PopupNavigation.Instance.PopAllAsync(true);

            await PopupNavigation.Instance.PushAsync(popup, true);
        }

        //used by the graph settings popup to update the UI when the zoom fields are changed
        public void UpdateParentZoom(Rect rect)
        {
            GraphViewModel_t viewModel = (GraphViewModel_t)this.BindingContext;
            // The view model turns the rectangle into axis ranges.
            viewModel.UpdateAxesFromRectangle(rect);
        }
    }
}
