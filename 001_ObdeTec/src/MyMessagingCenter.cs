/*
 * Wraps the Xamarin.Forms MessagingCenter with a registry of MessagingParameter records, always
 * using MessagingCenterModel as the sender type. Subscribe records a parameter and registers a
 * handler. That handler first drops subscriptions whose page has gone, removes one-shot ones, then
 * runs the callback and the model's OnSuccess either inline or on the main thread. Send publishes
 * a model, creating an empty one when null. EventType sends are published again under a
 * page-scoped name. The default callback drives a subscriber through InvokeMethod, SetProperty or
 * ControlMap.
 */
using WelretraCommon;
using ObdeTec.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using WelretraCommon.Essentials;
namespace ObdeTec
{
    /// <summary>
    /// 消息订阅中心
    /// </summary>
    public class MyMessagingCenter
    {
        /// <summary>
        /// Registry of active subscriptions. Subscribe adds entries and MessagingParameter.Remove
        /// takes them out.
        /// </summary>
        public readonly static List<MessagingParameter> Parameters = new List<MessagingParameter>();
        public static void Subscribe(MessagingParameter par)
        {
            if (par == null || par.Subscriber == null || par.Message == null) { return; }
            foreach (MessagingParameter p in Parameters)
            {
                // A subscription with the same subscriber, message and callback is ignored.
                if (p != null && p.Subscriber == par.Subscriber && p.Message == par.Message && p.Callback == par.Callback)
                {
                    return;
                }
            }
            Parameters.Add(par);
            // Xamarin.Forms keeps every handler registered for a subscriber and message, so two
            // different callbacks on the same pair both fire.
            MessagingCenter.Subscribe<MessagingCenterModel>(par.Subscriber, par.Message, (MessagingCenterModel to) =>
            {
                // A message arriving after the subscriber's page closed unregisters the
                // subscription and skips the callback.
                if (par.ClearUp()) { return; }
                // A one-shot subscription is removed before its callback runs, so the callback may
                // subscribe again.
                if (par.IsSingle) { par.Remove(); }
                if (par.IsSync)
                {
                    par.Callback?.Invoke(to);
                    // OnSuccess runs once for each subscriber that receives the message, so three
                    // subscribers mean three calls.
                    to?.OnSuccess?.Invoke(to);
                }
                else
                {
                    // Without IsSync the callback is queued to the main thread, so Send can return
                    // before it has run.
                    Common.MainInvoke(() =>
                    {
                        par.Callback?.Invoke(to);
                        to?.OnSuccess?.Invoke(to);
                    }, nameof(Subscribe));
                }
            });
        }
        /// <summary>
        /// 订阅监听消息
        /// </summary>
        /// <param name="subscriber">订阅者对象</param>
        /// <param name="message">消息名称</param>
        /// <param name="callback">回调,传入 to 为 MessagingCenterModel</param>
        public static void Subscribe(object subscriber, string message, Action<MessagingCenterModel> callback)
        {
            Subscribe(new MessagingParameter(subscriber, message, callback));
        }
        public static void Subscribe(object subscriber, EventType et, Action<MessagingCenterModel> callback)
        {
            Subscribe(new MessagingParameter(subscriber, et.ToString(), callback));
        }
        /// <summary>
        /// 订阅监听消息,使用默认回调,需在 subscriber 内实现支持的方法或属性
        /// </summary>
        /// <param name="subscriber">订阅者对象</param>
        /// <param name="message">消息名称</param>
        public static void Subscribe(object subscriber, string message)
        {
            // Default callback. A map without a control name calls a method and/or sets a property
            // on the subscriber. A map with a control name is applied only when the subscriber is
            // an Element.
            Subscribe(subscriber, message, (m) =>
            {
                if (m.Map != null)
                {
                    if (m.Map.ControlName.IsNull())
                    {
                        if (!m.Map.MethodName.IsNull())
                        {
                            // Map.Parameters is passed when set; otherwise Map.Data is passed.
                            subscriber.InvokeMethod(m.Map.MethodName, m.Map.Parameters ?? m.Map.Data);
                        }
                        if (!m.Map.PropertyName.IsNull())
                        {
                            subscriber.SetProperty(m.Map.PropertyName, m.Map.PropertyValue);
                        }
                    }
                    else if (subscriber is Element element)
                    {
                        // The map is cloned before its Type is changed to MessageMapType, so the
                        // sender's map is not altered.
                        ControlMap map = m.Map.Clone();
                        map.Type = m.Map.MessageMapType;
                        map.SetMapValue(element, m.Map.MapValue);
                    }
                }
                else
                {
                    // With no map, the subscriber object itself is put into Result so the sender
                    // can reach it.
                    m.Result = subscriber;
                }
            });
        }
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="message">消息</param>
        /// <param name="model">消息Model</param>
        public static void Send(string message, MessagingCenterModel model = null)
        {
            // A null model is replaced, so handlers never receive null.
            model ??= new MessagingCenterModel();
            MessagingCenter.Send(model, message);
        }
        /// <summary>
        /// 发送消息
        /// </summary>
        /// <param name="et">内建消息 , 如果有设置 MessagingCenterModel.PageID 则关联PageID</param>
        /// <param name="model">消息Model</param>
        public static void Send(EventType et, MessagingCenterModel model = null)
        {
            model ??= new MessagingCenterModel();
            MessagingCenter.Send(model, et.ToString());
            // With PageID "12" and an EventType named N, the model is sent as N and then as "12N",
            // reaching both global and page-scoped subscribers.
            if (model.PageID != null) { MessagingCenter.Send(model, model.PageID + et.ToString()); }
        }
        /// <summary>
        /// 移除消息
        /// </summary>
        /// <param name="subscriber">订阅者对象</param>
        /// <param name="message">消息名称</param>
        public static void Remove(object subscriber, string message)
        {
            MessagingCenter.Unsubscribe<MessagingCenterModel>(subscriber, message);
            // Parameters is copied with ToArray because each p.Remove deletes from it during the
            // loop.
            foreach (MessagingParameter p in Parameters.ToArray())
            {
                if (p.Message == message && p.Subscriber == subscriber)
                {
                    p.Remove();
                }
            }
        }
        /// <summary>
        /// Checks every registered subscription on a background task and removes those whose page
        /// has been detached. The method returns at once.
        /// </summary>
        public static void ClearUp()
        {
            Task.Run(() =>
            {
                Parameters.Each((p) =>
                {
                    p.ClearUp();
                });
            });
        }

        /// <summary>
        /// 发送消息,消息名称为:pageid + Page
        /// </summary>
        public static void SendControlMap(string pageid, MessagingCenterModel model)
        {
            SendControlMap(pageid, null, model);
        }
        /// <summary>
        /// 发送消息,field 为空时消息名称为:pageid + Page,否则为:pageid-field
        /// </summary>
        public static void SendControlMap(string pageid, string field, MessagingCenterModel model)
        {
            // An empty page ID sends nothing. With pageid "Home" the name is "HomePage" when no
            // field is given, or "Home-Name" for field "Name".
            if (pageid.IsNull()) { return; }
            Send(field.IsNull() ? ($"{pageid}Page") : ($"{pageid}-{field}"), model);
        }
    }
}
