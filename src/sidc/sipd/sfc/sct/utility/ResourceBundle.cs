using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;

namespace vs.com.dalbero.sidc.sipd.sfc.sct.utility
{
    /// <summary>A resource table loaded per resource id, culture and section, with the bundle of the parent culture as Parent.</summary>
    /// <remarks>The items come from conf/resources/&lt;resource id&gt;[.&lt;culture&gt;].xml:
    /// &lt;resources&gt;&lt;section id=".."&gt;&lt;item key=".." value=".."/&gt;. A culture's file may be missing
    /// (its level is then empty); the neutral file may not.</remarks>
    public class ResourceBundle
    {
        private string m_sResourceID;
        private string m_sCultureName;
        private string m_sSectionID;

        public ResourceBundle(string sResourceID, string sCultureName, string sSectionID)
        {
            m_sResourceID = sResourceID;
            m_sCultureName = sCultureName;
            m_sSectionID = sSectionID;
        }

        public Hashtable htMap { get; private set; }
        public ResourceBundle Parent { get; private set; }
        /// <summary>The value of this level, else of the parent levels; null when none has it.</summary>
        public object this[string sKey] { get { return htMap.ContainsKey(sKey) ? htMap[sKey] : Parent?[sKey]; } }

        /// <summary>Loads this culture's items and the bundles of its parent cultures down to the neutral one.</summary>
        public void importData()
        {
            string sPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "conf", "resources",
                m_sResourceID + (m_sCultureName == "" ? "" : "." + m_sCultureName) + ".xml");
            htMap = new Hashtable();
            if (m_sCultureName == "" || File.Exists(sPath))
            {
                XmlDocument xd = new XmlDocument();
                xd.Load(sPath);
                foreach (XmlElement xeSection in xd.DocumentElement.SelectNodes("section"))
                    if (xeSection.GetAttribute("id") == m_sSectionID)
                        foreach (XmlElement xeItem in xeSection.SelectNodes("item"))
                            htMap[xeItem.GetAttribute("key")] = xeItem.GetAttribute("value");
            }
            if (m_sCultureName != "")
            {
                Parent = new ResourceBundle(m_sResourceID, CultureInfo.GetCultureInfo(m_sCultureName).Parent.Name, m_sSectionID);
                Parent.importData();
            }
        }

        /// <summary>Appends rbR after rbL: the result asks each level of rbL, then each level of rbR. Neither operand changes.</summary>
        public static ResourceBundle operator +(ResourceBundle rbL, ResourceBundle rbR)
        {
            if (rbL == null) return rbR;
            ResourceBundle rb = (ResourceBundle)rbL.MemberwiseClone();
            rb.Parent = rbL.Parent + rbR;
            return rb;
        }
    }
}
