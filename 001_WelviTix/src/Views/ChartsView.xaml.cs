/*
 * Code-behind for a compiled XAML content view.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChartsView_t : ContentView
    {
        public ChartsView_t()
        {
            // Builds the elements declared in XAML.
            InitializeComponent();
        }
    }
}
