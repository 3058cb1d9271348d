using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util
{
    /// <summary>The root module's tray icon: console toggle, exit callback, wiki link and custom menu links.</summary>
    public class SystemTray : MarshalByRefObject
    {
        private bool m_IsTrayIconShown;
        private NotifyIcon m_ni;
        private SynchronizationContext m_scTray;     // runs calls on the tray thread
        private MenuItem m_miExit;

        [DllImport("kernel32.dll")] private static extern IntPtr GetConsoleWindow();
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public SystemTray(bool IsConsoleShown, bool IsTrayIconShown, Func<bool> fnExit, string sWikiURL, System.Drawing.Icon icon)
        {
            // only Windows has a console window to hide
            if (!IsConsoleShown && Environment.OSVersion.Platform == PlatformID.Win32NT) ShowWindow(GetConsoleWindow(), 0);

            m_IsTrayIconShown = IsTrayIconShown;
            if (!IsTrayIconShown) return;

            // the tray has its own message loop: the program's main thread is busy
            var mreReady = new ManualResetEvent(false);
            var thdTray = new Thread(() => {
                m_scTray = new WindowsFormsSynchronizationContext();
                // as Windows' "Continue": a failed menu action is reported, and the tray goes on (Mono would end its loop)
                Application.ThreadException += (o, e) => Console.WriteLine("SystemTray: {0}", e.Exception);
                var cm = new ContextMenu();
                cm.MenuItems.Add("Wiki", (o, e) => Process.Start(sWikiURL));
                m_miExit = cm.MenuItems.Add("Exit", (o, e) => fnExit());
                m_ni = new NotifyIcon { Icon = icon ?? SystemIcons.Application, ContextMenu = cm, Visible = true };
                mreReady.Set();
                Application.Run();
            });
            thdTray.Name = "SystemTray";
            thdTray.IsBackground = true;
            thdTray.SetApartmentState(ApartmentState.STA);
            thdTray.Start();
            mreReady.WaitOne();
        }

        public string IconTip { set { if (m_IsTrayIconShown) m_scTray.Send(o => m_ni.Text = value, null); } }

        public Dictionary<string, EventHandler> CustomLinks
        {
            set {
                if (!m_IsTrayIconShown) return;
                m_scTray.Send(o => {
                    var mic = m_ni.ContextMenu.MenuItems;
                    while (mic.Count > 2) mic.RemoveAt(1);
                    foreach (var kv in value) mic.Add(mic.IndexOf(m_miExit), new MenuItem(kv.Key, kv.Value));
                }, null);
            }
        }

        public void dispose()
        {
            if (!m_IsTrayIconShown) return;
            m_IsTrayIconShown = false;
            m_scTray.Send(o => {
                m_ni.Dispose();
                Application.ExitThread();
            }, null);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
