/*
 * Holds plain view models for a form-style page: a toolbar with save and delete buttons, each with
 * a label, a visibility flag and a command, plus a list of field items. Each field item can carry
 * its own "new" button.
 */
using Xamarin.Forms;

namespace ObdeTec.Models
{
    public class NormalPageModel : IModel
    {
        #region Property
        public bool IsToolBarVisible { get; set; }

        public bool IsSaveVisible { get; set; }
        public string SaveText { get; set; } = "存檔";
        public Command SaveCommand { get; set; }

        public bool IsDeleteVisible { get; set; }
        public string DeleteText { get; set; } = "刪除";
        public Command DeleteCommand { get; set; }

        /// <summary>
        /// An observable collection, so a bound list updates on add and remove; the auto-properties
        /// above raise no change notice from their setters.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<NormalPageItemModel> Items { get; set; } = new System.Collections.ObjectModel.ObservableCollection<NormalPageItemModel>();

        #endregion

        public PageSettings PageSetting;

    }

    public class NormalPageItemModel : FieldModel
    {

        public bool IsBodyNewVisible { get; set; }
        public string BodyNewText { get; set; }

        /// <summary>
        /// Command bound to the field's "new" button; it is null unless assigned.
        /// </summary>
        public Command BodyNewCommand { get; set; }

    }

}
