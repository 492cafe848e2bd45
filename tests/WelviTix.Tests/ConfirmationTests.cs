/*
 * Drives the target-cell confirmation page of an analysed run through the headless host: table
 * edits and selection, the slide map and thumbnails, the CSV export, the report settings popup and
 * PDF report creation. Each test gets its session from ShowConfirmation or the TestImages helpers,
 * sends text commands with Run, and queues picker and alert answers with Answer before the tap
 * that asks for them. View models are read on the UI thread through Host.Invoke, while settings
 * and results are read from the program's static models. The written PDF is checked through
 * PdfText, which rebuilds the shown text from the fonts' ToUnicode maps.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;
using Syncfusion.ListView.XForms;
using WelviTix.Controls.PopupPages;
using WelviTix.Models;
using WelviTix.ViewModels;
using WelviTix.Views;
using Xamarin.Forms;
using Xunit;
using R = WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.Tests
{
    public class ConfirmationTests
    {
        /// <summary>
        /// Analysed tiles (2 x 2 tiles, 3 objects each), then the graph page's Proceed.
        /// </summary>
        private static AppSession ShowConfirmation(out TargetCellConfirmationViewModel_t page)
        {
            // The analysis runs on the graph page, and PROCEED moves on from there, so the wait
            // below is needed before the page's view model can be read.
            AppSession s = TestImages.StartAnalysed();
            s.Run("tap PROCEED");
            s.WaitUntil(() => s.CurrentPageView is TargetCellConfirmationView_t);
            // The view model is read through Host.Invoke because the view's BindingContext belongs
            // to the UI thread.
            page = s.Host.Invoke(() => (TargetCellConfirmationViewModel_t)((TargetCellConfirmationView_t)s.CurrentPageView).BindingContext);
            return s;
        }

        private static string ConfirmedCountShown(AppSession s)
        {
            // The count is the second child of the StackLayout that holds the caption label, so
            // moving either label out of that layout breaks this cast and index.
            return s.Host.Invoke(() => ((Label)((StackLayout)s.Find<Label>(R.ConfirmedCellCount).Parent).Children[1]).Text);
        }

        [OpenCvFact]
        public void TableRowsEditAndSelectionShowChannelsAndSlideMark()
        {
            using AppSession s = ShowConfirmation(out TargetCellConfirmationViewModel_t page);
            CellResults_t[] rows = s.Host.Invoke(() => page.TargetCellData);
            // Each of the four tiles gives one row per object, so three objects make 12 rows.
            Assert.Equal(4 * TestImages.Objects.Length, rows.Length);
            Assert.Contains($"rows: {rows.Length}", s.Host.Screen);
            // Every row starts confirmed, so the shown count equals the row count.
            Assert.Equal(rows.Length.ToString(), ConfirmedCountShown(s));

            // The confirm switch, turned off in the grid (comments: see the export).
            s.Run($"edit DataGrid 1 {R.Confirmed} off");
            // One switch turned off lowers the shown count by one, for example from 12 to 11.
            Assert.Equal((rows.Length - 1).ToString(), ConfirmedCountShown(s));

            s.Run("select DataGrid 2");
            // The screen dump lists the confirm switch first and the cell's Index second, so this
            // checks that row 2 is both selected and still confirmed.
            Assert.Contains($"row 2 (selected): on | {rows[2].Index} | ", s.Host.Screen);
            // Selecting a row fills the thumbnail list with one item per channel plus the
            // composite, and each needs image bytes.
            ChannelThumbnail_t[] shown = s.Host.Invoke(() => ((IEnumerable<object>)s.Find<SfListView>("ThumbnailList").ItemsSource).Cast<ChannelThumbnail_t>().ToArray());
            Assert.Equal(new[] { "DAPI", "GFP", R.Composite }, shown.Select(t => t.Name));
            Assert.All(shown, t => Assert.NotEmpty(t.imageData));

            // The slide: 3 + 3 tile lines, a mark per cell, and the selection's mark moved from its
            // hidden place onto the cell.
            double slideWidth = 2 * 16.6, cellX = rows[2].X / (2 * TestImages.TileSize * TemplateManagerModel.templateSettings.ImageInformation.MicronPerPixelScale);
            Assert.Contains($"Grid #SlideGrid shapes: 6 Line, {rows.Length} Ellipse", s.Host.Screen);
            // The G6 invariant format matches how the host prints coordinates, whatever the
            // current culture.
            Assert.Contains($"Ellipse #cellIndicator at ({(cellX * slideWidth - 5).ToString("G6", CultureInfo.InvariantCulture)}, ", s.Host.Screen);

            // The expand arrow: one thumbnail column, then two again.
            GridLayout layout = s.Host.Invoke(() => (GridLayout)s.Find<SfListView>("ThumbnailList").LayoutManager);
            s.Run("tap forward.png");
            Assert.Equal(1, s.Host.Invoke(() => layout.SpanCount));
            s.Run("tap backward.png");
            Assert.Equal(2, s.Host.Invoke(() => layout.SpanCount));
        }

        [OpenCvFact]
        public void ExportTableWritesARowPerCellAndChannel()
        {
            using AppSession s = ShowConfirmation(out TargetCellConfirmationViewModel_t page);
            // The first row's cell is kept so that its Index can find its lines in the CSV.
            CellResults_t cell = s.Host.Invoke(() => page.TargetCellData[0]);
            s.Run($"edit DataGrid 0 {R.Confirmed} off");
            s.Run($"edit DataGrid 0 {R.Comments} debris");
            // The save picker reads the next queued line, so the path goes in before the tap.
            s.Answer(s.Path("cells.csv"));
            s.Run("tap ExportButton");

            string[] lines = File.ReadAllLines(s.Path("cells.csv"));
            Assert.StartsWith("ID,Channel,Tile,Active?,Confirmed?,", lines[0]);
            // One header plus a line per cell and channel: with two channels and 12 cells that is
            // 25 lines.
            Assert.Equal(1 + 2 * ResultsManagerModel.results.CellIdentificationResults.TotalCellCount, lines.Length);
            // The comma after the Index keeps a cell such as 1 from also matching lines of cell 10
            // or 11.
            string[] rows = lines.Where(l => l.StartsWith(cell.Index + ",")).ToArray();
            Assert.Equal(new[] { "DAPI", "GFP" }, rows.Select(l => l.Split(',')[1]));
            // Each of the cell's lines must end with Active True, Confirmed False and the typed
            // comment as its last field.
            Assert.All(rows, l => Assert.Matches(",True,False,.*,debris$", l));
        }

        /// <summary>
        /// Read again on each use, so every assertion sees the static settings as they are after
        /// the last Apply or Cancel.
        /// </summary>
        private static ReportSettings_t Settings => TemplateManagerModel.templateSettings.ReportSettings;

        [OpenCvFact]
        public void ReportConfigurationApplyStoresAndCancelLeaves()
        {
            using AppSession s = ShowConfirmation(out _);
            string logo = s.Path("logo.png");
            // An all-zero 16 × 8 image is enough for the logo picker to accept a file.
            TestImages.WritePng(logo, new ushort[8, 16], false);

            s.Run("tap settings_icon.png");
            Assert.IsType<ReportConfigurationPopup_t>(s.Host.TopPopup);
            s.Run("set CompanyNameLabel Acme Labs");
            s.Run("set WebsiteOrAddressLabel acme.example");
            s.Run("set ReportTitleLabel Slide 7");
            s.Run("set PageNumberCheckBox off");
            // The picked second channel is stored as AnalysisChannel 1, as the tuple below checks.
            s.Run("set ChannelListPicker \"Ch.2 [GFP]\"");
            // Answers are taken in order, so the logo path must precede the location path,
            // matching the order of the two taps.
            s.Answer(logo);
            s.Run("tap LogoImage");
            s.Answer(s.Path("report.pdf"));
            s.Run("tap LocationLabel");
            s.Run("tap " + R.ApplyLower);
            Assert.Null(s.Host.TopPopup);
            Assert.Equal(("Acme Labs", "acme.example", "Slide 7", false, logo, s.Path("report.pdf"), 1),
                (Settings.CompanyName, Settings.WebsiteOrAddress, Settings.ReportTitle, Settings.IncludePageNumber, Settings.ReportLogoPath, Settings.ReportOutputLocation, Settings.AnalysisChannel));

            // Cancelled pickers keep the logo and location; Cancel keeps everything.
            s.Run("tap settings_icon.png");
            // Two empty answers cancel the logo picker and then the location picker.
            s.Answer("", "");
            s.Run("tap LogoImage");
            s.Run("tap LocationLabel");
            s.Run("tap " + R.ApplyLower);
            Assert.Equal((logo, s.Path("report.pdf")), (Settings.ReportLogoPath, Settings.ReportOutputLocation));
            s.Run("tap settings_icon.png");
            s.Run("set CompanyNameLabel Other");
            s.Run("tap " + R.CANCEL);
            Assert.Null(s.Host.TopPopup);
            Assert.Equal("Acme Labs", Settings.CompanyName);
        }

        [OpenCvFact]
        public void CreateReportWritesThePdfOfConfirmedCellsAndHomeGoesToStart()
        {
            // From here on Assembly.GetEntryAssembly returns the headless host's assembly, which
            // the report run needs before the session starts.
            Assembly.SetEntryAssembly(typeof(HeadlessHost.Host).Assembly);
            using AppSession s = ShowConfirmation(out TargetCellConfirmationViewModel_t page);
            CellResults_t[] rows = s.Host.Invoke(() => page.TargetCellData);
            s.Run($"edit DataGrid 1 {R.Confirmed} off");
            // The quotes keep the comment's spaces in one argument of the edit command.
            s.Run($"edit DataGrid 2 {R.Comments} \"round and bright\"");
            string pdf = s.Path("report.pdf");
            s.Run("tap settings_icon.png");
            s.Run("set ReportTitleLabel Slide 7 report");
            s.Answer(pdf);
            s.Run("tap LocationLabel");
            s.Run("tap " + R.ApplyLower);

            s.Run("tap " + R.CreateReport);
            // Report creation ends when the progress popup's done content becomes visible, not
            // when the tap returns.
            s.WaitUntil(() => s.Host.TopPopup is ReportProgressPopup_t p && p.FindByName<View>("DoneProgressContent").IsVisible);
            // The host logs the launch of the finished file instead of opening it.
            Assert.Contains($"(launch {pdf}:", s.Output.ToString());

            string text = PdfText(pdf, out int pages);
            Assert.True(pages >= 2, text);
            Assert.Contains("Slide 7 report", text);
            // The comment sits after the confirmed cell's ID in the PDF, so its text and its place
            // in the table are checked together.
            Assert.Matches($"{R.ID} #{rows[2].Index}\\s+round and bright", text);
            // The trailing space keeps the unconfirmed cell's ID from matching the start of a
            // longer one, such as 1 in 12.
            Assert.DoesNotContain($"{R.ID} #{rows[1].Index} ", text);

            // Cancel answers the save-before-home alert, and the app still goes on to the start
            // page.
            s.Answer(R.CANCEL);
            s.Run("tap " + R.HOME);
            Assert.Contains(R.SaveBeforeHome, s.Output.ToString());
            s.WaitUntil(() => s.CurrentPageView is StartPageView);
        }

        [OpenCvFact]
        public void ReportNamesThePickedChannelAmongTheEnabledOnes()
        {
            Assembly.SetEntryAssembly(typeof(HeadlessHost.Host).Assembly);
            using AppSession s = AppSession.StartAccepted();
            // Three channels, 2 × 2 tiles; the second channel is turned off below so the report's
            // list skips it.
            string[][] files = TestImages.WriteTiles(s.Path("tiles"), 3, 2, 2, false);
            TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 2, 2, false);
            // Channels 1 and 3 analysed: the report's channel list is Ch.1 [DAPI], Ch.3 [CY5].
            s.Run($"set \"{R.Channel} 2\" off");
            s.Run("set AnalysisChannelPicker Ch.1");
            TestImages.Analyse(s);
            s.Run("tap PROCEED");
            // The first PROCEED reaches the graph page and the second the confirmation page.
            s.Run("tap PROCEED");
            s.WaitUntil(() => s.CurrentPageView is TargetCellConfirmationView_t);
            s.Run("tap settings_icon.png");
            s.Run("set ChannelListPicker \"Ch.3 [CY5]\"");
            s.Answer(s.Path("report.pdf"));
            s.Run("tap LocationLabel");
            s.Run("tap " + R.ApplyLower);

            s.Run("tap " + R.CreateReport);
            s.WaitUntil(() => s.Host.TopPopup is ReportProgressPopup_t p && p.FindByName<View>("DoneProgressContent").IsVisible);
            // Picking Ch.3 from a list without Ch.2 must still name CY5, so the picker's position
            // is not taken as the channel's number.
            Assert.Contains(R.ShapeInfoChannel + " CY5 ", PdfText(s.Path("report.pdf"), out _));
            // RETURN closes the progress popup and leaves the confirmation page shown.
            s.Run("tap " + R.RETURN);
            Assert.Null(s.Host.TopPopup);
            Assert.IsType<TargetCellConfirmationView_t>(s.CurrentPageView);
        }

        /// <summary>
        /// The PDF's page count and its text: each font's shown strings, read through that font's
        /// ToUnicode map (glyph id to character), the strings joined by spaces.
        /// </summary>
        private static string PdfText(string path, out int pages)
        {
            // Import mode gives read access to the document's objects without a way to save it.
            PdfDocument doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            pages = doc.PageCount;
            // Every stream is decoded after its filters, as Latin1 so that each byte becomes one
            // char and hex patterns can be matched.
            string[] streams = doc.Internals.GetAllObjects().OfType<PdfDictionary>().Where(d => d.Stream != null)
                .Select(d => Encoding.Latin1.GetString(d.Stream.UnfilteredValue)).ToArray();
            // Hex strings drawn with Tj, whitespace removed: "<0012 0034> Tj" gives "00120034".
            IEnumerable<string> shown = streams.SelectMany(c => Regex.Matches(c, "<([0-9A-F\\s]+)> Tj")).Select(m => Regex.Replace(m.Groups[1].Value, "\\s", ""));
            return string.Join("\n", streams.Where(c => c.Contains("beginbfrange")).Select(cmap =>
            {
                // A ToUnicode range's start code maps to its destination, so "<0012><0012><0041>"
                // maps glyph 0012 to 'A'.
                Dictionary<string, char> map = Regex.Matches(cmap, "<(\\w{4})><\\w{4}><(\\w{4})>")
                    .ToDictionary(m => m.Groups[1].Value, m => (char)System.Convert.ToInt32(m.Groups[2].Value, 16));
                // Shown strings are cut into four-digit glyph ids and looked up in this font's
                // map, '?' standing for any id it lacks, so each font gives one line of text.
                return string.Join(" ", shown.Select(h => string.Concat(h.Chunk(4).Select(g => map.GetValueOrDefault(new string(g), '?')))));
            }));
        }
    }
}
