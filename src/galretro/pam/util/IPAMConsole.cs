using System;

namespace vs.com.galretro.pam.util
{
    public delegate void PAMConsoleStateHandler();
    public delegate bool PAMConsoleResultHandler(string[] asArg, bool IsSuccess);

    /// <summary>The admin console: opened by its hot key, it reads a line and runs the command named by its first word.</summary>
    public interface IPAMConsole
    {
        event PAMConsoleStateHandler onOpened;
        event PAMConsoleStateHandler onClosed;
        event PAMConsoleResultHandler onAfterCommand;
        event PAMConsoleResultHandler onError;

        object Owner { get; set; }
        void addCommand(PAMConsoleCommand pamcc);
        bool execute(string[] asArg, out PAMConsoleCommand pamcc);
        void setLoop(int nTimes, int nDelaySec);
        void start();
        void stop(bool IsWaited);
    }
}
