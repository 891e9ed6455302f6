/*
 * Base element types carrying a data row, a bound value and a row collection. Each has a bindable
 * property whose change callback copies the bound value onto the plain property of the same name.
 * An observable collection is also defined here, whose Add raises events before and after
 * inserting an item.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using System.Text.Json;

namespace ObdeTec
{
    /// <summary>
    /// 带有行数据的控件
    /// </summary>
    public class DataElementBase : Element, IData
    {
        /// <summary>
        /// 数据行
        /// </summary>
        public virtual Dictionary<string, string> Data { get; set; }

        /// <summary>
        /// Binding to DataProperty sets Data through the callback, but assigning Data directly does
        /// not update the bindable value.
        /// </summary>
        public static readonly BindableProperty DataProperty = Common.BindableProperty("Data", typeof(Dictionary<string, string>), typeof(DataElementBase), false, null);
    }

    /// <summary>
    /// 带有绑定值的控件
    /// </summary>
    public class DataElement : DataElementBase
    {
        /// <summary>
        /// 绑定值
        /// </summary>
        public virtual string Value { get; set; }

        public static readonly BindableProperty ValueProperty = Common.BindableProperty("Value", typeof(string), typeof(DatasElement), false, null);
    }

    /// <summary>
    /// 带有绑定值和数据集合的控件
    /// </summary>
    public class DatasElement : DataElement, IDatas
    {
        /// <summary>
        /// 数据集合
        /// </summary>
        public virtual List<Dictionary<string, string>> Datas { get; set; }

        public static readonly BindableProperty DatasProperty = Common.BindableProperty("Datas", typeof(List<Dictionary<string, string>>), typeof(DatasElement), false, null);
    }

    public class MyObservableCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
    {
        /// <summary>
        /// 添加数据前触发
        /// </summary>
        public event EventHandler<T> ChildAdding;

        /// <summary>
        /// 添加数据后触发
        /// </summary>
        public event EventHandler<T> ChildAdded;

        /// <summary>
        /// Hides the base Add, so ChildAdding and ChildAdded fire only when Add is called through a
        /// MyObservableCollection reference. It returns the item so the call can be used inline.
        /// </summary>
        public new T Add(T item)
        {
            ChildAdding?.Invoke(this, item);
            base.Add(item);
            ChildAdded?.Invoke(this, item);
            return item;
        }
    }

}
