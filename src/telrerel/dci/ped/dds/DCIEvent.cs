/*
 * Defines the Spring application-event arguments for this program. A single Serializable base
 * class carries a ContextEvent value, and three parameterless subclasses each fix one value of
 * that enum. DDSConfiguration.HandleApplicationEvent reads Event to log the kind of a posted
 * event, so the enum value, not the subclass, is what the handler sees.
 */
using System;
using Spring.Context;
using Spring.Context.Events;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.dds
{
    #region DCIEventArgs
    /// <summary>DCIApplicationEvent</summary>
    [Serializable]
    public class DCIEventArgs : ApplicationEventArgs
    {
        /// <summary>EventType</summary>
        public enum ContextEvent { DCIAliveEvent, DCIDisableMessageEvent, DCISignal2CloseEvent, };

        /// <summary>Constructor</summary>
        /// <param name="e">Event</param>
        public DCIEventArgs(ContextEvent e) : base()
        {
            // The kind is set only here; no setter exists, so it stays fixed for the life of the
            // object.
            m_ce = e;
        }	// end of Constructor

        /// <summary>
        /// Backing field for Event. The subclasses fill it through the base constructor.
        /// </summary>
        private ContextEvent m_ce;
        /// <returns>The context event (as enumeration)</returns>
        public ContextEvent Event { get { return m_ce; } }
    }

    #endregion

    #region DCIAliveEvent
    /// <summary>DCIAliveEvent</summary>
    [Serializable]
    public class DCIAliveEvent : DCIEventArgs
    {
        /// <summary>Constructor</summary>
        public DCIAliveEvent() : base(DCIEventArgs.ContextEvent.DCIAliveEvent) { }
    }

    #endregion

    #region DCIDisableMessageEvent
    /// <summary>DCIDisableMessageEvent</summary>
    [Serializable]
    public class DCIDisableMessageEvent : DCIEventArgs
    {
        /// <summary>Constructor</summary>
        public DCIDisableMessageEvent() : base(DCIEventArgs.ContextEvent.DCIDisableMessageEvent) { }
    }

    #endregion

    #region DCISignal2CloseEvent
    /// <summary>DCISignal2CloseEvent</summary>
    [Serializable]
    public class DCISignal2CloseEvent : DCIEventArgs
    {
        /// <summary>Constructor</summary>
        public DCISignal2CloseEvent() : base(DCIEventArgs.ContextEvent.DCISignal2CloseEvent) { }
    }

    #endregion
}
