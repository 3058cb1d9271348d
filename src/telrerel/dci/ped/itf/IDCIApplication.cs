/*
 * Declares an application that is itself a task and manages child tasks: it registers, looks up
 * and unregisters them, raises events for its own and its children's status, adds and removes
 * AutoResetEvents, offers waitForAllChildren, and logs by level. The delegate types for those
 * events are declared alongside.
 */
using System;
using System.Threading;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public interface IDCIApplication : IDCITask
    {
        bool IsAllConsoleMessageShown { set; }

        IDCITask getRegisteredTask(String sTaskName);
        void registerTask(IDCITask idcit);
        IDCITask unregisterTask(IDCITask idcit);

        event PAMAppEventHandler OnStatusCompleted;
        void notifyStatusCompleted(IDCITask idcitSender, DDSAppStatus ddsasSender);

        event DCIAppEventHandler OnChildrenAppStatusChanged;
        void notifyChildenStatusChanged(IDCITask idcitChild, DDSAppStatus ddsasChild);

        String ID { get; }

        bool IsActive { get; }

        void addDoneResetEvent(AutoResetEvent are);
        void removeDoneResetEvent(AutoResetEvent are);
        void waitForAllChildren();

        void log(int Level, String sMsg);
        void log(int Level, String sMsg, Object oExpception);
    }

    [Serializable]
    public delegate void DCIAppEventHandler(IDCITask idcitChild, DDSAppStatus ddsasChild);

    [Serializable]
    public delegate void PAMAppEventHandler(IDCITask idcitSender, DDSAppStatus ddsasSender);

    public delegate void onExit();
}
