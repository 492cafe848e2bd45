/*
 * Drives the application through AppSession the way a user would. Commands such as "tap X" and
 * "set Field value" go through session.Run, and session.Answer queues the replies that pickers and
 * alerts will consume, so each Answer has to come before the action that opens the picker or
 * alert. The helpers read on-screen values through session.Host.Invoke. NewAndSave chains field
 * entry, WriteTemplate, template loading and the File menu to produce a saved .brResult that later
 * tests close, reopen or corrupt. The tests also read the static ResultsManagerModel.results and
 * TemplateManagerModel.templateSettings directly, alongside what the pages show.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using WelviTix.Controls;
using WelviTix.Controls.PopupPages;
using WelviTix.Models;
using WelviTix.ViewModels;
using WelviTix.Views;
using Xamarin.Forms;
using Xunit;
using static WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.Tests
{
    /// <summary>
    /// New, edit, save, open and close a results file, and move between the pages, as a person
    /// does it from the start page.
    /// </summary>
    public class ResultsFileTests
    {
        /// <summary>
        /// Builds the expected strings for the date button and results.Date, so it has to produce
        /// exactly the text the app compares against.
        /// </summary>
        private const string DATE_FORMAT = "MMM dd yyyy";

        // The text of the entry under a title (the document information fields).
        private static string Shown(AppSession session, string title)
        {
            // Looks the label up by its visible title text, so the resource string passed in must
            // match the title as displayed.
            Label label = session.Find<Label>(title);
            // Takes the first Entry among the label's siblings, which assumes the title label and
            // its entry share one Layout<View> parent; any other parent type makes the cast throw.
            return session.Host.Invoke(() => ((Layout<View>)label.Parent).Children.OfType<Entry>().First().Text);
        }

        private static string ShownEntry(AppSession session, string name)
        {
            TitledEntry_t entry = session.Find<TitledEntry_t>(name);
            return session.Host.Invoke(() => entry.EntryText);
        }

        private static string Title(AppSession session)
        {
            // The title comes from the main view model's ResultsFileName. The tests expect "" on
            // the start page, ResultsFile plus "*" for an unsaved new file, the bare file name
            // after a save, and a trailing "*" again after any edit.
            return session.Host.Invoke(() => ((MainWindowViewModel_t)session.Host.MainPage.BindingContext).ResultsFileName);
        }

        private static void FileMenu(AppSession session, string item)
        {
            session.Run("tap FileButton");
            // Checking that the menu popup is on top before tapping keeps the item tap from
            // landing on the page underneath.
            Assert.IsType<FileMenuPopup_t>(session.Host.TopPopup);
            // The item is quoted because menu labels such as resource strings can contain spaces.
            session.Run("tap \"" + item + "\"");
        }

        // A template file as Save Template writes it (titled by its name), with a row tile count
        // (7) other than the default.
        private static string WriteTemplate(AppSession session, string name)
        {
            Template_t template = new Template_t { Title = name };
            // A row tile count of 7 differs from the default of 11 asserted elsewhere, so seeing 7
            // on a page proves this template was loaded.
            template.ImageInformation.RowTileCount = 7;
            string path = session.Path(name + ".brTemplate");
            // Plain JsonConvert output with default settings is written under the session folder;
            // the file's name, not the Title property, is what the title field later shows.
            System.IO.File.WriteAllText(path, JsonConvert.SerializeObject(template));
            return path;
        }

        // New results with the fields entered, a template loaded and the file saved.
        private static string NewAndSave(AppSession session, string name)
        {
            // The entered values include spaces, a hyphen, parentheses, an underscore and a dot,
            // all of which the validation accepts, so the save is not blocked by field errors.
            session.Run("tap NewResultsButton");
            session.Run("set Username Ann Lee");
            session.Run("set \"Sample ID\" S-17 (a)");
            session.Run("set \"Slide ID\" slide_3.1");
            // The template path is queued before TemplateSourceButton is tapped, so the template
            // picker receives it.
            session.Answer(WriteTemplate(session, "rows7"));
            session.Run("tap TemplateSourceButton");
            string path = session.Path(name + ".brResult");
            // Queued for the save picker that the Save Result menu item opens.
            session.Answer(path);
            FileMenu(session, SaveResult);
            return path;
        }

        [Fact]
        public void NewResultsFromTileAndFileMenuShowsResetDocumentInformation()
        {
            using AppSession session = AppSession.StartAccepted();
            session.Run("tap NewResultsButton");
            Assert.IsType<DocInfoView_t>(session.CurrentPageView);
            // A new document starts with the OS user name, NONE as the sample ID and today's date
            // in DATE_FORMAT.
            Assert.Equal(Environment.UserName, Shown(session, Username));
            Assert.Equal(NONE, Shown(session, SampleID));
            Assert.Equal(DateTime.Now.ToString(DATE_FORMAT), session.Find<Button>("DateButton").Text);

            session.Run("set \"Sample ID\" S1");
            session.Answer(WriteTemplate(session, "t"));
            session.Run("tap TemplateSourceButton");
            Assert.Equal("t", Shown(session, Template));

            // New Results from the File menu, while a document is already open, closes the popup
            // and resets both the fields and the loaded template.
            FileMenu(session, NewResults);
            Assert.Null(session.Host.TopPopup);
            Assert.IsType<DocInfoView_t>(session.CurrentPageView);
            Assert.Equal(NONE, Shown(session, SampleID));
            Assert.Equal("", Shown(session, Template));
            // The row tile count returns to 11 from the template's 7, which shows the template
            // settings were reset along with the fields.
            Assert.Equal(11u, TemplateManagerModel.templateSettings.ImageInformation.RowTileCount);
        }

        [Fact]
        public void DocumentInformationFieldsAreValidatedBeforeProceeding()
        {
            using AppSession session = AppSession.StartAccepted();
            session.Run("tap NewResultsButton");
            // The error text is assembled from two resource halves around the length limit of 30.
            string errorLine = InputFieldsMayContain1 + 30 + InputFieldsMayContain2;

            // 30 allowed characters pass; a 31st or a character outside the allowed set fail.
            session.Run("set Username " + new string('a', 30));
            // Exactly 30 allowed characters show no error; 31 characters make the error label
            // appear, and a valid value removes it again.
            Assert.Null(session.Host.Find<Label>(errorLine));
            session.Run("set Username " + new string('a', 31));
            Assert.NotNull(session.Host.Find<Label>(errorLine));
            session.Run("set Username Ann");
            Assert.Null(session.Host.Find<Label>(errorLine));
            session.Run("set \"Slide ID\" slide#3");
            // The invalid value still reaches the model even while the error label is shown, so
            // PROCEED has to check validity on its own.
            Assert.Equal("slide#3", ResultsManagerModel.results.SlideID);
            Assert.NotNull(session.Host.Find<Label>(errorLine));

            // Queued to dismiss the alert that PROCEED raises for the invalid field.
            session.Answer("OK");
            session.Run("tap PROCEED");
            // Alerts are echoed to session output prefixed with "ALERT: ".
            Assert.Contains("ALERT: " + PleaseCorrectInvalidFields, session.Output.ToString());
            Assert.IsType<DocInfoView_t>(session.CurrentPageView);

            // A space is accepted where "#" was not, so PROCEED now moves on to the template page.
            session.Run("set \"Slide ID\" slide 3");
            session.Run("tap PROCEED");
            Assert.IsType<TemplateConfigView_t>(session.CurrentPageView);
        }

        [Fact]
        public void InvalidFieldTurnsItsBorderRed()
        {
            using AppSession session = AppSession.StartAccepted();
            session.Run("tap NewResultsButton");
            // The coloured border is the Frame two levels above the Sample ID title label.
            Frame border = session.Host.Invoke(() => (Frame)session.Find<Label>(SampleID).Parent.Parent);
            session.Run("set \"Sample ID\" a*b");
            // An invalid character turns the border to this colour, and a valid value turns it
            // back to something else.
            Assert.Equal(Xamarin.Forms.Color.FromHex("#FF4040"), session.Host.Invoke(() => border.BorderColor));
            session.Run("set \"Sample ID\" ab");
            Assert.NotEqual(Xamarin.Forms.Color.FromHex("#FF4040"), session.Host.Invoke(() => border.BorderColor));
        }

        [Fact]
        public void CalendarOkStoresPickedDayAndCancelLeavesIt()
        {
            using AppSession session = AppSession.StartAccepted();
            session.Run("tap NewResultsButton");
            session.Run("tap DateButton");
            Assert.IsType<CalendarPopup_t>(session.Host.TopPopup);
            // The month arrows: two forward, one back.
            foreach (string arrow in new[] { "right_arrow.png", "right_arrow.png", "left_arrow.png" })
            {
                session.Run("tap " + arrow);
            }
            DateTime nextMonth = DateTime.Now.AddMonths(1);
            session.Run("tap 15");
            session.Run("tap OK");
            Assert.Null(session.Host.TopPopup);
            // Built from the same one-month offset, so the expected text is day 15 of the month
            // the arrows left the calendar on.
            string picked = new DateTime(nextMonth.Year, nextMonth.Month, 15).ToString(DATE_FORMAT);
            Assert.Equal(picked, ResultsManagerModel.results.Date);
            Assert.Equal(picked, session.Find<Button>("DateButton").Text);

            session.Run("tap DateButton");
            session.Run("tap 03");
            // CANCEL discards the tap on day 03, so results.Date keeps the day chosen with OK.
            session.Run("tap CANCEL");
            Assert.Null(session.Host.TopPopup);
            Assert.Equal(picked, ResultsManagerModel.results.Date);
        }

        [Fact]
        public void BackGoesToStartPage()
        {
            using AppSession session = AppSession.StartAccepted();
            session.Run("tap NewResultsButton");
            session.Run("tap BACK");
            Assert.IsType<StartPageView>(session.CurrentPageView);
            // Leaving the document clears the title to an empty string.
            Assert.Equal("", Title(session));
        }

        [Fact]
        public void SaveResultsWritesZipAndTitlesTheFileName()
        {
            using AppSession session = AppSession.StartAccepted();
            session.Run("tap NewResultsButton");
            Assert.Equal(ResultsFile + "*", Title(session));
            // A cancelled picker saves nothing.
            session.Answer("");
            FileMenu(session, SaveResult);
            Assert.Equal(ResultsFile + "*", Title(session));
            Assert.Empty(Directory.GetFiles(session.Folder));

            string path = NewAndSave(session, "saved one");

            Assert.Equal("saved one", Title(session));
            using ZipArchive zip = ZipFile.OpenRead(path);
            // A saved .brResult is a zip with exactly these three entries; the names are sorted
            // before comparing, so entry order does not matter.
            Assert.Equal(new[] { "Cell_Metrics.csv", "Results.json", "Template.json" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
            using (StreamReader reader = new StreamReader(zip.GetEntry("Results.json").Open()))
            {
                // The expected text has a space after the colon, which matches indented JSON
                // output.
                Assert.Contains("\"SampleID\": \"S-17 (a)\"", reader.ReadToEnd());
            }

            session.Run("set \"Slide ID\" other");
            // Any edit after a save marks the title as unsaved again.
            Assert.Equal("saved one*", Title(session));
        }

        [Fact]
        public void SavedResultsOpenAgainWithFieldsAndTemplate()
        {
            using AppSession session = AppSession.StartAccepted();
            string path = NewAndSave(session, "round trip");
            // Closing the document returns to the start page before the same file is reopened.
            FileMenu(session, CloseResult);
            Assert.IsType<StartPageView>(session.CurrentPageView);
            FileMenu(session, NewResults);

            // Queued for the picker that Previous Results opens.
            session.Answer(path);
            FileMenu(session, PreviousResults);
            Assert.IsType<DocInfoView_t>(session.CurrentPageView);
            Assert.Equal("round trip", Title(session));
            Assert.Equal("Ann Lee", Shown(session, Username));
            Assert.Equal("S-17 (a)", Shown(session, SampleID));
            Assert.Equal("slide_3.1", Shown(session, SlideID));
            session.Run("tap PROCEED");
            // The 7 comes from the template stored inside the results zip, so the template
            // survives the round trip too.
            Assert.Equal("7", ShownEntry(session, "RowTileCountEntry"));
        }

        [Fact]
        public void PreviousResultsTileOpensTheChosenFileOrShowsError()
        {
            using AppSession session = AppSession.StartAccepted();
            string path = NewAndSave(session, "tile");
            FileMenu(session, CloseResult);

            // A cancelled picker on the start page tile leaves the start page shown.
            session.Answer("");
            session.Run("tap PreviousResultsButton");
            Assert.IsType<StartPageView>(session.CurrentPageView);

            string notResults = session.Path("not.brResult");
            System.IO.File.WriteAllText(notResults, "not a zip");
            // The path feeds the picker, and "OK" dismisses the error alert that follows.
            session.Answer(notResults, "OK");
            session.Run("tap PreviousResultsButton");
            // A file that is not a zip fails at opening, with the message placed under Error after
            // a newline and two spaces.
            Assert.Contains("ALERT: " + Error + "\n  " + ResultsFileCouldNotBeOpened, session.Output.ToString());
            Assert.IsType<StartPageView>(session.CurrentPageView);

            // A results file whose results text does not read is not opened either.
            string badResults = session.Path("bad.brResult");
            System.IO.File.Copy(path, badResults);
            // Update mode rewrites the copy's Results.json in place, and disposing the archive
            // writes the change to disk.
            using (ZipArchive zip = ZipFile.Open(badResults, ZipArchiveMode.Update))
            {
                zip.GetEntry("Results.json").Delete();
                using StreamWriter writer = new StreamWriter(zip.CreateEntry("Results.json").Open());
                writer.Write("{ not results");
            }
            // One path for the picker, then two OK replies are queued for what follows.
            session.Answer(badResults, "OK", "OK");
            session.Run("tap PreviousResultsButton");
            // A readable zip with bad results text gives a different message from the unopenable
            // file.
            Assert.Contains("ALERT: " + Error + "\n  " + ResultsFileCouldNotBeDeserialized, session.Output.ToString());
            Assert.IsType<StartPageView>(session.CurrentPageView);

            // The untouched original still opens on the document information page.
            session.Answer(path);
            session.Run("tap PreviousResultsButton");
            Assert.IsType<DocInfoView_t>(session.CurrentPageView);
            Assert.Equal("S-17 (a)", Shown(session, SampleID));
        }

        [Fact]
        public void StartWithGoodResultsFileShowsItsDocumentInformation()
        {
            string path;
            // The first session saves the file and is disposed before the second starts with that
            // path as its argument.
            using (AppSession first = AppSession.StartAccepted())
            {
                path = NewAndSave(first, "started");
            }
            using AppSession session = AppSession.StartAccepted(path);
            // The file argument is handled after start-up, so the test waits for the page instead
            // of checking right away.
            session.WaitUntil(() => session.CurrentPageView is DocInfoView_t);
            Assert.Equal("started", Title(session));
            Assert.Equal("Ann Lee", Shown(session, Username));
            Assert.Equal("slide_3.1", Shown(session, SlideID));
            Assert.Equal("rows7", Shown(session, Template));
        }

        [Fact]
        public void TemplateLoadedOnDocumentInformationShowsOnTemplatePage()
        {
            using AppSession session = AppSession.StartAccepted();
            session.Run("tap NewResultsButton");
            session.Answer(WriteTemplate(session, "loaded"));
            session.Run("tap TemplateSourceButton");
            session.Run("tap NavTab");
            session.Run("tap \"" + TemplateFileConfiguration + "\"");
            Assert.IsType<TemplateConfigView_t>(session.CurrentPageView);
            // A template loaded from the document information page is the one the template page
            // shows.
            Assert.Equal("7", ShownEntry(session, "RowTileCountEntry"));
        }

        [Fact]
        public void SideMenuMovesBetweenPagesAndHighlightsTheCurrentOne()
        {
            using AppSession session = AppSession.StartAccepted();
            session.Run("tap NewResultsButton");
            session.Run("tap NavTab");
            (string item, Type page, string highlight)[] steps =
            {
                (TemplateFileConfiguration, typeof(TemplateConfigView_t), "TemplateFileConfigHighlight"),
                (TargetCellListsAndGraphs, typeof(TargetCellGraphView_t), "TargetCellGraphHighlight"),
                (TargetCellConfirmation, typeof(TargetCellConfirmationView_t), "TargetCellConfirmationHighlight"),
                ("DocumentInfoHighlight", typeof(DocInfoView_t), "DocumentInfoHighlight"),
            };
            string[] highlights = steps.Select(s => s.highlight).ToArray();
            foreach ((string item, Type page, string highlight) in steps)
            {
                session.Run("tap \"" + item + "\"");
                Assert.IsType(page, session.CurrentPageView);
                // The test waits until the current highlight sits at TranslationX 0 and every
                // other highlight sits at -350, since the frames do not reach those positions at
                // once.
                session.WaitUntil(() => highlights.All(h => session.Host.Find<Frame>(h).TranslationX == (h == highlight ? 0 : -350)));
            }

            FileMenu(session, CloseResult);
            Assert.IsType<StartPageView>(session.CurrentPageView);
            // After Close Result the side menu no longer exists on the start page.
            Assert.Null(session.Host.Find<StackLayout>("NavMenu"));
        }
    }
}
