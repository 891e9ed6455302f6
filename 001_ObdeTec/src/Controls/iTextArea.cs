/*
 * A framed multi-line text field whose Value is the text of an inner, auto-growing MyEditor. Field
 * settings give the editor's maximum length and the frame height, and change notifications reach
 * Field.ChangeByDatas only after SetChangeBy subscribes them.
 */
using ObdeTec.Models;
using System;
using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class iTextArea : FrameControl
    {
        #region Members

        private MyEditor _Editor = new MyEditor
        {
            AutoSize = EditorAutoSizeOption.TextChanges
        };

        #endregion

        #region Public

        public override string Value
        {
            get
            {
                return _Editor.Text;
            }
            set
            {
                _Editor.Text = value;
            }
        }

        #endregion

        #region Constructor

        public iTextArea()
        {
            Init();
        }

        public iTextArea(FieldSettings fs)
        {
            Field = fs;
            // Only positive limits are applied; otherwise the editor keeps its default.
            if (fs.MaxLength > 0)
            {
                _Editor.MaxLength = fs.MaxLength;
            }
            Init();
        }

        #endregion

        #region Init

        private void Init()
        {
            Content = _Editor;
            HasShadow = false;
            Padding = 0;
            // Without a field or a positive height, the frame is 80 high.
            HeightRequest = Field?.Height > 0 ? Field.Height : 80;
            if (Device.RuntimePlatform == "iOS")
            {
                BorderColor = Color.Gray;
                _Editor.Margin = new Thickness(3, 0, 3, 0);
            }
        }

        public override void SetChangeBy(bool enable = true)
        {
            // The enable argument is not used; every call subscribes a handler.
            _Editor.TextChanged += ITextArea_TextChanged;
        }

        private async void ITextArea_TextChanged(object sender, TextChangedEventArgs e)
        {
            await Field.ChangeByDatas();
        }

        #endregion

        public override void SetEnabled(bool isEnabled)
        {
            // Disabling makes the editor read-only rather than setting IsEnabled.
            _Editor.IsReadOnly = !isEnabled;
        }
    }
}
