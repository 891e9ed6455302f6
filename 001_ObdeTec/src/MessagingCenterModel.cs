/*
 * Carries the payload passed through MyMessagingCenter: record data, method and property names, a
 * control map, a Result slot that subscribers can fill, and an OnSuccess callback run after each
 * subscriber's callback.
 */
using System;
using System.Collections.Generic;

namespace ObdeTec
{
    /// <summary>
    /// 前后台消息传递类
    /// </summary>
    public class MessagingCenterModel
    {
        private Dictionary<string, string> _Data;
        private List<Dictionary<string, string>> _Datas;
        public WelretraCommon.ApiDatas ApiDatas; //WelretraCommon 所有数据集合
        public string MethodName;//方法名称
        public string PropertyName;//属性名称
        public string Value;
        public string PageID;//页面ID
        public Action<MessagingCenterModel> OnSuccess;
        public object Result;
        public Controls.ControlMap Map;//控件Map
        /// <summary>
        /// Returns the explicitly set dictionary, or else ApiDatas.Data. It is null when both are
        /// unset.
        /// </summary>
        public Dictionary<string, string> Data { set { _Data = value; } get { return _Data == null ? ApiDatas?.Data : _Data; } }//数据1笔
        /// <summary>
        /// Same fallback as Data, using ApiDatas.Datas.
        /// </summary>
        public List<Dictionary<string, string>> Datas { set { _Datas = value; } get { return _Datas == null ? ApiDatas?.Datas : _Datas; } }//多笔数据
        /// <summary>
        /// Lets a plain dictionary be passed wherever a model is expected, for example to
        /// MyMessagingCenter.Send.
        /// </summary>
        public static implicit operator MessagingCenterModel(Dictionary<string, string> data)//消息内容
        {
            return new MessagingCenterModel { Data = data };
        }
        public static implicit operator MessagingCenterModel(List<Dictionary<string, string>> datas)//消息内容
        {
            return new MessagingCenterModel { Datas = datas };
        }
    }
}
