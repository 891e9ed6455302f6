/*
 * Holds the title cells and rows of an editable table and saves the changed rows. Save takes the
 * rows whose IsChanged is set, runs the BeforeAllSave trigger and sends each row through an update
 * request. It stops at the first failure and shows its error; after all rows succeed it runs
 * AfterAllSave and refreshes the current page.
 */
using ObdeTec.Controls;
using WelretraCommon;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using System;
using WelretraCommon.Essentials;

namespace ObdeTec.Models
{
	public class TableLayoutModel : IModel
	{
		public TableLayout Parent { get; set; }
		public TableLayoutRowModel CurrentRow;
		public double TitleHeight { get; set; } = 50;
		public ObservableCollection<TableLayoutCellModel> TitleItems { get; set; } = new ObservableCollection<TableLayoutCellModel>();
		public ObservableCollection<TableLayoutRowModel> Rows { get; set; } = new ObservableCollection<TableLayoutRowModel>();
		public bool IsBottomToolbarVisible { get; set; }
		public double ScrollWidth { get; set; } = 40;
		public int PageIndex = 1;
		public int PageSize = 15;
		public bool IsEndPage;
		/// <summary>
		/// True when any row reports a change; an empty table gives false.
		/// </summary>
		public bool IsChanged
		{
			get
			{
				foreach (var row in Rows)
				{
					if (row.IsChanged) return true;
				}
				return false;
			}
		}
		public Command SaveCommand
		{
			get
			{
				return new Command(Save);
			}
		}
		public bool IsScrollBarVisible { get; set; }
		private async void Save()
		{
			MessageBox.OpenProgress(null, nameof(Save));
			var ps = Parent.PageSetting;
			var rs = Rows.Where(r => r.IsChanged).ToList();
			// BeforeAllSave finishes before any row is sent; the other triggers are started but not awaited.
			await ps.Trigger.RunTriggersAsync(TriggerType.BeforeAllSave);
			foreach (var row in rs)
			{
				var r = await Request.UpdateAsync(ps.ApiUrl2, row.Data);
				if (r.IsSuccess)
				{
					ps.Trigger.RunTriggersAsync(TriggerType.AfterSave, row.Data);
				}
				else
				{
					// Rows sent before the failing one stay saved, and the page is not refreshed.
					MessageBox.Show(r.ErrorMsg);
					MessageBox.CloseProgress(nameof(Save));
					return;
				}
			}
			ps.Trigger.RunTriggersAsync(TriggerType.AfterAllSave);
			MessageBox.CloseProgress(nameof(Save));
			// Reached only when every changed row saved, so the refresh reloads committed data.
			Common.PageInfo.CurrentPage2?.RefreshCurrent();
		}
	}
}
