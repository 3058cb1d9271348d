using System;
using System.Windows.Forms;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.view
{
    /// <summary>A window listing the module tree, one line per module indented by level.</summary>
    public class DDSStructureView : Form
    {
        public event EventHandler OnUpdateTick;

        public void addModuleInfo(string sName, int nIndent)
        {
            throw new NotImplementedException("Tray icon and the module-tree window (Windows Forms under Mono)");
        }
    }
}
