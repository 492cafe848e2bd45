/*
 * Builds a PDF report of cell-identification results with PdfSharpCore and saves it to the path in
 * the report settings. RenderReport first turns the loaded results and template into titled
 * label/value tables. RenderReportInternal then draws them top to bottom: the title, the summary
 * table, one bordered row per active confirmed cell with a thumbnail grid, and then the remaining
 * tables. Every render helper takes the shared RenderState_t and a running vertical position,
 * renderY, and returns the new position. RenderSmartNewPage adds a page whenever the next block
 * would cross the footer line. Progress events go out at 0, during the cell rows, at 99 and at
 * 100.
 */
using System.Threading;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Essentials;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using PdfSharpCore;
using PdfSharpCore.Drawing;
using PdfSharpCore.Drawing.Layout;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;

namespace WelviTix.Models
{
    /// <summary>
    /// Holds only read-only styles and layout defaults. Each report run builds its own
    /// RenderState_t, and no code here writes to the shared defaults object.
    /// </summary>
    public static class ReportGeneration
    {
        /// <summary>
        /// Table cells and cell rows use ParagraphFontStyle, while the page header and footer use
        /// HeaderFooterFontStyle. Both are 8-point Verdana, so either can be changed without
        /// affecting the other.
        /// </summary>
        public static readonly XFont ParagraphFontStyle = new XFont("Verdana", 8.0);
        public static readonly XFont HeaderFooterFontStyle = new XFont("Verdana", 8.0);
        /// <summary>
        /// Used for the report title, which is drawn in a 30-point band, and for every table title,
        /// which is drawn in a 16.5-point band.
        /// </summary>
        public static readonly XFont TitleFontStyle = new XFont("Verdana", 14.0, XFontStyle.Bold);
        /// <summary>
        /// Every table border and row divider is drawn with this thin gray pen.
        /// </summary>
        public static readonly XPen BorderPenStyle = new XPen(XColors.Gray, 0.5);
        /// <summary>
        /// XTextFormatter.DrawString in PdfSharpCore supports only top-left (Near/Near) formatting,
        /// so every DrawString call here passes this format.
        /// </summary>
        public static readonly XStringFormat StringAlignmentStyle = new XStringFormat
        {
            Alignment = XStringAlignment.Near,
            LineAlignment = XLineAlignment.Near
        };

        /// <summary>
        /// All sizes are PDF points. On an A4 page (595 × 842), the body runs from y = 60 (margin
        /// plus header) down to y = 782 (height minus margin minus footer). The report title
        /// therefore sits at y = 60 and ends at 90.
        /// </summary>
        private static readonly RenderOptions_t RenderOptionsDefault = new RenderOptions_t
        {
            pageMargin = 30,
            pageHeader = 30,
            pageFooter = 30,
            tableMargin = 30,
            textHeightTitle = 30,
            textOffsetTitle = new XPoint(1.0, 0.55),
            textHeightHeader = 30,
            textOffsetHeader = new XPoint(0.5, 0.25),
            thirdCellRelativeSize = 0.5,
            textHeightThumbnail = 15,
            thumbnailMargin = 4,
            thumbnailCount = 3
        };

        /// <summary>
        /// Layout measurements read by every render helper through RenderState_t.opt. Rendering
        /// never changes them.
        /// </summary>
        internal class RenderOptions_t
        {
            /// <summary>
            /// Inset on all four sides. The table left edge, the header top and the footer bottom
            /// are all measured from it.
            /// </summary>
            public double pageMargin;
            /// <summary>
            /// Body content on a fresh page starts at pageMargin + pageHeader. The user logo is
            /// also capped at half this height.
            /// </summary>
            public double pageHeader;
            /// <summary>
            /// The footer band starts at Height − pageMargin − pageFooter, and RenderSmartNewPage
            /// uses that same line as the body limit.
            /// </summary>
            public double pageFooter;
            /// <summary>
            /// Vertical gap added after the summary, the cell table and each general table.
            /// </summary>
            public double tableMargin;
            /// <summary>
            /// Height of the report title band. It is also the space RenderSmartNewPage requires
            /// before a general table title and before the first row of a table.
            /// </summary>
            public double textHeightTitle;
            /// <summary>
            /// One line of height in general-table rows, and the height of the cell-table header
            /// row. It is also the base for text insets.
            /// </summary>
            public double textHeightHeader;
            /// <summary>
            /// Its Y scales textHeightTitle to give the table-title band height: 30 × 0.55 = 16.5
            /// points.
            /// </summary>
            public XPoint textOffsetTitle;
            /// <summary>
            /// X and Y are fractions of a text height used as padding. With textHeightHeader 30
            /// they give 15 points left and 7.5 top; with textHeightThumbnail 15 they give 7.5 and
            /// 3.75 around thumbnail labels.
            /// </summary>
            public XPoint textOffsetHeader;
            /// <summary>
            /// Fraction of the left-half region where the comments column ends and the metrics
            /// column starts. On A4 this is 0.5 × 267.5 = 133.75, so the divider sits at x = 30 +
            /// 133.75 = 163.75.
            /// </summary>
            public double thirdCellRelativeSize;
            /// <summary>
            /// Height of the channel label above each thumbnail. It is subtracted from the
            /// thumbnail cell width so the image stays square.
            /// </summary>
            public double textHeightThumbnail;
            /// <summary>
            /// Total spacing trimmed from each thumbnail cell. Half of it (2 points) is the gap
            /// between the label and the image.
            /// </summary>
            public double thumbnailMargin;
            /// <summary>
            /// Thumbnails per grid row. It also splits the right half of the page into equal cells
            /// and sets the row-count estimate, so it must be positive; zero makes the integer
            /// division in the estimate throw.
            /// </summary>
            public int thumbnailCount;
        }

        /// <summary>
        /// Mutable state passed through every render helper. RenderNewPage replaces page, graphics
        /// and textFormatter together, so after any call that may start a page, helpers must read
        /// them from here again rather than keep old references.
        /// </summary>
        internal class RenderState_t
        {
            public PdfDocument doc;
            public PdfPage page;
            public XGraphics graphics;
            public XTextFormatter textFormatter;
            /// <summary>
            /// Incremented in RenderNewPage before the footer is drawn, so the first page shows 1.
            /// </summary>
            public int pageNum;
            /// <summary>
            /// Encoded image bytes for the header logo. Null means the header has no image.
            /// </summary>
            public byte[] logoDataUser;
            /// <summary>
            /// Image bytes for the footer logo, read from an embedded resource. A null value skips
            /// the footer image.
            /// </summary>
            public byte[] logoDataPrivinor;

            public RenderOptions_t opt;
            /// <summary>
            /// Report settings supplying the document title, company name, website or address, and
            /// the page-number flag.
            /// </summary>
            public ReportSettings_t template;
        }

        /// <summary>
        /// One two-column table: a title plus ordered label/value rows. A row whose value is empty
        /// or whitespace is drawn without the centre divider, and RenderReport uses that for
        /// sub-heading rows.
        /// </summary>
        internal class TitledData_t
        {
            public string title;
            public List<KeyValuePair<string, string>> data;
        }

        private const int CELL_UPDATE_FREQ = 100; // every nth cell render will send update progress event
        private const int PDF_LONGLINE_COUNT = 100; // will force a new line if this many characters are rendered
        /// <summary>
        /// Line separator inside a value string. XTextFormatter breaks lines on it, which lets
        /// several directories stack in one cell.
        /// </summary>
        private const string PDF_NEWLINE = "\n";

        /// <summary>
        /// Builds every table's content before any drawing, then passes it to RenderReportInternal.
        /// The results and template must already be loaded in their static managers.
        /// reportSettings.AnalysisChannel both names the summary channel and is passed on as the
        /// metric index for each cell row.
        /// </summary>
        public static void RenderReport(ReportSettings_t reportSettings, CancellationToken cancelToken)
        {
            // Everything below is formatted into new strings now, so the tables reflect the models
            // at this moment.
            var results = ResultsManagerModel.results;
            var templateSettings = TemplateManagerModel.templateSettings;
            var cellParams = templateSettings.CellIdentificationParameters;
            var channels = templateSettings.ChannelInformation;

            //
            // 1. High Level Detection summary data
            //
            var summary = new TitledData_t
            {
                title = GlobalizationResources.HighLevelDetectionSummary,

                data = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(GlobalizationResources.TotalNumCellsIdentified, results.CellIdentificationResults.TotalCellCount.ToString()),
                    new KeyValuePair<string, string>(GlobalizationResources.TotalNumTargetCellsIdentified, results.CellIdentificationResults.FilteredCellCount.ToString()),
                    new KeyValuePair<string, string>(GlobalizationResources.TotalNumTargetCellsConfirmed, results.CellIdentificationResults.ConfirmedCellCount.ToString()),
                    new KeyValuePair<string, string>(GlobalizationResources.SampleVolumeCaps, string.Format("{0:F2} mL", templateSettings.ImageInformation.SampleVolume)),
                    new KeyValuePair<string, string>(GlobalizationResources.ShapeInfoChannel, channels.Where(c => c.ChannelEnabled).ElementAt(reportSettings.AnalysisChannel).ChannelName), // an index into the enabled (analysed) channels, as the configuration popup lists them
                }
            };

            //
            // 2. Generate General Information
            //
            var generalData = new List<TitledData_t>();

            // General: {versionnum, user, time, sample id, slide id, template name, res file name}
            var generalSettings = new TitledData_t
            {
                title = GlobalizationResources.General,

                data = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(GlobalizationResources.RareCellAnalysisSoftwareVersion, AppInfo.Version.ToString()),
#pragma warning disable 612, 618
                    new KeyValuePair<string, string>(GlobalizationResources.UsernameCaps, results.Username),
#pragma warning restore 612, 618
                    new KeyValuePair<string, string>(GlobalizationResources.DateCaps, results.Date),
                    new KeyValuePair<string, string>(GlobalizationResources.SampleIDCaps, results.SampleID),
                    new KeyValuePair<string, string>(GlobalizationResources.SlideIDCaps, results.SlideID),
                    new KeyValuePair<string, string>(GlobalizationResources.TemplateFileName, TemplateManagerModel.FileName),
                    new KeyValuePair<string, string>(GlobalizationResources.ResultsFileName, ResultsManagerModel.FileName),
                }
            };
            // The list holds the same object, so rows appended to generalSettings below still
            // appear in this table.
            generalData.Add(generalSettings);

            // Get file location
            var inputImageLocations = new StringBuilder();
            // directories first collects unique image folders. It is cleared and reused further
            // down, together with inputImageLocations, for the target-cell channel list.
            var directories = new List<string>();
            foreach (var channelMetaData in results.ChannelMetadata)
            {
                foreach (var filepath in channelMetaData.FileNames)
                {
                    // The Contains check keeps first-seen order and drops repeats, so folders
                    // shared by several channels are listed once. Each check is a linear scan.
                    if (!directories.Contains(Path.GetDirectoryName(filepath)))
                    {
                        directories.Add(Path.GetDirectoryName(filepath));
                    }
                }
            }

            // An empty folder list gives an empty value, which RenderTableGeneralData draws as a
            // sub-heading row with no divider.
            for (var i = 0; i < directories.Count; i++)
            {
                inputImageLocations.Append(directories[i]);
                // New line after each path label except the last one
                if (i != directories.Count - 1)
                {
                    inputImageLocations.Append(PDF_NEWLINE);
                }
            }
            
            // The value length also sets the row height: RenderTableGeneralData allows one line
            // per 100 characters. For example, three 60-character paths plus two separators make
            // 182 characters, so 182/100 + 1 = 2 lines, or 60 points.
            generalSettings.data.Add( new KeyValuePair<string, string>(GlobalizationResources.InputImageLocations, inputImageLocations.ToString()));

            // Background image
            generalSettings.data.Add(new KeyValuePair<string, string>(GlobalizationResources.EndUserLicenseSlidesTitle, GlobalizationResources.EndUserLicenseSlides));

            // Cell ID Param: {Channel, Cell ID Params (size, fluor, aspect)}
            var cellIdParameters = new TitledData_t()
            {
                title = GlobalizationResources.CellIdentificationParameters,

                data = new List<KeyValuePair<string, string>>
                {
                    // Channel
                    new KeyValuePair<string, string>(GlobalizationResources.AnalysisChannelUsed, channels[cellParams.PrimaryChannelIndex-1].ChannelName),

                    // Cell ID
                    new KeyValuePair<string, string>(GlobalizationResources.CellIdentificationParametersUsed, ""),
                    new KeyValuePair<string, string>(GlobalizationResources.SizeRange, string.Format("{0:F2} {2} {1:F2} μm", cellParams.SizeMicronsMin, cellParams.SizeMicronsMax, GlobalizationResources.to)),
                    new KeyValuePair<string, string>(GlobalizationResources.FluorescenceRange, string.Format("{0:F2} {2} {1:F2} {3}", cellParams.FluorescenceMin, cellParams.FluorescenceMax, GlobalizationResources.to, GlobalizationResources.counts)),
                    new KeyValuePair<string, string>(GlobalizationResources.AspectRatioRange, string.Format("{0:F2} {2} {1:F2} μm/μm", cellParams.AspectRatioMin, cellParams.AspectRatioMax, GlobalizationResources.to))
                }
            };
            // The table just added names channels[PrimaryChannelIndex − 1], so PrimaryChannelIndex
            // is read as 1-based: a value of 1 names the first channel. Its row with an empty
            // value becomes a sub-heading.
            generalData.Add(cellIdParameters);

            // Specific: {Channels enabled, ChannelX TCP tables}
            directories.Clear();
            // After Clear, directories holds channel names and inputImageLocations holds their
            // comma-joined form.
            inputImageLocations.Clear();
            // Loops over ChannelMetadata's length but indexes channels, so channels needs at least
            // that many entries. A channel qualifies when any of its filters is enabled with a min
            // or max bound.
            for (var channelIndex = 0; channelIndex < results.ChannelMetadata.Length; channelIndex++)
            {
                if (!channels[channelIndex].ChannelEnabled)
                    continue;

                foreach (var tcIdParams in channels[channelIndex].TargetCellIdentificationParameters)
                {
                    // Parses each raw filter entry to expose its enabled flags, field and bounds.
                    var paramsParsed = new TargetCellParametersParsed_t(tcIdParams);
                    // only add channel if one of the filter types are enabled (min, max, or range)
                    if (paramsParsed.IsEnabled && (paramsParsed.IsMinEnabled || paramsParsed.IsMaxEnabled))
                    {
                        directories.Add(channels[channelIndex].ChannelName);
                        // The break lists a channel once, however many of its filters qualify.
                        break;
                    }
                }
            }

            // Build directory string
            for (var i = 0; i < directories.Count; i++)
            {
                inputImageLocations.Append(directories[i]);
                if (i != directories.Count - 1)
                {
                    inputImageLocations.Append(", ");
                }
            }

            // An empty join means no channel qualified. The fallback text is then the table's only
            // row, because the sub-heading row below is added only for a non-empty join.
            var channelsUsed = inputImageLocations.Length > 0 ? inputImageLocations.ToString() : "[No Target Cell Filtering]";

            var targetCellIdParameters = new TitledData_t
            {
                title = GlobalizationResources.TargetCellIdentificationParameters,

                data = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>(GlobalizationResources.AnalysisChannelChannelsUsed, channelsUsed),
                }
            };
            generalData.Add(targetCellIdParameters);

            // Repeat for each channel (with enabled TC Id params)
            if (inputImageLocations.Length > 0)
                targetCellIdParameters.data.Add(new KeyValuePair<string, string>(GlobalizationResources.TargetCellIdentificationParametersUsed, ""));

            // Second pass: one row per qualifying filter. It uses the same enabled test as the
            // first pass, so the rows match the channels listed above.
            for (var channelIndex = 0; channelIndex < results.ChannelMetadata.Length; channelIndex++)
            {
                if (!channels[channelIndex].ChannelEnabled)
                    continue;

                var curChannelName = channels[channelIndex].ChannelName;
                foreach (var tcIdParams in channels[channelIndex].TargetCellIdentificationParameters)
                {
                    var paramsParsed = new TargetCellParametersParsed_t(tcIdParams);
                    // The integer value of FieldName indexes both UIConstants.OPTION_NAMES and
                    // UNIT_NAMES, so both arrays must follow that enum's order.
                    var curName = UIConstants.OPTION_NAMES[(int)paramsParsed.FieldName];
                    var curUnit = UIConstants.UNIT_NAMES[(int)paramsParsed.FieldName];
                    // The row label joins the upper-cased channel and field names with a colon,
                    // and the bound type is appended after it.
                    var combinedName = curChannelName.ToUpper() + ": " + curName.ToUpper();

                    // skip if not enabled or both min max are disabled
                    if (!paramsParsed.IsEnabled || (!paramsParsed.IsMinEnabled && !paramsParsed.IsMaxEnabled))
                        continue;

                    // Set row based on enabled states
                    if (!paramsParsed.IsMinEnabled)
                    {
                        // Only the max bound is active, so the row is an upper-bound row. A
                        // MaxValue of 12.5 formats as "12.50 " followed by the unit.
                        targetCellIdParameters.data.Add(new KeyValuePair<string, string>(combinedName + " " + GlobalizationResources.UpperBound, string.Format("{0:F2} " + curUnit, paramsParsed.MaxValue)));
                    }
                    else if (!paramsParsed.IsMaxEnabled)
                    {
                        // Only the min bound is active, so the row is a lower-bound row showing
                        // MinValue to two decimals.
                        targetCellIdParameters.data.Add(new KeyValuePair<string, string>(combinedName + " " + GlobalizationResources.LowerBound, string.Format("{0:F2} " + curUnit, paramsParsed.MinValue)));
                    }
                    else
                    {
                        // Both bounds are active, so the row is a range row. Min 2 and max 10 give
                        // "2.00", the localized word for "to", then "10.00" and the unit.
                        targetCellIdParameters.data.Add(new KeyValuePair<string, string>(combinedName + " " + GlobalizationResources.Range, string.Format("{0:F2} {2} {1:F2} " + curUnit, paramsParsed.MinValue, paramsParsed.MaxValue, GlobalizationResources.to)));
                    }
                }
            }

            // generalData keeps insertion order: general, then cell identification, then
            // target-cell identification.
            RenderReportInternal(summary, generalData.ToArray(), reportSettings, cancelToken);
        }

        /// <summary>
        /// Draws the whole document in a fixed order, then writes it out. The file is written only
        /// if the run was not cancelled and the platform service created the output file.
        /// </summary>
        private static void RenderReportInternal(TitledData_t summary, TitledData_t[] generalData, ReportSettings_t reportSettings, CancellationToken cancelToken)
        {
            // With no output location nothing is rendered, and not even the starting progress
            // event is sent.
            if (String.IsNullOrEmpty(reportSettings.ReportOutputLocation))
                return;

            double renderY;

            var pdf = new RenderState_t();

            // Do this regardless of success of PDF creation
            MainModel_t.ThrowUpdateReportProgress(null, 0, 0);

            pdf.template = reportSettings;
            // The shared defaults object is attached, not copied; rendering only reads it.
            pdf.opt = RenderOptionsDefault;
            pdf.doc = new PdfDocument();
            pdf.doc.Info.Title = pdf.template.ReportTitle;
            pdf.logoDataUser = null;
            // The embedded footer-logo name depends on the platform: UWP uses one resource path
            // and every other platform uses the other.
            pdf.logoDataPrivinor = LoadImageFromResource((DeviceInfo.Platform == DevicePlatform.UWP) ? "WelviTix.UWP.Resources.Assets.privinor_logo_report.png" : "WelviTix.MacOS.Resources.privinor_logo_report.png");

            // The user logo is read only when a path is set and IncludeLogo is true. Otherwise
            // logoDataUser stays null and the header has no image.
            if (!string.IsNullOrEmpty(pdf.template.ReportLogoPath) && pdf.template.IncludeLogo)
            {
                pdf.logoDataUser = LoadImageFromFile(pdf.template.ReportLogoPath);
            }

            // The first page must exist before any drawing, because creating it supplies the
            // graphics and text formatter used below.
            RenderNewPage(pdf);

            // Render report title
            var tableBounds = new XRect(pdf.opt.pageMargin, pdf.opt.pageMargin + pdf.opt.pageHeader, pdf.page.Width, pdf.opt.textHeightTitle);
            // The title is drawn at y = pageMargin + pageHeader, which is 60 with the defaults.
            pdf.textFormatter.DrawString(pdf.template.ReportTitle, TitleFontStyle, XBrushes.Black, tableBounds, StringAlignmentStyle);

            // renderY now points just below the 30-point title band, at 90 on the first page.
            renderY = tableBounds.Y + tableBounds.Height;
            
            // Render High Level Detection summary data
            renderY = RenderTableGeneralData(pdf, summary, renderY); // uses custom render function
            renderY += pdf.opt.tableMargin;

            // Render individual cell data
            renderY = RenderSmartNewPage(pdf, renderY, pdf.opt.textHeightTitle);
            // The page check just above reserves only a title's height. The cell table does its
            // own page breaks for its header and for each row.
            renderY = RenderTableCellDataWithThumbnail(pdf, renderY, reportSettings.AnalysisChannel, cancelToken);
            renderY += pdf.opt.tableMargin;

            // Render general data tables
            foreach (var section in generalData)
            {
                // Cancellation is checked between tables, so a table already started is finished
                // first.
                if (cancelToken.IsCancellationRequested)
                    break;

                // Reserves only the 16.5-point title band here. RenderTableGeneralData checks
                // again before its rows.
                renderY = RenderSmartNewPage(pdf, renderY, pdf.opt.textHeightTitle * pdf.opt.textOffsetTitle.Y);
                renderY = RenderTableGeneralData(pdf, section, renderY); // uses custom render function
                renderY += pdf.opt.tableMargin;
            }

            // Disposes the last page's graphics; RenderNewPage disposed the graphics of earlier
            // pages. This also runs on the cancelled path.
            pdf.graphics?.Dispose();

            if (cancelToken.IsCancellationRequested)
            {
                // A cancelled run logs and returns without creating or writing the output file.
                // Progress stays at its last reported value.
                Logger.AddLog("PDF creation canceled.");
                return;
            }

            // Update progress 
            MainModel_t.ThrowUpdateReportProgress(null, 99, ResultsManagerModel.results.CellIdentificationResults.Cells.Length);

            // When the platform service reports that it could not create the file, the method
            // returns with progress at 99 and nothing written.
            var isFileCreated = App.PlatformInterface.CreateFile(reportSettings.ReportOutputLocation);

            if (!isFileCreated)
            {
                return;
            }
            
            // Save Document
            using (var fs = App.PlatformInterface.OpenFile(reportSettings.ReportOutputLocation, true))
            {
                // The whole document is written into the stream from the platform service. The
                // using block closes the stream before the final progress event.
                pdf.doc.Save(fs);
            }

            // update to 100
            MainModel_t.ThrowUpdateReportProgress(null, 100, ResultsManagerModel.results.CellIdentificationResults.Cells.Length);
        }

        /// <summary>
        /// Returns renderY unchanged when a block of nextHeight fits above the footer line;
        /// otherwise it adds a page and returns the top of the new body. On A4 that line is 842 −
        /// 60 = 782. For example, renderY 760 plus a 30-point block gives 790, so a new page starts
        /// and 60 is returned. A block taller than 722 points is still placed at 60.
        /// </summary>
        private static double RenderSmartNewPage(RenderState_t pdf, double renderY, double nextHeight)
        {
            if (renderY + nextHeight >= pdf.page.Height - (pdf.opt.pageMargin + pdf.opt.pageFooter))
            {
                RenderNewPage(pdf);
                return pdf.opt.pageMargin + pdf.opt.pageHeader; 
            }
            return renderY;
        }

        /// <summary>
        /// Order matters here. The previous page's graphics is disposed before a new XGraphics is
        /// bound to the new page, the text formatter is rebuilt on that graphics, and pageNum is
        /// raised before the footer prints it. Every page therefore gets its own header and footer.
        /// </summary>
        private static void RenderNewPage(RenderState_t pdf)
        {
            pdf.page = pdf.doc.AddPage();

            pdf.graphics?.Dispose();
            pdf.graphics = XGraphics.FromPdfPage(pdf.page);

            pdf.textFormatter = new XTextFormatter(pdf.graphics);

            pdf.pageNum++;

            // The A4 size is set before the header and footer read Width and Height for their
            // positions.
            pdf.page.Size = PageSize.A4;

            RenderPageHeader(pdf);
            RenderPageFooter(pdf);
        }

        /// <summary>
        /// Draws the company name on the left, the website or address in a second box, and the
        /// optional user logo right-aligned at the top margin. logoWidthFraction is half the page
        /// width minus one margin, which is 267.5 on A4.
        /// </summary>
        private static void RenderPageHeader(RenderState_t pdf)
        {
            var logoWidthFraction = pdf.page.Width / 2 - pdf.opt.pageMargin;

            // Include left-middle text - always - Company Name
            var tableBounds = new XRect(pdf.opt.pageMargin, pdf.opt.pageMargin, logoWidthFraction, pdf.opt.pageHeader);
            pdf.textFormatter.DrawString(pdf.template.CompanyName, HeaderFooterFontStyle, XBrushes.Gray, tableBounds, StringAlignmentStyle);

            // Include middle text - always - Company Website (or Address)
            tableBounds = new XRect(logoWidthFraction, pdf.opt.pageMargin, logoWidthFraction, pdf.opt.pageHeader);
            pdf.textFormatter.DrawString(pdf.template.WebsiteOrAddress, HeaderFooterFontStyle, XBrushes.Gray, tableBounds, StringAlignmentStyle);
           
            // Include right-middle image - optional
            if (pdf.logoDataUser != null)
            {
                // The logo bytes are decoded again on every page; the factory lambda hands XImage
                // a fresh MemoryStream each time.
                XImage tempImage = XImage.FromStream(() => new MemoryStream(pdf.logoDataUser));

                // The logo is fitted into half the header height and into logoWidthFraction, and
                // is never enlarged. A 200 × 100 pixel logo gives scales of 30/(2 × 100) = 0.15
                // and 267.5/200 = 1.34, so 0.15 is used. It is drawn 30 × 15, from x = 535 to 565.
                var scalingHeight = pdf.opt.pageHeader / (2 * tempImage.PixelHeight);
                var scalingWidth = logoWidthFraction / tempImage.PixelWidth;
                var scaling = Math.Min(Math.Min(scalingWidth, scalingHeight), 1);
                tableBounds = new XRect(pdf.page.Width - pdf.opt.pageMargin - (tempImage.PixelWidth * scaling), pdf.opt.pageMargin, tempImage.PixelWidth * scaling, tempImage.PixelHeight * scaling);
                pdf.graphics.DrawImage(tempImage, tableBounds);
            }
        }

        /// <summary>
        /// Draws the date, the optional page number and the footer logo in a band whose top edge is
        /// baseline.
        /// </summary>
        private static void RenderPageFooter(RenderState_t pdf)
        {
            var logoWidthFraction = pdf.page.Width / 2 - pdf.opt.pageMargin;
            // On A4, baseline is 842 − 30 − 30 = 782, the same line RenderSmartNewPage uses as the
            // body limit.
            var baseline = pdf.page.Height - pdf.opt.pageMargin - pdf.opt.pageFooter;

            // Include left-middle text - always - Date
            var tableBounds = new XRect(pdf.opt.pageMargin, baseline, logoWidthFraction, pdf.opt.pageFooter);
            // The local clock is read each time a page is added. The format gives month, day and
            // two-digit year, and in a .NET custom format each '/' is replaced by the current
            // culture's date separator.
            pdf.textFormatter.DrawString(DateTime.Now.ToString("MM/dd/yy"), HeaderFooterFontStyle, XBrushes.Gray, tableBounds, StringAlignmentStyle);

            // Include middle text - optional - Page #
            if (pdf.template.IncludePageNumber)
            {
                tableBounds = new XRect(logoWidthFraction, baseline, logoWidthFraction, pdf.opt.pageFooter);
                // pageNum was already incremented for this page, so the number shown is 1-based.
                pdf.textFormatter.DrawString(GlobalizationResources.Page + ": " + pdf.pageNum, HeaderFooterFontStyle, XBrushes.Gray, tableBounds, StringAlignmentStyle);
            }

            // Include right-middle image - optional
            if (pdf.logoDataPrivinor != null)
            {
                XImage tempImage = XImage.FromStream(() => new MemoryStream(pdf.logoDataPrivinor));

                // Same fit rule as the header logo, using pageFooter: the image is at most half
                // the footer height and never enlarged.
                var scalingHeight = pdf.opt.pageFooter / (2 * tempImage.PixelHeight);
                var scalingWidth = logoWidthFraction / tempImage.PixelWidth;
                var scaling = Math.Min(Math.Min(scalingWidth, scalingHeight), 1);
                tableBounds = new XRect(pdf.page.Width - pdf.opt.pageMargin - (tempImage.PixelWidth * scaling), baseline, tempImage.PixelWidth * scaling, tempImage.PixelHeight * scaling);
                pdf.graphics.DrawImage(tempImage, tableBounds);
            }
        }

        /// <summary>
        /// Reads the whole file into one array sized from stream.Length, so the platform stream
        /// must report its length. An empty file yields an empty array.
        /// </summary>
        private static byte[] LoadImageFromFile(string name)
        {
            // Load into array
            var imageData = new byte[0] { };
            using (var stream = App.PlatformInterface.OpenFile(name, false))
            {
                imageData = new byte[stream.Length];
                stream.Read(imageData, 0, (int)stream.Length);
            }
            return imageData;
        }

        /// <summary>
        /// Looks up an embedded resource by its full manifest name in the entry assembly, so the
        /// platform logo names above must be embedded there.
        /// </summary>
        private static byte[] LoadImageFromResource(string name)
        {
            // Load information
            var assembly = Assembly.GetEntryAssembly();

            // Load into array
            var imageData = new byte[0] { };
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                imageData = new byte[stream.Length];
                stream.Read(imageData, 0, (int)stream.Length);
            }
            return imageData;
        }

        /// <summary>
        /// Draws one cell's row. The left part of the page, from pageMargin, holds an
        /// ID-and-comments column and a metrics column; regionBounds, the right half, holds the
        /// thumbnail grid with one image per channel plus a composite. The return value is always
        /// regionBounds.Y + Height, whatever amount of text was drawn.
        /// </summary>
        private static double RenderRowCellDataWithThumbnail(RenderState_t pdf, CellResults_t cellData, int selectedChan, XRect regionBounds)
        {
            // The first dimension of primaryMetrics is taken as the channel count for the
            // thumbnails.
            var totalChannels = ResultsManagerModel.results.PrimaryResults.primaryMetrics.GetLength(0);
            var thumbnailRegion = regionBounds.Width / pdf.opt.thumbnailCount;
            var thumbnailSize = thumbnailRegion - pdf.opt.textHeightThumbnail - pdf.opt.thumbnailMargin; // constrain to square
            // On A4, regionBounds.Width is 267.5, so each thumbnail cell is 89.17 wide. The image
            // is 89.17 − 15 − 4 = 70.17 square, centred with 9.5 points on each side and 2 points
            // below its label.
            var thumbnailOffset = new XPoint((thumbnailRegion - thumbnailSize) / 2, pdf.opt.thumbnailMargin / 2);

            // The divider between the comments and metrics columns, at 30 + 267.5 × 0.5 = 163.75
            // on A4.
            var curXBoundary = pdf.opt.pageMargin + regionBounds.Width * (pdf.opt.thirdCellRelativeSize);

            // Row Border
            pdf.graphics.DrawLine(BorderPenStyle, regionBounds.X, regionBounds.Y, regionBounds.X, regionBounds.Y + regionBounds.Height);

            // Part A) break
            pdf.graphics.DrawLine(BorderPenStyle, curXBoundary, regionBounds.Y, curXBoundary, regionBounds.Y + regionBounds.Height);

            // Right
            curXBoundary = pdf.page.Width - pdf.opt.pageMargin;
            // The top and bottom lines run from the left margin to the right margin, spanning both
            // halves of the row.
            pdf.graphics.DrawLine(BorderPenStyle, pdf.opt.pageMargin, regionBounds.Y, curXBoundary, regionBounds.Y);
            pdf.graphics.DrawLine(BorderPenStyle, pdf.opt.pageMargin, regionBounds.Y + regionBounds.Height, curXBoundary, regionBounds.Y + regionBounds.Height);

            // Part B)
            for (var i = 1; i < pdf.opt.thumbnailCount; i++)
            {
                // Vertical lines between thumbnail columns, at 297.5 + 89.17 × i on A4.
                curXBoundary = regionBounds.X + thumbnailRegion * i;
                pdf.graphics.DrawLine(BorderPenStyle, curXBoundary, regionBounds.Y, curXBoundary, regionBounds.Y + regionBounds.Height);
            }

            // Part A contents
            // Draw comments box
            var textXOffset = pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.X;
            var textYOffset = pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.Y;
            // From here curXBoundary holds a width (133.75), not an x position. The comments box
            // starts at 45 and is 133.75 − 30 = 103.75 wide.
            curXBoundary = regionBounds.Width * pdf.opt.thirdCellRelativeSize;
            var curRegion = new XRect(pdf.opt.pageMargin + textXOffset, regionBounds.Y + textYOffset, curXBoundary - 2 * textXOffset, regionBounds.Height - 2 * textYOffset);
            // The ID and the comments share the first column, with the comments on the line after
            // the ID.
            pdf.textFormatter.DrawString(GlobalizationResources.ID + " #" + cellData.Index + "\n" + cellData.Comments, ParagraphFontStyle, XBrushes.Black, curRegion, StringAlignmentStyle);
            
            var curText = new StringBuilder();
            curText.Append(GlobalizationResources.Position + ": ");
            curText.Append(string.Format("({0:F1}, {1:F1})", cellData.X, cellData.Y)).Append(' ');
            // The position unit is taken from the Center entry of UNIT_NAMES, and two line breaks
            // separate the position from the metrics.
            curText.Append(UIConstants.UNIT_NAMES[(int)(UIConstants.Result.Center)]).Append('\n').Append('\n');
            // Each metric is read by reflection. MEMBER_NAMES gives a property name on
            // CellResults_t whose value must be a double[] indexed by channel, and OPTION_NAMES
            // and UNIT_NAMES share the same index i.
            for (var i = 0; i < UIConstants.MEMBER_NAMES.Length; i++)
            {
                var curMetric = (double[])cellData.GetType().GetProperty(UIConstants.MEMBER_NAMES[i]).GetValue(cellData, null);
                curText.Append(UIConstants.OPTION_NAMES[i]).Append(": ");

                // first five are only for one channel
                if (i != (int)(UIConstants.Result.Intensity))
                {
                    // Every metric except intensity shows only the selected channel's value, to
                    // two decimals.
                    curText.Append(string.Format("{0:F2}", curMetric[selectedChan])).Append(' ');
                    // Area gets no unit appended; every other single-channel metric is followed by
                    // its unit.
                    if (i != (int)(UIConstants.Result.Area))
                    {
                        curText.Append(UIConstants.UNIT_NAMES[i]);
                    }
                }
                else
                {
                    // Intensity lists every channel's value to one decimal, each with its name
                    // from GetChannelInfo, separated by commas, for example "120.5 [A], 88.0 [B]".
                    for (var j = 0; j < curMetric.Length; j++)
                    {
                        ResultsManagerModel.results.PrimaryResults.GetChannelInfo((ushort)j, out string name, out string _);
                        curText.Append(string.Format("{0:F1} [{1}]", curMetric[j], name));
                        if (j != curMetric.Length - 1)
                            curText.Append(", ");
                    }
                }
                // A blank line separates consecutive metrics.
                curText.Append('\n').Append('\n');
            }

            // clear update text
            curRegion = new XRect(pdf.opt.pageMargin + curXBoundary + textXOffset, regionBounds.Y + textYOffset, regionBounds.Width - curXBoundary - 2 * textXOffset, regionBounds.Height - 2 * textYOffset);
            // The metrics column starts at 30 + 133.75 + 15 = 178.75 and is 103.75 wide. The text
            // is laid out inside the fixed row height passed in by the caller.
            pdf.textFormatter.DrawString(curText.ToString(), ParagraphFontStyle, XBrushes.Black, curRegion, StringAlignmentStyle);

            // Part B Contents - one thumbnail per channel
            var thumbnailIdx = 0;
            var thumbnailIdy = 0;

            // Thumbnail labels use the same fractions applied to the 15-point label height: 7.5
            // points left and 3.75 top.
            textXOffset = pdf.opt.textHeightThumbnail * pdf.opt.textOffsetHeader.X;
            textYOffset = pdf.opt.textHeightThumbnail * pdf.opt.textOffsetHeader.Y;

            // Runs totalChannels + 1 times. The last pass fetches the composite image, using the
            // last channel index with the composite flag set.
            for (ushort chanIndex = 0; chanIndex <= totalChannels; chanIndex++ ) // use n+1 to include composite
            {
                // Equivalent of Channel[N] + Composite keys
                // Handle overlaps
                byte[] imageDataTemp;
                if (chanIndex < totalChannels)
                {
                    // Per-channel image: the flag is false and the channel name comes from
                    // GetChannelInfo.
                    imageDataTemp = ResultsManagerModel.results.PrimaryResults.GetThumbnailComposite(chanIndex, cellData.Index, 0, false);
                    ResultsManagerModel.results.PrimaryResults.GetChannelInfo(chanIndex, out string channelName, out string _);

                    // draw text
                    curRegion = new XRect(regionBounds.X + textXOffset + (thumbnailRegion * thumbnailIdx), regionBounds.Y + textYOffset + (thumbnailRegion * thumbnailIdy), thumbnailRegion - 2 * textXOffset, pdf.opt.textHeightThumbnail - 2 * textYOffset);
                    pdf.textFormatter.DrawString(channelName, ParagraphFontStyle, XBrushes.Black, curRegion, StringAlignmentStyle);
                }
                else
                {
                    // Composite pass: chanIndex equals totalChannels here, so the last real
                    // channel index is passed with the flag set to true.
                    imageDataTemp = ResultsManagerModel.results.PrimaryResults.GetThumbnailComposite((ushort)(chanIndex - 1), cellData.Index, 0, true);
                    // draw text
                    curRegion = new XRect(regionBounds.X + textXOffset + (thumbnailRegion * thumbnailIdx), regionBounds.Y + textYOffset + (thumbnailRegion * thumbnailIdy), thumbnailRegion - 2 * textXOffset, pdf.opt.textHeightThumbnail - 2 * textYOffset);
                    pdf.textFormatter.DrawString(GlobalizationResources.Composite, ParagraphFontStyle, XBrushes.Black, curRegion, StringAlignmentStyle);
                }

                // Draw thumbnail
                curRegion = new XRect(regionBounds.X + thumbnailOffset.X + (thumbnailRegion * thumbnailIdx), regionBounds.Y + thumbnailOffset.Y + (thumbnailRegion * thumbnailIdy) + pdf.opt.textHeightThumbnail, thumbnailSize, thumbnailSize);
                // Each image sits below its label, offset by the label height plus 2 points,
                // inside the current grid cell.
                pdf.graphics.DrawImage(XImage.FromStream(() => new MemoryStream(imageDataTemp)), curRegion);

                // Set next index, wrapping to next line if necessary
                thumbnailIdx++;
                // After thumbnailCount images the column resets, the row advances, and a line is
                // drawn at the top of the next row. With four channels (five images) this happens
                // once, at y + 89.17. With two channels (three images) it also happens, leaving an
                // empty lower row under the line.
                if (thumbnailIdx >= pdf.opt.thumbnailCount)
                {
                    thumbnailIdx = 0;
                    thumbnailIdy++;

                    curXBoundary = regionBounds.Y + thumbnailRegion * thumbnailIdy;
                    pdf.graphics.DrawLine(BorderPenStyle, regionBounds.X, curXBoundary, regionBounds.X + regionBounds.Width, curXBoundary);
                }
            }
            
            // The bottom edge comes from the caller's fixed height, so every cell row advances by
            // the same amount.
            return regionBounds.Y + regionBounds.Height;
        }

        /// <summary>
        /// Draws the cell table's header row: its borders, the two left-column labels and the
        /// thumbnail label. It returns the row's bottom edge so that the first cell row starts
        /// below it.
        /// </summary>
        private static double RenderHeaderCellDataWithThumbnail(RenderState_t pdf, XRect regionBounds)
        {
            var curXBoundary = pdf.opt.pageMargin + regionBounds.Width * (pdf.opt.thirdCellRelativeSize);

            // Part A) break
            pdf.graphics.DrawLine(BorderPenStyle, regionBounds.X, regionBounds.Y, regionBounds.X, regionBounds.Y + regionBounds.Height);
            pdf.graphics.DrawLine(BorderPenStyle, curXBoundary, regionBounds.Y, curXBoundary, regionBounds.Y + regionBounds.Height);

            // Right
            curXBoundary = pdf.page.Width - pdf.opt.pageMargin;
            pdf.graphics.DrawLine(BorderPenStyle, pdf.opt.pageMargin, regionBounds.Y, curXBoundary, regionBounds.Y);
            pdf.graphics.DrawLine(BorderPenStyle, pdf.opt.pageMargin, regionBounds.Y + regionBounds.Height, curXBoundary, regionBounds.Y + regionBounds.Height);

            // Part A making up the left-most element - contents are default
            var xOffset = pdf.opt.pageMargin + (pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.X);
            var yOffset = regionBounds.Y + (pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.Y);
            // The first label starts 15 points in from the margin, and its box is the left region
            // width minus the metrics share.
            var curRegion = new XRect(xOffset, yOffset, regionBounds.Width - regionBounds.Width * pdf.opt.thirdCellRelativeSize, regionBounds.Height);
            pdf.textFormatter.DrawString(GlobalizationResources.RareCellNumComments, ParagraphFontStyle, XBrushes.Black, curRegion, StringAlignmentStyle);

            // Part A making up the right-most element - offset by default value - contents are default
            xOffset = pdf.opt.pageMargin + (regionBounds.Width * pdf.opt.thirdCellRelativeSize) + (pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.X);
            yOffset = regionBounds.Y + (pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.Y);
            // The second label starts at the metrics column, 30 + 133.75 + 15 = 178.75 on A4.
            curRegion = new XRect(xOffset, yOffset, regionBounds.Width * pdf.opt.thirdCellRelativeSize, regionBounds.Height);
            pdf.textFormatter.DrawString(GlobalizationResources.RareCellInfo, ParagraphFontStyle, XBrushes.Black, curRegion, StringAlignmentStyle);

            // Part B
            xOffset = regionBounds.X + (pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.X);
            yOffset = regionBounds.Y + (pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.Y);
            curRegion = new XRect(xOffset, yOffset, regionBounds.Width, regionBounds.Height);
            // The thumbnail label is inset 15 points from the page centre.
            pdf.textFormatter.DrawString(GlobalizationResources.ChannelIntensityThumbnails, ParagraphFontStyle, XBrushes.Black, curRegion, StringAlignmentStyle);

            return regionBounds.Y + regionBounds.Height; 
        }

        /// <summary>
        /// Draws the section title and the header row, then one row per active, confirmed cell,
        /// breaking pages as needed and redrawing the header at the top of each new page. Every row
        /// gets the same estimated height, unitHeight. The final renderY is returned.
        /// </summary>
        private static double RenderTableCellDataWithThumbnail(RenderState_t pdf, double renderY, int selectedChan, CancellationToken cancelToken)
        {
            // Get data.
            var cells = ResultsManagerModel.results.CellIdentificationResults.Cells;
            var totalChannels = ResultsManagerModel.results.PrimaryResults.primaryMetrics.GetLength(0);
            XRect tableBounds;

            // Title for Cell Section
            tableBounds = new XRect(pdf.opt.pageMargin, renderY, pdf.page.Width, pdf.opt.textHeightTitle * pdf.opt.textOffsetTitle.Y);
            pdf.textFormatter.DrawString(GlobalizationResources.ConfirmedTargetCellDetails, TitleFontStyle, XBrushes.Black, tableBounds, StringAlignmentStyle);
            // Advances past the 16.5-point title band.
            renderY += tableBounds.Height;
            
            renderY = RenderSmartNewPage(pdf, renderY, pdf.opt.textHeightHeader);
            tableBounds = new XRect(pdf.page.Width / 2, renderY, pdf.page.Width / 2 - pdf.opt.pageMargin, pdf.opt.textHeightHeader);
            // The header row is 30 points tall, so the first cell row starts 30 points lower.
            renderY = RenderHeaderCellDataWithThumbnail(pdf, tableBounds); // Wrap always to account for possible new page insertions
                
            
            // note: this only calculates the rendered TB height based on thumbnail height (not accounting for all info text height)
            var unitHeight = pdf.page.Width / 2 - pdf.opt.pageMargin;
            unitHeight /= pdf.opt.thumbnailCount;
            if (totalChannels - 1 >= pdf.opt.thumbnailCount)
            {
                // Integer division counts thumbnail rows for the channels plus the composite. With
                // a 595-point page, (595/2 − 30)/3 ≈ 89.2 per row; 4 channels give (4/3)+1 = 2
                // rows, about 178.3 points, and 6 channels give 3.
                unitHeight *= (totalChannels / pdf.opt.thumbnailCount) + 1;
            }
            else
            {
                // With fewer channels the row always gets two rows' height, 178.3 on A4, even when
                // a single row of images would be enough.
                unitHeight *= 2;
            }

            for (var cellIndex = 0; cellIndex < cells.Length; cellIndex++)
            {
                if (cancelToken.IsCancellationRequested)
                    break;
                // Inactive or unconfirmed cells are skipped entirely and get no row.
                if (!cells[cellIndex].Active || !cells[cellIndex].IsConfirmed)
                    continue;

                // Render line, render new page if needed
                // Re-render table header if new page was inserted
                var curPage = pdf.page;
                renderY = RenderSmartNewPage(pdf, renderY, unitHeight); // move to next page if heuristic hinting required height is exceeded
                // A changed page reference means RenderSmartNewPage added a page. The header is
                // redrawn there at y = 60, and rows continue below it from 90.
                if (curPage != pdf.page)
                {
                    tableBounds = new XRect(pdf.page.Width / 2, renderY, pdf.page.Width / 2 - pdf.opt.pageMargin, pdf.opt.textHeightHeader);
                    renderY = RenderHeaderCellDataWithThumbnail(pdf, tableBounds); // Wrap always to account for possible new page insertions
                }
                    

                // Render the cell identification data for the selected channel
                // Render cell image (single)
                tableBounds = new XRect(pdf.page.Width / 2, renderY, pdf.page.Width / 2 - pdf.opt.pageMargin, unitHeight);
                // Rows fill the right half of the page; the metrics text columns sit to the left
                // of regionBounds.
                renderY = RenderRowCellDataWithThumbnail(pdf, cells[cellIndex], selectedChan, tableBounds);

                // Progress is sent only when an active, confirmed cell sits at an index divisible
                // by 100, because skipped cells continue before this check. With 1000 cells, index
                // 200 reports 99 × 200 / 1000 = 19.8.
                if (cellIndex % CELL_UPDATE_FREQ == 0)
                {
                    MainModel_t.ThrowUpdateReportProgress(null, (double)99 * cellIndex / cells.Length, cellIndex);
                }
            }
            // The returned position is below the last drawn row, or below the header when no cell
            // qualified.
            return renderY;
        }

        /// <summary>
        /// Draws a title and then two-column rows, with the label left of the page centre and the
        /// value right of it. A row that would cross the footer line moves to a new page.
        /// </summary>
        private static double RenderTableGeneralData(RenderState_t pdf, TitledData_t tableData, double renderY)
        {
            // Render Table Title
            var tableBounds = new XRect(pdf.opt.pageMargin, renderY, pdf.page.Width, pdf.opt.textHeightTitle * pdf.opt.textOffsetTitle.Y);
            pdf.textFormatter.DrawString(tableData.title, TitleFontStyle, XBrushes.Black, tableBounds, StringAlignmentStyle);
            // Advances past the 16.5-point title band.
            renderY += tableBounds.Height;

            // Render remaining rows - Main body must be rendered as-is. No table type delegation is permitted
            renderY = RenderSmartNewPage(pdf, renderY, pdf.opt.textHeightTitle);
            foreach (var kv in tableData.data)
            {
                var wrappingFactor = kv.Value.Length / PDF_LONGLINE_COUNT + 1; // the +1 accounts for the carriage return required in the report string
                // Each row is estimated at one 30-point line per 100 characters. A 250-character
                // value gives 250/100 + 1 = 3 lines (90 points), and an empty value gives one
                // line. Newlines inside the value do not add to this count.
                var rowHeight = wrappingFactor * pdf.opt.textHeightHeader;

                // Check if page needs to be new-ed
                renderY = RenderSmartNewPage(pdf, renderY, rowHeight); 

                // The centre divider is drawn only for a non-blank value, so sub-heading rows span
                // the full width.
                if (!string.IsNullOrWhiteSpace(kv.Value))
                    pdf.graphics.DrawLine(BorderPenStyle, pdf.page.Width / 2, renderY, pdf.page.Width / 2, renderY + rowHeight);
                // Horizontal border
                pdf.graphics.DrawLine(BorderPenStyle, pdf.opt.pageMargin, renderY, pdf.page.Width - pdf.opt.pageMargin, renderY);
                // The top and bottom borders of the row run from margin to margin.
                pdf.graphics.DrawLine(BorderPenStyle, pdf.opt.pageMargin, renderY + rowHeight, pdf.page.Width - pdf.opt.pageMargin, renderY + rowHeight);

                // Measurements based on constants defined at the top
                var xLeftOffset = pdf.opt.pageMargin + (pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.X);
                // Text is inset 15 points from the left edge of each column and 7.5 points from
                // the top of the row.
                var yLeftOffset = renderY + (pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.Y);

                // Left column - text
                tableBounds = new XRect(xLeftOffset, yLeftOffset, pdf.page.Width / 2 - pdf.opt.pageMargin, rowHeight);
                // The label column is page width / 2 − margin wide, 267.5 on A4.
                pdf.textFormatter.DrawString(kv.Key, ParagraphFontStyle, XBrushes.Black, tableBounds, StringAlignmentStyle);

                // Right column - text
                xLeftOffset = pdf.page.Width / 2 + (pdf.opt.textHeightHeader * pdf.opt.textOffsetHeader.X);
                tableBounds = new XRect(xLeftOffset, yLeftOffset, pdf.page.Width / 2 - pdf.opt.pageMargin, rowHeight);
                // The value column starts 15 points right of the page centre and uses the same
                // width and row height as the label column.
                pdf.textFormatter.DrawString(kv.Value, ParagraphFontStyle, XBrushes.Black, tableBounds, StringAlignmentStyle);

                // nextRow = "measured dimensions of the current row"
                renderY += rowHeight;
            }
            // Returns the bottom of the last row. A table with no rows returns a position just
            // below its title, after any page break.
            return renderY; 
        }
    }
}
