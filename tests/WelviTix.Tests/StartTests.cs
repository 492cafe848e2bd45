/*
 * Covers start-up: the EULA popup over the start page on a first start, and the acceptance file
 * that suppresses it afterwards; showing the EULA again from Help; a bad file argument at start;
 * and the log file. AppSession.Start runs the plain start, while StartAccepted is used wherever
 * the EULA is not under test.
 */
using System.IO;
using WelviTix.Controls.PopupPages;
using WelviTix.Utilities;
using WelviTix.Views;
using Xunit;

namespace WelviTix.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsEulaOverStartPageAndAcceptRecordsIt()
        {
            // Removing the acceptance file recreates the first-start state; the path is shared by
            // every session, so this test changes what later plain starts see.
            File.Delete(App.EULA_ACCEPTANCE_PATH);
            using (AppSession first = AppSession.Start())
            {
                Assert.IsType<StartPageView>(first.CurrentPageView);
                Assert.IsType<EulaPopup>(first.Host.TopPopup);
                first.Run("tap Accept");
                Assert.Null(first.Host.TopPopup);
            }
            // Accepting writes the acceptance file, and the next start shows the start page with
            // no popup.
            Assert.True(File.Exists(App.EULA_ACCEPTANCE_PATH));

            using (AppSession next = AppSession.Start())
            {
                Assert.IsType<StartPageView>(next.CurrentPageView);
                Assert.Null(next.Host.TopPopup);
            }
        }

        [Fact]
        public void HelpViewEulaShowsItAgain()
        {
            using AppSession session = AppSession.StartAccepted();
            session.Run("tap HelpButton");
            // The Help menu item is found by its localised resource text.
            session.Run("tap \"" + Resources.GlobalizationResources.GlobalizationResources.ViewEULA + "\"");
            Assert.IsType<EulaPopup>(session.Host.TopPopup);
            session.Run("tap Accept");
            Assert.Null(session.Host.TopPopup);
        }

        [Fact]
        public void StartWithFileThatIsNotResultsShowsErrorAndStaysOnStartPage()
        {
            // A fixed temp-folder file holding text that is not a zip, passed as the start
            // argument.
            string notResults = Path.Combine(Path.GetTempPath(), "welvitix-not-results.brResult");
            File.WriteAllText(notResults, "not a zip");
            using AppSession session = AppSession.StartAccepted(notResults);
            // Dismisses the error alert that the failed open raises.
            session.Answer("OK");
            // The file argument is handled after start, so the test waits for the message in the
            // output.
            session.WaitUntil(() => session.Output.ToString().Contains(Resources.GlobalizationResources.GlobalizationResources.ResultsFileCouldNotBeOpened));
            Assert.IsType<StartPageView>(session.CurrentPageView);
        }

        [Fact]
        public void StartWritesItsLinesToTheLogFile()
        {
            using AppSession session = AppSession.StartAccepted();
            string log = File.ReadAllText(Logger.outputFile);
            // The log path sits under the data home's Program Logs folder.
            Assert.StartsWith(Path.Combine(AppSession.DataHome, "Program Logs"), Logger.outputFile);
            Assert.Contains("New log file started", log);
            // This line is written when the app starts with no file argument.
            Assert.Contains("Ran without arguments", log);
        }
    }
}
