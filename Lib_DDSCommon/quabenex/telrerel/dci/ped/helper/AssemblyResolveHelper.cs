namespace vs.com.dalbero.quabenex.telrerel.dci.ped.helper
{
    /// <summary>The name under which LiveMonitor creates the resolver of its monitored domain.</summary>
    public class AssemblyResolveHelper : vs.com.dalbero.gdsbg.telrerel.dci.ped.helper.AssemblyResolveHelper
    {
    }
}
