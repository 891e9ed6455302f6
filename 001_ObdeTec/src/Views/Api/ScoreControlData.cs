/*
 * Holds a form item's view, layout, data and current value, flagging once that value departs from
 * its original, while ScoreControlData pairs a value with a radio group or rating control.
 */
using ObdeTec.Controls;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec.Views.Api
{
    public class ScoreData
    {
        /// <summary>
        /// Baseline for change detection; assign it before Value, or any non-null Value compares
        /// unequal to null.
        /// </summary>
        public string OrgValue;
        string _Value;

        public View Item { get; set; }
        public Layout<View> Layout { get; set; }
        public Dictionary<string, string> Data { get; set; } /// PhotoData も記録する

        /// <summary>
        /// IsChanged is only ever set, never cleared: with OrgValue "3", setting "5" then "3"
        /// leaves it true.
        /// </summary>
        public string Value
        {
            get => _Value;
            set
            {
                _Value = value;
                // 値が変更されたらフラグを立てる
                if (Value != OrgValue) { IsChanged = true; }
            }
        }
        /// <summary>
        /// Returns null when Item is null.
        /// </summary>
        public Image Icon => Item?.FindByName<Image>("Icon");

        /// <summary>
        /// 値が変更されたか保持する
        /// </summary>
        public bool IsChanged { get; set; }

        /// <summary>
        /// 上層のコントロール
        /// </summary>
        public List<ScoreControlData> Items { get; set; } = new List<ScoreControlData>();
    }

    public class ScoreControlData
    {
        public string Value;

        /// <summary>
        /// ラジオボタンセット
        /// </summary>
        public CheckButtonGroup Radio;

        /// <summary>
        /// レーティング
        /// </summary>
        public Rating Rating;

    }
}
