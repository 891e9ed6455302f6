/*
 * Holds a navigation target (ProID, PageID, XamlName, NodeName, Field) on top of the data element
 * it extends. The target can be overridden from a dictionary or a NavigationParameter, and the
 * overrides can be undone. Both SetSetting overloads snapshot the state before changing it, but
 * only the first time, so Restore returns to the state before the first override.
 */
using System.Collections.Generic;
using System.Text.Json;

using WelretraCommon;
namespace ObdeTec.Controls.NavigationExtend
{
    public class NavigationBase : DatasElement
    {
        private string OrgProID;
        private string OrgPageID;
        private string OrgXamlName;
        private string OrgNodeName;
        private string OrgField;
        /// <summary>
        /// Set by the first Backup and never cleared here, so later overrides keep the first
        /// snapshot.
        /// </summary>
        private bool Backuped;
        private Dictionary<string, string> OrgData;

        public string ProID { get; set; }
        public string PageID { get; set; }
        public string XamlName { get; set; }
        public string NodeName { get; set; }
        public string Field { get; set; }

        /// <summary>
        /// Only keys present in data override; absent ones leave the current value. Returns true
        /// when ProID, PageID, XamlName or NodeName was given; Field alone returns false, yet Field
        /// is still applied.
        /// </summary>
        public bool SetSetting(Dictionary<string, string> data)
        {
            Backup();

            bool havePage = false;
            string pID = data.Get("ProID");
            if (pID != null)
            {
                ProID = pID;
                havePage = true;
            }

            // Value is copied only when ProID was supplied, since at this point havePage can only
            // be true from ProID.
            if (havePage)
            {
                string pValue = data.Get("Value");
                if (pValue != null)
                {
                    Value = pValue;
                }
            }

            string pPageID = data.Get("PageID");
            if (pPageID != null)
            {
                PageID = pPageID;
                havePage = true;
            }

            string pXamlName = data.Get("XamlName");
            if (pXamlName != null)
            {
                XamlName = pXamlName;
                havePage = true;
            }


            string pNodeName = data.Get("NodeName");
            if (pNodeName != null)
            {
                NodeName = pNodeName;
                havePage = true;
            }

            string pField = data.Get("Field");
            if (pField != null)
            {
                Field = pField;
            }

            return havePage;
        }

        /// <summary>
        /// Copies all five fields unconditionally, so null entries in p clear the current target.
        /// </summary>
        public void SetSetting(NavigationParameter p)
        {
            Backup();
            ProID = p.ProID;
            PageID = p.PageID;
            XamlName = p.XamlName;
            NodeName = p.NodeName;
            Field = p.Field;
        }

        private void Backup()
        {
            if (!Backuped)
            {
                OrgProID = ProID;
                OrgPageID = PageID;
                OrgXamlName = XamlName;
                OrgNodeName = NodeName;
                OrgField = Field;
                OrgData = Data;
                Backuped = true;
            }
        }

        /// <summary>
        /// Does nothing before the first override.
        /// </summary>
        public void Restore()
        {
            if (Backuped)
            {
                ProID = OrgProID;
                PageID = OrgPageID;
                XamlName = OrgXamlName;
                NodeName = OrgNodeName;
                Field = OrgField;
                Data = OrgData;
            }
        }


    }
}
