/*
 * Releases the UWP renderers of a Xamarin.Forms element and of all its descendants. Each
 * descendant that is a visual element with a renderer has that renderer disposed and detached. The
 * element's own renderer is looked up first but disposed last, so children are released before
 * their parent.
 */
using WelviTix.Utilities;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Principal;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Data;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;
using Xamarin.Forms.Platform.UWP;

namespace WelviTix.UWP
{
    public static class Extensions
    {
        internal static void Cleanup(this global::Xamarin.Forms.VisualElement self)
        {
            if (self == null)
                throw new System.ArgumentNullException("self");

            // Captured before the loop, but only disposed after every descendant renderer has been
            // released.
            var oldRenderer = global::Xamarin.Forms.Platform.UWP.Platform.GetRenderer(self);

            foreach (var child in self.Descendants())
            {
                // Descendants that are not visual elements have no renderer here, so they are
                // skipped.
                var ve = child as global::Xamarin.Forms.VisualElement;
                if (ve == null)
                    continue;

                var renderer = global::Xamarin.Forms.Platform.UWP.Platform.GetRenderer(ve);
                if (renderer != null)
                {
                    renderer.Dispose();
                    // Clearing the association keeps a disposed renderer from being returned again
                    // for this element.
                    global::Xamarin.Forms.Platform.UWP.Platform.SetRenderer(ve, null);
                }
            }

            if (oldRenderer != null)
            {
                oldRenderer.Dispose();
                global::Xamarin.Forms.Platform.UWP.Platform.SetRenderer(self, null);
            }
        }
    }
}
