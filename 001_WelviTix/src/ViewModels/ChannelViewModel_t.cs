/*
 * Binds one imaging channel's template settings and its selected source images to the UI. The
 * enable flag and name setters first ask MainModel_t.AskTemplateChangeClearsData on the main
 * thread, then write into the ChannelInformation_t entry at channelIndex and raise the
 * template-changed notice. The color and definition setters write without asking. Source image
 * selection checks stacked-image files against the template pattern, passes the files that fit to
 * ResultsManagerModel.results.UpdateImageSet, and refreshes the file-count label. When the
 * template settings are replaced, SyncChannelUIWithTemplate must be called so
 * channelTemplateSettings points at the new entry and the bound controls reread it.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using WelviTix.Controls.PopupPages;
using WelviTix.Models;
using WelviTix.Utilities;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.CellIdentification;

namespace WelviTix.ViewModels
{
    public class ChannelViewModel_t : ViewModelBase_t
    {
        /// <summary>
        /// Count of built-in entries in ChannelNameOptions: five names plus the custom choice. Any
        /// entry past these is the single slot for a custom name, and a later custom name replaces
        /// that slot rather than adding another.
        /// </summary>
        private const int NUMBER_OF_DEFAULT_OPTIONS = 6;

        #region Variables

        private DelegateCommand selectSourceImages;

        /// <summary>
        /// Zero-based index into both the template's ChannelInformation and the results'
        /// ChannelMetadata; labels show it one-based, so index 0 reads "Channel 1".
        /// </summary>
        private readonly int channelIndex;

        private string numFilesSelectedDisplay;

        private ChannelInformation_t channelTemplateSettings;

        private readonly TemplateConfigViewModel_t parentModel;

        public ObservableCollection<string> ChannelNameOptions { get; set; } = new ObservableCollection<string>()
        {
            "DAPI",
            "GFP",
            "CY5",
            "RFP",
            "Bright Field",
            GlobalizationResources.custom
        };

        /// <summary>
        /// -1 leaves the picker with no selection until SyncChannelUIWithTemplate or a rename sets
        /// it.
        /// </summary>
        private int channelNameSelectedIndex = -1;

        private string errorMessageLabel = "";

        private Xamarin.Forms.Color definitionBorderColor = Xamarin.Forms.Color.Transparent;

        #endregion Variables

        public ChannelViewModel_t(MainModel_t modelIn, TemplateConfigViewModel_t parentIn, int channelIndexIn)
        {
            appModel = modelIn;
            parentModel = parentIn;
            channelIndex = channelIndexIn;
            ChannelLabel = $"{GlobalizationResources.Channel} {channelIndex + 1}";
            ChannelColorPickerLabel = $"{GlobalizationResources.Channel} {channelIndex + 1} {GlobalizationResources.Color}";

            // connect to the model
            channelTemplateSettings = TemplateManagerModel.templateSettings.ChannelInformation[channelIndex];

            // Update Source Image button file counts
            // keep button's file count updated when User selects
            // source images or opens files
            appModel.OnUpdateResultsFile -= UpdateSourceImageButton;
            // Removing the handler first keeps this instance's handler from being attached twice.
            appModel.OnUpdateResultsFile += UpdateSourceImageButton;
        }

        #region Bindings
        public bool ChannelIsSelected
        {
            get => channelTemplateSettings.ChannelEnabled;
            set
            {
                // skip redundant calls
                if (value == channelTemplateSettings.ChannelEnabled)
                {
                    return;
                }

                // The change is applied later, after the confirmation, so the setter returns
                // before the value changes. If the user declines, raising PropertyChanged makes
                // the control read back the unchanged ChannelEnabled value, which reverts the
                // checkbox.
                Device.BeginInvokeOnMainThread(async () =>
                {
                    bool ok = await MainModel_t.AskTemplateChangeClearsData();
                    if (!ok)
                    {
                        NotifyPropertyChanged(nameof(ChannelIsSelected));
                        return;
                    }

                    SetProperty(ref channelTemplateSettings.ChannelEnabled, value);
                    MainModel_t.ThrowTemplateChanged();
                });

            }
        }

        public string ChannelLabel { get; set; }

        public string ChannelColorPickerLabel { get; set; }

        public int ChannelNameSelectedIndex
        {
            get => channelNameSelectedIndex;
            set => SetProperty(ref channelNameSelectedIndex, value);
        }

        public string ChannelNameSelectedItem
        {
            get => channelTemplateSettings.ChannelName;
            set
            {
                if (value == null)
                {
                    return;
                }

                // handle choice of custom name channels
                else if (value.ToLower() == GlobalizationResources.custom)
                {
                    // ignore messages while the popup is showing
                    if (PopupNavigation.Instance.PopupStack.Count > 0)
                        return;

                    // Confirmation runs first. The name is only applied when the popup's
                    // RenameCommand runs, so closing the popup any other way leaves the template
                    // unchanged.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        bool ok = await MainModel_t.AskTemplateChangeClearsData();
                        if (!ok)
                        {
                            NotifyPropertyChanged(nameof(ChannelNameSelectedItem));
                            return;
                        }

                        RenameChannelPopup_t popup = new RenameChannelPopup_t();

                        popup.RenameCommand = new Command(async () =>
                        {
                            string newName = popup.EntryText;
                            // Example: six defaults plus an earlier custom "Channel X" gives a
                            // count of 7. The last entry is removed and the new name is appended,
                            // so the count stays 7 and index 6 is selected.
                            if (ChannelNameOptions.Count > NUMBER_OF_DEFAULT_OPTIONS)
                            {
                                ChannelNameOptions.RemoveAt(ChannelNameOptions.Count - 1);
                            }
                            ChannelNameOptions.Add(newName);
                            // The index is set before the model name so the picker can show the
                            // new entry as selected.
                            ChannelNameSelectedIndex = ChannelNameOptions.Count - 1;
                            SetProperty(ref channelTemplateSettings.ChannelName, newName);
                            MainModel_t.ThrowTemplateChanged();

                            await PopupNavigation.Instance.PopAsync(true);
                        });

                        await PopupNavigation.Instance.PushAsync(popup, true);
                    });
                }

                // handle selection of default names
                else
                {
                    // The default-name path skips unchanged values, unlike the custom path, which
                    // opens the popup every time.
                    if (value == channelTemplateSettings.ChannelName) return;

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        bool ok = await MainModel_t.AskTemplateChangeClearsData();
                        if (!ok)
                        {
                            NotifyPropertyChanged(nameof(ChannelNameSelectedItem));
                            return;
                        }

                        SetProperty(ref channelTemplateSettings.ChannelName, value);
                        MainModel_t.ThrowTemplateChanged();
                    });
                }
            }
        }

        public Color ChannelColor
        {
            // Colors are stored as hex strings. The setter compares by ToHex, so setting the same
            // color does nothing.
            get => Color.FromHex(channelTemplateSettings.ChannelColor);
            set
            {
                if (value.ToHex() == channelTemplateSettings.ChannelColor)
                {
                    return;
                }
                else
                {
                    // Unlike the enable flag and name, a color change does not ask for
                    // confirmation before it is written.
                    SetProperty(ref channelTemplateSettings.ChannelColor, value.ToHex());
                    MainModel_t.ThrowTemplateChanged();
                }
            }
        }

        public string NumFilesSelectedDisplay
        {
            get => numFilesSelectedDisplay;
            set => SetProperty(ref numFilesSelectedDisplay, value);
        }

        public string DefinitionText
        {
            get => channelTemplateSettings.ChannelDefinition;
            set
            {
                if (channelTemplateSettings.ChannelDefinition == value)
                {
                    return;
                }
                else
                {
                    // The value is assigned directly, so no PropertyChanged is raised for
                    // DefinitionText here. ValidateFields then updates the border color and the
                    // error label from the new text.
                    channelTemplateSettings.ChannelDefinition = value;
                    ValidateFields();
                    MainModel_t.ThrowTemplateChanged();
                }

            }
        }

        public Color DefinitionBorderColor
        {
            get => definitionBorderColor;
            set => SetProperty(ref definitionBorderColor, value);
        }

        public string ErrorMessageLabel
        {
            get => errorMessageLabel;
            set => SetProperty(ref errorMessageLabel, value);
        }

        public DelegateCommand SelectSourceImages
        {
            get
            {
                if (selectSourceImages == null)
                {
                    // Created on first access; later reads return the same command instance.
                    selectSourceImages = new DelegateCommand(SelectSourceImagesHelper);
                }
                return selectSourceImages;
            }
        }

        #endregion Bindings

        /// <summary>
        /// Order: confirmation, then a stacked-image guard, then a multi-select picker. A null
        /// picker result means the user cancelled, and nothing changes.
        /// </summary>
        private async void SelectSourceImagesHelper()
        {
            bool ok = await MainModel_t.AskTemplateChangeClearsData();
            if (!ok) return;

            // prevent image selection without an default file wizard if a stacked image
            if (TemplateManagerModel.templateSettings.ImageInformation.PreferStacked && 
                !TemplateManagerModel.templateSettings.Pattern.IsValidFilter())
            {
                Logger.AddError(GlobalizationResources.FileWizardNotRun, LogCode.ErrEmptyFile);
                bool accepted = await Application.Current.MainPage.DisplayAlert(GlobalizationResources.ImageSelectionError,
                                                      GlobalizationResources.FileWizardNotRun,
                                                      GlobalizationResources.RunFileWizard, GlobalizationResources.CancelSelection);
                if (accepted)
                {
                    // Even after the wizard runs, this call returns without opening the picker;
                    // the user must start the selection again.
                    parentModel.RunFileWizard();
                }
                return;
            }

            // select multiple image options
            string[] fileChoice = await App.PlatformInterface.FileOpenPickerAsync(null, FileType_t.ImageFile, true);

            // cancel selection
            if (fileChoice == null) return;

            UpdateSourceHelper(fileChoice);
        }

        /// <summary>
        /// Builds errorText from the files that fail. The first failure writes the header message
        /// followed by the file name, and each later failure appends its name on a new line.
        /// Example: for files a, b and c where b and c fail to parse, errorText is the header, then
        /// b, then c, and fileChoice becomes [a]. If the pattern check fires on the first file,
        /// fileChoiceUpdated stays empty, so accepting the alert passes an empty array on.
        /// </summary>
        public async void UpdateSourceHelper(string[] fileChoice)
        {
            string errorText = "";

            // for Stacked image, verify each image has a valid pattern
            if (TemplateManagerModel.templateSettings.ImageInformation.PreferStacked)
            {
                // Since the channel index specified is only relevant for non-stacked images,
                // use it here to filter out all  other channels in stacked TIFFs.
                uint biotekKludge = MainModel_t.GetBiotekKludge();
                List<string> fileChoiceUpdated = new List<string>();
                foreach (string file in fileChoice)
                {
                    // user must have a valid pattern
                    if (!TemplateManagerModel.templateSettings.Pattern.IsValidFilter())
                    {
                        errorText = GlobalizationResources.StackedImageWithUndefinedPattern;
                        break;
                    }

                    ExperimentMetadata_t metadataExtract = new ExperimentMetadata_t(file, false, biotekKludge, TemplateManagerModel.templateSettings.Pattern, channelIndex);
                    if (!string.IsNullOrEmpty(metadataExtract.parseError) && string.IsNullOrEmpty(errorText))
                    {
                        errorText = GlobalizationResources.StackedImageFailsPattern + "\r\n" + file;
                    }
                    else if (!string.IsNullOrEmpty(metadataExtract.parseError))
                    {
                        errorText = errorText + "\r\n" + file;
                    }
                    else
                    {
                        fileChoiceUpdated.Add(file);
                    }
                }

                fileChoice = fileChoiceUpdated.ToArray();
            }

            // warn the user of invalid files selected, but default still to
            // accepting files that fit the filters
            if (!string.IsNullOrEmpty(errorText))
            {
                // True means the user chose to ignore the invalid files, and only the files that
                // fit are kept. False drops the whole selection.
                bool accepted = await Application.Current.MainPage.DisplayAlert(GlobalizationResources.ImageSelectionError,
                                                      errorText,
                                                      GlobalizationResources.IgnoreInvalidFiles, GlobalizationResources.CancelSelection);
                if (!accepted) return;
            }

            // update results set with image names
            // which pushes local results edits into the file, 
            // including the channel name by index.
            ResultsManagerModel.results.UpdateImageSet((ushort)channelIndex, fileChoice);

            // update GUI file-selected count
            int numFiles = ResultsManagerModel.results.ChannelMetadata[channelIndex].FileNames.Length;
            // The count is read back from the results rather than from fileChoice, so it shows
            // what UpdateImageSet stored. Example: 3 files gives "(3)" and 0 files gives an empty
            // string.
            NumFilesSelectedDisplay = (numFiles > 0) ? $"({numFiles})" : "";

            // Raises the results-changed event, which MainWindowViewModel_t.NotifyResultsChanged
            // turns into the results UnsavedChanges flag.
            MainModel_t.ThrowResultsChanged();
        }

        // when the template changes, update to match template parameters
        public void SyncChannelUIWithTemplate()
        {
            // connect to the model with the updated backing data
            channelTemplateSettings = TemplateManagerModel.templateSettings.ChannelInformation[channelIndex];

            // update the properties by firing a NotifyPropertyChangE()
            if (string.IsNullOrEmpty(channelTemplateSettings.ChannelName)
                || ChannelNameOptions.Contains(channelTemplateSettings.ChannelName))
            {
                // A null or empty name is not in the list, so IndexOf returns -1 and clears the
                // picker selection.
                ChannelNameSelectedIndex = ChannelNameOptions.IndexOf(channelTemplateSettings.ChannelName);
            }
            else
            {
                // give readonly-access to a custom name added by a prior session,
                // if non-default names were loaded. (Eg. Channel X)
                if (ChannelNameOptions.Count > NUMBER_OF_DEFAULT_OPTIONS)
                {
                    ChannelNameOptions.RemoveAt(ChannelNameOptions.Count - 1);
                }

                // A non-default name loaded from a template takes the single custom slot and
                // replaces any earlier custom entry.
                ChannelNameOptions.Add(channelTemplateSettings.ChannelName);
                ChannelNameSelectedIndex = ChannelNameOptions.Count - 1;
            }

            // Reassigning channelTemplateSettings raises no notifications by itself, so each bound
            // property is announced so the controls reread the new entry.
            NotifyPropertyChanged(nameof(ChannelIsSelected));
            NotifyPropertyChanged(nameof(ChannelNameSelectedItem));
            NotifyPropertyChanged(nameof(ChannelColor));
            NotifyPropertyChanged(nameof(DefinitionText));

            int numFiles = ResultsManagerModel.results.ChannelMetadata[channelIndex].FileNames.Length;
            NumFilesSelectedDisplay = (numFiles > 0) ? $"({numFiles})" : "";
        }

        private void ValidateFields()
        {
            // The definition counts as valid only if it contains only allowed characters and its
            // length is at most DEFINITION_MAX_CHARACTER_LENGTH; otherwise the border turns to the
            // error color.
            DefinitionBorderColor = (UIConstants.ContainsOnlyAllowedCharacters(DefinitionText) && DefinitionText.Length <= UIConstants.DEFINITION_MAX_CHARACTER_LENGTH) ?
                                     Xamarin.Forms.Color.Transparent :
                                     UIConstants.ERROR_COLOR;
            // The label is derived from the border color so the two always agree; the
            // null-coalesce keeps the label an empty string if the resource is missing.
            ErrorMessageLabel = (DefinitionBorderColor == UIConstants.ERROR_COLOR) ? (GlobalizationResources.DefinitionContainsInvalidChars ?? "") : "";
        }

        // file counts update
        private void UpdateSourceImageButton(object sender, EventArgs e)
        {
            // Handler for OnUpdateResultsFile. It uses the same count formatting as
            // UpdateSourceHelper, so the button stays current when a results file is opened.
            int numFiles = ResultsManagerModel.results.ChannelMetadata[channelIndex].FileNames.Length;
            NumFilesSelectedDisplay = (numFiles > 0) ? $"({numFiles})" : "";
        }
    }
}
