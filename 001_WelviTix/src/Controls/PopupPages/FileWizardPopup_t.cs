/*
 * Lets the user pick one image file, derives a file name pattern from the files enumerated for it
 * and the template's tile grid and enabled channel count, and builds an experiment set from that
 * pattern. It then fills up to six rows of pickers, each pairing a detected file channel with a
 * configured channel name, and shows how many images each row imports or omits. Changing a file
 * picker moves other rows off the same choice and refreshes the counts. Apply stores the pattern
 * in the template settings and, when a parent view model was given, sends it the channel
 * distribution and map. Apply builds a mapping only after a file choice has filled the choice
 * arrays.
 */
using System;
using System.IO;

using WelviTix.CellIdentification;
using WelviTix.Models;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using WelviTix.ViewModels;

using Rg.Plugins.Popup.Services;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace WelviTix.Controls.PopupPages {
  [XamlCompilation(XamlCompilationOptions.Compile)]
  public partial class FileWizardPopup_t: Rg.Plugins.Popup.Pages.PopupPage {
    /// <summary>
    /// Starts as the template's pattern, is replaced when a chosen file yields a valid pattern, and
    /// is written back on Apply.
    /// </summary>
    public FilePattern_t pattern;
    readonly TemplateConfigViewModel_t parentModel;
    /// <summary>
    /// Empty until a valid pattern is loaded; every handler recomputes the channel distribution
    /// from it.
    /// </summary>
    ExperimentSet_t experiment = new ExperimentSet_t();
    /// <summary>
    /// These four arrays are filled in the constructor with the six XAML rows in order, so index i
    /// in each refers to the same row.
    /// </summary>
    readonly StackLayout[] channelMaps = new StackLayout[]{};
    readonly Picker[] channelMapFiles = new Picker[]{};
    readonly Picker[] channelMapNames = new Picker[]{};
    readonly Label[] channelMapCounts = new Label[]{};
    /// <summary>
    /// One label per entry of the channel distribution; its length, capped at six, sets how many
    /// rows are visible.
    /// </summary>
    string[] channelMapFileChoices = new string[]{};
    /// <summary>
    /// Parallel to the indices array below: display name and the settings channel index it stands
    /// for, where -1 means do not map.
    /// </summary>
    string[] channelMapNameChoices = new string[]{};
    int[] channelMapNameIndices = new int[]{};

    public FileWizardPopup_t(TemplateConfigViewModel_t parent = null) {
      parentModel = parent;
      pattern = TemplateManagerModel.templateSettings.Pattern;
      InitializeComponent();

      // When the stored pattern is invalid, ResultText is left as the XAML sets it.
      if(pattern.IsValidFilter()) {
        ResultText.Text = pattern.GetGenerifiedVersion(null);
      }

      // Populate control arrays
      channelMaps = new StackLayout[]
          {ChannelMap0, ChannelMap1, ChannelMap2, ChannelMap3, ChannelMap4, ChannelMap5};
      channelMapFiles = new Picker[]
          {ChannelMapFile0, ChannelMapFile1, ChannelMapFile2, ChannelMapFile3, ChannelMapFile4, ChannelMapFile5};
      channelMapNames = new Picker[]
          {ChannelMapName0, ChannelMapName1, ChannelMapName2, ChannelMapName3, ChannelMapName4, ChannelMapName5};
      channelMapCounts = new Label[]
          {ChannelMapCount0, ChannelMapCount1, ChannelMapCount2, ChannelMapCount3, ChannelMapCount4, ChannelMapCount5};
    }

    /// <summary>
    /// Closes without changing any settings.
    /// </summary>
    void CancelButtonClicked(object sender, EventArgs e) {
      PopupNavigation.Instance.PopAsync();
    }

    /// <summary>
    /// chanMap is indexed by a file channel's position in the distribution and holds a settings
    /// channel index or -1. Rows whose pickers are out of range are skipped, and if two rows pick
    /// the same file channel the later row wins.
    /// </summary>
    void ApplyButtonClicked(object sender, EventArgs e) {
      var expDist = experiment.DistributeExperimentsToChannels();
      var chanMap = new int[expDist.Length];

      // Default all to "do not import"
      for(var i = 0; i < chanMap.Length; i++) {
        // Channels no row maps stay unimported.
        chanMap[i] = -1;
      }

      // Loop over control rows
      for(var i = 0; i < Math.Min(channelMapFileChoices.Length, channelMaps.Length); i++) {
        // Check indicies of pickers are valid
        if((channelMapNames[i].SelectedIndex < 0) || (channelMapNames[i].SelectedIndex >= channelMapNameChoices.Length) ||
           (channelMapFiles[i].SelectedIndex < 0) || (channelMapFiles[i].SelectedIndex >= chanMap.Length))
          continue;

        // Update mapping maybe
        chanMap[channelMapFiles[i].SelectedIndex] = channelMapNameIndices[channelMapNames[i].SelectedIndex];
      }

      // Update model file information
      TemplateManagerModel.templateSettings.Pattern = pattern;
      Logger.AddLog("New file wizard pattern accepted: " + pattern.ToString());

      // Send channel map to parent if there is one
      parentModel?.UpdateChannelSelections(expDist, chanMap);

      // Closes only after the settings and the parent have been updated.
      PopupNavigation.Instance.PopAsync();
    }

    async void FileSourceButtonClicked(object sender, EventArgs e) {
      var image = TemplateManagerModel.templateSettings.ImageInformation;

      // Get first file from user
      var fileChoice = await App.PlatformInterface.FileOpenPickerAsync(null, FileType_t.ImageFile, false);
      // A cancelled picker or a choice of anything other than exactly one file aborts without
      // changing the UI.
      if(fileChoice == null)
        return;
      if(fileChoice.Length != 1) {
        return;
      }
      FilePathEntry.Text = Path.GetFileName(fileChoice[0]);

      // Determine user-selected number of channels
      var chanCount = 0;
      foreach(var chan in TemplateManagerModel.templateSettings.ChannelInformation) {
        if(chan.ChannelEnabled)
          chanCount++;
      }
      // Forced to at least one so the name arrays always hold a real slot plus the do-not-map
      // slot.
      chanCount = Math.Max(1, chanCount);

      // Load and parse file name pattern
      var fileList = App.PlatformInterface.EnumerateFiles(fileChoice[0]);
      var tempPattern = new FilePattern_t(
          fileList, fileChoice[0],
          (int) image.RowTileCount, (int) image.ColumnTileCount, chanCount);

      // Determine case where channel information isn't required and build channel mapping
      var noChan = true;
      // noChan stays true only when no field of the new pattern is a channel field.
      foreach(var meta in tempPattern.Fields) {
        if(meta.Kind == TaggedField_t.FieldChannel) {
          noChan = false;
        }
      }
      // The last slot is always DoNotMap. Slot 0's Default is overwritten whenever a channel is
      // enabled. Example: channels 1 and 3 of 4 enabled give names [name1, name3, DoNotMap] and
      // indices [0, 2, -1]; with none enabled the result is [Default, DoNotMap] and [0, -1].
      channelMapNameChoices = new string[chanCount + 1];
      channelMapNameIndices = new int[chanCount + 1];
      channelMapNameChoices[0] = GlobalizationResources.Default;
      channelMapNameIndices[0] = 0;
      channelMapNameChoices[chanCount] = GlobalizationResources.DoNotMap;
      channelMapNameIndices[chanCount] = -1;
      chanCount = 0;
      for(var i = 0; i < TemplateManagerModel.templateSettings.ChannelInformation.Length; i++) {
        var chan = TemplateManagerModel.templateSettings.ChannelInformation[i];
        if(chan.ChannelEnabled) {
          // Unnamed channels are labelled with the abbreviation plus their 1-based position in the
          // full channel list.
          channelMapNameChoices[chanCount] = !string.IsNullOrEmpty(chan.ChannelName)
              ? chan.ChannelName : GlobalizationResources.ChannelAbrev + " " + (i + 1).ToString();
          channelMapNameIndices[chanCount] = i;
          chanCount++;
        }
      }

      // Evaluate loaded pattern
      if(tempPattern.IsValidFilter()) {
        // Update UI
        pattern = tempPattern;
        ResultText.Text = pattern.GetGenerifiedVersion(fileChoice[0]);
        // The experiment set uses rows times columns tiles per image and is passed 0 when the
        // pattern has no channel field and -1 otherwise.
        ApplyButton.IsEnabled = true;

        // Get experiment set from file pattern
        experiment = new ExperimentSet_t(fileList, false,
            image.RowTileCount * image.ColumnTileCount, tempPattern, noChan ? 0 : -1);
      } else {
        // Bad pattern
        pattern = TemplateManagerModel.templateSettings.Pattern;
        // Falls back to the template's pattern, disables Apply and empties the experiment set, so
        // the distribution below is empty.
        ResultText.Text = GlobalizationResources.FileWizardNoTileInfo;
        ApplyButton.IsEnabled = false;

        // Clear experiment display
        experiment = new ExperimentSet_t();
      }

      // Determine pattern channel offset (eg. channel is represented from 0 or 1?)
      var channelOffset = 0;
      // Offset of the first channel field, added to displayed channel numbers; pattern is either
      // the new one or the template's.
      foreach(var meta in pattern.Fields) {
        if(meta.Kind == TaggedField_t.FieldChannel) {
          channelOffset = meta.Offset;
          break;
        }
      }

      // Determine channel mapping choices
      var expDist = experiment.DistributeExperimentsToChannels();
      // With no channel field a single "All" row is offered; otherwise one row per distributed
      // channel. Example: offset 1 and channels 0 and 1 give labels "1" and "2".
      if(expDist.Length == 0) {
        // No valid channels
        channelMapFileChoices = new[] { GlobalizationResources.NotApplicable };
      } else if(noChan) {
        channelMapFileChoices = new[] { GlobalizationResources.All };
      } else {
        // Not dealing with just 1 channel, list each file's channel
        channelMapFileChoices = new string[expDist.Length];
        for(var i = 0; i < expDist.Length; i++)
          channelMapFileChoices[i] = (expDist[i][0].channel + channelOffset).ToString();
      }

      // Hide all channel map control rows
      for(var i = Math.Min(channelMapFileChoices.Length, channelMaps.Length); i < channelMaps.Length; i++) {
        // Rows beyond the number of choices are hidden, so at most six rows are ever shown.
        channelMaps[i].IsVisible = false;
      }

      // Update channel map control rows
      for(var i = 0; i < Math.Min(channelMapFileChoices.Length, channelMaps.Length); i++) {
        channelMaps[i].IsVisible = true;
        channelMapFiles[i].ItemsSource = channelMapFileChoices;
        // Row i starts on file choice i and name i, clamped to the last name. Example: three file
        // channels and two names plus DoNotMap put row 2 on DoNotMap.
        channelMapFiles[i].SelectedIndex = i;
        channelMapNames[i].ItemsSource = channelMapNameChoices;
        channelMapNames[i].SelectedIndex = Math.Min(i, channelMapNameChoices.Length - 1);
        // expDist[i] matches row i here because each row starts on file choice i.
        if(expDist.Length == 0) {
          // Something failed
          channelMapCounts[i].Text = GlobalizationResources.FileWizardInvalidSelection;
        } else if(channelMapNameIndices[channelMapNames[i].SelectedIndex] < 0) {
          // Not configuring this channel
          channelMapCounts[i].Text = GlobalizationResources.FileWizardOmitting +
              expDist[i].Length.ToString() + GlobalizationResources.FileWizardImages;
        } else {
          channelMapCounts[i].Text = GlobalizationResources.FileWizardTotalling +
              expDist[i].Length.ToString() + GlobalizationResources.FileWizardImages;
        }
      }
    }

    /// <summary>
    /// prevFileIndex is read after the change, so it is the sender's new index; other visible rows
    /// holding it are moved to the first unused index.
    /// </summary>
    void ChannelMapFileIndexChanged(object sender, EventArgs e) {
      var expDist = experiment.DistributeExperimentsToChannels();
      var uiIndex = Array.IndexOf(channelMapFiles, sender);
      var prevFileIndex = (uiIndex >= 0) && (uiIndex < channelMapFiles.Length)
          ? channelMapFiles[uiIndex].SelectedIndex : -1;

      // Mark off all file indices as available
      var availableFiles = new bool[channelMapFileChoices.Length];
      // A true entry means some picker, hidden rows included, already selects that index.
      for(var i = 0; i < channelMapFiles.Length; i++) {
        if((channelMapFiles[i].SelectedIndex >= 0) && (channelMapFiles[i].SelectedIndex < channelMapFileChoices.Length)) {
          availableFiles[channelMapFiles[i].SelectedIndex] = true;
        }
      }

      // Check for duplicate file index and replace with another choice
      for(var i = 0; i < Math.Min(channelMapFileChoices.Length, channelMaps.Length); i++) {
        // Skip if not duplicate or if same as sender
        if((channelMapFiles[i].SelectedIndex != prevFileIndex) || (i == uiIndex))
          continue;

        // Find replacement choice
        channelMapFiles[i].SelectedIndex = -1;
        // If no free index is found, the row's picker stays at -1 and its label later shows an
        // invalid selection.
        for(var j = 0; j < channelMapFiles.Length; j++) {
          if(!availableFiles[j]) {
            availableFiles[j] = true;
            channelMapFiles[i].SelectedIndex = j;
            break;
          }
        }
      }

      // Update info label
      for(var i = 0; i < Math.Min(channelMapFileChoices.Length, channelMaps.Length); i++) {
        // Check indicies of pickers are valid
        if((channelMapFiles[i].SelectedIndex < 0) || (channelMapFiles[i].SelectedIndex >= channelMapFileChoices.Length) ||
           (channelMapNames[i].SelectedIndex < 0) || (channelMapNames[i].SelectedIndex >= channelMapNameChoices.Length)
            || (expDist.Length == 0)) {
          // Also taken when the distribution is empty, since there are no image counts to show.
          channelMapCounts[i].Text = GlobalizationResources.FileWizardInvalidSelection;
        } else if(channelMapNameIndices[channelMapNames[i].SelectedIndex] < 0) {
          // Omitting
          channelMapCounts[i].Text = GlobalizationResources.FileWizardOmitting +
              expDist[channelMapFiles[i].SelectedIndex].Length.ToString() + GlobalizationResources.FileWizardImages;
        } else {
          // Choice selected
          channelMapCounts[i].Text = GlobalizationResources.FileWizardTotalling +
              expDist[channelMapFiles[i].SelectedIndex].Length.ToString() + GlobalizationResources.FileWizardImages;
        }
      }
    }
  }
}
