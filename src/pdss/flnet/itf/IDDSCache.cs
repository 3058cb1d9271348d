/*
 * Declares a disposable string cache in which a relative key holds named fields, read with HashGet
 * and written with HashSet, plus clear and connection settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;

using System.Xml.Serialization;


namespace vs.com.dalbero.evdalor.pdss.flnet.itf
{
    public interface IDDSCache : IDisposable
    {
        void clear(string sRelativeKey = null);

        String HashGet(String sRelativeKey, String sFieldKey);
        Boolean HashSet(String sRelativeKey, String sFieldKey, String sFieldValue);


        String ServerAddress { set; get; }
        String CacheRoot { set; get; }
        Int32 KeepAlive { set; get; }
        bool AllowAdmin { set; get; }
    }
}
