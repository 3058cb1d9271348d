using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace vs.com.dalbero.gdsbg.telrerel.dci.post.net
{
    /// <summary>A TCP server on host:port; each accepted client is a DDSSocket that reads its requests on a thread of its own.</summary>
    internal class DDSServer : IDDSServer
    {
        private readonly TcpListener m_tl;
        private readonly Encoding m_enc;
        private readonly List<DDSSocket> m_lSockets = new List<DDSSocket>();
        private volatile bool m_IsStopped;

        public DDSServer(string sHost, int nPort, Encoding enc)
        {
            m_tl = new TcpListener(Dns.GetHostAddresses(sHost)[0], nPort);
            m_enc = enc;
        }

        public event DDSSocketNetworkStatusHandler onAccepted;

        public void start()
        {
            m_tl.Start();
            new Thread(accept) { IsBackground = true, Name = "DDSServer" }.Start();
        }

        /// <summary>Stops listening and closes every client's connection.</summary>
        public void stop()
        {
            m_IsStopped = true;
            m_tl.Stop();
            lock (m_lSockets) m_lSockets.ForEach(s => s.close());
        }

        private void accept()
        {
            while (!m_IsStopped) {
                DDSSocket s;
                try {
                    s = new DDSSocket(m_tl.AcceptTcpClient(), m_enc);
                }
                catch (Exception) when (m_IsStopped) {   // stop()
                    break;
                }
                lock (m_lSockets) {
                    m_lSockets.RemoveAll(x => x.IsClosed);
                    m_lSockets.Add(s);
                }
                onAccepted?.Invoke(s);
                s.start();
            }
        }
    }

    /// <summary>
    /// One accepted client, "Dot" framing: a message is the lines up to a line that holds only "."; a line of the
    /// message that starts with "." goes with one more "." in front. A message holds a command and its arguments,
    /// one a line: in a request the command is a name of MAEClientStub.COMMAND, in an answer a status code.
    /// </summary>
    internal class DDSSocket : IDDSSocket, IDDSSocketService
    {
        private readonly TcpClient m_tc;
        private readonly Encoding m_enc;
        private int m_nLastCommand = -1;

        public DDSSocket(TcpClient tc, Encoding enc)
        {
            m_tc = tc;
            m_enc = enc;
        }

        public event DDSSocketDataArrivedHandler onDataArrived;

        public bool IsClosed { get; private set; }

        public void start()
        {
            new Thread(receive) { IsBackground = true, Name = "DDSSocket" }.Start();
        }

        public void close()
        {
            m_tc.Close();
        }

        /// <summary>Hands each request to onDataArrived, which answers it; one that throws is answered 500 with the error. CLOSE ends the connection.</summary>
        private void receive()
        {
            try {
                var sr = new StreamReader(m_tc.GetStream(), m_enc);
                var sb = new StringBuilder();
                string sLine;
                while ((sLine = sr.ReadLine()) != null) {
                    if (sLine != ".") {
                        sb.Append(sLine.StartsWith(".") ? sLine.Substring(1) : sLine).Append('\n');
                        continue;
                    }
                    try {
                        onDataArrived?.Invoke(this, m_enc.GetBytes(sb.ToString()));
                    }
                    catch (Exception ex) {
                        command(500, new object[] { ex.Message });
                    }
                    sb.Clear();
                    if (m_nLastCommand == (int)MAEClientStub.COMMAND.CLOSE) break;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) {
                // the client or stop() closed the connection
            }
            finally {
                IsClosed = true;
                m_tc.Close();
            }
        }

        public void command(byte[] abData, out int nCommand, out object[] aoArgs)
        {
            string[] asLine = m_enc.GetString(abData).Split('\n');   // the last one is empty
            if (!Enum.IsDefined(typeof(MAEClientStub.COMMAND), asLine[0])) throw new FormatException("unknown command: " + asLine[0]);

            nCommand = m_nLastCommand = (int)Enum.Parse(typeof(MAEClientStub.COMMAND), asLine[0]);
            aoArgs = asLine.Skip(1).Take(asLine.Length - 2).ToArray<object>();
        }

        /// <summary>Answers with a status code and arguments; false when the connection is gone.</summary>
        public bool command(int nStatus, object[] aoArgs)
        {
            var sb = new StringBuilder().Append(nStatus).Append("\r\n");
            foreach (object o in aoArgs)
                foreach (string sLine in o.ToString().Replace("\r\n", "\n").Split('\n'))
                    sb.Append(sLine.StartsWith(".") ? "." : "").Append(sLine).Append("\r\n");
            sb.Append(".\r\n");

            byte[] ab = m_enc.GetBytes(sb.ToString());
            try {
                m_tc.GetStream().Write(ab, 0, ab.Length);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException) {
                return false;
            }
        }
    }
}
