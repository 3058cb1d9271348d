/*
 * Declares a node shown in a console that reports its configured and loaded children with their
 * counts, a full and a short ID, and its IPAMConsole.
 */
using System;
using System.Collections.Concurrent;
using System.Collections;
using System.Collections.Generic;

using vs.com.galretro.pam.util;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util
{
    public interface IConsoleNode {
        IEnumerable ConfigedChildren { get; }
        int ConfigedChildrenCount { get; }
        IEnumerable LoadedChildren { get; }
        int LoadedChildrenCount { get; }
        IPAMConsole IPAMConsole { get; set; }
        String ShortID { get; }
        String ID { get; }
    }
}
