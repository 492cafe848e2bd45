using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using WelviTix.Utilities;
using WelviTix.Resources.GlobalizationResources;

namespace WelviTix.CellIdentification
{
	public class FilePattern_t
	{
		public string Extension = null;
		public char Separator = '_';
		public ConjoinedTileChannel_t Conjoined = ConjoinedTileChannel_t.ConjoinedNone;

		public FieldMeta_t[] Fields = null;
		public string ExampleFileName = null;

		private static readonly char[] FILE_SEPARATORS = { '_', '-', ' ', ':', ';', '=' };

		/// <summary>
		/// Initialize a blank filter
		/// </summary>
		public FilePattern_t()
		{
			Extension = "";
			Separator = '_';
			Conjoined = ConjoinedTileChannel_t.ConjoinedNone;
			Fields = new FieldMeta_t[0];
			ExampleFileName = "";
		}

		/// <summary>
		/// Initialize a filter based on file search in a path
		/// </summary>
		/// <param name="fileBase">Base file of search, usually a .jpg or .tiff, may not reference folders</param>
		public FilePattern_t(string fileBase, int rowExpect, int colExpect, int chanExpect) : this(App.PlatformInterface.EnumerateFiles(fileBase), fileBase, rowExpect, colExpect, chanExpect)
		{
		}

		public FilePattern_t(string[] files, string exampleFile, int rowExpect, int colExpect, int chanExpect)
		{
			if (files == null)
				throw new LoggingException_t(GlobalizationResources.FileWizardFolderAccess, LogCode.ErrAccessFolder);
			if (files.Length == 0)
				throw new LoggingException_t(GlobalizationResources.FileWizardFolderAccess, LogCode.ErrAccessFolder);
			if (rowExpect < 1 || colExpect < 1)
				throw new LoggingException_t(GlobalizationResources.FileWizardBadImageSizing, LogCode.ErrFileWizard);

			int expectTiles = rowExpect * colExpect;
			Extension = Path.GetExtension(exampleFile);
			ExampleFileName = Path.GetFileNameWithoutExtension(exampleFile);

			/// Determine file pattern
			////////////////////////////

			// Separator to use
			Separator = FILE_SEPARATORS[0];
			Conjoined = ConjoinedTileChannel_t.ConjoinedNone;
			// Ties keep the earlier separator, and a score of zero leaves '_'. Conjoined ends up
			// reflecting the last file in the last pass that matched a suffix. Otherwise it stays
			// ConjoinedNone.
			int bestScore = 0;
			for (int sepI = 0; sepI < FILE_SEPARATORS.Length; sepI++)
			{
				int score = 0;
				foreach (string file in files)
				{
					string tempString = Path.GetFileNameWithoutExtension(file);
					for (int j = 0; j < tempString.Length; j++)
						score += tempString[j] == FILE_SEPARATORS[sepI] ? 1 : 0;

					// Look for Zeiss-conjoined pattern
					if (tempString.ToLowerInvariant().EndsWith("s1c1"))
						Conjoined = ConjoinedTileChannel_t.ConjoinedZeiss;
					// Look for Nikon-conjoined pattern
					else if (tempString.ToLowerInvariant().EndsWith("0000c1"))
						Conjoined = ConjoinedTileChannel_t.ConjoinedNikon;
					// Look for TF-conjoined pattern
					else if (tempString.ToLowerInvariant().EndsWith("f00d0"))
						Conjoined = ConjoinedTileChannel_t.ConjoinedThermoFisher;
				}

				// Winner is one with most separators of each type
				if (score > bestScore)
				{
					bestScore = score;
					Separator = FILE_SEPARATORS[sepI];
				}
			}

			// Find integers separated by above
			List<int> expects = new List<int>();
			List<List<TaggedInt>> vals = new List<List<TaggedInt>>();
			foreach (string file in files)
			{
				string tempString = Path.GetFileNameWithoutExtension(file);
				// Conjoined must already be settled before this point, because CorrectConjoined
				// inserts a separator before the channel or field letter. That is what makes a
				// name like "s1c1" split into two parts.
				tempString = CorrectConjoined(tempString);
				string[] ps = tempString.Split(Separator);

				for (int i = 0; i < ps.Length; i++)
				{
					// Allocate slot if needed
					if (expects.Count <= i)
					{
						// With 10 files the budget is 5. The position is discarded on the fifth
						// file that has no digits at that spot.
						expects.Add(files.Length / 2);
						vals.Add(new List<TaggedInt>());
					}

					// If already declared invalid
					if (expects[i] <= 0)
						continue;

					List<TaggedInt> vlist = vals[i];

					// Find integer
					tempString = Regex.Match(ps[i], @"\d+").Value;
					if (!int.TryParse(tempString, out int j))
					{
						expects[i]--;
						continue;
					}

					TaggedInt vi = new TaggedInt(j);
					// Only a negative result means a new value. The upper bound test can never
					// trip, since IndexOf returns an index below Count.
					int indexOf = vlist.IndexOf(vi);
					if (indexOf < 0 || indexOf >= vlist.Count)
					{
						vi.count++;
						vlist.Add(vi);
					}
					else
						vlist[indexOf].count++;
				}
			}

			// Reduce list to proper tests
			int[] retMin = new int[vals.Count];
			int[] retMax = new int[vals.Count];
			int[] retMissing = new int[vals.Count];
			double[] retAverage = new double[vals.Count];
			for (int i = 0; i < vals.Count; i++)
			{
				List<TaggedInt> vlist = vals[i];

				// If no valid detect
				if (expects[i] <= 0 || vlist.Count <= 0)
				{
					expects[i] = 0;
					continue;
				}

				vlist.Sort();
				retMin[i] = vlist[0].value;
				retMax[i] = vlist[vals[i].Count - 1].value;
				// This is the count of distinct values minus the span. It is zero when every value
				// from min to max occurs, and negative when there are gaps. For values {1,2,4}: 3
				// - (1+4-1) = -1.
				retMissing[i] = vlist.Count - (1 + retMax[i] - retMin[i]);
				int sum = 0;
				foreach (TaggedInt vi in vlist)
					sum += vi.count;
				// This is the mean number of files per distinct value. For 24 files over 6 tile
				// values it is 4.0, which the scoring compares against files.Length / expected
				// count.
				retAverage[i] = (double)sum / vlist.Count;
			}

			// Assign possible types of feature
			FieldMeta_t[] types = new FieldMeta_t[(int)TaggedField_t.FieldCount];
			bool[] inUse = new bool[(int)TaggedField_t.FieldCount];
			for (int featureType = 0; featureType < types.Length; featureType++)
			{
				types[featureType] = new FieldMeta_t();

				// Declare expected numbers
				int expectTilesI;
				int[] ignoreI;
				switch (featureType)
				{
					// The tile field is scored before the channel field. The channel case reads
					// inUse of FieldTile, so the enum order of these values matters.
					case (int)TaggedField_t.FieldTile:
						expectTilesI = expectTiles;
						ignoreI = new int[0];
						break;
					case (int)TaggedField_t.FieldRow:
					case (int)TaggedField_t.FieldColumn:
						inUse[featureType] = false;
						continue;
					case (int)TaggedField_t.FieldChannel:
						// At least 2 is expected, so a single-channel request still rejects a
						// position that holds a constant value. CalculateMatch returns -baseScore
						// when only one distinct value appears.
						expectTilesI = Math.Max(2, chanExpect);
						// This stops the channel from claiming the same name position the tile
						// field already took.
						if (inUse[(int)TaggedField_t.FieldTile])
							ignoreI = new int[1] { (int)TaggedField_t.FieldTile };
						else
							ignoreI = new int[0];
						break;
					default:
						throw new LoggingException_t(GlobalizationResources.FileWizardFieldType, LogCode.ErrFileWizard);
				}

				// Find our field of greatest match
				for (int i = 0; i < expects.Count; i++)
				{
					// We cannot determine a field if it DNE
					if (expects[i] <= 0)
						continue;

					// If already assigning to this param, skip
					bool flagContinue = true;
					foreach (int ignore in ignoreI)
					{
						if (types[ignore].Param == i)
						{
							flagContinue = false;
							break;
						}
					}
					if (!flagContinue)
						continue;

					// Calculate primary score
					int k = retMax[i] - retMin[i] + 1;
					// Range matching the expected count scores up to 11, and a gap-free range adds
					// 3. Files-per-value agreeing with files.Length / expected adds up to 7. For
					// example, with 4x4 tiles, 3 channels and 48 files, a tile position 1..16 with
					// 3 files each scores 11 + 3 + 7 = 21.
					int matchScore = CalculateMatch(expectTilesI, k, 11);
					if (retMissing[i] == 0)
						matchScore += 3;
					k = (int)Math.Round(retAverage[i]);
					matchScore += CalculateMatch(files.Length / expectTilesI, k, 7);

					// Is this the best match yet?
					if (matchScore < types[featureType].Score)
						continue;

					// This is the best match for the assumed feature
					types[featureType].Kind = (TaggedField_t)featureType;
					types[featureType].Offset = retMin[i];
					types[featureType].Param = i;
					types[featureType].Score = matchScore;
				}

				// Is this feature actually found?
				inUse[featureType] = (int)types[featureType].Kind == featureType;
			}

			// Pack our features to return
			if (inUse[(int)TaggedField_t.FieldTile])
			{
				// When present, the tile field always comes first in Fields, followed by the
				// channel field.
				Fields = new FieldMeta_t[inUse[(int)TaggedField_t.FieldChannel] ? 2 : 1];
				Fields[0] = types[(int)TaggedField_t.FieldTile];
				if (inUse[(int)TaggedField_t.FieldChannel])
					Fields[1] = types[(int)TaggedField_t.FieldChannel];
			}
			else if (inUse[(int)TaggedField_t.FieldChannel])
			{
				Fields = new FieldMeta_t[1];
				Fields[0] = types[(int)TaggedField_t.FieldChannel];
			}
			else
				Fields = new FieldMeta_t[0];
		}

		/// <summary>
		/// The result is +baseScore for an exact match and half of it within a factor of 4 either
		/// way. It is negative for zero, or for one value when more were expected, and 0 otherwise.
		/// For instance, CalculateMatch(16, 5, 11) gives 5 because 4 &lt; 5 &lt; 64.
		/// </summary>
		private static int CalculateMatch(int valExpect, int valActual, int baseScore)
		{
			if (valActual <= 0)
				return -baseScore;
			if (valActual == 1 && valExpect > 1)
				return -baseScore;

			if (valActual == valExpect)
				return baseScore;

			if (valActual > valExpect / 4 && valActual < valExpect * 4)
				return baseScore / 2;

			return 0;
		}

		/// <summary>
		/// Splitting here uses the Conjoined and Separator fields, so it has to run the same way
		/// during detection, filtering and templating. Otherwise part indices in Fields would stop
		/// lining up.
		/// </summary>
		private string CorrectConjoined(string tempString)
		{
			int indexOf;

			// Zeiss-conjoined pattern "0c1"
			if (Conjoined == ConjoinedTileChannel_t.ConjoinedZeiss || Conjoined == ConjoinedTileChannel_t.ConjoinedNikon)
			{
				indexOf = tempString.ToLowerInvariant().LastIndexOf('c');
				return indexOf < 0 ? tempString : tempString.Substring(0, indexOf) + Separator + tempString.Substring(indexOf);
			}

			// TF pattern "0f0d0"
			if (Conjoined == ConjoinedTileChannel_t.ConjoinedThermoFisher)
			{
				// A separator followed by "z" has the separator removed. This merges that part
				// into the previous one so later part indices don't shift.
				indexOf = tempString.ToLowerInvariant().LastIndexOf(Separator + "z");
				tempString = indexOf < 0 ? tempString : tempString.Substring(0, indexOf) + tempString.Substring(indexOf + 1);
				indexOf = tempString.ToLowerInvariant().LastIndexOf('d');
				tempString = indexOf < 0 ? tempString : tempString.Substring(0, indexOf) + Separator + tempString.Substring(indexOf);
				indexOf = tempString.ToLowerInvariant().LastIndexOf('f');
				return indexOf < 0 ? tempString : tempString.Substring(0, indexOf) + Separator + tempString.Substring(indexOf);
			}

			return tempString;
		}

		/// <summary>
		/// This uses the derived file pattern to match files in a file folder
		/// This is NOT how it is done on file references from App.FileAccess.AddFileReference
		/// </summary>
		/// <param name="fileBase">File or folder address to search</param>
		/// <param name="filterExt">False to return all files of this extension, in which ret[i].chan = -1.  True to include all files that don't neccisarily match the specified extension</param>
		/// <param name="chanExpect">If >= 0, will always set all as the same channel and will NOT use a type channel field as a metric</param>
		/// <returns>For all files that contain discrete tile data</returns>
		public ExperimentMetadata_t[] FilterFolderFromFile(string fileBase, bool filterExt, int chanExpect = -1)
		{
			string[] files = App.PlatformInterface.EnumerateFiles(fileBase);
			if (files == null)
				return new ExperimentMetadata_t[0];

			ExperimentMetadata_t vi;
			List<ExperimentMetadata_t> ret = new List<ExperimentMetadata_t>();
			foreach (string file in files)
			{
				vi = new ExperimentMetadata_t(file, filterExt, 0, this, chanExpect);
				if (!string.IsNullOrEmpty(vi.parseError))
					continue;

				ret.Add(vi);
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Does a given file match the determined basis for this experiment?
		/// </summary>
		/// <param name="file">Base name of file to test</param>
		/// <param name="filterExt">Should we filter by extension? Triggers setting chan -1 on no chan determined</param>
		/// <param name="chanExpect">If >= 0, will always return this value and will NOT use a type channel field as a metric</param>
		/// <param name="tile">Returned tile, or <= 0 on failture</param>
		/// <param name="chan">Returned channel, or < 0 on failture</param>
		public bool FilterFile(string file, bool filterExt, int chanExpect, out int tile, out int chan)
		{
			tile = -1;
			chan = chanExpect;

			string tempString = Path.GetExtension(file);
			// Extensions are compared case-insensitively. A mismatch rejects the file only when
			// filterExt is true.
			if (tempString.ToLowerInvariant() != Extension.ToLowerInvariant() && filterExt)
				return false;

			tempString = Path.GetFileNameWithoutExtension(file);
			tempString = CorrectConjoined(tempString);
			string[] ps = tempString.Split(Separator);

			foreach (FieldMeta_t field in Fields)
			{
				// A field position beyond this name's parts is skipped. The tile then stays -1 and
				// the file is rejected.
				if (field.Param >= ps.Length || field.Param < 0)
					continue;

				// Find integer
				tempString = Regex.Match(ps[field.Param], @"\d+").Value;
				if (!int.TryParse(tempString, out int i))
					continue;

				// Assign intergers to tile/channel
				switch (field.Kind)
				{
					case TaggedField_t.FieldTile:
						// Tiles are numbered from 1, taking the smallest value seen during
						// detection as the first tile. Channels are numbered from 0.
						tile = i - field.Offset + 1;
						break;
					case TaggedField_t.FieldChannel:
						if (chanExpect >= 0)
							break;

						chan = i - field.Offset;
						break;
				}
			}

			// If did not resolve the tile, fail
			return tile > 0 && chan >= 0;
		}

		public bool IsValidFilter()
		{
			foreach (FieldMeta_t field in Fields)
			{
				if (field.Kind == TaggedField_t.FieldTile)
					return true;
			}

			return false;
		}

		/// <summary>
		/// We have stripped away the sample specific args, now give where they would be.
		/// This is to be used on example files that persist their parameter identities into the file name
		/// This is NOT how it is done on file references from App.FileAccess.AddFileReference
		/// </summary>
		public string GetGenerifiedVersion(string file = null)
		{
			if (file == null)
				file = ExampleFileName + Extension;

			string tempString = Path.GetExtension(file);
			// A different extension gives an empty string rather than a template.
			if (tempString.ToLowerInvariant() != Extension.ToLowerInvariant())
				return "";

			tempString = Path.GetFileNameWithoutExtension(file);
			tempString = CorrectConjoined(tempString);
			string[] ps = tempString.Split(Separator);

			string ret = "";
			for (int i = 0; i < ps.Length; i++)
			{
				if (i != 0)
					ret += Separator;

				bool flagIgnore = false;
				foreach (FieldMeta_t field in Fields)
				{
					if (field.Param != i)
						continue;

					flagIgnore = true;
					switch (field.Kind)
					{
						case TaggedField_t.FieldTile:
							ret += "[Tile]";
							break;
						case TaggedField_t.FieldChannel:
							ret += "[Channel]";
							break;
					}
				}

				if (flagIgnore)
					continue;

				ret += ps[i];
			}

			ret += Extension;
			return ret;
		}

		/// <summary>
		/// Debug string nonsense
		/// </summary>
		public override string ToString()
		{
			StringBuilder ret = new StringBuilder();
			ret.Append("Files of ext \"").Append(Extension).Append("\", separated by '").Append(Separator).Append('\'');
			if (Conjoined == ConjoinedTileChannel_t.ConjoinedZeiss)
				ret.Append(", conjoined style Zeiss");
			else if (Conjoined == ConjoinedTileChannel_t.ConjoinedNikon)
				ret.Append(", conjoined style Nikon");
			else if (Conjoined == ConjoinedTileChannel_t.ConjoinedThermoFisher)
				ret.Append(", conjoined style Thermo Fisher");
			ret.Append(", with param setup:");
			foreach (FieldMeta_t field in Fields)
			{
				ret.Append("\n\t");
				field.ToString(ret);
			}

			return ret.ToString();
		}
	}
}
