/*
 * Adapts a ResourceBundle, loaded for a resource ID, a section ID and the base class's culture, to
 * DCIResourceBundleBase. The constructor stores both IDs, and then handleLocaleChanged builds and
 * imports the bundle. Lookups use the bundle's indexer, append merges another wrapper's bundle in
 * with the + operator, and Keys walks the bundle and then each Parent in turn.
 */
using System.Collections;
using System.Collections.Generic;

using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;
using vs.com.dalbero.evdalor.telrerel.dci.ped.util;

using vs.com.dalbero.sidc.sipd.sfc.sct.utility;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl {
    public class CP_DCIResourceBundle : DCIResourceBundleBase {
        private string m_sResourceID;
        private string m_sSectionID;
        private ResourceBundle m_cprb;

        public override object getInnerObject() {
            return m_cprb;
        }

        public override IDCIResourceBundle append(IDCIResourceBundle idcirbR) {
            // The other wrapper must expose a ResourceBundle through getInnerObject, or this cast
            // throws.
            m_cprb += (ResourceBundle)idcirbR.getInnerObject();
            return this;
        }

        public CP_DCIResourceBundle(string sResourceID, string sSectionID):
            base(System.Globalization.CultureInfo.CurrentCulture) {
                m_sResourceID = sResourceID;
                m_sSectionID = sSectionID;
                // The base constructor runs before these two assignments, so the bundle can only
                // be built here, once both IDs are set.
                handleLocaleChanged();
        }

        /// <summary>
        /// 按继承关系,递归取key
        /// </summary>
        public override IEnumerable Keys {
            get {
                return new MyEnumerable(this.m_cprb);
            }
        }

        protected override object handleGetObject(string key) {
            return m_cprb[key];
        }

        protected override void handleLocaleChanged() {
            // With either ID null or empty, the bundle is left unchanged, so it stays null if the
            // constructor got such an ID.
            if(string.IsNullOrEmpty(m_sResourceID) || string.IsNullOrEmpty(m_sSectionID))
                return;

            m_cprb = new ResourceBundle(m_sResourceID, m_ci.Name, m_sSectionID);
            m_cprb.importData();
        }

        private class MyEnumerable : IEnumerable {
            private ResourceBundle m_cprb;
            public MyEnumerable(ResourceBundle cprb) {
                m_cprb = cprb;
            }
            public IEnumerator GetEnumerator() {
                return new MyEnumerator(this.m_cprb);
            }
        }

        private class MyEnumerator : IEnumerator {
            private IEnumerator iemCurrentKeys;

            private ResourceBundle m_cprbCurrent = null;
            private ResourceBundle m_cprbStart = null;

            public MyEnumerator(ResourceBundle cprb) {
                m_cprbStart = cprb;
                m_cprbCurrent = cprb;
                iemCurrentKeys = m_cprbCurrent.htMap.Keys.GetEnumerator();
            }
            public object Current {
                get { return iemCurrentKeys.Current; }
            }

            /// <summary>
            /// When a level runs out of keys, the loop climbs to Parent and skips empty maps. A key
            /// present at several levels comes out once per level: a child {a} with parent {a, b}
            /// yields a, a, b.
            /// </summary>
            public bool MoveNext() {
                while (true) {
                    if (iemCurrentKeys.MoveNext())
                        return true;
                    m_cprbCurrent = m_cprbCurrent.Parent;
                    if (m_cprbCurrent == null) {
                        break;
                    }
                    iemCurrentKeys = m_cprbCurrent.htMap.Keys.GetEnumerator();
                }
                return false;
            }

            public void Reset() {
                m_cprbCurrent = m_cprbStart;
                iemCurrentKeys = m_cprbCurrent.htMap.Keys.GetEnumerator();
            }
        }
    }
}
