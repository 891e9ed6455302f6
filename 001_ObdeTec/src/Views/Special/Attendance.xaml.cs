/*
 * Builds the page from the "Special_Attendance" XAML settings once it gets a parent: IsDetail
 * picks the "Detail" or "Main" node, which supplies the title and view, and the view is bound to a
 * model wrapping Data. On the main variant, a calendar toolbar button pushes a detail copy of this
 * page carrying the calendar's current date.
 */
using WelretraCommon;
using Syncfusion.Licensing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObdeTec.Views.Special
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Attendance : IContentPage
    {
        public bool IsDetail = false;
        private bool IsInited = false;

        public Attendance()
        {
        }

        private Task LoadXaml()
        {
            if (IsDetail)
                return Init("Detail");
            else
                return Init("Main");
        }

        private async Task Init(string nodeName)
        {
            Xaml = await XamlSettings.CreateAsync("Special_Attendance");
            if (Xaml == null)
                return;

            //Init Title
            var main = Xaml.Root?.Element(nodeName);
            string title = main?.Attribute("Title")?.Value;
            // Falls back to a root-level Title element when the chosen node lacks a Title
            // attribute.
            if (title == null)
                title = Xaml.Root?.Element("Title")?.Value;
            Title = title;

            //Init View
            string view = main?.FirstNode?.ToString();
            // Only the chosen node's first child is taken as the view markup.
            LoadView(view);
        }

        public void LoadView(string xaml)
        {
            var view = AppExtend.XamlView(xaml);
            // Leaves the current Content in place when the markup yields no view.
            if (view == null)
                return;
            Content = view;
        }

        protected override void OnParentSet()
        {
            base.OnParentSet();
            Init();
        }


        public override async void Init()
        {
            if (IsInited)
                return;
            // Set before the await, so calls made while loading, such as a repeated OnParentSet,
            // return early.
            IsInited = true;

            await LoadXaml();

            if (Content != null)
                Content.BindingContext = new IModel()
            {
                Data = Data
            };

            if (!IsDetail)
            {
                TitleView.SetRightToolButton("calendar",
                    () =>
                    {
                        var data = new Dictionary<string, string>();
                        var calendar = this.FindView("Calendar");
                        // The key is added only if a Calendar view reports a DateTime; otherwise
                        // the detail page gets an empty dictionary.
                        if (calendar?.GetProperty("CurrentDate") is DateTime date)
                            data["calendarDate"] = date.ToUtcString();

                        Navigation.PushAsync(new Attendance()
                        {
                            IsDetail = true,
                            Data = data
                        });
                    });
            }
        }
    }
}
