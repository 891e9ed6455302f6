/*
 * Applies a value and optional data to an element through a list of ControlMap entries, choosing
 * the maps by state or by map name. The state-based methods run the chosen maps in list order,
 * collect each map's Result, and stop at the first failure after showing its ErrorMessage. Once
 * the list has a parent, maps of type MessagingSub also subscribe to messages on that parent and
 * push each message's value and data back through the map.
 */
using ObdeTec.Models;
using System.Threading.Tasks;
using WelretraCommon;
using Xamarin.Forms;
namespace ObdeTec.Controls
{
    /// <summary>
    /// 绑定,配置
    /// </summary>
    public class ControlMapList:MyList<ControlMap>
    {
        /// <summary>
        /// Uses the All state, so every map whose State is None, All, Before, Error or After runs.
        /// </summary>
        public void SetMapValue(Element element,string value=null,object data=null)
        {
            SetMapValue(ControlMapState.All, element, value, data);
        }
        public void SetMapValue(ControlMapState state, Element element, string value = null, object data = null)
        {
            SetMapValueAsync(state, element, value,data);
        }
        /// <summary>
        /// Runs every map whose MapName equals mapName, in list order. Unlike the state methods, it
        /// collects no results and keeps going after a failed map; an empty or null name does
        /// nothing.
        /// </summary>
        public async void SetMapValue(string mapName, string value = null, object data = null, Element element = null)
        {
            if (mapName.IsNull()) return;
            foreach (var map in this)
            {
                if (map.MapName==mapName)
                {
                    await map.SetMapValue(element, value, data);
                }
            }
        }
        public async Task<ControlMapResultList> SetMapValueAsync(ControlMapState state,Element element, string value = null, object data = null)
        {
            ControlMapResultList list = new ControlMapResultList();
            foreach (var map in this)
            {
                // A map runs when its State is None or equals the requested state; a requested All
                // also admits Before, Error and After. For example, a request for Before runs None
                // and Before maps and skips After maps.
                if (map.State!=ControlMapState.None&&map.State!=state)
                {
                    if(state==ControlMapState.All&&(map.State==ControlMapState.Before|| map.State == ControlMapState.Error|| map.State == ControlMapState.After))
                    {

                    }else continue;
                } 
                await map.SetMapValue(element,value,data);
                list.Add(map.Result);
                // The returned list ends with the failed map's result, and later maps are not run.
                if (!map.Result.Success)
                {
                    MessageBox.Show(map.Result.ErrorMessage);
                    return list;
                }
            }
            return list;
        }
        /// <summary>
        /// Only maps whose State equals the requested state run, so maps with State None are
        /// skipped here.
        /// </summary>
        public async Task<ControlMapResultList> SetMapValueStateAsync(ControlMapState state, Element element, string value = null, object data = null)
        {
            ControlMapResultList list = new ControlMapResultList();

            foreach (var map in this)
            {
                if (map.State==state)
                {
                    await map.SetMapValue(element, value, data);
                    list.Add(map.Result);
                    if (!map.Result.Success)
                    {
                        MessageBox.Show(map.Result.ErrorMessage);
                        return list;
                    }
                }
            }
            return list;
        }
        /// <summary>
        /// Gives every map the same Maper element and returns the list so calls can be chained.
        /// </summary>
        public ControlMapList SetMaper(Element el)
        {
            foreach (var item in this)
            {
                item.Maper = el;
            }
            return this;
        }
        protected override async void OnParentSet()
        {
            base.OnParentSet();
            if (Parent==null) return;
            // Subscriptions start one second after the parent is set, so messages sent within that
            // second do not reach these maps.
            await Task.Delay(1000);

            foreach (var m in this)
            { 
                if (m.Type == ControlMapType.MessagingSub)
                {
                    string name = m.MessageName.Format(m.DataDictionary);  
                    MyMessagingCenter.Subscribe(Parent, name, m2 =>
                    {
                        // A map with a PageID only reacts to messages carrying the same PageID; a
                        // null message has no PageID and is ignored by such a map.
                        if (!m.PageID.IsNull()&&m.PageID != m2?.PageID)
                        {
                            return;
                        }
                        string value = m.Value;
                        object data = m.Data;
                        // The message's own Value and Data win, then the sending map's, and the
                        // subscribing map's own Value and Data are used only when no message
                        // arrives.
                        if (m2!=null)
                        {
                            value = m2.Value;
                            if (value==null)
                            {
                                value = m2.Map?.Value;
                            }
                            data = m2.Data;
                            if (data == null)
                            {
                                data = m2.Map?.Data;
                            }
                        }
                        m.SetMapValue(Parent, value, data, m.MessageMapType);
                    });
                }
            }
        }
    }
}
