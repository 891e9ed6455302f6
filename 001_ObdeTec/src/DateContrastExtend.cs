/*
 * Enforces a date order between a date control and other date views on the same page, and reads
 * that rule from field settings. SetContrast parses the rule from a field's Validate text, given
 * either as JSON with field, mode and msg keys or as a pipe-separated triple, and stores it on the
 * control. Contrast checks a date against each named view in turn and returns a corrected date for
 * the first view that breaks the rule. It also shows a toast built from the failure message. A
 * null result means no adjustment is needed.
 */
using ObdeTec.Controls;
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ObdeTec
{
    /// <summary>
    /// 日期比较
    /// </summary>
    public static class DateContrastExtend
    {
        #region 日期或时间比较

        /// <summary>
        /// 和日期比较
        /// </summary>
        /// <param name="org"></param>
        /// <param name="dt"></param>
        public static DateTime? Contrast(this IDateContrast org, DateTime? dt = null)
        {
            DateTime? rt = null;
            // Only views inside a content page can be compared; without a page or contrast names
            // the result is null.
            var pg = (org as View)?.ParentContentPage();
            if (pg == null || org.ContrastName.IsNull())
                return rt;
            // With no date passed in, the control's own date is checked.
            dt ??= org.Date;
            // ContrastName may list several view names separated by commas; they are checked in
            // order, names that do not resolve to an IDateValue are skipped, and the loop stops at
            // the first view that breaks the rule.
            var dns = org.ContrastName.Split(',');
            IDateValue dw = null;
            foreach (var n in dns)
            {
                if (pg.FindView(n) is IDateValue di)
                {
                    switch (org.ContrastMode)
                    {
                        case DateContrastMode.After://after to datetime
                            // The tests are negated, so a null date also counts as breaking the
                            // rule, because a lifted comparison with null is false.
                            if (!(dt > di.Date))
                            {
                                dw = di;
                                // For After, the suggested date is one step past the other view:
                                // one day for iDateField, otherwise one minute, so an other time
                                // of 10:00 gives 10:01.
                                rt = org is iDateField ? di.Date.AddDays(1) : di.Date.AddMinutes(1);
                            }
                            break;

                        case DateContrastMode.AfterOrEqual://after or equal to datetime
                            if (!(dt >= di.Date))
                            {
                                dw = di;
                                // Equality is allowed here, so the other view's date itself is the
                                // nearest valid value.
                                rt = di.Date;
                            }
                            break;

                        case DateContrastMode.Before:
                            if (!(dt < di.Date))
                            {
                                dw = di;
                                // Before mirrors After, stepping one day or one minute back.
                                rt = org is iDateField ? di.Date.AddDays(-1) : di.Date.AddMinutes(-1);
                            }
                            break;

                        case DateContrastMode.BeforeOrEqual:
                            if (!(dt <= di.Date))
                            {
                                dw = di;
                                rt = di.Date;
                            }
                            break;
                    }
                    if (dw != null)
                        break;
                }
            }

            //显示错误消息
            string em = org.ContrastFailMessage;
            // The toast appears only when some view broke the rule and a message is set.
            if (dw != null && !em.IsNull())
            {
                // For a placeholder message with IControls on both sides, field and name describe
                // the other view and field2 and name2 this control; each name uses the model title
                // when there is one, otherwise the field name.
                if (em.IsSign())
                    if (org is IControl ai)
                        if (dw is IControl af)
                        {
                            Dictionary<string, string> d = new Dictionary<string, string>
                            {
                                { "field",af.Field?.Field},
                                { "name",af.Field?.Model?.Title??af.Field?.Name},
                                { "field2",ai.Field?.Field},
                                { "name2",ai.Field?.Model?.Title??ai.Field?.Name}
                            };
                            em = em.Format(d);
                        }
                // The toast is shown whether or not placeholders were filled.
                MessageBox.Toast(em, ToastLength.Long);
            }
            return rt;
        }

        /// <summary>
        /// 设置日期比较
        /// </summary>
        /// <param name="org"></param>
        /// <param name="fs"></param>
        public static void SetContrast(this IDateContrast org, FieldSettings fs)
        {
            var vl = fs?.Validate;
            // A null control or empty Validate text leaves the control unchanged.
            if (org == null || vl.IsNull())
                return;
            // Name and message are always overwritten, while an unrecognized mode leaves
            // ContrastMode as it was.
            string contrastName, contrastMode, failMessage;
            // The JSON form uses the keys field, mode and msg, for example
            // {"field":"start","mode":"After","msg":"..."}.
            if (vl.IsJson())
            {
                var dic = vl.ToDictionary();
                contrastName = dic.Get("field");
                contrastMode = dic.Get("mode");
                failMessage = dic.Get("msg");
            }
            else
            {
                // The text form is name|mode|message, for example start|After|too early.
                var ds = vl.Split('|');
                contrastName = ds.Get(0);
                contrastMode = ds.Get(1);
                failMessage = ds.Get(2);
            }
            //名称
            org.ContrastName = contrastName;
            //消息
            org.ContrastFailMessage = failMessage;
            //模式
            if (Enum.TryParse(contrastMode, out DateContrastMode dm))
                org.ContrastMode = dm;
        }

        #endregion 日期或时间比较
    }
}
