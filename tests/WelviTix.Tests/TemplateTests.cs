/*
 * Drives the template configuration page. OpenTemplatePage creates a new results file, passes the
 * document information page, and returns the session for the caller to dispose. Model reads
 * TemplateManagerModel.templateSettings through the host, and Channel reaches a channel card's
 * view model through the page's ChannelViews. Images writes placeholder files named
 * slide_{tile}_{channel}.png, and RunWizard feeds one of them to the file wizard. The tests check
 * both the visible controls and the template and results models, including each channel's
 * FileNames in ResultsManagerModel.results.
 */
using System;
using System.IO;
using System.Linq;
using WelviTix.CellIdentification;
using WelviTix.Controls;
using WelviTix.Controls.PopupPages;
using WelviTix.Models;
using WelviTix.ViewModels;
using WelviTix.Views;
using Xamarin.Forms;
using Xunit;
using R = WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.Tests
{
    public class TemplateTests
    {
        // A 1x1 grey PNG: the file wizard and Source only read the names.
        private static readonly byte[] Png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==");

        // A new results file, then PROCEED on the document-information page.
        private static AppSession OpenTemplatePage()
        {
            AppSession s = AppSession.StartAccepted();
            s.Run("tap NewResultsButton");
            s.Run("tap PROCEED");
            // PROCEED succeeds here with the default fields, so a new document can reach this page
            // directly.
            Assert.IsType<TemplateConfigView_t>(s.CurrentPageView);
            return s;
        }

        /// <summary>
        /// The read runs inside Invoke, so the settings object is accessed through the host.
        /// </summary>
        private static T Model<T>(AppSession s, Func<Template_t, T> read) => s.Host.Invoke(() => read(TemplateManagerModel.templateSettings));

        /// <summary>
        /// n is the zero-based card index, so card 0 is "Channel 1", matching ChannelInformation[0]
        /// and ChannelMetadata[0].
        /// </summary>
        private static ChannelViewModel_t Channel(AppSession s, int n) => s.Host.Invoke(() =>
            (ChannelViewModel_t)((TemplateConfigViewModel_t)((View)s.CurrentPageView).BindingContext).ChannelViews[n].BindingContext);

        private static string Entry(AppSession s, string name) => s.Find<TitledEntry_t>(name).EntryText;

        // Image files named <prefix>_<tile>_<channel>.png in a folder of their own.
        private static string[] Images(AppSession s, string folder, int tiles, int channels)
        {
            Directory.CreateDirectory(s.Path(folder));
            // Tiles count from 1 and channels from 0, tile by tile; for 4 tiles and 2 channels,
            // index (t-1)*2+c puts every channel-1 file at an odd index.
            string[] files = (from t in Enumerable.Range(1, tiles) from c in Enumerable.Range(0, channels)
                              select s.Path(Path.Combine(folder, $"slide_{t}_{c}.png"))).ToArray();
            foreach (string file in files)
                File.WriteAllBytes(file, Png);
            return files;
        }

        // Runs the file wizard on the folder of the given image and waits for its rows.
        private static void RunWizard(AppSession s, string image)
        {
            s.Run("tap FileWizardButton");
            Assert.IsType<FileWizardPopup_t>(s.Host.TopPopup);
            // The path is queued before FileSourceButton is tapped, so the wizard's picker
            // receives it.
            s.Answer(image);
            s.Run("tap FileSourceButton");
        }

        [Fact]
        public void TemplatePageWritesValidFieldsShowsErrorsAndBackGoesToDocInfo()
        {
            using AppSession s = OpenTemplatePage();
            s.Run("set SampleVolumeEntry 2.5");
            s.Run("set MicronsPerPixelEntry abc");
            s.Run("set ColumnTileCountEntry 3");
            s.Run("set RowTileCountEntry 2");
            s.Run("tap StitchedRadioButton");
            s.Run("set ScanDirectionPicker \"Vertical Zigzag\"");
            s.Run("set AnchorPicker \"Bottom Right\"");
            s.Run("set MinAspectRatioEntry 2");
            s.Run("set MaxFluorescenceEntry 1000");
            s.Run("set MinMicronLengthEntry 40");
            s.Run("set MaxMicronLengthEntry 10");

            // Both the image information and cell identification settings are read once, after
            // every field has been set.
            ImageInformation_t image = Model(s, t => t.ImageInformation);
            CellIdentificationParameters_t cell = Model(s, t => t.CellIdentificationParameters);
            Assert.Equal(2.5, image.SampleVolume);
            // The text "abc" does not parse, and the model holds 1.648 while the error label names
            // the microns-per-pixel resolution.
            Assert.Equal(1.648, image.MicronPerPixelScale);
            Assert.Contains(R.MicronsPerPixelResolution, s.Find<Label>("ImageInfoErrorLabel").Text);
            Assert.Equal(new uint[] { 3, 2 }, new[] { image.ColumnTileCount, image.RowTileCount });
            // Choosing stitched clears PreferStacked and unchecks the stacked radio button.
            Assert.False(image.PreferStacked);
            Assert.False(s.Find<RadioButton>("StackedRadioButton").IsChecked);
            Assert.Equal(ScanDirectionOptions_t.VerticalZigzag, image.ScanDirection);
            Assert.Equal(AnchorCornerOptions_t.BottomRight, image.AnchorCorner);
            // A minimum length of 40 above a maximum of 10 is still stored, but the cell
            // identification error label shows the minimum-length message.
            Assert.Equal(new double[] { 2, 1000, 40, 10 }, new[] { cell.AspectRatioMin, cell.FluorescenceMax, cell.SizeMicronsMin, cell.SizeMicronsMax });
            Assert.Equal(R.MinMicronLengthError, s.Find<Label>("CellIdErrorLabel").Text);

            s.Run("set MicronsPerPixelEntry 0.5");
            Assert.Equal(0.5, Model(s, t => t.ImageInformation.MicronPerPixelScale));
            // A valid value clears the image information error label.
            Assert.Equal("", s.Find<Label>("ImageInfoErrorLabel").Text);

            s.Run("tap BackButton");
            Assert.IsType<DocInfoView_t>(s.CurrentPageView);
        }

        [Fact]
        public void ChangeThatClearsResultsAsksFirstAndCancelKeepsTheField()
        {
            using AppSession s = OpenTemplatePage();
            // A 1x0 primary metrics array, which makes a template field change ask before going
            // ahead.
            s.Host.Invoke(() => ResultsManagerModel.results.PrimaryResults.primaryMetrics = new CalculatedMetrics_t[1, 0]);

            // CANCEL is queued for the prompt that the next field change raises.
            s.Answer(R.CANCEL);
            s.Run("set SampleVolumeEntry 3");
            Assert.Contains(R.AskTemplateChange, s.Output.ToString());
            // Cancelling puts 0.5 back in the entry and leaves the model and the metrics
            // untouched.
            Assert.Equal("0.5", Entry(s, "SampleVolumeEntry"));
            Assert.Equal(0.5, Model(s, t => t.ImageInformation.SampleVolume));
            Assert.Equal(1, s.Host.Invoke(() => ResultsManagerModel.results.PrimaryResults.primaryMetrics.GetLength(0)));

            s.Answer(R.OK);
            s.Run("set SampleVolumeEntry 3");
            Assert.Equal(3, Model(s, t => t.ImageInformation.SampleVolume));
            // After OK the new value is stored and the metrics' first dimension drops to 0.
            Assert.Equal(0, s.Host.Invoke(() => ResultsManagerModel.results.PrimaryResults.primaryMetrics.GetLength(0)));
        }

        [Fact]
        public void ChannelCardsSetEnableNameColourAndDefinitionAndTheOrdersFollow()
        {
            using AppSession s = OpenTemplatePage();
            s.Run("set \"Channel 1\" on");
            s.Run("set \"Channel 3\" on");
            s.Run("set ChannelNamePicker GFP");
            s.Run("set \"Channel 1 Color\" Red");
            // The composite order lists the enabled channels, adding a bracketed name where one is
            // set.
            Assert.Equal("Ch.1 [GFP], Ch.3", s.Find<Label>("CompositeImageOrderLabel").Text);
            // The analysis picker offers only enabled channels.
            Assert.Equal(new[] { "Ch.1", "Ch.3" }, s.Find<Picker>("AnalysisChannelPicker").Items);
            s.Run("set AnalysisChannelPicker Ch.3");
            // Choosing Ch.3 stores 3, the channel's own number and not its position among the
            // enabled channels.
            Assert.Equal(3, Model(s, t => t.CellIdentificationParameters.PrimaryChannelIndex));
            // The chosen colour is stored as a hex string.
            Assert.Equal(Color.Red.ToHex(), Model(s, t => t.ChannelInformation[0].ChannelColor));

            // A custom name through the rename popup.
            s.Run("set ChannelNamePicker " + R.custom);
            // Choosing the custom entry opens the rename popup instead of naming the channel.
            Assert.IsType<RenameChannelPopup_t>(s.Host.TopPopup);
            s.Run("set NameEntry Mito");
            s.Run("tap RenameButton");
            Assert.Null(s.Host.TopPopup);
            Assert.Equal("Mito", Model(s, t => t.ChannelInformation[0].ChannelName));
            // The new name becomes the picker's selection and shows in the composite order.
            Assert.Equal("Mito", s.Find<Picker>("ChannelNamePicker").SelectedItem);
            Assert.Equal("Ch.1 [Mito], Ch.3", s.Find<Label>("CompositeImageOrderLabel").Text);

            // The definition is kept even when its check fails.
            s.Run("set Definition nuclei; dead cells");
            Assert.Equal("nuclei; dead cells", Model(s, t => t.ChannelInformation[0].ChannelDefinition));
            // A semicolon fails the definition check and sets the card's error message, while
            // parentheses and spaces pass.
            Assert.Equal(R.DefinitionContainsInvalidChars, Channel(s, 0).ErrorMessageLabel);
            s.Run("set Definition nuclei (live)");
            Assert.Equal("", Channel(s, 0).ErrorMessageLabel);

            s.Run("set \"Channel 3\" off");
            Assert.Equal("Ch.1 [Mito]", s.Find<Label>("CompositeImageOrderLabel").Text);
            // Disabling a channel drops it from both the composite order and the analysis picker.
            Assert.Equal(new[] { "Ch.1" }, s.Find<Picker>("AnalysisChannelPicker").Items);

            // The graph page's columns: a bright-field channel has one, and the channel after it
            // reads its own row of the results.
            s.Run("set \"Channel 3\" on");
            s.Run("set ChannelNamePicker \"Bright Field\"");
            // With a bright-field channel enabled, the expected list holds one column at index 0
            // and five at index 1.
            Assert.Equal(new[] { "Fluorescence[0]", "Area[1]", "Diameter[1]", "AspectRatio[1]", "Fluorescence[1]", "Perimeter[1]" },
                s.Host.Invoke(() => Utilities.UIConstants.GetMemberNames(false)));
        }

        [Fact]
        public void SourcePicksImagesAndStackedFilesNeedThePattern()
        {
            using AppSession s = OpenTemplatePage();
            s.Run("set \"Channel 1\" on");
            string[] files = Images(s, "img", 2, 1);

            // Stacked without a file pattern: the file wizard is asked for first.
            s.Answer(R.CancelSelection);
            s.Run("tap ImageSourceButton");
            Assert.Contains(R.FileWizardNotRun, s.Output.ToString());
            Assert.Empty(s.Host.Invoke(() => ResultsManagerModel.results.ChannelMetadata[0].FileNames));

            // Stitched: any image is taken.
            s.Run("tap StitchedRadioButton");
            // Several files are answered as one semicolon-joined string.
            s.Answer(string.Join(";", files));
            s.Run("tap ImageSourceButton");
            // The card shows the number of selected files in parentheses.
            Assert.Equal("(2)", Channel(s, 0).NumFilesSelectedDisplay);
            Assert.Equal(files, s.Host.Invoke(() => ResultsManagerModel.results.ChannelMetadata[0].FileNames));
        }

        [Fact]
        public void FileWizardFindsThePatternAndApplyGivesMappedChannelsTheirImages()
        {
            using AppSession s = OpenTemplatePage();
            s.Run("set \"Channel 1\" on");
            s.Run("set \"Channel 2\" on");
            s.Run("set ColumnTileCountEntry 2");
            s.Run("set RowTileCountEntry 2");
            string[] files = Images(s, "img", 4, 2);

            // Two enabled channels and two channel groups, so there is no third mapping row.
            RunWizard(s, files[0]);
            Assert.Equal("slide_1_0.png", s.Find<Entry>("FilePathEntry").Text);
            // The wizard reduces the chosen file name to a pattern with placeholders for tile and
            // channel.
            Assert.Equal("slide_[Tile]_[Channel].png", s.Find<Label>("ResultText").Text);
            Assert.Null(s.Host.Find<StackLayout>("ChannelMap2"));
            // Row 1 counts its 4 images with the "totalling" wording.
            Assert.Equal(R.FileWizardTotalling + "4" + R.FileWizardImages, s.Find<Label>("ChannelMapCount1").Text);
            s.Run("tap ApplyButton");

            Assert.Null(s.Host.TopPopup);
            Assert.True(Model(s, t => t.Pattern.IsValidFilter()));
            // Channel 2 gets the odd-indexed files, the slide_t_1 images; the lists are compared
            // after sorting, so order does not matter.
            Assert.Equal(files.Where((f, i) => i % 2 == 1), s.Host.Invoke(() => ResultsManagerModel.results.ChannelMetadata[1].FileNames).OrderBy(f => f));
            Assert.Equal("(4)", Channel(s, 0).NumFilesSelectedDisplay);

            // Stacked files on Source are kept only when the pattern parses them.
            File.WriteAllBytes(s.Path("notes.png"), Png);
            // The IgnoreInvalidFiles reply keeps only the files the pattern parses, so notes.png
            // is dropped and one file remains.
            s.Answer(files[0] + ";" + s.Path("notes.png"), R.IgnoreInvalidFiles);
            s.Run("tap ImageSourceButton");
            Assert.Contains(R.StackedImageFailsPattern, s.Output.ToString());
            Assert.Equal("(1)", Channel(s, 0).NumFilesSelectedDisplay);
        }

        [Fact]
        public void FileWizardRowsDoNotMapOrPastTheSixthGroupAreAppliedAsShown()
        {
            using AppSession s = OpenTemplatePage();
            s.Run("set \"Channel 1\" on");
            s.Run("set ColumnTileCountEntry 1");
            s.Run("set RowTileCountEntry 1");
            string[] two = Images(s, "two", 1, 2);

            // One channel enabled, two channel groups: the second row is "do not map".
            RunWizard(s, two[0]);
            // Only one channel is enabled, so the second group's row defaults to do-not-map and
            // its count uses the "omitting" wording.
            Assert.Equal(R.DoNotMap, s.Find<Picker>("ChannelMapName1").SelectedItem);
            Assert.Equal(R.FileWizardOmitting + "1" + R.FileWizardImages, s.Find<Label>("ChannelMapCount1").Text);
            s.Run("tap CancelButton");

            // Six channels enabled, seven groups: the last row picks the seventh group.
            for (int c = 2; c <= 6; c++)
                s.Run($"set \"Channel {c}\" on");
            string[] seven = Images(s, "seven", 1, 7);
            RunWizard(s, seven[0]);
            // The value 6 picks the group whose channel part is 6, the seventh file, for the sixth
            // row.
            s.Run("set ChannelMapFile5 6");
            s.Run("tap ApplyButton");
            // The sixth channel, ChannelMetadata[5], receives only that file.
            Assert.Equal(new[] { seven[6] }, s.Host.Invoke(() => ResultsManagerModel.results.ChannelMetadata[5].FileNames));
        }

        [Fact]
        public void SavedTemplateLoadsBackToTheSamePage()
        {
            using AppSession s = OpenTemplatePage();
            s.Run("set \"Channel 2\" on");
            s.Run("set SampleVolumeEntry 2.5");
            s.Run("tap StitchedRadioButton");
            s.Run("set AnchorPicker \"Top Right\"");
            string path = s.Path("mine.brTemplate");
            s.Run("tap FileButton");
            // The save path is queued before the menu item opens the picker.
            s.Answer(path);
            s.Run("tap \"Save Template\"");
            Assert.Contains("\"SampleVolume\": 2.5", File.ReadAllText(path));
            // The template file entry shows the saved file's name without its extension.
            Assert.Equal("mine", Entry(s, "TemplateFileEntry"));
            // Snapshot of the page's screen text as saved, to compare after reloading.
            string saved = s.Host.Screen;

            s.Run("set \"Channel 2\" off");
            s.Run("set SampleVolumeEntry 7");
            s.Run("tap BackButton");
            // APPLY answers the prompt first, then the path goes to the load picker.
            s.Answer(R.APPLY, path);
            s.Run("tap TemplateSourceButton");
            // Loading restores 2.5 over the 7 typed after saving.
            Assert.Equal(2.5, Model(s, t => t.ImageInformation.SampleVolume));

            // Through the side menu, which does not sync the page itself.
            s.Run("tap NavTab");
            s.Run("tap \"" + R.TemplateFileConfiguration + "\"");
            Assert.IsType<TemplateConfigView_t>(s.CurrentPageView);
            s.Run("tap FilterLayer");
            // After FilterLayer is tapped, the screen text must match the snapshot taken at save
            // time.
            Assert.Equal(saved, s.Host.Screen);
        }

        [Fact]
        public void LoadingAFileThatIsNotAValidTemplateShowsItsErrorAndKeepsTheTemplate()
        {
            using AppSession s = OpenTemplatePage();
            s.Run("tap BackButton");
            string notJson = s.Path("notes.brTemplate");
            File.WriteAllText(notJson, "not a template");
            // Each load queues APPLY, the path, and OK for the error alert.
            s.Answer(R.APPLY, notJson, R.OK);
            s.Run("tap TemplateSourceButton");
            // Text that is not JSON produces a message with the path placed between two resource
            // parts.
            Assert.Contains(R.TheTemplateFilePath1 + notJson + R.TheTemplateFilePath2, s.Output.ToString());

            string invalid = s.Path("invalid.brTemplate");
            // JSON that parses but carries a negative minimum size fails validation with its own
            // message.
            File.WriteAllText(invalid, "{ \"CellIdentificationParameters\": { \"SizeMicronsMin\": -1 } }");
            s.Answer(R.APPLY, invalid, R.OK);
            s.Run("tap TemplateSourceButton");
            Assert.Contains(R.MinObjectSizeIsInvalid, s.Output.ToString());

            // An empty file holds no template.
            string empty = s.Path("empty.brTemplate");
            // An empty file gets the same message as text that is not JSON.
            File.WriteAllText(empty, "");
            s.Answer(R.APPLY, empty, R.OK);
            s.Run("tap TemplateSourceButton");
            Assert.Contains(R.TheTemplateFilePath1 + empty + R.TheTemplateFilePath2, s.Output.ToString());
            // None of the failed loads replaced the template, so the minimum size is still 5.
            Assert.Equal(5, Model(s, t => t.CellIdentificationParameters.SizeMicronsMin));
        }
    }
}
