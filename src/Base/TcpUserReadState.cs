using System.Net.Sockets;

namespace LorbeLio.Base
{
    /// <summary>
    /// State of a cloud socket read: the client and a one-byte buffer, so each read hands on a
    /// single byte.
    /// </summary>
    public class TcpUserReadState
    {
        public TcpClient Client { get; }
        public byte[] Data { get; } = new byte[1];

        public TcpUserReadState(TcpClient client)
        {
            Client = client;
        }
    }
}
