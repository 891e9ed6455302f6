/*
 * Models one entry of an action sheet popup: its look (text, colors, font, padding and an optional
 * icon) and what a tap on it does. A tap runs Clicked, which starts the action chosen by Mode and
 * then closes ParentPopup. The action can execute the Opener's command, run API commands or a
 * JavaScript snippet against the Opener's Datas, or push a page found by PageID, and Auto mode
 * chains these steps. Opener and ParentPopup must be assigned before a tap. ActionSheetSetting is
 * the same item under another type name.
 */
using ObdeTec.Controls;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;

namespace ObdeTec.Controls
{
    public class ActionSheetModelItem : Element
    {
        /// <summary>
        /// None matches no case in RunClicked, so a tap only closes the popup.
        /// </summary>
        public enum ActionSheetMode
        {
            None, 
            Navigation,
            Command,
            ApiCommand,
            JavaScript,
            Auto,
        }

        public string Text { get; set; }

        public Color BackgroundColor { get; set; }

        public Color TextColor { get; set; } = GlobalStyle.LabelColor;
        public double FontSize { get; set; } = 18;


        public ImageSource IconSource { get; set; }

        /// <summary>
        /// Recomputed on every read; it is true as soon as any IconSource is assigned.
        /// </summary>
        public bool IsIconVisible
        {
            get
            {
                return IconSource != null;
            }
        }

        public Thickness Padding { get; set; } = new Thickness(0, 10);
        public double IconWidth { get; set; } = 30;
        public double IconHeight { get; set; } = 30;

        public string PageID { get; set; }

        public string ControlName { get; set; }

        public string DataProperty { get; set; }

        public string Value { get; set; }

        public string JavaScript { get; set; }

        public ApiCommandList ApiCommands { get; set; } = new ApiCommandList();

        public ActionSheetMode Mode { get; set; }

        /// <summary>
        /// A new Command bound to Clicked is built each time this property is read.
        /// </summary>
        public Command Click => new Command(Clicked);

        public MyActionSheet Opener;

        public ActionSheetPopup ParentPopup;

        public ActionSheetModelItem()
        {

        }

        public void Clicked()
        {
            // The returned task is not awaited, so the popup closes while the action may still be
            // running; RunClicked logs its own exceptions.
            RunClicked(Mode);
            ParentPopup.Close();
        }

        private async Task RunClicked(ActionSheetMode? mode = null)
        {
            try
            {
                // An explicit mode overrides Mode, which lets Auto reuse this switch for each of
                // its steps.
                switch (mode ?? Mode)
                {
                    case ActionSheetMode.Navigation:
                        Navigation();
                        break;
                    case ActionSheetMode.Command:
                        if (Opener?.Command != null)
                        {
                            Opener.Command.Execute(this);
                        }
                        break;
                    case ActionSheetMode.ApiCommand:
                        MessageBox.OpenProgress(null, "RunClicked");
                        try
                        {
                            foreach (var cmd in ApiCommands)
                            {
                                // Each command receives the Opener's Datas and runs only after the
                                // previous one finishes; an exception skips the remaining
                                // commands.
                                cmd.Datas = Opener.Datas;
                                await cmd.RunCommand();
                            }
                        }
                        finally
                        {
                            // Progress opened under the "RunClicked" key is closed whether the
                            // commands complete or one throws; the catch below logs the error.
                            MessageBox.CloseProgress("RunClicked");
                        }
                        break;
                    case ActionSheetMode.JavaScript:
                        // An empty script exits here, before any progress indicator is opened.
                        if (JavaScript.IsNull()) return;
                        MessageBox.OpenProgress(null, "RunClicked");
                        try
                        {
                            new MyJavaScript()
                            {
                                Element = this,
                                Datas = Opener.Datas
                            }.Execute(JavaScript);
                        }
                        finally
                        {
                            MessageBox.CloseProgress("RunClicked");
                        }
                        break;
                    // Auto runs JavaScript if set, otherwise the Opener's command, then the API
                    // commands if the list passes IsNull, then always Navigation. Each nested call
                    // catches and logs its own errors, so a failing step does not stop the later
                    // steps.
                    case ActionSheetMode.Auto:
                        if (JavaScript.IsNull())
                        {
                            await RunClicked(ActionSheetMode.Command);
                        }
                        else
                        {
                            await RunClicked(ActionSheetMode.JavaScript);
                        }
                        if (!ApiCommands.IsNull())
                        {
                            await RunClicked(ActionSheetMode.ApiCommand);
                        }
                        await RunClicked(ActionSheetMode.Navigation);
                        break;
                }
            }
            catch (Exception exp)
            {
                WelretraCommon.Essentials.Common.WriteError(exp);
            }
        }

        /// <summary>
        /// The page's data comes from the first available source: the data argument, then the
        /// DataProperty of the view named ControlName on the current page (a dictionary or a list
        /// of dictionaries), then Opener.Datas, then the parent content page's data. For example,
        /// with data null and that property holding a list of dictionaries, the list is passed to
        /// GetPage.
        /// </summary>
        public Task Navigation(Dictionary<string, string> data = null)
        {
            var pageStack = Opener.Navigation;
            var page = Common.CurrentPro
                ?.PageSettings.Get2(PageID);
            // With no current project or no page setting for PageID, nothing is pushed and a
            // completed task is returned.
            if (page == null)
            {
                return Task.CompletedTask;
            }
            if (!data.IsNull())
            {
                return pageStack.PushAsync(page.GetPage(data));
            }
            var obj = AppExtend.FindView(Common.PageInfo.CurrentPage.Content, ControlName)
                ?.GetProperty(DataProperty);
            if (obj is Dictionary<string, string>)
            {
                return pageStack.PushAsync(page.GetPage(obj as Dictionary<string, string>));
            }
            else if (obj is List<Dictionary<string, string>>)
            {
                return pageStack.PushAsync(page.GetPage(obj as List<Dictionary<string, string>>));
            }
            else if (!Opener.Datas.IsNull())
            {
                return pageStack.PushAsync(page.GetPage(Opener.Datas));
            }
            else
            {
                return pageStack.PushAsync(page.GetPage(AppExtend.ParentContentPageData(this)));
            }
        }
    }

    /// <summary>
    /// Adds no members to ActionSheetModelItem.
    /// </summary>
    public class ActionSheetSetting : ActionSheetModelItem
    {
        public ActionSheetSetting()
        {

        }
    }
}
