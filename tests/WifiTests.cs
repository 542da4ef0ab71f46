/*
 * Exercises WifiClient over UDP on loopback, with UdpClient sockets acting as the other hosts. It
 * covers discovery answers, delivery to ProcessPacket or to the queue, sends to one peer or to
 * all, broadcast, close, and WifiData's local address lookup. Packets travel as bytes without the
 * size prefix, one per datagram. Each test gets its own port, WifiClient and hosts, all closed in
 * Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetworkLibrary;
using NetworkLibrary.Server;
using Xunit;

namespace NetworkLibrary.Tests
{
    public class TestWifiClient : WifiClient
    {
        /// <summary>
        /// A blocking collection, so a test can wait up to five seconds for the next packet.
        /// </summary>
        public BlockingCollection< Packet.PKS_PACKET > received = new BlockingCollection< Packet.PKS_PACKET >();

        public override void ProcessPacket( Packet.PKS_PACKET packet )
        {
            received.Add( packet );
        }
    }

    public class WifiTests : IDisposable
    {
        /// <summary>
        /// A second loopback address, so datagrams sent from it do not come from this host's own
        /// address.
        /// </summary>
        private static readonly IPAddress OtherHost = IPAddress.Parse( "127.0.0.2" );

        private readonly int m_port = TestPacket.FreePort( SocketType.Dgram );
        private readonly TestPacket m_packetUtil = new TestPacket();
        private readonly TestWifiClient m_wifi = new TestWifiClient();
        private readonly List< UdpClient > m_hosts = new List< UdpClient >();

        public void Dispose()
        {
            // xUnit builds a new instance for each test and calls this afterwards, closing the
            // client and every host made through Host.
            m_wifi.Close();
            m_hosts.ForEach( host => host.Close() );
        }

        // another host on the LAN
        private UdpClient Host( IPAddress address, int port )
        {
            UdpClient host = new UdpClient();
            // ReuseAddress lets a host bind the same port as the WifiClient. The receive timeout
            // makes Receive throw after five seconds instead of blocking.
            host.Client.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true );
            host.Client.Bind( new IPEndPoint( address, port ) );
            host.Client.ReceiveTimeout = 5000;
            m_hosts.Add( host );
            return host;
        }

        private void SendTo( UdpClient host, Packet.PKS_PACKET packet, int port )
        {
            // Unframed bytes, one packet per datagram, always sent to 127.0.0.1.
            byte[] bytes = m_packetUtil.ConvertToRawByteBuff( packet );
            host.Send( bytes, bytes.Length, new IPEndPoint( IPAddress.Loopback, port ) );
        }

        private Packet.PKS_PACKET ReceiveFrom( UdpClient host )
        {
            IPEndPoint from = null;
            // Decodes through TestPacket, so an unknown type comes back as null.
            return m_packetUtil.ConvertToPacket( host.Receive( ref from ) );
        }

        private ChatPacket Taken( TestWifiClient wifi )
        {
            Packet.PKS_PACKET packet;
            Assert.True( wifi.received.TryTake( out packet, 5000 ) );
            return Assert.IsType< ChatPacket >( packet );
        }

        [Fact]
        public void DiscoveryIsAnsweredForOtherHostsOnly()
        {
            // true delivers packets to ProcessPacket; false, as in the next test, leaves them in
            // the queue.
            m_wifi.InitClient( true, m_packetUtil, m_port );
            UdpClient other = Host( OtherHost, m_port );

            // this host's name resolves to 127.0.0.1, so its request is its own
            SendTo( Host( IPAddress.Loopback, 0 ), new Packet.PKS_PACKET( 0, 0, 0 ), m_port );
            SendTo( other, new Packet.PKS_PACKET( 0, 0, 0 ), m_port );

            FindIpPacket reply = Assert.IsType< FindIpPacket >( ReceiveFrom( other ) );
            Assert.Equal( "127.0.0.2", reply.ip.str );
            Assert.Equal( m_port, reply.port.n );
            Thread.Sleep( 200 );
            Assert.Empty( m_wifi.received );
        }

        [Fact]
        public void PacketsReachProcessPacketOrTheQueueAndUnknownOnesAreDropped()
        {
            m_wifi.InitClient( true, m_packetUtil, m_port );
            UdpClient other = Host( OtherHost, 0 );

            // SUP 9, SUB 9 is unknown to TestPacket and must be dropped, so the first packet taken
            // is "one".
            other.Send( new byte[] { 9, 0, 9, 0 }, 4, new IPEndPoint( IPAddress.Loopback, m_port ) );
            SendTo( other, new ChatPacket( "one", 1 ), m_port );
            SendTo( other, new ChatPacket( "two", 2 ), m_port );
            Assert.Equal( "one", Taken( m_wifi ).text.str );
            Assert.Equal( "two", Taken( m_wifi ).text.str );

            int queuePort = TestPacket.FreePort( SocketType.Dgram );
            TestWifiClient queued = new TestWifiClient();
            // In queue mode the packet is found by polling GetPacketFromQueue, and ProcessPacket
            // gets nothing.
            queued.InitClient( false, m_packetUtil, queuePort );
            try
            {
                SendTo( other, new ChatPacket( "queued", 3 ), queuePort );
                Packet.PKS_PACKET packet = null;
                Assert.True( SpinWait.SpinUntil( () => ( packet = queued.GetPacketFromQueue() ) != null, 5000 ) );
                Assert.Equal( "queued", ( (ChatPacket)packet ).text.str );
                Assert.Empty( queued.received );
            }
            finally
            {
                queued.Close();
            }
        }

        [Fact]
        public void PeersAreAddedOnceAndReachedOneOrAll()
        {
            m_wifi.InitClient( true, m_packetUtil, m_port );
            UdpClient first = Host( OtherHost, TestPacket.FreePort( SocketType.Dgram ) );
            UdpClient second = Host( OtherHost, TestPacket.FreePort( SocketType.Dgram ) );
            int firstPort = ( (IPEndPoint)first.Client.LocalEndPoint ).Port;
            int secondPort = ( (IPEndPoint)second.Client.LocalEndPoint ).Port;

            m_wifi.Connected( "127.0.0.2", firstPort );
            // The repeated address and port count once, so two peers are kept.
            m_wifi.Connected( "127.0.0.2", firstPort );
            m_wifi.Connected( "127.0.0.2", secondPort );
            Assert.Equal( 2, m_wifi.GetConnectionCount() );

            // Sending by address reaches first, the earlier peer of 127.0.0.2. After first is
            // removed, the same call reaches second.
            m_wifi.SendPacket( new ChatPacket( "one", 1 ), "127.0.0.2" );
            Assert.Equal( "one", ( (ChatPacket)ReceiveFrom( first ) ).text.str );

            // SendPacketAll must reach each kept peer.
            m_wifi.SendPacketAll( new ChatPacket( "all", 2 ) );
            Assert.Equal( "all", ( (ChatPacket)ReceiveFrom( first ) ).text.str );
            Assert.Equal( "all", ( (ChatPacket)ReceiveFrom( second ) ).text.str );

            m_wifi.Removed( "127.0.0.2", firstPort );
            Assert.Equal( 1, m_wifi.GetConnectionCount() );
            m_wifi.SendPacket( new ChatPacket( "left", 3 ), "127.0.0.2" );
            Assert.Equal( "left", ( (ChatPacket)ReceiveFrom( second ) ).text.str );
        }

        [Fact]
        public void BroadCastReachesThePort()
        {
            m_wifi.InitClient( true, m_packetUtil, m_port );
            m_wifi.wdBroadCast.ipEndPoint = new IPEndPoint( OtherHost, m_port );
            UdpClient other = Host( OtherHost, m_port );

            m_wifi.SendBroadCast( new ChatPacket( "everyone", 1 ) );

            Assert.Equal( "everyone", ( (ChatPacket)ReceiveFrom( other ) ).text.str );
        }

        [Fact]
        public void CloseWhileAReadIsPendingLeavesTheProcessRunning()
        {
            m_wifi.InitClient( true, m_packetUtil, m_port );
            m_wifi.Connected( "127.0.0.2", m_port );

            // Closing with a peer kept and a read pending must not end the process. Afterwards the
            // listener field is null and no peers are left.
            m_wifi.Close();
            Thread.Sleep( 300 );

            Assert.Null( m_wifi.wdListen );
            Assert.Equal( 0, m_wifi.GetConnectionCount() );
        }

        [Fact]
        public void LocalAddressesLeaveOutLoopback()
        {
            WifiData data = new WifiData( false, m_packetUtil, m_port, null, null );
            // Needs a non-loopback IPv4 interface: the list must hold at least one address and no
            // loopback address. FindUdpEndpoint of such an address must give back its text, and
            // getNetworkIPAddress must parse as an address.
            List< WifiData.stInetAddress > addresses = data.GetInetAddress( AddressFamily.InterNetwork );

            Assert.NotEmpty( addresses );
            Assert.DoesNotContain( addresses, address => IPAddress.IsLoopback( address.address ) );
            Assert.Equal( addresses[0].address.ToString(), data.FindUdpEndpoint( new IPEndPoint( addresses[0].address, 0 ) ) );
            Assert.True( IPAddress.TryParse( WifiData.getNetworkIPAddress(), out _ ) );
        }
    }
}
