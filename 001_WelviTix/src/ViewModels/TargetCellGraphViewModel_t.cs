/*
 * Backs the target-cell results page, which switches between a charts tab and a cell-list tab. It
 * owns four GraphViewModel_t objects whose visibility follows the IsActive flags in
 * ResultsManagerModel.results.Graphs. GraphViewActive counts the shown graphs, whose titles are
 * renumbered consecutively after each add, remove or refresh, and at least one graph is kept
 * shown. Selection is mirrored both ways: a graph's selection goes to the other graphs and the
 * table, and the table's goes to every visible graph. Filtering clears channel selections,
 * reapplies the results filter and rebuilds each graph.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using WelviTix.Models;
using WelviTix.Resources.GlobalizationResources;
using WelviTix.Utilities;
using Xamarin.Forms;

namespace WelviTix.ViewModels
{
	public class TargetCellGraphViewModel_t : ViewModelBase_t
	{
		/// <summary>
		/// Size of GraphViewCollection and of the indexes read from
		/// ResultsManagerModel.results.Graphs.
		/// </summary>
		private const int MAX_GRAPHS = 4;

		public string TemplateFileName => TemplateManagerModel.TemplateFileName;
		public int TargetCellCount => ResultsManagerModel.results.CellIdentificationResults.FilteredCellCount;
		/// <summary>
		/// The setter is ignored; the rows always come from the current filtered results.
		/// </summary>
		public CellResults_t[] TargetCellData { get => ResultsManagerModel.results.CellIdentificationResults.FilteredCells; set { } }
        
		private ObservableCollection<object> targetCellDataSelectedItems = new ObservableCollection<object>();
		public ObservableCollection<object> TargetCellDataSelectedItems
		{
			get => targetCellDataSelectedItems;
			set
			{
				if (targetCellDataSelectedItems != value)
				{
					targetCellDataSelectedItems = value;
					NotifyPropertyChanged(nameof(TargetCellDataSelectedItems));
				}
			}
		}

		private bool chartsIsCurrentTab = true;
		/// <summary>
		/// Both tab flags share chartsIsCurrentTab, so each setter also notifies the other
		/// property; the button colours are notified by the command helpers.
		/// </summary>
		public bool ChartsIsCurrentTab 
		{
			get => chartsIsCurrentTab;
			set
			{
				SetProperty(ref chartsIsCurrentTab, value);
				NotifyPropertyChanged(nameof(CellListIsCurrentTab));
			}
		}
		public bool CellListIsCurrentTab 
		{ 
			get => !chartsIsCurrentTab; 
			set 
			{
				SetProperty(ref chartsIsCurrentTab, !value);
				NotifyPropertyChanged(nameof(ChartsIsCurrentTab));
			}
		}

		/// <summary>
		/// Number of shown graphs; AddGraph and RemoveGraph check it against the limits of
		/// MAX_GRAPHS and 1.
		/// </summary>
		private int GraphViewActive = 0;
		public ObservableCollection<ChartsViewModel_t> ChartChannels { get; set; }
		public GraphViewModel_t[] GraphViewCollection { get; private set; }

		WelviTix.Utilities.DelegateCommand proceed;
		/// <summary>
		/// Built on first read and reused afterwards; the other commands follow the same pattern.
		/// </summary>
		public WelviTix.Utilities.DelegateCommand Proceed
		{
			get
			{
				if (proceed == null)
				{
					proceed = new WelviTix.Utilities.DelegateCommand(ProceedHelper);
				}

				return proceed;
			}
		}

		WelviTix.Utilities.DelegateCommand displayChartsView;
		public WelviTix.Utilities.DelegateCommand DisplayChartsView
		{
			get
			{
				if (displayChartsView == null)
				{
					displayChartsView = new WelviTix.Utilities.DelegateCommand(DisplayChartsViewHelper);
				}

				return displayChartsView;
			}
		}

		WelviTix.Utilities.DelegateCommand displayCellListView;
		public WelviTix.Utilities.DelegateCommand DisplayCellListView
		{
			get
			{
				if (displayCellListView == null)
				{
					displayCellListView = new WelviTix.Utilities.DelegateCommand(DisplayCellListViewHelper);
				}

				return displayCellListView;
			}
		}

		WelviTix.Utilities.DelegateCommand applyFiltering;
		public WelviTix.Utilities.DelegateCommand ApplyFiltering
		{
			get
			{
				if (applyFiltering == null)
				{
					applyFiltering = new WelviTix.Utilities.DelegateCommand(ApplyFilteringHelper);
				}

				return applyFiltering;
			}
		}

		/// <summary>
		/// Read once when the type is first used, so the application resources must hold both keys
		/// by then.
		/// </summary>
		private static readonly Color SELECTED_BACKGROUND_COLOR = (Color)Application.Current.Resources["BackgroundColor2F2F2F"];
		private static readonly Color UNSELECTED_BACKGROUND_COLOR = (Color)Application.Current.Resources["BackgroundColor232323"];

		public Color ChartsButtonColor => ChartsIsCurrentTab ? SELECTED_BACKGROUND_COLOR : UNSELECTED_BACKGROUND_COLOR;
		public Color TargetCellListButtonColor => ChartsIsCurrentTab ? UNSELECTED_BACKGROUND_COLOR : SELECTED_BACKGROUND_COLOR;

		public TargetCellGraphViewModel_t(MainModel_t modelIn)
		{
			appModel = modelIn;

			// Removing the handlers before adding them keeps a repeated construction from
			// registering them twice.
			appModel.OnUpdateTemplateFile -= UpdateTemplateFile;
			appModel.OnUpdateTemplateFile += UpdateTemplateFile;

			MainModel_t.OnTemplateChanged -= UpdateTemplateFile;
			MainModel_t.OnTemplateChanged += UpdateTemplateFile;

			PopulateChartChannels();
			
			GraphViewActive = 0;

			GraphViewCollection = new GraphViewModel_t[MAX_GRAPHS];
			for (ushort i = 0; i < MAX_GRAPHS; i++)
				{
					// An active record is restored and shown; an inactive one gets defaults and
					// stays hidden.
					GraphViewCollection[i] = new GraphViewModel_t(appModel, this, i, !ResultsManagerModel.results.Graphs[i].IsActive);

					if (GraphViewCollection[i].Visible)
					{
						GraphViewCollection[i].GraphTitle = $"{GlobalizationResources.Graph} {GraphViewActive + 1}";
						GraphViewActive++;
					}
				}
			
			//if nothing is shown, just show the first graph
			if (GraphViewActive == 0)
			{
				GraphViewCollection[0].GraphTitle = $"{GlobalizationResources.Graph} {GraphViewActive + 1}";
				// createNew true writes IsActive true and default axes into the first record.
				GraphViewCollection[0].RefreshGraphData(true, true);
				GraphViewActive++;
			}
		}

		/// <summary>
		/// Reloads everything after new results: clears the table selection, rebuilds the channels
		/// and re-reads each graph from its record before renumbering the titles.
		/// </summary>
		public void RefreshModel()
		{
			TargetCellDataSelectedItems = new ObservableCollection<object>();
			NotifyPropertyChanged(nameof(TargetCellData));
			NotifyPropertyChanged(nameof(TargetCellCount));

			PopulateChartChannels();

			GraphViewActive = 0;
			
			for (int i = 0; i < MAX_GRAPHS; i++)
			{
				// An inactive record takes the reset branch and is marked inactive again with
				// default axes.
				GraphViewCollection[i].RefreshGraphData(ResultsManagerModel.results.Graphs[i].IsActive, false);
				if (GraphViewCollection[i].Visible)
				{
					GraphViewCollection[i].GraphTitle = $"{GlobalizationResources.Graph} {GraphViewActive + 1}";
					GraphViewActive++;
				}
			}

			if (GraphViewActive == 0)
			{
				GraphViewCollection[0].GraphTitle = $"{GlobalizationResources.Graph} {GraphViewActive + 1}";
				GraphViewCollection[0].RefreshGraphData(true, true);
				GraphViewActive++;
			}
		}

		/// <summary>
		/// Shows the first hidden graph, renumbers the titles of all visible graphs and bumps the
		/// counter; when the limit is reached, it logs and alerts instead.
		/// </summary>
		public async void AddGraph()
        {
			if (GraphViewActive >= MAX_GRAPHS)
            {
				Logger.AddError(GlobalizationResources.UnableToAddNewGraph, LogCode.ErrGraphing);
				await Application.Current.MainPage.DisplayAlert(GlobalizationResources.Notice, GlobalizationResources.UnableToAddNewGraph, GlobalizationResources.OK);
				return;
            }

			int numActive = 0;

            for (int i = 0; i < MAX_GRAPHS; i++)
            {
				if (!GraphViewCollection[i].Visible)
                {
					// The hidden graph's record is inactive, so RefreshGraphData resets it to
					// default axes and marks it active.
					GraphViewCollection[i].RefreshGraphData(true, false);
					// The new graph receives the table's current selection collection.
					GraphViewCollection[i].SelectionData = TargetCellDataSelectedItems;
					break;
                }
            }

			for (int i = 0; i < MAX_GRAPHS; i++)
			{
				if (GraphViewCollection[i].Visible)
				{
					GraphViewCollection[i].GraphTitle = $"{GlobalizationResources.Graph} {numActive + 1}";
					numActive++;
				}
			}

			GraphViewActive++;

			MainModel_t.ThrowResultsChanged();
		}

		/// <summary>
		/// Hides the given graph by resetting its record to inactive defaults and renumbers the
		/// rest. It refuses while only one graph is shown.
		/// </summary>
		public async void RemoveGraph(GraphViewModel_t graphView)
		{
			if (GraphViewActive <= 1)
            {
				Logger.AddError(GlobalizationResources.UnableToRemoveGraph, LogCode.ErrGraphing);
				await Application.Current.MainPage.DisplayAlert(GlobalizationResources.Notice, GlobalizationResources.UnableToRemoveGraph, GlobalizationResources.OK);
				return;
            }

			int numActive = 0;

			for (int i = 0; i < MAX_GRAPHS; i++)
			{
				if (GraphViewCollection[i] == graphView)
				{
					GraphViewCollection[i].RefreshGraphData(false, true);
				}
				else if (GraphViewCollection[i].Visible)
				{
					GraphViewCollection[i].GraphTitle = $"{GlobalizationResources.Graph} {numActive + 1}";
					numActive++;
				}
			}

			GraphViewActive--;

			MainModel_t.ThrowResultsChanged();
		}

		/// <summary>
		/// Non-null selectionData must be a List&lt;object&gt;, because it is cast when copied into
		/// the table selection. The source graph is skipped, since it already holds this selection.
		/// </summary>
		public void UpdateCellSelectionFromGraph(int graphIndex, object selectionData)
        {
            for (int i = 0; i < MAX_GRAPHS; i++)
			{
				if (i == graphIndex || !GraphViewCollection[i].Visible)
				{
					continue;
				}
				GraphViewCollection[i].SelectionData = selectionData;
			}

			if (selectionData != null)
            {
				// A new collection replaces the old one, so the table's binding receives a new
				// reference.
				TargetCellDataSelectedItems = new ObservableCollection<object>((List<object>)selectionData);
            }
            else
            {
				TargetCellDataSelectedItems.Clear();
			}
		}

		/// <summary>
		/// Builds a separate list for each visible graph, skipping null rows. Each list is a new
		/// reference, so the graph's SelectionData setter always notifies.
		/// </summary>
		public void UpdateCellSelectionFromTable()
        {
			for (int i = 0; i < MAX_GRAPHS; i++)
			{
				if (!GraphViewCollection[i].Visible)
				{
					continue;
				}

				List<object> list = new List<object>();

				foreach (var item in TargetCellDataSelectedItems)
                {
					if (item == null)
                    {
						continue;
                    }
					list.Add(item);
                }

				GraphViewCollection[i].SelectionData = list; 
			}
		}

		void ProceedHelper()
		{
			Navigator.Notify("GoToTargetCellConfirmationView", null);
		}

		/// <summary>
		/// Changing the tab flag does not update the button colours, so both colour properties are
		/// notified here; the cell-list helper does the same.
		/// </summary>
		void DisplayChartsViewHelper()
		{
			ChartsIsCurrentTab = true;

			NotifyPropertyChanged(nameof(ChartsButtonColor));
			NotifyPropertyChanged(nameof(TargetCellListButtonColor));
		}

		void DisplayCellListViewHelper()
		{
			CellListIsCurrentTab = true;

			NotifyPropertyChanged(nameof(ChartsButtonColor));
			NotifyPropertyChanged(nameof(TargetCellListButtonColor));
		}

		/// <summary>
		/// The filter must run before the graphs refresh, because their Data reads FilteredCells;
		/// RefreshGraphData also clears each graph's SelectionData.
		/// </summary>
		void ApplyFilteringHelper()
		{
			foreach (var ch in ChartChannels)
			{
				ch.ClearSelection();
			}

			ResultsManagerModel.ApplyCurrentFiltering();

			foreach(var gr in GraphViewCollection)
            {
				// Passing the current visibility keeps shown graphs shown; graphs with an active
				// record read their stored axes and zoom back.
				gr.RefreshGraphData(gr.Visible, false);
            }

			TargetCellDataSelectedItems.Clear();
			
			NotifyPropertyChanged(nameof(TargetCellData));
			NotifyPropertyChanged(nameof(TargetCellCount)); 
		}

		/// <summary>
		/// Rebuilds the list with enabled channels only. Labels use the channel's own 1-based
		/// position, so with channels 1 and 3 enabled the labels read 1 and 3.
		/// </summary>
		private void PopulateChartChannels()
        {
            ChartChannels = new ObservableCollection<ChartsViewModel_t>();

            for (int i = 0; i < TemplateManagerModel.templateSettings.ChannelInformation.Length; ++i)
            {
				if (!TemplateManagerModel.templateSettings.ChannelInformation[i].ChannelEnabled)
				{
					continue;
				}
				ChartsViewModel_t channelData = new ChartsViewModel_t(appModel, i, $"{GlobalizationResources.ChannelAbrev} {i + 1}: {TemplateManagerModel.templateSettings.ChannelInformation[i].ChannelName}");
				ChartChannels.Add(channelData);
			}

			NotifyPropertyChanged(nameof(ChartChannels));
		}

		// If the template changes, cause UI to update to reflect the new template file name.
		private void UpdateTemplateFile(object sender, EventArgs args)
		{
			NotifyPropertyChanged(nameof(TemplateFileName));
		}
    }
}
