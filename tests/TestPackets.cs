/*
 * The packets of the tests' application, as an application names them in its Packet subclass,
 * and a free port on loopback.
 */
using System.Net;
using System.Net.Sockets;
using NetworkLibrary;
using NetworkLibrary.PacketType;

namespace NetworkLibrary.Tests
{
    /// <summary>
    /// SUP 1, SUB 1: the string, then the integer, which is the order the fields go on the wire.
    /// </summary>
    public class ChatPacket : Packet.PKS_PACKET
    {
        public PString text = new PString();
        public PInteger number = new PInteger();

        public ChatPacket() : base( 1, 1, 2 )
        {
            fields[0] = text;
            fields[1] = number;
        }

        /// <summary>
        /// Fills both fields. The parameterless constructor is the one CreatePacket uses before
        /// reading.
        /// </summary>
        public ChatPacket( string str, int n ) : this()
        {
            text.str = str;
            number.n = n;
        }
    }

    // the answer to a discovery request
    public class FindIpPacket : Packet.PKS_PACKET
    {
        /// <summary>
        /// SUP 0, SUB 1, carrying an address string and a port; this is the discovery answer
        /// checked in WifiTests.
        /// </summary>
        public PString ip = new PString();
        public PInteger port = new PInteger();

        public FindIpPacket() : base( 0, 1, 2 )
        {
            fields[0] = ip;
            fields[1] = port;
        }
    }

    public class TestPacket : Packet
    {
        public override PKS_PACKET CreatePacket( int sup, int sub )
        {
            if( sup == 1 && sub == 1 )
            {
                return new ChatPacket();
            }
            // SUP 0, SUB 0 is a packet with no fields, the discovery request sent in WifiTests.
            // Any pair not listed gives null.
            if( sup == 0 && sub == 0 )
            {
                return new PKS_PACKET( 0, 0, 0 );
            }
            if( sup == 0 && sub == 1 )
            {
                return new FindIpPacket();
            }
            return null;
        }

        public static int FreePort( SocketType type )
        {
            // Binding to port 0 lets the system choose a free port. Disposing the socket releases
            // it for the test to bind again. The protocol, TCP or UDP, follows the socket type.
            using( Socket socket = new Socket( AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp ) )
            {
                socket.Bind( new IPEndPoint( IPAddress.Loopback, 0 ) );
                return ( (IPEndPoint)socket.LocalEndPoint ).Port;
            }
        }
    }
}
