// Stand-in for Rg.Plugins.Popup's PopupPage and popup animations (the package cannot be had here).
// Written from WelviTix's uses only: the properties its popups set in XAML and code.
using Rg.Plugins.Popup.Interfaces.Animations;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Interfaces.Animations
{
    /// <summary>
    /// What a popup's Animation property holds. Nothing is drawn here, so it has no members.
    /// </summary>
    public interface IPopupAnimation
    {
    }
}

namespace Rg.Plugins.Popup.Animations
{
    /// <summary>
    /// The fade a popup opens and closes with.
    /// </summary>
    public class FadeAnimation : IPopupAnimation
    {
        public FadeAnimation()
        {
        }
    }
}

namespace Rg.Plugins.Popup.Pages
{
    /// <summary>
    /// A page shown above the current page by PopupNavigation.Instance. The host decides what a
    /// click outside the popup does from CloseWhenBackgroundIsClicked.
    /// </summary>
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty = BindableProperty.Create(
            nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public static readonly BindableProperty IsAnimationEnabledProperty = BindableProperty.Create(
            nameof(IsAnimationEnabled), typeof(bool), typeof(PopupPage), true);

        public static readonly BindableProperty AnimationProperty = BindableProperty.Create(
            nameof(Animation), typeof(IPopupAnimation), typeof(PopupPage), null);

        public bool CloseWhenBackgroundIsClicked
        {
            get { return (bool)GetValue(CloseWhenBackgroundIsClickedProperty); }
            set { SetValue(CloseWhenBackgroundIsClickedProperty, value); }
        }

        public bool IsAnimationEnabled
        {
            get { return (bool)GetValue(IsAnimationEnabledProperty); }
            set { SetValue(IsAnimationEnabledProperty, value); }
        }

        public IPopupAnimation Animation
        {
            get { return (IPopupAnimation)GetValue(AnimationProperty); }
            set { SetValue(AnimationProperty, value); }
        }
    }
}
