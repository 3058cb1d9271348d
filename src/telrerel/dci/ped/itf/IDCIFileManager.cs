/*
 * Declares a file manager that stores objects with put, optionally into a named box and with extra
 * file-name parameters, reads them back with get by path and type, and raises OnProcessing and
 * OnIdleRelease through Boolean-returning delegates.
 */
using System;
using System.Collections.Generic;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public delegate Boolean DCIFileManagerEventHandler(Object Sender, Dictionary<String, Object> dicArg);
    public delegate Boolean DCIFileManagerReleaseEventHandler();
    
    public interface IDCIFileManager
    {
        event DCIFileManagerEventHandler OnProcessing;
        event DCIFileManagerReleaseEventHandler OnIdleRelease;

        Int32 FolderScanDelay { set; }
        String FilenameFormat { set; }

        Boolean put(Object oValue, params Object[] oaFNParam);
        Boolean put(String sBoxName, Object oValue, params Object[] oaFNParam);

        Object get(String sFilepath, Type typObj);
        
    }
}
