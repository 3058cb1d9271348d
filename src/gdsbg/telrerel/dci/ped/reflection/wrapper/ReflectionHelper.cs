using System;

namespace vs.com.dalbero.gdsbg.telrerel.dci.ped.reflection.wrapper
{
    public static class ReflectionHelper
    {
        /// <summary>Applies one call of a console call chain, "method(args)" or "prop#", to oTarget.</summary>
        public static object invoke(string sInterfaceName, string sCall, object oTarget)
        {
            throw new NotImplementedException("Admin console, its commands, and child modules");
        }
    }
}
