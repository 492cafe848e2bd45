namespace WelviTix.Views
{
    using Xamarin.Forms;

    public partial class TargetCellGraphView_t : ContentView
    {
        private static readonly ColorConverter_t colorConverter = new ColorConverter_t();

        private object LoadChartsViewTemplate()
        {
            ChartsView_t _ = new ChartsView_t();
            return _;
        }

        /// <summary>
        /// Each call builds a new panel, so every graph instance gets its own view.
        /// </summary>
        private object LoadGraphViewTemplate()
        {
            GraphView_t _ = new GraphView_t();
            // The 550 by 600 size is only the starting basis; FlexLayout.Grow of 1 lets the panel
            // expand into any spare space in its row.
            _.SetValue(VisualElement.WidthRequestProperty, 550.0);
            _.SetValue(VisualElement.HeightRequestProperty, 600.0);
            _.SetValue(FlexLayout.GrowProperty, 1f);
            return _;
        }
    }
}
