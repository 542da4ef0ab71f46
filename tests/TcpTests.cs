/*
 * Runs TCP sessions over loopback between a TestServer, whose EchoClient answers each ChatPacket,
 * and Peer connections that take replies from the queue. The tests cover the encrypted handshake,
 * plain and raw sessions, a synchronous send and disconnect callbacks. They also cover refused and
 * handshake-less peers, server shutdown, and DupleChecker's rule that a newer client of an id
 * displaces the older one. Each test instance takes its own free port. Every wait is bounded at
 * five seconds, so a broken session fails the test instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetworkLibrary;
using NetworkLibrary.Server;
using Xunit;

namespace NetworkLibrary.Tests
{
    // answers each chat packet with "re:" and its text
    public class EchoClient : Client
    {
        /// <summary>
        /// Filled on the thread that runs ProcessPacket while the test reads it, hence a concurrent
        /// queue.
        /// </summary>
        public ConcurrentQueue< string > received = new ConcurrentQueue< string >();
        public ManualResetEventSlim gone = new ManualResetEventSlim();
        /// <summary>
        /// Counted with Interlocked so the tests can check that the callback ran exactly once.
        /// </summary>
        public int disconnects;
        /// <summary>
        /// Set by the test when the client is registered with DupleChecker. Null skips the
        /// DupleChecker step on disconnect.
        /// </summary>
        public string id;
        public bool displaced;

        public EchoClient( Socket socket, Packet packetType ) : base( socket, packetType )
        {
        }

        public override void ProcessPacket( Packet.PKS_PACKET packet )
        {
            ChatPacket chat = (ChatPacket)packet;
            received.Enqueue( chat.text.str );
            // Echoes with the same number, so "m3" with 3 comes back as "re:m3" with 3.
            m_connection.SendPacket( new ChatPacket( "re:" + chat.text.str, chat.number.n ) );
        }

        public override void OnDisconnected()
        {
            Interlocked.Increment( ref disconnects );
            if( id != null )
            {
                // RemoveDupleClient is true for a client that a later AddClient of its id
                // displaced. Only a client still holding its id removes that entry, so a displaced
                // client leaves its successor registered.
                displaced = DupleChecker.RemoveDupleClient( this );
                if( !displaced )
                {
                    DupleChecker.RemoveClient( id );
                }
            }
            // Set last, so a test that waits on it already sees displaced.
            gone.Set();
        }
    }

    public class TestServer : NetworkLibrary.Server.Server, IDisposable
    {
        /// <summary>
        /// Every client built is handed to the test through NextClient, in the order accepted.
        /// </summary>
        public BlockingCollection< EchoClient > clients = new BlockingCollection< EchoClient >();
        public int delay;
        public bool refuse;

        public TestServer( int port ) : base( "127.0.0.1", port, new TestPacket(), 10 )
        {
            // Accepting starts in the constructor, so a Peer can connect as soon as the server
            // exists.
            AcceptClient();
        }

        public override Client InstantiateClient( Socket socket )
        {
            // Returning null refuses the socket. RefusedSocketIsTurnedAway expects the peer to be
            // disconnected as a result.
            if( refuse )
            {
                return null;
            }
            // Holds back the Client, and with it the start of its reads, by delay milliseconds.
            Thread.Sleep( delay );
            EchoClient client = new EchoClient( socket, m_packetType );
            clients.Add( client );
            return client;
        }

        public EchoClient NextClient()
        {
            EchoClient client;
            // Fails the test if no client arrives within five seconds.
            Assert.True( clients.TryTake( out client, 5000 ) );
            return client;
        }

        public void Dispose()
        {
            Close();
        }
    }

    // the connecting side, in queue mode
    public class Peer
    {
        public Connection conn;
        public ManualResetEventSlim ready = new ManualResetEventSlim();
        public ManualResetEventSlim gone = new ManualResetEventSlim();
        public int disconnects;

        /// <summary>
        /// With listen false, the test runs the handshake and posts the first read itself.
        /// </summary>
        public Peer( int port, bool useRawPacket = false, bool useEncrypt = true, bool listen = true )
        {
            Socket socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
            socket.Connect( IPAddress.Loopback, port );
            conn = new Connection( socket, new TestPacket(), OnDisconnected, useRawPacket, useEncrypt, false );
            // ready is set once the handshake completes. With encryption forced off it stays
            // unset.
            conn.SetInitializedCallBack( ready.Set );
            if( listen )
            {
                conn.Listen();
            }
        }

        private void OnDisconnected()
        {
            Interlocked.Increment( ref disconnects );
            gone.Set();
        }

        public Peer Ready()
        {
            Assert.True( ready.Wait( 5000 ) );
            return this;
        }

        // waits for a queued packet, then posts the next read
        public Packet.PKS_PACKET Next()
        {
            Packet.PKS_PACKET packet = null;
            // The lambda keeps the packet it finds. The next read is posted only after one is
            // taken, which keeps one reply per request.
            Assert.True( SpinWait.SpinUntil( () => ( packet = conn.GetPacketFromQueue() ) != null, 5000 ) );
            conn.PostRecv();
            return packet;
        }

        public string Ask( string text, int n = 0 )
        {
            conn.SendPacket( new ChatPacket( text, n ) );
            return ( (ChatPacket)Next() ).text.str;
        }
    }

    public class TcpTests
    {
        /// <summary>
        /// FreePort binds port 0 and closes the socket, so each test instance gets a port the
        /// system just handed out.
        /// </summary>
        private readonly int m_port = TestPacket.FreePort( SocketType.Stream );

        [Fact]
        public void EncryptedSessionCarriesPacketsBothWaysThroughTheKeys()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                Peer peer = new Peer( m_port ).Ready();
                EchoClient client = server.NextClient();

                // The rounds run two past KEYCOUNT and each is answered with its own text. The
                // EchoClient must have seen every one.
                for( int i = 0; i < CryptoGraphy.KEYCOUNT + 2; i++ )
                {
                    Assert.Equal( "re:m" + i, peer.Ask( "m" + i, i ) );
                }
                Assert.Equal( CryptoGraphy.KEYCOUNT + 2, client.received.Count );
            }
        }

        [Fact]
        public void HandshakeCanBeSentOutsideListen()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                Peer sync = new Peer( m_port, listen: false );
                // There are two ways to begin the handshake without Listen: CryptoGraphyInitialize
                // returning true, or TestEncrypt. In both cases the first read is then posted by
                // hand, and the peer must become ready and be answered.
                Assert.True( sync.conn.CryptoGraphyInitialize() );
                sync.conn.PostRecv();
                Assert.Equal( "re:sync", sync.Ready().Ask( "sync" ) );

                Peer async = new Peer( m_port, listen: false );
                async.conn.TestEncrypt();
                async.conn.PostRecv();
                Assert.Equal( "re:async", async.Ready().Ask( "async" ) );
            }
        }

        [Fact]
        public void PlainSessionWhenCryptForcedOff()
        {
            // This static switch is shared by every Connection, so it is put back in finally. The
            // echo still works, but the handshake callback never fires.
            Connection.CRYPT_FORCE_OFF = true;
            try
            {
                using( TestServer server = new TestServer( m_port ) )
                {
                    Peer peer = new Peer( m_port );
                    Assert.Equal( "re:a", peer.Ask( "a" ) );
                    Assert.Equal( "re:b", peer.Ask( "b" ) );
                    Assert.False( peer.ready.IsSet );
                }
            }
            finally
            {
                Connection.CRYPT_FORCE_OFF = false;
            }
        }

        [Fact]
        public void RawPacketsPassOnUnchanged()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                // The peer is in raw mode, so SendRawPacket sends the given body as is. The reply
                // comes back undecoded, holding the exact bytes of ChatPacket "re:raw", 1.
                Peer peer = new Peer( m_port, true ).Ready();
                EchoClient client = server.NextClient();

                peer.conn.SendRawPacket( new TestPacket().ConvertToRawByteBuff( new ChatPacket( "raw", 1 ) ) );
                Packet.PKS_PACKET reply = peer.Next();

                Assert.Equal( new TestPacket().ConvertToRawByteBuff( new ChatPacket( "re:raw", 1 ) ), new Packet().ConvertToRawByteBuff( reply ) );

                // Sending the raw reply back reuses its stored bytes, and the server decodes them
                // as a ChatPacket. The client has therefore seen "raw" and then "re:raw".
                peer.conn.SendPacket( reply );
                Assert.True( SpinWait.SpinUntil( () => client.received.Count == 2, 5000 ) );
                Assert.Equal( new[] { "raw", "re:raw" }, client.received );
            }
        }

        [Fact]
        public void SendPacketSyncDropsUnreadPacketsAndKeepsKeysInStep()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                Peer peer = new Peer( m_port ).Ready();

                // Two requests go out and the first reply is taken from the queue, which leaves no
                // read posted. The test then waits until bytes of the second reply sit unread in
                // the socket.
                peer.conn.SendPacket( new ChatPacket( "first", 0 ) );
                peer.conn.SendPacket( new ChatPacket( "second", 0 ) );
                Packet.PKS_PACKET first = null;
                Assert.True( SpinWait.SpinUntil( () => ( first = peer.conn.GetPacketFromQueue() ) != null, 5000 ) );
                Assert.True( SpinWait.SpinUntil( () => peer.conn.socket.Available > 0, 5000 ) );
                // Gives the rest of the second reply time to arrive before the synchronous send.
                Thread.Sleep( 100 );

                // After SendPacketSync and a fresh read, the next packet is the answer to "sync",
                // not to "second", and it still decrypts.
                Assert.True( peer.conn.SendPacketSync( new ChatPacket( "sync", 0 ) ) );
                peer.conn.PostRecv();

                Assert.Equal( "re:first", ( (ChatPacket)first ).text.str );
                Assert.Equal( "re:sync", ( (ChatPacket)peer.Next() ).text.str );
            }
        }

        [Fact]
        public void DisconnectRaisesTheCallbackOnceOnEachSide()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                Peer peer = new Peer( m_port ).Ready();
                EchoClient client = server.NextClient();

                // A disconnect from the peer side must reach both callbacks and leave the
                // connection not alive. The second peer checks the other direction, a disconnect
                // from the server side.
                peer.conn.Disconnect();

                Assert.True( client.gone.Wait( 5000 ) );
                Assert.True( peer.gone.Wait( 5000 ) );
                Assert.False( peer.conn.IsAlive() );

                Peer other = new Peer( m_port ).Ready();
                server.NextClient().Disconnect();
                Assert.True( other.gone.Wait( 5000 ) );

                // Waits for any late callback before checking that each side counted exactly one.
                Thread.Sleep( 200 );
                Assert.Equal( 1, client.disconnects );
                Assert.Equal( 1, peer.disconnects );
                Assert.Equal( 1, other.disconnects );
            }
        }

        [Fact]
        public void ZeroSizedStreamMakesThePeerDropIt()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                Peer peer = new Peer( m_port ).Ready();
                EchoClient client = server.NextClient();

                // SendTest must make the server's client disconnect.
                peer.conn.SendTest();

                Assert.True( client.gone.Wait( 5000 ) );
            }
        }

        [Fact]
        public void EndpointsNameBothEnds()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                Peer peer = new Peer( m_port ).Ready();

                Assert.Equal( "127.0.0.1", peer.conn.GetRemoteEndPointIP() );
                Assert.Equal( m_port, peer.conn.GetRemoteEndPointPort() );
                Assert.Equal( "127.0.0.1", peer.conn.GetLocalEndPointIP() );
                // The local port is assigned by the system at connect, so only nonzero is checked.
                Assert.NotEqual( 0, peer.conn.GetLocalEndPointPort() );
            }
        }

        [Fact]
        public void RefusedSocketIsTurnedAway()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                server.refuse = true;
                // No handshake can follow a refused socket, so ready stays unset while gone is
                // set.
                Peer peer = new Peer( m_port );

                Assert.True( peer.gone.Wait( 5000 ) );
                Assert.False( peer.ready.IsSet );
            }
        }

        [Fact]
        public void CloseStopsAcceptingAndTheProgramGoesOn()
        {
            TestServer server = new TestServer( m_port );
            server.Close();
            // Gives the listener time to shut. The connect in Peer's constructor must then throw,
            // and the test process carries on.
            Thread.Sleep( 500 );

            Assert.Throws< SocketException >( () => new Peer( m_port ) );
        }

        [Fact]
        public void PeerWithoutHandshakeIsDroppedAndServingGoesOn()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                // the first packet is read at once; the second waits until the Client starts
                for( int delay = 0; delay <= 300; delay += 300 )
                {
                    server.delay = delay;
                    // With encryption off, this peer sends a ChatPacket with no handshake, and
                    // both ends must drop the session. This is checked for a packet read at once
                    // and for one read after a 300 millisecond wait. The server must still answer
                    // a normal peer afterwards.
                    Peer plain = new Peer( m_port, false, false );
                    plain.conn.SendPacket( new ChatPacket( "no handshake", 0 ) );

                    Assert.True( plain.gone.Wait( 5000 ) );
                    Assert.True( server.NextClient().gone.Wait( 5000 ) );
                }

                server.delay = 0;
                Assert.Equal( "re:still", new Peer( m_port ).Ready().Ask( "still" ) );
            }
        }

        [Fact]
        public void DupleCheckerDisplacesTheEarlierClientOfAnId()
        {
            using( TestServer server = new TestServer( m_port ) )
            {
                // DupleChecker is static; it is initialized here before any client is added.
                DupleChecker.Initialize();
                new Peer( m_port ).Ready();
                EchoClient first = server.NextClient();
                new Peer( m_port ).Ready();
                EchoClient second = server.NextClient();
                first.id = second.id = "id";

                // Adding second under the same id displaces first: first is disconnected and
                // reports displaced, while second stays connected.
                DupleChecker.AddClient( "id", first );
                DupleChecker.AddClient( "id", second );

                Assert.True( first.gone.Wait( 5000 ) );
                Assert.True( first.displaced );
                Assert.False( second.gone.IsSet );

                // the id still holds the second client
                new Peer( m_port ).Ready();
                EchoClient third = server.NextClient();
                third.id = "id";
                // Null and empty ids remove nothing, so the later AddClient of third still finds
                // second and displaces it.
                DupleChecker.RemoveClient( null );
                DupleChecker.RemoveClient( "" );
                DupleChecker.AddClient( "id", third );
                Assert.True( second.gone.Wait( 5000 ) );
                Assert.True( second.displaced );

                // Once the id is removed, adding first under it leaves third connected.
                DupleChecker.RemoveClient( "id" );
                DupleChecker.AddClient( "id", first );
                Assert.False( third.gone.Wait( 300 ) );

                // the same id added from two threads at once: each client but the last is displaced once
                Barrier barrier = new Barrier( 2 );
                BlockingCollection< Client > added = new BlockingCollection< Client >();
                ThreadStart add = () =>
                {
                    for( int i = 0; i < 100; i++ )
                    {
                        new Peer( m_port );
                        Client client = server.NextClient();
                        added.Add( client );
                        barrier.SignalAndWait();
                        DupleChecker.AddClient( "race", client );
                    }
                };
                Thread other = new Thread( add );
                other.Start();
                add();
                other.Join();
                Assert.Equal( added.Count - 1, added.Count( client => DupleChecker.RemoveDupleClient( client ) ) );
            }
        }
    }
}
