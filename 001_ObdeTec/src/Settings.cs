/*
 * Keeps app settings as child elements of a single root in settings.xml, held in memory by the
 * static Doc. Init loads or creates the document and also reads the IsDebug flag. The Xml helpers
 * then read and edit elements by name, and SaveXml writes the whole file back.
 */
using ObdeTec;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using WelretraCommon;
using WelretraCommon.Essentials;
using Xamarin.Forms;
using static WelretraCommon.Extend;

namespace ObdeTec
{
    /// <summary>
    /// 保存数据的方式：
    /// Properties可保存比较常用的单个数据
    /// XML用于保存比较常用的管理类数据，比如设置信息，记住我信息
    /// SQLite用于保存大量非常用数据，比如缓存记录，日志记录
    /// </summary>
    public class Settings
    {
        static string _XmlPath;
        public static XDocument Doc;
        public static bool IsInited;
        public static async void Init()
        {
            try
            {
                // Returns only when both IsInited and Doc are set, so a later call loads again if
                // Doc was never assigned.
                if (IsInited && Doc != null)
                {
                    return;
                }

                IsInited = true;

                // SaveXml can write only after _XmlPath has been set here.
                _XmlPath = FileManage.FilePath(null, "settings.xml");

                try
                {
                    if (System.IO.File.Exists(_XmlPath))
                    {
                        Doc = XDocument.Load(_XmlPath);
                    }
                    else
                    {
                        Doc = new XDocument(new XElement("root"));
                    }
                }
                catch
                {
                    // An unreadable file is deleted and replaced with an empty root, and its
                    // settings are lost.
                    System.IO.File.Delete(_XmlPath);
                    Doc = new XDocument(new XElement("root"));
                }

                // Everything above runs synchronously before this first await, so Doc is ready
                // when Init returns to a caller such as GetXml; only the IsDebug read finishes
                // later.
                bool.TryParse(await WelretraCommon.Essentials.Cache.GetPropertieAsync("IsDebug"), out Common.IsDebug);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }

        /// <summary>
        /// 保存Xml键值
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        public static void SetXml(string key, string value = null, bool save = true)
        {
            try
            {
                // Unlike GetXml, this method does not call Init, so writes made before
                // initialization are dropped.
                if (Doc == null)
                {
                    return;
                }

                // Keys must be valid XML element names; an invalid key throws and is logged. A
                // missing key is added, with no text when value is null, and an existing key set
                // to null becomes empty.
                XElement x = Doc.Root.Element(key);
                if (x == null)
                {
                    if (value != null)
                    {
                        Doc.Root.Add(new XElement(key) { Value = value });
                    }
                    else
                    {
                        Doc.Root.Add(new XElement(key));
                    }
                }
                else
                {
                    x.Value = value ?? string.Empty;
                }

                // Pass save as false to batch several writes, then call SaveXml once.
                if (save)
                {
                    SaveXml();
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }


        /// <summary>
        /// 查询Xml键值
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="defValue">默认值</param>
        /// <returns></returns>
        public static string GetXml(string key, string defValue = null)
        {
            if (Doc == null)
            {
                Init();
            }
            XElement x = Doc?.Root.Element(key);

            // A missing element yields defValue, while an empty element yields an empty string.
            return x?.Value ?? defValue;
        }

        /// <summary>
        /// 清除Xml中的键值
        /// </summary>
        /// <param name="key"></param>
        public static void RemoveXml(string key, bool save = true)
        {
            Doc?.Root.Element(key)?.Remove();
            if (save)
            {
                SaveXml();
            }
        }

        public static void SaveXml()
        {
            Doc?.Save(_XmlPath);
        }

        /// <summary>
        /// 删除Xml节点
        /// </summary>
        /// <param name="key"></param>
        public static void DeleteXml(string key)
        {
            // Same as RemoveXml, except that it always saves.
            Doc?.Root.Element(key)?.Remove();
            SaveXml();
        }
    }
}
