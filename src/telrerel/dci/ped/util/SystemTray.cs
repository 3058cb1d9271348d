using System;
using System.Collections.Generic;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util
{
    /// <summary>The root module's tray icon: console toggle, exit callback, wiki link and custom menu links.</summary>
    public class SystemTray : MarshalByRefObject
    {
        private bool m_IsTrayIconShown;

        public SystemTray(bool IsConsoleShown, bool IsTrayIconShown, Func<bool> fnExit, string sWikiURL, System.Drawing.Icon icon)
        {
            m_IsTrayIconShown = IsTrayIconShown;
            if (IsTrayIconShown) throw new NotImplementedException("Tray icon and the module-tree window (Windows Forms under Mono)");
        }

        public string IconTip { set { } }

        public Dictionary<string, EventHandler> CustomLinks { set { } }

        public void dispose()
        {
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
