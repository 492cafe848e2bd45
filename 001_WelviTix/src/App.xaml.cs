using System;
using System.IO;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using WelviTix.Controls.PopupPages;
using WelviTix.Interface;
using WelviTix.Models;
using WelviTix.Views;

namespace WelviTix
{
    /// <summary>
    /// The shared application: each platform head makes it with its own IPlatform.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        /// <summary>
        /// The file's existence records that the End User License Agreement was accepted.
        /// </summary>
        public static readonly string EULA_ACCEPTANCE_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EulaAccepted.txt");

        public static IPlatform PlatformInterface;

        public App(IPlatform platform)
        {
            // Set before any model is made, since the models read it.
            PlatformInterface = platform;
            InitializeComponent();

            MainModel_t appModel = new MainModel_t();
            MainPage = new SplashPageView(appModel);

            // A results file named at start (file activation) is opened now; its move to the
            // document information page is replayed once the main window exists.
            if (!String.IsNullOrEmpty(platform.Arguments))
            {
                appModel.OpenPreviousResultsFileHelperAsync(platform.Arguments);
            }
        }

        /// <summary>
        /// Shows the End User License Agreement until it has been accepted.
        /// </summary>
        public static void CheckForEulaAcceptance()
        {
            if (!File.Exists(EULA_ACCEPTANCE_PATH))
            {
                PopupNavigation.Instance.PushAsync(new EulaPopup());
            }
        }
    }
}
