using ObdeTec.Controls;

namespace ObdeTec
{
    /// <summary>
    /// Kinds of form control a field can be; names are matched as text, so renaming a member breaks
    /// saved settings.
    /// </summary>
    public enum ControlType
    {
        /// <summary>
        /// 文字方塊
        /// </summary>
        TextField,
        /// <summary>
        /// 數字方塊
        /// </summary>
        NumberField,
        /// <summary>
        /// 日期方塊
        /// </summary>
        DateField,
        /// <summary>
        /// 日期方塊
        /// </summary>
        DateField2,
        /// <summary>
        /// 時間方塊
        /// </summary>
        TimeField,
        /// <summary>
        /// 日期文字方塊
        /// </summary>
        DateText,
        /// <summary>
        /// 下拉選單
        /// </summary>
        ComboBox,
        /// <summary>
        /// 選擇控制項
        /// </summary>
        Selector,
        /// <summary>
        /// 核取方塊
        /// </summary>
        CheckBox,
        /// <summary>
        /// 多行文字方塊
        /// </summary>
        TextArea,
        /// <summary>
        /// 相機按鈕
        /// </summary>
        Camere,
        /// <summary>
        /// 檔案上傳
        /// </summary>
        FileUpload,
        /// <summary>
        /// 多檔案上傳
        /// </summary>
        FileUploadMultiple,
        /// <summary>
        /// 簽名
        /// </summary>
        Signature,
        /// <summary>
        /// Member names are spelled as settings text uses them; keep spellings such as Camere
        /// unchanged.
        /// </summary>
        CustSelector,
        MultiSelector,
        /// <summary>
        /// 多選按鈕
        /// </summary>
        MultiButtons,
        CascadeChange,
        /// <summary>
        /// 圖片
        /// </summary>
        Image,
        /// <summary>
        /// 功能按鈕
        /// </summary>
        UrlButton,
        /// <summary>
        /// 另開視窗
        /// </summary>
        SqlButton,
        FlowButton,
        CommandButton,
        Phone,
        QRCodeText,
        PayCode,
        HtmlView,
        Position,
        VideoView,
        /// <summary>
        /// 啟用人臉
        /// </summary>
        FaceButton,
        Special,
        Cameras,
        Tag,
        Label,
        TabButton,
        Month,
        Template,
        Line,
        /// <summary>
        /// 按鈕
        /// </summary>
        Button,
        Collection,
        /// <summary>
        /// 滿意度量測
        /// </summary>
        Rating,
        /// <summary>
        /// 日期
        /// </summary>
        DateTime,
        NavigationButton,
        IconButton,
        Layout,
        Panorama,
        List,
        TabList,
        MultiSelector2,
        RadioGroup,
        RadioButtons,
        CheckBoxGroup,
        /// <summary>
        /// Switch控制項
        /// </summary>
        Switch,
        /// <summary>
        /// 掃瞄
        /// </summary>
        Scan,
        Badge,
        Qrcode,
        DateSlide
    }
}
