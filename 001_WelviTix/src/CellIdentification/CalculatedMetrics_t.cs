using WelviTix.Models;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using WelviTix.ViewModels;
using OpenCvSharp;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace WelviTix.CellIdentification
{
   /// <summary>
   /// Final metrics calculated from mask, contours, etc.
   /// </summary>
   public class CalculatedMetrics_t
   {
      /// <summary>
      /// Serialized text fields in a data line.
      /// </summary>
      private const int CSV_FIELDS = 32;

      /// <summary>
      /// Serialized text fields in a data line in a secondary (non-brightness) channel.
      /// </summary>
      private const int CSV_SECONDARY = 9;

      #region Attributes -----------------------------------------------------------------------------

      /// <summary>
      /// Unique object ID (e.g., row in data table, element in list.)  There may be multiple IDs with the same value
      /// since they'll have different tile or channel IDs.
      /// </summary>
      public int id;

      /// <summary>
      /// Tile identifier.
      /// </summary>
      public readonly int tile;

      /// <summary>
      /// Channel identifier.  Primary channel matches ExpBrightness in config file.
      /// </summary>
      public readonly ushort channel;

      /// <summary>
      /// Is this identification yet to be confirmed to be a TELBEZO?
      /// </summary>
      public bool active;

      /// <summary>
      /// Is this identification now confirmed to be a TELBEZO?  This has meaning in the UI.
      /// </summary>
      public bool confirmed;

      /// <summary>
      /// Editable comments attached to this cell.
      /// </summary>
      public string comments;

      /// <summary>
      /// Does this represent the original primary image entry (i.e. ExpBrightness)?
      /// </summary>
      public readonly bool primary;

      /// <summary>
      /// Does this entry have valid shape/size information?
      /// </summary>
      public readonly bool hasShape;

      /// <summary>
      /// Area of the object mask in um^2.
      /// </summary>
      public readonly double areaObject;

      /// <summary>
      /// Area of the bounding box in um^2.
      /// </summary>
      public readonly double areaBounds;

      /// <summary>
      /// Length in um of the object's major axis.
      /// </summary>
      public readonly double axisMajor;

      /// <summary>
      /// Length in um of the object's minor axis.
      /// </summary>
      public readonly double axisMinor;

      /// <summary>
      /// Rectangle in thumbnail image of the object containing all pixels.  Coordinates are biased relative to stack tile location (if available).
      /// </summary>
      public readonly Rect boundsThumb;

      /// <summary>
      /// Rectangle in raw/high-res image of the object containing all pixels.  Coordinates are biased relative to stack tile location (if available).
      /// </summary>
      public readonly Rect boundsRaw;
      
      /// <summary>
      /// Rectangle in um unit coordinates of the object containing all pixels.  Unit space is normalized with origin as overall map's bottom left.
      /// </summary>
      public readonly Rect2f bounds;

      /// <summary>
      /// Coordinates in um unit space of the centroid (0.5f, 0.5f) of the object mask (i.e. using contours).
      /// </summary>
      public readonly Point2f centroid;

      /// <summary>
      /// Coordinates in um unit space of the centroid (0.5f, 0.5f) of the object (i.e. using the entire bounding box without mask use).
      /// </summary>
      public readonly Point2f centroidWeighted;

      /// <summary>
      /// Distance in um unit space between the centroid and centroid (weighted).  Essentially, how "square" is the object?
      /// </summary>
      public readonly double centroidDisplacement;

      /// <summary>
      /// Ratio of width to height (AxisMajor / AxisMinor) of the object.
      /// </summary>
      public readonly double aspectRatio;

      /// <summary>
      /// How closely the shape approximates a circle where a shape = 1 is a perfect circle.
      /// </summary>
      public readonly double circularity;

      /// <summary>
      /// Ratio of (object) pixel count to bounding box (i.e. wIC * hIC) of containing pixels.  How closely an object fills its bounding box.
      /// </summary>
      public readonly double extent;

      /// <summary>
      /// Maximum pixel value in the object.
      /// </summary>
      public readonly double intensityMax;

      /// <summary>
      /// Mean pixel value (all pixels).
      /// </summary>
      public readonly double intensityMean;

      /// <summary>
      /// Standard deviation of pixel value.
      /// </summary>
      public readonly double intensityStdev;

      /// <summary>
      /// Minimum pixel value in the object.
      /// </summary>
      public readonly double intensityMin;

      /// <summary>
      /// Low quartile (i.e. 25th percentile pixel value) from the sorted set of pixels.
      /// </summary>
      public readonly double intensityQuartileLow;

      /// <summary>
      /// Median pixel value.
      /// </summary>
      public readonly double intensityMedian;

      /// <summary>
      /// High quartile (i.e. 75th percentile pixel value) from the sorted set of pixels.
      /// </summary>
      public readonly double intensityQuartileHigh;

      /// <summary>
      /// Integrated intensity (sum) of the object.
      /// </summary>
      public readonly double intensityIntegrated;

      /// <summary>
      /// orientation [radians] of the object, from moments.
      /// </summary>
      public readonly double orientation;

      /// <summary>
      /// Perimeter [microns] of the mask region.
      /// </summary>
      public readonly double perimeter;
      #endregion

      public override string ToString()
      {
         var ret = new StringBuilder();
         ToString(ret, true);
         return ret.ToString();
      }

      /// <summary>
      /// Prints a reduced subset of results to the output.
      /// </summary>
      /// <param name="ret"></param>
      public void ToStringSimple(StringBuilder ret)
      {
         ret.Append(id).Append(' ');
         ret.Append(tile).Append(' ');
         ret.Append(channel).Append('\t');
         ret.Append("orig=(").AppendFormat("{0:F2}", centroid.X).Append(", ");
         ret.AppendFormat("{0:F2}", centroid.Y).Append(")\t");
         ret.Append("bnds=(").AppendFormat("{0:F2}", bounds.Width).Append(", ");
         ret.AppendFormat("{0:F2}", bounds.Height).Append(")\t");
         ret.Append("I=").AppendFormat("{0:F2}", intensityIntegrated).Append("\r\n");
      }

      /// <summary>
      /// Writes header for all columns.
      /// </summary>
      public static void GetHeader(StringBuilder ret)
      {
         ret.Append("ID,Chan,Tile,Active?,Confirmed?,Area (Mask),Area (Bounding Box),Axis (Major),Axis (Minor),");
         ret.Append("Bounds (X Offset),Bounds (Y Offset),Bounds (Width),Bounds (Height),");
         ret.Append("Centroid (Mask X),Centroid (Mask Y),");
         ret.Append("Centroid (Intensity X),Centroid (Intensity Y),");
         ret.Append("Centroid Displacement,Aspect Ratio,Circularity,Extent,Orientation,Perimeter,");
         ret.Append("Intensity (Mean),Intensity (Stdev),Intensity (Min),Intensity (Low Quartile),Intensity (Median),");
         ret.Append("Intensity (High Quartile),Intensity (Max),Intensity (Integrated),Comments");
         ret.Append("\r\n");
      }

      /// <summary>
      /// Writes header row for a short report.
      /// </summary>
      public static void GetShortHeader(StringBuilder ret)
      {
         ret.Append("ID,Channel,Tile,Active?,Confirmed?,Centroid X (microns),Centroid Y (microns),Area (microns^2),Length (microns),");
         ret.Append("Aspect Ratio (microns/microns),Fluorescence (Relative Count; 0-65535),Perimeter (microns),Comments");
         ret.Append("\r\n");
      }

      /// <summary>
      /// Format suitable for legacy CalculatedMetrics_t CSV report formatting.
      /// </summary>
      /// <param name="chanName">Free-form user channel description if stored in Template; else channel ID.</param>
      public void ToString(StringBuilder ret, string chanName)
      {
         ret.Append(id).Append(',');                                // ID
         // Commas in the channel name are swapped for ';' so the column count stays fixed.
         ret.Append(chanName.Replace(',', ';')).Append(',');        // Channel
         ret.Append(tile).Append(',');                              // Tile
         ret.Append(active).Append(',');                            // Active
         ret.Append(confirmed).Append(',');                         // Confirmed
         if (hasShape)
         {
            ret.Append(centroid.X.ToString(CultureInfo.InvariantCulture)).Append(',');                     // Centroid X
            ret.Append(centroid.Y.ToString(CultureInfo.InvariantCulture)).Append(',');                     // Centroid Y
            ret.Append(areaObject.ToString(CultureInfo.InvariantCulture)).Append(',');                     // Area
            ret.Append(axisMajor.ToString(CultureInfo.InvariantCulture)).Append(',');                      // Length
            ret.Append(aspectRatio.ToString(CultureInfo.InvariantCulture)).Append(',');                    // Aspect ratio
            // The mean is scaled by 65535, which turns an intensity in the 0..1 range into a
            // 16-bit count to match the short header's "0-65535" column.
            ret.Append((intensityMean * 65535.0).ToString(CultureInfo.InvariantCulture)).Append(',');       // Fluorescence
            ret.Append(perimeter.ToString(CultureInfo.InvariantCulture)).Append(',');                      // Perimeter
         }
         else
         {
            // Five empty columns keep Fluorescence in its header position when there is no shape.
            ret.Append(",,,,,");               // Centroid X, Centroid Y, Area, Length, Aspect ratio
            ret.Append((intensityMean * 65535.0).ToString(CultureInfo.InvariantCulture)).Append(',');       // Fluorescence
            ret.Append(",");                   // Perimeter
         }
         // Commas are escaped as "\_"; the CSV-line constructor undoes this.
         ret.Append(comments.Replace(",", "\\_")).Append("\r\n");   // User comments
      }

      /// <summary>
      /// Full CSV report line, matching the columns of GetHeader().
      /// </summary>
      /// <param name="showId">True to write the ID; false to leave the ID column blank.</param>
      public void ToString(StringBuilder ret, bool showId)
      {
         if (showId)
            ret.Append(id).Append(',');
         else
            ret.Append(',');

         ret.Append(channel).Append(',');

         // Tile, Active and Confirmed are written only for the primary channel. When reading back,
         // the empty tile is what marks a secondary line.
         if (primary)
         {
            ret.Append(tile).Append(',');
            ret.Append(active).Append(',');
            ret.Append(confirmed).Append(',');
         }
         else
            ret.Append(",,,");

         if (hasShape)
         {
            ret.Append(areaObject.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(areaBounds.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(axisMajor.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(axisMinor.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(bounds.X.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(bounds.Y.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(bounds.Width.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(bounds.Height.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(centroid.X.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(centroid.Y.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(centroidWeighted.X.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(centroidWeighted.Y.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(centroidDisplacement.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(aspectRatio.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(circularity.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(extent.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(orientation.ToString(CultureInfo.InvariantCulture)).Append(',');
            ret.Append(perimeter.ToString(CultureInfo.InvariantCulture)).Append(',');
         }
         else
            ret.Append(",,,,,,,,,,,,,,,,,,");

         ret.Append(intensityMean.ToString(CultureInfo.InvariantCulture)).Append(',');
         ret.Append(intensityStdev.ToString(CultureInfo.InvariantCulture)).Append(',');
         ret.Append(intensityMin.ToString(CultureInfo.InvariantCulture)).Append(',');
         ret.Append(intensityQuartileLow.ToString(CultureInfo.InvariantCulture)).Append(',');
         ret.Append(intensityMedian.ToString(CultureInfo.InvariantCulture)).Append(',');
         ret.Append(intensityQuartileHigh.ToString(CultureInfo.InvariantCulture)).Append(',');
         ret.Append(intensityMax.ToString(CultureInfo.InvariantCulture)).Append(',');
         ret.Append(intensityIntegrated.ToString(CultureInfo.InvariantCulture)).Append(',');

         ret.Append(comments.Replace(",", "\\_")).Append("\r\n");
      }



      /// <summary>
      /// Parses a line from CSV from a previously written report.
      /// </summary>
      /// <param name="line">Single line in CSV format.</param>
      /// <param name="parentId">Value to assign to the ID number of the data result.  Caller is presumed to know
      /// this ID number, as each line of a presumed to be "tall" (as opposed to "wide") CSV format will read all
      /// data fields even from secondary channels.  In this case, "primary" will be false.</param>
      /// <param name="parentTile">Value to assign to the tile number of the data result.  Caller is presumed to know
      /// this tile number, as each line of a presumed to be "tall" (as opposed to "wide") CSV format will read all
      /// data fields even from secondary channels.  In this case, "primary" will be false.</param>
      public CalculatedMetrics_t(string line, int parentId, int parentTile, out bool success)
      {
         // String fields are in the last position.  Objects may or may not have bounding box info.
         // For the last double field (Intensity Integrated), we know that if there are less
         // string fields that this data line is invalid.
         string[] dataFields = line.Split(',');
         // A full line has 32 fields: 5 leading (ID, channel, tile, active, confirmed), 18 shape
         // fields, 8 intensity fields and the comment. Shape fields may be empty but their commas
         // still count, so a shorter line cannot be a report line.
         if (dataFields.Length < CSV_FIELDS)
         {
            success = false;
            return;
         }

         // ID.
         bool parsed = int.TryParse(dataFields[0], out id);
         if (!parsed)
            id = parentId;

         // Channel.
         success = ushort.TryParse(dataFields[1], out channel);
         if (!success)
            return;

         // Tile
         parsed = int.TryParse(dataFields[2], out tile);
         primary = parsed;
         if (!parsed)
            tile = parentTile;

         // Booleans.
         parsed = bool.TryParse(dataFields[3], out active);
         if (!parsed)
            active = false;
         // An unreadable Confirmed flag defaults to true, while an unreadable Active flag defaults
         // to false.
         parsed = bool.TryParse(dataFields[4], out confirmed);
         if (!parsed)
            confirmed = true;

         // Do we have bounding box information following the central centroid point?
         hasShape = double.TryParse(dataFields[dataFields.Length - 27], NumberStyles.Float, CultureInfo.InvariantCulture, out double value);

         // The array holds the trailing numeric fields plus one slot for the comment, which is why
         // the loop stops one short. With shape there are 26 numbers and the comment (27); without
         // shape there are 8 intensities and the comment (9).
         double[] doubleFields = new double[hasShape ? 27 : 9];
         // The "&=" means any single unparsable number clears success, but the parsing loop still
         // runs to the end.
         for (int i = 0; i < doubleFields.Length - 1; i++)
            success &= double.TryParse(dataFields[dataFields.Length - doubleFields.Length + i], NumberStyles.Float, CultureInfo.InvariantCulture, out doubleFields[i]);
         if (hasShape)
         {
            // With 27 slots, Length-27 is slot 0 and the intensities start at slot 18. Without
            // shape only the intensity offsets below are used.
            areaObject = doubleFields[doubleFields.Length - 27];
            areaBounds = doubleFields[doubleFields.Length - 26];
            axisMajor = doubleFields[doubleFields.Length - 25];
            axisMinor = doubleFields[doubleFields.Length - 24];
            bounds = new Rect2f(
                (float)doubleFields[doubleFields.Length - 23],
                (float)doubleFields[doubleFields.Length - 22],
                (float)doubleFields[doubleFields.Length - 21],
                (float)doubleFields[doubleFields.Length - 20]);
            centroid = new Point2f((float)doubleFields[doubleFields.Length - 19], (float)doubleFields[doubleFields.Length - 18]);
            centroidWeighted = new Point2f((float)doubleFields[doubleFields.Length - 17], (float)doubleFields[doubleFields.Length - 16]);
            centroidDisplacement = doubleFields[doubleFields.Length - 15];
            aspectRatio = doubleFields[doubleFields.Length - 14];
            circularity = doubleFields[doubleFields.Length - 13];
            extent = doubleFields[doubleFields.Length - 12];
            orientation = doubleFields[doubleFields.Length - 11];
            perimeter = doubleFields[doubleFields.Length - 10];
         }

         // Intensity Data.
         intensityMean = doubleFields[doubleFields.Length - CSV_SECONDARY];
         intensityStdev = doubleFields[doubleFields.Length - CSV_SECONDARY + 1];
         intensityMin = doubleFields[doubleFields.Length - CSV_SECONDARY + 2];
         intensityQuartileLow = doubleFields[doubleFields.Length - CSV_SECONDARY + 3];
         intensityMedian = doubleFields[doubleFields.Length - CSV_SECONDARY + 4];
         intensityQuartileHigh = doubleFields[doubleFields.Length - CSV_SECONDARY + 5];
         intensityMax = doubleFields[doubleFields.Length - CSV_SECONDARY + 6];
         intensityIntegrated = doubleFields[doubleFields.Length - CSV_SECONDARY + 7];

         // This reverses the escaping done when writing, where commas in comments become "\_" so
         // the split on ',' stays aligned.
         comments = dataFields[dataFields.Length - 1].Replace("\\_", ",");
      }

      /// <summary>
      /// Translates tile order for a stitched picture.  A tile not located at "tileOffset" (e.g., for montages) is translated
      /// to "tile" coordinates based on its position in "image" to position in the real montage.
      /// </summary>
      /// <param name="tile">Surface image tile number whose region is being translated.</param>
      /// <param name="imgsize">Pixel size of Experiment image height/width, or null if coordinate space is from original location in the microscope.</param>
      /// <param name="offset">Amount inside the perimeter, usually specified by minority filter list border exclusion, that defines where the
      /// scanned area starts (e.g., margins are excluded from the montage space and mapping coordinate space.)</param>
      /// <param name="config">Row/Col info needed to generate translated offsets.</param>
      /// <returns>Translated image offset for Mat region (imgsize == null) or in the full montage space (imgsize != null), which assumes that all
      /// contributing tiles have the same size.</returns>
      public static OpenCvSharp.Point CalculateStackOffset(int tile, Size? imgsize = null, Point? offset = null, ImageInformation_t config = null)
      {
         uint rowId;                                 // 0-based row accounting for zigzags.
         uint colId;                                 // 0-based column without accounting for zigzags.
         uint rows;                                  // Number of rows in the journal.
         uint cols;                                  // Number of cols in the journal.
         uint montageRow;
         uint montageCol;

         // Return result based on explicit tile identification, or when experimental data exists.
         // The stack offset is mostly useful to have the chance to overlay locations on the journal image.
         if (config.ScanDirection == ScanDirectionOptions_t.HorizontalLine ||
             config.ScanDirection == ScanDirectionOptions_t.HorizontalZigzag)
         {
            cols = config.ColumnTileCount;
            rows = config.RowTileCount;
         }
         else
         {
            rows = config.ColumnTileCount;
            cols = config.RowTileCount;
         }

         // Tiles are 1-based. With cols=4, tile 5 gives position within its scan line (5+3)%4 = 0
         // and line (5-1)/4 = 1. Despite the names, rowId is the position along a scan line and
         // colId is the scan line index.
         rowId = (uint)(tile + cols - 1) % cols;        // Column container (itself an acting row, e.g. "horizontal").
         colId = (uint)(tile - 1) / cols;               // Container stack acting column
         // In zigzag scans every odd scan line runs backwards, so its position is mirrored. For
         // example, with cols=4, position 0 becomes 3.
         if ((config.ScanDirection == ScanDirectionOptions_t.HorizontalZigzag ||
              config.ScanDirection == ScanDirectionOptions_t.VerticalZigzag) &&
             colId % 2 == 1)
            rowId = cols - 1 - rowId;

         // Account for user-specified montage anchor (where always tile #1 starts.)
         // For all anchors, map (r, c) locations from 10x grid data numbering to 1.25x view montage appearance.
         if (config.ScanDirection == ScanDirectionOptions_t.HorizontalLine ||
             config.ScanDirection == ScanDirectionOptions_t.HorizontalZigzag)
         {
            if (config.AnchorCorner == AnchorCornerOptions_t.TopRight)
            {
               montageCol = cols - 1 - rowId;
               montageRow = colId;
            }
            else if (config.AnchorCorner == AnchorCornerOptions_t.BottomLeft)
            {
               montageCol = rowId;
               montageRow = rows - 1 - colId;
            }
            else if (config.AnchorCorner == AnchorCornerOptions_t.BottomRight)
            {
               montageCol = cols - 1 - rowId;
               montageRow = rows - 1 - colId;
            }
            else
            {
               montageCol = rowId;
               montageRow = colId;
            }
         }
         else
         {
            if (config.AnchorCorner == AnchorCornerOptions_t.TopRight)
            {
               montageCol = rows - 1 - colId;
               montageRow = rowId;
            }
            else if (config.AnchorCorner == AnchorCornerOptions_t.BottomLeft)
            {
               montageCol = colId;
               montageRow = cols - 1 - rowId;
            }
            else if (config.AnchorCorner == AnchorCornerOptions_t.BottomRight)
            {
               montageCol = rows - 1 - colId;
               montageRow = cols - 1 - rowId;
            }
            else
            {
               montageCol = colId;
               montageRow = rowId;
            }
         }

         // Translate into a montage image coordinate system (i.e. is the tile above and to the left, so offsets are larger?)
         // Either returns offsets for the data space, or for the active specified tile Mat space with pixel offsets.
         if (!imgsize.HasValue)
            return new Point(montageCol, montageRow);
         else if (!offset.HasValue)
            return new Point(montageCol * imgsize.Value.Width, montageRow * imgsize.Value.Height);
         else
            return new Point(montageCol * (imgsize.Value.Width - 2 * offset.Value.X) - offset.Value.X,
                             montageRow * (imgsize.Value.Height - 2 * offset.Value.Y) - offset.Value.Y);
      }

      /// <summary>
      /// If a primary report is being made, check for positions of border offset.
      /// </summary>
      /// <returns>Border offset in pixels, limited to the image size.</returns>
      public static OpenCvSharp.Point CalculateBorderOffset(Size imgsize, Template_t config)
      {
         // Border offset is twice the maximum cell size, converted from microns to pixels.
         int borderOffsetPixels = (int)(2 * config.CellIdentificationParameters.SizeMicronsMax / config.ImageInformation.MicronPerPixelScale);
         return new Point(Math.Min(borderOffsetPixels, imgsize.Width), Math.Min(borderOffsetPixels, imgsize.Height));
      }

      /// <summary>
      /// Decurses a line of input from a CSV pasted into ID view's table.
      /// </summary>
      /// <param name="fields">Data values from "Save CSV" output.</param>
      /// <param name="markers">Known markers.  One value will be produced for each marker.</param>
      /// <returns>One entry per marker.</returns>
      /// <exception cref="ArgumentException">Given fields array is not properly sized for extraction.</exception>
      public static CalculatedMetrics_t[] ParseData(string[] fields, ushort[] markers)
      {
         // The minimum length is 8 fixed fields plus three per-marker columns (mean, max,
         // integrated). The last two fields are the centroid.
         if (fields.Length < 8 + markers.Length * 3)
            throw new ArgumentException("Line too short.");

         // Process a line of output, returning 1 instance for each marker channel.
         CalculatedMetrics_t[] ret = new CalculatedMetrics_t[Math.Max(1, markers.Length)];

         // Look for index of bright marker.
         int brightId = -1;
         for (int i = 0; i < markers.Length; i++)
            if (markers[i] == 5)
            {
               brightId = i;
               break;
            }

         // Parse one entry per marker, or a single unmarked entry when there are no markers.
         for (int i = 0; i < ret.Length; i++)
            ret[i] = new CalculatedMetrics_t(fields, markers, i, brightId);

         return ret;
      }

      /// <summary>
      /// Loads from string fields.
      /// </summary>
      /// <param name="i">Index of the marker to load.</param>
      /// <param name="brightId">Index of the brightness marker, or -1 if none.</param>
      private CalculatedMetrics_t(string[] fields, ushort[] markers, int i, int brightId)
      {
         id = int.Parse(fields[0]);
         channel = (i >= markers.Length) ? (ushort)65535 : markers[i];
         active = true;
         comments = "";

         // Only the first marker is primary and carries shape, area and perimeter.
         primary = (i == 0);
         hasShape = (i == 0);

         areaBounds = double.Parse(fields[1]);
         bounds = new Rect2f(0, 0, float.Parse(fields[3]), float.Parse(fields[4]));
         centroid = new Point2f(float.Parse(fields[fields.Length - 2]), float.Parse(fields[fields.Length - 1]));

         // Area, perimeter for class parent.
         if (i == 0)
         {
            areaObject = double.Parse(fields[2]);
            perimeter = double.Parse(fields[5]);
            circularity = perimeter / (Math.PI * double.Parse(fields[6]));
         }

         // The per-marker columns skip the brightness marker, so markers after it shift one column
         // to the left (j=1). With no brightness marker (-1), none shift.
         int j;
         if (brightId < 0 || i < brightId)
            j = 0;
         else
            j = 1;
         int k = 7 + (i - j);
         if (i != brightId)
         {
            intensityMean = double.Parse(fields[k + 0 * (markers.Length)]);
            intensityMax = double.Parse(fields[k + 1 * (markers.Length)]);
            intensityIntegrated = double.Parse(fields[k + 2 * (markers.Length)]);
         }
         if (i != 0)
         {
            // The area and median blocks have no column for marker 0, hence the -1 and -2 shifts.
            // Marker 0's area comes from fields[2] instead.
            areaObject = double.Parse(fields[k + 3 * markers.Length - 1]);
            intensityMedian = double.Parse(fields[k + 4 * markers.Length - 2]);
         }
         if (i == brightId)
         {
            intensityMean = double.Parse(fields[fields.Length - 4]);
            intensityIntegrated = double.Parse(fields[fields.Length - 3]);
         }
      }

      /// <summary>
      /// Extracts from a connected component labeling data set.  Most attributes exist in the one image's monochrome region,
      /// but some are available only from data that is common across all images such as unique thumbnail bounding box.
      /// </summary>
      /// <param name="roi">Bounding box in raw high res image of the mask region.</param>
      /// <param name="thumbRoi">Bounding box in the thumbnail image of the mask region.</param>
      /// <param name="contour">Convex hull of the object.</param>
      /// <param name="region">Monochrome CV_32F component image (obtainable from e.g. Exp.Images[i]), presumably from stats.)</param>
      /// <param name="mask">OpenCV Theshold/Floodfill mask (API actually returns a Mat of type CV_32SC1, requiring a different call to OpenCV to convert depth to CV_8UC1 for this member function.)</param>
      /// <param name="ident">"Primary" object mask ID BGR from image calc.  Secondary object gets the same ID.  Within Cell Classifier, this number includes
      /// implicit multiplication by image height to guarantee no collisions across image class members (but within a channel.)</param>
      /// <param name="metadata">File name metadata, including tile and channel parsed from microscope data.</param>
      /// <param name="stackOffset">Translated Thumb, 2xRaw & MergedImageDisplayViewModel.OriginalImageSize-sized Tile:{1..N} to coordinate space.  Montage-scale pixels over map image.</param>
      /// <param name="isPrimary">Is this a primary data channel, defined by single layer filters on section.ExperimentBrightness?</param>
      /// <param name="config">Row/Col info needed to generate raw offsets.</param>
      public CalculatedMetrics_t(Rect roi, Rect thumbRoi, Point[] contour, Mat region, Mat mask,
                                 int ident, ExperimentMetadata_t metadata, Point stackOffset, bool isPrimary, ImageInformation_t config)
      {
         id = ident;
         active = true;
         confirmed = true;
         comments = "";

         primary = isPrimary;
         hasShape = contour != null;
         tile = metadata.tile;
         channel = metadata.channel;

         // Offset original Mats and contour points for BBox and centroid metrics.  Regional centroid is a Moments() call.
         double r = config.MicronPerPixelScale;

         // The ROIs are shifted into montage coordinates before converting to microns, so bounds
         // and centroids share a space across tiles.
         boundsThumb = thumbRoi.Add(stackOffset);
         boundsRaw = roi.Add(stackOffset);
         bounds = new Rect2f((float)(boundsRaw.X * r), (float)(boundsRaw.Y * r), (float)(boundsRaw.Width * r), (float)(boundsRaw.Height * r));
         areaBounds = bounds.Width * bounds.Height;

         // Calculate geometric moments specific to object centroids, volumes, etc.
         Moments pixIC = Cv2.Moments(region, false);
         // M00 of the intensity image is the sum of pixel values, which is the integrated
         // intensity.
         intensityIntegrated = pixIC.M00;
         if (contour != null) // only when process child field report.
         {
            Moments pixC = Cv2.Moments(mask, true);               // Moments of the binary mask.
            perimeter = Cv2.ArcLength(contour, true) * r;
            areaObject = pixC.M00 * r * r;
            extent = (areaBounds < 1e-20) ? 1 : areaObject / areaBounds;
            // Adding 1e-20 to the divisor avoids division by zero for an empty mask, giving a
            // centroid at the ROI origin instead of NaN.
            Point2f centroidC = new Point2f((float)(pixC.M10 * r / (pixC.M00 + 1e-20)), (float)(pixC.M01 * r / (pixC.M00 + 1e-20)));
            Point2f centroidIC = new Point2f((float)(pixIC.M10 * r / (pixIC.M00 + 1e-20)), (float)(pixIC.M01 * r / (pixIC.M00 + 1e-20)));
            // The moment centroids are relative to the thumbnail crop that the mask and region
            // cover, so the crop's location in microns is added to place them on the map.
            centroid = centroidC + new Point2f((float)(boundsThumb.X * r), (float)(boundsThumb.Y * r));
            centroidWeighted = centroidIC + new Point2f((float)(boundsThumb.X * r), (float)(boundsThumb.Y * r));
            centroidDisplacement = Point2f.Distance(centroid, centroidWeighted);

            // Calculate axes lengths from the second order moments of the region: d0 and d1 are 16
            // times the eigenvalues of its covariance, so their roots are the full axis lengths (a
            // disc of diameter D gives D).
            double d0 = 8.0 / (pixIC.M00) * (pixIC.Mu20 + pixIC.Mu02 + Math.Sqrt(4.0 * pixIC.Mu11 * pixIC.Mu11 + (pixIC.Mu20 - pixIC.Mu02) * (pixIC.Mu20 - pixIC.Mu02)));
            double d1 = 8.0 / (pixIC.M00) * (pixIC.Mu20 + pixIC.Mu02 - Math.Sqrt(4.0 * pixIC.Mu11 * pixIC.Mu11 + (pixIC.Mu20 - pixIC.Mu02) * (pixIC.Mu20 - pixIC.Mu02)));
            // Rounding can make d1 slightly negative, and M00 = 0 gives NaN. Both cases are
            // clamped to 0 before taking Math.Sqrt.
            if (d0 < 1e-20 || double.IsNaN(d0))
               d0 = 0.0;
            if (d1 < 1e-20 || double.IsNaN(d1))
               d1 = 0.0;
            if (d0 > d1)
            {
               axisMinor = Math.Sqrt(d1) * r;
               axisMajor = Math.Sqrt(d0) * r;
            }
            else
            {
               axisMinor = Math.Sqrt(d0) * r;
               axisMajor = Math.Sqrt(d1) * r;
            }

            // A zero minor axis gives an aspect ratio of 0 rather than infinity.
            aspectRatio = (axisMinor < 1e-20) ? 0.0 : axisMajor / axisMinor;

            // Calculate shape orientation using statistical moments of the region.
            orientation = Math.Atan2(2 * pixIC.Mu11, pixIC.Mu20 - pixIC.Mu02) / 2;

            if (pixIC.M00 < 1e-20)
               circularity = 0;
            else
               circularity = perimeter / (Math.PI * axisMajor);
         }

         // Build intensity vector out of unique mask pixels (from bounding box ROI).
         region.GetArray(out float[] regionPixelValues);
         mask.GetArray(out byte[] maskValues);
         // The mask is indexed in step with the region pixels, so both must cover the same ROI and
         // pixel count.
         if (regionPixelValues.Length != maskValues.Length)
            throw new LoggingException_t(GlobalizationResources.OpenCvRegionMaskMismatch, LogCode.ErrOpenCV);

         int pixCount = 0;
         for (int i = 0; i < maskValues.Length; i++)
            if (maskValues[i] != 0)
               pixCount++;
         // An empty mask is an error unless a compare file is set, in which case the intensity
         // statistics are zeroed and the method returns.
         if (pixCount == 0 && string.IsNullOrEmpty(Algorithm_t.Settings.CompareFile))
            throw new LoggingException_t(GlobalizationResources.OpenCvPositiveAreaZeroMask, LogCode.ErrOpenCV);

         if (pixCount == 0)
         {
            intensityMin = intensityQuartileLow = intensityMedian = intensityQuartileHigh = intensityMax = intensityMean = intensityStdev = 0.0;
            return;
         }

         double[] subArray = new double[pixCount];
         pixCount = 0;
         for (int i = 0; i < regionPixelValues.Length; i++)
            if (maskValues[i] != 0)
            {
               subArray[pixCount] = regionPixelValues[i];
               pixCount++;
            }
         // The pixels are sorted so that min, max and the quartiles can be read by position. For
         // example, 8 pixels give positions 2, 4 and 6.
         Array.Sort(subArray);

         // Populate statistical metrics pixel array.
         intensityMin = subArray[0];
         intensityQuartileLow = Algorithms.Interpolate(subArray, subArray.Length / 4.0);
         intensityMedian = Algorithms.Interpolate(subArray, subArray.Length / 2.0);
         intensityQuartileHigh = Algorithms.Interpolate(subArray, 3.0 * subArray.Length / 4.0);
         intensityMax = subArray[subArray.Length - 1];
         intensityMean = Algorithms.Mean(subArray, 0, subArray.Length);
         intensityStdev = Algorithms.Variance(subArray, intensityMean, 0, subArray.Length);
         intensityStdev = Math.Sqrt(intensityStdev);        // Variance returns 2nd moment, not StdDev.
      }
   }
}
