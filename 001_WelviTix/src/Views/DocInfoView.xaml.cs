/*
 * A Xamarin.Forms view whose back button sends a "GoToStartPageView" notification through
 * Navigator.
 */
using WelviTix.Utilities;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DocInfoView_t : ContentView
    {
        
        public DocInfoView_t()
        {
            // Builds the XAML-defined controls, so the back button can raise its click handler.
            InitializeComponent();

            
        }

        private void BackButtonClicked(System.Object sender, System.EventArgs e)
        {
            // Passes null because the notification has no payload.
            Navigator.Notify("GoToStartPageView" , null);            
        }
    }
}
