/*
 * Shows report-generation progress in a popup. The constructor subscribes UpdateProgress to the
 * static MainModel_t.OnUpdateReportProgress event, and each valid update is applied to the bar,
 * the labels and a remaining-time estimate on the main thread. Every way out of the popup removes
 * that handler before popping the page, since the static event would otherwise keep reaching this
 * page. Cancelling deletes the configured report output file and then signals the token source the
 * caller supplied.
 */
using System;
using WelviTix.CellIdentification;
using WelviTix.Models;
using WelviTix.Utilities;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Threading;

namespace WelviTix.Controls.PopupPages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ReportProgressPopup_t : PopupPage
    {
        /// <summary>
        /// Set once at construction and used as the zero point of the remaining-time estimate.
        /// </summary>
        private readonly DateTime startTime;
        private readonly CancellationTokenSource cancelSource;

        public ReportProgressPopup_t(CancellationTokenSource cs)
        {
            InitializeComponent();
            cancelSource = cs;
            // Removing first keeps the handler from being attached twice.
            MainModel_t.OnUpdateReportProgress -= UpdateProgress;
            MainModel_t.OnUpdateReportProgress += UpdateProgress;
            startTime = DateTime.Now;
        }

        private void UpdateProgress(object sender, ProgressArgs_t val)
        {
            // Percentages outside 0 to 100 are dropped without touching the UI.
            if (val.pct < 0.0 || val.pct > 100.0)
            {
                return;
            }
            // Xamarin.Forms views must be changed on the main thread, so all updates are posted
            // there.
            Device.InvokeOnMainThreadAsync(() =>
            {
                CellProgressBar.Progress = val.pct / 100.0;
                
                PercentageLabel.Text = Math.Round(val.pct) + "%";
                if(val.pct > 0)
                {
                    // Elapsed seconds per percent, times the percent left: 60 s elapsed at 25%
                    // gives 60 / 25 * 75 = 180 s, shown as 3 minutes after rounding up.
                    double timeForCompleteSec = (DateTime.Now - startTime).TotalSeconds / val.pct * (100.0 - val.pct);
                    MinutesLabel.Text = (Math.Ceiling(timeForCompleteSec / 60.0)).ToString();
                    StateLabel.Text = string.Format("Processed {0} of {1} objects.", val.cells, ResultsManagerModel.results.CellIdentificationResults.Cells.Length);
                }
                else
                {
                    StateLabel.Text = WelviTix.Resources.GlobalizationResources.GlobalizationResources.StartingReport;
                }
                // Completion is a tolerance comparison against 100, not exact equality; it swaps
                // to the done content and hides Cancel.
                if (Math.Abs(val.pct - 100.0) < Constants.MIN_VALUE)
                {
                    InProgressContent.IsVisible = false;
                    DoneProgressContent.IsVisible = true;
                    CancelButton.IsVisible = false;
                }
            });
        }

        //On clicking the "Return" button
        private void ReturnButtonClicked(Object sender, EventArgs e)
        {
            MainModel_t.OnUpdateReportProgress -= UpdateProgress;
            PopupNavigation.Instance.PopAsync();
        }
        //on clicking the home/OK button
        async private void ProceedButtonClicked(Object sender, EventArgs e)
        {
            bool doSave = false;
            MainModel_t.OnUpdateReportProgress -= UpdateProgress;
            await PopupNavigation.Instance.PopAsync();
            // The prompt appears only when results or template have unsaved changes; otherwise
            // doSave stays false and navigation goes straight on.
            if (ResultsManagerModel.UnsavedChanges || TemplateManagerModel.UnsavedChanges)
            {
                //Ask user if want to save before going to the Home Screen
                doSave = await Application.Current.MainPage.DisplayAlert(WelviTix.Resources.GlobalizationResources.GlobalizationResources.ReportGeneration,
                                                                    WelviTix.Resources.GlobalizationResources.GlobalizationResources.SaveBeforeHome,
                                                                    WelviTix.Resources.GlobalizationResources.GlobalizationResources.OK,
                                                                    WelviTix.Resources.GlobalizationResources.GlobalizationResources.CANCEL);
            }
            if (doSave)
            {
                // The template is saved before the results, each awaited in turn.
                await TemplateManagerModel.SaveTemplateFilePickerAsync();
                await ResultsManagerModel.SaveResultsFilePickerAsync();
            }
            // Runs only after the popup is popped and any saves have finished.
            Navigator.Notify("GoToStartPageView", null);
        }
        //on clicking the cancel button
        async private void CancelButtonClicked(object sender, EventArgs e)
        {
            StatusLabel.Text = WelviTix.Resources.GlobalizationResources.GlobalizationResources.CancelingAnalysis;
            CancelReportGeneration();
            // Waits a second after signalling cancellation, without blocking the UI thread, so the
            // status text shows before the popup closes.
            await System.Threading.Tasks.Task.Delay(1000);
            MainModel_t.OnUpdateReportProgress -= UpdateProgress;
            PopupNavigation.Instance.PopAsync();
        }

        /// <summary>
        /// Public path that closes without the status text and one-second delay of the Cancel
        /// button.
        /// </summary>
        public void CancelAndClose()
        {
            CancelReportGeneration();
            MainModel_t.OnUpdateReportProgress -= UpdateProgress;
            PopupNavigation.Instance.PopAsync();
        }
        /// <summary>
        /// Logs and deletes the output file even when cancelSource is null; only the Cancel call is
        /// skipped in that case.
        /// </summary>
        private void CancelReportGeneration()
        {
            Logger.AddLog( "Canceling report generation...");
            App.PlatformInterface.DeleteFile(TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation);
            cancelSource?.Cancel();
        }
    }
}
