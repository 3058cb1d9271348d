/*
 * Declares process liveness hooks: a heartbeat, termination with a restart flag, and a silence
 * switch.
 */
using System;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.itf
{
    public interface IDCIProcessLife
    {
        Boolean IsBeatingSilent { set; }

        void onHeartBeating();

        void onTerminated(Boolean IsRestarted);
    }
}
