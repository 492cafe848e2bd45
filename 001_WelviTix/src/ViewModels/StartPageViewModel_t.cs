/*
 * Start page view model with two commands, each created on first access. One resets the shared
 * MainModel_t to a new results file and then sends the navigation notice for the document info
 * page. The other asks the model to open an existing results file.
 */
using Xamarin.Forms;
using WelviTix.Models;
using WelviTix.Utilities;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Controls.PopupPages;
using Rg.Plugins.Popup.Services;

namespace WelviTix.ViewModels
{
    public class StartPageViewModel_t : ViewModelBase_t
    {
        public DelegateCommand startNewResultsFile;
        public DelegateCommand openPreviousResultsFile;

        public StartPageViewModel_t(MainModel_t modelIn)
        {
            appModel = modelIn;
        }

        #region Bindings
        public DelegateCommand StartNewResultsFile
        {
            get
            {
                if (startNewResultsFile == null)
                {
                    startNewResultsFile = new DelegateCommand(StartNewResultsFileHelper);
                }
                return startNewResultsFile;
            }
        }

        public DelegateCommand OpenPreviousResultsFile
        {
            get
            {
                if (openPreviousResultsFile == null)
                {
                    openPreviousResultsFile = new DelegateCommand(OpenPreviousResultsFileHelperAsync);
                }
                return openPreviousResultsFile;
            }
        }
        #endregion

        private void StartNewResultsFileHelper()
        {
            // The results file is reset before the navigation notice is sent.
            appModel.NewResultsFile();
            Navigator.Notify("GoToDocInfoView");
        }

        // launch ResultsFile open at file picker and update title bar
        private async void OpenPreviousResultsFileHelperAsync()
        {
            // Passes an empty path; this method is async void so it can serve as the command's
            // action.
            await appModel.OpenPreviousResultsFileHelperAsync("");
        }
    }
}
