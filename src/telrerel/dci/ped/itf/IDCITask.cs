/*
 * Declares the lifecycle contract for a task: init, start, execute, suspend, resume and stop, a
 * status changed by event name, links to the loading task and the parent application, a
 * string-keyed indexer and a process-life hook. The enums give the self status, the self result
 * and the application status values.
 */
using System;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public enum DDSAppSelfStatus : int { Init, Ctor, Wait, Run, Stop }
    public enum DDSAppSelfResult : int { None, Done, Fail }

    /// <summary>
    /// Values run from 0 for CONSTRUTED to 8 for FAILED.
    /// </summary>
    public enum DDSAppStatus : int { CONSTRUTED, INITED, STARTING, STARTING_ALL, DETACHED, MERGE, DONE, DONE_ALL, FAILED }

    [Serializable]
    public delegate void DCIAppSelfEventHandler(DDSAppSelfResult ddsasr, DDSAppSelfStatus ddsass);

    public interface IDCITask
    {
        String TaskRegID { set; get; }

        IDCITask LoaderTask { set; get; }
        IDCIApplication ParentApplication { set; get; }

        event DCIAppSelfEventHandler OnSelfAppStatusChanged;
        Boolean changeStatus(String sEvent);
        String CurrentStatus { get; }

        IDCIConfiguration ConfigInfo { get; }

        void waitFor();

        Boolean Down { set; }
        Boolean execute();
        Boolean init();
        Boolean start();
        void suspend();
        void resume();
        void stop();
        Boolean IsConsoleMessageShown { set; get; }
        
        Object this[String sKey] { set; get; }

        IDCIProcessLife DCIProcessLife { set; get; }
    }
}
