/*
 * An icon button that opens workflow actions for the record on its parent page. On a tap it fills
 * Field.Format with the page data to get a proId and asks the server for the process instance of
 * that record. It then shows one of three action sheets: a submit sheet when there is no instance,
 * a pending sheet when the instance has a waiting task, and a history sheet otherwise. Each choice
 * opens a FlowPage with the matching FlowType and flow data.
 */
using ObdeTec.Views;
using WelretraCommon;
using WelretraCommon.Models;
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ObdeTec.Controls
{
    /// <summary>
    /// 流程按鈕
    /// </summary>
    public class FlowButton : IconButton
    {
        #region Init

        public FlowButton()
        {
            Clicked += (s, e) => FlowButton_Clicked();
        }
        public FlowButton(FieldSettings field)
            : base(field)
        {
            Field = field;
            Clicked += (s, e) => FlowButton_Clicked();
        }

        #endregion

        #region 事件

        /// <summary>
        /// The handler lambdas drop the returned task, so every error is caught and logged here.
        /// </summary>
        async Task FlowButton_Clicked()
        {
            try
            {
                var pro = AppExtend.ParentContentPageData(this);
                // Field.Format is used as a template filled with the page data, and proId is read
                // from the result; the page's own id is sent as proKey.
                var map = Field.Format.Format(pro).ToDictionary(); 
                // 設定流程資訊 proId, see PageSettingExtend.GetPageData()

                var r = JToken.Parse(await A.Request.GetAsync("workflow/flow/getProcessInstanceId", new
                {
                    proId = map.Get("proId"),
                    proKey = pro.Get("id")
                }));
                string instanceId = r["result"].ToString();
                // An empty result means nothing has been submitted yet. If "result" is missing,
                // ToString is called on null and throws, and the catch logs the error.
                if (instanceId == string.Empty)
                {
                    //未申請
                    ShowSubmit();
                }
                else
                {
                    //待辦
                    var a = await A.Request.GetListAsync("workflow/flow/getWait", new { instanceId });
                    if (a?.Count > 0)
                    {
                        // Only the first waiting task is used.
                        ShowWait(a[0]);
                    }
                    else
                    {
                        ShowHistory(instanceId);
                    }
                }
            }
            catch (Exception ex)
            {
                WelretraCommon.Essentials.Common.WriteError(ex);
            }
        }
        #endregion
        /// <summary>
        /// The sheet has one option, so any non-negative index opens the submit page; a negative
        /// index means the sheet was dismissed. The full page data is also serialized into flowData
        /// under "data".
        /// </summary>
        public void ShowSubmit()
        {
            // 未申請
            MessageBox.ActionSheet("請選擇", (index, text) =>
            {
                if (index < 0)
                {
                    return;
                }
                /*表單資訊*/
                var proData = this.ParentContentPageData();
                var flowData = Field.Format.Format(proData).ToDictionary();
                flowData["data"] = WelretraCommon.Extend.Serialize(proData);

                var p1 = new FlowPage
                {
                    Title = text,
                    ProData = proData,
                    Data = flowData,
                    IsEdit = true,
                    FlowType = FlowType.Submit
                };
                Navigation.PushAsync(p1);
            }, "申請");
        }

        public void ShowWait(Dictionary<string, string> flowData)
        {
            // 待處理
            MessageBox.ActionSheet("請選擇", (index, text) =>
            {
                if (index < 0)
                {
                    return;
                }
                // The option index is turned into a FlowType by declaration order, so the sheet
                // labels must stay in the same order as the FlowType members.
                var flowType = (FlowType)Enum.Parse(typeof(FlowType), Enum.GetNames(typeof(FlowType))[index]);
                var p1 = new FlowPage
                {
                    Title = text,
                    Data = flowData,
                    IsEdit = true,
                    FlowType = flowType
                };
                Navigation.PushAsync(p1);
            },
                "通過", "駁回", "加簽", "會簽", "作廢", "撤回", "簽核記錄", "過程圖");
        }

        public void ShowHistory(string instanceId)
        {
            MessageBox.ActionSheet("請選擇", (index, text) =>
            {
                if (index < 0)
                {
                    return;
                }
                // This sheet offers the last three labels of ShowWait, so the index is shifted by
                // 5. For example, choosing the first label, index 0, becomes 5, which is the same
                // FlowType that ShowWait picks for that label.
                index += 5;
                /*表單資訊*/
                var proData = AppExtend.ParentContentPageData(this);
                var flowData = Field.Format.Format(proData).ToDictionary();
                // Unlike the submit path, the history pages also receive proKey and instanceId.
                flowData["proKey"] = proData.Get("id");
                flowData["instanceId"] = instanceId;
                var flowType = (FlowType)Enum.Parse(typeof(FlowType), Enum.GetNames(typeof(FlowType))[index]);
                var p1 = new FlowPage
                {
                    Title = text,
                    Data = flowData,
                    IsEdit = true,
                    FlowType = flowType
                };
                Navigation.PushAsync(p1);
            },
                "撤回", "簽核記錄", "過程圖");
        }
    }
}
