using System;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using WelviTix.Models;
using WelviTix.CellIdentification;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using WelviTix.Views;
using Syncfusion.SfChart.XForms;

namespace WelviTix.ViewModels
{
    /// <summary>
    /// Owns one preloaded view per page and swaps CurrentPageView between them. The constructor
    /// stores itself in a static field so the static ClearReferencesBeforeAnalysis can reach the
    /// page views; creating a second instance replaces that reference.
    /// </summary>
    public class MainWindowViewModel_t : ViewModelBase_t
    {
        // MainWindowViewModel is a singleton class because of a static member method requiring a static call to view-related functions.
        private static MainWindowViewModel_t mainInstance;

        #region Bindings
        /// <summary>
        /// Empty while the start page is showing, so the title bar shows no file name there.
        /// </summary>
        public string ResultsFileName => (CurrentPageView is StartPageView) ? "" : ResultsManagerModel.ResultsFileName;
        /// <summary>
        /// Null when no platform interface has been set.
        /// </summary>
        public string Username => App.PlatformInterface?.GetCurrentUser();
        public string VersionNumber
        {
            get
            {
                // WINDOWS INSTALLERS WILL ONLY WORK CORRECTLY
                // FOR 4-DIGIT VERSIONS NUMBERS
                if (Device.RuntimePlatform == Device.UWP)
                {
                    return "Ver. " + AppInfo.Version.ToString(3);
                }

                // Other platforms show every part the version has.
                return "Ver. " + AppInfo.Version.ToString();
            }
        }

        private ContentView currentPageView;
        public ContentView CurrentPageView
        {
            get => currentPageView;
            set => SetProperty(ref currentPageView, value);
        }

        private bool navMenuIsVisible = false;
        public bool NavMenuIsVisible
        {
            get => navMenuIsVisible;
            set => SetProperty(ref navMenuIsVisible, value);
        }

        private DelegateCommand saveResultsFile;
        public DelegateCommand SaveResultsFile
        {
            get
            {
                if (saveResultsFile == null)
                {
                    saveResultsFile = new DelegateCommand(SaveResultsFileHelper);
                }
                return saveResultsFile;
            }
        }

        private DelegateCommand saveTemplateFile;
        public DelegateCommand SaveTemplateFile
        {
            get
            {
                if (saveTemplateFile == null)
                {
                    saveTemplateFile = new DelegateCommand(SaveTemplateFileHelper);
                }
                return saveTemplateFile;
            }
        }

        private DelegateCommand goToDocInfo;
        public DelegateCommand GoToDocInfo
        {
            get
            {
                if (goToDocInfo == null)
                {
                    // The navigation commands only post a message; the handlers subscribed in the
                    // constructor do the page switch.
                    goToDocInfo = new DelegateCommand(() => Navigator.Notify("GoToDocInfoView"));
                }
                return goToDocInfo;
            }
        }

        private DelegateCommand goToTemplateConfig;
        public DelegateCommand GoToTemplateConfig
        {
            get
            {
                if (goToTemplateConfig == null)
                {
                    goToTemplateConfig = new DelegateCommand(() => Navigator.Notify("GoToTemplateConfigView"));
                }
                return goToTemplateConfig;
            }
        }

        private DelegateCommand goToTargetCellGraph;
        public DelegateCommand GoToTargetCellGraph
        {
            get
            {
                if (goToTargetCellGraph == null)
                {
                    goToTargetCellGraph = new DelegateCommand(() => Navigator.Notify("GoToTargetCellGraphView"));
                }
                return goToTargetCellGraph;
            }
        }

        private DelegateCommand goToTargetCellConfirmation;
        public DelegateCommand GoToTargetCellConfirmation
        {
            get
            {
                if (goToTargetCellConfirmation == null)
                {
                    goToTargetCellConfirmation = new DelegateCommand(() => Navigator.Notify("GoToTargetCellConfirmationView"));
                }
                return goToTargetCellConfirmation;
            }
        }
        #endregion


        // page views
        private readonly ContentView[] pageViews = new ContentView[Enum.GetValues(typeof(ViewTypes)).Length];
        /// <summary>
        /// The order of these values sets each page's slot in pageViews, and the array length comes
        /// from the count of values. A new page needs a value here and a view stored in the
        /// constructor.
        /// </summary>
        private enum ViewTypes
        {
            ViewStart,
            ViewDocInfo,
            ViewTemplateConfig,
            ViewGraph,
            ViewConfirmation
        }

        public MainWindowViewModel_t(MainModel_t modelIn)
        {
            // Set first, so the static ClearReferencesBeforeAnalysis can reach this instance's
            // pages.
            mainInstance = this;

            //////////////////////////////////////////////
            // INITIALIZE THE MODELS
            ///////////////////////

            // initialize models
            appModel = modelIn;

            //////////////////////////////////////////////
            // INITIALIZE THE VIEWS
            ///////////////////////

            // initialize pages
            StartPageView startPageView = new StartPageView()
            {
                BindingContext = new StartPageViewModel_t(appModel)
            };
            // Every page and its view model is built once, here. Later navigation reuses these
            // same objects, so page state lasts across visits.
            pageViews[(int)ViewTypes.ViewStart] = startPageView;

            DocInfoView_t docInfoView = new DocInfoView_t()
            {
                BindingContext = new DocInfoViewModel_t(appModel)
            };
            pageViews[(int)ViewTypes.ViewDocInfo] = docInfoView;

            TemplateConfigView_t templateConfigView = new TemplateConfigView_t()
            {
                BindingContext = new TemplateConfigViewModel_t(appModel)
            };
            pageViews[(int)ViewTypes.ViewTemplateConfig] = templateConfigView;

            TargetCellGraphView_t targetCellGraphView = new TargetCellGraphView_t()
            {
                BindingContext = new TargetCellGraphViewModel_t(appModel)
            };
            pageViews[(int)ViewTypes.ViewGraph] = targetCellGraphView;

            TargetCellConfirmationView_t targetCellConfirmationView = new TargetCellConfirmationView_t()
            {
                BindingContext = new TargetCellConfirmationViewModel_t(appModel)
            };
            pageViews[(int)ViewTypes.ViewConfirmation] = targetCellConfirmationView;

            //////////////////////////////////////////////
            // REGISTER TO APP EVENTS
            /////////////////////////

            appModel.OnUpdateResultsFile -= UpdateResultsFileData;
            // Removing the handler before adding it keeps a single subscription if the model is
            // reused by a second view model.
            appModel.OnUpdateResultsFile += UpdateResultsFileData;

            MainModel_t.OnResultsChanged -= NotifyResultsChanged;
            // OnResultsChanged is static, so the handler stays attached through the static event
            // even after this instance is dropped.
            MainModel_t.OnResultsChanged += NotifyResultsChanged;

            // Choose a starting view
            ChangeView(ViewTypes.ViewStart);

            //
            // Register to navigation commands
            //
            Navigator.Subscribe("GoToStartPageView", OnGoToStartPageView);
            Navigator.Subscribe("GoToDocInfoView", OnGoToDocInfoView);
            Navigator.Subscribe("GoToTemplateConfigView", OnGoToTemplateConfigView);
            Navigator.Subscribe("GoToTargetCellGraphView", OnGoToTargetCellGraphView);
            // Subscribing after the starting view is chosen means that first change does not run
            // any navigation handler.
            Navigator.Subscribe("GoToTargetCellConfirmationView", OnGoToTargetCellConfirmationView);
        }

        /// <summary>
        /// Same steps as the start page's "new" command: reset the results, then open document
        /// info.
        /// </summary>
        public void NewResultsFileHelper()
        {
            appModel.NewResultsFile();
            Navigator.Notify("GoToDocInfoView");
        }

        public async Task OpenResultsFileHelper()
        {
            await appModel.OpenPreviousResultsFileHelperAsync("");
        }

        // launch ResultsFile save at file picker and update title bar
        public async void SaveResultsFileHelper()
        {
            // The returned name is not used; the title refresh below reads the name back from the
            // results manager.
            await ResultsManagerModel.SaveResultsFilePickerAsync();
            appModel.ThrowUpdateResultsFile(this, null);
        }

        // saving template file
        public async void SaveTemplateFileHelper()
        {
            await TemplateManagerModel.SaveTemplateFilePickerAsync();
            appModel.ThrowUpdateTemplateFile(this, null);
        }

        /// <summary>
        /// Throws if no MainWindowViewModel_t has been constructed yet, because mainInstance is
        /// still null.
        /// </summary>
        public static void ClearReferencesBeforeAnalysis()
        {
            // reset the analysis results to have a clean slate
            ResultsManagerModel.results.PrimaryResults = new MetricsSet_t();
            // Runs after PrimaryResults is replaced, so the identification results are rebuilt
            // from the empty set.
            ResultsManagerModel.RegenerateTargetCellIdentificationResults();

            // tell the graph and confirmation pages to refill their tables, since the above cleared them
            if (mainInstance.pageViews[(int)ViewTypes.ViewGraph] is TargetCellGraphView_t graphView)
            {
                (graphView.BindingContext as TargetCellGraphViewModel_t)?.RefreshModel();
            }

            if (mainInstance.pageViews[(int)ViewTypes.ViewConfirmation] is TargetCellConfirmationView_t confirmView)
            {
                (confirmView.BindingContext as TargetCellConfirmationViewModel_t)?.RefreshModel();
            }

            // clean up memory after analysis refresh
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
        }


        ///////////
        // Functions
        ///////////

        private void OnGoToStartPageView(object args)
        {
            // Runs before ChangeView, so the menu is hidden even when the start page is already
            // showing.
            NavMenuIsVisible = false; // hide nav menu to hide clunky ResultsFile loading error

            // attempt to change to the page view and as such requesting storted results file.
            if (!ChangeView(ViewTypes.ViewStart))
            {
                // Leaving early on a repeat visit keeps the unsaved-change flags below as they
                // are.
                return;
            }

            // show ResultsFile name when loading or clicking away from the start page
            NotifyPropertyChanged("ResultsFileName");

            Logger.AddLog("Going to start page...");

            // Going back to start counts as leaving the session, so both files are marked clean.
            ResultsManagerModel.UnsavedChanges = false;
            TemplateManagerModel.UnsavedChanges = false;
        }

        private void OnGoToDocInfoView(object args)
        {
            // Set before the repeat check, so the menu also shows when document info is already
            // the current page.
            NavMenuIsVisible = true;
            // attempt to change to the page view and as such requesting storted results file.
            if (!ChangeView(ViewTypes.ViewDocInfo))
            {
                return;
            }

            // transfer to document info frame views in MainPage.xaml.cs
            ((MainWindowView)Application.Current.MainPage).DocumentInfoTapped(this, null);

            // show ResultsFile name when loading or clicking away from the start page
            NotifyPropertyChanged("ResultsFileName");

            Logger.AddLog("Going to document info page...");
        }

        private void OnGoToTemplateConfigView(object args)
        {
            NavMenuIsVisible = true;

            // create an empty template file if the session has none yet
            if (string.IsNullOrEmpty(TemplateManagerModel.FileName))
            {
                // Sets the default localized name and raises the update event, so later pages
                // always find a template name.
                TemplateManagerModel.FileName = GlobalizationResources.TemplateFile;
                appModel.ThrowUpdateTemplateFile(this, null);
            }

            // attempt to change to the page view and as such requesting storted results file.
            if (!ChangeView(ViewTypes.ViewTemplateConfig))
            {
                return;
            }

            // show ResultsFile name when not loading storted results file
            // in cases when Template file is still None and name is empty,
            // "None" is placed into the results file name as a proper user indicator
            NotifyPropertyChanged("ResultsFileName");

            Logger.AddLog("Going to template configuration page...");

            ((MainWindowView)Xamarin.Forms.Application.Current.MainPage).TemplateFileConfigTapped(this, null);
        }

        private void OnGoToTargetCellGraphView(object args)
        {
            // A repeat visit returns before the table rebuild, which makes it expensive only on
            // arrival.
            if (CurrentPageView == pageViews[(int)ViewTypes.ViewGraph])
            {
                return;
            }

            // The active set is updated and filtered before the table is rebuilt, so the new rows
            // use the current filters.
            ResultsManagerModel.results.CellIdentificationResults.UpdateActive();

            if (pageViews[(int)ViewTypes.ViewGraph] is TargetCellGraphView_t tableView)
            {
                ResultsManagerModel.ApplyCurrentFiltering();
                // These are the graph's columns; the confirmation page asks for its own set by
                // passing true.
                tableView.UpdateTable(UIConstants.GetParameterNames(false),
                                      UIConstants.GetMemberNames(false));
                if (tableView.BindingContext is TargetCellGraphViewModel_t tableModel)
                {
                    tableModel.RefreshModel();
                }
            }

            NavMenuIsVisible = true;

            // create an empty template file if the session has none yet
            if (string.IsNullOrEmpty(TemplateManagerModel.FileName))
            {
                TemplateManagerModel.FileName = GlobalizationResources.TemplateFile;
                appModel.ThrowUpdateTemplateFile(this, null);
            }

            // attempt to change to the page view and as such requesting storted results file.
            ChangeView(ViewTypes.ViewGraph);

            ((MainWindowView)Xamarin.Forms.Application.Current.MainPage).TargetCellGraph_Tapped(this, null);

            // show ResultsFile name when not loading storted results file
            // in cases when Template file is still None and name is empty,
            // "None" is placed into the results file name as a proper user indicator
            NotifyPropertyChanged("ResultsFileName");

            Logger.AddLog("Going to target cell graph page...");
        }

        private void OnGoToTargetCellConfirmationView(object args)
        {
            // Same guard as the graph page: a repeat visit skips the table and slide refresh.
            if (CurrentPageView == pageViews[(int)ViewTypes.ViewConfirmation])
            {
                return;
            }

            ResultsManagerModel.results.CellIdentificationResults.UpdateActive();

            if (pageViews[(int)ViewTypes.ViewConfirmation] is TargetCellConfirmationView_t tableView)
            {
                ResultsManagerModel.ApplyCurrentFiltering();
                tableView.UpdateTable(UIConstants.GetParameterNames(true),
                                      UIConstants.GetMemberNames(true));
                // Refreshes the slide shown with the table, after the table gets its columns.
                tableView.UpdateSlide();

                if (tableView.BindingContext is TargetCellConfirmationViewModel_t tableModel)
                {
                    tableModel.RefreshModel();
                }
            }

            NavMenuIsVisible = true;

            // create an empty template file if the session has none yet
            if (string.IsNullOrEmpty(TemplateManagerModel.FileName))
            {
                TemplateManagerModel.FileName = GlobalizationResources.TemplateFile;
                appModel.ThrowUpdateTemplateFile(this, null);
            }

            // attempt to change to the page view and as such requesting storted results file.
            ChangeView(ViewTypes.ViewConfirmation);

            ((MainWindowView)Application.Current.MainPage).TargetCellConfirm_Tapped(this, null);

            // show ResultsFile name when not loading storted results file
            // in cases when Template file is still None and name is empty,
            // "None" is placed into the results file name as a proper user indicator
            NotifyPropertyChanged("ResultsFileName");

            Logger.AddLog("Going to target cell confirmation page...");
        }

        // return whether a new page has been selected
        private bool ChangeView(ViewTypes newView)
        {
            // only switch to a new view
            if (CurrentPageView == pageViews[(int)newView])
            {
                // Comparing references works because each page view is created only once.
                return false;
            }

            CurrentPageView = pageViews[(int)newView];
            return true;
        }

        // event callback to update the view's results file name
        private void UpdateResultsFileData(object sender, EventArgs args)
        {
            NotifyPropertyChanged("ResultsFileName");
        }

        // event callback to update the results file data
        private void NotifyResultsChanged(object sender, EventArgs args)
        {
            // update the save status of the default results file
            ResultsManagerModel.UnsavedChanges = true;

            // notify the view of the change
            NotifyPropertyChanged("ResultsFileName");
        }
    }
}
