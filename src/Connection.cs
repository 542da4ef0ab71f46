/*
 * Wraps one connected socket and frames all traffic as a 2-byte length header followed by a body.
 * Receiving is a chain of asynchronous callbacks into Receive: it reads the header, reads the
 * body, then either completes the key exchange through CryptoGraphy or turns the body into a
 * packet. A finished packet goes to the client's ProcessPacket on the thread pool, or into a queue
 * that GetPacketFromQueue drains. The send methods convert, optionally encrypt, prefix the length
 * and write. Disconnect and DisconnectedEvent both use m_bAlive to decide whether the disconnected
 * callback still has to be raised.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NetworkLibrary.Server;


namespace NetworkLibrary
{
    public class Connection
    {
        /// <summary>
        /// Static switch shared by every instance. When it is true, both constructors turn
        /// encryption off whatever useEncrypt says.
        /// </summary>
        public static bool      CRYPT_FORCE_OFF = false;

        private Socket          m_socket;
        public Socket socket => m_socket;

        /// <summary>
        /// Set true by the constructors and false by Disconnect or DisconnectedEvent. The send
        /// methods refuse to run once it is false, and it stops the disconnected callback from
        /// being raised twice.
        /// </summary>
        private bool            m_bAlive;
        
        /// <summary>
        /// Zero while the 2-byte header is being read, otherwise the body length the header
        /// announced. Receive uses it to tell which phase a completion belongs to.
        /// </summary>
        private int             m_packetSize;
        /// <summary>
        /// Bytes gathered so far for the current header or body. It is reset to zero whenever the
        /// phase changes.
        /// </summary>
        private int             m_receivedSize;

        /// <summary>
        /// True only with the client constructor. Receive then dispatches finished packets to
        /// m_client.ProcessPacket instead of queueing them.
        /// </summary>
        private bool            m_bInvoke;
        /// <summary>
        /// Makes Receive use ConvertToRawPacket instead of ConvertToPacket for incoming bodies.
        /// </summary>
        private bool            m_bUseRawPacket;
        private bool            m_bUseEncrypt;

        /// <summary>
        /// Receive fills it when m_bInvoke is false, and GetPacketFromQueue drains it. Both enqueue
        /// and dequeue lock on the queue itself.
        /// </summary>
        private Queue< Packet.PKS_PACKET >    m_packetQueue;
        private Action          m_initializedCallBack;
        private Action          m_disconnectedCallBack;

        private Packet          PacketUtil;

        private Client          m_client;
        private CryptoGraphy    m_cryptoGraphy;

        /// <summary>
        /// Picks this end's role in the key exchange when a client is present. If it is set, Listen
        /// sends the first init packet; if it is not, Receive answers the peer's init packet
        /// instead.
        /// </summary>
        public bool m_bIsConnector;

        /// <summary>
        /// Finalizer that repeats the release done in DisconnectCallback: it closes the socket if
        /// one is still held and drops every reference.
        /// </summary>
        ~Connection()
        {
            if( m_socket != null )
            {
                m_socket.Close();
            }
            m_socket = null;

            if( m_packetQueue != null )
            {
                m_packetQueue.Clear();
            }
            m_packetQueue = null;

            m_initializedCallBack = null;
            m_disconnectedCallBack = null;

            PacketUtil = null;

            m_client = null;

            m_cryptoGraphy = null;
        }

        /// <summary>
        /// Constructor without a client, so m_bInvoke stays false and packets are queued. If the
        /// socket is not connected, it returns before assigning anything, so m_socket stays null
        /// and every method that checks it returns at once.
        /// </summary>
        public Connection( Socket socket, Packet packetType, Action disconnectedCallBack, bool useRawPacket, bool useEncrypt, bool usePacketVersioning )
        {
            if( !socket.Connected )
            {
                return;
            }

            if( CRYPT_FORCE_OFF )
            {
                useEncrypt = false;
            }

            m_socket = socket;
            m_bInvoke = false;
            m_bAlive = true;

            m_packetSize = 0;
            m_receivedSize = 0;

            m_bUseRawPacket = useRawPacket;
            m_bUseEncrypt = useEncrypt;
            if( m_bUseEncrypt )
            {
                m_cryptoGraphy = new CryptoGraphy();
            }

            m_packetQueue = new Queue<Packet.PKS_PACKET>();

            // Adding to a delegate field that is still null simply stores the given callback.
            m_disconnectedCallBack += disconnectedCallBack;

            PacketUtil = packetType;
        }

        /// <summary>
        /// Same as the constructor above, but it keeps the client and sets m_bInvoke, so finished
        /// packets are handed to client.ProcessPacket on the thread pool.
        /// </summary>
        public Connection( Socket socket, Packet packetType, Action disconnectedCallBack, bool useRawPacket, bool useEncrypt, bool usePacketVersioning, Client client )
        {
            if( !socket.Connected )
            {
                return;
            }

            if( CRYPT_FORCE_OFF ) 
            {
                useEncrypt = false;
            }

            m_socket = socket;
            m_bInvoke = true;
            m_client = client;
            m_bAlive = true;

            m_packetSize = 0;
            m_receivedSize = 0;

            m_bUseRawPacket = useRawPacket;
            m_bUseEncrypt = useEncrypt;
            if( m_bUseEncrypt )
            {
                m_cryptoGraphy = new CryptoGraphy();
            }

            m_packetQueue = new Queue<Packet.PKS_PACKET>();

            m_disconnectedCallBack += disconnectedCallBack;

            PacketUtil = packetType;
        }

        public void SetClientPacketVersion( int ver )
        {
        }

        /// <summary>
        /// Receive reads this callback at the moment the key exchange finishes. It must therefore
        /// be set before the peer's init packet can arrive.
        /// </summary>
        public void SetInitializedCallBack( Action initializedCallBack )
        {
            m_initializedCallBack = initializedCallBack;
        }

        public void SetRelay( bool relay )
        {
        }

        /// <summary>
        /// Starts the receive chain. When encryption is on and this end initiates (no client, or a
        /// client marked as connector), it first sends its own init packet as a 2-byte length and
        /// then the wrapped key material. It then posts a 2-byte header read.
        /// </summary>
        public void Listen()
        {
            if( m_socket == null )
            {
                return;
            }

            // The header buffer travels as the async state, so Receive gets it back from
            // ar.AsyncState.
            byte[] packetSizeBuf = new byte[2];

            m_packetSize = 0;
            m_receivedSize = 0;

            if( m_bUseEncrypt )
            {
                if( m_client == null || m_bIsConnector )
                {
                    byte[] encryptSize = new byte[2];

                    byte[] initPacket = m_cryptoGraphy.MakeInitPacket();
                    Util.ShortToByteArr( (short)initPacket.Length, encryptSize, 0 );

                    try
                    {
                        // The length and the body go out as two separate BeginSend calls with no
                        // completion callback. Errors raised after these calls return are never
                        // observed here.
                        m_socket.BeginSend( encryptSize, 0, encryptSize.Length, SocketFlags.None, null, null );
                        m_socket.BeginSend( initPacket, 0, initPacket.Length, SocketFlags.None, null, null );
                    }
                    catch( SocketException )
                    {
                        DisconnectedEvent();
                    }
                    catch( ObjectDisposedException )
                    {
                        DisconnectedEvent();
                    }
                }
            }

            try
            {
                m_socket.BeginReceive( packetSizeBuf, 0, 2, SocketFlags.None, Receive, packetSizeBuf );
            }
            catch( SocketException )
            {
                DisconnectedEvent();
            }
            catch( ObjectDisposedException )
            {
                DisconnectedEvent();
            }
        }

        /// <summary>
        /// Sends a fresh init packet without checking m_bUseEncrypt. MakeInitPacket also
        /// regenerates all of this end's session keys, replacing any that were already in place.
        /// </summary>
        public void TestEncrypt()
        {
            if( m_socket == null )
            {
                return;
            }

            byte[] encryptSize = new byte[2];

            byte[] initPacket = m_cryptoGraphy.MakeInitPacket();
            Util.ShortToByteArr( (short)initPacket.Length, encryptSize, 0 );

            try
            {
                m_socket.BeginSend( encryptSize, 0, encryptSize.Length, SocketFlags.None, null, null );
                m_socket.BeginSend( initPacket, 0, initPacket.Length, SocketFlags.None, null, null );
            }
            catch( SocketException )
            {
                DisconnectedEvent();
            }
            catch( ObjectDisposedException )
            {
                DisconnectedEvent();
            }
        }

        /// <summary>
        /// Blocking variant of Listen's initiating step. It only sends when encryption is on and
        /// there is no client. It returns false after raising the disconnect event on a socket
        /// failure, and true otherwise, including when nothing was sent.
        /// </summary>
        public bool CryptoGraphyInitialize()
        {
            if( m_socket == null )
            {
                return false;
            }

            if( m_bUseEncrypt && m_client == null )
            {
                byte[] encryptSize = new byte[2];

                byte[] initPacket = m_cryptoGraphy.MakeInitPacket();
                Util.ShortToByteArr( (short)initPacket.Length, encryptSize, 0 );

                try
                {
                    m_socket.Send( encryptSize, 0, encryptSize.Length, SocketFlags.None );
                    m_socket.Send( initPacket, 0, initPacket.Length, SocketFlags.None );
                }
                catch( SocketException )
                {
                    DisconnectedEvent();
                    return false;
                }
                catch( ObjectDisposedException )
                {
                    DisconnectedEvent();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Completion callback for every BeginReceive in this class. A zero m_packetSize means the
        /// completion is for the header. Example: the header parses to 100, so a 100-byte body read
        /// is posted. If 60 bytes arrive, another read fills offset 60 with the remaining 40. At
        /// 100 bytes the body is processed.
        /// </summary>
        public void Receive( IAsyncResult ar )
        {
            if( m_socket == null )
            {
                return;
            }

            // This is the 2-byte header buffer during the header phase and the body buffer
            // afterwards, whichever was passed as state.
            byte[] recvBuf = (byte[])ar.AsyncState;

            if( m_packetSize == 0 )
            {
                try
                {
                    int retSize = m_socket.EndReceive( ar );

                    // A zero-byte read means the peer closed the connection.
                    if( retSize == 0 )
                    {
                        DisconnectedEvent();
                        return;
                    }

                    m_receivedSize += retSize;
                }
                catch( SocketException )
                {
                    DisconnectedEvent();
                    return;
                }
                catch( ObjectDisposedException )
                {
                    DisconnectedEvent();
                    return;
                }

                if( m_receivedSize == 0 )
                {
                    DisconnectedEvent();
                    return;
                }

                // The header arrived split across reads. Example: 1 byte arrived, so one more byte
                // is read into index 1 of the same buffer.
                if( m_receivedSize < 2 )
                {
                    try
                    {
                        m_socket.BeginReceive( recvBuf, m_receivedSize, recvBuf.Length - m_receivedSize, SocketFlags.None, Receive, recvBuf );
                    }
                    catch( SocketException )
                    {
                        DisconnectedEvent();
                    }
                    catch( ObjectDisposedException )
                    {
                        DisconnectedEvent();
                    }
                    return;
                }

                // The header value becomes the body length. Any parsed value at or below zero ends
                // the connection.
                m_packetSize = Util.ByteArrToShort( recvBuf, 0 );
                

                if( m_packetSize <= 0 )
                {
                    DisconnectedEvent();
                    return;
                }

                // The body buffer is sized exactly to the announced length, and m_receivedSize
                // restarts from zero for the body phase.
                byte[] buffer = new byte[m_packetSize];
                m_receivedSize = 0;

                try
                {
                    m_socket.BeginReceive( buffer, 0, m_packetSize, SocketFlags.None, Receive, buffer );
                }
                catch( SocketException )
                {
                    DisconnectedEvent();
                    return;
                }
                catch( ObjectDisposedException )
                {
                    DisconnectedEvent();
                    return;
                }
            }
            else
            {
                try
                {
                    int retSize = m_socket.EndReceive( ar );

                    if( retSize == 0 )
                    {
                        DisconnectedEvent();
                        return;
                    }

                    m_receivedSize += retSize;
                }
                catch( SocketException )
                {
                    DisconnectedEvent();
                    return;
                }
                catch( ObjectDisposedException )
                {
                    DisconnectedEvent();
                    return;
                }

                // Only part of the body has arrived, so reading continues into the same buffer at
                // the current offset.
                if( m_receivedSize < m_packetSize )
                {
                    try
                    {
                        m_socket.BeginReceive( recvBuf, m_receivedSize, recvBuf.Length - m_receivedSize, SocketFlags.None, Receive, recvBuf );
                    }
                    catch( SocketException )
                    {
                        DisconnectedEvent();
                        return;
                    }
                    catch( ObjectDisposedException )
                    {
                        DisconnectedEvent();
                        return;
                    }
                }
                else
                {
                    // The body is complete. With encryption on and keys ready, the body is
                    // decrypted. If the keys are not ready yet, the body is the peer's init
                    // packet.
                    if( m_bUseEncrypt )
                    {
                        if( m_cryptoGraphy.IsInitialized() )
                        {
                            // Decrypt picks its key from the receive counter and advances it. Both
                            // ends must therefore process messages in the same order for the key
                            // indexes to line up.
                            recvBuf = m_cryptoGraphy.Decrypt( recvBuf );

                            if( recvBuf != null )
                            {
                                Packet.PKS_PACKET packet = null;

                                if( m_bUseRawPacket )
                                {
                                    packet = PacketUtil.ConvertToRawPacket( recvBuf );
                                }
                                else
                                {
                                    packet = PacketUtil.ConvertToPacket( recvBuf );
                                }

                                // After a packet is delivered, no new receive is posted on this
                                // path. The next header read waits for a call to PostRecv.
                                if( packet != null )
                                {
                                    if( m_bInvoke )
                                    {
                                        ThreadPool.QueueUserWorkItem( m_client.ProcessPacket, packet );
                                    }
                                    else
                                    {
                                        lock( m_packetQueue )
                                        {
                                            m_packetQueue.Enqueue( packet );
                                        }
                                    }
                                }
                                else
                                {
                                    // A body that cannot be converted is dropped, and the next
                                    // header read is posted at once.
                                    PostRecv();
                                    return;
                                }
                            }
                            else
                            {
                                // A null result from Decrypt (bad length or a crypto failure) ends
                                // the connection through Disconnect, whose callback raises the
                                // disconnected event.
                                Disconnect();
                            }
                        }
                        else
                        {
                            // Responding end of the exchange: a client that is not the connector.
                            if( m_client != null && !m_bIsConnector )
                            {
                                // MakeInitPacket must run before Initialize, because it creates
                                // the key objects that Initialize mixes the peer's material into.
                                // Its result is this end's own fresh keys, wrapped, which are sent
                                // back afterwards. Example: the peer sent KA and this end
                                // generated KB, so both ends finish with KA xor KB in every slot.
                                byte[] clientInitPacket = m_cryptoGraphy.MakeInitPacket();

                                if( !m_cryptoGraphy.Initialize( recvBuf ) )
                                {
                                    Disconnect();
                                    return;
                                }

                                byte[] encryptSize = new byte[2];

                                Util.ShortToByteArr( (short)clientInitPacket.Length, encryptSize, 0 );

                                try
                                {
                                    m_socket.BeginSend( encryptSize, 0, encryptSize.Length, SocketFlags.None, null, null );
                                    m_socket.BeginSend( clientInitPacket, 0, clientInitPacket.Length, SocketFlags.None, null, null );
                                }
                                catch( SocketException )
                                {
                                    DisconnectedEvent();
                                }
                                catch( ObjectDisposedException )
                                {
                                    DisconnectedEvent();
                                }

                                // The initialized callback fires before the next receive is
                                // posted. It also runs if the send above failed.
                                if( m_initializedCallBack != null )
                                {
                                    m_initializedCallBack.Invoke();
                                }

                                PostRecv();
                            }
                            else
                            {
                                // Initiating end. Its keys were already created by MakeInitPacket
                                // in Listen, so Initialize only folds in the peer's reply.
                                if( m_cryptoGraphy.Initialize( recvBuf ) )
                                {
                                    if( m_initializedCallBack != null )
                                    {
                                        m_initializedCallBack.Invoke();
                                    }

                                    PostRecv();
                                }
                                else
                                {
                                    Disconnect();
                                    return;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without encryption, the body is converted and dispatched exactly as on
                        // the decrypted path.
                        Packet.PKS_PACKET packet = null;

                        if( m_bUseRawPacket )
                        {
                            packet = PacketUtil.ConvertToRawPacket( recvBuf );
                        }
                        else
                        {
                            packet = PacketUtil.ConvertToPacket( recvBuf );
                        }

                        if( packet != null )
                        {
                            if( m_bInvoke )
                            {
                                ThreadPool.QueueUserWorkItem( m_client.ProcessPacket, packet );
                            }
                            else
                            {
                                lock( m_packetQueue )
                                {
                                    m_packetQueue.Enqueue( packet );
                                }
                            }
                        }
                        else
                        {
                            PostRecv();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets the phase counters and posts a fresh 2-byte header read. The read is only posted
        /// while the socket reports itself connected. Exceptions other than socket or disposal
        /// errors are ignored.
        /// </summary>
        public void PostRecv()
        {
            if( m_socket == null )
            {
                return;
            }

            m_packetSize = 0;
            m_receivedSize = 0;

            byte[] buffer = new byte[2];

            try
            {
                if( m_socket.Connected )
                {
                    m_socket.BeginReceive( buffer, 0, 2, SocketFlags.None, Receive, buffer );
                }
            }
            catch( SocketException )
            {
                DisconnectedEvent();
            }
            catch( ObjectDisposedException )
            {
                DisconnectedEvent();
            }
            catch( Exception )
            {
            }
        }

        /// <summary>
        /// Reads and discards whole framed messages with blocking calls for as long as the socket
        /// reports bytes available. For each discarded message with encryption on, it advances the
        /// receive counter, so the next Decrypt still uses the key slot the sender used.
        /// </summary>
        public void RemovePacket()
        {
            if( m_socket == null )
            {
                return;
            }

            while( ( m_socket != null ) && ( m_socket.Available != 0 ) )
            {
                byte[] packetSize = new byte[2];

                int receivedSize = 0;
                while( receivedSize < 2 )
                {
                    try
                    {
                        receivedSize += m_socket.Receive( packetSize, receivedSize, 2 - receivedSize, SocketFlags.None );
                    }
                    catch( SocketException )
                    {
                        return;
                    }
                    catch( ObjectDisposedException )
                    {
                        return;
                    }
                }

                int nPacketSize = Util.ByteArrToShort( packetSize, 0 );
                // Unlike Receive, a zero length is accepted here and simply yields an empty body.
                if( nPacketSize < 0 )
                {
                    DisconnectedEvent();
                    return;
                }
                byte[] restPacket = new byte[nPacketSize];

                receivedSize = 0;

                while( receivedSize < nPacketSize )
                {
                    try
                    {
                        receivedSize += m_socket.Receive( restPacket, receivedSize, nPacketSize - receivedSize, SocketFlags.None );
                    }
                    catch( SocketException )
                    {
                        return;
                    }
                    catch( ObjectDisposedException )
                    {
                        return;
                    }
                }

                if( m_bUseEncrypt )
                {
                    m_cryptoGraphy.IncreaseReceiveSeed();
                }
            }
        }

        /// <summary>
        /// Returns the oldest queued packet, or null when none is waiting. Only connections with
        /// m_bInvoke false ever put packets here.
        /// </summary>
        public Packet.PKS_PACKET GetPacketFromQueue()
        {
            if( m_packetQueue.Count == 0 )
            {
                return null;
            }

            lock( m_packetQueue )
            {
                return m_packetQueue.Dequeue();
            }
        }

        /// <summary>
        /// Converts the packet with ConvertToByteBuff, whose first two bytes are the header slot.
        /// With encryption, everything after those two bytes is encrypted and the ciphertext length
        /// is written into them. Example: a 30-byte body pads to 32 bytes, giving a 34-byte buffer
        /// with a header of 32. Without encryption, the buffer is sent exactly as converted.
        /// </summary>
        public bool SendPacket( Packet.PKS_PACKET packet, bool bDispose = true )
        {
            if( m_socket == null )
            {
                return false;
            }

            if( !m_bAlive )
            {
                return false;
            }

            byte[] buffer;

            buffer = PacketUtil.ConvertToByteBuff( packet );

            try
            {
                if( m_bUseEncrypt )
                {
                    // Encrypting and sending inside one lock keeps the send counter and the order
                    // on the wire in step across threads.
                    lock( m_cryptoGraphy )
                    {
                        buffer = m_cryptoGraphy.Encrypt( buffer, 2 );
                        if( buffer != null )
                        {
                            Util.ShortToByteArr( (short)( buffer.Length -2 ), buffer, 0 );
                            if( ( buffer.Length - 2 ) <= short.MaxValue )
                            {
                                m_socket.BeginSend( buffer, 0, buffer.Length, SocketFlags.None, null, null );
                            }
                        }
                    }
                }
                else
                {
                    if( ( buffer.Length - 2 ) <= short.MaxValue )
                    {
                        m_socket.BeginSend( buffer, 0, buffer.Length, SocketFlags.None, null, null );
                    }
                }
            }
            catch( SocketException )
            {
                DisconnectedEvent();
                return false;
            }
            catch( ObjectDisposedException )
            {
                DisconnectedEvent();
                return false;
            }

            // Returns false when encryption failed or the body is too long for the 2-byte header,
            // and the packet is not disposed in that case. On success, the packet is disposed only
            // if bDispose is set.
            if( buffer == null || ( buffer.Length - 2 ) > short.MaxValue )
            {
                return false;
            }

            if( bDispose )
            {
                packet.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Blocking variant of SendPacket. It first drains unread inbound data through
        /// RemovePacket, and it always disposes the packet when it succeeds.
        /// </summary>
        public bool SendPacketSync( Packet.PKS_PACKET packet )
        {
            if( m_socket == null )
            {
                return false;
            }

            if( !m_bAlive )
            {
                return false;
            }

            RemovePacket();

            byte[] buffer;

            buffer = PacketUtil.ConvertToByteBuff( packet );

            try
            {
                if( m_bUseEncrypt )
                {
                    lock( m_cryptoGraphy )
                    {
                        buffer = m_cryptoGraphy.Encrypt( buffer, 2 );
                        if( buffer != null )
                        {
                            Util.ShortToByteArr( (short)(buffer.Length - 2), buffer, 0 );
                            if( ( buffer.Length - 2 ) <= short.MaxValue )
                            {
                                m_socket.Send( buffer, 0, buffer.Length, SocketFlags.None );
                            }
                        }
                    }
                }
                else
                {
                    if( ( buffer.Length - 2 ) <= short.MaxValue )
                    {
                        m_socket.Send( buffer, 0, buffer.Length, SocketFlags.None );
                    }
                }
            }
            catch( SocketException )
            {
                DisconnectedEvent();
                return false;
            }
            catch( ObjectDisposedException )
            {
                DisconnectedEvent();
                return false;
            }

            if( buffer == null || ( buffer.Length - 2 ) > short.MaxValue )
            {
                return false;
            }

            packet.Dispose();

            return true;
        }

        /// <summary>
        /// The caller passes a body without a header. The whole array is encrypted if encryption is
        /// on, then sent as a separate 2-byte length followed by the body. Bodies longer than
        /// short.MaxValue bytes are refused with false.
        /// </summary>
        public bool SendRawPacket( byte[] raw )
        {
            if( m_socket == null )
            {
                return false;
            }

            if( !m_bAlive )
            {
                return false;
            }

            try
            {
                if( m_bUseEncrypt )
                {
                    lock( m_cryptoGraphy )
                    {
                        raw = m_cryptoGraphy.Encrypt( raw );

                        if( raw != null && raw.Length <= short.MaxValue )
                        {
                            byte[] packetSize = new byte[2];
                            Util.ShortToByteArr( (short)raw.Length, packetSize, 0 );
                            
                            m_socket.BeginSend( packetSize, 0, packetSize.Length, SocketFlags.None, null, null );
                            m_socket.BeginSend( raw, 0, raw.Length, SocketFlags.None, null, null );
                        }
                    }
                }
                else
                {
                    if( raw.Length <= short.MaxValue )
                    {
                        byte[] packetSize = new byte[2];
                        Util.ShortToByteArr( (short)raw.Length, packetSize, 0 );

                        m_socket.BeginSend( packetSize, 0, packetSize.Length, SocketFlags.None, null, null );
                        m_socket.BeginSend( raw, 0, raw.Length, SocketFlags.None, null, null );
                    }
                }
            }
            catch( SocketException )
            {
                DisconnectedEvent();
                return false;
            }
            catch( ObjectDisposedException )
            {
                DisconnectedEvent();
                return false;
            }

            if( raw == null || raw.Length > short.MaxValue )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends 256 zero bytes with no length header.
        /// </summary>
        public void SendTest()
        {
            if( m_socket == null )
            {
                return;
            }

            if( !m_bAlive )
            {
                return;
            }

            byte[] raw = new byte[256];

            try
            {
                m_socket.BeginSend( raw, 0, raw.Length, SocketFlags.None, null, null );
            }
            catch( SocketException )
            {
                DisconnectedEvent();
            }
            catch( ObjectDisposedException )
            {
                DisconnectedEvent();
            }
        }

        /// <summary>
        /// Starts a graceful asynchronous disconnect without reusing the socket. Clearing m_bAlive
        /// first stops new sends at once, and the cleanup itself happens in DisconnectCallback.
        /// </summary>
        public void Disconnect()
        {
            if( m_socket == null )
            {
                return;
            }

            bool bRaise = m_bAlive; // DisconnectedEvent may have raised it already
            m_bAlive = false;

            try
            {
                m_socket.BeginDisconnect( false, DisconnectCallback, bRaise );
            }
            catch( NullReferenceException )
            {
            }
            catch( ObjectDisposedException )
            {
            }
        }

        /// <summary>
        /// Raises the disconnected callback only if Disconnect found the connection still alive. It
        /// then closes the socket and drops every reference. After this, each method that checks
        /// m_socket returns immediately.
        /// </summary>
        public void DisconnectCallback( IAsyncResult ar )
        {
            if( m_disconnectedCallBack != null && (bool)ar.AsyncState )
            {
                m_disconnectedCallBack.Invoke();
            }

            if( m_socket != null )
            {
                m_socket.Close();
            }
            m_socket = null;

            if( m_packetQueue != null )
            {
                m_packetQueue.Clear();
            }
            m_packetQueue = null;

            m_initializedCallBack = null;
            m_disconnectedCallBack = null;

            PacketUtil = null;

            m_client = null;

            m_cryptoGraphy = null;
        }

        /// <summary>
        /// Raises the callback only on the first transition from alive. The socket stays open until
        /// Disconnect is called.
        /// </summary>
        private void DisconnectedEvent()
        {
            if( m_bAlive ) // prevent multiple call
            {
                m_bAlive = false;

                if( m_disconnectedCallBack != null )
                {
                    m_disconnectedCallBack.Invoke();
                }
            }
        }

        public bool IsAlive()
        {
            return m_bAlive;
        }

        /// <summary>
        /// Returns an empty string when there is no socket or the endpoint cannot be read; every
        /// exception is swallowed.
        /// </summary>
        public string GetRemoteEndPointIP()
        {
            if( m_socket == null )
            {
                return "";
            }

            string ip = "";

            try
            {
                ip = ( (IPEndPoint)m_socket.RemoteEndPoint ).Address.ToString();
            }
            catch( Exception )
            {
            }

            return ip;
        }

        /// <summary>
        /// Returns 0 when there is no socket or the endpoint cannot be read.
        /// </summary>
        public int GetRemoteEndPointPort()
        {
            if( m_socket == null )
            {
                return 0;
            }

            int port = 0;

            try
            {
                port = ( (IPEndPoint)m_socket.RemoteEndPoint ).Port;
            }
            catch( Exception )
            {
            }

            return port;
        }

        /// <summary>
        /// Same rules as GetRemoteEndPointIP, applied to the local endpoint.
        /// </summary>
        public string GetLocalEndPointIP()
        {
            if( m_socket == null )
            {
                return "";
            }

            string ip = "";

            try
            {
                ip = ( (IPEndPoint)m_socket.LocalEndPoint ).Address.ToString();
            }
            catch( Exception )
            {
            }

            return ip;
        }

        /// <summary>
        /// Same rules as GetRemoteEndPointPort, applied to the local endpoint.
        /// </summary>
        public int GetLocalEndPointPort()
        {
            if( m_socket == null )
            {
                return 0;
            }

            int port = 0;

            try
            {
                port = ( (IPEndPoint)m_socket.LocalEndPoint ).Port;
            }
            catch( Exception )
            {
            }

            return port;
        }
    }
}
