using Xamarin.Forms;

namespace WelviTix.Utilities
{
    public static class ScreenCoords
    {
        // gets screen coordinates of the calling 'view', tested and works a dozen times, i promise! 
        public static Point GetScreenCoords(this VisualElement view)
        {
            // Starts from the view's position relative to its parent and adds each ancestor's
            // offset up to the root.
            Point screenCoordinates = new Point(view.X, view.Y);

            //add labels center diplacement into final value
            while (true) {
                if (!(view.Parent is VisualElement parent))
                    break;

                //if you hit a scroll view
                if (view.Parent is ScrollView sv) {
                    // Subtracts the scroll position so that content scrolled out of view moves the
                    // result up or left.
                    screenCoordinates = screenCoordinates.Offset(
                        parent.X - sv.ScrollX,
                        parent.Y - sv.ScrollY
                        );

                    //'scroll to the top of the editor so that the old coordinate offset of the AnnotationEditor
                    // is added to the new one at the Root ContentPage level
                    if (Device.RuntimePlatform == "UWP")
                        sv.ScrollToAsync(parent.X, sv.ScrollY, false);

                    view = parent;
                    continue;
                }

                screenCoordinates = screenCoordinates.Offset(parent.X, parent.Y);
                view = parent;
            }
            return screenCoordinates;
        }
    }
}
