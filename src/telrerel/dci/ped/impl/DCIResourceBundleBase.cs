using System;
using System.Collections;
using System.Globalization;
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl
{
    /// <summary>Base of the resource bundles: setLocale reloads, getObject asks handleGetObject and then the parent.</summary>
    public abstract class DCIResourceBundleBase : IDCIResourceBundle
    {
        protected CultureInfo m_ci;
        private IDCIResourceBundle m_idcirbParent;

        protected DCIResourceBundleBase(CultureInfo ci)
        {
            m_ci = ci;
        }

        public abstract object getInnerObject();
        public abstract IDCIResourceBundle append(IDCIResourceBundle idcirb);
        public abstract IEnumerable Keys { get; }
        protected abstract object handleGetObject(string key);
        protected abstract void handleLocaleChanged();

        public void setParent(IDCIResourceBundle idcirbParent)
        {
            m_idcirbParent = idcirbParent;
        }

        public void setLocale(CultureInfo ci)
        {
            m_ci = ci;
            handleLocaleChanged();
        }

        public CultureInfo getLocale()
        {
            return m_ci;
        }

        /// <summary>The value of this bundle, else of the parent set by setParent; null when neither has it.</summary>
        public object getObject(string key)
        {
            object o = handleGetObject(key);
            if (o == null && m_idcirbParent != null) o = m_idcirbParent.getObject(key);
            return o;
        }
    }
}
