/*
 * Drives the target cell confirmation page. It exposes the filtered cell list and confirmed count
 * from the shared results, thumbnails for the selected cell, and commands to create, configure and
 * export reports. UpdateChannelInfo, also called by RefreshModel, rebuilds one thumbnail per
 * channel plus a composite for whatever SelectedData holds. Report creation checks the output
 * location, then starts rendering on a background task whose cancellation source is shared with a
 * progress popup, and opens the finished file on the main thread. Model events keep the displayed
 * template name and confirmed count current.
 */
using WelviTix.Controls.PopupPages;
using WelviTix.Models;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using WelviTix.Views;
using Rg.Plugins.Popup.Services;
using System;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace WelviTix.ViewModels
{
   /// <summary>
   /// Pairs a channel name and color with encoded thumbnail bytes for display in the channel list.
   /// </summary>
   public class ChannelThumbnail_t
   {
      public string Name { get; set; }

      public Color Color { get; set; }

      public byte[] imageData;

      /// <summary>
      /// Each read wraps the same byte array in a new read-only MemoryStream, so the image can be
      /// loaded more than once. Without bytes, no image is returned.
      /// </summary>
      public ImageSource Image { get => (imageData == null) ? null : ImageSource.FromStream(() => new System.IO.MemoryStream(imageData, false)); }
   }

   public class TargetCellConfirmationViewModel_t : ViewModelBase_t
   {
      private DelegateCommand createReport;
      private DelegateCommand expandChannelView;
      private DelegateCommand reportConfig;
      private DelegateCommand exportTable;
      private CancellationTokenSource cancelSource;

      /// <summary>
      /// Channel view widths for the one-column and two-column layouts; ExpandChannelViewHelper
      /// switches between them.
      /// </summary>
      private const int SINGLE_COLUMN_WIDTH = 400;
      private const int DOUBLE_COLUMN_WIDTH = 550; 

      /// <summary>
      /// The page starts in the two-column layout with the matching width. Both are plain
      /// properties, so changes reach the view only through the explicit notifications in
      /// ExpandChannelViewHelper.
      /// </summary>
      public int NumberOfColumns { get; set; } = 2;
      public int ChannelViewSize { get; set; } = DOUBLE_COLUMN_WIDTH;

      /// <summary>
      /// Each handler is removed before being added, so it is attached only once per instance. The
      /// template and cell count events on MainModel_t are static. No cell is selected yet, so
      /// UpdateChannelInfo leaves the thumbnail list empty.
      /// </summary>
      public TargetCellConfirmationViewModel_t(MainModel_t modelIn)
      {
         appModel = modelIn;

         appModel.OnUpdateTemplateFile -= UpdateTemplateFile;
         appModel.OnUpdateTemplateFile += UpdateTemplateFile;

         MainModel_t.OnTemplateChanged -= UpdateTemplateFile;
         MainModel_t.OnTemplateChanged += UpdateTemplateFile;

         MainModel_t.OnConfirmationCellCountChanged -= NotifyCellUpdate;
         MainModel_t.OnConfirmationCellCountChanged += NotifyCellUpdate;

         UpdateChannelInfo();
      }

      public DelegateCommand CreateReport
      {
         get
         {
            if (createReport == null)
            {
               createReport = new DelegateCommand(CreateReportHelper);
            }
            return createReport;
         }
      }

      public DelegateCommand ReportConfig
      {
         get
         {
            if (reportConfig == null)
            {
               reportConfig = new DelegateCommand(OpenReportConfigHelper);
            }
            return reportConfig;
         }
      }

      public DelegateCommand ExpandChannelView
      {
         get
         {
            if (expandChannelView == null)
            {
               expandChannelView = new DelegateCommand(ExpandChannelViewHelper);
            }
            return expandChannelView;
         }
      }

      public DelegateCommand ExportTable
      {
         get
         {
            if (exportTable == null)
               exportTable = new DelegateCommand(ExportTableHelper);
            return exportTable;
         }
      }

      public string TemplateFileName
      {
         get => TemplateManagerModel.TemplateFileName;
      }

      public int ConfirmedCellCount
      {
         get => ResultsManagerModel.results.CellIdentificationResults.ConfirmedCellCount;
      }

      public CellResults_t[] TargetCellData
      {
         get => ResultsManagerModel.results.CellIdentificationResults.FilteredCells;
      }

      public ChannelThumbnail_t[] ChannelInformation { get; set; }

      public object SelectedData { get; set; }

      /// <summary>
      /// Re-announces the table and the count, then rebuilds the thumbnails for whatever
      /// SelectedData holds at that moment.
      /// </summary>
      public void RefreshModel()
      {
         NotifyPropertyChanged("TargetCellData");
         NotifyPropertyChanged("ConfirmedCellCount");
         UpdateChannelInfo();
      }

      /// <summary>
      /// The channel count is the first dimension of the primary metrics. For three channels the
      /// array gets four entries. Indices 0 to 2 hold each channel's 110-pixel thumbnail with its
      /// name and color. Index 3 holds the composite, requested through channel 2 with the final
      /// flag set.
      /// </summary>
      public void UpdateChannelInfo()
      {
         int numChannels = ResultsManagerModel.results.PrimaryResults.primaryMetrics.GetLength(0);
         int channelViewSize = 110;
         uint cellIndex;

         // Anything other than a CellResults_t, including null, clears the thumbnails.
         if (SelectedData is CellResults_t data)
         {
            cellIndex = data.Index;
         }
         else
         {
            // If there is no data selected, don't show any channels
            ChannelInformation = new ChannelThumbnail_t[] {};
            NotifyPropertyChanged("ChannelInformation");
            return;
         }

         ChannelInformation = new ChannelThumbnail_t[numChannels + 1];

         for (ushort i = 0; i < numChannels; i++)
         {
            byte[] imageData = ResultsManagerModel.results.PrimaryResults.GetThumbnailComposite(i, cellIndex, channelViewSize, false);
            ResultsManagerModel.results.PrimaryResults.GetChannelInfo(i, out string channelName, out string channelColor);
            ChannelInformation[i] = new ChannelThumbnail_t
            {
               Name = channelName,
               Color = Color.FromHex(channelColor),
               imageData = imageData
            };
         }

         {
            byte[] imageData = ResultsManagerModel.results.PrimaryResults.GetThumbnailComposite((ushort)(numChannels-1), cellIndex, channelViewSize, true);
            ChannelInformation[numChannels] = new ChannelThumbnail_t
            {
               Name = GlobalizationResources.Composite,
               Color = Color.Transparent,
               imageData = imageData
            };
         }
         
         NotifyPropertyChanged("ChannelInformation");
      }
      
      private async void CreateReportHelper()
      {
         // Reset the result file with the most recent version of everything
         ResultsManagerModel.results.CellIdentificationResults.UpdateActive();
         // The popup receives the same cancellation source that the render and the post-render
         // check use.
         cancelSource = new CancellationTokenSource();
         ReportProgressPopup_t popup = new ReportProgressPopup_t(cancelSource);

         // Without an output location nothing is rendered, the error is logged and the user is
         // told why.
         if (string.IsNullOrEmpty(TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation))
         {
            Logger.AddError(GlobalizationResources.NoReportLocationSet, LogCode.ErrInvalidFile);
            await Application.Current.MainPage.DisplayAlert(GlobalizationResources.SaveError, GlobalizationResources.CouldNotSaveReportFileNoLocation, GlobalizationResources.OK);
            return;
         }

         // Determine if we can access the safe file, and delete it if the file already exsits,
         // which it will when we go back and re-render the report after some changes
         bool canOpen = App.PlatformInterface.CreateFile(TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation);
         if (!canOpen)
         {
            Logger.AddError(GlobalizationResources.FileIsAlreadyOpen, LogCode.ErrInvalidFile);
            await Application.Current.MainPage.DisplayAlert(GlobalizationResources.SaveError, GlobalizationResources.FileIsAlreadyOpen, GlobalizationResources.OK);
            return;
         }

         App.PlatformInterface.DeleteFile(TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation);

         Exception generationException;
         try
         {
            generationException = null;
            // The task is started but not awaited, so these catch blocks see only failures in
            // starting it. Errors during rendering are handled inside CreateReportThread. The
            // popup is shown only when starting succeeded.
            Task.Factory.StartNew(() => CreateReportThread(popup), cancelSource.Token);
         }
         catch (LoggingException_t lex)
         {
            // We don't make the popup if there's an exception
            generationException = lex;
            lex.AddExceptionToLog();
         }
         catch (Exception ex)
         {
            generationException = ex;
            Logger.AddError("General initial report generation exception: " + ex.ToString(), LogCode.ErrOpenCV);
         }
         if (generationException != null)
            return;

         await PopupNavigation.Instance.PushAsync(popup);
      }

      private async void CreateReportThread(ReportProgressPopup_t popup)
      {
         try
         {
            // Runs on the background task. On failure, closing the popup, logging the error and
            // showing the alert are all marshalled to the main thread because they touch the UI.
            ReportGeneration.RenderReport(TemplateManagerModel.templateSettings.ReportSettings, cancelSource.Token);
         }
         catch(Exception ex)
         {
            await Device.InvokeOnMainThreadAsync(async() =>
            {
               popup.CancelAndClose();
               Logger.AddError(GlobalizationResources.ErrorCouldNotSaveReportFile +"\n" + ex.Message, LogCode.ErrAccessFile, ex.ToString());
               await Application.Current.MainPage.DisplayAlert(GlobalizationResources.SaveError, GlobalizationResources.CouldNotSaveReportFile + "\n" + ex.Message +"\n" + GlobalizationResources.SeeProgramLogForMoreDetails, GlobalizationResources.OK);
            });

            return;
         }

         // A cancelled render is not opened.
         if (cancelSource.IsCancellationRequested)
         {
            return;
         }

         try
         {
            await Device.InvokeOnMainThreadAsync(async() =>
            {
               // Opening the report is best effort: a failure is only logged, with no alert shown.
               await App.PlatformInterface.LaunchFileAsync(TemplateManagerModel.templateSettings.ReportSettings.ReportOutputLocation);
            });
         } catch (Exception ex)
         {
            Logger.AddError("Could not open the report file: " + ex.Message, LogCode.ErrAccessFile, ex.ToString());
         }
      }

      private async void OpenReportConfigHelper()
      {
         await PopupNavigation.Instance.PushAsync(new ReportConfigurationPopup_t());
      }


      /// <summary>
      /// Recomputes the cell identification state before announcing the count, so
      /// ConfirmedCellCount reads the updated value.
      /// </summary>
      public void NotifyCellUpdate(object sender, EventArgs args)
      {
         ResultsManagerModel.results.CellIdentificationResults.UpdateState(false);
         NotifyPropertyChanged("ConfirmedCellCount");
      }

      /// <summary>
      /// Toggles the layout. From one column it goes to two columns at width 550; from two, or any
      /// other count, it goes to one column at width 400.
      /// </summary>
      private void ExpandChannelViewHelper()
      {
         if (NumberOfColumns == 1)
         {
            NumberOfColumns = 2;
            ChannelViewSize = DOUBLE_COLUMN_WIDTH;
         }
         else
         {
            NumberOfColumns = 1;
            ChannelViewSize = SINGLE_COLUMN_WIDTH;
         }

         NotifyPropertyChanged("NumberOfColumns");
         NotifyPropertyChanged("ChannelViewSize");
      }

      /// <summary>
      /// The file picker and the saving are handled entirely by the results manager.
      /// </summary>
      private async void ExportTableHelper()
      {
         await ResultsManagerModel.SaveCellIdentificationFilePickerAsync();
      }

      /// <summary>
      /// Handles both the instance template event and the static template event.
      /// </summary>
      private void UpdateTemplateFile(object sender, EventArgs args)
      {
         NotifyPropertyChanged(nameof(TemplateFileName));
      }
   }
}
