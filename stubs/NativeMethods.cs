// Stand-in for the Win32 calls (kernel32 IsWow64Process, winmm mciSendString) that DDSCore makes, for Mono on Linux.
using System;
using System.Diagnostics;
using System.Text;

/// <summary>What the Win32 calls answer here: the process's bitness, and a sound device that plays nothing.</summary>
public static class NativeMethods
{
    /// <summary>True for a 32-bit process on a 64-bit OS, as on Windows.</summary>
    public static bool IsWow64Process(IntPtr hProcess, out bool IsWow64)
    {
        IsWow64 = Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess;
        return true;
    }

    /// <summary>There is no MCI sound device: the command is logged and 0 (no error) is returned.</summary>
    public static int MciSendString(string sCommand, StringBuilder sbReturn, int nReturnLength, IntPtr hCallback)
    {
        Trace.WriteLine("NativeMethods.MciSendString(): " + sCommand);
        return 0;
    }
}
