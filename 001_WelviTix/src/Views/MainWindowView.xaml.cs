/*
 * Code-behind for the main window that slides a navigation menu in and out over a dimming filter
 * layer, moves a highlight frame between four menu items, and opens file and help popups next to
 * their buttons. The navMenuExpanded flag is flipped by the expand tap and cleared by a tap on the
 * filter, while currentHighlight records which highlight frame is on screen so each item tap can
 * slide it away before sliding in the new one. The file popup's commands each dismiss the popup
 * and then hand the work to the view model or to Navigator.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using WelviTix.Controls.PopupPages;
using WelviTix.ViewModels;
using WelviTix.Utilities;
using Rg.Plugins.Popup.Services;

namespace WelviTix.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MainWindowView
    {
        /// <summary>
        /// Starts as DocumentInfoHighlight and is replaced by every item tap handler, so it always
        /// names the last frame slid into view.
        /// </summary>
        private Frame currentHighlight;
        private bool navMenuExpanded = false;

        public MainWindowView()
		{
			InitializeComponent();
            App.CheckForEulaAcceptance();

			currentHighlight = DocumentInfoHighlight;
            
            // Slides the other three highlights 350 units left so that only the document info
            // highlight is visible at startup.
            DeselectMenuItemAnimation(TemplateFileConfigHighlight);
            DeselectMenuItemAnimation(TargetCellGraphHighlight);
            DeselectMenuItemAnimation(TargetCellConfirmationHighlight);
			// The menu items stay collapsed and hidden until the menu is first opened.
			NavMenuItems.WidthRequest = 0;
            NavMenuItems.IsVisible = false;
        }

        //NAV MENU ANIMATIONS
        private void ExpandMenuTapped(object sender, EventArgs e)
        {
            // The animations are async void and are not awaited, so the flag changes as soon as
            // the animation starts, not when it finishes.
            if (navMenuExpanded) 
            {
                CloseNavMenuAnimation();
                navMenuExpanded = false;
            }
            else
            {
                OpenNavMenuAnimation();
                navMenuExpanded = true;
            }
        }

        /// <summary>
        /// Shows the filter and fades it to 0.3 over 250 ms, jumps the menu 350 left with zero
        /// duration, widens the items to 350 and springs the menu back to 0 over 800 ms, so the
        /// menu slides in from off-screen.
        /// </summary>
        private async void OpenNavMenuAnimation()
        {
        	FilterLayer.IsVisible = true;
            await FilterLayer.FadeTo(0.3, 250);
            await NavMenu.TranslateTo( -350, 0, 0);
            
            NavMenuItems.IsVisible = true;

            NavMenuItems.WidthRequest = 350;
            await NavMenu.TranslateTo(0, 0, 800, Easing.SpringOut);
        }

        /// <summary>
        /// Reverses the open sequence, and hides the filter only at the end, after the menu has
        /// snapped back to 0 with its items collapsed.
        /// </summary>
        private async void CloseNavMenuAnimation()
        {
            await FilterLayer.FadeTo(0, 250);
            await NavMenu.TranslateTo(-345, 0, 400, Easing.Linear);

            NavMenuItems.WidthRequest = 0;
            NavMenuItems.IsVisible = false;

            await NavMenu.TranslateTo(0, 0, 0, Easing.Linear);
            FilterLayer.IsVisible = false;
        }

        //MENU ITEM HIGHLIGHT ANIMATIONS
        private void DeselectMenuItemAnimation(VisualElement highlight)
		{
			// Not awaited, so the deselect and select in each tap handler run at the same time,
			// both lasting 800 ms.
			highlight.TranslateTo(-350, 0, 800, Easing.SinOut);
		}

        private void SelectMenuItemAnimation(VisualElement highlight)
        {
			highlight.TranslateTo(0, 0, 800, Easing.SinOut);
        }

        public void DocumentInfoTapped(object sender, EventArgs e)
		{
			DeselectMenuItemAnimation(currentHighlight);
			SelectMenuItemAnimation(DocumentInfoHighlight);
			currentHighlight = DocumentInfoHighlight;
		}

        public void TemplateFileConfigTapped(object sender, EventArgs e)
		{
			DeselectMenuItemAnimation(currentHighlight);
			SelectMenuItemAnimation(TemplateFileConfigHighlight);
			currentHighlight = TemplateFileConfigHighlight;
		}

        public void TargetCellGraph_Tapped(object sender, EventArgs e)
		{
			DeselectMenuItemAnimation(currentHighlight);
			SelectMenuItemAnimation(TargetCellGraphHighlight);
			currentHighlight = TargetCellGraphHighlight;
		}

		public void TargetCellConfirm_Tapped(object sender, EventArgs e)
		{
			DeselectMenuItemAnimation(currentHighlight);
			SelectMenuItemAnimation(TargetCellConfirmationHighlight);
			currentHighlight = TargetCellConfirmationHighlight;
		}

        /// <summary>
        /// A tap on the dimmed filter closes the menu and clears the flag, just as a second tap on
        /// the expand button does.
        /// </summary>
        public void FilterLayer_Tapped(object sender, EventArgs e)
        {
            CloseNavMenuAnimation();
            navMenuExpanded = false;
        }

        //OTHER BUTTONS
        private async void FileButton_Tapped(object sender, EventArgs e)
        {
            // Example: a button at X=20, Y=15 places the popup at (30, 40), because Y is doubled
            // before the offset is added.
            double xPositionPopup = FileButton.X + 10;
            double yPositionPopup = (FileButton.Y * 2) + 10; //weird thing with Y

            // The cast throws if BindingContext is not a MainWindowViewModel_t.
            MainWindowViewModel_t vm = (MainWindowViewModel_t)BindingContext;

            FileMenuPopup_t popup = new FileMenuPopup_t(xPositionPopup, yPositionPopup);

            // Each command pops the popup before running its action; of the helpers, only
            // OpenResultsFileHelper is awaited.
            popup.SaveTemplateCommand = new Command(async () => 
            {
                await PopupNavigation.Instance.PopAsync();
                vm.SaveTemplateFileHelper();
            });

            popup.SaveResultsCommand = new Command(async () => 
            {
                await PopupNavigation.Instance.PopAsync();
                vm.SaveResultsFileHelper();
            });

            popup.CloseResultsCommand = new Command(async () =>
            {
                await PopupNavigation.Instance.PopAsync();
                Navigator.Notify("GoToStartPageView", null);
            });

            popup.NewResultsCommand = new Command(async () => 
            {
                await PopupNavigation.Instance.PopAsync();
                vm.NewResultsFileHelper();
            });

            popup.OpenResultsCommand = new Command(async () => 
            {
                await PopupNavigation.Instance.PopAsync();
                await vm.OpenResultsFileHelper();

            });


            await PopupNavigation.Instance.PushAsync(popup);
        }

        private async void HelpButton_Tapped(object sender, EventArgs e)
        {
            double xPositionPopup = HelpButton.X + 10;
            double yPositionPopup = (HelpButton.Y * 2) + 10; //weird thing with Y

            HelpMenuPopup_t popup = new HelpMenuPopup_t(xPositionPopup, yPositionPopup);

            // Replaces the help popup with a fresh EulaPopup.
            popup.ViewEulaCommand = new Command(async () =>
            {
                await PopupNavigation.Instance.PopAsync();
                await PopupNavigation.Instance.PushAsync(new EulaPopup());
            });

            await PopupNavigation.Instance.PushAsync(popup);
        }
    }
}
