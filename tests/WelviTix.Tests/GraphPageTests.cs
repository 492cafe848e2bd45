/*
 * Drives the graph page of an analysed run through the headless host: the cell table and its
 * columns, the chart filters, axis pickers, the graph menu with its popups, box selection, page
 * navigation and saving graphs into a results file. StartWithCells writes two channels of four
 * identical tiles with disks of three sizes, configures and analyses them, and stops on the graph
 * page, so each test starts from 12 cells of known size classes. Tests send text commands with
 * Run, queue alert and picker answers with Answer, and check three views of the same state: the
 * page's view models, the static ResultsManagerModel results and the host's screen dump.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfDataGrid.XForms;
using WelviTix.Controls.PopupPages;
using WelviTix.Models;
using WelviTix.ViewModels;
using WelviTix.Views;
using Xamarin.Forms;
using Xunit;
using static WelviTix.Resources.GlobalizationResources.GlobalizationResources;

namespace WelviTix.Tests
{
    public class GraphPageTests
    {
        // Radii of TestImages.Objects in every tile: three sizes of cell, four of each.
        private static readonly int[] Radii = { 4, 6, 9 };

        /// <summary>
        /// A session whose analysis of 2 x 2 tiles with small, middle and large cells in two channels,
        /// DAPI and Bright Field, has gone on to the graph page.
        /// </summary>
        private static AppSession StartWithCells()
        {
            // The synthetic tiles are built here because the cell sizes, and the 12-cell counts
            // the tests assert, depend on these radii.
            AppSession s = AppSession.StartAccepted();
            string[][] files = new string[2][];
            for (int c = 0; c < 2; c++)
            {
                // File names carry the tile number as two digits and the channel as the last part,
                // as well_t01_c0.png.
                files[c] = Enumerable.Range(1, 4).Select(t => s.Path($"well_t{t:00}_c{c}.png")).ToArray();
                foreach (string file in files[c])
                {
                    // Pixels inside any object's disk of radius Radii[i] are 200 and the
                    // background is 20 to 22, for example 21 at x = 1, y = 0, since 7 mod 3 is 1.
                    ushort[,] px = new ushort[TestImages.TileSize, TestImages.TileSize];
                    for (int y = 0; y < TestImages.TileSize; y++)
                        for (int x = 0; x < TestImages.TileSize; x++)
                            px[y, x] = (ushort)(TestImages.Objects.Select((o, i) => (o.X - x) * (o.X - x) + (o.Y - y) * (o.Y - y) <= Radii[i] * Radii[i]).Any(b => b) ? 200 : 20 + (x * 7 + y * 3) % 3);
                    // Both channels get the same pixels, so the same 12 cells are found in each.
                    TestImages.WritePng(file, px, false);
                }
            }
            TestImages.ShowTemplatePage(s);
            TestImages.Configure(s, files, 2, 2, false);
            // The #2 suffix picks the second element of that name, here the second channel's name
            // picker.
            s.Run("set ChannelNamePicker#2 \"Bright Field\"");
            // Picked as a person would: the picker shows no choice until one is made.
            s.Run("set AnalysisChannelPicker Ch.1");
            // After analysis the template page's PROCEED leads to the graph page, which the wait
            // below makes sure of.
            TestImages.Analyse(s);
            s.Run("tap PROCEED");
            s.WaitUntil(() => s.CurrentPageView is TargetCellGraphView_t);
            return s;
        }

        /// <summary>
        /// The view model is read on the UI thread because it is the view's BindingContext.
        /// </summary>
        private static TargetCellGraphViewModel_t Page(AppSession s) =>
            s.Host.Invoke(() => (TargetCellGraphViewModel_t)((TargetCellGraphView_t)s.CurrentPageView).BindingContext);

        /// <summary>
        /// Removed graphs stay in GraphViewCollection with Visible false, so indexes into the
        /// visible ones shift after a removal.
        /// </summary>
        private static GraphViewModel_t[] Shown(TargetCellGraphViewModel_t page) => page.GraphViewCollection.Where(g => g.Visible).ToArray();

        // The chart inside the first graph's frame (CopyView_t).
        private static SfChart Chart(AppSession s) =>
            s.Host.Invoke(() => (SfChart)((Grid)((ContentView)s.Find<Frame>("GraphFrameUWP").Content).Content).Children[1]);

        /// <summary>
        /// Reads the cells from the static results, so expected sets come from the analysis rather
        /// than from the page under test.
        /// </summary>
        private static CellResults_t[] Cells(Func<CellResults_t, bool> which) =>
            ResultsManagerModel.results.CellIdentificationResults.Cells.Where(which).ToArray();

        [OpenCvFact]
        public void CellListHasAColumnPerParameterAndASelectedRowIsMarkedInTheGraphs()
        {
            using AppSession s = StartWithCells();
            TargetCellGraphViewModel_t page = Page(s);
            s.Run("tap Target Cell List");
            SfDataGrid grid = s.Find<SfDataGrid>("TargetCellGrid");
            // DAPI, the analysis channel, gets five parameter columns and Bright Field only
            // fluorescence; headers use channel names, mapping names the channel index in
            // brackets.
            Assert.Equal(new[] { ID, "Area [DAPI]", "Diameter [DAPI]", "Aspect Ratio [DAPI]", "Fluor [DAPI]", "Perimeter [DAPI]", "Fluor [Bright Field]" },
                s.Host.Invoke(() => grid.Columns.Select(c => c.HeaderText).ToArray()));
            Assert.Equal(new[] { "Index", "Area[0]", "Diameter[0]", "AspectRatio[0]", "Fluorescence[0]", "Perimeter[0]", "Fluorescence[1]" },
                s.Host.Invoke(() => grid.Columns.Select(c => c.MappingName).ToArray()));
            // Four tiles with three cells each give 12 rows.
            Assert.Contains("SfDataGrid #TargetCellGrid rows: 12", s.Host.Screen);
            Assert.Contains($"columns: 0 \"{ID}\" | 1 \"Area [DAPI]\" | 2 \"Diameter [DAPI]\"", s.Host.Screen);
            Assert.Contains("Label \"12\"", s.Host.Screen);
            Assert.Equal(12, page.TargetCellCount);

            CellResults_t[] rows = page.TargetCellData;
            s.Run("select TargetCellGrid 0");
            // Selecting a table row becomes the graph's SelectionData.
            Assert.Equal(new object[] { rows[0] }, (IEnumerable<object>)Shown(page)[0].SelectionData);
            Assert.Contains($"row 0 (selected): {rows[0].Index} | ", s.Host.Screen);
            // From one row to another in single selection.
            s.Run("select TargetCellGrid 4");
            Assert.Equal(new object[] { rows[4] }, (IEnumerable<object>)Shown(page)[0].SelectionData);
            // Single selection: after moving to row 4 it is the only row shown as selected.
            Assert.Equal(new[] { "row 4 (selected)" }, Regex.Matches(s.Host.Screen, @"row \d+ \(selected\)").Select(m => m.Value));
        }

        [OpenCvFact]
        public void ChartsTabLimitsApplyOnRefreshFiltering()
        {
            using AppSession s = StartWithCells();
            TargetCellGraphViewModel_t page = Page(s);
            ChartsViewModel_t[] channels = s.Host.Invoke(() => page.ChartChannels.ToArray());
            Assert.Equal(new[] { $"{ChannelAbrev} 1: DAPI", $"{ChannelAbrev} 2: Bright Field" }, channels.Select(c => c.ChannelLabel));
            // Channel 1 lists five parameters and channel 2 only fluorescence, matching the
            // table's columns.
            Assert.Equal(5, channels[0].Parameters.Count);
            Assert.Equal(TargetCellParameterFieldName_t.Fluorescence, Assert.Single(channels[1].Parameters).FieldName);

            // Typed into the grid's cells: DAPI area at least 300 drops the small cells.
            s.Run("edit FilterDataGrid 0 Min 300");
            Assert.Contains($"row 0: on | {Area} | 300 | ", s.Host.Screen);
            // Typed limits take effect only on Refresh Filtering; the count, the table and the
            // graph's data all follow.
            s.Run("tap Refresh Filtering");
            Assert.Equal(8, page.TargetCellCount);
            Assert.Contains("Label \"8\"", s.Host.Screen);
            Assert.Equal(8, page.TargetCellData.Length);
            Assert.Equal(8, Shown(page)[0].Data.Length);
            // The graph's bounds follow the cells left.
            Assert.InRange(Shown(page)[0].XAxisMinimum, Cells(c => c.Area[0] < 300)[0].Area[0], page.TargetCellData.Min(c => c.Area[0]));

            // Bright-field fluorescence at most 38000 drops the large ones; area off brings back the small.
            s.Run("edit FilterDataGrid#2 0 Max 38000");
            // Column 0 is the row's on switch, so this turns the area limit off while keeping its
            // value.
            s.Run("edit FilterDataGrid 0 0 off");
            s.Run("tap Refresh Filtering");
            // The order of the filtered rows must match the results' own cell order, and the area
            // below 700 keeps the small and middle cells only.
            Assert.Equal(Cells(c => c.Area[0] < 700), page.TargetCellData);
            Assert.Equal(8, page.TargetCellCount);
        }

        [OpenCvFact]
        public void AxisPickersChooseWhatEachAxisPlots()
        {
            using AppSession s = StartWithCells();
            GraphViewModel_t graph = Shown(Page(s))[0];
            // A new graph plots area against diameter of the analysis channel.
            Assert.Equal(("Area[0]", "Diameter[0]"), (graph.XAxisMember, graph.YAxisMember));
            s.Run("set y-axis Fluor [DAPI]");
            Assert.Equal("Fluorescence[0]", graph.YAxisMember);
            // The picker's choice goes into the stored graph in the results, which is what a saved
            // file keeps.
            Assert.Equal("Fluor [DAPI]", ResultsManagerModel.results.Graphs[0].YAxisName);
            SfChart chart = Chart(s);
            Assert.Equal("Fluorescence[0]", s.Host.Invoke(() => ((FastScatterSeries)chart.Series[0]).YBindingPath));
            // Fluorescence about 30000..40000 in steps of 1000, two steps of margin.
            NumericalAxis y = s.Host.Invoke(() => (NumericalAxis)chart.SecondaryAxis);
            // The chart's axis takes its bounds and interval from the graph view model.
            Assert.Equal((graph.YAxisMinimum, graph.YAxisMaximum, 1000.0), s.Host.Invoke(() => (y.Minimum, y.Maximum, y.Interval)));
            // The lowest fluorescence lies two to three intervals above the axis minimum.
            Assert.InRange(Cells(c => true).Min(c => c.Fluorescence[0]) - graph.YAxisMinimum, 2000, 3000);
            Assert.Contains($"y \"Fluor [DAPI]\" {graph.YAxisMinimum}..{graph.YAxisMaximum} (interval 1000)", s.Host.Screen);

            // The second graph's picker is its own.
            s.Run("tap SettingsButton");
            s.Run("tap " + AddNewGraph);
            s.Run("set y-axis#2 Perimeter [DAPI]");
            // Setting y-axis#2 changes only the second graph, while the first keeps fluorescence.
            Assert.Equal(("Fluorescence[0]", "Perimeter[0]"), (graph.YAxisMember, Shown(Page(s))[1].YAxisMember));
        }

        [OpenCvFact]
        public void GraphMenuAddsAndRemovesGraphsButTheLastStays()
        {
            using AppSession s = StartWithCells();
            TargetCellGraphViewModel_t page = Page(s);
            s.Run("tap SettingsButton");
            Assert.IsType<GraphMenuPopup_t>(s.Host.TopPopup);
            s.Run("tap " + AddNewGraph);
            Assert.Null(s.Host.TopPopup);
            // Add New Graph closes the menu and shows Graph 2 after the existing one.
            Assert.Equal(new[] { "Graph 1", "Graph 2" }, Shown(page).Select(g => g.GraphTitle));
            Assert.True(ResultsManagerModel.results.Graphs[1].IsActive);
            // The second graph's menu is its own.
            s.Run("tap SettingsButton#2");
            s.Run("tap " + OpenInExpandedWindow);
            // The expanded window of the second graph is bound to the second graph's view model
            // itself.
            Assert.Same(Shown(page)[1], s.Host.Invoke(() => s.Host.TopPopup.BindingContext));
            s.Run("tap x");

            // The first graph's menu removes it; the other becomes Graph 1.
            s.Run("tap SettingsButton");
            s.Run("tap " + RemoveGraph);
            // Removing the first graph hides it, and the remaining one is renamed Graph 1.
            Assert.Equal(new[] { page.GraphViewCollection[1] }, Shown(page));
            Assert.Equal("Graph 1", page.GraphViewCollection[1].GraphTitle);
            Assert.False(ResultsManagerModel.results.Graphs[0].IsActive);

            // OK answers the alert shown when removing the last visible graph.
            s.Answer(OK);
            s.Run("tap SettingsButton");
            s.Run("tap " + RemoveGraph);
            // The host logs an alert as title and then message on an indented line.
            Assert.Contains("ALERT: " + Notice + "\n  " + UnableToRemoveGraph, s.Output.ToString());
            Assert.Equal(new[] { page.GraphViewCollection[1] }, Shown(page));
            // The last graph stays visible and active in the results.
            Assert.True(ResultsManagerModel.results.Graphs[1].IsActive);
        }

        [OpenCvFact]
        public void EditAxesAppliesResetsAndCancels()
        {
            using AppSession s = StartWithCells();
            GraphViewModel_t graph = Shown(Page(s))[0];
            (double left, double right) = (graph.XAxisMinimum, graph.XAxisMaximum);
            // The default x minimum lies 200 to 300 below the smallest cell's area.
            Assert.InRange(Cells(c => c.Area[0] < 300)[0].Area[0] - left, 200, 300);
            s.Run("tap SettingsButton");
            s.Run("tap " + EditGraphAxes);
            Assert.IsType<GraphSettingsPopup_t>(s.Host.TopPopup);
            // The entry shows the bound as double.ToString gives it in the current culture.
            Assert.Equal(right.ToString(), s.Find<Entry>("XAxisMaxEntry").Text);
            // On the way to a fraction, the entry keeps what is typed.
            s.Run("set XAxisMinEntry 200.");
            // An entry ending in a decimal point is not reformatted while typing.
            Assert.Equal("200.", s.Find<Entry>("XAxisMinEntry").Text);
            s.Run("set XAxisMaxEntry 500");
            s.Run("tap " + APPLY);
            Assert.Null(s.Host.TopPopup);
            // Apply closes the popup and sets the graph's bounds, its interval and the stored
            // AxisZoom together.
            Assert.Equal((200.0, 500.0, 10.0), (graph.XAxisMinimum, graph.XAxisMaximum, graph.XAxisInterval));
            Assert.Equal((200.0, 500.0), (ResultsManagerModel.results.Graphs[0].AxisZoom.Left, ResultsManagerModel.results.Graphs[0].AxisZoom.Right));
            Assert.Contains("SfChart x \"Area [DAPI]\" 200..500 (interval 10)", s.Host.Screen);

            s.Run("tap SettingsButton");
            s.Run("tap " + EditGraphAxes);
            Assert.Equal("500", s.Find<Entry>("XAxisMaxEntry").Text);
            // Reset Values puts the default bounds back into the entries only; the graph changes
            // on Apply, not on Cancel.
            s.Run("tap " + ResetValues);
            Assert.Equal((left.ToString(), right.ToString()), (s.Find<Entry>("XAxisMinEntry").Text, s.Find<Entry>("XAxisMaxEntry").Text));
            s.Run("tap " + CANCEL);
            Assert.Null(s.Host.TopPopup);
            Assert.Equal((200.0, 500.0), (graph.XAxisMinimum, graph.XAxisMaximum));

            s.Run("tap SettingsButton");
            s.Run("tap " + EditGraphAxes);
            s.Run("tap " + ResetValues);
            s.Run("tap " + APPLY);
            // Reset followed by Apply brings back the defaults exactly.
            Assert.Equal((left, right), (graph.XAxisMinimum, graph.XAxisMaximum));
        }

        [OpenCvFact]
        public void ExpandedWindowSharesTheGraphAndCopySaysThereIsNoClipboard()
        {
            using AppSession s = StartWithCells();
            GraphViewModel_t graph = Shown(Page(s))[0];
            s.Run("tap SettingsButton");
            s.Run("tap " + OpenInExpandedWindow);
            ExpandedGraphPopup_t expanded = Assert.IsType<ExpandedGraphPopup_t>(s.Host.TopPopup);
            Assert.Same(graph, s.Host.Invoke(() => expanded.BindingContext));
            // The expanded chart's x axis shows the same bounds as the graph.
            Assert.Equal((graph.XAxisMinimum, graph.XAxisMaximum), s.Host.Invoke(() => (expanded.FindByName<NumericalAxis>("GraphXAxis").Minimum, expanded.FindByName<NumericalAxis>("GraphXAxis").Maximum)));
            // Its axes show the graph's, not to be changed there.
            Assert.Contains("Picker #ItemPicker = \"Diameter [DAPI]\" items: [Diameter [DAPI]]", s.Host.Screen);
            s.Run("tap x");
            Assert.Null(s.Host.TopPopup);

            s.Run("tap SettingsButton");
            s.Run("tap " + CopyGraph);
            Assert.Null(s.Host.TopPopup);
            // Copy closes the menu and the host logs that no clipboard is available.
            Assert.Contains("(copy image to clipboard: not available here", s.Output.ToString());
        }

        [OpenCvFact]
        public void DragBoxSelectsTheCellsInsideItInTheTableAndOtherGraphs()
        {
            using AppSession s = StartWithCells();
            TargetCellGraphViewModel_t page = Page(s);
            s.Run("tap SettingsButton");
            s.Run("tap " + AddNewGraph);

            // Area 0..300 by any diameter: the four small cells.
            s.Run("drag GraphFrameUWP 0 0 300 1000");
            CellResults_t[] small = Cells(c => c.Area[0] < 300);
            Assert.Equal(4, small.Length);
            // A box in one graph selects the same cells in the table and in both graphs.
            Assert.Equal(small, page.TargetCellDataSelectedItems);
            Assert.Equal(small, (IEnumerable<object>)Shown(page)[0].SelectionData);
            Assert.Equal(small, (IEnumerable<object>)Shown(page)[1].SelectionData);
            // Each graph draws the selection as series 2, so two lines with four points each are
            // expected.
            Assert.Equal(2, Regex.Matches(s.Host.Screen, @"series 2: 4 points at (\(\d+(\.\d+)?, \d+(\.\d+)?\) ?){4}\n").Count);
            s.Run("tap Target Cell List");
            CellResults_t[] rows = page.TargetCellData;
            // The table marks the rows at the small cells' positions in its own order.
            Assert.Equal(small.Select(c => $"row {Array.IndexOf(rows, c)} (selected)"), Regex.Matches(s.Host.Screen, @"row \d+ \(selected\)").Select(m => m.Value));

            // A box around no cell clears the selection.
            s.Run("drag GraphFrameUWP 2000 0 3000 1000");
            Assert.Empty(page.TargetCellDataSelectedItems);
        }

        [OpenCvFact]
        public void BackShowsTemplatePageAndProceedTheConfirmationPage()
        {
            using AppSession s = StartWithCells();
            // BACK returns to the template page, and the navigation tab reopens the graph page.
            s.Run("tap BACK");
            Assert.IsType<TemplateConfigView_t>(s.CurrentPageView);
            s.Run("tap NavTab");
            s.Run("tap " + TargetCellListsAndGraphs);
            Assert.IsType<TargetCellGraphView_t>(s.CurrentPageView);
            s.Run("tap PROCEED");
            Assert.IsType<TargetCellConfirmationView_t>(s.CurrentPageView);
        }

        [OpenCvFact]
        public void GraphSettingsAreKeptInTheResultsFile()
        {
            string path;
            double right;
            // The first session is disposed before reopening, so its host is stopped and its
            // errors checked before the file is read again.
            using (AppSession s = StartWithCells())
            {
                path = s.Path("graphs.brResult");
                right = Shown(Page(s))[0].XAxisMaximum;
                s.Run("set y-axis Fluor [DAPI]");
                s.Run("tap SettingsButton");
                s.Run("tap " + EditGraphAxes);
                s.Run("set XAxisMinEntry 200");
                s.Run("tap " + APPLY);
                s.Run("tap SettingsButton");
                s.Run("tap " + AddNewGraph);
                // The save picker takes the queued path when Save Result asks for a file.
                s.Answer(path);
                s.Run("tap FileButton");
                s.Run("tap " + SaveResult);
                Assert.True(System.IO.File.Exists(path));
            }

            using AppSession again = AppSession.StartAccepted(path);
            again.WaitUntil(() => again.CurrentPageView is DocInfoView_t);
            again.Run("tap NavTab");
            again.Run("tap " + TargetCellListsAndGraphs);
            GraphViewModel_t[] shown = Shown(Page(again));
            Assert.Equal(new[] { "Graph 1", "Graph 2" }, shown.Select(g => g.GraphTitle));
            Assert.Equal(("Area [DAPI]", "Fluor [DAPI]"), (shown[0].XAxisName, shown[0].YAxisName));
            // The minimum set through Edit Axes is kept and the untouched maximum is as before.
            Assert.Equal((200.0, right), (shown[0].XAxisMinimum, shown[0].XAxisMaximum));
            // The graph added without changes keeps the default axes.
            Assert.Equal(("Area [DAPI]", "Diameter [DAPI]"), (shown[1].XAxisName, shown[1].YAxisName));
        }
    }
}
