using System;
using System.Collections;

namespace vs.com.dalbero.sidc.sipd.sfc.sct.utility
{
    /// <summary>A resource table loaded per resource id, culture and section, with the bundle of the parent culture as Parent.</summary>
    public class ResourceBundle
    {
        public ResourceBundle(string sResourceID, string sCultureName, string sSectionID)
        {
            throw new NotImplementedException("Resource bundles (CP_DCIResourceBundle)");
        }

        public Hashtable htMap { get; private set; }
        public ResourceBundle Parent { get; private set; }
        public object this[string sKey] { get { return htMap[sKey]; } }

        public void importData()
        {
            throw new NotImplementedException("Resource bundles (CP_DCIResourceBundle)");
        }

        public static ResourceBundle operator +(ResourceBundle rbL, ResourceBundle rbR)
        {
            throw new NotImplementedException("Resource bundles (CP_DCIResourceBundle)");
        }
    }
}
