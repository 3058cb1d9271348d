/*
 * Creates the console. The type argument is not read, since Default is its only value.
 */
using System;

namespace vs.com.galretro.pam.util
{
    public enum PAMConsoleType { Default }

    public static class PAMConsoleFactory
    {
        public static IPAMConsole getConsole(object oOwner, PAMConsoleType pamct, ConsoleKey ckHotKey, string sTitle, string sPrompt)
        {
            return new PAMConsole(oOwner, ckHotKey, sTitle, sPrompt);
        }
    }
}
