/*
 * Popup page that fades in and places its main frame at a caller-given offset, exposing a bindable
 * command for the XAML to invoke.
 */
using WelviTix.Resources.GlobalizationResources;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HelpMenuPopup_t : PopupPage
    {
        #region Bindable Properties
        /// <summary>
        /// The value defaults to null and binds one-way, so the command flows from the binding
        /// source into the popup.
        /// </summary>
        public static readonly BindableProperty ViewEulaCommandProperty = BindableProperty.Create(nameof(ViewEulaCommand), typeof(ICommand), typeof(HelpMenuPopup_t), null, BindingMode.OneWay);
        #endregion

        public HelpMenuPopup_t (double posX, double posY)
		{
			InitializeComponent();
            Animation = new FadeAnimation();

            // Runs after InitializeComponent, which creates MainFrame; posX and posY become left
            // and top margins, offsetting the frame from the page's top-left corner.
            this.MainFrame.Margin = new Thickness(posX, posY, 0, 0);
        }

        public ICommand ViewEulaCommand
        {
            // Going through SetValue lets bindings and property-change notifications see the
            // command.
            set { SetValue(ViewEulaCommandProperty, value); }
            get { return (ICommand)GetValue(ViewEulaCommandProperty); }
        }
    }
}
