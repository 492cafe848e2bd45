using WelviTix.Models;
using WelviTix.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelviTix.CellIdentification
{
   /// <summary>
   /// A set of experiments across multiple (channels) is identified as a stitcheable map.
   /// </summary>
   public class ExperimentSet_t
   {
      /// <summary>
      /// Individually identified channels across A,B images forming the map.
      /// </summary>
      public readonly ExperimentMetadata_t[] experiments = null;

      /// <summary>
      /// Was this set built from multiple tiles?
      /// </summary>
      public readonly bool isStitched = false;

      /// <summary>
      /// Test representation.
      /// </summary>
      public override string ToString()
      {
         var ret = new StringBuilder();
         ToString(ret);
         return ret.ToString();
      }

      #region Routines --------------------------------------------------------------------
      /// <summary>
      /// Print to string buffer.
      /// </summary>
      public void ToString(StringBuilder ret)
      {
         // This throws if experiments is null; all the shown constructors set it to an array,
         // possibly an empty one.
         if (experiments.Length == 0)
            ret.Append("ExperimentSet[empty]");
         else
         {
            // These sentinels assume tile numbers between -99999 and 99999.
            int tileMin = 99999, tileMax = -99999;
            List<ushort> chanTotal = new List<ushort>(5);
            for (int i = 0; i < experiments.Length; i++)
            {
               tileMin = Math.Min(experiments[i].tile, tileMin);
               tileMax = Math.Max(experiments[i].tile, tileMax);
               if (!chanTotal.Contains(experiments[i].channel))
                  chanTotal.Add(experiments[i].channel);
            }

            ret.Append("ExperimentSet[Chans[");
            for (int i = 0; i < chanTotal.Count; i++)
            {
               ret.Append(chanTotal[i]);
               if (i != chanTotal.Count - 1)
                  ret.Append(' ');
            }
            ret.Append("] - Tiles ").Append(tileMin).Append(" to ").Append(tileMax);
            ret.Append(']');
         }
      }

      /// <summary>
      /// Unique channels in this set, in ascending order.
      /// </summary>
      public ushort[] GetChannelList()
      {
         List<ushort> channels = new List<ushort>();
         for (int i = 0; i < experiments.Length; i++)
            if (!channels.Contains(experiments[i].channel))
               channels.Add(experiments[i].channel);
         channels.Sort();
         return channels.ToArray();
      }

      /// <summary>
      /// Groups the experiments by channel, one array per channel in ascending channel order.
      /// </summary>
      public ExperimentMetadata_t[][] DistributeExperimentsToChannels()
      {
         List<ushort> channels = new List<ushort>();
         List<List<ExperimentMetadata_t>> groups = new List<List<ExperimentMetadata_t>>();
         for (int i = 0; i < experiments.Length; i++)
         {
            int index = channels.IndexOf(experiments[i].channel);
            if (index < 0)
            {
               channels.Add(experiments[i].channel);
               groups.Add(new List<ExperimentMetadata_t>() { experiments[i] });
            }
            else
               groups[index].Add(experiments[i]);
         }
         // The groups stay in first-seen order while the channels are sorted, so each slot is
         // filled by matching a group's first channel. Every group holds a single channel, so each
         // slot is filled exactly once.
         channels.Sort();

         ExperimentMetadata_t[][] ret = new ExperimentMetadata_t[groups.Count][];
         for (int c = 0; c < channels.Count; c++)
            foreach (List<ExperimentMetadata_t> group in groups)
               if (group[0].channel == channels[c])
                  ret[c] = group.ToArray();
         return ret;
      }

      #endregion Routines -----------------------------------------------------------------

      #region Constructors -----------------------------------------------------------------

      /// <summary>
      /// Blank construction.
      /// </summary>
      public ExperimentSet_t()
      {
         experiments = new ExperimentMetadata_t[0];
         isStitched = false;
      }

      /// <summary>
      /// Private internal-use constructor for unifying experiments.
      /// </summary>
      /// <param name="exp">Experiments from same channel.</param>
      private ExperimentSet_t(ExperimentMetadata_t[] exp, bool stitch)
      {
         experiments = exp;
         isStitched = stitch;
      }

      /// <summary>
      /// Primary data constructor from on-disk parse.
      /// Assumes TIFF file data isn't mangled and which is is evenly spread across chanExpect if given.
      /// </summary>
      /// <param name="files">File names compliant with FilePattern_t.FormatFilter string format.</param>
      /// <param name="filterExt">True if file extension (dot in last item when split by file separators, or full "path/file" string filter required.</param>
      /// <param name="tileTotal">Total number of tiles, multipler to Chip 1 and Filter A 1 files for real tile offset.</param>
      /// <param name="pattern">Result of FilePattern construction (e.g. .FilterFile().)</param>
      /// <param name="chanExpect">Number of expected channels.  -1 if not known (when creating a template.)</param>
      public ExperimentSet_t(string[] files, bool filterExt, uint tileTotal, FilePattern_t pattern, int chanExpect = -1)
      {
         List<ExperimentMetadata_t> used = new List<ExperimentMetadata_t>();
         for (int f = 0; f < files.Length; f++)
         {
            // Files whose names do not match the pattern are dropped silently.
            ExperimentMetadata_t trial = new ExperimentMetadata_t(files[f], filterExt, tileTotal, pattern, chanExpect);
            if (!string.IsNullOrEmpty(trial.parseError))
               continue;
            used.Add(trial);
         }
         experiments = used.ToArray();
         isStitched = false;
      }

      /// <summary>
      /// Compiles a list of ExperimentSet_t, where a set is a unique group of experiments in the same map.
      /// </summary>
      /// <param name="stitch">True if tiles to bebound together, false if not.  If false, it is assumed that data is from multiple, independent sources as opposed to a montage.</param>
      /// <returns>Experiment sets built from the given experiments.</returns>
      public static ExperimentSet_t[] SplitExperiments(ExperimentMetadata_t[] origset, bool stitch)
      {
         // Get number of tiles from the parsed experiment with the actual data.
         ImageInformation_t imgInfo = TemplateManagerModel.templateSettings.ImageInformation;

         // Experiments are added to the set of their map; a set is created for each new map.
         List<List<ExperimentMetadata_t>> sets = new List<List<ExperimentMetadata_t>>();
         // A map holds RowTileCount*ColumnTileCount tiles: tiles 1 to that count are the first
         // map, and the "b1_"/"a2_" tile offset places the second map's tiles after them.
         long mapTiles = imgInfo.RowTileCount * imgInfo.ColumnTileCount;
         foreach (ExperimentMetadata_t ex in origset)
         {
            bool foundMatch = false;
            foreach (List<ExperimentMetadata_t> exfind in sets)
            {
               if ((ex.tile - 1) / mapTiles != (exfind[0].tile - 1) / mapTiles)
                  continue;
               foundMatch = true;

               // When stitching, the experiment is copied to every tile of the map.
               if (stitch)
               {
                  // When stitching, each experiment is replicated across
                  // RowTileCount*ColumnTileCount consecutive tiles starting at its own tile. For
                  // example, tile 1 on a 3x4 grid gives tiles 1 to 12.
                  for (int i = ex.tile; i <= ex.tile - 1 + imgInfo.RowTileCount * imgInfo.ColumnTileCount; i++)
                     exfind.Add(new ExperimentMetadata_t(ex, i));
               }
               else
                  exfind.Add(ex);
               break;
            }

            if (!foundMatch && !stitch)
               sets.Add(new List<ExperimentMetadata_t>() { ex });
            else if (!foundMatch)
            {
               // New stitched set with the experiment copied to every tile of the map.
               List<ExperimentMetadata_t> found = new List<ExperimentMetadata_t>();
               for (int i = ex.tile; i <= ex.tile - 1 + imgInfo.RowTileCount * imgInfo.ColumnTileCount; i++)
                  found.Add(new ExperimentMetadata_t(ex, i));
               sets.Add(found);
            }
         }

         int outIndex = 0;
         ExperimentSet_t[] experiments = new ExperimentSet_t[sets.Count];
         foreach (List<ExperimentMetadata_t> s in sets)
         {
            experiments[outIndex] = new ExperimentSet_t(s.ToArray(), stitch);
            outIndex++;
         }
         return experiments;
      }

      #endregion Constructors -------------------------------------------------------------

   }
}
