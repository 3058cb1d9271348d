/*
 * Talks to the MAE command server over TCP at the endpoint from the app settings. ask() frames a
 * request as lines ended by a lone "." and reads the answer the same way. The first two tests run
 * the program with AdminConsoleOn set to 1 and send requests while it runs. The third starts a
 * bare Dot-framed server itself to check what stopping does to open and new connections.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using vs.com.dalbero.gdsbg.telrerel.dci.post.net;
using Xunit;

namespace DDSCore.Tests
{
    /// <summary>The MAE command server of the root module (AdminConsoleOn = 1), with a client in this process.</summary>
    public class MAETests
    {
        static TcpClient connect()
        {
            string[] asEndpoint = ConfigurationManager.AppSettings["MAEService.endpoint"].Split(':');
            // The endpoint has the form "host:port"; the 60 s receive timeout keeps a missing
            // answer from blocking the test indefinitely.
            return new TcpClient(asEndpoint[0], int.Parse(asEndpoint[1])) { ReceiveTimeout = 60000 };
        }

        /// <summary>Sends a command and its arguments, a line each and "Dot"-framed; returns the answer's lines, "" when the server closes the connection.</summary>
        static string ask(TcpClient tc, params string[] asLine)
        {
            // Lines that begin with "." get another "." so they can't end the request early; for
            // example ".1" goes out as "..1".
            byte[] ab = Encoding.UTF8.GetBytes(string.Concat(asLine.Select(s => (s.StartsWith(".") ? "." : "") + s + "\r\n")) + ".\r\n");
            tc.GetStream().Write(ab, 0, ab.Length);
            // The reader is not disposed, since disposing it would close the network stream that
            // the caller may reuse.
            var sr = new StreamReader(tc.GetStream());
            var sb = new StringBuilder();
            // Stops at the lone "." or when the server closes the stream; the answer comes back
            // without that terminator.
            for (string s; (s = sr.ReadLine()) != null && s != ".";) sb.AppendLine(s);
            return sb.ToString();
        }

        static string ask(params string[] asLine)
        {
            // Opens a new connection for each request.
            using (var tc = connect()) return ask(tc, asLine);
        }

        [Fact]
        public void A_client_runs_console_commands_in_the_modules_and_loads_a_bundle_as_a_new_module()
        {
            // DDSCore running the demo as the bundle's application conf/dds_core.xml
            DotNetPlatformTests.bundle("t_mae", "../..", "DDSCore", zf => {
                zf.AddFile("DDSCore.exe", "bin");
                zf.AddFile("DDSCore.exe.config", "");
                zf.AddFile("conf/dds_objects.xml", "conf");
                zf.AddEntry("conf/dds_core.xml", File.ReadAllText("conf/dds_core_demo.xml"));
            });
            string sOut = null, sWhoAmI = null, sChild = null, sLoad = null;
            StartTests.withAppSetting("AdminConsoleOn", "1", () =>
                sOut = StartTests.run("-app:family -run-mode:bare", "NonMonitor.onHeartBeating(demo/", stop: p => {
                    try {
                        sWhoAmI = ask("SEND", "whoami");
                        // ".1" as the first argument sends the command to child module .1, whose
                        // answer must match the root's.
                        sChild = ask("SEND", ".1", "whoami");
                        sLoad = ask("LOAD", "file://" + Path.GetFullPath("bundles/t_mae.ear"));
                        // The structure is printed to the console, where the loaded bundle shows
                        // up as ".2.1" with task demo.
                        ask("SEND", "show", "structure");
                    }
                    finally { StartTests.keys(p, "C-c", false); }
                }));

            Assert.Equal("200\nMAEClientStub.COMMAND.SEND is executed\n", sWhoAmI.Replace("\r", ""));
            Assert.Equal(sWhoAmI, sChild);
            Assert.Contains("ApplicationName = demo", sOut);
            Assert.Equal("200\nMAEClientStub.COMMAND.LOAD is executed\n", sLoad.Replace("\r", ""));
            Assert.Contains("\\-.2.1 task-id=demo", sOut);
        }

        [Fact]
        public void Failing_requests_are_answered_500_with_the_error_and_CLOSE_ends_the_connection()
        {
            string sNoArgs = null, sUnknown = null, sBadUrl = null, sClose = null;
            StartTests.withAppSetting("AdminConsoleOn", "1", () =>
                StartTests.run("-app:demo -run-mode:bare", "NonMonitor.onHeartBeating(demo/", stop: p => {
                    try {
                        sNoArgs = ask("SEND");
                        sUnknown = ask("FOO", "x");
                        sBadUrl = ask("LOAD", "file:///nothere/t_mae.ear");
                        // CLOSE gets no answer: the server closes the connection, so ask returns
                        // "".
                        sClose = ask("CLOSE");
                    }
                    finally { StartTests.keys(p, "C-c", false); }
                }));

            Assert.StartsWith("500", sNoArgs);
            Assert.Equal("500\nunknown command: FOO\n", sUnknown.Replace("\r", ""));
            Assert.StartsWith("500", sBadUrl);
            Assert.Contains("System.Net.WebException", sBadUrl);
            Assert.Equal("", sClose);
        }

        [Fact]
        public void Stopping_the_server_closes_its_connections_and_refuses_new_ones()
        {
            DDSSocketFactory.init("./conf/socket_factory_for_MAE.xml", true);
            IDDSServer iddss = DDSServerFactory.getServer(true, DDSEncapsulationMethod.Dot, new object[] { "MAE", ConfigurationManager.AppSettings["MAEService.endpoint"] });
            // Answers any request on an accepted socket with status 200.
            iddss.onAccepted += o => ((IDDSSocket)o).onDataArrived += (iddsss, ab) => iddsss.command(200, new object[0]);
            iddss.start();
            try {
                using (var tc = connect()) {
                    Assert.StartsWith("200", ask(tc, "SEND", "x"));
                    iddss.stop();
                    // ReadByte returns -1 at end of stream, showing that stopping closed this open
                    // connection.
                    Assert.Equal(-1, tc.GetStream().ReadByte());
                }
                Assert.Throws<SocketException>(() => connect());
            }
            finally { iddss.stop(); }
        }
    }
}
