/*
 * Runs the app's top-level results workflow: it starts a blank results set, loads a saved results
 * archive, checks the template before analysis and runs cell identification on a worker task. All
 * shared state lives in the static TemplateManagerModel.templateSettings and
 * ResultsManagerModel.results, which the methods here read or replace in place.
 * StartCellIdentificationAnalysis runs RunPreflightChecks, builds the per-file metadata array and
 * shows a cancellable progress popup. It then hands the array to
 * StartCellIdentificationWithExceptions on a background task. The UI learns of changes through
 * events raised by the Throw methods; most events are static, while the two file-update events
 * belong to an instance.
 */
using WelviTix.CellIdentification;
using WelviTix.Controls.PopupPages;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using WelviTix.ViewModels;
using Rg.Plugins.Popup.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace WelviTix.Models
{
    /// <summary>
    /// Payload for the cell identification and report progress events, where pct is the progress
    /// value and cells is a count. The analysis wrapper sends 100 with -1 when a run ends.
    /// </summary>
    public struct ProgressArgs_t
    {
        public readonly double pct;
        public readonly int cells;

        public ProgressArgs_t(double p, int c)
        {
            pct = p;
            cells = c;
        }
    }

    public class MainModel_t
    {
        /// <summary>
        /// These two events are instance events, so a subscriber must hold this particular
        /// MainModel_t, while the events below are static and shared.
        /// </summary>
        public event EventHandler OnUpdateResultsFile;
        public event EventHandler OnUpdateTemplateFile;
        public static event EventHandler<ProgressArgs_t> OnUpdateCellIdProgress;
        public static event EventHandler<ProgressArgs_t> OnUpdateReportProgress;
        public static event EventHandler OnTemplateChanged;
        public static event EventHandler OnResultsChanged;
        public static event EventHandler OnConfirmationCellCountChanged;

        /// <summary>
        /// Holds the task that runs StartCellIdentificationWithExceptions; AnalysisThreadIsActive
        /// inspects it so a second analysis is not started over a running one.
        /// </summary>
        Task analysisTask;
        /// <summary>
        /// A new source is created on each start, and its token is both given to
        /// Task.Factory.StartNew and read again inside the worker.
        /// </summary>
        CancellationTokenSource cellIdentificationSource;       // for cancelling cell identification process
        Exception analysisException = null;                     // an exception that happened while thread was running, if any

        // Constructor.

        public MainModel_t()
        {
        }

        /// <summary>
        /// Both the results and the template are replaced with new empty objects before any event
        /// fires, so handlers read the new objects. The results name becomes the localized default
        /// name, and the template name is cleared.
        /// </summary>
        public void NewResultsFile()
        {
            Logger.AddLog("New Results File");
            // display a new results file.
            ResultsManagerModel.FileName = GlobalizationResources.ResultsFile;
            TemplateManagerModel.FileName = "";

            ResultsManagerModel.results = new Results_t();
            TemplateManagerModel.templateSettings = new Template_t();

            // ThrowTemplateChanged also raises OnResultsChanged, so results subscribers are
            // notified twice by this method.
            ThrowResultsChanged();
            ThrowTemplateChanged();

            // update UI.
            ThrowUpdateResultsFile(this, null);
            ThrowUpdateTemplateFile(this, null);
        }

        /// <summary>
        /// When the given path is null or empty, a picker asks the user for one. If the picker
        /// returns null, or anything other than exactly one file, the method ends silently without
        /// events.
        /// </summary>
        public async Task OpenPreviousResultsFileHelperAsync(string fileChoiceSingle)
        {
            if (String.IsNullOrEmpty(fileChoiceSingle))
            {
                string[] fileChoice = await App.PlatformInterface.FileOpenPickerAsync(null, FileType_t.ResultsFile, false);
                if (fileChoice == null)
                {
                    return;
                }
                else if (fileChoice.Length != 1)
                {
                    return;
                }
                else
                {
                    fileChoiceSingle = fileChoice[0];
                }
            }
            // If reading fails, the full exception text is logged and the user sees only its
            // message. No update event fires and no navigation happens on that path.
            try
            {
                ResultsManagerModel.ReadResultsZip(fileChoiceSingle);
            }
            catch (Exception ex)
            {
                Logger.AddError(GlobalizationResources.ResultsFileCouldNotBeOpened + ex.ToString(), LogCode.ErrAccessFile);
                await Application.Current.MainPage.DisplayAlert(GlobalizationResources.Error, GlobalizationResources.ResultsFileCouldNotBeOpened + "\n" + ex.Message, GlobalizationResources.OK);
                return;
            }
            Logger.AddLog("Opened previous results file.");
            // Reached only after a successful read: both file update events fire, then the app
            // navigates to the document info view.
            ThrowUpdateResultsFile(this, null);
            ThrowUpdateTemplateFile(this, null);
            Navigator.Notify("GoToDocInfoView");
        }

        /// <summary>
        /// Cancels a running cell identification analysis.
        /// </summary>
        public void CancelCellIdentificationAnalysis()
        {
            Logger.AddLog("Cancelling cell identification...");
            // The null-conditional call does nothing before the first analysis. This call only
            // signals the token and does not wait for the task to stop.
            cellIdentificationSource?.Cancel();
        }

        public bool AnalysisThreadIsActive()
        {
            // Only the Running status counts. A task that was never created, is still queued, or
            // has finished gives false.
            return analysisTask?.Status == TaskStatus.Running;
        }

        public int GetTotalCellObjectCount()
        {
            // This reads the second dimension of primaryMetrics, whereas
            // AskTemplateChangeClearsData tests the first dimension to decide whether results
            // exist.
            return ResultsManagerModel.results.PrimaryResults.primaryMetrics.GetLength(1);
        }

        public string AnalysisThreadHasException()
        {
            // Returns null when no run has failed since the last start, because the field is reset
            // before each run.
            return analysisException?.Message;
        }

        /// <summary>
        /// Because this method is async void, callers cannot await it or catch its exceptions; they
        /// follow it through OnUpdateCellIdProgress and OnResultsChanged. It returns early without
        /// starting anything if an analysis is already running, after preflight errors, or when the
        /// user declines to continue past warnings.
        /// </summary>
        public async void StartCellIdentificationAnalysis()
        {
            Template_t settings = TemplateManagerModel.templateSettings;
            Results_t results = ResultsManagerModel.results;

            if (AnalysisThreadIsActive())
                return;
            
            // Graph settings are cleared before the preflight checks, so they stay cleared even if
            // the run is then aborted.
            results.ClearGraphSettings();

            FilePattern_t pattern = settings.Pattern;

            // Computed once so that every ExperimentMetadata_t built below, and the checks in
            // RunPreflightChecks, use the same value.
            uint biotekKludge = GetBiotekKludge();

            // Run pre-flight checks
            string preflightText;
            // A warning lets the user choose whether to continue, while an error always stops the
            // run after an alert.
            SanityCheck_t preflight = RunPreflightChecks(out preflightText);
            if (preflight == SanityCheck_t.SanityWarning)
            {
                Logger.AddError("Analysis Pre-flight Warnings: " + preflightText, LogCode.ErrPreflight);
                bool continueAnalysis = await Application.Current.MainPage.DisplayAlert(GlobalizationResources.ImagePipelineError, preflightText, GlobalizationResources.ContinueAnalysis, GlobalizationResources.CancelAnalysis);
                if (!continueAnalysis)
                {
                    return;
                }
            }
            else if (preflight == SanityCheck_t.SanityError)
            {
                Logger.AddError("Analysis Pre-flight Errors: " + preflightText, LogCode.ErrPreflight);
                await Application.Current.MainPage.DisplayAlert(GlobalizationResources.ImagePipelineError, preflightText, GlobalizationResources.CancelAnalysis);
                return;
            }

            // Get a list of all files that need processing, from all channels.

            int fileCount = 0;
            // The first pass only counts files so that fileSet can be sized exactly. The second
            // pass must apply the same filters in the same channel order, or writes into fileSet
            // would overrun it or leave null entries. In stacked mode a file counts only when the
            // pattern parses it; in unstacked mode every listed file counts.
            for (int ch = 0; ch < results.ChannelMetadata.Length; ++ch)
            {
                if (!settings.ChannelInformation[ch].ChannelEnabled)
                    continue;

                if (!settings.ImageInformation.PreferStacked)
                {
                    fileCount += results.ChannelMetadata[ch].FileNames.Length;
                }
                else
                {
                    foreach (string file in results.ChannelMetadata[ch].FileNames)
                    {
                        // Preflight reports an error when stacking is preferred with an invalid
                        // pattern, so a run that gets this far has a valid pattern here.
                        if (!TemplateManagerModel.templateSettings.Pattern.IsValidFilter())
                            break;

                        ExperimentMetadata_t temp = new ExperimentMetadata_t(file, false, biotekKludge, pattern, ch);
                        if (!String.IsNullOrEmpty(temp.parseError))
                            continue;

                        fileCount++;
                    }
                }
            }

            // For example, two enabled channels with 6 parsable files each give a 12-entry array,
            // with channel 0's files first.
            ExperimentMetadata_t[] fileSet = new ExperimentMetadata_t[fileCount];
            fileCount = 0;
            for (int ch = 0; ch < results.ChannelMetadata.Length; ++ch)
            {
                if (!settings.ChannelInformation[ch].ChannelEnabled)
                    continue;

                foreach (string file in results.ChannelMetadata[ch].FileNames)
                {
                    if (settings.ImageInformation.PreferStacked)
                    {
                        var temp = new ExperimentMetadata_t(file, false, biotekKludge, pattern, ch);
                        if (!String.IsNullOrEmpty(temp.parseError))
                            continue;

                        fileSet[fileCount] = temp;
                        fileCount++;
                    }
                    else
                    {
                        // The unstacked constructor takes no pattern, so no file is dropped here
                        // for a parse error.
                        fileSet[fileCount] = new ExperimentMetadata_t(file, biotekKludge, ch);
                        fileCount++;
                    }
                }
            }

            // A fresh source per run means a Cancel issued against an earlier run does not affect
            // this one.
            cellIdentificationSource = new CancellationTokenSource();

            // Show a progress indicator that allows the cell analysis to be cancelled.
            await PopupNavigation.Instance.PushAsync(new CellProgressPopup_t(this));

            // In a thread, run the cell id analysis
            Logger.AddLog("Starting analysis thread.");
            // Cleared so that an exception from an earlier run is not reported for this one.
            analysisException = null;

            MainWindowViewModel_t.ClearReferencesBeforeAnalysis();
            // Passing the token to StartNew means that if it is cancelled before the task begins,
            // the delegate never runs. The worker reads the same token again through the field.
            analysisTask = Task.Factory.StartNew(() => StartCellIdentificationWithExceptions(fileSet), cellIdentificationSource.Token);
        }

        /// <summary>
        /// Runs on the worker task, so OnResultsChanged and the progress event are raised on that
        /// thread, not the UI thread. The order matters: image resources are cleared, the analysis
        /// fills primaryResults, the shared results take them, target results are regenerated from
        /// them, and only then are subscribers told. Whether the run succeeds or throws, the method
        /// ends by sending progress 100 with a count of -1.
        /// </summary>
        private void StartCellIdentificationWithExceptions(ExperimentMetadata_t[] fileSet)
        {
            try
            {
                ResultsManagerModel.ClearImageResources();
                MetricsSet_t primaryResults;
                AnalysisMain.RunAnalysisThread(cellIdentificationSource.Token, fileSet, TemplateManagerModel.templateSettings, out primaryResults);
                ResultsManagerModel.results.PrimaryResults = primaryResults;
                ResultsManagerModel.RegenerateTargetCellIdentificationResults();
                ThrowResultsChanged();
            }
            catch (LoggingException_t ex)
            {
                // The exception is kept so that AnalysisThreadHasException can return its message.
                // A LoggingException_t writes itself to the log, while any other exception type is
                // logged here with its full text.
                analysisException = ex;
                ex.AddExceptionToLog();
            }
            catch (Exception ex)
            {
                analysisException = ex;
                Logger.AddError("General thread analysis exception: " + ex.ToString(), LogCode.ErrOpenCV);
            }
            // everything done? display throbber until done
            ThrowUpdateCellIdProgress(null, 100, -1);
        }

        /// <summary>
        /// Returns nonzero only when the file names of the enabled channels, lower-cased, contain
        /// both an "a1_" name and a "b1_" or "a2_" name. The value then equals column tiles times
        /// row tiles. For example, with 4 columns by 3 rows, files "A1_x" and "B1_x" give 12, while
        /// files with only "A1_x" give 0. Scanning stops at the first file that completes the pair.
        /// </summary>
        public static uint GetBiotekKludge()
        {
            ImageInformation_t imageInfo = TemplateManagerModel.templateSettings.ImageInformation;

            bool foundA1 = false;
            bool foundB1 = false;
            for (int c = 0; c < TemplateManagerModel.templateSettings.ChannelInformation.Length; ++c)
            {
                if (!TemplateManagerModel.templateSettings.ChannelInformation[c].ChannelEnabled)
                    continue;

                foreach (string file in ResultsManagerModel.results.ChannelMetadata[c].FileNames)
                {
                    if (Path.GetFileName(file).ToLowerInvariant().Contains("a1_"))
                        foundA1 = true;
                    if (Path.GetFileName(file).ToLowerInvariant().Contains("b1_") || Path.GetFileName(file).ToLowerInvariant().Contains("a2_"))
                        foundB1 = true;
                    if (foundA1 && foundB1)
                        break;
                }
                if (foundA1 && foundB1)
                    break;
            }
            if (foundA1 && foundB1)
                return imageInfo.ColumnTileCount * imageInfo.RowTileCount;
            return 0;
        }

        /// <summary>
        /// Returns true without asking when the first dimension of primaryMetrics is zero.
        /// Otherwise it asks the user: Cancel returns false and leaves the results alone. OK
        /// replaces the primary results with an empty set and regenerates target results before
        /// returning true, without raising any event.
        /// </summary>
        public static async Task<bool> AskTemplateChangeClearsData()
        {
            if (ResultsManagerModel.results.PrimaryResults.primaryMetrics.GetLength(0) == 0)
                return true;

            bool ok = await Application.Current.MainPage.DisplayAlert(GlobalizationResources.Warning, GlobalizationResources.AskTemplateChange, GlobalizationResources.OK, GlobalizationResources.CANCEL);
            if (!ok)
                return false;

            ResultsManagerModel.results.PrimaryResults = new MetricsSet_t();
            ResultsManagerModel.RegenerateTargetCellIdentificationResults();
            return true;
        }

        /// <summary>
        /// Works in two stages. All error conditions are gathered first; if any are found, the
        /// method returns SanityError with only those messages, and none of the warning checks run.
        /// Only when no errors were found are the warnings checked, giving SanityWarning if any
        /// apply or SanityOkay with an empty string otherwise. Each message line ends with CRLF.
        /// </summary>
        private static SanityCheck_t RunPreflightChecks(out string errWarnText)
        {
            uint biotekKludge = GetBiotekKludge();
            
            StringBuilder textErrWarn = new StringBuilder();

            CellIdentificationParameters_t cell = TemplateManagerModel.templateSettings.CellIdentificationParameters;
            ChannelInformation_t[] ci = TemplateManagerModel.templateSettings.ChannelInformation;
            ImageInformation_t     ii = TemplateManagerModel.templateSettings.ImageInformation;

            // For example, 3 column tiles by 2 row tiles gives 6 expected tiles per channel in
            // stacked mode, before the GetBiotekKludge value is added.
            uint tilesPerFile = ii.ColumnTileCount * ii.RowTileCount;

            // Holds one list of tile numbers per channel. Entries for disabled channels stay null,
            // and every loop that reads them skips disabled channels first.
            List<int>[] tiles = new List<int>[ci.Length];
            FilePattern_t pattern = TemplateManagerModel.templateSettings.Pattern;

            // 1) validate that the template parameters make sense.

            // microns per pixel

            if (ii.MicronPerPixelScale > Constants.MAX_MICRONS_PER_PIXEL)
            {
                textErrWarn.Append(GlobalizationResources.MicronsPerPixelResolution + " " + GlobalizationResources.isTooHigh).Append(Constants.MAX_MICRONS_PER_PIXEL).Append(").");
                textErrWarn.Append("\r\n");
            }
            if (ii.MicronPerPixelScale < Constants.MIN_MICRONS_PER_PIXEL)
            {
                textErrWarn.Append(GlobalizationResources.MicronsPerPixelResolution + " " + GlobalizationResources.isTooLow).Append(Constants.MIN_MICRONS_PER_PIXEL).Append(").");
                textErrWarn.Append("\r\n");
            }

            // file format parameters

            if (ii.ColumnTileCount == 0)
            {
                // A zero tile count in either direction is an error, since it would make
                // tilesPerFile zero.
                textErrWarn.Append(GlobalizationResources.MustHaveMoreThanOneTilePerColumn);
                textErrWarn.Append("\r\n");
            }
            if (ii.RowTileCount == 0)
            {
                textErrWarn.Append(GlobalizationResources.MustHaveMoreThanOneTilePerRow);
                textErrWarn.Append("\r\n");
            }

            // channel information

            bool someChannel = false;
            foreach (ChannelInformation_t ch in ci)
            {
                if (ch.ChannelEnabled)
                {
                    someChannel = true;
                    break;
                }
            }
            if (!someChannel)
            {
                textErrWarn.Append(GlobalizationResources.NoChannelsAreEnabled);
                textErrWarn.Append("\r\n");
            }
            else if (!ci[cell.PrimaryChannelIndex - 1].ChannelEnabled)
            {
                // PrimaryChannelIndex is used as one-based here. It is checked only when at least
                // one channel is enabled.
                textErrWarn.Append(GlobalizationResources.PrimaryChannelIsNotEnabled);
                textErrWarn.Append("\r\n");
            }
            if (!pattern.IsValidFilter() && ii.PreferStacked)
            {
                // Without a valid pattern no stacked file can be parsed, so the tile-gathering
                // loop below skips every file in that case.
                textErrWarn.Append(GlobalizationResources.StackedImageWithUndefinedPattern);
                textErrWarn.Append("\r\n");
            }

            // enabled channels: 

            for (int i = 0; i < ci.Length; ++i)
            {
                if (!ci[i].ChannelEnabled)
                    continue;

                if (ResultsManagerModel.results.ChannelMetadata[i].FileNames.Length == 0)
                {
                    textErrWarn.Append(GlobalizationResources.EnabledChannel + " #").Append(i + 1).Append(" " + GlobalizationResources.HasNoInputImagesDefined + ".");
                    textErrWarn.Append("\r\n");
                }

                // disallow channels with no name or two name duplicates present.

                if (String.IsNullOrEmpty(ci[i].ChannelName))
                {
                    textErrWarn.Append(GlobalizationResources.Channel + " #").Append(i + 1).Append(" " + GlobalizationResources.HasNoMarkerNameDefined + ".");
                    textErrWarn.Append("\r\n");
                }
                else
                {
                    // Each enabled channel is compared only with later enabled channels, so each
                    // pair is reported once. Three channels with the same name give three
                    // messages: 1-2, 1-3 and 2-3.
                    for (int j = i + 1; j < ci.Length; ++j)
                    {
                        if (!ci[j].ChannelEnabled)
                            continue;

                        if (ci[i].ChannelName == ci[j].ChannelName)
                        {
                            textErrWarn.Append(GlobalizationResources.Channels + " #").Append(i + 1).Append(" " + GlobalizationResources.and + " #");
                            textErrWarn.Append(j + 1).Append(" " + GlobalizationResources.DuplicateTheMarkerName + " \"");
                            textErrWarn.Append(ci[i].ChannelName).Append("\".");
                            textErrWarn.Append("\r\n");
                        }
                    }
                }

                // Tile numbers come from the stacked parse or from the name-only constructor,
                // following the same choice the analysis makes.
                tiles[i] = new List<int>();

                foreach (string file in ResultsManagerModel.results.ChannelMetadata[i].FileNames)
                {
                    if (ii.PreferStacked && !pattern.IsValidFilter())
                        continue;

                    ExperimentMetadata_t meta;
                    if (ii.PreferStacked)
                    {
                        meta = new ExperimentMetadata_t(file, false, biotekKludge, pattern, i);
                    }
                    else
                    {
                        meta = new ExperimentMetadata_t(file, biotekKludge, i);
                    }

                    // In stacked mode a name that failed the pattern adds no tile, as the analysis
                    // skips it too. The failing names are reported separately in the warning pass.
                    if (!String.IsNullOrEmpty(meta.parseError))
                        continue;

                    tiles[i].Add(meta.tile);
                }
            }

            // Every tile of an enabled channel must also appear in every other enabled channel,
            // and one message is added per missing (tile, channel) pair. For example, with channel
            // 1 tiles {1,2,3} and channel 2 tiles {1,2}, only tile 3 is reported, once. Channel
            // 2's tiles all occur in channel 1, so it adds nothing.
            for (int i = 0; i < tiles.Length; ++i)
            {
                if (!ci[i].ChannelEnabled)
                    continue;

                foreach (int thisTile in tiles[i])
                {
                    for (int j = 0; j < tiles.Length; ++j)
                    {
                        // skip disabled channels
                        if (!ci[j].ChannelEnabled)
                            continue;

                        if (i == j)
                            continue;

                        if (!tiles[j].Contains(thisTile))
                        {
                            textErrWarn.Append(GlobalizationResources.Tile + " ").Append(thisTile).Append(" " + GlobalizationResources.isPresentInChannel + " #").Append(i + 1).Append(" " + GlobalizationResources.butNotChannel + " #").Append(j + 1).Append(".");
                            textErrWarn.Append("\r\n");
                        }
                    }
                }
            }

            // primary analysis paramters

            if (cell.SizeMicronsMax < cell.SizeMicronsMin)
            {
                // A maximum below its minimum is an error for size, aspect ratio and fluorescence.
                // Comparisons with NaN are false, so NaN values pass these checks and are caught
                // by the infinity/NaN checks below.
                textErrWarn.Append(GlobalizationResources.MaxObjectSizeIsLess);
                textErrWarn.Append("\r\n");
            }
            if (cell.AspectRatioMax < cell.AspectRatioMin)
            {
                textErrWarn.Append(GlobalizationResources.MaxAspectRatioIsLess);
                textErrWarn.Append("\r\n");
            }
            if (cell.FluorescenceMax < cell.FluorescenceMin)
            {
                textErrWarn.Append(GlobalizationResources.MaxFluorescenceIsLess);
                textErrWarn.Append("\r\n");
            }
            if (cell.SizeMicronsMin < 0.0)
            {
                textErrWarn.Append(GlobalizationResources.MinObjectSizeIsInvalid);
                textErrWarn.Append("\r\n");
            }
            if (cell.AspectRatioMin < 0.0)
            {
                textErrWarn.Append(GlobalizationResources.MinAspectRatioIsInvalid);
                textErrWarn.Append("\r\n");
            }
            if (cell.FluorescenceMin < 0.0)
            {
                textErrWarn.Append(GlobalizationResources.MinFluorescenceIsInvalid);
                textErrWarn.Append("\r\n");
            }
            if (cell.FluorescenceMax > UInt16.MaxValue)
            {
                // Fluorescence above UInt16.MaxValue (65535) is rejected.
                textErrWarn.Append(GlobalizationResources.MaxFluorescenceIsInvalid).Append(UInt16.MaxValue).Append(").");
                textErrWarn.Append("\r\n");
            }
            if (Double.IsInfinity(cell.SizeMicronsMin) || Double.IsNaN(cell.SizeMicronsMin))
            {
                // IsInfinity covers both positive and negative infinity.
                textErrWarn.Append(GlobalizationResources.MinObjectSizeIsInvalidInfNaN);
                textErrWarn.Append("\r\n");
            }
            if (Double.IsInfinity(cell.SizeMicronsMax) || Double.IsNaN(cell.SizeMicronsMax))
            {
                textErrWarn.Append(GlobalizationResources.MaxObjectSizeIsInvalidInfNaN);
                textErrWarn.Append("\r\n");
            }
            if (Double.IsInfinity(cell.AspectRatioMin) || Double.IsNaN(cell.AspectRatioMin))
            {
                textErrWarn.Append(GlobalizationResources.MinAspectRatioIsInvalidInfNaN);
                textErrWarn.Append("\r\n");
            }
            if (Double.IsInfinity(cell.AspectRatioMax) || Double.IsNaN(cell.AspectRatioMax))
            {
                textErrWarn.Append(GlobalizationResources.MaxAspectRatioIsInvalidInfNaN);
                textErrWarn.Append("\r\n");
            }
            if (Double.IsInfinity(cell.FluorescenceMin) || Double.IsNaN(cell.FluorescenceMin))
            {
                textErrWarn.Append(GlobalizationResources.MinFluorescenceIsInvalidInfNaN);
                textErrWarn.Append("\r\n");
            }
            if (Double.IsInfinity(cell.FluorescenceMax) || Double.IsNaN(cell.FluorescenceMax))
            {
                textErrWarn.Append(GlobalizationResources.MaxFluorescenceIsInvalidInfNaN);
                textErrWarn.Append("\r\n");
            }

            // not already returning an error? check for others...
            if (textErrWarn.Length > 0)
            {
                // Error exit: the warning checks below are never reached when any error text
                // exists.
                errWarnText = textErrWarn.ToString();
                return SanityCheck_t.SanityError;
            }
            else
            {
                // wrong channel file counts: note if preferstacked is true, the configuration counts must account for 
                // biotekkludge ONLY IF there are images. in other words, if stacked exists and preferstacked is false, don't count them.

                if (ii.PreferStacked)
                {
                    // In stacked mode each enabled channel must have exactly tilesPerFile plus the
                    // GetBiotekKludge value in parsed tiles. For example, 3 by 2 tiles with both
                    // name markers gives 6 + 6 = 12 expected, so 11 tiles gives the "fewer"
                    // warning. The break after a count mismatch stops count checks for later
                    // channels.
                    for (int i = 0; i < tiles.Length; ++i)
                    {
                        if (!ci[i].ChannelEnabled)
                            continue;

                        foreach (string file in ResultsManagerModel.results.ChannelMetadata[i].FileNames)
                        {
                            if (!pattern.IsValidFilter())
                                break;

                            // Names that fail the pattern were left out of tiles, and this is
                            // where they are named in the warning text.
                            var temp = new ExperimentMetadata_t(file, false, biotekKludge, pattern, i);
                            if (!String.IsNullOrEmpty(temp.parseError))
                            {
                                textErrWarn.Append(GlobalizationResources.StackedImageFailsPattern + file);
                            }
                        }

                        if ((ulong)tiles[i].Count < tilesPerFile + biotekKludge)
                        {
                            textErrWarn.Append(GlobalizationResources.StackedImageSetContainsFewerImages + " (").Append(tiles[i].Count)
                                .Append(") " + GlobalizationResources.thanExpected + " (");
                            textErrWarn.Append(tilesPerFile + biotekKludge).Append(") " + GlobalizationResources.fromTilesPerColumnAndTilesPerRowCounts + ".");
                            textErrWarn.Append("\r\n");
                            break;
                        }
                        if ((ulong)tiles[i].Count > tilesPerFile + biotekKludge)
                        {
                            textErrWarn.Append(GlobalizationResources.StackedImageSetContains + " (").Append(tiles[i].Count)
                                .Append(") " + GlobalizationResources.thanExpected + " (");
                            textErrWarn.Append(tilesPerFile + biotekKludge).Append(") " + GlobalizationResources.fromTilesPerColumnAndTilesPerRowCounts + ".");
                            textErrWarn.Append("\r\n");
                            break;
                        }
                    }
                }
                else
                {
                    // Counts come from tiles, so only files whose metadata parsed without error
                    // are counted. The first channel with a wrong count ends the loop.
                    for (int i = 0; i < tiles.Length; ++i)
                    {
                        if (!ci[i].ChannelEnabled)
                            continue;

                        // with biotek naming a pair of images per channel is expected, otherwise a single image; anything else throws a warning.
                        if (tiles[i].Count != 2 && biotekKludge != 0)
                        {
                            textErrWarn.Append(GlobalizationResources.StitchedImageSetDoesNotContainExactlyTwoImages + " (").Append(tiles[i].Count).Append(").");
                            textErrWarn.Append("\r\n");
                            break;
                        }

                        if (tiles[i].Count != 1 && biotekKludge == 0)
                        {
                            textErrWarn.Append(GlobalizationResources.StitchedImageSetDoesNotContainsMoreThanOneImage + " (").Append(tiles[i].Count).Append(").");
                            textErrWarn.Append("\r\n");
                            break;
                        }
                    }
                }

                // primary channel is bright field 

                if (ci[cell.PrimaryChannelIndex - 1].ChannelName.ToLowerInvariant() == ChannelInformation_t.BRIGHT_FIELD_NAME)
                {
                    textErrWarn.Append(GlobalizationResources.PrimaryAnalysisBrightField);
                    textErrWarn.Append("\r\n");
                }

                // no compositing color and NOT brightfield

                for (int i = 0; i < ci.Length; ++i)
                {
                    if (!ci[i].ChannelEnabled)
                        continue;

                    if (ci[i].ChannelName.ToLowerInvariant() == ChannelInformation_t.BRIGHT_FIELD_NAME)
                        continue;

                    // Enabled channels that are not bright field get a warning, showing the
                    // one-based channel number, when their color string equals the literal on this
                    // line.
                    if (ci[i].ChannelColor == "#00FFFFFF")
                    {
                        textErrWarn.Append(GlobalizationResources.NoCompositingColor).Append(i + 1).Append(".");
                        textErrWarn.Append("\r\n");
                    }
                }

                // Any text gathered in this second stage can only be warnings, since error text
                // would have returned earlier.
                if (textErrWarn.Length > 0)
                {
                    errWarnText = textErrWarn.ToString();
                    return SanityCheck_t.SanityWarning;
                }
                else
                {
                    errWarnText = "";
                    return SanityCheck_t.SanityOkay;
                }
            }
        }

        // Global update events throughout UIs: files changing, cell id tasks, etc.

        public void ThrowUpdateResultsFile(object sender, EventArgs args)
        {
            // Handlers run synchronously on the caller's thread, and with no subscribers the call
            // does nothing.
            OnUpdateResultsFile?.Invoke(sender, args);
        }

        public void ThrowUpdateTemplateFile(object sender, EventArgs args)
        {
            OnUpdateTemplateFile?.Invoke(sender, args);
        }

        /// <summary>
        /// This method is static, so the analysis code can report progress without a model
        /// instance; the worker wrapper uses it for its final 100 and -1.
        /// </summary>
        public static void ThrowUpdateCellIdProgress(object sender, double val, int count)
        {
            OnUpdateCellIdProgress?.Invoke(sender, new ProgressArgs_t(val, count));
        }

        public static void ThrowUpdateReportProgress(object sender, double val, int count)
        {
            OnUpdateReportProgress?.Invoke(sender, new ProgressArgs_t(val, count));
        }

        public static void ThrowTemplateChanged()
        {
            // A template change also counts as a results change, so both events fire, with the
            // template event first.
            OnTemplateChanged?.Invoke(null, null);
            ThrowResultsChanged();
        }
        
        public static void ThrowResultsChanged()
        {
            OnResultsChanged?.Invoke(null, null);
        }

        public static void ThrowConfirmationCellCountChanged()
        {
            // Raised with null sender and args, like the other static change events.
            OnConfirmationCellCountChanged?.Invoke(null, null);
        }
    }
}
