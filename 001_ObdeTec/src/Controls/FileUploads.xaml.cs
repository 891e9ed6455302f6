/*
 * Shows a row of file thumbnails ending in an add button, and lets the user pick, open, delete and
 * upload files for one form field. While Value is empty, picked files wait in _UploadFiles and go
 * up as one batch: right away when IsUpload is on, otherwise in the parent form's BeforeSave
 * event. Once Value holds a server file-group id, each new file is uploaded alone and appended to
 * that group. Setting Value rebuilds the thumbnails, and after a batch upload or after the last
 * file is deleted, Update copies Value into the page's record through its get and update
 * endpoints.
 */
namespace ObdeTec.Controls;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObdeTec.Resources;
using WelretraCommon;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Essentials = WelretraCommon.Essentials;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class FileUploads : IContentView
{
    /// <summary>
    /// 文件上传模型
    /// </summary>
    public class FileUploadModel
    {
        /// <summary>
        /// 文件服務器顯示用的Guid
        /// </summary>
        public string Id;
        /// <summary>
        /// 文件路徑
        /// </summary>
        public string Path;
        /// <summary>
        /// 文件按鍵
        /// </summary>
        public ImageButton Image;
        /// <summary>
        /// 文件佈局
        /// </summary>
        public StackLayout Layout;

        /// <summary>
        /// 由文件路徑生成ImageButton的ImageSource
        /// </summary>
        public Task<ImageSource> ImageSource { get {
                // The extension is lowercased before matching, so "report.XLSX" gives ".xlsx" and
                // the "icon_file_excel" resource. Only image types load a real preview from the
                // path.
                switch (System.IO.Path.GetExtension(Path).ToLower())
                {
                    case ".jpg":
                    case ".png":
                    case ".bmp":
                    case ".gif":
                    case ".jpeg":
                        return FileManage.ParseImageSourceAsync(Path);
                    case ".xls":
                    case ".xlsx":
                        return Task.FromResult((ImageSource)"icon_file_excel");
                    case ".pdf":
                        return Task.FromResult((ImageSource)"icon_file_pdf");
                    case ".doc":
                    case ".docx":
                        return Task.FromResult((ImageSource)"icon_file_word");
                    default:
                        return Task.FromResult((ImageSource)"icon_file_unknown");
                }
            } }
    }

    /// <summary>
    /// 欄位設定
    /// </summary>
    public override FieldSettings Field {
        get {
            return base.Field;
        }
        set {
            base.Field = value;
            // Only a positive setting replaces the limit; zero or a negative value keeps the
            // current one, and the default -1 means no limit because AddFile checks MaxLength > 0.
            if (Field.MaxLength > 0)
                MaxLength = Field.MaxLength;
        }
    }

    /// <summary>
    /// 最大可選取長度
    /// </summary>
    public int MaxLength { get; set; } = -1;

    /// <summary>
    /// 文件標籤值
    /// </summary>
    public override string Value {
        get {
            return base.Value;
        }
        set {
            // An equal value returns early, so assigning the same id again does not clear and
            // reload the thumbnails.
            if (Value == value)
                return;
            base.Value = value;
            // LoadFiles is async void, so the setter returns before the thumbnails appear.
            LoadFiles();
        }
    }

    /// <summary>
    /// 文件是否進行即時上傳
    /// </summary>
    public bool IsUpload { get; set; }

    /// <summary>
    /// 文件是否進行即時上傳
    /// </summary>
    public bool IsUpdate { get { return IsUpload; } set { IsUpload = value; } }

    /// <summary>
    /// 欄位名稱
    /// </summary>
    public string FieldName { get; set; }

    /// <summary>
    /// 文件是否可刪除和修改
    /// </summary>
    public bool IsEnabled { 
        get { return _IsEnabled; } 
        set { 
            _IsEnabled = value;
            // While Value is empty the flag is forced back to true, so disabling only takes hold
            // after Value is set; assign Value before IsEnabled.
            if (Value.IsNull())
                _IsEnabled = true;
        } }
    
    private bool _IsEnabled = true;

    /// <summary>
    /// 欄位調適高度
    /// </summary>
    public new double HeightRequest
    {
        get
        {
            // Height is passed to the Main layout; because the property is hidden with new, a call
            // through a base-typed reference reaches the base HeightRequest instead.
            return Main.HeightRequest;
        }
        set
        {
            Main.HeightRequest = value;
        }
    }

    /// <summary>
    /// 構造
    /// </summary>
    public FileUploads() : base()
    {
        Init();
    }

    /// <summary>
    /// 構造
    /// </summary>
    public FileUploads(FieldSettings fs) : base(fs)
    {
        Init();
    }

    /// <summary>
    /// 初始化
    /// </summary>
    private async void Init()
    {
        // Must run before Clear and the ChildAdded handler, which both use Main.
        InitializeComponent();
        Clear();
        //需檢查筆數
        Main.ChildAdded += (s, e) =>
        {
            // Main's children include the trailing add button, so three children means two files,
            // and from then on the row scrolls sideways.
            if (Main.Children.Count >= 3) Scroll.Orientation = ScrollOrientation.Horizontal;
        };
        // Field.Parent is read only after 300 ms, by which time OnParentSet may have filled in
        // Field.
        await Task.Delay(300);
        // With a parent form, queued files upload in its BeforeSave event; without one, IsUpload
        // turns on so picking files uploads them at once.
        if (Field?.Parent != null)
            Field.Parent.Event.AddEvent(EventType.BeforeSave, UploadFiles);
        else IsUpload = true;
    }


    /// <summary>
    /// 新文件按鍵敲擊
    /// </summary>
    private async void NewFile_Tapped(object sender, EventArgs e)
    {
        (await FilePicker.PickMultipleAsync()).Each(fr =>
        {
            // The new Guid is only a local id; DeleteFile(string) sends it to the server only once
            // Value is set.
            var m = new FileUploadModel { Id = Guid.NewGuid().ToString(), Path = fr.FullPath };
            AddFile(m);
            UploadFile(m);
        });
        // UploadFile adds to _UploadFiles before its first await, so every file picked in the loop
        // above is already queued when this batch starts.
        if (Value.IsNull() && IsUpload)
            _ = UploadFilesAsync();
    }

    //待上傳的文件
    List<FileUploadModel> _UploadFiles = new();
    //目前顯示的文件
    List<FileUploadModel> Files = new();

    /// <summary>
    /// 追加發佈文件控制項
    /// </summary>
    private async void AddFile(FileUploadModel m)
    {
        try
        {
            //插入到新增按鍵之前
            var width = Main.Children.Last().WidthRequest;
            StackLayout template = new() { WidthRequest = width, HorizontalOptions = LayoutOptions.Start };
            m.Layout = template;
            AbsoluteLayout al = new();
            template.Children.Add(al);
            // Inserting at Count - 1 keeps the add button at the end of the row.
            Main.Children.Insert(Main.Children.Count - 1, template);

            var btn = new ImageButton
            {
                Source = await m.ImageSource,
                BackgroundColor = Color.Transparent,
                Aspect = Aspect.Fill,
                HeightRequest = 80,
            };
            m.Image = btn;
            // For files loaded from the server, Path holds the file's Url, so tapping opens that
            // address.
            btn.Clicked += (s, e) => FileManage.OpenFile(m.Path, System.IO.Path.GetFileName(m.Path));
            al.Children.Add(btn);

            //檢查是否需要刪除
            if (IsEnabled)
            {
                var del = new ImageButton
                {
                    Source = ImageSource.FromFile("x_circle"),
                    WidthRequest = 25,
                    BackgroundColor = Color.Transparent,
                };
                AbsoluteLayout.SetLayoutFlags(del, AbsoluteLayoutFlags.PositionProportional);
                // With proportional position, x 0.99 and y 0.02 place the 25 by 25 delete badge
                // near the thumbnail's top-right corner.
                AbsoluteLayout.SetLayoutBounds(del, new Rectangle(0.99, 0.02, 25, 25));
                al.Children.Add(del);
                del.Clicked += (s, e) => DeleteFile(m);
            }

            //記錄目前
            Files.Add(m);
            // With MaxLength 3, adding the third file hides NewButton so no more can be picked.
            if (MaxLength > 0 && Files.Count >= MaxLength)
            {
                var n = Content.FindByName("NewButton") as View;
                if (n != null) n.IsVisible = false;
            }
        }
        catch (Exception ex)
        {
            Essentials.Common.WriteError(ex);
        }
    }

    /// <summary>
    /// 刪除文件
    /// </summary>
    private void DeleteFile(FileUploadModel m)
    {
        MessageBox.Confirm(null, AppResources.confirmdelete, () =>
        {
            try
            {
                //從待上傳清單移除
                var first = _UploadFiles.Where((f) => (f.Path == m.Path));
                if (!first.IsNull()) _UploadFiles.Remove(first.First());
                Main.Children.Remove(m.Layout);
                // Deletes the file from the server group; it does nothing while Value is empty,
                // because then nothing has been uploaded.
                DeleteFile(m.Id);
                Files.Remove(m);
                if (MaxLength > 0 && Files.Count < MaxLength)
                {
                    var n = Content.FindByName("NewButton") as View;
                    if (n != null) n.IsVisible = true;
                }
                if (Files.Count == 0)
                {
                    // Clearing through base skips the Value setter's reload, and Update then
                    // writes the empty value to the record.
                    base.Value = null;
                    Update();
                }
            }
            catch (Exception ex) { Essentials.Common.WriteError(ex); }
        });
    }

    /// <summary>
    /// 加載
    /// </summary>
    private async void LoadFiles(WelretraCommon.ApiFile afd = null)
    {
        try
        {
            // When disabled, the trailing add button is hidden before the row is rebuilt.
            if (!IsEnabled)
            {
                Main.Children[Main.Children.Count - 1].IsVisible = false;
            }
            Clear();
            Files.Clear();
            if (afd == null)
            {
                // JSON or list text in Value is parsed directly; any other text is treated as a
                // group id and fetched from "file/file/get".
                if (Value.IsNull()) return;
                if (Value.IsJson() || Value.IsList())
                    afd = await WelretraCommon.ApiFile.ParseAsync(Value);
                else
                    afd = await WelretraCommon.ApiFile.ParseAsync(await A.Request.GetAsync("file/file/get?id=" + Value));
            }

            //分開顯示
            afd.Files.Each(f => AddFile(new FileUploadModel { Id = f.Id, Path = f.Url }));
        }
        catch (Exception ex) { Essentials.Common.WriteError(ex); }
    }

    /// <summary>
    /// 上傳文件
    /// </summary>
    private async void UploadFile(FileUploadModel cm)
    {
        try
        {
            if (Value.IsNull())
            {
                _UploadFiles.Add(cm);
            }
            else//追加文件
            {
                // Offline, the file stays on screen but is neither uploaded nor queued.
                if (OffLine.IsOffLine)
                {
                    MessageBox.Show("離線狀態下不支持追加，請刪除後重試");
                    return;
                }
                // Passing the current Value as "id" appends the file to that group; the returned
                // Id then replaces Value through base, which does not reload.
                var apiFile = await A.Request.UploadFilesAsync(new()
                {
                    Data = new() { { "id", Value } },
                    Field = Field,
                    FilePaths = new[] { cm.Path }
                });
                if (apiFile == null) { Essentials.Common.WriteError("Error: 上傳文件失敗"); return; }
                base.Value = apiFile.Id;
            }
        }
        catch (Exception ex) { Essentials.Common.WriteError(ex); }
    }

    /// <summary>
    /// 上傳文件
    /// </summary>
    private void UploadFiles()
    {
        try
        {
            // With nothing queued no request is sent, so a save with no new files leaves Value
            // unchanged.
            if (_UploadFiles.Count == 0) return;
            // Runs synchronously inside BeforeSave. The queue is cleared only on success, so after
            // a failure the same files are sent again on the next save.
            var apiFile = A.Request.UploadFiles(new()
            {
                Field = Field,
                FilePaths = _UploadFiles.Select((f) => (f.Path)).ToArray(),
            });
            if (apiFile == null || apiFile.Files.Count == 0)
            {
                Essentials.Common.Delay(() => MessageBox.Show("上傳文件失敗,請檢查錯誤文檔"), 1000);
                return;
            }
            // Update writes to the record only when IsUpload is on and FieldName is set.
            base.Value = apiFile.Id;
            Update();
            _UploadFiles.Clear();
        }
        catch (Exception ex) { Essentials.Common.WriteError(ex); }
    }

    /// <summary>
    /// The progress overlay keyed "UploadFilesAsync" opens after the empty check and is closed on
    /// failure, on success and in the catch.
    /// </summary>
    private async Task UploadFilesAsync()
    {
        try
        {
            if (_UploadFiles.Count == 0) return;
            MessageBox.OpenProgress(null, "UploadFilesAsync");
            var apiFile = await A.Request.UploadFilesAsync(new()
            {
                Field = Field,
                FilePaths = _UploadFiles.Select((f) => (f.Path)).ToArray(),
            });
            if (apiFile == null || apiFile.Files.Count == 0)
            {
                MessageBox.CloseProgress("UploadFilesAsync");
                Essentials.Common.Delay(() => MessageBox.Show("上傳文件失敗,請檢查錯誤文檔"), 1000);
                return;
            }
            base.Value = apiFile.Id;
            Update();
            _UploadFiles.Clear();
            MessageBox.CloseProgress("UploadFilesAsync");
        }
        catch (Exception ex) { MessageBox.CloseProgress("UploadFilesAsync"); Essentials.Common.WriteError(ex); }
    }

    /// <summary>
    /// 刪除文件
    /// </summary>
    private void DeleteFile(string guid)
    {
        if (Value.IsNull()) return;
        // The request is not awaited, and both the group id and the file id go in the query
        // string.
        A.Request.GetListAsync("file/file/deleteSingle?id=" + Value + "&fileId=" + guid, WelretraCommon.ApiMethod.Delete);
    }

    /// <summary>
    /// 清空
    /// </summary>
    public void Clear()
    {
        try
        {
            // Removing index 0 until one child remains keeps only the trailing add button.
            while (Main.Children.Count > 1)
                Main.Children.RemoveAt(0);
        }
        catch (Exception ex) { Essentials.Common.WriteError(ex); }
    }

    /// <summary>
    /// 更新參數
    /// </summary>
    private async void Update()
    {
        try
        {
            //沒有參數
            if (!IsUpload || FieldName.IsNull()) return;
            // The record id comes from the parent page's data; without it there is no record to
            // update.
            var id = this.ParentContentPageData().Get("id");
            if (id.IsNull()) return;
            // The URL is tried in this order: current page ApiUrl2, then ApiUrl, then the list
            // page's ApiUrl2 and ApiUrl.
            var pageSetting = Common.PageInfo.CurrentPage2.PageSetting;
            var url = pageSetting.ApiUrl2;
            if (url.IsNull()) url = pageSetting.ApiUrl;
            if (url.IsNull()) url = Common.PageInfo.ListPage?.PageSetting.ApiUrl2;
            if (url.IsNull()) url = Common.PageInfo.ListPage?.PageSetting.ApiUrl;
            if (url.IsNull()) return;
            // Keeps everything up to the last slash: "api/order/list" gives "api/order/", so the
            // calls become "api/order/get?id=…" and "api/order/update".
            var uri = url.Substring(0, url.LastIndexOf("/") + 1);
            var data = await A.Request.GetDataAsync(uri + "get?id=" + id);
            if (data.IsNull()) return;

            //進行編輯更改
            data[FieldName] = Value;

            //編輯
            await A.Request.UpdateAsync(uri + "update", data);
        }
        catch (Exception ex) { Essentials.Common.WriteError(ex); }
    }

    /// <summary>
    /// 綁定父容器事件
    /// </summary>
    protected override void OnParentSet()
    {
        base.OnParentSet();
        try
        {
            // Without settings, a field is built from FieldName and linked back to this control,
            // so Field is not null for later checks.
            if(Field == null)
            {
                Field = A.Common.CreateField(null);
                Field.Field = FieldName;
                Field.Control = this;
            }
        }
        catch(Exception ex) {  Essentials.Common.WriteError(ex); }
    }
}
