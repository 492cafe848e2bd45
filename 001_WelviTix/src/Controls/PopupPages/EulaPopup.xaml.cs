/*
 * Shows the localized license text in a popup, and when the accept button is clicked closes the
 * popup, logs the acceptance and creates the file at App.EULA_ACCEPTANCE_PATH if it is missing.
 */
using System;
using System.IO;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;

namespace WelviTix.Controls.PopupPages
{
    /// <summary>
    ///     Subclass of Popup that shows the End User License Agreement.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EulaPopup : Rg.Plugins.Popup.Pages.PopupPage
    {
        public EulaPopup()
        {
            InitializeComponent();
            MessageLabel.Text = GlobalizationResources.EndUserLicenseText;
        }

        private void AcceptButtonClicked(object sender, EventArgs e)
        {
            // The pop is not awaited, so logging and file creation go ahead without waiting for
            // the popup to finish closing.
            PopupNavigation.Instance.PopAsync();
            Logger.AddLog("EULA accepted.");

            // The existence check means only the first acceptance creates the file, and later
            // clicks leave it as it is.
            if (!File.Exists(App.EULA_ACCEPTANCE_PATH))
            {
                App.PlatformInterface.CreateFile(App.EULA_ACCEPTANCE_PATH);
            }
        }
    }
}
