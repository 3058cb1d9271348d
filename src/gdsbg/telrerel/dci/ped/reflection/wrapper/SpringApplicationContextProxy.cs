using System;
using Spring.Context;

namespace vs.com.dalbero.gdsbg.telrerel.dci.ped.reflection.wrapper
{
    public static class SpringApplicationContextProxy
    {
        /// <summary>A proxy of ctx that can be handed to another AppDomain as its parent context.</summary>
        public static object NewInstance(IApplicationContext ctx, Type tItf)
        {
            throw new NotImplementedException("Admin console, its commands, and child modules");
        }
    }
}
