using System;
using System.IO;

namespace DDSCore.Tests
{
    /// <summary>Base of the tests that run a platform in the test's own domain and read what it prints.</summary>
    public abstract class ConsoleCapture : IDisposable
    {
        readonly StringWriter m_sw = new StringWriter();
        readonly TextWriter m_twOld = Console.Out, m_tw;

        protected ConsoleCapture()
        {
            m_tw = TextWriter.Synchronized(m_sw);
            Console.SetOut(m_tw);
        }

        public void Dispose() => Console.SetOut(m_twOld);

        protected string Output { get { lock (m_tw) return m_sw.ToString(); } }
    }
}
