/*
 * A background loop waits for a hot key, then echoes and edits typed keys into lines, splits each
 * line into words and dispatches them to the first registered command that accepts the first word.
 * A command may call setLoop so that the line before it runs again. Events report opening,
 * closing, each dispatched command and each failure, and start and stop control the single thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace vs.com.galretro.pam.util
{
    /// <summary>
    /// The default admin console. Its thread waits for the hot key, then reads lines until an empty
    /// line or Esc closes it; each line runs the command named by its first word.
    /// </summary>
    internal class PAMConsole : MarshalByRefObject, IPAMConsole
    {
        private readonly ConsoleKey m_ckHotKey;
        private readonly string m_sTitle, m_sPrompt;
        /// <summary>
        /// Guarded by its own lock, since addCommand may run on a thread other than the console's.
        /// </summary>
        private readonly List<PAMConsoleCommand> m_lpamcc = new List<PAMConsoleCommand>();
        private Thread m_thd;
        /// <summary>
        /// Volatile so that the console thread sees stop() within its 100 ms polling.
        /// </summary>
        private volatile bool m_IsStopped;
        /// <summary>
        /// The words of the line last run, which a loop repeats.
        /// </summary>
        private string[] m_asLast;
        private int m_nLoopTimes, m_nLoopDelaySec;

        public PAMConsole(object oOwner, ConsoleKey ckHotKey, string sTitle, string sPrompt)
        {
            Owner = oOwner;
            m_ckHotKey = ckHotKey;
            m_sTitle = sTitle;
            m_sPrompt = sPrompt;
        }

        public event PAMConsoleStateHandler onOpened;
        public event PAMConsoleStateHandler onClosed;
        public event PAMConsoleResultHandler onAfterCommand;
        public event PAMConsoleResultHandler onError;

        public object Owner { get; set; }

        public void addCommand(PAMConsoleCommand pamcc)
        {
            lock (m_lpamcc) m_lpamcc.Add(pamcc);
        }

        /// <summary>Runs the command named by asArg[0]; a command that fails prints its usage.</summary>
        public bool execute(string[] asArg, out PAMConsoleCommand pamcc)
        {
            // Commands are tried in the order they were added. An empty word list matches none.
            lock (m_lpamcc) pamcc = m_lpamcc.FirstOrDefault(c => asArg.Length > 0 && c.matches(asArg[0]));
            bool IsSuccess = false;
            if (pamcc == null)
                Console.WriteLine("unknown command: {0} (commands: {1})", asArg.FirstOrDefault(), string.Join(", ", m_lpamcc.Select(c => c.Name)));
            else {
                try {
                    // A false result and an exception are treated alike, so both print the usage.
                    IsSuccess = pamcc.execute(asArg);
                }
                catch (Exception ex) {
                    Console.WriteLine("command {0} failed: {1}", pamcc.Name, ex.GetBaseException().Message);
                }
                if (!IsSuccess) Console.WriteLine("usage: {0}\t{1}", pamcc.Usage, pamcc.Description);
                onAfterCommand?.Invoke(asArg, IsSuccess);
            }
            // Fires for unknown commands and for failures, in the second case after
            // onAfterCommand.
            if (!IsSuccess) onError?.Invoke(asArg, false);
            return IsSuccess;
        }

        /// <summary>After the current command, the command before it runs nTimes more, every nDelaySec seconds.</summary>
        public void setLoop(int nTimes, int nDelaySec)
        {
            m_nLoopTimes = nTimes;
            m_nLoopDelaySec = nDelaySec;
        }

        public void start()
        {
            m_IsStopped = false;
            // Background, so a console still waiting for keys does not keep the process alive.
            m_thd = new Thread(run) { IsBackground = true, Name = "PAMConsole" };
            m_thd.Start();
        }

        public void stop(bool IsWaited)
        {
            m_IsStopped = true;
            // Joining from the console thread itself, for example in a command that calls stop,
            // would block forever.
            if (IsWaited && m_thd != null && m_thd != Thread.CurrentThread) m_thd.Join();
        }

        private void run()
        {
            while (!m_IsStopped) {
                ConsoleKeyInfo? cki = readKey();
                // While the console is closed, every key but the hot key is swallowed.
                if (cki == null || cki.Value.Key != m_ckHotKey) continue;

                onOpened?.Invoke();
                Console.WriteLine(m_sTitle);
                string sLine;
                while ((sLine = readLine()) != null && sLine.Trim().Length > 0) {
                    var asArg = sLine.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // The previous line is captured before this one replaces it, so a setLoop made
                    // by the current command repeats that previous line, not the current one.
                    var asBefore = m_asLast;
                    m_asLast = asArg;
                    execute(asArg, out _);
                    // With setLoop(3, 5), the previous line runs three more times, five seconds
                    // apart, and the loop ends early on stop().
                    for (; m_nLoopTimes > 0 && asBefore != null && !m_IsStopped; m_nLoopTimes--) {
                        Thread.Sleep(m_nLoopDelaySec * 1000);
                        execute(asBefore, out _);
                        m_asLast = asBefore;
                    }
                    // Clears a count left over when there was no previous line or when stop ended
                    // the loop.
                    m_nLoopTimes = 0;
                }
                Console.WriteLine();
                onClosed?.Invoke();
            }
        }

        /// <summary>The next key, or null when the console is stopped meanwhile.</summary>
        private ConsoleKeyInfo? readKey()
        {
            while (!m_IsStopped) {
                if (isKeyAvailable()) return Console.ReadKey(true);
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>Console.KeyAvailable, also counting the keys that Mono's console driver has already read into its
        /// reader "stdin" (the rest of a pasted line), which Mono's KeyAvailable misses.</summary>
        private static bool isKeyAvailable()
        {
            if (Console.KeyAvailable) return true;
            // Reaches into Mono internals by reflection. On a runtime without them, the lookups
            // yield null and only Console.KeyAvailable counts.
            object oDriver = typeof(Console).Assembly.GetType("System.ConsoleDriver")?.GetField("driver", BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
            var sr = oDriver?.GetType().GetField("stdin", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(oDriver) as StreamReader;
            return sr != null && (bool)typeof(StreamReader).GetMethod("DataAvailable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sr, null);
        }

        /// <summary>A line typed after the prompt; null on Esc or stop.</summary>
        private string readLine()
        {
            Console.Write(m_sPrompt);
            var sb = new StringBuilder();
            while (true) {
                ConsoleKeyInfo? cki = readKey();
                // Esc drops the partial line and closes the console, because null ends the reading
                // loop in run.
                if (cki == null || cki.Value.Key == ConsoleKey.Escape) return null;
                if (cki.Value.Key == ConsoleKey.Enter) { Console.WriteLine(); return sb.ToString(); }
                if (cki.Value.Key == ConsoleKey.Backspace) {
                    // "\b \b" moves back, blanks the character and moves back again, which erases
                    // it on screen.
                    if (sb.Length > 0) { sb.Length--; Console.Write("\b \b"); }
                }
                else if (!char.IsControl(cki.Value.KeyChar)) {
                    sb.Append(cki.Value.KeyChar);
                    Console.Write(cki.Value.KeyChar);
                }
            }
        }

        /// <summary>
        /// A null lease keeps this remoted console alive for the life of its domain.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
