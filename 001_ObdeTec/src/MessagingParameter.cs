/*
 * Describes one subscription: the subscriber, a message name, a callback and flags for one-shot
 * and same-thread delivery. MyMessagingCenter keeps these records in its Parameters list and also
 * registers each with the Xamarin.Forms MessagingCenter. Remove undoes both registrations, and
 * ClearUp calls Remove once the subscriber's page has been detached.
 */
using WelretraCommon.Essentials;
using System;
using Xamarin.Forms;

namespace ObdeTec
{
    /// <summary>
    /// 讯息订阅参数
    /// </summary>
    public class MessagingParameter
    {
        public object Subscriber;
        public string Message;
        public Action<MessagingCenterModel> Callback;
        public bool IsSingle;//订阅单次
        public bool IsSync;
        /// <summary>
        /// Write-only. It stores the enum name, matching the name that
        /// MyMessagingCenter.Send(EventType) publishes.
        /// </summary>
        public EventType EventType { set { Message = value.ToString(); } }
        public MessagingParameter() { }
        public MessagingParameter(object subscriber, string message, Action<MessagingCenterModel> callback) { Subscriber = subscriber; Message = message; Callback = callback; }
        /// <summary>
        /// 移除讯息
        /// </summary>
        public void Remove()
        {
            try
            {
                // This unsubscribes every MessagingCenterModel handler of this subscriber for this
                // message, not only this record's callback.
                MessagingCenter.Unsubscribe<MessagingCenterModel>(Subscriber, Message);
                MyMessagingCenter.Parameters.Remove(this);
            }
            catch (Exception ex)
            {
                ex.WriteError();
            }
        }
        /// <summary>
        /// 清空 Subscriber 所在页面已关闭时的残留订阅,返回是否已清空
        /// </summary>
        /// <returns></returns>
        public bool ClearUp()
        {
            bool IsRemove = false;
            switch (Subscriber)
            {
                case ContentPage page:
                    // A page with no Parent is treated as closed.
                    IsRemove = page.Parent == null;
                    break;
                case Element element:
                    // Other elements are judged by their containing ContentPage. When no such page
                    // is found, the null result also counts as closed. Subscribers that are not
                    // elements are never removed here.
                    IsRemove = AppExtend.ParentContentPage(element)?.Parent == null;
                    break;
            }
            if (IsRemove)
            {
                Remove();
            }
            return IsRemove;
        }
    }
}
