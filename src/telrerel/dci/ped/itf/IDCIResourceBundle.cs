/*
 * Declares a locale-aware resource bundle that looks up objects by key, can have a parent, can
 * append another bundle, and exposes its wrapped object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public interface IDCIResourceBundle
    {
        IDCIResourceBundle append(IDCIResourceBundle idcirbR);
        Object getInnerObject();

        void setParent(IDCIResourceBundle irbParent);
        void setLocale(CultureInfo ci);

        System.Collections.IEnumerable Keys { get; }
        CultureInfo getLocale();
        Object getObject(String key);
    }
}
