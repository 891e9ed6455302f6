/*
 * Stores byte files in a per-app cache folder and keeps a table of parameters per view. Save,
 * Delete and GetPath share one path rule: GetPath cuts the name at its first colon through
 * FormatName, creates the folder if needed and joins the two, so a given name always maps to the
 * same file. The view table is static and is pruned on each SetViewParam call. Failures are logged
 * through Common.WriteError instead of being thrown.
 */
using WelretraCommon;
using WelretraCommon.Essentials;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using FileInfo = System.IO.FileInfo;

namespace ObdeTec
{
    public class Cache : WelretraCommon.Essentials.Cache
    {
        /// <summary>
        /// Keyed by view reference; an entry stays alive after its view is gone until a later
        /// SetViewParam prunes it.
        /// </summary>
        static Dictionary<View, object> ViewParams = new Dictionary<View, object>();

        /// <summary>
        /// 保存用户缓存文件
        /// </summary>
        /// <param name="fileName">文件名</param>
        /// <param name="bytes">数据流</param>
        /// <param name="dir">文件夹</param>
        /// <returns></returns>
        public static string Save(string fileName, byte[] bytes, string dir = "cache")
        {
            try
            {
                if (bytes.IsNull())
                {
                    return null;
                }

                string filePath = GetPath(fileName, dir);
                FileInfo fileInfo = new FileInfo(filePath);
                // An existing file of the same length counts as already cached and is returned
                // without rewriting; a file of a different length is deleted and rewritten.
                if (fileInfo.Exists)
                {
                    if (fileInfo.Length == bytes.Length)
                    {
                        return filePath;
                    }
                    else
                    {
                        fileInfo.Delete();
                    }
                }

                File.WriteAllBytes(filePath, bytes);
                return filePath;
            }
            catch (Exception e)
            {
                // Any IO failure is logged and yields null, including a null path from GetPath,
                // which makes the FileInfo constructor throw.
                Common.WriteError(e);
                return null;
            }
        }

        /// <summary>
        /// 清理缓存
        /// </summary>
        /// <param name="fileName"></param>
        public static void Delete(string fileName)
        {
            try
            {
                fileName = FormatName(fileName);
                string filePath = GetPath(fileName);
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
        }

        public static string GetPath(string fileName, string dir = "cache")
        {
            try
            {
                fileName = FormatName(fileName);
                string cacheDir = FileManage.FilePath(dir);
                if (!Directory.Exists(cacheDir))
                {
                    Directory.CreateDirectory(cacheDir);
                }

                return Path.Combine(cacheDir, fileName);
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            // Reached only after an exception was logged, so callers must handle a null path.
            return null;
        }

        /// <summary>
        /// 格式化有“:”的文件名
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        static string FormatName(string name)
        {
            string fileName = name;
            try
            {
                // Keeps only the text before the first colon, so "photo.jpg:2" becomes
                // "photo.jpg"; a name with no colon passes through unchanged, and a null name
                // throws inside the try and comes back as null.
                int index = fileName.IndexOf(":");
                if (fileName.IndexOf(":") != -1)
                {
                    fileName = fileName.Substring(0, index);
                }
            }
            catch (Exception e)
            {
                Common.WriteError(e);
            }
            return fileName;
        }

        /// <summary>
        /// 设置页面参数    
        /// </summary>
        /// <param name="v"></param>
        /// <param name="par"></param>
        public static void SetViewParam(View v, object par)
        {
            // Removes entries whose view is no longer in a content page that has a parent, so
            // detached pages stop being held. The keys are copied to a list first because the
            // dictionary is changed inside the loop.
            foreach (var item in ViewParams.Keys.ToList())
            {
                if (AppExtend.ParentContentPage(item)?.Parent == null)
                {
                    ViewParams.Remove(item);
                }
            }

            ViewParams[v] = par;
        }

        /// <summary>
        /// 获取页面参数
        /// </summary>
        /// <param name="v"></param>
        /// <returns></returns>
        public static object GetViewParam(View v)
        {
            return ViewParams.Get2(v);
        }
    }
}
