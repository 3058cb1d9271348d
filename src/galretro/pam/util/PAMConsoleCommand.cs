using System;

namespace vs.com.galretro.pam.util
{
    public delegate bool PAMConsoleCommandHandler(string[] asArg);

    /// <summary>A console command: its name is the first word of the line, onExecute gets all the words.</summary>
    public class PAMConsoleCommand : MarshalByRefObject
    {
        public PAMConsoleCommand(string sName, string sDescription, string sUsage)
        {
            Name = sName;
            Description = sDescription;
            Usage = sUsage;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
        public string Usage { get; private set; }

        public event PAMConsoleCommandHandler onExecute;

        /// <summary>Whether this command runs the line whose first word is sWord.</summary>
        public virtual bool matches(string sWord)
        {
            return sWord == Name;
        }

        /// <summary>The handler's result; false when nothing handles the command.</summary>
        public bool execute(string[] asArg)
        {
            return onExecute != null && onExecute(asArg);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>A command named "." that takes every word starting with ".", such as ".1.2".</summary>
    public class PAMWildcardConsoleCommand : PAMConsoleCommand
    {
        public PAMWildcardConsoleCommand(string sName, string sDescription, string sUsage) : base(sName, sDescription, sUsage) { }

        public override bool matches(string sWord)
        {
            return sWord.StartsWith(Name);
        }
    }
}
