/*
 * Runs one of the page's charts and keeps its axis choices and zoom in step with the record at
 * graphIndex in ResultsManagerModel.results.Graphs, raising MainModel_t.ThrowResultsChanged
 * whenever it writes that record. RefreshGraphData either resets the record to default axes or
 * reads its names and stored zoom back. UpdateZoomData then builds padded default bounds from the
 * active filtered cells and lays any stored per-axis zoom over them before publishing axis limits
 * and grid steps. The flags xAxisFromFile, yAxisFromFile, seenFileX and seenFileY decide whether a
 * stored zoom still applies. Adding, removing and selection changes are handed to the parent view
 * model.
 */
using System;
using Syncfusion.SfChart.XForms;
using Rect = Syncfusion.SfChart.XForms.Rect;
using WelviTix.CellIdentification;
using WelviTix.Models;
using WelviTix.ViewModels.Graphing;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using Xamarin.Forms;
using WelviTix.Views.Graphing;

namespace WelviTix.ViewModels
{
	public class GraphViewModel_t : ViewModelBase_t
	{
		/// <summary>
		/// Passed to GetDefaultBounds; when true, both axes would start at zero instead of at the
		/// padded data minimum.
		/// </summary>
		private const bool START_AT_ZERO = false;
		/// <summary>
		/// Target number of grid steps per axis; CalculateLineInterval divides the range by it
		/// before rounding to a power of ten.
		/// </summary>
		public const int INTERVAL_COUNT = 20;

		public bool Visible { get; set; } = false;

		private string graphTitle = "";

		private string yAxisName = UIConstants.OPTION_NAMES[0] + " [Unknown]";
		private string xAxisName = UIConstants.OPTION_NAMES[1] + " [Unknown]";

		/// <summary>
		/// Set when the record holds a nonzero zoom for that axis or when the user zooms;
		/// UpdateZoomData then uses ZoomRect for that axis instead of the computed bounds.
		/// </summary>
		public bool xAxisFromFile = false;
		public bool yAxisFromFile = false;

		/// <summary>
		/// Used as parallel arrays: the display name at position n in axisOptions maps to the
		/// member name at position n in axisMembers.
		/// </summary>
		private string[] axisOptions = new string[0];
		private string[] axisMembers = new string[0];

		/// <summary>
		/// Cache key for GetDefaultBounds, holding the cell count and members of the last
		/// computation; -1 forces the first call to compute.
		/// </summary>
		private int lastCellCount = -1;
		private string lastNameX = "";
		private string lastNameY = "";

		/// <summary>
		/// True once UpdateZoomData has accepted the stored zoom for that axis, so a later change
		/// of axis member can drop it.
		/// </summary>
		private bool seenFileX = false;
		private bool seenFileY = false;

		private readonly ushort graphIndex;
		
		private object selectionData = null;

		private readonly TargetCellGraphViewModel_t parent;
		
		/// <summary>
		/// createNew true hides the graph and writes defaults into its record; false reads the
		/// record back and shows the graph.
		/// </summary>
		public GraphViewModel_t(MainModel_t modelIn, TargetCellGraphViewModel_t parentIn, ushort graphIndexIn, bool createNew = true)
		{
			appModel = modelIn;
			parent = parentIn;
			graphIndex = graphIndexIn;

			RefreshGraphData(!createNew, createNew);
        }

		public Rect defaultZoom;
		public Rect currentZoom;
		
		private Rect zoomRect;
		public Rect ZoomRect
        {
			get => zoomRect;
			set
			{
				// Only a real change writes the record and raises the results-changed event.
				// ZoomRect itself is not notified here; RefreshGraphData does that.
				if (!zoomRect.EqualsTo(value))
				{
					zoomRect = value;

					ResultsManagerModel.results.Graphs[graphIndex].AxisZoom = new GraphZoom_t(zoomRect.Left, zoomRect.Right, zoomRect.Top, zoomRect.Bottom);
					MainModel_t.ThrowResultsChanged();
				}
			}
		}

		public CellResults_t[] Data => ResultsManagerModel.results.CellIdentificationResults.FilteredCells;

		public object SelectionData
		{ 
			get => selectionData;
			set
			{
				// Compared by reference, so a new list with the same items still raises the
				// notification.
				if (selectionData != value)
				{
					selectionData = value;
					NotifyPropertyChanged(nameof(SelectionData));
				}
			}
		}

		public string[] AxisOptions
		{
			get => axisOptions;
			set { }
		}

		public string GraphTitle
		{
			get => graphTitle;
			set
			{
				if (graphTitle != value)
				{
					graphTitle = value;

					NotifyPropertyChanged(nameof(GraphTitle));
				}
			}
		}

		public string YAxisName
        {
			get => yAxisName;
			set
            {
				// Writes the name into the record and notifies both the name and the member
				// derived from it.
				if (yAxisName != value)
				{
					yAxisName = value;

					ResultsManagerModel.results.Graphs[graphIndex].YAxisName = yAxisName;
					MainModel_t.ThrowResultsChanged();

					NotifyPropertyChanged(nameof(YAxisName));
					NotifyPropertyChanged(nameof(YAxisMember));
				}
			}
        }

		/// <summary>
		/// Finds the name in axisOptions and returns the member at the same position, or the
		/// localized Invalid text when the name is not listed.
		/// </summary>
		public string YAxisMember => Array.IndexOf(axisOptions, yAxisName) >= 0 ? axisMembers[Array.IndexOf(axisOptions, yAxisName)] : GlobalizationResources.Invalid;

		public string XAxisName
		{
			get => xAxisName;
			set
			{
				if (xAxisName != value)
				{
					xAxisName = value;

					ResultsManagerModel.results.Graphs[graphIndex].XAxisName = xAxisName;
					MainModel_t.ThrowResultsChanged();

					NotifyPropertyChanged(nameof(XAxisName));
					NotifyPropertyChanged(nameof(XAxisMember));
				}
			}
        }

		public string XAxisMember => Array.IndexOf(axisOptions, xAxisName) >= 0 ? axisMembers[Array.IndexOf(axisOptions, xAxisName)] : GlobalizationResources.Invalid;

		public double XAxisMinimum { get; set; }
		public double XAxisMaximum { get; set; }
		public double YAxisMinimum { get; set; }
		public double YAxisMaximum { get; set; }
		public double XAxisInterval { get; set; }
		public double YAxisInterval { get; set; }

		/// <summary>
		/// Builds a new CopyView_t bound to this view model on every read.
		/// </summary>
		public ContentView CopyContent { get => new CopyView_t() { BindingContext = this }; }

		/// <summary>
		/// For a new or inactive record, visible sets Visible and IsActive, and the axes reset to
		/// the first option on X and the second on Y. With a single option, both axes use it.
		/// Otherwise the stored names and zoom are read back and the graph is shown regardless of
		/// visible. At least one axis option is required.
		/// </summary>
		public void RefreshGraphData(bool visible, bool createNew)
        {
			Visible = visible;

			axisOptions = UIConstants.GetParameterNames(false);
			axisMembers = UIConstants.GetMemberNames(false);

			string xName = axisOptions[0];
			string yName = axisOptions[Math.Min(1, axisOptions.Length - 1)];

			if (createNew || !ResultsManagerModel.results.Graphs[graphIndex].IsActive)
            {
				ResultsManagerModel.results.Graphs[graphIndex].IsActive = visible;
				ResultsManagerModel.results.Graphs[graphIndex].XAxisName = xName;
				ResultsManagerModel.results.Graphs[graphIndex].YAxisName = yName;
			}
			else
            {
				Visible = true;

				xName = ResultsManagerModel.results.Graphs[graphIndex].XAxisName;
				yName = ResultsManagerModel.results.Graphs[graphIndex].YAxisName;

				ZoomRect = new Rect()
				{
					Left = ResultsManagerModel.results.Graphs[graphIndex].AxisZoom.Left,
					Right = ResultsManagerModel.results.Graphs[graphIndex].AxisZoom.Right,
					Top = ResultsManagerModel.results.Graphs[graphIndex].AxisZoom.Top,
					Bottom = ResultsManagerModel.results.Graphs[graphIndex].AxisZoom.Bottom,
				};
				// A zero pair on an axis counts as no stored zoom for that axis.
				xAxisFromFile = ZoomRect.Left != 0 || ZoomRect.Right != 0;
				yAxisFromFile = ZoomRect.Top != 0 || ZoomRect.Bottom != 0;
			}
			// Clearing the names first makes the setters see a change, so the record is rewritten
			// and notifications fire even when the name is unchanged.
			XAxisName = "";
			YAxisName = "";
			XAxisName = xName;
			YAxisName = yName;

			SelectionData = null;

			// Must follow the name assignments, since the bounds depend on the members just
			// chosen.
			UpdateZoomData();

			NotifyPropertyChanged(nameof(SelectionData));
			NotifyPropertyChanged(nameof(Data));

			NotifyPropertyChanged(nameof(GraphTitle));
			NotifyPropertyChanged(nameof(AxisOptions));
			NotifyPropertyChanged(nameof(XAxisName));
			NotifyPropertyChanged(nameof(XAxisMember));
			NotifyPropertyChanged(nameof(YAxisName));
			NotifyPropertyChanged(nameof(YAxisMember));
			NotifyPropertyChanged(nameof(ZoomRect));

			NotifyPropertyChanged(nameof(Visible));
		}

		/// <summary>
		/// Scans the active filtered cells for the selected X and Y values and pads each range
		/// outward to whole grid steps. For example, X values from 3 to 247 give a step of 10 and
		/// bounds of -20 and 260. The result is cached until the cell count or either member
		/// changes.
		/// </summary>
		private Rect GetDefaultBounds(bool startAtZero)
        {
			if (lastCellCount == Data.Length && XAxisMember == lastNameX && YAxisMember == lastNameY)
			{
				return defaultZoom;
			}

			lastCellCount = Data.Length;
			lastNameX = XAxisMember;
			lastNameY = YAxisMember;

			// These starting values keep the computed maximum from falling below 0 and the minimum
			// from rising above 65535.
			double minX = UInt16.MaxValue;
            double maxX = 0;
            double minY = UInt16.MaxValue;
            double maxY = 0;

			TargetCellParameterFieldName_t paramX = TargetCellParameterFieldName_t.Area, paramY = TargetCellParameterFieldName_t.Area;

			// Each enum name that prefixes the member sets the parameter, and a later match
			// overrides an earlier one. The name's position is cast to the enum, and Area stays
			// when nothing matches.
			var names = Enum.GetNames(typeof(TargetCellParameterFieldName_t));
			for (int k = 0; k < names.Length; k++)
            {
				if (XAxisMember.StartsWith(names[k]))
                {
					paramX = (TargetCellParameterFieldName_t)k;
				}
				if (YAxisMember.StartsWith(names[k]))
                {
					paramY = (TargetCellParameterFieldName_t)k;
				}
			}

			// Only the one character after '[' is parsed as the index; without a bracket, the
			// whole member must parse as an integer.
			int i = XAxisMember.IndexOf('[');
			string sub = i >= 0 ? XAxisMember.Substring(i + 1, 1) : XAxisMember;
			bool xGood = Int32.TryParse(sub, out int xIndex);

			i = YAxisMember.IndexOf('[');
			sub = i >= 0 ? YAxisMember.Substring(i + 1, 1) : YAxisMember;
			bool yGood = Int32.TryParse(sub, out int yIndex);
			
			// The cache fields are already updated at this point, so the same inputs keep
			// returning the previous defaultZoom.
			if (!xGood || !yGood)
            {
				return defaultZoom;
            }

			double v;
			foreach (var p in Data)
            {
				if (p.Active)
				{
					v = p.LookupValue(paramX, xIndex);
					minX = Math.Min(minX, v);
					maxX = Math.Max(maxX, v);

					v = p.LookupValue(paramY, yIndex);
					minY = Math.Min(minY, v);
					maxY = Math.Max(maxY, v);
				}
			}

			// With no active cells, min stays above max, so both collapse to 0;
			// CalculateLineInterval then gives a step of 0.1.
			if (maxX < minX)
            {
				minX = 0;
				maxX = 0;
            }
			if (maxY < minY)
            {
				minY = 0;
				maxY = 0;
			}

			// Flooring (min - 2v)/v and (max + 2v)/v adds about two grid steps of margin and snaps
			// each bound to a multiple of the step.
			v = CalculateLineInterval(minX, maxX, INTERVAL_COUNT);
			minX = Math.Floor((minX - 2 * v) / v) * v;
			maxX = Math.Floor((maxX + 2 * v) / v) * v;
			
            v = CalculateLineInterval(minY, maxY, INTERVAL_COUNT);
			minY = Math.Floor((minY - 2 * v) / v) * v;
			maxY = Math.Floor((maxY + 2 * v) / v) * v;

			return new Rect()
			{
				Left = startAtZero ? 0 : minX,
				Right = maxX,
				Top = startAtZero ? 0 : minY,
				Bottom = maxY
			};
		}

		/// <summary>
		/// Takes a user zoom: clearing the seen flags and setting both from-file flags lets the
		/// next UpdateZoomData accept rect on both axes.
		/// </summary>
		public void UpdateAxesFromRectangle(Rect rect)
        {
			seenFileX = false;
			seenFileY = false;

			xAxisFromFile = true;
			yAxisFromFile = true;

			ZoomRect = rect;

			UpdateZoomData();
		}

        public void UpdateZoomData()
        {
			// At this point lastNameX still holds the member of the previous bounds computation,
			// so a changed X selection discards the stored X zoom; GetDefaultBounds updates
			// lastNameX afterwards.
			if (!seenFileX && xAxisFromFile)
			{
				seenFileX = true;
			}
			else if (seenFileX && lastNameX != XAxisMember)
            {
				seenFileX = false;
                xAxisFromFile = false;
            }

			if (!seenFileY && yAxisFromFile)
			{
				seenFileY = true;
			}
			else if (seenFileY && lastNameY != YAxisMember)
			{
				seenFileY = false;
				yAxisFromFile = false;
			}

			// The default bounds are computed first; then each axis that still has a stored zoom
			// takes its pair of edges from ZoomRect.
			defaultZoom = GetDefaultBounds(START_AT_ZERO);
			currentZoom = defaultZoom;

			if (xAxisFromFile)
            {
				currentZoom.Left = ZoomRect.Left;
				currentZoom.Right = ZoomRect.Right;
            }
			if (yAxisFromFile)
            {
				currentZoom.Top = ZoomRect.Top;
				currentZoom.Bottom = ZoomRect.Bottom;
			}

			UpdateAxisIntervals(currentZoom);
		}

        /// <summary>
        /// Publishes the rectangle as axis limits and derives each axis's grid step from its own
        /// range.
        /// </summary>
        public void UpdateAxisIntervals(Rect rect)
        {
			XAxisMinimum = rect.Left;
			XAxisMaximum = rect.Right;
			YAxisMinimum = rect.Top;
			YAxisMaximum = rect.Bottom;

			YAxisInterval = CalculateLineInterval(rect.Top, rect.Bottom, INTERVAL_COUNT);
            // The order of Right and Left does not matter, because only the absolute difference is
            // used.
            XAxisInterval = CalculateLineInterval(rect.Right, rect.Left, INTERVAL_COUNT);

			NotifyPropertyChanged(nameof(XAxisMinimum));
			NotifyPropertyChanged(nameof(XAxisMaximum));
			NotifyPropertyChanged(nameof(YAxisMinimum));
			NotifyPropertyChanged(nameof(YAxisMaximum));
			NotifyPropertyChanged(nameof(XAxisInterval));
			NotifyPropertyChanged(nameof(YAxisInterval));
		}

		/// <summary>
		/// Rounds the base-10 logarithm of range/intervals to the nearest integer. For example, 0
		/// to 250 over 20 gives 12.5, log 1.097, and a step of 10. A zero-width range uses |start|
		/// instead, with 0.1 as the floor, so start 0 gives 0.1.
		/// </summary>
		public static double CalculateLineInterval(double start, double stop, int intervals)
        {
			double min;

			if (Math.Abs(stop - start) < Constants.MIN_VALUE)
            {
				min = Math.Max(Math.Abs(start), 0.1);
            }
			else
            {
				min = Math.Abs(stop - start) / intervals;
			}
			var v = Math.Round(Math.Log10(min), MidpointRounding.AwayFromZero);

			return Math.Pow(10, v);
		}

		/// <summary>
		/// Adding, removing and selection sync are decided by the parent, which sees all graphs.
		/// </summary>
		public void AddGraph()
		{
			parent.AddGraph();
        }

		public void RemoveGraph()
        {
			parent.RemoveGraph(this);
		}

		public void UpdateCellSelection()
		{
			parent.UpdateCellSelectionFromGraph(graphIndex, SelectionData);
        }
    }
}
