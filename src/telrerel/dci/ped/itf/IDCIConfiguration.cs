/*
 * Declares an application's configuration: its name, rank, factory and log level, the module list,
 * drive and database connection maps, code properties and global parameters, with reset, save and
 * reload operations. reload takes an optional stream that defaults to null. HandleApplicationEvent
 * has the signature of a Spring.NET application event handler.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Spring.Context;

using vs.com.dalbero.evdalor.telrerel.dci.ped.util;
using vs.com.dalbero.evdalor.telrerel.dci.ped.dds;
using vs.com.dalbero.gdsbg.telrerel.dci.ped.itf;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public interface IDCIConfiguration
    {
        DCIDBConnInfo MAE_DBConfig { get; }
        Dictionary<String, String> CodeProperties { get; }

        void reset();
        void save();
        void reload(Stream stmIn = null);

        bool IsConsoleMessageShown { get; set; }

        void HandleApplicationEvent(Object sender, ApplicationEventArgs e);

        String ApplicationName { get; }
        int Rank { get; }
        String Factory { get; }
        DCILogLevel LogLevel { get; }

        List<DDSConfiguration.DCIModule> DCIModuleList { get; }
        Dictionary<String, DCIDriveInfo> DriveInfoMap { get; }
        DDSConfiguration.DCIDBConnInfoDictionary DBConnInfoMap { get; }

        int compareGlobalParam<T>(String sKeyName, T tComparedValue, int DefaultRet) where T : IComparable;
        Dictionary<String, Object> GlobalParamMap { get; }
    }
}
