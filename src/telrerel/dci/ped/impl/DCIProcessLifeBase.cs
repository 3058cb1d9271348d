/*
 * Leaves the heartbeat and termination callbacks of IDCIProcessLife to subclasses and only stores
 * the IsBeatingSilent flag, which starts false.
 */
using vs.com.dalbero.evdalor.telrerel.dci.ped.itf;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.impl {
    public abstract class DCIProcessLifeBase : IDCIProcessLife{
        #region 属性
        public bool IsBeatingSilent {
            get {return m_IsBeatingSilent;}
            set { m_IsBeatingSilent = value; }
        }

        private bool m_IsBeatingSilent = false;
        #endregion

        #region 接口实现
        public abstract void onHeartBeating();
        public abstract void onTerminated(bool IsRestarted);
        #endregion
    }
}
