/*
 * Declares a status holder that takes status strings and raises OnUpdated, whose handler receives
 * the manager and returns a Boolean.
 */
using System;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public delegate Boolean DCIStatusMonitorEventHandler(IDCIStatusManager idcism);

    public interface IDCIStatusManager
    {
        event DCIStatusMonitorEventHandler OnUpdated;

        void setStatus(String sStatus);

        bool IsActive { get; }
    }
}
