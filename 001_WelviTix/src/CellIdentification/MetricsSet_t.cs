/*
 * Holds per-cell measurements, 8-bit thumbnails and 8-bit masks for one imaging experiment in
 * three same-shaped 2D arrays indexed [channel row, cell column], so column j in every array and
 * row refers to the same object. A set is built in one of four ways: by segmenting a
 * primary-channel image and then filling other channel rows with AddSecondary; by concatenating
 * per-tile sets; by reading back a results zip; or by parsing a tab-separated comparison export.
 * Output goes out as CSV text through ToString, as a zip of JSON, CSV and PNG thumbnail sheets
 * through WriteZipFile, and as color composites through GetThumbnailComposite. Thumbnail sheets
 * hold 100 cells each, with every channel's thumbnail and mask side by side, and the zip reader
 * slices them back using the same layout. CompareMetrics pairs detected cells with objects from a
 * parsed comparison file by centroid distance or box overlap, and appends CSV reports to the log
 * directory.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

using Xamarin.Essentials;
using OpenCvSharp;

using WelviTix.Models;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;

namespace WelviTix.CellIdentification
{
    /// <summary>
    /// Row index is the position of a channel in the channel list the set was built with (or marker
    /// order when read from a file); column index is the cell.
    /// </summary>
    public class MetricsSet_t
    {
        //Constants
        public const string THUMBNAIL_EXT = ".png";
        /// <summary>
        /// Extensions classify zip entries on read: any entry ending in METRICS_EXT is the cell
        /// CSV, METADATA_EXT entries are the JSON files, and every other entry is treated as a
        /// thumbnail sheet.
        /// </summary>
        private const string METRICS_EXT  = ".csv";
        private const string METADATA_EXT = ".json";

        /// <summary>
        /// Pixels added to the maximum cell size in pixels to get the square thumbnail edge; e.g.
        /// SizeMicronsMax 20 at 0.5 micron per pixel gives 40 + 10 = 50 pixels.
        /// </summary>
        public const double THUMBNAIL_BORDER = 10.0;
        /// <summary>
        /// Histogram over channel 0 of the single-channel input image.
        /// </summary>
        private readonly int[]      histChannels = new int[]    {0};
        // One bin per grey value of [0, 65536), so the bin index is the value for 8-bit and 16-bit images alike.
        private readonly int[]      histSizes    = new int[]    {65536};
        /// <summary>
        /// Upper bound 65536 is exclusive, so the value 65535 still falls into the last bin.
        /// </summary>
        private readonly float[][]  histRanges   = new float[][]{new float[] {0, 65536}};
        /// <summary>
        /// Splitting on either character turns CRLF into an empty entry between lines, which the
        /// parsers remove or skip as blank.
        /// </summary>
        private static readonly char[] NEWLINES = new char[] {'\r', '\n'};
        /// <summary>
        /// Cells per thumbnail sheet; the comparison loop also uses it as its progress-report
        /// interval.
        /// </summary>
        public const int THUMBNAIL_CELL_COUNT = 100;
        public static readonly Scalar ScaleHighlight = new Scalar(0, 0, 255, 255);

        //Properties
        public CalculatedMetrics_t[,]   primaryMetrics;
        /// <summary>
        /// Same shape as primaryMetrics; entries stay null for rows not yet filled and in sets
        /// parsed from a comparison export.
        /// </summary>
        public Mat[,]                   dataCellThumbs;
        /// <summary>
        /// Masks are 0 outside the object and 255 inside, dilated one pixel by MASK_SIMPLE when
        /// built here.
        /// </summary>
        public Mat[,]                   dataCellMasks;
        /// <summary>
        /// In a merged set this is the metadata of the first input set.
        /// </summary>
        public ExperimentMetadata_t     generalMetadata;
        /// <summary>
        /// Flood-fill seed for hole filling; this works because CalculateHoleFilling first blacks
        /// out the image border, so the seed is always background.
        /// </summary>
        private static readonly Point                   ORIGIN      = new Point(0, 0);
        /// <summary>
        /// 3x3 rectangular structuring element: each dilation or erosion grows or shrinks a mask by
        /// one pixel on every side.
        /// </summary>
        private static readonly Size                    MASK_SIMPLE = new Size(3, 3);

        //==============================================================
        //==============================================================
        //Constructors

        //Null object constructor
        public MetricsSet_t()
        {
            // Zero-sized arrays rather than null, so GetLength calls on an empty set return 0
            // instead of throwing.
            primaryMetrics  = new CalculatedMetrics_t[0, 0];
            dataCellThumbs  = new Mat[0, 0];
            dataCellMasks   = new Mat[0, 0];
            generalMetadata = new ExperimentMetadata_t();
        }

        //==============================================================
        //Formatted ToString method as the CSV file
        public override string ToString()
        {
            StringBuilder ret = new StringBuilder();
            ToString(ret);
            return ret.ToString();
        }

        //Formatted ToString method as the CSV file
        public void ToString(StringBuilder ret)
        {
            // First line is the app name and version, followed by a blank line before the column
            // header written by CalculatedMetrics_t.GetHeader.
            ret.Append("Rare Cell Analysis Software,v").Append(AppInfo.Version.ToString()).Append("\r\n").Append("\r\n");

            CalculatedMetrics_t.GetHeader(ret);

            // Output is grouped by cell; within each cell, rows flagged primary are written before
            // all other channel rows.
            for (int j = 0; j < primaryMetrics.GetLength(1); j++)
            {
                // Stays false until this cell's first row has been written, so the flag handed to
                // ToString is true only for that first row of each cell.
                bool first = false;
                for (int i = 0; i < primaryMetrics.GetLength(0); i++)
                {
                    // Null entries are channels with no data for this cell and produce no row.
                    if (primaryMetrics[i, j] == null || !primaryMetrics[i, j].primary) 
                        continue;
                    primaryMetrics[i, j].ToString(ret, first == false);
                    first = true;
                }

                // Second pass over the same cell writes the non-primary channel rows.
                for (int i = 0; i < primaryMetrics.GetLength(0); i++)
                {
                    if (primaryMetrics[i, j] == null || primaryMetrics[i, j].primary) 
                        continue;
                    primaryMetrics[i, j].ToString(ret, first == false);
                    first = true;
                }
            }
        }

        //Sum cell master list from all tils, sort by tile == ID; then channel = [data index]; [primary tile, all secondary data...]
        public MetricsSet_t(List<MetricsSet_t> metricCollection, ushort[] channelList)
        {
            //Initialize out null object IDs
            if (metricCollection.Count == 0)
                throw new LoggingException_t(GlobalizationResources.OpenCvEmptyExperiment, LogCode.ErrOpenCV);

            // Metadata comes from the first tile's set; the emptiness check above has already
            // thrown for an empty list.
            generalMetadata = (metricCollection.Count == 0 ? new ExperimentMetadata_t() : metricCollection[0].generalMetadata);
            int cellCount = 0;
            // Total columns is the sum of each set's cell count, taken from its mask array width.
            foreach (MetricsSet_t set in metricCollection)
            {
                cellCount += set.dataCellMasks.GetLength(1);
            }

            // Rows are sized by channelList; every input set must hold at least that many rows, or
            // indexing it below throws.
            primaryMetrics  = new CalculatedMetrics_t[channelList.Length, cellCount];
            dataCellMasks   = new Mat[channelList.Length, cellCount];
            dataCellThumbs  = new Mat[channelList.Length, cellCount];

            //Composite all objects sorted by by tile, with cell ID sorting then channel sorting
            cellCount = 0;
            // Columns are concatenated in list order: sets with 3 and 2 cells fill columns 0-2 and
            // then 3-4.
            foreach (MetricsSet_t set in metricCollection)
            {
                for (int j = 0; j < set.dataCellMasks.GetLength(1); j++)
                {
                    for (int i = 0; i < channelList.Length; i++)
                    {
                        // Every channel row of every cell must be filled; a gap reports the tile
                        // and the 1-based channel position.
                        if (set.primaryMetrics[i, j] == null)
                            throw new LoggingException_t(GlobalizationResources.ResultsFileMissingChannelStart + set.generalMetadata.tile.ToString() + GlobalizationResources.ResultsFileMissingChannelEnd + (i + 1).ToString(), LogCode.ErrOpenCV);
                        
                        dataCellMasks[i, cellCount]  = set.dataCellMasks[i, j];
                        dataCellThumbs[i, cellCount] = set.dataCellThumbs[i, j];
                        primaryMetrics[i, cellCount] = set.primaryMetrics[i, j];
                        // The id is rewritten to the merged column index, so ids run
                        // 0..cellCount-1 across all tiles.
                        primaryMetrics[i, cellCount].id = cellCount;
                    }
                    cellCount++;
                }
            }
        }

        /// <summary>
        /// Looks up display name and color through the channel number stored in this row's first
        /// cell, used as an index into the template's channel list.
        /// </summary>
        public void GetChannelInfo(ushort chan, out string name, out string color)
        {
            // An out-of-range row or an empty set yields an empty name and a fully transparent
            // color instead of indexing.
            if (chan >= dataCellThumbs.GetLength(0) || dataCellThumbs.GetLength (1) <= 0)
            {
                name  = "";
                color = "#00000000";
            }
            else
            {
                name  = TemplateManagerModel.templateSettings.ChannelInformation[primaryMetrics[chan, 0].channel].ChannelName;
                color = TemplateManagerModel.templateSettings.ChannelInformation[primaryMetrics[chan, 0].channel].ChannelColor;
            }
        }

        /// <summary>
        /// Encodes the composite to PNG bytes; the local tracker releases the intermediate Mats
        /// after encoding, and null is returned when chan or id is out of range.
        /// </summary>
        public byte[] GetThumbnailComposite(ushort chan, uint id, int size, bool composite)
        {
            byte[] ret;
            using (var t = new ResourcesTracker())
            {
                var img = GetThumbnailComposite(chan, id, size, composite, t);
                if (img == null) return null;
                Cv2.ImEncode(MetricsSet_t.THUMBNAIL_EXT, img, out ret);
            }
            return ret;
        }

        /// <summary>
        /// Builds an 8-bit BGR image of one cell; the returned Mat and its resized copy are
        /// registered with the caller's tracker tExp, which owns their lifetime.
        /// </summary>
        public Mat GetThumbnailComposite(ushort chan, uint id, int size, bool composite, ResourcesTracker tExp)
        {
            if (chan >= dataCellThumbs.GetLength(0) || id >= dataCellThumbs.GetLength(1))
                return null;
            
            Size imgSize = dataCellThumbs[chan, id].Size();
            // Composite mode walks every channel row from the last down to row 0, so lower rows
            // are drawn later and end up on top; single mode draws only chan.
            int startChannel  = composite ? dataCellThumbs.GetLength(0) - 1 : chan;
            int showChannel   = composite ? 0                               : chan;

            Mat ret = tExp.T(new Mat(imgSize, MatType.CV_8UC3));
            if (composite)
                Cv2.Merge(new[]{dataCellThumbs[chan, id], dataCellThumbs[chan, id], dataCellThumbs[chan, id]}, ret);
            for (int i = startChannel; i >= showChannel; i--)
            {
                // A per-iteration tracker releases each channel's temporaries before the next
                // channel is drawn.
                using var t = new ResourcesTracker();
                Mat ch = t.T(new Mat(imgSize, MatType.CV_8UC3));
                Mat mask = t.T(new Mat(imgSize, MatType.CV_8UC3));
                
                Cv2.Merge(new[]{dataCellThumbs[i, id], dataCellThumbs[i, id], dataCellThumbs[i, id]}, ch);
                Cv2.Merge(new[]{dataCellMasks[i, id], dataCellMasks[i, id], dataCellMasks[i, id]},   mask);

                //Convert from hex to RGB
                var hexColor = TemplateManagerModel.templateSettings.ChannelInformation[this.primaryMetrics[i, id].channel].ChannelColor;
                // The first character of the color string is dropped and the rest is parsed as
                // hex; a failed parse leaves colVal at 0, which is black.
                var parsedFromHex = uint.TryParse(hexColor.Substring(1), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var colVal);
                // On a little-endian machine the bytes come lowest first, which is OpenCV's BGR
                // order: "#FF2080C0" gives bytes C0, 80, 20, FF, so B=0xC0, G=0x80, R=0x20.
                var bgrColVals = BitConverter.GetBytes(colVal);
                if (!BitConverter.IsLittleEndian)
                {
                    // Reversing on big-endian machines keeps byte 0 as the lowest byte, so the B,
                    // G, R indexing below is the same on both.
                    Array.Reverse(bgrColVals); //Bitmaps are stored little endian
                }
                Scalar colBGR;
                if (composite)
                {
                    colBGR = new Scalar(bgrColVals[0], bgrColVals[1], bgrColVals[2]);
                }
                else
                {
                    // Single-channel view starts from the inverted color, e.g. R 0x20 becomes
                    // 0xDF; the BitwiseNot below restores it inside the object.
                    colBGR = new Scalar(255 - bgrColVals[0], 255 - bgrColVals[1], 255 - bgrColVals[2]); //Invert color scheme
                }
                // Solid image of the chosen color, used to tint the mask.
                Mat colScheme = t.T(new Mat(imgSize, MatType.CV_8UC3, colBGR));
                // Multiplying by 1/255 keeps the color where the mask is 255 and leaves 0 where it
                // is 0; e.g. 255 * 0xC0 / 255 = 0xC0.
                mask = t.T((Mat)mask.Mul(colScheme, 1.0 / 255.0));
                //Invert grayscale for non-composite in order to get white outline for reabing on dark color background
                if (!composite)
                {
                    // After inversion, object pixels carry the channel's own color and background
                    // pixels become 255, so the next multiply tints only the object and leaves the
                    // surroundings grey.
                    Cv2.BitwiseNot(mask, mask);
                }
                // Per-pixel scaling of the grey thumbnail by the mask: grey 200 under a mask value
                // of 128 becomes about 100.
                ch  = t.T((Mat)ch.Mul(mask, 1.0 / 255.0));
                var maskStepTwo = dataCellMasks[i, id];
                if (!composite)
                {
                    // Single-channel view replaces the whole image with the tinted thumbnail.
                    ch.CopyTo(ret);
                }
                else
                {
                    // Composite copies only where this channel's mask is set, so each channel's
                    // color overlays the grey base inside its own object.
                    ch.CopyTo(ret, maskStepTwo);
                }
            }
            // A positive size resizes to a size-by-size square; zero or negative keeps the
            // thumbnail's native size.
            if (size > 0)
            {
                ret = tExp.T(ret.Resize(new Size(size, size)));
            }
            return ret;
        }

        /// <summary>
        /// Runs only when both a comparison file and a vessel name are configured; otherwise it
        /// returns a zero TimeSpan at once.
        /// </summary>
        public TimeSpan CompareMetrics(ushort[] channelList)
        {
            MetricsSet_t[] multiFileData;
            MetricsSet_t dataFile;

            //Skip comparison
            if (string.IsNullOrEmpty(Algorithm_t.Settings.CompareFile) || string.IsNullOrEmpty(Algorithm_t.Settings.CompareName))
                return new TimeSpan(0);

            //Parse the file
            try
            {
                // Parse failures are logged and reported as a zero TimeSpan rather than rethrown.
                multiFileData = ParseFile(Algorithm_t.Settings.CompareFile);
                Logger.AddLog("Comparison data loaded from \"" + new FileInfo(Algorithm_t.Settings.CompareFile).Name + "\".");
            }
            catch (Exception e)
            {
                Logger.AddLog ("Comparison data failed to load from \"" + new FileInfo(Algorithm_t.Settings.CompareFile).Name + "\" : " + e.Message);
                return new TimeSpan (0);
            }

            //Find the file we're looking for
            dataFile = null;
            foreach (MetricsSet_t set in multiFileData)
            {
                // Vessel names from the file are compared case-insensitively, and the first
                // matching block is used.
                if (set.generalMetadata.fileName.ToLowerInvariant() == Algorithm_t.Settings.CompareName.ToLowerInvariant())
                {
                    dataFile = set;
                    break;
                }
            }

            if (dataFile == null)
            {
                Logger.AddLog("No vessel/side name matching \"" + Algorithm_t.Settings.CompareName + "\" found in the BioTek data set.");
                return new TimeSpan(0);
            }

            // Elapsed time covers only the matching and report writing, not the parse above.
            return CompareMetrics(this, dataFile, channelList);
        }

        //(0, 0) == primary; (0, x) = compare against; everything else set to null
        private static TimeSpan CompareMetrics(MetricsSet_t dataNew, MetricsSet_t dataFile, ushort[] channelList)
        {
            // Start time for the TimeSpan returned at the end, which includes the file writes.
            DateTime timeNow = DateTime.Now;

            // Fixed report names in the log directory; each run appends to them rather than
            // overwriting.
            string fileComparison = Path.Combine(Logger.LogDirectory, "BioTek_Comparison_Full.csv");
            string fileSummary    = Path.Combine(Logger.LogDirectory, "BioTek_Comparison_Abbreviated.csv");

            //Setup
            StringBuilder sbComp      = new StringBuilder();
            sbComp.Append("File Comparison:").Append("\r\n").Append("Calculated,");
            dataNew.generalMetadata.ToString(sbComp);
            sbComp.Append("\r\n").Append("BioTek Output,");
            dataFile.generalMetadata.ToString(sbComp);
            sbComp.Append("\r\n").Append("\r\n");
            sbComp.Append("ID (BioTek),ID (Calc),Marker,X (BioTek),Y (BioTek),X (Calc),Y (Calc),Dist,Length (BioTek),");
            sbComp.Append("Width (BioTek),Length (Calc),Width (Calc),Size Ratio,DAPI Mean (BioTek),DAPI Mean (Calc)");
            sbComp.Append("\r\n");
            StringBuilder sbSum       = new StringBuilder();
            // The summary header is written only when the file does not exist yet, so repeated
            // runs add rows under a single header.
            if (!new FileInfo(fileSummary).Exists)
            {
                sbSum.Append("Compare File,Slide,Total (BioTek),Total (Calc),Match,True Pos,False Pos,False Neg");
                sbSum.Append("\r\n");
            }

            // One flag per comparison object, so each can be claimed by at most one new cell;
            // matching is greedy in the order of the new cells.
            int countNew    = dataNew.primaryMetrics.GetLength(1);
            bool[] matches  = new bool[dataFile.primaryMetrics.GetLength(1)];
            // PrimaryChannelIndex is 1-based, so subtracting 1 gives the channel number searched
            // for in channelList; -1 means not present, and then every cell is skipped.
            int indChan     = Array.IndexOf<ushort>(channelList, (ushort)(TemplateManagerModel.templateSettings.CellIdentificationParameters.PrimaryChannelIndex - 1));
            int indChanFile = -1;

            // Finds the comparison row holding channel 1, which ParseFile assigns to DAPI; column
            // 0 always exists because ParseFile emits only blocks with at least one data row.
            if (countNew > 0)
            {
                for (int i  = 0; i < dataFile.primaryMetrics.GetLength(0); i++)
                {
                    if (dataFile.primaryMetrics[i, 0].channel == 1)
                    {
                        indChanFile = i;
                        break;
                    }
                }
            }

            int countFound  = 0;
            double sizeXnew = 0;
            double sizeYnew = 0;
            double sizeXfil = 0;
            double sizeYfil = 0;

            for (int i = 0; i < countNew; i++) //New blob count
            {
                // Reports progress every 100 cells as -100*i/countNew, e.g. i = 200 of 1000 gives
                // -20; reports stop past 99%.
                if (i % THUMBNAIL_CELL_COUNT == 0)
                {
                    if ((double)i / countNew < 0.99)
                        MainModel_t.ThrowUpdateCellIdProgress(null, -100.0 * i / countNew, i);
                }
                // Cells are skipped when either primary row is unknown or when this cell has no
                // primary-channel metrics.
                if (indChanFile < 0 || indChan < 0 || dataNew.primaryMetrics[indChan, i] == null)
                    continue;

                //Find closest match
                double distBest = double.MaxValue;
                int    indBest  = -1;
                // Nearest still-unmatched comparison object wins.
                for (int j = 0; j < matches.Length; j++)
                {
                    if (matches[j])
                        continue; //File object already matched

                    Point2f ptNew   = dataNew. primaryMetrics[indChan, i].centroid;
                    Point2f ptFile  = dataFile.primaryMetrics[indChanFile, j].centroid;
                    Rect2f  rectNew = dataNew. primaryMetrics[indChan, i].bounds;
                    Rect2f  rectFil = dataFile.primaryMetrics[indChanFile, j].bounds;

                    // Only the comparison box's width and height are kept; the box is re-centred
                    // on that object's centroid before the overlap test.
                    rectFil.X = ptFile.X - rectFil.Width / 2;
                    rectFil.Y = ptFile.Y - rectFil.Height / 2;

                    double dist      = ptNew.DistanceTo(ptFile);
                    bool   rectMatch = rectNew.IntersectsWith(rectFil);

                    // A candidate must beat the current best distance and either lie within 50
                    // pixels or have intersecting boxes; e.g. 60 pixels apart with overlapping
                    // boxes still qualifies.
                    if (dist < distBest && (dist < 50 || rectMatch))
                    {
                        distBest = dist;
                        indBest = j;
                    }
                }

                if (indBest == -1)
                    continue; //No object matched in the file

                //There was a match
                Point2f cenNew   = dataNew. primaryMetrics[indChan, i].centroid;
                Point2f cenFile  = dataFile.primaryMetrics[indChanFile, indBest].centroid;
                Rect2f  bFull    = dataNew.primaryMetrics[indChan, i].bounds;
                Rect2f  bFile    = dataFile.primaryMetrics[indChanFile, indBest].bounds;

                // Claiming the object here keeps later cells from matching it.
                matches[indBest] = true; //Mark as matched

                sbComp.Append(dataFile.primaryMetrics[indChanFile, indBest].id).Append(',');
                sbComp.Append(dataNew. primaryMetrics[indChan,     i     ].id).Append(',');
                sbComp.Append(dataNew. primaryMetrics[indChan,     i     ].channel).Append(',');

                sbComp.Append(cenFile.X).Append(','); //BioTek -> X Centroid
                sbComp.Append(cenFile.Y).Append(','); //BioTek -> Y Centroid
                sbComp.Append(cenNew.X). Append(','); //New    -> X Centroid
                sbComp.Append(cenNew.Y). Append(','); //New    -> Y Centroid
                sbComp.Append(distBest). Append(','); //Dist   -> Between centroids

                sbComp.Append(bFile.Height).Append(','); //BioTek -> Length
                sbComp.Append(bFile.Width). Append(','); //BioTek -> Width
                sbComp.Append(bFull.Height).Append(','); //New    -> Length
                sbComp.Append(bFull.Width). Append(','); //New    -> Width
                // Ratio of new box area to file box area: a 20x10 new box against a 10x10 file box
                // gives 2.
                sbComp.Append(bFull.Width * bFull.Height / (bFile.Width * bFile.Height)).Append(','); //Size Ratio

                //DAPI Mean
                sbComp.Append(dataFile.primaryMetrics[indChanFile, indBest].intensityMean / 255.0).Append(','); //BioTek -> DAPI Mean
                sbComp.Append(dataNew. primaryMetrics[indChan,     i     ].intensityMean       ).Append("\r\n"); //New    -> DAPI Mean

                countFound++;

                //Stats
                sizeXnew = Math.Max(sizeXnew, cenNew.X);
                sizeYnew = Math.Max(sizeYnew, cenNew.Y);
                sizeXfil = Math.Max(sizeXfil, cenFile.X);
                sizeYfil = Math.Max(sizeYfil, cenFile.Y);
            }

            //Summary
            sbComp.Append("\r\n");
            sbComp.Append("Total (Biotek),Total (Calc),Match,True Pos,False Pos,False Neg").Append("\r\n");
            // Rates follow from the counts: 100 file objects, 90 new cells and 80 matches give 0.8
            // true, 10/90 ≈ 0.111 false positive and 20/100 = 0.2 false negative; zero counts give
            // NaN or infinity in double division rather than an exception.
            sbComp.Append(matches.Length).Append(',');
            sbComp.Append(countNew).Append(',');
            sbComp.Append(countFound).Append(',');
            sbComp.Append((double)countFound / matches.Length).Append(',');
            sbComp.Append((double)(countNew - countFound) / countNew).Append(',');
            sbComp.Append((double)(matches.Length - countFound) / matches.Length).Append("\r\n").Append("\r\n");
            sbSum.Append(Algorithm_t.Settings.CompareFile).Append(',');
            sbSum.Append(Algorithm_t.Settings.CompareName).Append(',');
            sbSum.Append(matches.Length).Append(',');
            sbSum.Append(countNew).Append(',');
            sbSum.Append(countFound).Append(',');
            sbSum.Append((double)countFound / matches.Length).Append(',');
            sbSum.Append((double)(countNew - countFound) / countNew).Append(',');
            sbSum.Append((double)(matches.Length - countFound) / matches.Length);
            sbSum.Append("\r\n");

            // Single-line summary for the log; the ranges are the largest matched centroid
            // coordinates on each side.
            StringBuilder sbStat      = new StringBuilder();
            sbStat.Append("Total (Biotek),").Append(matches.Length);
            sbStat.Append(",Total (Calc),").Append(countNew);
            sbStat.Append(",Match,").Append(countFound);
            sbStat.Append(",True Pos,").Append((double)countFound / matches.Length);
            sbStat.Append(",X Range,").Append(sizeXnew).Append(" vs ").Append(sizeXfil);
            sbStat.Append(",Y Range,").Append(sizeYnew).Append(" vs ").Append(sizeYfil);

            // Write failures are caught and logged, and the elapsed time is still returned.
            try
            {
                File.AppendAllText(fileSummary, sbSum.ToString());
                File.AppendAllText(fileComparison, sbComp.ToString());

                Logger.AddLog("Comparison against BioTek completed in " + (DateTime.Now - timeNow).TotalSeconds.ToString() + " seconds. Stats: " + sbStat.ToString());
            }
            catch
            {
                Logger.AddLog("Comparison against BioTek completed in " + (DateTime.Now - timeNow).TotalSeconds.ToString() + " seconds. Could not save to file!!! Stats: " + sbStat.ToString());
            }

            return (DateTime.Now - timeNow);
        }

        //File -> object parsing
        #region Parsing
        private static MetricsSet_t[] ParseFile(string fileName)
        {
            //Opening file
            string readBuffer;
            // The whole file is read at once, then split into lines with blank lines removed.
            using (var strmIn  = App.PlatformInterface.OpenFile(fileName, false))
            using (var readerIn = new StreamReader(strmIn))
            {
                readBuffer = readerIn.ReadToEnd();
            }
            string[] readData = readBuffer.Split(NEWLINES, StringSplitOptions.RemoveEmptyEntries);

            var outSets = new List<MetricsSet_t>();
            var currData = new List<CalculatedMetrics_t[]>();
            // Default metadata for data rows that appear before any vessel line.
            var meta = new ExperimentMetadata_t("Vessel 0 A0 Target Cells");

            //Parse files
            //Stop on line: Slide_DefaultTab_TabOption_Pixel SNR: Segmentation Quality: 
            List<KeyValuePair<ushort, int>> channelOrder = new List<KeyValuePair<ushort, int>>();
            // Stays empty until an "Image Preprocessing" row names the markers.
            ushort[] markerOrder = new ushort[0];
            for (int i = 0; i < readData.Length; i++)
            {
                // Trailing empty tab cells are trimmed from the count, so a line of only tabs has
                // length 0 and is skipped.
                string[] splitLine = readData[i].Split('\t');
                int length   = splitLine.Length;
                for (; length > 0; length--)
                    if (splitLine[length - 1] != "")
                        break;
                if (length < 1)
                    continue;

                //New object -- add to main metrics list
                if (splitLine[0].StartsWith("Vessel", StringComparison.OrdinalIgnoreCase))
                {
                    if (currData.Count > 0)
                    {
                        var newOut = new MetricsSet_t(currData, markerOrder, meta);
                        outSets.Add(newOut);
                    }
                    currData.Clear();
                    meta = new ExperimentMetadata_t(splitLine[0]);
                }
                else
                {
                    // Apart from vessel lines, rows need at least two non-empty cells.
                    if (length < 2)
                        continue;
                    //Begin Parsing -- BioTek Marker order
                    if (splitLine[0].StartsWith("Image Preprocessing", StringComparison.OrdinalIgnoreCase))
                    {
                        // Channel numbers are fixed: DAPI 1, GFP 2, CY5 3, Texas Red 4, Bright
                        // Field 5; each is recorded with its character position in the second
                        // cell.
                        channelOrder = new List<KeyValuePair<ushort, int>>(); //Clear so long as we got the row

                        int j;
                        if ((j = splitLine[1].IndexOf("DAPI")) >= 0)
                            channelOrder.Add(new KeyValuePair<ushort, int>(1, j));

                        if ((j = splitLine[1].IndexOf("GFP")) >= 0)
                            channelOrder.Add(new KeyValuePair<ushort, int>(2, j));

                        if ((j = splitLine[1].IndexOf("CY5")) >= 0)
                            channelOrder.Add(new KeyValuePair<ushort, int>(3, j));

                        if ((j = splitLine[1].IndexOf("Texas Red")) >= 0)
                            channelOrder.Add(new KeyValuePair<ushort, int>(4, j));

                        if ((j = splitLine[1].IndexOf("Bright Field")) >= 0)
                            channelOrder.Add(new KeyValuePair<ushort, int>(5, j));

                        // Sorting by text position gives the column order: "CY5 ... DAPI ... GFP"
                        // at positions 0, 10, 20 gives markerOrder [3, 1, 2].
                        channelOrder.Sort((pair1, pair2) => pair1.Value.CompareTo(pair2.Value));
                        markerOrder = new ushort[channelOrder.Count];
                        for (j = 0; j < channelOrder.Count; j++)
                        {
                            markerOrder[j] = channelOrder[j].Key;
                        }

                        continue; //Skip this section
                    }

                    //Begin parsing -- Data
                    //Skip error conditions -- must meet one condition to be valid
                    //    1 - Header row
                    //    2 - Not enough columns
                    if (length < 8 || (splitLine[0].Equals("Object Index", StringComparison.OrdinalIgnoreCase) && splitLine[1].Equals("Size", StringComparison.OrdinalIgnoreCase)))
                        continue;

                    //Parse input
                    try
                    {
                        // One metric per marker column is parsed; any exception becomes a
                        // FormatException quoting the 0-based line index and the raw text.
                        CalculatedMetrics_t[] newData = CalculatedMetrics_t.ParseData(splitLine, markerOrder);
                        currData.Add(newData);
                    }
                    catch
                    {
                        throw new FormatException(string.Format("Error: Bad object data formatting on line {0}: \"{1}\"", i, readData[i]));
                    }
                }
            }

            //Clean up -- add end of an experiment, if it's there
            if (currData.Count > 0)
            {
                var newOut = new MetricsSet_t(currData, markerOrder, meta);
                outSets.Add(newOut);
            }

            // An empty result throws, which the public CompareMetrics catches and logs.
            if (outSets.Count == 0)
                throw new FormatException("File contains no valid experiment data.");

            return outSets.ToArray();
        }

        //Defined to override sorting to match spreadsheet headers
        private MetricsSet_t(List<CalculatedMetrics_t[]> metricsData, ushort[] markerOrder, ExperimentMetadata_t meta)
        {
            // Rows are ordered by marker number through ind below, not by column order.
            generalMetadata = meta;
            // With no marker header row, one row is still allocated, and ind has one entry that
            // points at the row's single unmarked column.
            primaryMetrics = new CalculatedMetrics_t[Math.Max(1, markerOrder.Length), metricsData.Count];
            dataCellMasks  = new Mat[Math.Max(1, markerOrder.Length), metricsData.Count];
            dataCellThumbs = new Mat[Math.Max(1, markerOrder.Length), metricsData.Count];

            //Build reordered array pointers -- where in the raw data to find the data in expected order in the 2d arrays (masks, thumbs, metrics)
            //Max value is 5 from BioTek output strings
            int tailInd = 0;
            int[] ind = new int[Math.Max(1, markerOrder.Length)];
            // This loop turns the column order into marker-number order: for markers 3,1,2 the
            // result is ind = [1,2,0], so row 0 holds marker 1's column. Marker numbers above 6
            // are never matched and leave the last entries of ind at 0.
            for (int j = 0; j <= 6; j++)
            {
                for (int i = 0; i < markerOrder.Length; i++)
                {
                    if (j == markerOrder[i])
                    {
                        ind[tailInd++] = i;
                        break;
                    }
                }
            }

            //Load data from internal string arrays
            for (int j = 0; j < metricsData.Count; j++)
            {
                for (int i = 0; i < primaryMetrics.GetLength(0); i++)
                {
                    // Parsed comparison data has no images, so thumbnails and masks stay null.
                    dataCellThumbs[i, j] = null;
                    dataCellMasks[i, j]  = null;
                    primaryMetrics[i, j] = metricsData[j][ind[i]];
                }
            }
        }
        #endregion

        //Thumbnail handling
        #region Thumbnails
        public void WriteZipFile(Stream fileOut, Template_t config)
        {
            // Entries are written as Results.json, Template.json, Cell_Metrics.csv and then the
            // thumbnail sheets; the reader finds them by extension and name prefix, not by
            // position.
            using var za = new ZipArchive(fileOut, ZipArchiveMode.Create);
            var entry = za.CreateEntry("Results.json");
            using (var writer = new StreamWriter(entry.Open()))
            {
                // Results and template JSON come from the models' shared state, not from this set.
                writer.Write(ResultsManagerModel.GetResultFileContent());
                writer.Flush();
            }

            entry = za.CreateEntry("Template.json");
            using (var writer = new StreamWriter(entry.Open()))
            {
                writer.Write(TemplateManagerModel.GetTemplateFileContent());
                writer.Flush();
            }

            entry = za.CreateEntry("Cell_Metrics.csv");
            using (var writer = new StreamWriter(entry.Open()))
            {
                WriteFileCellStats(writer);
            }

            // Maximum cell size in pixels; WriteFileThumbnails adds THUMBNAIL_BORDER, giving the
            // edge used when thumbnails were cut, unless that edge was capped by the image size.
            var thumbnailSize = config.CellIdentificationParameters.SizeMicronsMax / config.ImageInformation.MicronPerPixelScale;
            WriteFileThumbnails(za, thumbnailSize);
        }

        public void WriteFileCellStats(StreamWriter statsWriter)
        {
            // The CSV content is exactly ToString's output.
            statsWriter.Write(ToString());
            statsWriter.Flush();
        }

        public void WriteFileCellStats(string fileOut)
        {
            // The file is created first, then opened for writing.
            App.PlatformInterface.CreateFile(fileOut);
            using (var strmOut    = App.PlatformInterface.OpenFile(fileOut, true))
            using (var writer     = new StreamWriter(strmOut))
            {
                WriteFileCellStats(writer);
            }
        }

        /// <summary>
        /// Each sheet row is one cell, and its columns alternate thumbnail and mask per channel: 3
        /// channels at a 50-pixel edge give 300-pixel-wide sheets, and 250 cells give sheets of
        /// 100, 100 and 50 rows named Thumbnails_1 to Thumbnails_3.
        /// </summary>
        public void WriteFileThumbnails(ZipArchive za, double thumbnailSize)
        {
            int tileCount       = dataCellThumbs.GetLength(1);
            int channelCount    = dataCellThumbs.GetLength(0);
            // The edge is truncated to whole pixels.
            int thumbSize       = (int)(THUMBNAIL_BORDER + thumbnailSize);

            using var t = new ResourcesTracker();
            for (int i = 0; i < tileCount; i += MetricsSet_t.THUMBNAIL_CELL_COUNT)
            {
                // Only the last sheet is shorter, holding just the remaining cells.
                Mat outFile = t.T(new Mat(thumbSize * Math.Min(MetricsSet_t.THUMBNAIL_CELL_COUNT, tileCount - i), thumbSize * channelCount * 2, MatType.CV_8UC1));

                for (int j = 0; j < MetricsSet_t.THUMBNAIL_CELL_COUNT; j++)
                {
                    if (i + j >= tileCount)
                        break;

                    for (int k = 0; k < channelCount; k++)
                    {
                        Rect matRect  = new Rect(k * 2 * thumbSize, j * thumbSize, thumbSize, thumbSize);
                        // The region Mat shares memory with the sheet, so CopyTo writes into it
                        // only when the thumbnail matches the region's size and 8-bit
                        // single-channel type; otherwise CopyTo reallocates the region instead.
                        Mat matRegion = t.T(new Mat(outFile, matRect));
                        dataCellThumbs[k, i + j].CopyTo(matRegion);

                        matRect  = new Rect((k * 2 + 1) * thumbSize, j * thumbSize, thumbSize, thumbSize);
                        matRegion = t.T(new Mat(outFile, matRect));
                        dataCellMasks[k, i + j].CopyTo(matRegion);
                    }
                }

                //Write entries
                var entry = za.CreateEntry("Thumbnails_" + (i / MetricsSet_t.THUMBNAIL_CELL_COUNT + 1).ToString() + MetricsSet_t.THUMBNAIL_EXT);
                using var bw = entry.Open();
                // The sheet is PNG-encoded in memory and written to its entry.
                Cv2.ImEncode(MetricsSet_t.THUMBNAIL_EXT, outFile, out var streamOut);
                bw.Write(streamOut, 0, streamOut.Length);
            }
        }

        //Mask Buffers - 0 cells in ID == no reallocation of empty memory
        public MetricsSet_t(string fileName, out string textResults, out string textTemplate)
        {
            generalMetadata = new ExperimentMetadata_t();
            string textMetrics;
            Mat[] rawThumbs;

            // This tracker releases the decoded sheets at the end; the slices kept are clones
            // owned by ResultsManagerModel.Resource.
            using var t = new ResourcesTracker();
            //***1st Loop
            //Read Zip file -- Read strings and decode thumbnails
            using (Stream strmFile     = App.PlatformInterface.OpenFile(fileName, false))
            using (ZipArchive dataFile = new ZipArchive(strmFile, ZipArchiveMode.Read))
            {
                //Read entries
                ZipArchiveEntry metricEntry   = null;
                ZipArchiveEntry resultsEntry  = null;
                ZipArchiveEntry templateEntry = null;
                // Names are compared in lowercase: any .csv is the metrics file, and .json names
                // starting with "result" or "template" are the two JSON files; the scan stops once
                // all three are found.
                foreach (ZipArchiveEntry entry in dataFile.Entries)
                {
                    if (entry.Name.ToLowerInvariant().EndsWith(MetricsSet_t.METRICS_EXT))
                        metricEntry = entry;
                    if (entry.Name.ToLowerInvariant().EndsWith(MetricsSet_t.METADATA_EXT) && entry.Name.ToLowerInvariant().StartsWith("result"))
                        resultsEntry = entry;
                    if (entry.Name.ToLowerInvariant().EndsWith(MetricsSet_t.METADATA_EXT) && entry.Name.ToLowerInvariant().StartsWith("template"))
                        templateEntry = entry;

                    //Early end case
                    if (metricEntry != null && resultsEntry != null && templateEntry != null)
                        break;
                }

                // All three entries are required, each with its own error.
                if (metricEntry == null)
                    throw new LoggingException_t(GlobalizationResources.ResultsFileMissingCells, LogCode.ErrResultsParsing);
                if (resultsEntry == null)
                    throw new LoggingException_t(GlobalizationResources.ResultsFileMissingJson, LogCode.ErrResultsParsing);
                if (templateEntry == null)
                    throw new LoggingException_t(GlobalizationResources.TemplateFileMissingJson, LogCode.ErrResultsParsing);

                //Cell metrics
                using (var strmEntry = metricEntry.Open())
                using (var reader    = new StreamReader(strmEntry))
                {
                    textMetrics = reader.ReadToEnd();
                }

                using (var strmEntry = resultsEntry.Open())
                using (var reader    = new StreamReader(strmEntry))
                {
                    textResults = reader.ReadToEnd();
                }

                using (var strmEntry = templateEntry.Open())
                using (var reader    = new StreamReader(strmEntry))
                {
                    textTemplate = reader.ReadToEnd();
                }

                //Thumbnails
                //Must read sequentially -- subsequent reads do not advance position pointer, since we need to parse every archive, we can assume sequential
                rawThumbs = new Mat[dataFile.Entries.Count - 1]; //-1 for the metadata
                foreach (ZipArchiveEntry entry in dataFile.Entries)
                {
                    if (entry.Name.EndsWith(MetricsSet_t.METRICS_EXT) || entry.Name.EndsWith(MetricsSet_t.METADATA_EXT))
                        continue;

                    // Sheet numbers sit between the last '_' and the last '.', 1-based:
                    // Thumbnails_3.png is stored in slot 2.
                    int indBegin = entry.Name.LastIndexOf('_');
                    int indEnd   = entry.Name.LastIndexOf('.');
                    if (indBegin < 0 || indEnd < 0)
                        throw new LoggingException_t(GlobalizationResources.ResultsFileBadSubfile + "\"" + entry.Name + "\"", LogCode.ErrResultsParsing);
                    // Non-numeric, zero or too-large sheet numbers are rejected, as are names
                    // where the dot comes before the underscore.
                    if (indEnd <= indBegin || !int.TryParse(entry.Name.Substring(indBegin + 1, indEnd - indBegin - 1), out var ind) || ind < 1 || ind > rawThumbs.Length)
                        throw new LoggingException_t(GlobalizationResources.ResultsFileBadSubfile + "\"" + entry.Name + "\"", LogCode.ErrResultsParsing);
                    ind--;

                    using (Stream strmEntry = entry.Open())
                    using (var bufferStream = new MemoryStream())
                    {
                        strmEntry.CopyTo(bufferStream);
                        byte[] buffer = bufferStream.ToArray();
                        // AnyDepth keeps the PNG's bit depth instead of converting to 8-bit.
                        rawThumbs[ind] = t.T(Mat.FromImageData(buffer, ImreadModes.AnyDepth));
                    }
                }
            }

            //***1st loop
            //Header parsing
            bool skipTillHeader = false;
            int tileSize = 0;
            int metricsLenA = 0;
            var markers = new List<int>();
            //This code is a duplicate of the 2nd loop, but because C# requires that we know array sizes when we allocate an array...
            foreach (string line in textMetrics.Split(NEWLINES))
            {
                //Skip lines until the first valid header row
                if (!skipTillHeader && !line.StartsWith("ID,Chan"))
                {
                    continue;
                }
                else if (!skipTillHeader)
                {
                    skipTillHeader = true;
                    continue;
                }

                // Blank or one-character lines are skipped in both passes.
                if (line.Trim().Length <= 1)
                {
                    continue;
                }

                //Parse data
                string[] splitLine = line.Split(',');
                if (splitLine.Length < 2) //Would have to skip pixel==1 if channel is 1
                {
                    continue;
                }

                if (int.TryParse(splitLine[0], out int indRes))
                {
                    tileSize = Math.Max(tileSize, indRes + 1);
                }
                if (int.TryParse(splitLine[1], out int indChan) && !markers.Contains(indChan))
                {
                    markers.Add(indChan);
                }
            }
            metricsLenA = markers.Count;

            //***2nd Loop
            //Create final stuctures
            skipTillHeader = false;
            // The previous row's id and tile are handed to the next row's parse.
            int currA = 0, currM = 0;
            primaryMetrics = new CalculatedMetrics_t[metricsLenA, tileSize];
            foreach (string line in textMetrics.Split(NEWLINES))
            {
                //Skip lines until the first valid header row
                if (!skipTillHeader && !line.StartsWith("ID,Chan"))
                {
                    continue;
                }
                else if (!skipTillHeader)
                {
                    skipTillHeader = true;
                    continue;
                }

                if (line.Trim().Length <= 1)
                {
                    continue;
                }

                //Parse data--copy details from the string array
                CalculatedMetrics_t newVal = new CalculatedMetrics_t(line, currA, currM, out bool success);
                if (!success)
                {
                    throw new LoggingException_t(GlobalizationResources.ResultsFileBadCsv, LogCode.ErrResultsParsing);
                }

                // Each row's channel value maps to its position in markers, so rows follow the
                // CSV's first-appearance order, not channel number.
                int markerInd = markers.IndexOf(newVal.channel);
                // IDs outside the sizes counted in the first pass are rejected as bad CSV.
                if (markerInd < 0 || newVal.id < 0 || newVal.id >= tileSize)
                {
                    throw new LoggingException_t(GlobalizationResources.ResultsFileBadCsv, LogCode.ErrResultsParsing);
                }

                // A repeated id and channel pair overwrites the earlier row.
                primaryMetrics[markerInd, newVal.id] = newVal;
                currA = newVal.id;
                currM = newVal.tile;
            }

            //Load Mats
            dataCellMasks  = new Mat[metricsLenA, tileSize];
            dataCellThumbs = new Mat[metricsLenA, tileSize];
            // An empty result needs no thumbnail sheets.
            if (tileSize == 0 && metricsLenA == 0)
            {
                return;
            }

            if (rawThumbs[0] == null)
            {
                throw new LoggingException_t(GlobalizationResources.ResultsFileMissingTile + "1", LogCode.ErrResultsParsing);
            }
            // Edge length comes from the first sheet's width, which holds channels × 2 squares:
            // 300 pixels wide with 3 channels gives 50.
            int tileWidth   = rawThumbs[0].Width / metricsLenA / 2;
            // Each block of 100 cells comes from one sheet, with sheet index = first cell / 100.
            for (int tileBlockBegin = 0; tileBlockBegin < tileSize; tileBlockBegin += MetricsSet_t.THUMBNAIL_CELL_COUNT)
            {
                int thumbBuffInd = tileBlockBegin / MetricsSet_t.THUMBNAIL_CELL_COUNT;
                if (thumbBuffInd >= rawThumbs.Length)
                {
                    throw new LoggingException_t(GlobalizationResources.ResultsFileMissingTile + (thumbBuffInd + 1).ToString(), LogCode.ErrResultsParsing);
                }

                Mat thumbBuffer = rawThumbs[thumbBuffInd];
                if (thumbBuffer == null)
                {
                    throw new LoggingException_t(GlobalizationResources.ResultsFileMissingTile + (thumbBuffInd + 1).ToString(), LogCode.ErrResultsParsing);
                }

                for (int y = 0; y < MetricsSet_t.THUMBNAIL_CELL_COUNT && tileBlockBegin + y < tileSize; y++)
                {
                    for (int x = 0; x < markers.Count; x++)
                    {
                        // Slicing mirrors WriteFileThumbnails: column x*2 holds the thumbnail and
                        // x*2+1 the mask.
                        Rect rectSlice = new Rect(x * 2 * tileWidth, y * tileWidth, tileWidth, tileWidth);
                        Mat matSlice   = t.T(new Mat(thumbBuffer, rectSlice));
                        // Cloning detaches the slice from the sheet, which this constructor's
                        // tracker releases at the end.
                        this.dataCellThumbs[x, tileBlockBegin + y] = ResultsManagerModel.Resource.T(matSlice.Clone());

                        rectSlice = new Rect((x * 2 + 1) * tileWidth, y * tileWidth, tileWidth, tileWidth);
                        matSlice  = t.T(new Mat(thumbBuffer, rectSlice));
                        this.dataCellMasks[x, tileBlockBegin + y] = ResultsManagerModel.Resource.T(matSlice.Clone());
                    }
                }
            }
        }
        #endregion

        //Image filtering rules
        #region Image Filtering
        //dataRaw MUST be greysacle or we'll fail at filtering
        private static Mat CalculateHoleFilling(ResourcesTracker t, Mat input)
        {
            // A one-pixel black border is drawn so the fill from the origin can flow around
            // objects that touch the edge.
            Mat temp = t.T(input.Clone());
            Cv2.Rectangle(temp, new Rect(ORIGIN, temp.Size()), new Scalar(0));
            // The fill turns every background pixel reachable from the corner white, leaving only
            // enclosed holes black.
            temp.FloodFill(ORIGIN, Scalar.All(255));
            // After inversion only the holes are white; OR-ing them with the input fills them, and
            // the input restores any object pixels the border erased.
            Cv2.BitwiseNot(temp, temp);
            return input | temp;
        }

        private static Mat ConvertScaleAbsSafe(ResourcesTracker t, Mat input)
        {
            //Early success case -- data is already 8 bit
            if (input.Type() == MatType.CV_8UC1)
            {
                // 8-bit input is cloned so the caller always gets a tracked copy it may modify.
                return t.T(input.Clone());
            }

            //Determine return scale
            double scale;
            if (input.Type() == MatType.CV_16UC1)
            {
                // Dividing 16-bit values by 255 saturates: 2550 becomes 10, and anything from
                // 65025 up becomes 255.
                scale = 1.0 / 255.0;
            }
            else
            {
                throw new LoggingException_t(GlobalizationResources.OpenCvImageDepthRestriction, LogCode.ErrOpenCV);
            }

            Mat temp = t.T(new Mat(input.Size(), MatType.CV_8UC1));
            input.ConvertTo(temp, MatType.CV_8UC1, scale, 0);
            return temp;
        }
        /// <summary>
        /// Thresholds in the input's own depth, then converts: a 16-bit binary result of 0 or 65535
        /// becomes 0 or 255.
        /// </summary>
        private static Mat ThresholdTo8Bit(ResourcesTracker t, Mat input, double thresh, uint maxValue, ThresholdTypes type)
        {
            Mat temp = t.T(input.Threshold(thresh, maxValue, type));
            return ConvertScaleAbsSafe(t, temp);
        }

        /// <summary>
        /// Returns true to reject an object; size limits are in microns, converted to pixels with
        /// the template's scale.
        /// </summary>
        private static bool FilterObject(Point offBorder, Rect roi, Size imgSize, double mean, Template_t config)
        {
            var sizePixelsMin = config.CellIdentificationParameters.SizeMicronsMin / config.ImageInformation.MicronPerPixelScale;
            var sizePixelsMax = config.CellIdentificationParameters.SizeMicronsMax / config.ImageInformation.MicronPerPixelScale;
            //Size investigate
            if (!(roi.X > offBorder.X && roi.X <= imgSize.Width - offBorder.X && roi.Y > offBorder.Y && roi.Y <= imgSize.Height - offBorder.Y))
                return true;

            //If compare mode, do not do any size filtering
            if (!string.IsNullOrEmpty(Algorithm_t.Settings.CompareFile))
                return false;

            if (roi.Height < sizePixelsMin || roi.Height > sizePixelsMax || roi.Width < sizePixelsMin || roi.Width > sizePixelsMax)
                return true;

            //Shape investigate -- length vs width
            int lenMajor = (roi.Width > roi.Height ? roi.Width  : roi.Height);
            int lenMinor = (roi.Width > roi.Height ? roi.Height : roi.Width);
            if (lenMajor < Constants.MIN_VALUE || lenMinor < Constants.MIN_VALUE)
                return true;
            if ((double)lenMajor / lenMinor < config.CellIdentificationParameters.AspectRatioMin || (double)lenMajor / lenMinor > config.CellIdentificationParameters.AspectRatioMax)
                return true;

            //Fluorescent intensity mean
            if (mean < config.CellIdentificationParameters.FluorescenceMin || mean > config.CellIdentificationParameters.FluorescenceMax)
                return true;

            return false;
        }
        #endregion

        //Primary channel
        #region Filter
        //Find matching shapes and filter against edges of image (#cells == #contours in image)
        public MetricsSet_t(ResourcesTracker t, Mat dataRaw, ExperimentMetadata_t meta, ushort[] channelList, Point offBorder, CancellationToken cancelToken, Template_t config, out TimeSpan span)
        {
            // Start time for the span returned through the out parameter, including on
            // cancellation.
            DateTime timeNow = DateTime.Now;

            generalMetadata = meta;
            Point[][] contours;

            //Contours convience function requires 8-bit input for grayscale -- TIFFs may be 8-bit or 16-bit, and we need to not assume
            Mat dataGray = t.T(dataRaw.Clone());

            // Thumbnail edge is border plus maximum cell size in pixels, capped by the image width
            // and height so the crop always fits.
            double threshSizeMax = (MetricsSet_t.THUMBNAIL_BORDER + config.CellIdentificationParameters.SizeMicronsMax / config.ImageInformation.MicronPerPixelScale);
            threshSizeMax = Math.Min(threshSizeMax, dataRaw.Width);
            threshSizeMax = Math.Min(threshSizeMax, dataRaw.Height);

            // Only 8-bit and 16-bit single-channel images are accepted.
            if (dataGray.Type() != MatType.CV_8UC1 && dataGray.Type() != MatType.CV_16UC1)
                throw new LoggingException_t(GlobalizationResources.OpenCvImageDepthRestriction, LogCode.ErrOpenCV);

            bool input16;
            uint maxIntensity;
            if (dataGray.Type() == MatType.CV_8UC1)
            {
                maxIntensity = 255;
                input16 = false;
            }
            else
            {
                maxIntensity = 65535;
                input16 = true;
            }

            //Smooth
            Mat mask = t.T(Cv2.GetStructuringElement(MorphShapes.Rect, MASK_SIMPLE));

            //Create histogram
            Mat hist = t.T(new Mat());
            // One bin per grey value over the whole image; an 8-bit image fills only bins 0-255.
            Cv2.CalcHist(new[] {dataGray}, histChannels, null, hist, 1, histSizes, histRanges, true, false);

            hist.GetArray(out float[] bins);

            // Outlier fractions become pixel counts: a 1000x1000 image with 0.01 on each side
            // gives 10000 low, 10000 high and 980000 remaining, all passed to
            // Algorithms.HistogramStatistics.
            long binsTotal = dataGray.Width * dataGray.Height;
            int indLow = (int)(Algorithm_t.Settings.ThresholdOutlierLow * binsTotal);
            int indHig = (int)(Algorithm_t.Settings.ThresholdOutlierHigh * binsTotal);
            binsTotal -= indLow + indHig;
            Algorithms.HistogramStatistics(bins, (ulong)binsTotal, indLow, indHig, out double bMean, out double bStdev);

            // Threshold is mean plus a multiple of the deviation, clamped to the configured
            // fraction range: 8-bit mean 40, deviation 10 and multiple 3 give 70, which stays 70
            // within 25.5..127.5.
            double threshOffset = bMean + bStdev * Algorithm_t.Settings.ThresholdNumStdev;
            threshOffset = Math.Min(Algorithm_t.Settings.ThresholdHigh * maxIntensity, threshOffset);
            threshOffset = Math.Max(Algorithm_t.Settings.ThresholdLow  * maxIntensity, threshOffset);

            //Calculate mean filter
            double derivSD   = Algorithm_t.Settings.ThresholdSmoothing / 1.3488;
            int    derivSize = (int)(2.35 * derivSD);
            if (derivSize % 2 != 1)
                derivSize++;

            dataGray = t.T(dataGray.GaussianBlur(new Size(derivSize, derivSize), derivSD, 0, BorderTypes.Default));
            
            Mat masksShared = null;
            // Without declumping, touching objects remain one binary region and one contour.
            if (!Algorithm_t.Settings.AlgorithmClumps)
            {
                //Threshold & Mask
                dataGray  = ThresholdTo8Bit(t, dataGray, threshOffset, maxIntensity, ThresholdTypes.Binary);
                if (Algorithm_t.Settings.AlgorithmHoles)
                {
                    dataGray = CalculateHoleFilling(t, dataGray);
                }
            }
            else
            {
                //Create identification mask (w/o seperating touching blobs)
                Mat maskLarger = t.T(dataGray.Clone());
                masksShared    = t.T(maskLarger.Dilate(mask, null, 1, BorderTypes.Default));
                maskLarger     = maskLarger * (1.0 + Algorithm_t.Settings.DeclumpSmoothing);
                Cv2.Compare(maskLarger, masksShared, masksShared, CmpTypes.GE);

                //Blob IDs
                maskLarger = ThresholdTo8Bit(t, dataGray, threshOffset, maxIntensity, ThresholdTypes.Binary);
                // Seeds are local maxima that are also above the threshold.
                Cv2.BitwiseAnd(maskLarger, masksShared, masksShared);
                if (Algorithm_t.Settings.AlgorithmHoles)
                {
                    masksShared = CalculateHoleFilling(t, masksShared);
                }
                
                //Threshold & Mask
                maskLarger = ThresholdTo8Bit(t, dataGray, threshOffset, maxIntensity, ThresholdTypes.BinaryInv);
                maskLarger = t.T(maskLarger.Erode(mask, null, 1, BorderTypes.Default));
                if (Algorithm_t.Settings.AlgorithmHoles)
                {
                    // Inverting before and after hole filling keeps holes inside objects from
                    // being marked as background.
                    Cv2.BitwiseNot(maskLarger, maskLarger);
                    maskLarger = CalculateHoleFilling(t, maskLarger);
                    Cv2.BitwiseNot(maskLarger, maskLarger);
                }

                //Watershed
                masksShared.FindContours(out contours, out var hierarchy, RetrievalModes.CComp, ContourApproximationModes.ApproxNone);
                masksShared = t.T(Mat.Zeros(maskLarger.Size(), MatType.CV_32SC1));
                maskLarger.ConvertTo(masksShared, MatType.CV_32SC1);

                for (int i = 0; i < contours.Length; i++)
                {
                    masksShared.DrawContours(contours, i, new Scalar(i + maxIntensity + 1), -1);
                }

                //Value mapping for watershed
                if (input16)
                {
                    // Watershed needs an 8-bit three-channel image, so 16-bit input is scaled down
                    // first.
                    dataGray = ConvertScaleAbsSafe(t, dataRaw);
                    Cv2.Merge(new[]{dataGray, dataGray, dataGray}, dataGray);
                }
                else
                {
                    Cv2.Merge(new[] { dataRaw, dataRaw, dataRaw }, dataGray);
                }

                //In-place by contract: http://docs.opencv.org/doc/tutorials/imgproc/imgtrans/watershed/watershed.html
                Cv2.Watershed(dataGray, masksShared);

                //Extract mask for final ID mask
                dataGray = masksShared.InRange(maxIntensity + 1, int.MaxValue);
            }

            dataGray.FindContours(out contours, out var hierachy, RetrievalModes.CComp, ContourApproximationModes.ApproxNone);
            
            //****FIRST LOOP****
            //Count objects that pass our filters
            int objCount = 0;
            foreach (Point[] con in contours)
            {
                //Support thread cancellation
                if (cancelToken.IsCancellationRequested)
                {
                    // On cancellation the set is left as a valid empty set.
                    dataCellMasks  = new Mat[0, 0];
                    dataCellThumbs = new Mat[0, 0];
                    primaryMetrics = new CalculatedMetrics_t[0, 0];
                    span = DateTime.Now - timeNow;
                    return;
                }

                Rect region = Cv2.BoundingRect(con);
                Mat  matSub = t.T(dataRaw.Clone(region));
                // The template's fluorescence limits are on the 0-65535 scale of the results, as for a 16-bit image.
                double mean = matSub.Mean().ToDouble() * 65535 / maxIntensity;
                // Rejection uses the raw image's bounding box and the scaled mean.
                if (FilterObject(offBorder, region, dataRaw.Size(), mean, config))
                    continue;
                objCount++;
            }

            dataCellMasks  = new Mat[channelList.Length, objCount];
            dataCellThumbs = new Mat[channelList.Length, objCount];
            primaryMetrics = new CalculatedMetrics_t[channelList.Length, objCount];

            // Only this channel's row is filled here; the other rows stay null until AddSecondary
            // fills them.
            int currChannelIndex = Array.IndexOf(channelList, meta.channel);
            // Tile offset handed to every metric built below.
            var  imageOffset = CalculatedMetrics_t.CalculateStackOffset(meta.tile, dataRaw.Size(), offBorder, config.ImageInformation); 

            //****SECOND LOOP****
            //Final Analysis -- all data in terms of thumbnail!
            int currInd = 1;
            int indCount = 0;
            // Blank canvas: each contour is drawn filled, cropped and then erased, so the crop
            // holds only this object even when neighbours fall inside the square.
            dataGray = t.T(new Mat(dataGray.Size(), MatType.CV_8UC1, new Scalar(0)));
            foreach (Point[] con in contours)
            {
                //Support thread cancellation
                if (cancelToken.IsCancellationRequested)
                {
                    span = DateTime.Now - timeNow;
                    return;
                }

                indCount++;

                Rect imgBounds = Cv2.BoundingRect(con);
                Mat  matSub    = t.T(dataRaw.Clone(imgBounds));
                double mean = matSub.Mean().ToDouble() * 65535 / maxIntensity;

                if (FilterObject(offBorder, imgBounds, dataRaw.Size(), mean, config))
                    continue;

                //Create thumbnail, add to struct
                double newX = imgBounds.X - (threshSizeMax - imgBounds.Width)  / 2;
                newX = Math.Max(newX, 0);
                newX = Math.Min(newX, dataRaw.Width -  threshSizeMax - 1);

                double newY = imgBounds.Y - (threshSizeMax - imgBounds.Height) / 2;
                newY = Math.Max(newY, 0);
                newY = Math.Min(newY, dataRaw.Height - threshSizeMax - 1);

                // Comparison mode measures on the tight bounding box instead of the fixed square.
                Rect rectThumbRaw = (string.IsNullOrEmpty(Algorithm_t.Settings.CompareFile) ? new Rect((int)newX, (int)newY, (int)(threshSizeMax), (int)(threshSizeMax)) : imgBounds);
                Mat  matImageSub  = t.T(dataRaw.Clone(rectThumbRaw));
                dataGray.DrawContours(contours, indCount - 1, new Scalar(255), -1);
                Mat  maskInner    = t.T(dataGray.Clone(rectThumbRaw));
                dataGray.DrawContours(contours, indCount - 1, new Scalar(0), -1);
                dataCellMasks[currChannelIndex, currInd - 1] = ResultsManagerModel.Resource.T(maskInner.Dilate(mask, null, 1, BorderTypes.Default));

                Mat matSubThumb = t.T(new Mat(rectThumbRaw.Size, matImageSub.Type(), Scalar.All(0)));
                // The stored thumbnail is the whole crop in 8-bit, not just the masked part.
                dataCellThumbs[currChannelIndex, currInd - 1] = ConvertScaleAbsSafe(ResultsManagerModel.Resource, matImageSub);
                // Only pixels under the dilated mask are kept, then scaled to 0..1 by maxIntensity
                // for the metrics.
                matImageSub.CopyTo(matSubThumb, dataCellMasks[currChannelIndex, currInd - 1]);
                Mat matSubFloat = t.T(new Mat(rectThumbRaw.Size, MatType.CV_32FC1));
                matSubThumb.ConvertTo(matSubFloat, MatType.CV_32FC1, 1.0 / maxIntensity);

                // The true flag marks these metrics as primary, which ToString uses to order rows.
                primaryMetrics[currChannelIndex, currInd - 1] = new CalculatedMetrics_t(imgBounds, rectThumbRaw, con, matSubFloat, dataCellMasks[currChannelIndex, currInd - 1], currInd, meta, imageOffset, true, config.ImageInformation);

                //In chain roi, add to contour/roi list for secondary identification
                if (!string.IsNullOrEmpty(Algorithm_t.Settings.CompareFile))
                {
                    rectThumbRaw = new Rect((int)newX, (int)newY, (int)(threshSizeMax), (int)(threshSizeMax));
                    matImageSub  = t.T(dataRaw.Clone(rectThumbRaw));
                    dataGray.DrawContours(contours, indCount - 1, new Scalar(255), -1);
                    maskInner    = t.T(dataGray.Clone(rectThumbRaw));
                    dataGray.DrawContours(contours, indCount - 1, new Scalar(0), -1);
                    dataCellMasks[currChannelIndex, currInd - 1] = ResultsManagerModel.Resource.T(maskInner.Dilate(mask, null, 1, BorderTypes.Default));
                    matSubThumb = t.T(new Mat(rectThumbRaw.Size, matImageSub.Type(), new Scalar(0)));
                    dataCellThumbs[currChannelIndex, currInd - 1] = ConvertScaleAbsSafe(ResultsManagerModel.Resource, matImageSub);
                }

                currInd++;
            }
            span = DateTime.Now - timeNow;
        }

        //Secondary filter assumption == minimum 1 object that passes all filters in primary = maximum secondary shapes that can overlap with any single primary channel shape (one to many)
        //Cache results, filter against other conditions
        public TimeSpan AddSecondary(ResourcesTracker t, Mat dataRaw, ExperimentMetadata_t meta, ushort[] channelList, Point offBorder, Template_t config)
        {
            DateTime timeNow = DateTime.Now;
            if (dataRaw.Type() != MatType.CV_8UC1 && dataRaw.Type() != MatType.CV_16UC1)
                throw new LoggingException_t(GlobalizationResources.OpenCvImageDepthRestriction, LogCode.ErrOpenCV);

            // maxIntensity scales the threshold and normalises pixel values, as in the primary
            // pass.
            uint maxIntensity = (dataRaw.Type() == MatType.CV_8UC1 ? 255u : 65535u);

            //Initialize variables
            var offsets = CalculatedMetrics_t.CalculateStackOffset(meta.tile, dataRaw.Size(), offBorder, config.ImageInformation);
            // Row that receives this channel's results for every cell.
            int chanInd = Array.IndexOf(channelList, meta.channel);
            int bestBlob;

            //Build histogram cache
            Mat hist = t.T(new Mat());
            Cv2.CalcHist(new[] { dataRaw }, histChannels, null, hist, 1, histSizes, histRanges, true, false);
            hist.GetArray(out float[] bins);

            long binsTotal = dataRaw.Width * dataRaw.Height;
            int indLow     = (int)(Algorithm_t.Settings.ThresholdOutlierLow  * binsTotal);
            int indHig     = (int)(Algorithm_t.Settings.ThresholdOutlierHigh * binsTotal);
            binsTotal     -= indLow + indHig;
            Algorithms.HistogramStatistics(bins, (ulong)binsTotal, indLow, indHig, out double bMean, out double bStdev);
            
            double threshOffset = bMean + bStdev * Algorithm_t.Settings.ThresholdNumStdev;
            threshOffset        = Math.Min(Algorithm_t.Settings.ThresholdHigh * maxIntensity, threshOffset);
            threshOffset        = Math.Max(Algorithm_t.Settings.ThresholdLow  * maxIntensity, threshOffset);

            double derivSD   = Algorithm_t.Settings.ThresholdSmoothing / 1.3488;
            int    derivSize = (int)(2.35 * derivSD);
            if (derivSize % 2 != 1)
                derivSize++;

            Mat mask          = t.T (Cv2.GetStructuringElement(MorphShapes.Rect, MASK_SIMPLE));
            // Bright-field channels are not segmented; every cell takes the no-match path and is
            // measured under the reference channel's mask.
            bool brightField  = TemplateManagerModel.templateSettings.ChannelInformation[meta.channel].ChannelName.ToLowerInvariant() == ChannelInformation_t.BRIGHT_FIELD_NAME;
            // The 1-based template index becomes a channel number and then a row position in
            // channelList.
            ushort indPrimary = (ushort)(TemplateManagerModel.templateSettings.CellIdentificationParameters.PrimaryChannelIndex - 1);
            indPrimary        = (ushort)Array.IndexOf(channelList, indPrimary);
            for (int maskInd = 0; maskInd < dataCellMasks.GetLength(1); maskInd++)
            {
                //Grab thumbnail size
                Rect thumbSizeRect = new Rect(-1, -1, -1, -1);
                Rect rawSizeRect   = new Rect(-1, -1, -1, -1);

                int sizeChanInd;
                // The reference crop comes from the primary row, or else from the first filled row
                // for this cell.
                if (primaryMetrics[indPrimary, maskInd] != null)
                {
                    sizeChanInd   = indPrimary;
                    thumbSizeRect = primaryMetrics[sizeChanInd, maskInd].boundsThumb;
                    rawSizeRect   = primaryMetrics[sizeChanInd, maskInd].boundsRaw;
                }
                else //Primary is missing
                {
                    sizeChanInd = 0;
                    while (sizeChanInd < channelList.Length)
                    {
                        if (primaryMetrics[sizeChanInd, maskInd] != null)
                        {
                            thumbSizeRect = primaryMetrics[sizeChanInd, maskInd].boundsThumb;
                            rawSizeRect   = primaryMetrics[sizeChanInd, maskInd].boundsRaw;
                            break;
                        }
                        sizeChanInd++;
                    }
                }

                // A cell with no filled row has no crop to work in.
                if (thumbSizeRect.Width < 0)
                {
                    throw new LoggingException_t(GlobalizationResources.OpenCvSecondaryToUndefined, LogCode.ErrOpenCV);
                }

                //Convert to thumbnail
                thumbSizeRect = thumbSizeRect.Subtract(offsets);
                rawSizeRect   =  rawSizeRect.Subtract(offsets);

                //Fix above
                rawSizeRect = rawSizeRect.Subtract(thumbSizeRect.Location);

                //Initalize new data sources
                Mat matSubSrc  = t.T((dataRaw.Clone(thumbSizeRect)));
                Mat matMaskOut = t.T(new Mat(thumbSizeRect.Size, MatType.CV_8UC1, new Scalar(0)));

                //Process secondary channel
                bestBlob = -1;
                Point[][] contours = new Point[0][];
                Rect bestRect = new Rect(0, 0, 0, 0);
                if (!brightField)
                {
                    // Each crop is blurred and thresholded with the image-wide threshold computed
                    // above.
                    Mat matGray = t.T(matSubSrc.GaussianBlur(new Size(derivSize, derivSize), derivSD, 0, BorderTypes.Default));
                    matGray     = ThresholdTo8Bit(t, matGray, threshOffset, maxIntensity, ThresholdTypes.Binary);
                    if (Algorithm_t.Settings.AlgorithmHoles)
                    {
                        matGray = CalculateHoleFilling(t, matGray);
                    }
                    matGray.FindContours(out contours, out var hierachy, RetrievalModes.CComp, ContourApproximationModes.ApproxNone);

                    double bestBlobSize = 0;
                    for (int i = 0; i < contours.Length; i++)
                    {
                        // Overlap is the intersection with the reference box over the reference
                        // area: against a 20x20 reference, a 10x20 intersection gives 0.5, and a
                        // 40x40 blob containing it gives 4.0 using its own area.
                        Rect regionNew = Cv2.BoundingRect(contours[i]);
                        Rect regionInt = regionNew & rawSizeRect;
                        if (regionInt.Width < Constants.MIN_VALUE || regionInt.Height < Constants.MIN_VALUE)
                        {
                            continue; //Do not match -- objects do not overlap/intersect
                        }

                        //Calc intersection over the same approximate size as the minimum of either blob, 0 == no overlap, 1 == contained entirely within
                        double areaRel;
                        if (regionInt.Width == rawSizeRect.Width && regionInt.Height == rawSizeRect.Height)
                        {
                            areaRel = ((double)regionNew.Width * regionNew.Height) / (rawSizeRect.Width * rawSizeRect.Height);
                        }
                        else
                        {
                            areaRel = ((double)regionInt.Width * regionInt.Height) / (rawSizeRect.Width * rawSizeRect.Height);
                        }

                        //Select best overlapping blob -- specified by user
                        if (areaRel > bestBlobSize && areaRel > Algorithm_t.Settings.SecondaryMinOverlap) 
                        {
                            bestBlobSize = areaRel;
                            bestBlob     = i;
                            bestRect     = regionNew;
                        }
                    }
                }

                if (bestBlob < 0) //No match
                {
                    bestRect = new Rect(0, 0, 0, 0); //No match
                }
                else //Match -- matGray must have not been null
                {
                    // Only the chosen blob is drawn filled into the mask.
                    matMaskOut.DrawContours(contours, bestBlob, new Scalar(255), -1);
                }
                
                // The stored mask is dilated one pixel, as in the primary pass.
                dataCellMasks [chanInd, maskInd] = ResultsManagerModel.Resource.T(matMaskOut.Dilate(mask, null, 1, BorderTypes.Default));
                dataCellThumbs[chanInd, maskInd] = ConvertScaleAbsSafe(ResultsManagerModel.Resource, matSubSrc);

                // Without a match, pixels are sampled under the reference channel's mask, so
                // intensity is reported over the primary cell's area.
                if (bestBlob < 0)
                {
                    matSubSrc.CopyTo(matMaskOut, dataCellMasks[sizeChanInd, maskInd]);
                }
                else
                {
                    matSubSrc.CopyTo(matMaskOut, dataCellMasks[chanInd, maskInd]);
                }
                
                Mat matMaskOutNorm = t.T(new Mat(thumbSizeRect.Size, MatType.CV_32FC1));
                // Masked pixels are scaled to 0..1 by maxIntensity.
                matMaskOut.ConvertTo(matMaskOutNorm, MatType.CV_32FC1, 1.0 / maxIntensity);

                if (bestBlob < 0)
                {
                    // Boxes are moved from crop coordinates back to image coordinates; without a
                    // match the reference box is used and no contour is passed.
                    rawSizeRect = rawSizeRect.Add(thumbSizeRect.Location);
                    primaryMetrics[chanInd, maskInd] = new CalculatedMetrics_t(rawSizeRect, thumbSizeRect, null, matMaskOutNorm, dataCellMasks[sizeChanInd, maskInd], maskInd, meta, offsets, false, config.ImageInformation);
                }
                else
                {
                    bestRect = bestRect.Add(thumbSizeRect.Location);
                    primaryMetrics[chanInd, maskInd] = new CalculatedMetrics_t(bestRect, thumbSizeRect, contours[bestBlob], matMaskOutNorm, dataCellMasks[chanInd, maskInd], maskInd, meta, offsets, false, config.ImageInformation);
                }
            }
            // Elapsed time for this channel across all cells.
            return DateTime.Now - timeNow;
        }
        #endregion
    }
}
