// Stand-in for Acr.UserDialogs: the loading indicator keeps its title and whether it shows.
namespace Acr.UserDialogs
{
    public interface IProgressDialog
    {
        string Title { get; set; }
        bool IsShowing { get; }
        void Show();
        void Hide();
    }

    public class UserDialogs
    {
        public static UserDialogs Instance { get; } = new UserDialogs();

        /// <summary>
        /// Starts hidden here; Acr.UserDialogs' Loading shows the dialog at once.
        /// </summary>
        public IProgressDialog Loading() => new ProgressDialog();

        class ProgressDialog : IProgressDialog
        {
            public string Title { get; set; }
            public bool IsShowing { get; private set; }
            public void Show() => IsShowing = true;
            public void Hide() => IsShowing = false;
        }
    }
}
