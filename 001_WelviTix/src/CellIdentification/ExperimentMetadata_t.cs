using WelviTix.Models;
using WelviTix.Utilities;
using System;
using System.Text;

namespace WelviTix.CellIdentification
{
   /// <summary>
   /// An actual map data project surface image patches across multiple channels forms a map.
   /// </summary>
   public class ExperimentMetadata_t
   {
      /// <summary>
      /// File name with path of the experiment.
      /// </summary>
      public readonly string fileName;

      /// <summary>
      /// Indicates result from FilterFile() call during constructor.  Empty when the file name was parsed successfully.
      /// </summary>
      public readonly string parseError;

      /// <summary>
      /// What channel maps to this experiment?
      /// </summary>
      public readonly ushort channel;

      /// <summary>
      /// What tile maps to this experiment, ID already accounted for A2 cassette.?
      /// </summary>
      public readonly int tile;

      /// <summary>
      /// Compare only with respect to tile number (e.g. all channels matching).
      /// </summary>
      /// <param name="other"></param>
      /// <returns></returns>
      public bool EqualsExceptChannel(ExperimentMetadata_t other)
      {
         return tile == other.tile;
      }

      /// <summary>
      /// Test representation.
      /// </summary>
      public override string ToString()
      {
         var ret = new StringBuilder();
         ToString(ret);
         return ret.ToString();
      }

      /// <summary>
      /// Print to string buffer.
      /// </summary>
      public void ToString(StringBuilder ret)
      {
         ret.Append("Experiment[Chan ").Append(channel).Append(", Tile ").Append(tile).Append(']');
      }

      /// <summary>
      /// Blank experiment.
      /// </summary>
      public ExperimentMetadata_t()
      {
         fileName = "None";
         parseError = "";
         channel = 0;
         tile = 0;
      }

      /// <summary>
      /// Cheap deep copy of experiment with new tile number.
      /// Used to initialize channels per tile for FindCells() with StitchFragments().
      /// </summary>
      /// <param name="stitch">Tile set to copy.</param>
      /// <param name="t">New tile ID.</param>
      public ExperimentMetadata_t(ExperimentMetadata_t stitch, int t)
      {
         fileName = stitch.fileName;
         parseError = stitch.parseError;
         channel = stitch.channel;
         tile = t;
      }

      /// <summary>
      /// Initialize from concatenation of biotek path and filename.  Undesireable.
      /// </summary>
      public ExperimentMetadata_t(string biotek)
      {
         string[] toks = biotek.Split(' ');
         // Fewer than three space-separated tokens produce a placeholder name. Channel 65535 marks
         // an unknown channel.
         fileName = (toks.Length < 3) ? "[Invalid]" : "V" + toks[1] + toks[2];
         parseError = "";
         channel = 65535;
         tile = 0;
      }


      // ------------------------------------------------------------------------------------------
      // Constructor methods build FormatString_t parsing metadata for each file.
      // ------------------------------------------------------------------------------------------


      /// <summary>
      /// Constructor for a single file with a known channel.  The tile is 1, offset by tileOffset for "b1_" and "a2_" files.
      /// </summary>
      public ExperimentMetadata_t(string file, uint tileOffset, int chanExpect)
      {
         fileName = file;
         parseError = "";
         channel = (ushort)chanExpect;
         tile = 1;
         // Names containing "b1_" or "a2_" are placed after a preceding block of tiles by adding
         // the tile offset. The check is case-insensitive.
         if ((fileName.ToLowerInvariant().Contains("b1_") || fileName.ToLowerInvariant().Contains("a2_")) && tile > 0)
         {
            tile += (int)tileOffset;
         }
      }

      /// <summary>
      /// Constructor from a specific expected image formatting parser (and whether file extensions are used or not.)
      /// "Stitched" image channels are populated directly with the number of tiles provides; an additional offset is
      /// needed for images from a 96-well plate.
      /// </summary>
      /// <param name="file">Experimental data mappable to the user template location.  Usually a string formed by concatenating DeviceStorage.LocalApplicationData + "/tile_#_file".</param>
      /// <param name="filterExt">True if file extension matching should be also made.</param>
      /// <param name="tileTotal">Number of tiles in the map - multiplier to [tile] B1 and A2 tiles - normally equals RowTileCount * ColTileCount.</param>
      /// <param name="pattern">Definition of how filenames are parsed.</param>
      /// <param name="chanExpect">Number of expected channels so that even numbering can be used;  -1 when not known (e.g. when creating a template.)</param>
      public ExperimentMetadata_t(string file, bool filterExt, uint tileTotal, FilePattern_t pattern, int chanExpect = -1)
      {
         fileName = file;

         // Scan filename against a list of recognized parser formats.  Can still fail, in which case this
         // is not an experimental data image and this surface image entry should be discarded.
         bool b = pattern.FilterFile(file, filterExt, chanExpect, out tile, out int chan);
         channel = (ushort)chan;
         parseError = b ? "" : "File filter failed.";

         // The "tile > 0" guard keeps an unparsed tile 0 from being shifted.
         if ((fileName.ToLowerInvariant().Contains("b1_") || fileName.ToLowerInvariant().Contains("a2_")) && tile > 0)
         {
            tile += (int)tileTotal;
         }
      }
   }
}
