/*
 * Keeps a process-wide list of callbacks keyed by event type. RunEvent invokes every registered
 * action whose type matches, then drops the ones flagged to run once, while the rest stay
 * registered for later calls.
 */
using WelretraCommon;
using System;
using System.Collections.Generic;

namespace ObdeTec
{
    public class CommonEvent
    {
        static List<CommonEvent> Events = new List<CommonEvent>();
        public CommonEventType EventType;
        public Action Action;
        /// <summary>
        /// Defaults to true, so an event added without setting this flag runs only once.
        /// </summary>
        public bool IsOnlyOnce = true;
        public static void AddEvent(CommonEvent ce)
        {
            Events.Add(ce);
        }
        public static void AddEvent(CommonEventType type, Action act, bool isOnlyOnce = true)
        {
            Events.Add(new CommonEvent() { EventType = type, Action = act, IsOnlyOnce = isOnlyOnce });
        }
        public static void RunEvent(CommonEventType type)
        {
            Events.Each(e =>
            {
                if (e.EventType != type) return;
                e.Action?.Invoke();
                if (e.IsOnlyOnce) Events.Remove(e);
            });
        }
    }
}
