/*
 * Wraps a Spring application context in a MarshalByRefObject, so another AppDomain holds a
 * remoting proxy while calls run in the context's own domain. Object lookups are forwarded and,
 * when MetaDataFactory.IsMessageShown is set, logged to the console; the other members forward
 * silently.
 */
using System;
using Spring.Context;

namespace vs.com.dalbero.gdsbg.telrerel.dci.ped.reflection.wrapper
{
    /// <summary>Hands a container to another AppDomain: the proxy stays in the container's domain and is called from there.</summary>
    public class SpringApplicationContextProxy : MarshalByRefObject, IApplicationContext
    {
        private readonly IApplicationContext m_ctx;

        /// <summary>
        /// Private, so instances come only through NewInstance and its type check.
        /// </summary>
        private SpringApplicationContextProxy(IApplicationContext ctx)
        {
            m_ctx = ctx;
        }

        /// <summary>A proxy of ctx for the interface tItf (IApplicationContext).</summary>
        public static object NewInstance(IApplicationContext ctx, Type tItf)
        {
            // Accepts any type the proxy can be assigned to, such as IApplicationContext or
            // object.
            if (!tItf.IsAssignableFrom(typeof(SpringApplicationContextProxy))) throw new NotSupportedException("no proxy for " + tItf);
            return new SpringApplicationContextProxy(ctx);
        }

        private void show(string sCall)
        {
            if (MetaDataFactory.IsMessageShown) Console.WriteLine($"SpringApplicationContextProxy({m_ctx.Name}).{sCall}");
        }

        public string Name { get { return m_ctx.Name; } }
        /// <summary>
        /// The parent is returned exactly as the wrapped context gives it, without its own proxy.
        /// </summary>
        public IApplicationContext ParentContext { get { return m_ctx.ParentContext; } }

        public object GetObject(string sName)
        {
            show($"GetObject({sName})");
            return m_ctx.GetObject(sName);
        }

        public object GetObject(string sName, object[] aoArgs)
        {
            show($"GetObject({sName}, args)");
            return m_ctx.GetObject(sName, aoArgs);
        }

        public void Subscribe(object oSubscriber) { m_ctx.Subscribe(oSubscriber); }
        public void PublishEvent(object oSender, ApplicationEventArgs e) { m_ctx.PublishEvent(oSender, e); }

        /// <summary>
        /// A null lease keeps the proxy reachable for as long as its domain lives.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
