/*
 * Defines a popup page with five bindable command properties and a constructor that places its
 * content at a caller-given offset. Callers set or bind the commands, each defaulting to null. The
 * constructor loads the XAML, applies a fade animation and moves the element named PopupItem by
 * its left and top margin.
 */
using System.Windows.Input;
using Rg.Plugins.Popup.Animations;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FileMenuPopup_t : PopupPage
    {
        /// <summary>
        /// Each command is registered one-way with a null default, so a bound command flows from
        /// the binding source into the page, and the getter returns null until one is set.
        /// </summary>
        public static readonly BindableProperty SaveTemplateCommandProperty =
            BindableProperty.Create("SaveTemplateCommand", typeof(ICommand), typeof(FileMenuPopup_t), null, BindingMode.OneWay);
        public ICommand SaveTemplateCommand
        {
            get { return (ICommand)GetValue(SaveTemplateCommandProperty); }
            set { SetValue(SaveTemplateCommandProperty, value); }
        }

        public static readonly BindableProperty SaveResultsCommandProperty =
            BindableProperty.Create("SaveResultsCommand", typeof(ICommand), typeof(FileMenuPopup_t), null, BindingMode.OneWay);
        public ICommand SaveResultsCommand
        {
            get { return (ICommand)GetValue(SaveResultsCommandProperty); }
            set { SetValue(SaveResultsCommandProperty, value); }
        }

        public static readonly BindableProperty CloseResultsCommandProperty =
            BindableProperty.Create("CloseResultsCommand", typeof(ICommand), typeof(FileMenuPopup_t), null, BindingMode.OneWay);
        public ICommand CloseResultsCommand
        {
            get { return (ICommand)GetValue(CloseResultsCommandProperty); }
            set { SetValue(CloseResultsCommandProperty, value); }
        }

        public static readonly BindableProperty NewResultsCommandProperty =
            BindableProperty.Create("NewResultsCommand", typeof(ICommand), typeof(FileMenuPopup_t), null, BindingMode.OneWay);
        public ICommand NewResultsCommand
        {
            get { return (ICommand)GetValue(NewResultsCommandProperty); }
            set { SetValue(NewResultsCommandProperty, value); }
        }

        public static readonly BindableProperty OpenResultsCommandProperty =
            BindableProperty.Create("OpenResultsCommand", typeof(ICommand), typeof(FileMenuPopup_t), null, BindingMode.OneWay);
        public ICommand OpenResultsCommand
        {
            get { return (ICommand)GetValue(OpenResultsCommandProperty); }
            set { SetValue(OpenResultsCommandProperty, value); }
        }

        public FileMenuPopup_t (double posX, double posY)
		{
			// Must run first, because named XAML elements such as PopupItem are only assigned once
			// the XAML is loaded.
			InitializeComponent ();
            Animation = new FadeAnimation();
            // Only the left and top sides are set. For example, posX 120 and posY 40 place
            // PopupItem 120 units from the left and 40 from the top, with right and bottom left at
            // 0.
            PopupItem.Margin = new Thickness(posX, posY, 0, 0);
        }
    }
}
