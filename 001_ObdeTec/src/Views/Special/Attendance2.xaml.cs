/*
 * Loads the page body from the "Special_Attendance" settings view "Main7", falls back to the
 * compiled XAML layout when that is absent, then sets the title.
 */
namespace ObdeTec.Views.Special
{
	[global::Xamarin.Forms.Xaml.XamlCompilation(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
	public partial class Attendance2 : IContentPage
	{
		public Attendance2()
		{
			Init2();
		}
		private async void Init2()
		{
			var xamlView = await XamlSettings.CreateAsync("Special_Attendance");
			// A null settings object or a missing view both leave content null, so
			// InitializeComponent runs.
			var content = xamlView?.XamlView("Main7");
			if (content != null)
			{
				Content = content;
			}
			else
			{
				InitializeComponent();
			}
			Title = "考勤資訊";
		}
	}
}
