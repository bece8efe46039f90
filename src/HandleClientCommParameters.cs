/*
 * Bundles a connected TcpClient with an int tid so both travel together as one object.
 */
using System.Net.Sockets;

namespace TelroLia
{
    public class HandleClientCommParameters
    {
        public TcpClient client;
        public int tid;

        public HandleClientCommParameters(TcpClient client, int tid)
        {
            this.client = client;
            this.tid = tid;
        }
    }
}
