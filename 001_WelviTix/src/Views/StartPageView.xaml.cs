/*
 * Code-behind for a Xamarin.Forms view whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartPageView : ContentView
    {
        public StartPageView()
        {
            // Builds the XAML-declared elements, so they exist before anything uses them.
            InitializeComponent();
        }
    }
}
