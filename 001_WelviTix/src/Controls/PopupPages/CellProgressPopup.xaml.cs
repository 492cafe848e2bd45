/*
 * Shows a popup that follows the cell identification analysis as it runs, showing a percentage,
 * estimated minutes left and a state line, then switches to a completed view with the total cell
 * count. The constructor subscribes to the static progress event on MainModel_t. Each update reads
 * the analysis error on the raising thread and then draws on the main thread. An analysis error or
 * a cell count above the primary limit cancels the analysis and closes the popup, and the return,
 * proceed and cancel buttons also close it. Every closing path also unsubscribes the handler,
 * since the static event would otherwise keep calling into the closed page.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using WelviTix.CellIdentification;
using WelviTix.Models;
using System.Threading.Tasks;

namespace WelviTix.Controls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CellProgressPopup_t : PopupPage
    {
        /// <summary>
        /// Model used to read analysis errors, cancel the analysis and fetch the total cell count.
        /// </summary>
        private readonly MainModel_t appModel;
        /// <summary>
        /// Captured at construction, so the time estimate is measured from when the popup opened
        /// rather than from when the analysis began.
        /// </summary>
        private readonly DateTime startTime;

        public CellProgressPopup_t(MainModel_t modelIn)
        {
            InitializeComponent();
            appModel = modelIn;
            // Shows the channel abbreviation followed by the primary channel index taken from the
            // current template settings.
            AnalysisChannelLabel.Text = string.Format("{0} {1}", WelviTix.Resources.GlobalizationResources.GlobalizationResources.ChannelAbrev, Models.TemplateManagerModel.templateSettings.CellIdentificationParameters.PrimaryChannelIndex);
            // Removing before adding ensures this instance's handler is never subscribed twice.
            MainModel_t.OnUpdateCellIdProgress -= UpdateProgress;
            MainModel_t.OnUpdateCellIdProgress += UpdateProgress;
            startTime = DateTime.Now;
        }

        private void UpdateProgress(object sender, ProgressArgs_t val)
        {
            // The error is read when the update is raised, not when the main thread draws it, so an
            // update raised before the failure does not report it a second time.
            string error = appModel.AnalysisThreadHasException();
            // The sign of pct carries meaning: above MIN_VALUE is normal progress, below
            // -MIN_VALUE is a later phase, and values near zero mean the analysis is starting.
            if (Math.Abs(val.pct) > 100)
            {
                // Out-of-range progress values are ignored.
            }
            else
                Device.InvokeOnMainThreadAsync(async () =>
                {
                    if (error != null)
                    {
                        Utilities.Logger.AddError(WelviTix.Resources.GlobalizationResources.GlobalizationResources.ImagePipelineError, Utilities.LogCode.ErrOpenCV);
                        Application.Current.MainPage.DisplayAlert(WelviTix.Resources.GlobalizationResources.GlobalizationResources.ImagePipelineError, error + "\n\n" + WelviTix.Resources.GlobalizationResources.GlobalizationResources.SeeProgramLogForMoreDetails + ": " + Utilities.Logger.outputFile, WelviTix.Resources.GlobalizationResources.GlobalizationResources.OK);
                        appModel.CancelCellIdentificationAnalysis();
                        PopupNavigation.Instance.PopAsync(true);
                        MainModel_t.OnUpdateCellIdProgress -= UpdateProgress;
                        return;
                    }

                    // The cell count is checked before drawing, so a count above MAX_CELLS_PRIMARY
                    // stops the analysis even if the percentage is valid.
                    if (val.cells > Constants.MAX_CELLS_PRIMARY)
                    {
                        Utilities.Logger.AddError(WelviTix.Resources.GlobalizationResources.GlobalizationResources.ImagePipelineMaxCellCount, Utilities.LogCode.ErrOpenCV);
                        Application.Current.MainPage.DisplayAlert(WelviTix.Resources.GlobalizationResources.GlobalizationResources.ImagePipelineError, WelviTix.Resources.GlobalizationResources.GlobalizationResources.MaximumSupportedCellCountReached,
                            WelviTix.Resources.GlobalizationResources.GlobalizationResources.OK);
                        appModel.CancelCellIdentificationAnalysis();
                        PopupNavigation.Instance.PopAsync(true);
                        MainModel_t.OnUpdateCellIdProgress -= UpdateProgress;
                        return;
                    }

                    // The bar uses the absolute value scaled to 0..1, so both -40 and 40 show 0.4.
                    CellProgressBar.Progress = Math.Abs(val.pct) / 100;
                    PercentageLabel.Text = Math.Round(Math.Abs(val.pct)).ToString() + "%";
                    // Requiring pct above MIN_VALUE also keeps the division below from dividing by
                    // zero.
                    if (val.pct > Constants.MIN_VALUE)
                    {
                        // Elapsed seconds per percent, times the percent remaining, in minutes;
                        // for example 120 s elapsed at 25% gives 120 / 25 * 75 / 60 = 6 minutes.
                        double estimatedTimeLeft = (DateTime.Now - startTime).TotalSeconds / val.pct * (100.0 - val.pct) / 60.0;
                        MinutesLabel.Text = Math.Ceiling(estimatedTimeLeft).ToString();
                        // A negative cell count marks the secondary channel stage, where no cached
                        // count is reported.
                        if (val.cells >= 0)
                        {
                            StateLabel.Text = WelviTix.Resources.GlobalizationResources.GlobalizationResources.PrimaryChannel + ", " +
                                val.cells.ToString() + " " + WelviTix.Resources.GlobalizationResources.GlobalizationResources.objectsCached;
                        }
                        else
                        {
                            StateLabel.Text = WelviTix.Resources.GlobalizationResources.GlobalizationResources.SecondaryChannels;
                        }

                        // Replaces the state text set just above when the estimate exceeds
                        // MAX_TIME_PRIMARY.
                        if (estimatedTimeLeft > Constants.MAX_TIME_PRIMARY)
                        {
                            StateLabel.Text = WelviTix.Resources.GlobalizationResources.GlobalizationResources.ExcessiveTimeRemains;
                        }
                    }
                    else if (val.pct < -Constants.MIN_VALUE)
                    {
                        StateLabel.Text = "NorveNo results comparison in progress...";
                        MinutesLabel.Text = "N/A";
                    }
                    else
                    {
                        StateLabel.Text = WelviTix.Resources.GlobalizationResources.GlobalizationResources.StartingAnalysis;
                    }

                    // At exactly 100%, the total count is polled up to 5 times, one second apart
                    // without blocking the main thread, while it is still negative. After that the
                    // completed view is shown with whatever count is available.
                    if (Math.Abs(val.pct - 100) < Constants.MIN_VALUE)
                    {
                        int attempts = 0;
                        while (appModel.GetTotalCellObjectCount() < 0 && attempts < 5)
                        {
                            await Task.Delay(1000);
                            ++attempts;
                        }

                        InProgressContent.IsVisible = false;
                        DoneProgressContent.IsVisible = true;
                        CancelButton.IsVisible = false;
                        // Read again here, so the label can still show a negative value if all
                        // five polls found none.
                        CellCountLabel.Text = appModel.GetTotalCellObjectCount().ToString();
                    }
                });
        }

        /// <summary>
        /// Closes the popup without cancelling the analysis or navigating elsewhere.
        /// </summary>
        void ReturnButtonClicked(object sender, EventArgs e)
        {
            MainModel_t.OnUpdateCellIdProgress -= UpdateProgress;
            PopupNavigation.Instance.PopAsync(true);
        }

        void ProceedButtonClicked(object sender, EventArgs e)
        {
            MainModel_t.OnUpdateCellIdProgress -= UpdateProgress;
            PopupNavigation.Instance.PopAsync(true);
            // Unlike the return button, this also asks the navigator to move to the target cell
            // graph view.
            Utilities.Navigator.Notify("GoToTargetCellGraphView", null);
        }

        /// <summary>
        /// Declared async void because it is an event handler, so exceptions here are not observed
        /// by any caller.
        /// </summary>
        async void CancelButtonClicked(object sender, EventArgs e)
        {
            StatusLabel.Text = WelviTix.Resources.GlobalizationResources.GlobalizationResources.CancelingAnalysis;
            appModel.CancelCellIdentificationAnalysis();
            // Waits, without holding the UI thread, until the analysis thread reports inactive, so
            // the popup closes only after cancellation has finished.
            while (appModel.AnalysisThreadIsActive())
            {
                await Task.Delay(1000);
            }
            MainModel_t.OnUpdateCellIdProgress -= UpdateProgress;
            PopupNavigation.Instance.PopAsync(true);
        }

    }
}
