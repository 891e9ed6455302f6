/*
 * Loads, pages, searches and binds the rows of a selector page, then hands the chosen values back
 * to the control that opened it. Query resets the list and fetches the first page from the field's
 * data source, a configured API or the control's IApiSetting. NextPage appends later pages, and
 * SearchApiDatas scans API pages on the client for matching text. BindDatas turns each data
 * dictionary into an item model, skipping values already bound or listed in Filters, and
 * preselects current values in multi-choice mode. IsLoading and IsHasNextPage gate paging, so a
 * page request arriving while a load runs is dropped.
 */
using ObdeTec.Controls;
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObdeTec.Models
{
	public class SelectorPageModel : IModel
	{
		public SelectorPage Parent;

		/// <summary>
		/// 间隔秒数
		/// </summary>
		readonly int Interval = int.Parse(Common.ControlXaml?.Root?.Element("SelectorInterval")?.Value ?? "3");
		/// <summary>
		/// Counts seconds waited by the pending search debounce; a nonzero value means a wait is in
		/// progress.
		/// </summary>
		int CurrentInterval;
		public int PageIndex { get; set; }
		public int PageSize => Parent.PageSize;
        /// <summary>
        /// Values already turned into items, so a value arriving again on a later page is skipped;
        /// Clear empties it.
        /// </summary>
        readonly List<string> _Values = new List<string>();
		public ObservableCollection<SelectorPageItemModel> Items { get; } = new ObservableCollection<SelectorPageItemModel>();
        /// <summary>
        /// Text of the last search run, compared with SearchText to skip repeating an identical
        /// search.
        /// </summary>
        string QueryText;
		public bool IsHasNextPage { get; set; }
		public string SubmitText { get; set; }
		public bool IsSubmitVisible { get; set; }
		bool _IsSearchVisible;
		public bool IsDistinct { get; set; } = true;
        public bool IsAutoFocus { get; set; } = true;
        /// <summary>
        /// NextPage ignores this when no page remains or a load is already running.
        /// </summary>
        public Command RefreshCommand
		{
			get
			{
				return new Command(() => NextPage());
			}
		}
		public Command Search
		{
			get
			{
				return new Command(async () => await Query(true));
			}
		}
		public Command SearchChanged
		{
			get
			{
				return new Command(o => OnSearchChanged(o));
			}
		}
		/// <summary>
		/// Closes the page and empties the control's value, so clearing acts as choosing nothing.
		/// </summary>
		public Command ClearSearch
		{
			get
			{
				return new Command(async () =>
				{ 
					await Parent.Navigation.PopAsync();
					if (Parent.Control != null)
						Parent.Control.Value = null;
				});
			}
		}

		public Command Submit
		{
			get
			{
				return new Command(Submit_Click);
			}
		}
		public string SearchText { get; set; }
		public string Text { get; set; }
		public Thickness Margin { get; set; }
		public bool IsSearchVisible
		{
			get
			{
				return _IsSearchVisible;
			}
			set
			{
				_IsSearchVisible = value;
				OnPropertyChanged(nameof(IsSearchVisible));
			}
		}
		public string Filters { get; set; }
		bool IsLoading;
		/// <summary>
		/// The page's own field settings take precedence over the control's.
		/// </summary>
		FieldSettings Field => Parent.Field ?? Parent.Control?.Field;
		/// <summary>
		/// Starts from the field's form data, fills in values from the hosting content page for
		/// keys not yet present, then merges in the control's QueryData property if it has one.
		/// </summary>
		private Dictionary<string, string> QueryData
		{
			get
			{
				var fr = Field?.GetFormData(true);
				if (Parent?.Control is Element element)
				{
					var source = element.ParentIContentPage()?.Data;
					fr = fr.Blend(source, BlendMode.NotExists);
					if (element.GetProperty("QueryData") is Dictionary<string, string> queryData)
						fr = fr.Blend(queryData);
				}
				return fr;
			}
		}
		/// <summary>
		/// Falls back to the field's SqlScript when the page has no Api. The paging part is
		/// rewritten, and the result is formatted with QueryData only when IsSign holds.
		/// </summary>
		string Api
		{
			get
			{
				string api = Parent.Api.Default(() => Field?.SqlScript);
				if (!api.IsNull())
				{
					api = ApiHelper.ChangeApiPaging(api);
					if (api.IsSign())
						api = api.Format(QueryData);
				}
				return api;
			}
		}
		public List<Dictionary<string, string>> Datas;

		public async Task Query(bool sqlRebuild = true)
		{
			try
			{
				MessageBox.OpenProgress(null, nameof(Query));
				Clear();
				Datas = null;
				// Sources are tried in order: the field's own data source, then the Api URL, then
				// the control's IApiSetting when there is no Api.
				ApiDatas r = Field != null ? await Field.GetDatasAsync(new { queryText = QueryText, pageSize = PageSize, pageIndex = PageIndex }) : null;
				if (r != null && r.IsSuccess)
					Datas = r.Datas;
				else
				{
					var api = Api;
					if (!api.IsNull())
						Datas = await Request.GetListAsync(api,
							new { pageSize = PageSize }) as List<Dictionary<string, string>>;
					else if (Parent.Control is IApiSetting apis)
					{
						// Clear has just reset the paging, so the first page is requested.
						Datas = await apis.GetListAsync(new ApiSettingRequest
						{
							Data = QueryData,
							PageSize = PageSize,
							PageIndex = 1,
						});
					}
				}
				if (!Datas.IsNull())
				{
					SetHasNextPage(Datas);
					if (IsDistinct)
						ApiHelper.FilterDatas(Datas, Field);
					await BindDatas(Datas);
					// Distinct filtering and ignored values can leave a short page, so further
					// pages are pulled until the list is full or the source runs out; a load
					// already running fills the list itself.
					while (Items.Count < PageSize && IsHasNextPage && !IsLoading)
						await NextPage();
				}
			}
			catch (Exception exc)
			{
				exc.WriteError();
			}
			finally
			{
				MessageBox.CloseProgress(nameof(Query));
			}
			// On iOS, when more pages exist and the list view is taller than 500, the
			// remaining-items event is raised by hand after a second so further pages load.
			if (Common.CurrentApp.IsIOS && IsHasNextPage)
			{
				await Task.Delay(1000);
				if (Parent.Content.FindView<CollectionView>() is CollectionView collectionView && collectionView.Height > 500)
				{
					collectionView.SendRemainingItemsThresholdReached();
				}
			}
		}
		async Task NextPage()
		{
			try
			{
				if (!IsHasNextPage || IsLoading)
					return;
				IsLoading = true;
				MessageBox.OpenProgress(null, nameof(NextPage));
				List<Dictionary<string, string>> ds;
				// Local mode slices pages from the page's own Datas instead of calling any source.
				if (Parent.IsLocalDatas)
				{
					PageIndex++;
					ds = new List<Dictionary<string, string>>(Parent.Datas.Skip(PageIndex * PageSize).Take(PageSize));
				}
				else
				{
					// While search text is set, paging continues the client-side scan instead of
					// loading unfiltered pages.
					if (!SearchText.IsNull())
					{
						await SearchApiDatas();
						// Reset here because the early return skips the reset below.
						IsLoading = false;
						return;
					}

					PageIndex++;
					ApiDatas r = Field != null ? await Field.GetDatasAsync(new { queryText = QueryText, pageSize = PageSize, pageIndex = PageIndex }) : null;
					if (r != null && r.IsSuccess)
						ds = r.Datas;
					else if (Api.IsNull() && Parent.Control is IApiSetting apis)
						ds = await apis.GetListAsync(new ApiSettingRequest
						{
							Data = QueryData,
							PageSize = PageSize,
							PageIndex = PageIndex,
						});
					else
					{
						var url = ApiHelper.ChangeApiPaging(Api);
						ds = await Request.GetListAsync(url,
							new { pageSize = PageSize, pageIndex = PageIndex }) as List<Dictionary<string, string>>;
					}
				}
				// A null result also ends paging here, before the null check below.
				SetHasNextPage(ds);
				if (ds != null)
				{
					if (IsDistinct)
						ApiHelper.FilterDatas(ds, Field);
					await BindDatas(ds);
					// Keeps Datas holding every row loaded so far.
					Datas?.AddRange(ds);
				}
				IsLoading = false;
			}
			catch (Exception exc)
			{
				// Reset on failure too, or every later page request would be ignored.
				IsLoading = false;
				exc.WriteError();
			}
			finally
			{
				MessageBox.CloseProgress(nameof(NextPage));
			}
		}
		private async Task SearchApiDatas(bool clear = false)
		{
			try
			{
				// Unchanged text typed again does nothing, while paging goes on with the scan;
				// cleared text falls back to a full reload.
				if (clear && QueryText == SearchText)
					return;
				QueryText = SearchText;
				if (QueryText.IsNull())
				{
					await Query();
					return;
				}

				if (clear)
				{
					// A new search starts again from page 1 via Clear and assumes more pages until
					// a short one arrives.
					IsHasNextPage = true;
					Clear();
				}

				MessageBox.OpenProgress(null, nameof(SearchApiDatas));
				int finded = 0;
				// Scan pages hold 50 rows regardless of PageSize, and the loop runs until PageSize
				// matches are found or the source runs out. With PageSize 15 and 4 matches per
				// page, four pages are read, giving 16 matches.
				int size = 50;
				var api = Api;
				// Online, if the API does not already mention the display field, the search text
				// is added as a URL parameter named after that field.
				if (Common.IsOnline && !Parent.DisplayField.IsNull() && !api.Contains(Parent.DisplayField))
					api = api.AddUrlParam(Parent.DisplayField, QueryText);
				api = ApiHelper.ChangeApiPaging(api);
				while (finded < PageSize && IsHasNextPage && Parent != null)
				{
					var ds2 = new List<Dictionary<string, string>>();
					// Post-increment requests the current page and then advances PageIndex for the
					// next pass or the next scroll.
					var ds = await Request.GetListAsync(api, new { pageSize = size.ToString(), pageIndex = (PageIndex++).ToString() }) as List<Dictionary<string, string>>;
					if (ds.IsNull())
					{
						IsHasNextPage = false;
						return;
					}

					ds.Each(d =>
					{
						var name = d.Get(Parent.DisplayField);
						var code = d.Get("code");
						// A row matches when its display text or "code" contains the search text;
						// string.Contains is ordinal and case-sensitive.
						if (name?.Contains(QueryText) == true || code?.Contains(QueryText) == true)
						{
							ds2.Add(d);
							finded++;
						}
					});

					// A page shorter than 50 rows ends the scan.
					IsHasNextPage = ds.Count != 0 && ds.Count >= size;
					if (ds2.Count != 0)
						await BindDatas(ds2);
				}
			}
			catch (Exception exc)
			{
				exc.WriteError();
			}
			finally
			{
				MessageBox.CloseProgress(nameof(SearchApiDatas));
			}
		}
		/// <summary>
		/// Debounces typing. A keystroke during a wait resets the counter and returns, which makes
		/// the running wait start counting again, so the search runs with the latest text once
		/// typing pauses for about Interval seconds. A non-string argument searches at once.
		/// </summary>
		private async Task OnSearchChanged(object obj)
		{
			if (obj is string keyword)
			{
				SearchText = keyword;

				if (CurrentInterval != 0)
				{
					CurrentInterval = 0;
					return;
				}
				while (CurrentInterval++ < Interval)
				{
					await Task.Delay(1000);
				}
				CurrentInterval = 0;
			}

			await SearchApiDatas(true);
		}

		/// <summary>
		/// A full page means more may follow. With PageSize 15, 15 rows give true, while 14 rows,
		/// an empty list or null give false.
		/// </summary>
		private void SetHasNextPage<T>(IList<T> ds)
		{
			IsHasNextPage = ds != null && ds.Count > 0 && ds.Count >= PageSize;
		}
		public async Task BindDatas(IEnumerable<Dictionary<string, string>> ds)
		{
			try
			{
				if (ds.IsNull())
					return;
				// The display format comes from the control's field, not from Parent.Field.
				var format = Parent.Control?.Field?.Format;
				var ignoredValues = Filters?.Split(",");
				foreach (var d in ds)
				{
					var value = d.GetValue(Parent.ValueField);
					string text = null;
					if (_Values.Contains(value))
						continue;
					if (ignoredValues != null && ignoredValues.Contains(value))
						continue;

					_Values.Add(value);
					if (!format.IsNull())
						text = format.Format(d);
					// Text comes from Format when one is set, otherwise from the display field; an
					// empty result shows as "(空值)".
					text ??= d.GetName(Parent.DisplayField);
					SelectorPageItemModel m = new SelectorPageItemModel(Parent)
					{
						Data = d,
						Text = (text).Default("(空值)"),
						Value = value,
					};
					if (Parent.IsMulti)
						m.Icon = "icon_checkbox_status_empty";
					Items.Add(m);
				}

				// Control.Value is a comma-joined list, and an item is selected when its value is
				// in that list. A value that itself contains commas is matched as a substring of
				// the whole string, so Value "a,b" selects items "a", "b" and "a,b".
				if (Parent.IsMulti && Parent.Control != null)
				{
					string value = Parent.Control.Value ?? String.Empty;
					List<string> values = value.Split(',').ToList();
					foreach (var item in Items)
					{
						if ((item.Value?.IndexOf(",") > -1 && value.IndexOf(item.Value) > -1) || values.Contains(item.Value))
						{
							item.IsSelected = true;
						}
					}
				}

				OnPropertyChanged(new string[] { nameof(IsHasNextPage), nameof(Items) });

				if (Parent.IconField.IsNull())
					return;

				// Icons are resolved after all rows are added, and every item is re-resolved on
				// each bind, earlier pages included.
				foreach (var item in Items)
				{
					ApiFile file = await ApiFile.ParseAsync(item.Data.Get(Parent.IconField));
					item.Icon = file?.Url ?? "nopic";
					item.OnPropertyChanged(nameof(item.Icon));
				}
			}
			catch (Exception exc)
			{
				exc.WriteError();
			}
		}
		/// <summary>
		/// Joins the ValueField values of the selected items with commas. A MultiSelector receives
		/// the selected data rows instead of the string, and fields that depend on this one through
		/// ChangeBy are refreshed.
		/// </summary>
		public async void Submit_Click()
		{
			try
			{
				if (Parent.IsSubmitPop)
					await Parent.Navigation.PopAsync();
				// This is a deferred query, re-evaluated each time it is enumerated below,
				// including through DatasT passed to OnSelected.
				var items = Items.Where(s => s.IsSelected);
				var values = items.Select(s => s.Data.Get(Parent.ValueField));
				string value = String.Join(",", values);
                var control = Parent.Control;
                if (control != null)
                {
                    if (control is MultiSelector multiSelector)
						multiSelector.SelectedDatas = items.Select(s => s.Data).ToList();
                    else
						control.Value = value;
					if (control.Field?.ChangeBy.IsNull() == false)
						control.Field.ChangeByDatas(true);
                }
				Parent.OnSelected(new ApiDatas<SelectorPageItemModel>(items.Select(m => m.Data), value) { DatasT = items });
			}
			catch (Exception exc)
			{
				exc.WriteError();
			}
		}
		/// <summary>
		/// Resets the duplicate tracking, the list and paging, so the next load starts at page 1.
		/// </summary>
		void Clear()
		{
			_Values.Clear();
			Items.Clear();
			PageIndex = 1;
		}
	}
}
