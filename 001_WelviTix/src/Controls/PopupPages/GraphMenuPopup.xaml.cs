/*
 * A popup menu that exposes five bindable commands for graph actions (copy, expand, edit axes,
 * add, remove), fades in, and places its content just below a given view. The constructor takes
 * the anchor view, reads its screen position, and sets the content's margin from it, so the menu
 * opens under the view that triggered it.
 */
using System.Windows.Input;
using WelviTix.Resources.GlobalizationResources;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Interfaces.Animations;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GraphMenuPopup_t
    {
        /// <summary>
        /// Each command wrapper reads and writes through its BindableProperty, so a page can bind a
        /// command to it. The getter returns null until a value is set.
        /// </summary>
        public ICommand CopyGraphCommand
        {
            get => (ICommand) GetValue(CopyGraphCommandProperty);
            set => SetValue(CopyGraphCommandProperty, value);
        }

        public ICommand ExpandGraphCommand
        {
            get => (ICommand) GetValue(ExpandGraphCommandProperty);
            set => SetValue(ExpandGraphCommandProperty, value);
        }

        public ICommand EditAxesCommand
        {
            get => (ICommand) GetValue(EditAxesCommandProperty);
            set => SetValue(EditAxesCommandProperty, value);
        }

        public ICommand AddGraphCommand
        {
            get => (ICommand) GetValue(AddGraphCommandProperty);
            set => SetValue(AddGraphCommandProperty, value);
        }

        public ICommand RemoveGraphCommand
        {
            get => (ICommand) GetValue(RemoveGraphCommandProperty);
            set => SetValue(RemoveGraphCommandProperty, value);
        }

        /// <summary>
        /// Every command property defaults to null and binds OneWay, so values flow from the
        /// binding source into the popup.
        /// </summary>
        public static readonly BindableProperty CopyGraphCommandProperty = BindableProperty.Create("CopyGraphCommand",
            typeof(ICommand), typeof(GraphMenuPopup_t), null, BindingMode.OneWay);

        public static readonly BindableProperty ExpandGraphCommandProperty = BindableProperty.Create(
            "ExpandGraphCommand", typeof(ICommand), typeof(GraphMenuPopup_t), null, BindingMode.OneWay);

        public static readonly BindableProperty EditAxesCommandProperty = BindableProperty.Create("EditAxesCommand",
            typeof(ICommand), typeof(GraphMenuPopup_t), null, BindingMode.OneWay);

        public static readonly BindableProperty AddGraphCommandProperty = BindableProperty.Create("AddGraphCommand",
            typeof(ICommand), typeof(GraphMenuPopup_t), null, BindingMode.OneWay);

        public static readonly BindableProperty RemoveGraphCommandProperty = BindableProperty.Create(
            "RemoveGraphCommand", typeof(ICommand), typeof(GraphMenuPopup_t), null, BindingMode.OneWay);

        public GraphMenuPopup_t(View button)
        {
            // This must run first: the named element PopupItem is only assigned during
            // InitializeComponent, so the margin line below depends on it.
            InitializeComponent();
            Animation = new FadeAnimation();
            var buttonLocation = Utilities.ScreenCoords.GetScreenCoords(button);
            // The left edge sits 200 units left of the anchor's X, and the top is at the anchor's
            // bottom. For example, an anchor at (300, 100) with height 40 gives a margin of (100,
            // 140, 0, 0).
            PopupItem.Margin = new Thickness(buttonLocation.X - 200, buttonLocation.Y + button.Bounds.Height, 0, 0);
        }
    }
}
