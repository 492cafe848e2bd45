/*
 * Backs the template configuration screen. Each editable field keeps the user's raw text, and its
 * setter does the following on the main thread: it awaits MainModel_t.AskTemplateChangeClearsData,
 * then either reverts the control by re-raising the change notification or stores the text and
 * runs that field's validator. Validators parse the text and write the rounded value into
 * TemplateManagerModel.templateSettings only when it is valid. Each one also sets a per-field
 * error string, and the first non-empty string in a fixed order becomes ImageInfoErrorMessage or
 * CellIdErrorMessage. SyncUIWithTemplate runs the reverse path, loading every field and error from
 * the template without any confirmation. Six channel views share this object, and the list of
 * primary-channel choices follows which of them report ChannelIsSelected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using WelviTix.CellIdentification;
using WelviTix.Controls.PopupPages;
using WelviTix.Models;
using WelviTix.Utilities;
using Rg.Plugins.Popup.Services;
using WelviTix.Views;
using WelviTix.Resources.GlobalizationResources;
using Xamarin.Forms;

namespace WelviTix.ViewModels
{
    /// <summary>
    /// Shared by the six ChannelViewModel_t instances created in the constructor, each of which
    /// receives this object and its channel position 0 to 5.
    /// </summary>
    public class TemplateConfigViewModel_t : ViewModelBase_t
    {
        /// <summary>
        /// Zero-based position in globalizedScanDirectionOptions; it is cast straight to
        /// ScanDirectionOptions_t, so that array's order must match the enum's numeric values.
        /// </summary>
        int scanDirectionSelectedIndex;
        AnchorCornerOptions_t anchorSelectedItem;
        string analysisChannelSelectedItem;
        /// <summary>
        /// These hold text as typed, not parsed numbers: text that fails validation stays here and
        /// in the bound control while the template keeps its last valid value.
        /// </summary>
        string minMicronLength;
        string maxMicronLength;
        string minAspectRatio;
        string maxAspectRatio;
        string minFluorescence;
        string maxFluorescence;
        string sampleVolume;
        string micronsPerPixel;
        string columnTileCount;
        string rowTileCount;
        /// <summary>
        /// Created lazily by the Proceed and CallFileWizard getters.
        /// </summary>
        DelegateCommand proceed;
        DelegateCommand callFileWizard;
        
        /// <summary>
        /// Index i holds the view for channel i+1, matching primaryChannelOptions[i]; the array is
        /// empty only until the constructor fills it.
        /// </summary>
        private ChannelView_t[] channelViews = Array.Empty<ChannelView_t>();
        /// <summary>
        /// Backing value for both PreferStacked and its negation PreferStitched.
        /// </summary>
        private bool preferStacked = true;
        /// <summary>
        /// Maps a property name to the validator that parses and stores that field.
        /// ValidateImageInfoFields and ValidateCellIDParams both look names up here, so either can
        /// run any registered validator, and absent names do nothing.
        /// </summary>
        private Dictionary<string, Action> propertyUpdateActions = new Dictionary<string, Action>();
        /// <summary>
        /// Start empty so ProceedHelper can read Length before any validation has run.
        /// </summary>
        private string imageInfoErrorMessage = "";
        private string cellIdErrorMessage = "";

        /*
         * error message strings for all input fields
         * empty string -> valid input
         * non-empty string -> invalid input with corresponding error message
         * ie. sampleVolumeErrorMessage = "" -> valid sample volume input
         *     micronsPerPixelErrorMessage = "STATUS_4" -> invalid microns per pixel input, error message = "STATUS_4"
         */

        private string sampleVolumeErrorMessage;
        /// <summary>
        /// Same empty-means-valid rule as sampleVolumeErrorMessage; these four image-information
        /// messages feed UpdateImageInfoErrorMessages.
        /// </summary>
        public string micronsPerPixelErrorMessage;
        public string columnTileCountErrorMessage;
        public string rowTileCountErrorMessage;

        /// <summary>
        /// Each range has a min, a max and a dependency message; the dependency message is set when
        /// the stored min exceeds the stored max.
        /// </summary>
        public string sizeMicronsMinErrorMessage;
        public string sizeMicronsMaxErrorMessage;
        public string sizeMicronsDependencyErrorMessage;
        public string minAspectRatioErrorMessage;
        public string maxAspectRatioErrorMessage;
        public string aspectRatioDependencyErrorMessage;
        public string minFluorescenceErrorMessage;
        public string maxFluorescenceErrorMessage;
        public string fluorescenceDependencyErrorMessage;

        /// <summary>
        /// Holds the primaryChannelOptions labels of the channels that are currently selected, kept
        /// in ascending channel order by AddPrimaryChannelOption.
        /// </summary>
        ObservableCollection<string> channelSelectionOptions = new ObservableCollection<string>();

        /// <summary>
        /// Entry i labels channel i+1. The text after the last '.' (or the whole label if it has
        /// none) is what AnalysisChannelSelectedItem and AddPrimaryChannelOption parse back as a
        /// ushort channel number.
        /// </summary>
        readonly string[] primaryChannelOptions = new string[]
        {
            $"{GlobalizationResources.ChannelAbrev}1", $"{GlobalizationResources.ChannelAbrev}2", $"{GlobalizationResources.ChannelAbrev}3",
            $"{GlobalizationResources.ChannelAbrev}4", $"{GlobalizationResources.ChannelAbrev}5", $"{GlobalizationResources.ChannelAbrev}6"
        };

        /// <summary>
        /// Localized display names; only the chosen index is stored, through
        /// ScanDirectionSelectedIndex.
        /// </summary>
        readonly string[] globalizedScanDirectionOptions = new string[]
        {
            GlobalizationResources.HLine, GlobalizationResources.HZig, GlobalizationResources.VLine, GlobalizationResources.VZig
        };

        readonly string[] globalizedAnchorCornerOptions = new string[]
        {
            GlobalizationResources.TLeft, GlobalizationResources.TRight, GlobalizationResources.BLeft, GlobalizationResources.BRight
        };

        public TemplateConfigViewModel_t(MainModel_t modelIn)
        {
            appModel = modelIn;

            // The channel views must exist before SyncUIWithTemplate, which walks channelViews and
            // reads each one's ChannelViewModel_t.
            channelViews = new ChannelView_t[]
            {
                new ChannelView_t {BindingContext = new ChannelViewModel_t(appModel,this,0)},
                new ChannelView_t {BindingContext = new ChannelViewModel_t(appModel,this,1)},
                new ChannelView_t {BindingContext = new ChannelViewModel_t(appModel,this,2)},
                new ChannelView_t {BindingContext = new ChannelViewModel_t(appModel,this,3)},
                new ChannelView_t {BindingContext = new ChannelViewModel_t(appModel,this,4)},
                new ChannelView_t {BindingContext = new ChannelViewModel_t(appModel,this,5)},
            };

            // Loads every field from the current template through the backing fields, bypassing
            // the confirming setters, so the screen starts populated.
            SyncUIWithTemplate(this, null);
            // Removing before adding keeps at most one subscription of this instance's handler,
            // even if it was attached earlier.
            appModel.OnUpdateTemplateFile -= this.SyncUIWithTemplate;
            appModel.OnUpdateTemplateFile += this.SyncUIWithTemplate;

            // OnTemplateChanged is static, so this handler is attached to the type rather than to
            // appModel; the same remove-then-add keeps it single.
            MainModel_t.OnTemplateChanged -= this.NotifyTemplateChanged;
            MainModel_t.OnTemplateChanged += this.NotifyTemplateChanged;
            
            // Each name is registered once, since Dictionary.Add throws on a duplicate key.
            // PreferStitched maps to the same validator as PreferStacked.
            propertyUpdateActions.Add(nameof(SampleVolume), ValidateSampleVolume);
            propertyUpdateActions.Add(nameof(MicronsPerPixel), ValidateMicronsPerPixel);
            propertyUpdateActions.Add(nameof(PreferStacked), ValidatePreferStacked);
            propertyUpdateActions.Add(nameof(PreferStitched), ValidatePreferStacked);
            propertyUpdateActions.Add(nameof(ColumnTileCount), ValidateColumnTileCount);
            propertyUpdateActions.Add(nameof(RowTileCount), ValidateRowTileCount);

            propertyUpdateActions.Add(nameof(MinMicronLength), ValidateSizeMicronsMin);
            propertyUpdateActions.Add(nameof(MaxMicronLength), ValidateSizeMicronsMax);
            propertyUpdateActions.Add(nameof(MinAspectRatio), ValidateMinAspectRatio);
            propertyUpdateActions.Add(nameof(MaxAspectRatio), ValidateMaxAspectRatio);
            propertyUpdateActions.Add(nameof(MinFluorescence), ValidateMinFluorescence);
            propertyUpdateActions.Add(nameof(MaxFluorescence), ValidateMaxFluorescence);
        }

        /*
         * Public interface
         */

        #region ViewmModel-UI binding API for file view

        public string TemplateFileName => TemplateManagerModel.TemplateFileName;

        /*
         * Controls
         */

        public ChannelView_t[] ChannelViews => channelViews;


        /*
         * Content gateway properties used to avoid  issues with globalization (globalized names map to vanilla enum values)
         */

        public IList<string> ScanDirectionOptions => globalizedScanDirectionOptions;
        public IList<string> AnchorOptions => globalizedAnchorCornerOptions;
        
        public string SampleVolume
        {
            get => sampleVolume;
            set
            {
                // Equal values return before any prompt, so identical writes or re-raised
                // notifications do not ask again.
                if (value == sampleVolume) { return; }
                // The setter returns before the field changes; readers see the old value until the
                // awaited confirmation completes on the main thread.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        // Declined: the field is untouched, and raising the notification makes the
                        // bound control read the old value back.
                        NotifyPropertyChanged(nameof(SampleVolume));
                        return;
                    }
                    // SetProperty receives ValidateAndUpdateImageInfoFields, which takes a
                    // property name, runs the validator registered under it, then calls
                    // MainModel_t.ThrowTemplateChanged.
                    SetProperty(ref sampleVolume, value, ValidateAndUpdateImageInfoFields);
                });
            }
        }

        public string MicronsPerPixel
        {
            get => micronsPerPixel;
            set
            {
                // Same confirm, revert or store pattern as SampleVolume; ValidateMicronsPerPixel
                // is reached through the dictionary.
                if (value == micronsPerPixel) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(MicronsPerPixel));
                        return;
                    }
                    SetProperty(ref micronsPerPixel, value, ValidateAndUpdateImageInfoFields);
                });
            }
        }
        
        public bool PreferStacked
        {
            get => preferStacked;
            set
            {
                // Same pattern; the validator only copies the bool into the template.
                if (value == preferStacked) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(PreferStacked));
                        return;
                    }
                    SetProperty(ref preferStacked, value, ValidateAndUpdateImageInfoFields);
                });
            }
        }
        /// <summary>
        /// Writes are ignored; the value is always the negation of preferStacked and changes only
        /// with it, and SyncUIWithTemplate raises both notifications together.
        /// </summary>
        public bool PreferStitched { get => !preferStacked; set { } }

        public string ColumnTileCount
        {
            get => columnTileCount;
            set
            {
                // Same pattern as the other image-information fields; the text is parsed as a uint
                // tile count.
                if (value == columnTileCount) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(ColumnTileCount));
                        return;
                    }
                    SetProperty(ref columnTileCount, value, ValidateAndUpdateImageInfoFields);
                });
            }
        }

        public string RowTileCount
        {
            get => rowTileCount;
            set
            {
                if (value == rowTileCount) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(RowTileCount));
                        return;
                    }
                    SetProperty(ref rowTileCount, value, ValidateAndUpdateImageInfoFields);
                });
            }
        }

        /// <summary>
        /// Linked gateway property
        /// </summary>
        public int ScanDirectionSelectedIndex
        {
            get => scanDirectionSelectedIndex;
            set
            {
                if (value == scanDirectionSelectedIndex) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(ScanDirectionSelectedIndex));
                        return;
                    }
                    // No validator here: the index is written straight into the template as an
                    // enum value, then the template-changed signal is raised.
                    SetProperty(ref scanDirectionSelectedIndex, value);
                    TemplateManagerModel.templateSettings.ImageInformation.ScanDirection = (ScanDirectionOptions_t)scanDirectionSelectedIndex;
                    MainModel_t.ThrowTemplateChanged();
                });
            }
        }

        public AnchorCornerOptions_t AnchorSelectedItem
        {
            get => anchorSelectedItem;
            set
            {
                if (value == anchorSelectedItem) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(AnchorSelectedItem));
                        return;
                    }
                    SetProperty(ref anchorSelectedItem, value);
                   // The enum value is stored in the template as received.
                   TemplateManagerModel.templateSettings.ImageInformation.AnchorCorner = value;
                    MainModel_t.ThrowTemplateChanged();
                });
            }
        }
        
        public string ImageInfoErrorMessage
        {
            get => imageInfoErrorMessage;
            // Set only by UpdateImageInfoErrorMessages; empty means every image-information field
            // is valid.
            set => SetProperty(ref imageInfoErrorMessage, value);
        }
        
        // image analysis channel list
        public ObservableCollection<string> ChannelSelectionOptions
        {
            get => channelSelectionOptions;
            set
            {
                // Replacing the whole collection also refreshes CompositeImageOrder; in-place
                // edits such as AddPrimaryChannelOption rely on the collection's own change events
                // instead.
                channelSelectionOptions = value;
                NotifyPropertyChanged();
                NotifyPropertyChanged(nameof(CompositeImageOrder));
            }
        }

        public string AnalysisChannelSelectedItem
        {
            get => analysisChannelSelectedItem;
            set
            {
                // A null value is ignored without a prompt, so the stored selection stays.
                if (value is null) { return; }
                if (value == analysisChannelSelectedItem) { return; }

                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(AnalysisChannelSelectedItem));
                        return;
                    }
                    ushort channelIndex;
                    // The channel number is the text after the last '.', or the whole string if it
                    // has none. For example, a value ending in ".3" stores PrimaryChannelIndex 3,
                    // the 1-based form that SyncUIWithTemplate maps back to
                    // primaryChannelOptions[2].
                    string[] tmp = value.Split('.');
                    if (ushort.TryParse(tmp[tmp.Length - 1], out channelIndex))
                    {
                        // The field, the template and the change signal are updated only when the
                        // number parses.
                        SetProperty(ref analysisChannelSelectedItem, value);
                        TemplateManagerModel.templateSettings.CellIdentificationParameters.PrimaryChannelIndex = channelIndex;
                        MainModel_t.ThrowTemplateChanged();
                    }
                    else
                    {
                        // On a parse failure the problem is logged and shown to the user, and
                        // nothing is stored.
                        string message = GlobalizationResources.UnableToSet1 + value + GlobalizationResources.UnableToSet2;
                        Logger.AddError(message, LogCode.GenericError, "");
                        await (Xamarin.Forms.Application.Current.MainPage).DisplayAlert(GlobalizationResources.Error, message, GlobalizationResources.OK);
                    }
                });
            }
        }

        public string MinMicronLength
        {
            get => minMicronLength;
            set
            {
                // Cell-identification fields follow the same pattern, but validate through
                // ValidateCellIDParamsAndUpdateTemplate, whose validators also recheck the min/max
                // pair.
                if (value == minMicronLength) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(MinMicronLength));
                        return;
                    }
                    SetProperty(ref minMicronLength, value, ValidateCellIDParamsAndUpdateTemplate);
                });
            }
        }

        public string MaxMicronLength
        {
            get => maxMicronLength;
            set
            {
                if (value == maxMicronLength) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(MaxMicronLength));
                        return;
                    }
                    SetProperty(ref maxMicronLength, value, ValidateCellIDParamsAndUpdateTemplate);
                });
            }
        }

        public string MinAspectRatio
        {
            get => minAspectRatio;
            set
            {
                // Same pattern for the aspect-ratio lower bound.
                if (value == minAspectRatio) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(MinAspectRatio));
                        return;
                    }
                    SetProperty(ref minAspectRatio, value, ValidateCellIDParamsAndUpdateTemplate);
                });
            }
        }

        public string MaxAspectRatio
        {
            get => maxAspectRatio;
            set
            {
                if (value == maxAspectRatio) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(MaxAspectRatio));
                        return;
                    }
                    SetProperty(ref maxAspectRatio, value, ValidateCellIDParamsAndUpdateTemplate);
                });
            }
        }

        public string MinFluorescence
        {
            get => minFluorescence;
            set
            {
                // Same pattern for the fluorescence lower bound.
                if (value == minFluorescence) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(MinFluorescence));
                        return;
                    }
                    SetProperty(ref minFluorescence, value, ValidateCellIDParamsAndUpdateTemplate);
                });
            }
        }

        public string MaxFluorescence
        {
            get => maxFluorescence;
            set
            {
                if (value == maxFluorescence) { return; }
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (!await MainModel_t.AskTemplateChangeClearsData())
                    {
                        NotifyPropertyChanged(nameof(MaxFluorescence));
                        return;
                    }
                    SetProperty(ref maxFluorescence, value, ValidateCellIDParamsAndUpdateTemplate);
                });
            }
        }

        public string CellIdErrorMessage
        {
            get => cellIdErrorMessage;
            // Set only by UpdateCellIdentificationErrorMessages, which shows one message at a
            // time.
            set => SetProperty(ref cellIdErrorMessage, value);
        }

        /*
         * Calculated properties
         */

        public string CompositeImageOrder => string.Join(", ", TemplateManagerModel.GetEnabledChannelNames());

        /*
         * Commands
         */

        public DelegateCommand Proceed
        {
            get
            {
                // Created on first read and then reused, so every binding sees the same command
                // object.
                if (proceed == null)
                {
                    proceed = new DelegateCommand(ProceedHelper);
                }
                return proceed;
            }
        }

        public DelegateCommand CallFileWizard
        {
            get
            {
                if (callFileWizard == null)
                {
                    callFileWizard = new DelegateCommand(RunFileWizard);
                }
                return callFileWizard;
            }
        }

        #endregion

        #region Image info validation methods
        /// <summary>
        /// Validation runs first so the template already holds the parsed value when the change
        /// signal goes out.
        /// </summary>
        private void ValidateAndUpdateImageInfoFields(string propertyName)
        {
            ValidateImageInfoFields(propertyName);
            MainModel_t.ThrowTemplateChanged();
        }

        private void UpdateImageInfoErrorMessages()
        {
            // Shows only the first failing field, in the order sample volume, microns per pixel,
            // column tiles, row tiles. For example, if microns per pixel and row count both fail,
            // only the microns-per-pixel message appears until it is fixed. Clearing first makes
            // an all-valid state end as an empty string.
            ImageInfoErrorMessage = "";
            if (!string.IsNullOrEmpty(sampleVolumeErrorMessage))
            {
                ImageInfoErrorMessage = sampleVolumeErrorMessage;
            }
            else if (!string.IsNullOrEmpty(micronsPerPixelErrorMessage))
            {
                ImageInfoErrorMessage = micronsPerPixelErrorMessage;
            }
            else if (!string.IsNullOrEmpty(columnTileCountErrorMessage))
            {
                ImageInfoErrorMessage = columnTileCountErrorMessage;
            }
            else if (!string.IsNullOrEmpty(rowTileCountErrorMessage))
            {
                ImageInfoErrorMessage = rowTileCountErrorMessage;
            }
           
        }
        #endregion

        #region Cell identification parameters validation methods

        private void ValidateCellIDParamsAndUpdateTemplate(string propertyName)
        {
            // Same order as the image-information path: parse and store first, then raise the
            // change signal.
            ValidateCellIDParams(propertyName);
            MainModel_t.ThrowTemplateChanged();
        }

        private void UpdateCellIdentificationErrorMessages()
        {
            // Priority order is size min, size max, size pair, aspect min, aspect max, aspect
            // pair, fluorescence min, fluorescence max, fluorescence pair; only the first
            // non-empty message is shown.
            CellIdErrorMessage = "";
            if (!string.IsNullOrEmpty(sizeMicronsMinErrorMessage))
            {
                CellIdErrorMessage = sizeMicronsMinErrorMessage;
            }
            else if (!string.IsNullOrEmpty(sizeMicronsMaxErrorMessage))
            {
                CellIdErrorMessage = sizeMicronsMaxErrorMessage;
            }
            else if (!string.IsNullOrEmpty(sizeMicronsDependencyErrorMessage))
            {
                CellIdErrorMessage = sizeMicronsDependencyErrorMessage;
            }
            else if (!string.IsNullOrEmpty(minAspectRatioErrorMessage))
            {
                CellIdErrorMessage = minAspectRatioErrorMessage;
            }
            else if (!string.IsNullOrEmpty(maxAspectRatioErrorMessage))
            {
                CellIdErrorMessage = maxAspectRatioErrorMessage;
            }
            else if (!string.IsNullOrEmpty(aspectRatioDependencyErrorMessage))
            {
                CellIdErrorMessage = aspectRatioDependencyErrorMessage;
            }
            else if (!string.IsNullOrEmpty(minFluorescenceErrorMessage))
            {
                CellIdErrorMessage = minFluorescenceErrorMessage;
            }
            else if (!string.IsNullOrEmpty(maxFluorescenceErrorMessage))
            {
                CellIdErrorMessage = maxFluorescenceErrorMessage;
            }
            else if (!string.IsNullOrEmpty(fluorescenceDependencyErrorMessage))
            {
                CellIdErrorMessage = fluorescenceDependencyErrorMessage;
            }
        }
        
        #endregion
        
        #region Image Info Validation

        public void ValidateSampleVolume()
        {
            // FromUserInput returns an error string and the parsed number. The template is updated
            // only when the string is empty, so invalid text leaves the last good value in place.
            sampleVolumeErrorMessage = SampleVolume_t.Validator.FromUserInput(SampleVolume, out double value);
            if (string.IsNullOrEmpty(sampleVolumeErrorMessage))
            {
                // The validator rounds the stored value, so the template can differ slightly from
                // the typed text.
                TemplateManagerModel.templateSettings.ImageInformation.SampleVolume = SampleVolume_t.Validator.RoundToPrecision(value);
            }

            UpdateImageInfoErrorMessages();
        }

        void ValidateMicronsPerPixel()
        {
            // Same parse-then-store flow as ValidateSampleVolume, for the pixel scale.
            micronsPerPixelErrorMessage = CameraResolution_t.Validator.FromUserInput(MicronsPerPixel, out double value);
            if (string.IsNullOrEmpty(micronsPerPixelErrorMessage))
            {
                TemplateManagerModel.templateSettings.ImageInformation.MicronPerPixelScale = CameraResolution_t.Validator.RoundToPrecision(value);
            }

            UpdateImageInfoErrorMessages();
        }

        void ValidatePreferStacked()
        {
            // A bool needs no parsing and has no error message, so it is copied straight into the
            // template.
            TemplateManagerModel.templateSettings.ImageInformation.PreferStacked = PreferStacked;
        }
        
        void ValidateColumnTileCount()
        {
            // Tile counts parse to uint and are stored without rounding.
            columnTileCountErrorMessage = TileCount_t.ColValidator.FromUserInput(ColumnTileCount, out uint value);
            if (string.IsNullOrEmpty(columnTileCountErrorMessage))
            {
                TemplateManagerModel.templateSettings.ImageInformation.ColumnTileCount = value;
            }

            UpdateImageInfoErrorMessages();
        }

        void ValidateRowTileCount()
        {
            rowTileCountErrorMessage = TileCount_t.RowValidator.FromUserInput(RowTileCount, out uint value);
            if (string.IsNullOrEmpty(rowTileCountErrorMessage))
            {
                TemplateManagerModel.templateSettings.ImageInformation.RowTileCount = value;
            }

            UpdateImageInfoErrorMessages();
        }

        private void ValidateImageInfoFields(string propertyName)
        {
            // Names with no registered validator are ignored.
            if (propertyUpdateActions.ContainsKey(propertyName))
            {
                propertyUpdateActions[propertyName]();
            }
        }

        #endregion
        
        #region Cell identification parameter validation

        private void ValidateCellIDParams(string propertyName)
        {
            // Uses the same dictionary as ValidateImageInfoFields; the two differ only in which
            // caller reaches them.
            if (propertyUpdateActions.ContainsKey(propertyName))
            {
                propertyUpdateActions[propertyName]();
            }
        }

        void ValidateSizeMicronsMin()
        {
            // The min is stored only if valid, but the pair check below runs either way, against
            // the template's stored min and max.
            sizeMicronsMinErrorMessage = SizeInMicrons_t.MinValidator.FromUserInput(MinMicronLength, out double value);
            if (string.IsNullOrEmpty(sizeMicronsMinErrorMessage))
            {
                TemplateManagerModel.templateSettings.CellIdentificationParameters.SizeMicronsMin = SizeInMicrons_t.MinValidator.RoundToPrecision(value);
            }
            // Rechecking the pair after either end changes lets a fix to either value clear the
            // dependency error.
            UpdateSizeMicronsDependencies();

            UpdateCellIdentificationErrorMessages();
        }

        void ValidateSizeMicronsMax()
        {
            sizeMicronsMaxErrorMessage = SizeInMicrons_t.MaxValidator.FromUserInput(MaxMicronLength, out double value);
            if (string.IsNullOrEmpty(sizeMicronsMaxErrorMessage))
            {
                TemplateManagerModel.templateSettings.CellIdentificationParameters.SizeMicronsMax = SizeInMicrons_t.MaxValidator.RoundToPrecision(value);
            }
            UpdateSizeMicronsDependencies();

            UpdateCellIdentificationErrorMessages();
        }

        private void UpdateSizeMicronsDependencies()
        {
            // Compares stored template values, not the text. For example, a stored min of 10 and a
            // newly valid max "5" give 10 > 5 and set the error, while equal values such as 5 and
            // 5 pass. Invalid text leaves the old stored value in the comparison.
            if (TemplateManagerModel.templateSettings.CellIdentificationParameters.SizeMicronsMin >
                TemplateManagerModel.templateSettings.CellIdentificationParameters.SizeMicronsMax)
            {
                sizeMicronsDependencyErrorMessage = GlobalizationResources.MinMicronLengthError;
            }
            else
            {
                sizeMicronsDependencyErrorMessage = string.Empty;
            }
        }

        void ValidateMinAspectRatio()
        {
            minAspectRatioErrorMessage = AspectRatio_t.MinValidator.FromUserInput(MinAspectRatio, out double value);
            if (string.IsNullOrEmpty(minAspectRatioErrorMessage))
            {
                TemplateManagerModel.templateSettings.CellIdentificationParameters.AspectRatioMin = AspectRatio_t.MinValidator.RoundToPrecision(value);
            }
            UpdateAspectRatioDependencies();

            UpdateCellIdentificationErrorMessages();
        }

        void ValidateMaxAspectRatio()
        {
            maxAspectRatioErrorMessage = AspectRatio_t.MaxValidator.FromUserInput(MaxAspectRatio, out double value);
            if (string.IsNullOrEmpty(maxAspectRatioErrorMessage))
            {
                TemplateManagerModel.templateSettings.CellIdentificationParameters.AspectRatioMax = AspectRatio_t.MaxValidator.RoundToPrecision(value);
            }
            UpdateAspectRatioDependencies();

            UpdateCellIdentificationErrorMessages();
        }

        private void UpdateAspectRatioDependencies()
        {
            // Same stored-value comparison as UpdateSizeMicronsDependencies, for aspect ratio;
            // equal bounds are allowed.
            if (TemplateManagerModel.templateSettings.CellIdentificationParameters.AspectRatioMin >
                TemplateManagerModel.templateSettings.CellIdentificationParameters.AspectRatioMax)
            {
                aspectRatioDependencyErrorMessage = GlobalizationResources.MinAspectRatioError;
            }
            else
            {
                aspectRatioDependencyErrorMessage = string.Empty;
            }
        }

        void ValidateMinFluorescence()
        {
            minFluorescenceErrorMessage = Fluorescence_t.MinValidator.FromUserInput(MinFluorescence, out double value);
            if (string.IsNullOrEmpty(minFluorescenceErrorMessage))
            {
                TemplateManagerModel.templateSettings.CellIdentificationParameters.FluorescenceMin = Fluorescence_t.MinValidator.RoundToPrecision(value);
            }
            UpdateFluorescenceDependencies();

            UpdateCellIdentificationErrorMessages();
        }

        void ValidateMaxFluorescence()
        {
            maxFluorescenceErrorMessage = Fluorescence_t.MaxValidator.FromUserInput(MaxFluorescence, out double value);
            if (string.IsNullOrEmpty(maxFluorescenceErrorMessage))
            {
                TemplateManagerModel.templateSettings.CellIdentificationParameters.FluorescenceMax = Fluorescence_t.MaxValidator.RoundToPrecision(value);
            }
            UpdateFluorescenceDependencies();

            UpdateCellIdentificationErrorMessages();
        }

        private void UpdateFluorescenceDependencies()
        {
            // Same stored-value comparison for fluorescence; equal bounds are allowed.
            if (TemplateManagerModel.templateSettings.CellIdentificationParameters.FluorescenceMin >
                TemplateManagerModel.templateSettings.CellIdentificationParameters.FluorescenceMax)
            {
                fluorescenceDependencyErrorMessage = GlobalizationResources.MinFluorError;
            }
            else
            {
                fluorescenceDependencyErrorMessage = string.Empty;
            }
        }
        
        #endregion
        
        #region helper functions

        private async void ProceedHelper()
        {
            // Refuses to start while either summary is non-empty and shows both joined. Because
            // each summary holds only its first failing field, at most two messages appear.
            if (ImageInfoErrorMessage.Length > 0 ||
                CellIdErrorMessage.Length > 0)
            {
                string errorStrings = ImageInfoErrorMessage + CellIdErrorMessage;
                await (Xamarin.Forms.Application.Current.MainPage).DisplayAlert(GlobalizationResources.PleaseCorrectInvalidFields, errorStrings, GlobalizationResources.OK);
                return;
            }
            // Reloads the form from the template before starting, so the fields show exactly the
            // stored values the analysis will use.
            SyncUIWithTemplate(this, null);
            appModel.StartCellIdentificationAnalysis();
        }

        public async void RunFileWizard()
        {
            // If the confirmation is declined the wizard is skipped; otherwise the popup receives
            // this view model.
            if (!await MainModel_t.AskTemplateChangeClearsData()) return;
            await PopupNavigation.Instance.PushAsync(new FileWizardPopup_t(this));
        }

        /// <summary>
        /// Builds, for each channel, the file names of every experiment set mapped to it, then
        /// hands those lists to the channel view models. mapping[k] is the channel index for
        /// expSets[k]; for example, mapping {0, 2} sends set 0's files to channel 0 and set 1's to
        /// channel 2. Sets mapped outside 0..5 are skipped, and sets sharing a channel are joined
        /// in set order.
        /// </summary>
        public void UpdateChannelSelections(ExperimentMetadata_t[][] expSets, int[] mapping)
        {
            //Clear sources on each channel.
            List<string>[] sources = new List<string>[channelViews.Length];

            // Null arrays or differing lengths return before any channel is touched.
            if (expSets is null || mapping is null) { return; }
            if(expSets.Length != mapping.Length) { return; }
            //Organize data in a cross-reference fashion
            for (int i = 0; i < sources.Length; i++)
            {
                // Every channel starts with an empty list, so the later Count check and ToArray
                // never meet null.
                sources[i] = new List<string>();
            }

            for (int expIndex = 0; expIndex < expSets.Length; expIndex++)
            {
                if ((mapping[expIndex] < 0) || (mapping[expIndex] >= sources.Length)) { continue; }
                for (int wellIndex = 0; wellIndex < expSets[expIndex].Length; wellIndex++)
                {
                    sources[mapping[expIndex]].Add(expSets[expIndex][wellIndex].fileName);
                }
            }

            for (int i = 0; i < channelViews.Length; i++)
            {
                // A channel is updated when it is enabled in the template or has received files; a
                // disabled channel with no files keeps whatever sources it had. The template needs
                // at least one ChannelInformation entry per channel view.
                if (!(TemplateManagerModel.templateSettings.ChannelInformation[i].ChannelEnabled ||
                      sources[i].Count > 0)) { continue; }
                ((ChannelViewModel_t)channelViews[i].BindingContext).UpdateSourceHelper(sources[i].ToArray());
            }
        }
        
        
        private void SyncUIWithTemplate(object sender, EventArgs e)
        {
            // Writes the backing fields directly instead of using the setters, so loading a
            // template never prompts, never runs the text validators and never raises the
            // template-changed signal.
            NotifyPropertyChanged(nameof(TemplateFileName));
            sampleVolume = TemplateManagerModel.templateSettings.ImageInformation.SampleVolume.ToString();
            // Each error string comes from the validator's FromModel check of the stored number;
            // notifications follow so bound controls read the new values.
            sampleVolumeErrorMessage = SampleVolume_t.Validator.FromModel(TemplateManagerModel.templateSettings.ImageInformation.SampleVolume);
            micronsPerPixel = TemplateManagerModel.templateSettings.ImageInformation.MicronPerPixelScale.ToString();
            micronsPerPixelErrorMessage = CameraResolution_t.Validator.FromModel(TemplateManagerModel.templateSettings.ImageInformation.MicronPerPixelScale);
            NotifyPropertyChanged(nameof(SampleVolume));
            NotifyPropertyChanged(nameof(MicronsPerPixel));
            
            preferStacked = TemplateManagerModel.templateSettings.ImageInformation.PreferStacked;
            NotifyPropertyChanged(nameof(PreferStacked));
            NotifyPropertyChanged(nameof(PreferStitched));
            
            rowTileCount = TemplateManagerModel.templateSettings.ImageInformation.RowTileCount.ToString();
            rowTileCountErrorMessage = TileCount_t.RowValidator.FromModel(TemplateManagerModel.templateSettings.ImageInformation.RowTileCount);
            columnTileCount = TemplateManagerModel.templateSettings.ImageInformation.ColumnTileCount.ToString();
            columnTileCountErrorMessage = TileCount_t.ColValidator.FromModel(TemplateManagerModel.templateSettings.ImageInformation.ColumnTileCount);
            NotifyPropertyChanged(nameof(RowTileCount));
            NotifyPropertyChanged(nameof(ColumnTileCount));
            
            // Converts the enum back to a picker index, the reverse of the cast in
            // ScanDirectionSelectedIndex.
            scanDirectionSelectedIndex = (int)TemplateManagerModel.templateSettings.ImageInformation.ScanDirection;
            anchorSelectedItem = TemplateManagerModel.templateSettings.ImageInformation.AnchorCorner;
            NotifyPropertyChanged(nameof(ScanDirectionSelectedIndex));
            NotifyPropertyChanged(nameof(AnchorSelectedItem));
            
            // Recomputed once all four image-information errors have been reloaded.
            UpdateImageInfoErrorMessages();

            // Each channel view model resyncs first, so ChannelIsSelected reflects the loaded
            // template before the option list is adjusted.
            for (int i = 0; i < channelViews.Length; i++)
            {
                ((ChannelViewModel_t) channelViews[i].BindingContext).SyncChannelUIWithTemplate();
                int index = ChannelSelectionOptions.IndexOf(primaryChannelOptions[i]);
                bool selected = ((ChannelViewModel_t) channelViews[i].BindingContext).ChannelIsSelected;
                // Adds missing labels for selected channels and removes labels for unselected
                // ones, so the list ends up matching the selection with no duplicates.
                if (selected && index < 0)
                {
                    AddPrimaryChannelOption(i);
                }
                else if (!selected && index >= 0)
                {
                    ChannelSelectionOptions.Remove(primaryChannelOptions[i]);
                }
            }
            // PrimaryChannelIndex is 1-based: a value of 1 selects primaryChannelOptions[0], and
            // values outside 1..6 fall outside the array. It is set after the option list is
            // rebuilt.
            analysisChannelSelectedItem = primaryChannelOptions[TemplateManagerModel.templateSettings.CellIdentificationParameters.PrimaryChannelIndex - 1];
            NotifyPropertyChanged(nameof(AnalysisChannelSelectedItem));

            minMicronLength = TemplateManagerModel.templateSettings.CellIdentificationParameters.SizeMicronsMin.ToString();
            sizeMicronsMinErrorMessage = SizeInMicrons_t.MinValidator.FromModel(TemplateManagerModel.templateSettings.CellIdentificationParameters.SizeMicronsMin);
            maxMicronLength = TemplateManagerModel.templateSettings.CellIdentificationParameters.SizeMicronsMax.ToString();
            sizeMicronsMaxErrorMessage = SizeInMicrons_t.MaxValidator.FromModel(TemplateManagerModel.templateSettings.CellIdentificationParameters.SizeMicronsMax);
            NotifyPropertyChanged(nameof(MinMicronLength));
            NotifyPropertyChanged(nameof(MaxMicronLength));
            // The pair check runs on the freshly loaded template values.
            UpdateSizeMicronsDependencies();

            minAspectRatio = TemplateManagerModel.templateSettings.CellIdentificationParameters.AspectRatioMin.ToString();
            minAspectRatioErrorMessage = AspectRatio_t.MinValidator.FromModel(TemplateManagerModel.templateSettings.CellIdentificationParameters.AspectRatioMin);
            maxAspectRatio = TemplateManagerModel.templateSettings.CellIdentificationParameters.AspectRatioMax.ToString();
            maxAspectRatioErrorMessage = AspectRatio_t.MaxValidator.FromModel(TemplateManagerModel.templateSettings.CellIdentificationParameters.AspectRatioMax);
            NotifyPropertyChanged(nameof(MinAspectRatio));
            NotifyPropertyChanged(nameof(MaxAspectRatio));
            UpdateAspectRatioDependencies();
            
            minFluorescence = TemplateManagerModel.templateSettings.CellIdentificationParameters.FluorescenceMin.ToString();
            minFluorescenceErrorMessage = Fluorescence_t.MinValidator.FromModel(TemplateManagerModel.templateSettings.CellIdentificationParameters.FluorescenceMin);
            maxFluorescence = TemplateManagerModel.templateSettings.CellIdentificationParameters.FluorescenceMax.ToString();
            maxFluorescenceErrorMessage = Fluorescence_t.MaxValidator.FromModel(TemplateManagerModel.templateSettings.CellIdentificationParameters.FluorescenceMax);
            NotifyPropertyChanged(nameof(MinFluorescence));
            NotifyPropertyChanged(nameof(MaxFluorescence));
            UpdateFluorescenceDependencies();

            // The option list may have changed above, so bindings that read the whole list or the
            // derived order are refreshed.
            NotifyPropertyChanged(nameof(ChannelSelectionOptions));
            NotifyPropertyChanged( nameof(CompositeImageOrder));
            
            // Runs last, after every cell-identification error and dependency message has been
            // reloaded.
            UpdateCellIdentificationErrorMessages();
        }

        /// <summary>
        /// Adds a primary channel option to ChannelSelectionOptions
        /// </summary>
        void AddPrimaryChannelOption(int channelIndex)
        {
            // Inserts channel channelIndex+1's label before the first entry whose parsed number is
            // larger, keeping the list ascending, and appends if there is no larger entry. For
            // example, with channels 1 and 4 present, index 2 (channel 3) skips 1, stops at 4 and
            // inserts at position 1. Unparseable entries are stepped over. The selection read here
            // is written back afterward; that setter returns at once if it equals the field.
            string analysisChannel = AnalysisChannelSelectedItem;
            for(int i = 0; i < ChannelSelectionOptions.Count; ++i)
            {
                string[] tmp = ChannelSelectionOptions[i].Split('.');
                if (!ushort.TryParse(tmp[tmp.Length - 1], out ushort index)) continue;
                if (index <= channelIndex + 1) continue;
                ChannelSelectionOptions.Insert(i, primaryChannelOptions[channelIndex]);
                AnalysisChannelSelectedItem = analysisChannel;
                return;
            }
            ChannelSelectionOptions.Add(primaryChannelOptions[channelIndex]);
            AnalysisChannelSelectedItem = analysisChannel;
        }


        // invoked when the template changes
        private void NotifyTemplateChanged(object sender, EventArgs e)
        {
            // Handles the static OnTemplateChanged event: marks the template unsaved, refreshes
            // the file name, then reconciles the primary-channel labels with each channel's
            // ChannelIsSelected the way SyncUIWithTemplate does, without resyncing the channel
            // view models.
            TemplateManagerModel.UnsavedChanges = true;
            NotifyPropertyChanged(nameof(TemplateFileName));
            for (int i = 0; i < channelViews.Length; i++)
            {
                int index = ChannelSelectionOptions.IndexOf(primaryChannelOptions[i]);
                bool selected = ((ChannelViewModel_t) channelViews[i].BindingContext).ChannelIsSelected;
                if (selected && index < 0)
                {
                    AddPrimaryChannelOption(i);
                }
                else if (!selected && index >= 0)
                {
                    ChannelSelectionOptions.Remove(primaryChannelOptions[i]);
                }
            }
            // Enabled channels may have changed, so the derived order text is refreshed.
            NotifyPropertyChanged( nameof(CompositeImageOrder));
        }

        #endregion
    }
}
