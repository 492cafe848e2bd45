// Stand-in for Rg.Plugins.Popup's popup navigation (the package cannot be had here). Written from
// WelviTix's uses only: PopupNavigation.Instance's push, pop, pop all and PopupStack, and the
// INavigation.PopPopupAsync extension. No renderer exists, so the host learns what is shown from
// the Pushed and Popped events.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Events
{
    /// <summary>
    /// The popup that was pushed or popped.
    /// </summary>
    public class PopupNavigationEventArgs : EventArgs
    {
        public PopupNavigationEventArgs(PopupPage page)
        {
            Page = page;
        }

        public PopupPage Page { get; }
    }
}

namespace Rg.Plugins.Popup.Services
{
    using Rg.Plugins.Popup.Events;

    /// <summary>
    /// The stack of shown popups, last pushed on top. Every call runs at once on the calling
    /// (main) thread and returns a completed task.
    /// </summary>
    public sealed class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        private readonly List<PopupPage> popupStack = new List<PopupPage>();

        private PopupNavigation()
        {
        }

        /// <summary>
        /// Raised after a popup is put on top of the stack and has appeared.
        /// </summary>
        public event EventHandler<PopupNavigationEventArgs> Pushed;

        /// <summary>
        /// Raised after a popup is taken off the stack and has disappeared.
        /// </summary>
        public event EventHandler<PopupNavigationEventArgs> Popped;

        /// <summary>
        /// The shown popups, bottom first; the last one is on top.
        /// </summary>
        public IReadOnlyList<PopupPage> PopupStack => popupStack.AsReadOnly();

        /// <summary>
        /// Shows the page above everything else. Its parent becomes the application, so resources
        /// and bindings resolve as on a shown page.
        /// </summary>
        public Task PushAsync(PopupPage page, bool animate = true)
        {
            popupStack.Add(page);
            page.Parent = Application.Current;
            page.SendAppearing();
            Pushed?.Invoke(this, new PopupNavigationEventArgs(page));
            return Task.CompletedTask;
        }

        /// <summary>
        /// Closes the top popup. With none shown the returned task fails with
        /// InvalidOperationException, as popping an empty stack does; callers that do not await
        /// it are not stopped.
        /// </summary>
        public Task PopAsync(bool animate = true)
        {
            if (popupStack.Count == 0)
            {
                return Task.FromException(new InvalidOperationException("No popup is shown."));
            }
            RemoveTop();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Closes every popup, top first.
        /// </summary>
        public Task PopAllAsync(bool animate = true)
        {
            while (popupStack.Count > 0)
            {
                RemoveTop();
            }
            return Task.CompletedTask;
        }

        private void RemoveTop()
        {
            PopupPage page = popupStack[popupStack.Count - 1];
            popupStack.RemoveAt(popupStack.Count - 1);
            page.SendDisappearing();
            Popped?.Invoke(this, new PopupNavigationEventArgs(page));
        }
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtensions
    {
        /// <summary>
        /// Closes the top popup, whichever page's Navigation it is called on.
        /// </summary>
        public static Task PopPopupAsync(this INavigation sender, bool animate = true)
        {
            return PopupNavigation.Instance.PopAsync(animate);
        }
    }
}
