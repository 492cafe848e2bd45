/*
 * Tests that drive the app through an AppSession host much as a person would: they write synthetic
 * tiles with TestImages, open and configure the template page, run the analysis through its
 * progress popup and then check what ResultsManagerModel holds. Popup state, page changes and
 * prompts are read back from s.Host and from s.Output, the text the host says. The last tests call
 * the CSV reader and the Algorithms statistics directly on small inputs whose answers can be
 * worked by hand.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using OpenCvSharp;
using WelviTix.CellIdentification;
using WelviTix.Controls.PopupPages;
using WelviTix.Models;
using WelviTix.Utilities;
using WelviTix.Views;
using Xamarin.Forms;
using Xunit;
using static WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.Tests
{
    public class AnalysisTests
    {
        /// <summary>
        /// Cell positions and metrics come back in microns, so dividing by this returns pixels: a
        /// centre at pixel 100 reads as 164.8.
        /// </summary>
        const double Scale = 1.648; // the template's default microns per pixel

        /// <summary>
        /// Across the four cases, each value of stitched, channels and bit16 occurs twice.
        /// </summary>
        [OpenCvTheory]
        [InlineData(false, 1, false)]
        [InlineData(false, 2, true)]
        [InlineData(true, 2, false)]
        [InlineData(true, 1, true)]
        public void RunFromTemplatePageFindsEveryObjectAndProceedsToTargetCells(bool stitched, int channels, bool bit16)
        {
            using AppSession s = AppSession.StartAccepted();
            string[][] files = TestImages.WriteTiles(s.Path("tiles"), channels, 2, 2, bit16, stitched);
            TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 2, 2, stitched);

            CellProgressPopup_t popup = TestImages.Analyse(s);
            // Twelve is four tiles of three objects each, which matches the 9 for three tiles and
            // the 24 for eight tiles below.
            Assert.Equal("12", s.Host.Invoke(() => popup.FindByName<Label>("CellCountLabel").Text));
            s.Run("tap PROCEED");
            s.WaitUntil(() => s.CurrentPageView is TargetCellGraphView_t);
            Assert.Null(s.Host.TopPopup);

            // The metrics array's first dimension is the channel, so it must match the channel
            // count written.
            Assert.Equal(channels, ResultsManagerModel.results.PrimaryResults.primaryMetrics.GetLength(0));
            CellResults_t[] cells = ResultsManagerModel.results.CellIdentificationResults.Cells;
            // Every object of the 2 x 2 montage once, at its centre (tile 1 top left, rows across).
            var expected = from tile in Enumerable.Range(0, 4) from o in TestImages.Objects
                           select ((tile % 2) * TestImages.TileSize + o.X, (tile / 2) * TestImages.TileSize + o.Y);
            // Rounding back to whole pixels lets a centre found within half a pixel of the drawn
            // one still match.
            var found = cells.Select(c => ((int)Math.Round(c.X / Scale), (int)Math.Round(c.Y / Scale)));
            Assert.Equal(expected.OrderBy(p => p), found.OrderBy(p => p));
            // Each cell must be bright (above 30000) in every channel.
            Assert.All(cells, c => Assert.Equal(channels, c.Fluorescence.Count(f => f > 30000)));
        }

        [OpenCvFact]
        public void KnownObjectsMetricsLieWithinTheTemplatesLimits()
        {
            using AppSession s = AppSession.StartAccepted();
            string[][] files = TestImages.WriteTiles(s.Path("tiles"), 1, 2, 2, false);
            TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 2, 2, false);
            // Each entry is checked below against the template's CellIdentificationParameters,
            // which shows that the entries write through to it.
            s.Run("set MinMicronLengthEntry 10");
            s.Run("set MaxMicronLengthEntry 30");
            s.Run("set MinFluorescenceEntry 20000");
            CellIdentificationParameters_t limits = TemplateManagerModel.templateSettings.CellIdentificationParameters;
            Assert.Equal((10.0, 30.0, 20000.0), (limits.SizeMicronsMin, limits.SizeMicronsMax, limits.FluorescenceMin));

            CellProgressPopup_t popup = TestImages.Analyse(s);
            Assert.Equal("12", s.Host.Invoke(() => popup.FindByName<Label>("CellCountLabel").Text));
            // The object spans 2R+1 pixels across its centre pixel; with R = 5 that is 11 × 1.648
            // = 18.128 microns.
            double diameter = (2 * TestImages.Radius + 1) * Scale;
            foreach (CalculatedMetrics_t m in ResultsManagerModel.results.PrimaryResults.primaryMetrics)
            {
                Assert.InRange(m.axisMajor, limits.SizeMicronsMin, limits.SizeMicronsMax);
                // Beyond the template's limits, the major axis must be within 10% of the drawn
                // diameter.
                Assert.InRange(m.axisMajor, 0.9 * diameter, 1.1 * diameter);
                Assert.InRange(m.aspectRatio, 1.0, 1.1);
                // The object's mask is dilated by a pixel.
                Assert.InRange(m.areaObject, Math.PI * Math.Pow(TestImages.Radius * Scale, 2), Math.PI * Math.Pow((TestImages.Radius + 1.5) * Scale, 2));
                // A drawn disc is near-round, so circularity must sit close to 1.
                Assert.InRange(m.circularity, 0.85, 1.1);
                // intensityMean is scaled by 65535 so it can be compared with the limit, which is
                // in 16-bit counts.
                Assert.InRange(m.intensityMean * 65535, limits.FluorescenceMin, limits.FluorescenceMax);
            }
        }

        [Fact]
        public void PreflightErrorShowsItsReasonAndDoesNotRun()
        {
            using AppSession s = AppSession.StartAccepted();
            string[][] files = TestImages.WriteTiles(s.Path("tiles"), 2, 2, 2, false);
            // Removing channel 2's fourth tile from disk and from the list makes the channels
            // disagree on tile 4, which the check reports as an error.
            System.IO.File.Delete(files[1][3]);
            files[1] = files[1].Take(3).ToArray();
            TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 2, 2, false);

            // The answer is set before the tap that raises the prompt.
            s.Answer(CancelAnalysis);
            s.Run("tap ProceedButton");
            string said = s.Output.ToString();
            Assert.Contains($"{Tile} 4 {isPresentInChannel} #1 {butNotChannel} #2", said);
            // No continue choice is offered, so the run cannot start.
            Assert.DoesNotContain($"[{ContinueAnalysis}]", said);
            Assert.Null(s.Host.TopPopup);
            Assert.IsType<TemplateConfigView_t>(s.CurrentPageView);
        }

        [OpenCvFact]
        public void PreflightWarningAsksAndContinuingRunsThenReturnCloses()
        {
            using AppSession s = AppSession.StartAccepted();
            string[][] files = TestImages.WriteTiles(s.Path("tiles"), 1, 2, 2, false);
            // With one channel, a missing tile only makes the set short (three images), so the
            // prompt is a warning that can be passed.
            System.IO.File.Delete(files[0][3]);
            files[0] = files[0].Take(3).ToArray();
            TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 2, 2, false);

            // Cancelling the warning must leave no popup; the second attempt below answers
            // continue.
            s.Answer(CancelAnalysis);
            s.Run("tap ProceedButton");
            Assert.Contains(StackedImageSetContainsFewerImages + " (3)", s.Output.ToString());
            Assert.Null(s.Host.TopPopup);

            s.Answer(ContinueAnalysis);
            CellProgressPopup_t popup = TestImages.Analyse(s);
            // Three remaining tiles of three objects each.
            Assert.Equal("9", s.Host.Invoke(() => popup.FindByName<Label>("CellCountLabel").Text));
            s.Run("tap RETURN");
            Assert.Null(s.Host.TopPopup);
            Assert.IsType<TemplateConfigView_t>(s.CurrentPageView);
            // RETURN closes the popup but keeps the results.
            Assert.Equal(9, ResultsManagerModel.results.CellIdentificationResults.TotalCellCount);
        }

        [OpenCvFact]
        public void AnalysisErrorReachesTheProgressPopupsAlert()
        {
            using AppSession s = AppSession.StartAccepted();
            string[][] files = TestImages.WriteTiles(s.Path("tiles"), 1, 1, 1, false, true);
            TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 1, 1, true);
            // The tile is deleted only after configuration, so the failure happens during the run
            // and reaches the progress popup.
            System.IO.File.Delete(files[0][0]);

            s.Answer(OK);
            s.Run("tap ProceedButton");
            s.WaitUntil(() => s.Host.TopPopup == null);
            // One alert, though the popup heard of progress before the failure too.
            string said = s.Output.ToString();
            string alert = said.Substring(said.IndexOf("ALERT: "));
            // The first and last "ALERT: " being at the same position means exactly one alert was
            // said.
            Assert.Equal(said.LastIndexOf("ALERT: "), said.IndexOf("ALERT: "));
            Assert.StartsWith("ALERT: " + ImagePipelineError, alert);
            // The alert names the log file where the details were written.
            Assert.Contains(SeeProgramLogForMoreDetails + ": " + Logger.outputFile, alert);
            Assert.Equal(0, ResultsManagerModel.results.CellIdentificationResults.TotalCellCount);
        }

        [OpenCvFact]
        public void CancelStopsTheRunAndClosesThePopup()
        {
            using AppSession s = AppSession.StartAccepted();
            string[][] files = TestImages.WriteTiles(s.Path("tiles"), 1, 2, 2, false);
            var page = TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 2, 2, false);

            // Cancel is tapped as soon as the popup shows, before the worker has analysed a tile.
            s.Host.Invoke(() =>
            {
                // Proceed and Cancel share one Invoke, so nothing else on the screen's thread runs
                // between them.
                page.Proceed.Execute(null);
                ((Button)s.Host.ScreenView.Find(CANCEL)).SendClicked();
            });
            s.WaitUntil(() => s.Host.TopPopup == null);
            Assert.Equal(0, ResultsManagerModel.results.CellIdentificationResults.TotalCellCount);
            Assert.DoesNotContain("ALERT", s.Output.ToString());
        }

        [OpenCvFact]
        public void CancelDuringTheRunLeavesTheScreenAnsweringUntilTheRunStops()
        {
            using AppSession s = AppSession.StartAccepted();
            // Tiles large enough that each takes the worker a while.
            string[][] files = { Enumerable.Range(1, 4).Select(t => s.Path($"well_t{t:00}_c0.png")).ToArray() };
            // Diagonal bands of 200 where (x/20 + y/20) is a multiple of 7, on a background of 20
            // to 22; at x = 20, y = 0 the sum is 1 and the pixel is 20 + 140 % 3 = 22.
            ushort[,] px = new ushort[3000, 3000];
            for (int y = 0; y < 3000; y++)
                for (int x = 0; x < 3000; x++)
                    px[y, x] = (ushort)((x / 20 + y / 20) % 7 == 0 ? 200 : 20 + (x * 7 + y * 3) % 3);
            foreach (string file in files[0])
                TestImages.WritePng(file, px, false);
            TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 2, 2, false);

            s.Run("tap ProceedButton");
            // DoneProgressContent is still hidden, so the run has not finished when Cancel is
            // tapped.
            Assert.False(s.Host.Invoke(() => ((CellProgressPopup_t)s.Host.TopPopup).FindByName<View>("DoneProgressContent").IsVisible));
            s.Run("tap " + CANCEL);
            // The screen answers while the worker stops: the popup is still up, and closes once
            // the worker has stopped.
            Assert.IsType<CellProgressPopup_t>(s.Host.TopPopup);
            // Once the worker has stopped, the popup closes and no cells are kept.
            s.WaitUntil(() => s.Host.TopPopup == null);
            Assert.Equal(0, ResultsManagerModel.results.CellIdentificationResults.TotalCellCount);
        }

        [OpenCvFact]
        public void TwoMapsAreAnalysedEachOnItsOwnAndBothKeepTheirCells()
        {
            using AppSession s = AppSession.StartAccepted();
            // Stacked tiles of two maps, named "a1_" and "b1_": the second map's tiles follow the
            // first's (5 to 8).
            string[][] files = { new string[8] };
            // Map 0's tiles become a1_ files in slots 0 to 3, and map 1's become b1_ files in
            // slots 4 to 7.
            for (int map = 0; map < 2; map++)
            {
                string[] tiles = TestImages.WriteTiles(s.Path("map" + map), 1, 2, 2, false)[0];
                for (int t = 0; t < 4; t++)
                {
                    files[0][map * 4 + t] = s.Path((map == 0 ? "a1_" : "b1_") + System.IO.Path.GetFileName(tiles[t]));
                    System.IO.File.Move(tiles[t], files[0][map * 4 + t]);
                }
            }
            TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 2, 2, false);

            CellProgressPopup_t popup = TestImages.Analyse(s);
            Assert.Equal("24", s.Host.Invoke(() => popup.FindByName<Label>("CellCountLabel").Text));
            // Eight distinct tile numbers show that the second map's tiles are numbered after the
            // first map's, not over them.
            Assert.Equal(Enumerable.Range(1, 8), ResultsManagerModel.results.PrimaryResults.primaryMetrics.Cast<CalculatedMetrics_t>().Select(m => m.tile).Distinct().OrderBy(t => t));
        }

        [Fact]
        public void CsvLineReadsAndWritesTheSameUnderACommaDecimalCulture()
        {
            // ID, channel, tile, active, confirmed, 18 shape fields, 8 intensities, comment.
            string line = "3,0,2,True,False," + string.Join(",", Enumerable.Range(1, 26).Select(i => (i + 0.5).ToString(CultureInfo.InvariantCulture))) + ",round";
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // German culture writes 1,5 for 1.5, so an unchanged round trip shows that parsing
                // and writing ignore the current culture; the written line ends in CRLF.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                CalculatedMetrics_t m = new CalculatedMetrics_t(line, 0, 0, out bool success);
                Assert.True(success);
                Assert.Equal(1.5, m.areaObject);
                StringBuilder written = new StringBuilder();
                m.ToString(written, true);
                Assert.Equal(line + "\r\n", written.ToString());
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ReferenceLineWithoutABrightnessMarkerReadsEachMarkersOwnColumns()
        {
            // Each field holds its own column number. Markers 1 and 2: mean, max and integrated
            // intensity from columns 7+i, 9+i and 11+i.
            string[] fields = Enumerable.Range(0, 20).Select(i => i.ToString()).ToArray();
            // Each field holds its own index, so each value read names the column it came from.
            CalculatedMetrics_t[] read = CalculatedMetrics_t.ParseData(fields, new ushort[] { 1, 2 });
            Assert.Equal(new[] { (7.0, 9.0, 11.0), (8.0, 10.0, 12.0) }, read.Select(m => (m.intensityMean, m.intensityMax, m.intensityIntegrated)));
        }

        [Fact]
        public void QuartilesMeanAndVarianceOfSortedPixels()
        {
            // As CalculatedMetrics_t reads them: positions n/4, n/2 and 3n/4 of the sorted pixels.
            double[] five = { 10, 20, 30, 40, 50 };
            // Position 1.25 lies a quarter of the way from 20 to 30, giving 22.5; 2.5 gives 35 and
            // 3.75 gives 47.5; a single value is returned at any position.
            Assert.Equal(new[] { 22.5, 35, 47.5 }, new[] { 1.25, 2.5, 3.75 }.Select(p => Algorithms.Interpolate(five, p)));
            Assert.Equal(7.0, Algorithms.Interpolate(new double[] { 7 }, 0.75));
            double[] eight = { 2, 4, 4, 4, 5, 5, 7, 9 };
            double mean = Algorithms.Mean(eight, 0, eight.Length);
            // Mean 40 / 8 = 5; squared deviations 9+1+1+1+0+0+4+16 = 32, and 32 / 8 = 4, so the
            // variance divides by n.
            Assert.Equal((5.0, 4.0), (mean, Algorithms.Variance(eight, mean, 0, eight.Length)));
        }

        [Fact]
        public void TrimmedHistogramMeanAndDeviationOfA16BitImage()
        {
            // MetricsSet_t's example: mean 1000 and deviation 200 on a 16-bit image, after the
            // lowest and highest 5 of 100 pixels are left out.
            float[] bins = new float[65536];
            bins[0] = 5;
            bins[800] = 45;
            bins[1200] = 45;
            bins[65535] = 5;
            // Leaving out the 5 pixels at 0 and the 5 at 65535 keeps 45 at 800 and 45 at 1200:
            // their mean is 1000, and each is 200 away from it.
            Algorithms.HistogramStatistics(bins, 90, 5, 5, out double mean, out double stdev);
            Assert.Equal((1000.0, 200.0), (mean, stdev));
        }
    }
}
