/*
 * The server side of one TCP session. The constructor wraps the accepted socket in an encrypted
 * Connection that hands each packet to ProcessPacket on the thread pool, and starts it listening.
 * After each packet is processed the next read is posted. Subclasses override ProcessPacket and
 * OnDisconnected and send through m_connection.
 */
using System.Net.Sockets;
using NetworkLibrary;

namespace NetworkLibrary.Server
{
    public class Client
    {
        protected Connection m_connection;

        public Client( Socket socket, Packet packetType )
        {
            m_connection = new Connection( socket, packetType, OnDisconnected, false, true, false, this );
            m_connection.Listen();
        }

        public virtual void OnDisconnected()
        {
        }

        public virtual void ProcessPacket( Packet.PKS_PACKET packet )
        {
        }

        public void ProcessPacket( object packetobj )
        {
            // Connection queues this on the thread pool; the next read starts when it is done
            ProcessPacket( (Packet.PKS_PACKET)packetobj );
            m_connection.PostRecv();
        }

        public void Disconnect()
        {
            m_connection.Disconnect();
        }
    }
}
