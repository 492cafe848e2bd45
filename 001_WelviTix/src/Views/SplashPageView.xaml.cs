/*
 * After a delay, replaces the splash page with the main window, bound to a view model built from
 * the passed-in model.
 */
using WelviTix.Models;
using WelviTix.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SplashPageView : ContentPage
    {
        public MainModel_t appModel;
        public SplashPageView(MainModel_t appModelIn)
        {
            InitializeComponent();
            appModel = appModelIn;
            // Not awaited: the constructor returns at once and the page swap follows about 1000 ms
            // later.
            DelayActionAsync(1000);
        }
        public async System.Threading.Tasks.Task DelayActionAsync(int delay)
        {
            await System.Threading.Tasks.Task.Delay(delay);

            Application.Current.MainPage = new MainWindowView();
            Application.Current.MainPage.BindingContext = new MainWindowViewModel_t(appModel);

            // Called only once the new page and its binding context exist.
            Utilities.Navigator.Renotify();
        }
    }
}
