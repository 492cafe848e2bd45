using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.XForms.Core;

using WelviTix.Utilities;
using WelviTix.ViewModels;

namespace WelviTix.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TargetCellGraphView_t : ContentView
	{
		private static readonly ColorConverter_t colorConverter = new ColorConverter_t();

		public TargetCellGraphView_t()
		{
			InitializeComponent();

			// Unsubscribing first keeps the handler attached once, even if this line runs again.
			TargetCellGrid.QueryColumnDragging -= new QueryColumnDraggingEventHandler(GridQueryColumnDragging);
			TargetCellGrid.QueryColumnDragging += new QueryColumnDraggingEventHandler(GridQueryColumnDragging);
		}

		/// <summary>
		/// Update grid using the passed in set of mappings.
		/// </summary>
		public void UpdateTable(string[] headers, string[] members)
		{
			// Remove all columns except first
			while (TargetCellGrid.Columns.Count > 1)
			{
				// Removing from the end keeps the first column as the fixed leading column.
				TargetCellGrid.Columns.RemoveAt(TargetCellGrid.Columns.Count-1);
			}

			// Headers and members are paired by index; members must be at least as long as
			// headers.
			for (int i=0; i < headers.Length; i++)
			{
				Style cellStyle = new Style(typeof(GridCell));
				cellStyle.Setters.Add(new Setter{ Property = VisualElement.BackgroundColorProperty, Value = (Color)Application.Current.Resources["BackgroundColor1E1E1E"]});
				// Text color comes from the bound cell value through the shared converter.
				cellStyle.Setters.Add(new Setter{ Property = GridCell.ForegroundProperty, Value = new Binding(members[i], converter: colorConverter)});
				TargetCellGrid.Columns.Add(new GridNumericColumn()
				{
					MappingName = members[i],
					HeaderText = headers[i],
					AllowEditing = false,
					CellStyle = cellStyle,
					Width = 70,
				});
			}
		}

		/// <summary>
		/// Go back to previous screen.
		/// </summary>
		void BackButtonClicked(object sender, EventArgs e)
		{
			Navigator.Notify("GoToTemplateConfigView");
		}

		private void GridQueryColumnDragging(object sender, Syncfusion.SfDataGrid.XForms.QueryColumnDraggingEventArgs e)
		{
			// Blocks both picking up a frozen column and dropping another column into the frozen
			// range, so frozen columns keep their positions.
			if ((e.From < this.TargetCellGrid.FrozenColumnsCount) && (e.Reason == Syncfusion.SfDataGrid.XForms.QueryColumnDraggingReason.DragStarted))
				e.Cancel = true;
			if ((e.To < this.TargetCellGrid.FrozenColumnsCount) && (e.Reason == Syncfusion.SfDataGrid.XForms.QueryColumnDraggingReason.Dropping))
				e.Cancel = true;
		}

		/// <summary>
		/// Updates the cell selection from the table when a single row is added or removed.
		/// </summary>
		void TargetCellGridSelectionChanged(object sender, GridSelectionChangedEventArgs e)
		{
			// Runs only when exactly one side changed by a single row; a change that both adds and
			// removes one row (moving selection from row A to row B) fails the XOR and is skipped.
			if (e.AddedItems.Count == 1 ^ e.RemovedItems.Count == 1)
			{
				TargetCellGraphViewModel_t vm = (TargetCellGraphViewModel_t)BindingContext;
				vm.UpdateCellSelectionFromTable();
			}
		}
	}
}
