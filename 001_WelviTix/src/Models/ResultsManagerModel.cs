using OpenCvSharp;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Serialization;
using WelviTix.CellIdentification;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using Xamarin.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace WelviTix.Models
{
	public class Results_t
	{
		/*****************************************************************************
		 * The constructor below sets the user name of the results to the current
		 * user of the platform.
		 *****************************************************************************/
		public Results_t()
		{
			// This runs on every construction, including JSON deserialisation, before stored
			// values are applied; a null platform interface leaves Username null.
			Username = App.PlatformInterface?.GetCurrentUser();
		}

		/*****************************************************************************
		 * Qualitative results
		 *****************************************************************************/
		public string Username { get; set; } = "";
		public string SampleID { get; set; } = GlobalizationResources.NONE;
		public string SlideID { get; set; } = GlobalizationResources.NONE;
		/// <summary>
		/// The date is fixed when the object is built; a value read from a file overwrites it.
		/// </summary>
		public string Date { get; set; } = DateTime.Now.ToString("MMM dd yyyy");  //use https://msdn.microsoft.com/en-us/library/8kb3ddd4(v=vs.110).aspx for a date

		/// <summary>
		/// ImageSize, ChannelMetadata and Graphs are written to the results file; the two
		/// JsonIgnore fields are rebuilt from the archive instead.
		/// </summary>
		public ImageSize_t ImageSize = new ImageSize_t(0, 0);

		/*****************************************************************************
		 * Quantitative results
		 *****************************************************************************/
		[JsonIgnore]//used to not serialize to file
		public MetricsSet_t PrimaryResults = new MetricsSet_t();
		[JsonIgnore]//used to not serialize to file
		public CellIdentificationResults_t CellIdentificationResults = new CellIdentificationResults_t(null);

		/// <summary>
		/// Six entries, matching ChannelInformation_t.MAX_CHANNELS; UpdateImageSet indexes this
		/// array directly, so a larger channelIndex throws.
		/// </summary>
		public ChannelMetadata_t[] ChannelMetadata = new ChannelMetadata_t[]
		{
			new ChannelMetadata_t(),new ChannelMetadata_t(),
			new ChannelMetadata_t(),new ChannelMetadata_t(),new ChannelMetadata_t(),new ChannelMetadata_t()
		};

		/*****************************************************************************
		 * Graph settings
		 *****************************************************************************/
		public GraphSettings_t[] Graphs = new GraphSettings_t[]
		{
			new GraphSettings_t(),new GraphSettings_t(),
			new GraphSettings_t(),new GraphSettings_t()
		};

		/*****************************************************************************
		 * Serialization handlers
		 *****************************************************************************/
		private void ValidateResults()
		{
		}

		[OnSerializing]
		public void OnSerializing(StreamingContext context)
		{
			ValidateResults();
		}

		[OnSerialized]
		public void OnDeserialized(StreamingContext context)
		{
			ValidateResults();
		}

		/*****************************************************************************
		 * This function will update the FileNames for a certain channel from a
		 * string array that contains the full path to each image for that channel.  
		 * It is useful when updating the FileNames with a newly loaded set of
		 * images.
		 *****************************************************************************/
		public void UpdateImageSet(ushort channelIndex, string[] selectedFiles)
		{
			//copy files list to results_t
			ChannelMetadata[channelIndex].FileNames = new string[selectedFiles.Length];
			// The list is copied, so later changes to the caller's array do not reach the stored
			// file names.
			Array.Copy(selectedFiles, ChannelMetadata[channelIndex].FileNames, selectedFiles.Length);
		}

		/*****************************************************************************
		 * ClearGraphSettings
		 * This functions resets the Results_t.Graphs settings graph to all default
		 * settings.  It is used just after a new set of images is loaded or after the 
		 * template is updated in the event that graphs don't contain valid values for
		 * the loaded image set any more.
		 *****************************************************************************/
		public void ClearGraphSettings()
		{
			// Replacing the array rather than resetting each entry also drops any references held
			// to the old settings.
			Graphs = new GraphSettings_t[]
			{
				new GraphSettings_t(),new GraphSettings_t(),
				new GraphSettings_t(),new GraphSettings_t()
			};
		}
	}

	public class ChannelMetadata_t
	{
		public string[] FileNames = new string[0];
	}

	public class ImageSize_t
	{
		public double Width;
		public double Height;

		public ImageSize_t(double width, double height)
		{
			Width = width;
			Height = height;
		}
	}

	public class GraphZoom_t
	{
		public double Left, Right, Top, Bottom;

		public GraphZoom_t(double l, double r, double t, double b)
		{
			Left = l;
			Right = r;
			Top = t;
			Bottom = b;
		}
	}

	/// <summary>
	/// Holds one filter row with its text limits turned into numbers, parsed once per filtering
	/// pass instead of once per cell.
	/// </summary>
	class TargetCellParametersParsed_t//this Class will parse the strings for the TargetCellParameterFieldName_t.MinValue and .MaxValue
	{
		public readonly bool IsEnabled;
		public readonly bool IsMinEnabled;
		public readonly bool IsMaxEnabled;
		public readonly TargetCellParameterFieldName_t FieldName;
		public readonly double MinValue, MaxValue;

		public TargetCellParametersParsed_t(TargetCellIdParameters_t orig)
		{
			IsEnabled = orig.IsEnabled;
			FieldName = orig.FieldName;
			// TryParse sets MinValue to 0 on failure, so IsMinEnabled, not MinValue, decides
			// whether the lower limit applies.
			IsMinEnabled = Double.TryParse(orig.MinValue, out MinValue);
			IsMaxEnabled = Double.TryParse(orig.MaxValue, out MaxValue);
		}
	}

	//This class stores cell-by-cell identification results information.  One of these will
	//be stored for each raw cell that was identified (they ay not all be active, or ones that
	//the user wants to evaluate).
	public class CellResults_t
	{
		/// <summary>
		/// A new cell starts confirmed with empty comments, so the setters above fire only when the
		/// stored values differ from these.
		/// </summary>
		private bool isConfirmed = true;//default to true in event of failure of file read?
		public bool IsConfirmed
		{
			get { return isConfirmed; }
			set
			{
				if (isConfirmed == value) return;
				isConfirmed = value;
				MainModel_t.ThrowResultsChanged();
				MainModel_t.ThrowConfirmationCellCountChanged();
			}
		}
		private string comments = "";
		public string Comments
		{
			get { return comments; }
			set
			{
				if (comments == value) return;
				comments = value;
				MainModel_t.ThrowResultsChanged();
			}
		}

		public bool Active = true;
		public uint Index { get; } = 0;
		public double X { get; } = 0;
		public double Y { get; } = 0;

		//These values are indexed by channel.
		public double[] Area { get; } = new double[0];
		public double[] Diameter { get; } = new double[0];
		public double[] AspectRatio { get; } = new double[0];
		public double[] Fluorescence { get; } = new double[0];
		public double[] Perimeter { get; } = new double[0];

		//This will parse the values from one of the 2D arrays that CalculatedMetrics_t's are stored in.
		public CellResults_t(CalculatedMetrics_t[,] metric, int ind)
		{
			int numChannels = metric.GetLength(0);
			Active = metric[0, ind].active;
			// These go through the property setters, so building each cell raises the
			// results-changed and confirmation-count events whenever a value differs from the
			// defaults.
			IsConfirmed = metric[0, ind].confirmed;
			Comments = metric[0, ind].comments;
			Index = (uint)metric[0, ind].id;
			X = metric[0, ind].centroid.X;
			Y = metric[0, ind].centroid.Y;
			Area = new double[numChannels];
			Diameter = new double[numChannels];
			AspectRatio = new double[numChannels];
			Fluorescence = new double[numChannels];
			Perimeter = new double[numChannels];
			for (int ii = 0; ii < numChannels; ii++)
			{
				Area[ii] = metric[ii, ind].areaObject;
				Diameter[ii] = metric[ii, ind].axisMajor;
				AspectRatio[ii] = metric[ii, ind].aspectRatio;
				// intensityMean is scaled by 65535 so Fluorescence is on a 16-bit grey-level
				// scale, e.g. a mean of 0.5 gives 32767.5; filter limits for Fluorescence are
				// compared against this scaled value.
				Fluorescence[ii] = metric[ii, ind].intensityMean*65535;
				Perimeter[ii] = metric[ii, ind].perimeter;
			}
		}

		//Will give the value for a parameter given a channel (i.e. chan doesn't refer to the channel index
		//for calls to results_t, but rather to the index within the TelbezoAnalysed channels in the template
		//or results files).
		public double LookupValue(TargetCellParameterFieldName_t field, int chan)
		{
			// chan must lie within the analysed channels; the check uses Area, so all per-channel
			// arrays are assumed to have the same length.
			if (chan < 0 || chan >= Area.Length) throw new ArgumentException("Invalid channel: " + chan);
			if (field == TargetCellParameterFieldName_t.Area) return Area[chan];
			if (field == TargetCellParameterFieldName_t.AspectRatio) return AspectRatio[chan];
			if (field == TargetCellParameterFieldName_t.Diameter) return Diameter[chan];
			if (field == TargetCellParameterFieldName_t.Fluorescence) return Fluorescence[chan];
			if (field == TargetCellParameterFieldName_t.Perimeter) return Perimeter[chan];
			throw new ArgumentException("Invalid field type: " + field);
		}
	}

	//This class stores all of the information relating to the digital image processing stage.
	//It contains a list of each cell that was found (CellResults_t) as well as some basic counts.
	public class CellIdentificationResults_t
	{
		public int TotalCellCount { get { return Cells.Length; } }//Equal to the number of raw identified cells.
		public int FilteredCellCount { get { return FilteredCells.Length; } }//Equals the number of raw cells, which pass the current filter settings
		public int ConfirmedCellCount { get; private set; } = 0;//equals the number of cells that pass the filter, AND have Active confirmed
		public CellResults_t[] FilteredCells { get; private set; } = new CellResults_t[0];//array of cells which pass the filter
		public CellResults_t[] Cells { get; } = new CellResults_t[0];//the raw results

		public CellIdentificationResults_t(CellResults_t[] res)
		{
			if (res == null) return;
			Cells = res;
			UpdateState(true);
		}

		public void UpdateState(bool refreshFilter)
		{
			//update count
			int activeCount = 0;
			int confirmedCount = 0;
			foreach (var cell in Cells)
			{
				if (cell.Active) activeCount++;
				// Only active cells count as confirmed, so hiding a cell by filtering drops it
				// from the confirmed count even though IsConfirmed is kept.
				if (cell.Active && cell.IsConfirmed) confirmedCount++;
			}
			ConfirmedCellCount = confirmedCount;

			//regenerate the filtered list
			if (!refreshFilter) return;
			{
				// The array is sized by the active count taken in the loop above, so both loops
				// must use the same Active test or the fill will overrun or leave nulls.
				var filteredCells = new CellResults_t[activeCount];
				int count = 0;
				foreach (var cell in Cells)
				{
					if (!cell.Active) continue;
					filteredCells[count] = cell;
					count++;
				}
				FilteredCells = filteredCells;
			}
		}

		//This function will update the active flags in the results_t based on the active flags
		//stored for each cell in this class
		public void UpdateActive()
		{
			CalculatedMetrics_t[,] primaryResults = ResultsManagerModel.results.PrimaryResults.primaryMetrics;

			//sanity checking
			if (Cells.Length == 0) return;
			// Writes back only when the cell list and the metrics have the same cell count;
			// otherwise the per-cell flags are left unsaved without any error.
			if (Cells.Length != primaryResults.GetLength(1)) return;

			for (int cell = 0; cell < primaryResults.GetLength(1); cell++)
			{
				for (int chan = 0; chan < primaryResults.GetLength(0); chan++)
				{
					// The same flags and comments are copied into every channel row, because the
					// flags are read back only from channel 0 when cells are rebuilt.
					primaryResults[chan, cell].active = Cells[cell].Active;
					primaryResults[chan, cell].confirmed = Cells[cell].IsConfirmed;
					primaryResults[chan, cell].comments = Cells[cell].Comments;
				}
			}
		}

		public void WriteStream(Stream file)
		{
			CalculatedMetrics_t[,] metrics = ResultsManagerModel.results.PrimaryResults.primaryMetrics;
			string[] channelNames = new string[0];
			// Channel names are read from cell 0 of each row, so with no cells the header is still
			// written but no rows follow.
			if (metrics.GetLength(1) > 0)
			{
				channelNames = new string[metrics.GetLength(0)];
				for (int chan = 0; chan < metrics.GetLength(0); chan++)
				{
					channelNames[chan] = TemplateManagerModel.templateSettings.ChannelInformation[metrics[chan, 0].channel].ChannelName;
				}
			}

			var temp = new StringBuilder();
			CalculatedMetrics_t.GetShortHeader(temp);
			for (int cell = 0; cell < metrics.GetLength(1); cell++)
			{
				for (int chan = 0; chan < metrics.GetLength(0); chan++)
				{
					if (metrics[chan, cell] == null) continue;
					metrics[chan, cell].ToString(temp, channelNames[chan]);
				}
			}

			// Disposing the StreamWriter also closes the stream passed in, so the caller's using
			// block closes an already closed stream.
			using (var outputStream = new StreamWriter(file))
			{
				outputStream.Write(temp.ToString());
				outputStream.Flush();
			}
		}

		public void GetCellLocation(uint cellIndex, out double x, out double y)
		{
			// cellIndex is unsigned, so only the upper bound can fail; an out-of-range index
			// yields (-1, -1) rather than an exception.
			if (cellIndex < 0 || cellIndex >= Cells.Length)
			{
				x = -1;
				y = -1;
				return;
			}
			x = Cells[cellIndex].X;
			y = Cells[cellIndex].Y;
			return;
		}
	}

	//All of the images sizes, data graph zooms, data graph channels to be used, etc...
	public class GraphSettings_t
	{
		public bool IsActive;
		public GraphZoom_t AxisZoom = new GraphZoom_t(0, 0, 0, 0);
		public string YAxisName; //Only stored as strings so we can identify which channel is displayed.  This allows us to make template changes between sessions
		public string XAxisName; //and not crash the app if the graphs referred to specific channels that are no longer displayed.
	}

	/*****************************************************************************
	 * This static class houses the overall logic
	 * that facilitates working with a results file.
	 * 
	 * This class contains:
	 *		a results file
	 *		containers for intermediate results,
	 *		the procedures to interact with a file, and
	 *		the graphs states.  
	 *****************************************************************************/
	public static class ResultsManagerModel
	{
		public static Results_t results = new Results_t();// stores the Results_t instance. It also initializes the class with the stipulations found in results_t constructor.
		public static string FileName { get; set; } = GlobalizationResources.ResultsFile;
		/// <summary>
		/// Names over 30 characters are cut, e.g. a 40-character name shows its first 30 characters
		/// plus "...", and "*" marks unsaved changes.
		/// </summary>
		public static string ResultsFileName { get { return (FileName.Length > 30 ? FileName.Substring(0, 30) + "..." : FileName) + (UnsavedChanges ? "*" : ""); } }
		public static bool UnsavedChanges { get; set; } = false;

		//Manages the loaded images in the application.
		public static ResourcesTracker Resource = new ResourcesTracker();

		//Call this function for swapping out images, like you would do when opening a new results
		//file.
		public static void ClearImageResources()
		{
			Resource.Dispose();
			Resource = new ResourcesTracker();
		}

		public static void ReadResultsZip(string fileName)
		{
			// Images are released first so resources from the previous results are not kept while
			// the new file loads.
			ClearImageResources();

			string resultsFile, templateText;
			var primary = new MetricsSet_t(fileName, out resultsFile, out templateText);
			// The template is parsed before the results, because filtering and CSV output look up
			// channel settings from the current template.
			TemplateManagerModel.ParseTemplateFile(templateText, "(from linked Results file)");
			Logger.AddLog("Successfully read template from zip file.");
			ReadResultsFile(resultsFile);
			Logger.AddLog("Successfully read results from zip file.");

			//Update values based on new information
			results.PrimaryResults = primary;
			if (results.PrimaryResults != null)
				RegenerateTargetCellIdentificationResults();
			else
				results.PrimaryResults = new MetricsSet_t();
			
			FileName = Path.GetFileNameWithoutExtension(fileName);
			UnsavedChanges = false;
		}

		/*****************************************************************************
		 * This function will recalculate the filtered cells/etc. to recalculate
		 * CellResults_t, so that the Results_t.PrimaryResults and 
		 * Results_t.CellIdentificationResults are in sync.  This is a rather
		 * heavy calculation, so it should've run whenever the filtering parameters
		 * change, or right after analysis.
		 *****************************************************************************/
		public static void RegenerateTargetCellIdentificationResults()
		{
			// Dimension 0 of primaryMetrics is the channel and dimension 1 is the cell, so this
			// creates one CellResults_t per found cell.
			var resCells = new CellResults_t[results.PrimaryResults.primaryMetrics.GetLength(1)];
			for (int ii = 0; ii < resCells.Length; ii++)
			{
				resCells[ii] = new CellResults_t(results.PrimaryResults.primaryMetrics,ii);
			}
			results.CellIdentificationResults = new CellIdentificationResults_t(resCells);
		}

		/*****************************************************************************
		 * This function takes a cell results structure and makes all of the settings
		 * conform to the current template, so the filtered results are up to date.
		 *****************************************************************************/
		public static void ApplyCurrentFiltering()
		{
			// With no cells there is nothing to filter, and the channel lookup below would index
			// cell 0 out of range.
			if (results.PrimaryResults.primaryMetrics.GetLength(1) <= 0) return;

			var chanCount = results.PrimaryResults.primaryMetrics.GetLength(0);

			//parse current filtering settings
			var parsedSettings = new TargetCellParametersParsed_t[chanCount][];
			for (int ch = 0; ch < chanCount; ch++)
			{
				// The template channel for each analysed row is read from cell 0; this assumes
				// every cell in a row carries the same channel and that at least one cell exists,
				// which the early return above ensures.
				var cellParams = TemplateManagerModel.templateSettings.ChannelInformation[results.PrimaryResults.primaryMetrics[ch, 0].channel]
					.TargetCellIdentificationParameters;
				parsedSettings[ch] = new TargetCellParametersParsed_t[cellParams.Length];
				for (int ii = 0; ii < cellParams.Length; ii++)
				{
					parsedSettings[ch][ii] = new TargetCellParametersParsed_t(cellParams[ii]);
				}
			}

			//iterate over all cells
			foreach (var cell in results.CellIdentificationResults.Cells)
			{
				// Active is reset to true first so a cell rejected by an earlier filter setting
				// can pass again under the current one.
				cell.Active = true;
				for (int ch = 0; ch < chanCount; ch++)
				{
					foreach (var filter in parsedSettings[ch])
					{
						if (!filter.IsEnabled) continue; //not enabled -> skip
						// ch is the position in the analysed metrics array, not the template
						// channel index, which is why the settings were looked up through
						// primaryMetrics[ch, 0].channel.
						double val = cell.LookupValue(filter.FieldName, ch);
						// A cell stays active only if every enabled filter in every channel
						// passes; a limit whose text does not parse as a number is ignored, so a
						// blank Min with Max "200" keeps any value up to 200.
						cell.Active = (!filter.IsMinEnabled || val >= filter.MinValue) &&
							(!filter.IsMaxEnabled || val <= filter.MaxValue);
						if (!cell.Active) break;
					}
					if (!cell.Active) break;
				}
			}

			results.CellIdentificationResults.UpdateState(true);

			Logger.AddLog("Updated secondary analysis filtering.");
			// A full blocking collection runs after filtering, which rebuilds arrays sized by the
			// cell count.
			GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);
		}

		public static async Task SaveCellIdentificationFilePickerAsync()
		{
			string filePath = await App.PlatformInterface.FileSavePickerAsync(
				GlobalizationResources.CellIdentificationResultsFile, FileType_t.CsvFile);
			if (string.IsNullOrEmpty(filePath)) return;
			// Per-cell flags and comments live in CellResults_t until this copies them into the
			// metrics that are written out.
			results.CellIdentificationResults.UpdateActive();//make sure everything is in sync

			// CreateFile returning false is treated as the file being held open elsewhere, and the
			// save stops before anything is written.
			bool canOpen = App.PlatformInterface.CreateFile(filePath);
			if (!canOpen)
			{
				Logger.AddError(GlobalizationResources.FileIsAlreadyOpen, LogCode.ErrInvalidFile);
				await Application.Current.MainPage.DisplayAlert(
					GlobalizationResources.SaveError,
					GlobalizationResources.FileIsAlreadyOpen,
					GlobalizationResources.OK);
				return;
			}

			using (Stream resultsFile = App.PlatformInterface.OpenFile(filePath, true))
			{//StreamWriter closes file after using
				try
				{
					results.CellIdentificationResults.WriteStream(resultsFile);
				}
				catch (Exception e)
				{
					Logger.AddError(GlobalizationResources.CellIDFileCouldNotBeWritten, LogCode.ErrAccessFile, e.ToString());
					await Application.Current.MainPage.DisplayAlert(GlobalizationResources.Error,
					GlobalizationResources.CellIDFileCouldNotBeWritten + "\n" + e.Message,
					GlobalizationResources.OK);
					return;
				}
			}

			Logger.AddLog("Saved cell identification results file.");
			return;
		}

		/*****************************************************************************
		 * This is the internal implementation of reading a results file from
		 * its JSON text.
		 *****************************************************************************/
		private static void ReadResultsFile(string jsonText)
		{
			var settings = new JsonSerializerSettings
			{
				ObjectCreationHandling = ObjectCreationHandling.Replace
			};
			try
			{
				// The results object is replaced only on success; after a failed parse the
				// previous results stay in place, the alert is not awaited and the error goes on
				// to the caller.
				results = JsonConvert.DeserializeObject<Results_t>(jsonText, settings);
			}
			catch (Exception e)
			{
				Logger.AddError(GlobalizationResources.ResultsFileCouldNotBeDeserialized, LogCode.ErrAccessFile, e.ToString());
				Application.Current.MainPage.DisplayAlert(GlobalizationResources.Error,
					GlobalizationResources.ResultsFileCouldNotBeDeserialized + "\n" + e.Message,
					GlobalizationResources.OK);
				throw;
			}
		}

		public static string GetResultFileContent()
		{
			return JsonConvert.SerializeObject(results, Newtonsoft.Json.Formatting.Indented,
				new StringEnumConverter());
		}

		public static async Task SaveResultsFilePickerAsync()
		{
			string filePath = await App.PlatformInterface.FileSavePickerAsync(
				FileName,
				FileType_t.ResultsFile);
			if (string.IsNullOrEmpty(filePath)) return;
			results.CellIdentificationResults.UpdateActive();//make sure everything is in sync

			bool canOpen = App.PlatformInterface.CreateFile(filePath);
			if (!canOpen)
			{
				Logger.AddError(GlobalizationResources.FileIsAlreadyOpen, LogCode.ErrInvalidFile);
				await Application.Current.MainPage.DisplayAlert(
					GlobalizationResources.SaveError,
					GlobalizationResources.FileIsAlreadyOpen,
					GlobalizationResources.OK);
				return;
			}

			using (Stream resultsFile = App.PlatformInterface.OpenFile(filePath, true))
			{//StreamWriter closes file after using
				try
				{
					results.PrimaryResults.WriteZipFile(resultsFile, TemplateManagerModel.templateSettings);
				}
				catch (Exception e)
				{
					Logger.AddError(GlobalizationResources.ResultsFileCouldNotBeWritten, LogCode.ErrAccessFile, e.ToString());
					await Application.Current.MainPage.DisplayAlert(GlobalizationResources.Error,
					GlobalizationResources.ResultsFileCouldNotBeWritten + "\n" + e.Message,
					GlobalizationResources.OK);
					return;
				}
			}

			// Rebuilding the cell list from the saved metrics keeps the cell objects in step with
			// what was just written.
			if (results.PrimaryResults != null)
				RegenerateTargetCellIdentificationResults();

			Logger.AddLog("Saved results file.");
			UnsavedChanges = false;
			// FileName is stored without its extension and is offered as the default name on the
			// next save.
			FileName = Path.GetFileNameWithoutExtension(filePath);
			return;
		}

	}

	//This class stores all of the information relating to the image scaling and sizing, metadata,
	//and overall structure of the images that will be acquired by any scanner software.
	public class ImageInformation_t
	{
		[JsonProperty] public double MicronPerPixelScale = 1.648;
		[JsonProperty] public double SampleVolume = 0.5;
		[JsonProperty] public bool PreferStacked = true;
		[JsonProperty] public uint ColumnTileCount = 11;
		[JsonProperty] public uint RowTileCount = 11;
		[JsonProperty] public ScanDirectionOptions_t ScanDirection = ScanDirectionOptions_t.HorizontalLine;
		[JsonProperty] public AnchorCornerOptions_t AnchorCorner = AnchorCornerOptions_t.TopLeft;

		//Will enforce that the class is in a valid state to be used for analysis. Throws an exception
		//if it is not, containing information for the exact reason the template is bad.
		//The class is in a valid state to be used by any other part of the application if this
		//does not throw an exception.
		internal void ValidateImageInfo()
		{
			if (MicronPerPixelScale <= 0)
				throw new LoggingException_t(GlobalizationResources.TemplateCameraResolutionBad,
					LogCode.ErrTemplateParsing);
			// Tile counts are unsigned, so zero is the only value rejected.
			if (RowTileCount == 0)
				throw new LoggingException_t(GlobalizationResources.MustHaveMoreThanOneTilePerRow,
					LogCode.ErrTemplateParsing);
			if (ColumnTileCount == 0)
				throw new LoggingException_t(GlobalizationResources.MustHaveMoreThanOneTilePerColumn,
					LogCode.ErrTemplateParsing);
		}
	}

	public class ChannelInformation_t
	{
		public const ushort UNKNOWN_CHANNEL = ushort.MaxValue;
		public const ushort MAX_CHANNELS = 6;
		public const string BRIGHT_FIELD_NAME = "bright field";
		[JsonProperty]
		public bool ChannelEnabled;

		[JsonProperty]
		[JsonRequired]
		readonly private ushort ChannelIndex;

		[JsonProperty]
		public string ChannelName;
		[JsonProperty]
		public string ChannelColor;
		[JsonProperty]
		public string ChannelDefinition;
		/// <summary>
		/// Without JsonProperty this public field is still serialised by default; each channel
		/// starts with one filter row per measurable field.
		/// </summary>
		public TargetCellIdParameters_t[] TargetCellIdentificationParameters;

		public ChannelInformation_t()
		{
			ChannelEnabled = false;
			ChannelName = "";
			ChannelColor = Xamarin.Forms.Color.Transparent.ToHex();
			ChannelDefinition = "";
			TargetCellIdentificationParameters = new TargetCellIdParameters_t[]
			{
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.Area),
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.Diameter),
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.AspectRatio),
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.Fluorescence),
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.Perimeter)
			};
		}

		public ChannelInformation_t(ushort ind)
		{
			ChannelEnabled = false;
			ChannelName = "";
			ChannelColor = Xamarin.Forms.Color.Transparent.ToHex();
			ChannelDefinition = "";
			TargetCellIdentificationParameters = new TargetCellIdParameters_t[]
			{
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.Area),
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.Diameter),
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.AspectRatio),
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.Fluorescence),
				new TargetCellIdParameters_t(TargetCellParameterFieldName_t.Perimeter)
			};
			ChannelIndex = ind;
		}

		//Will enforce that the class is in a valid state to be used for analysis. Throws an exception
		//if it is not, containing information for the exact reason the template is bad.
		//The class is in a valid state to be used by any other part of the application if this
		//does not throw an exception.
		internal void ValidateChannelInfo()
		{
			// Indices 0 to MAX_CHANNELS are accepted, so 6 passes.
			if (ChannelIndex == UNKNOWN_CHANNEL || ChannelIndex > MAX_CHANNELS)
				throw new LoggingException_t(GlobalizationResources.TemplateChannelIndexBad,
					LogCode.ErrTemplateParsing);
		}
	}
}
