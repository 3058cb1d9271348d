using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.view
{
    /// <summary>A window listing the module tree, one line per module indented by level.</summary>
    public class DDSStructureView : Form
    {
        public event EventHandler OnUpdateTick;

        // monospace, so that the indents line up (Mono's default font here also cuts off underscores)
        private ListBox m_lbModules = new ListBox { Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 10) };
        private System.Windows.Forms.Timer m_tmrUpdate = new System.Windows.Forms.Timer { Interval = 1000 };

        public DDSStructureView()
        {
            Text = AppDomain.CurrentDomain.GetData("ProgramTitle") as string;
            Controls.Add(m_lbModules);
            m_tmrUpdate.Tick += (o, e) => { if (OnUpdateTick != null) OnUpdateTick(this, e); };
            Load += (o, e) => m_tmrUpdate.Start();

            // Mono runs Windows Forms apart in each AppDomain: a view made in a domain where no loop runs on this
            // thread (the monitored application's, from the tray's loop in the first domain) runs a loop of its own
            if (!Application.MessageLoop) {
                var mreLoaded = new ManualResetEvent(false);
                Load += (o, e) => mreLoaded.Set();
                var thdView = new Thread(() => Application.Run(this)) { Name = "DDSStructureView", IsBackground = true };
                thdView.SetApartmentState(ApartmentState.STA);
                thdView.Start();
                mreLoaded.WaitOne();
            }
        }

        /// <summary>("", -1) clears the list; otherwise adds a line for the module, indented by its level.</summary>
        public void addModuleInfo(string sName, int nIndent)
        {
            if (nIndent < 0) m_lbModules.Items.Clear();
            else m_lbModules.Items.Add(new string(' ', 4 * nIndent) + sName);
        }

        protected override void Dispose(bool IsDisposing)
        {
            if (IsDisposing) m_tmrUpdate.Dispose();
            base.Dispose(IsDisposing);
        }
    }
}
