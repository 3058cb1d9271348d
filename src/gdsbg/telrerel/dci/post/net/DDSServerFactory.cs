using System;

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

    public static class DDSSocketFactory
    {
        public static void init(string sConfigPathname, bool IsServer)
        {
            throw new NotImplementedException("MAE command server: remote LOAD and SEND");
        }
    }

    public static class DDSServerFactory
    {
        public static IDDSServer getServer(bool IsServer, DDSEncapsulationMethod ddsem, object[] aoArgs)
        {
            throw new NotImplementedException("MAE command server: remote LOAD and SEND");
        }
    }
}
