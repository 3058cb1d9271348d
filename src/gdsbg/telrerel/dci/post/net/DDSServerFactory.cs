using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace vs.com.dalbero.gdsbg.telrerel.dci.post.net
{
    public delegate void DDSSocketNetworkStatusHandler(object oValue);
    public delegate void DDSSocketDataArrivedHandler(IDDSSocketService iddsss, byte[] abData);

    public enum DDSEncapsulationMethod { Dot }

    /// <summary>A command server; onAccepted gets each accepted client as an IDDSSocket.</summary>
    public interface IDDSServer
    {
        event DDSSocketNetworkStatusHandler onAccepted;
        void start();
        void stop();
    }

    /// <summary>One accepted client; onDataArrived gets each request.</summary>
    public interface IDDSSocket
    {
        event DDSSocketDataArrivedHandler onDataArrived;
    }

    /// <summary>Decodes a request into a command code and its arguments, and answers it with a status and arguments.</summary>
    public interface IDDSSocketService
    {
        void command(byte[] abData, out int nCommand, out object[] aoArgs);
        bool command(int nStatus, object[] aoArgs);
    }

    public class MAEClientStub
    {
        public enum COMMAND { LOAD, SEND, CLOSE }
    }

    /// <summary>Reads the socket settings of each mapping id from its configuration file: &lt;mapping id encoding/&gt; (default utf-8).</summary>
    public static class DDSSocketFactory
    {
        internal static readonly Dictionary<string, Encoding> g_dicEncodings = new Dictionary<string, Encoding>();

        public static void init(string sConfigPathname, bool IsServer)
        {
            // the caller reports a DirectoryNotFoundException as a missing configuration file
            if (!File.Exists(sConfigPathname)) throw new DirectoryNotFoundException("socket factory configuration is not found: " + sConfigPathname);

            var xd = new XmlDocument();
            xd.Load(sConfigPathname);
            foreach (XmlElement xe in xd.SelectNodes("//mapping"))
                g_dicEncodings[xe.GetAttribute("id")] = Encoding.GetEncoding(xe.HasAttribute("encoding") ? xe.GetAttribute("encoding") : "utf-8");
        }
    }

    public static class DDSServerFactory
    {
        /// <summary>A TCP server; aoArgs are a mapping id of DDSSocketFactory's configuration and the endpoint "host:port".</summary>
        public static IDDSServer getServer(bool IsServer, DDSEncapsulationMethod ddsem, object[] aoArgs)
        {
            Encoding enc;
            if (!DDSSocketFactory.g_dicEncodings.TryGetValue((string)aoArgs[0], out enc))
                throw new ArgumentException($"mapping id {aoArgs[0]} is not in the socket factory's configuration");

            string sEndpoint = (string)aoArgs[1];
            int i = sEndpoint.LastIndexOf(':');
            return new DDSServer(sEndpoint.Substring(0, i), int.Parse(sEndpoint.Substring(i + 1)), enc);
        }
    }
}
