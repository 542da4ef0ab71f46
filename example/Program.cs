/*
 * The library in use: a chat server on 127.0.0.1 whose clients answer each chat packet, and a
 * connection that sends each word of the command line and prints each reply.
 *     dotnet run --project example -- [--port N] hello world
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using NetworkLibrary;
using NetworkLibrary.PacketType;
using NetworkLibrary.Server;

namespace NetworkLibrary.Example
{
    /// <summary>
    /// Wire type SUP 1, SUB 1, carrying one string. ChatPacketType maps those numbers back to this
    /// class when bytes arrive.
    /// </summary>
    public class ChatPacket : Packet.PKS_PACKET
    {
        public PString text = new PString();

        /// <summary>
        /// Putting text in slot 0 is what lets Packet write it after the four-byte header and read
        /// it back.
        /// </summary>
        public ChatPacket() : base( 1, 1, 1 )
        {
            fields[0] = text;
        }
    }

    // the packets of this application
    public class ChatPacketType : Packet
    {
        /// <summary>
        /// Only SUP 1, SUB 1 is known. For any other pair this null makes ConvertToPacket return
        /// null too.
        /// </summary>
        public override PKS_PACKET CreatePacket( int sup, int sub )
        {
            if( sup == 1 && sub == 1 )
            {
                return new ChatPacket();
            }
            return null;
        }
    }

    public class ChatClient : Client
    {
        public ChatClient( Socket socket, Packet packetType ) : base( socket, packetType )
        {
        }

        /// <summary>
        /// Answers on the same connection with the text prefixed, so "hello" comes back as "reply:
        /// hello". The cast holds because ChatPacketType creates no other class. Client posts the
        /// next read after this returns.
        /// </summary>
        public override void ProcessPacket( Packet.PKS_PACKET packet )
        {
            ChatPacket reply = new ChatPacket();
            reply.text.str = "reply: " + ( (ChatPacket)packet ).text.str;
            m_connection.SendPacket( reply );
        }
    }

    public class ChatServer : NetworkLibrary.Server.Server
    {
        /// <summary>
        /// Serves only on the loopback address, decoding what each client sends with
        /// ChatPacketType.
        /// </summary>
        public ChatServer( int port ) : base( "127.0.0.1", port, new ChatPacketType(), 10 )
        {
        }

        public override Client InstantiateClient( Socket socket )
        {
            // Each accepted socket becomes a ChatClient, whose base constructor starts it
            // listening.
            return new ChatClient( socket, m_packetType );
        }
    }

    public static class Program
    {
        public static int Main( string[] args )
        {
            List< string > words = new List< string >( args );
            // With "--port 9200 hello world", the port becomes 9200 and both option words are
            // removed, leaving hello and world to send. A trailing "--port" with no value is sent
            // as a word and 9100 stays. A value that is not a number makes int.Parse throw.
            int port = 9100;
            int option = words.IndexOf( "--port" );
            if( option >= 0 && option + 1 < words.Count )
            {
                port = int.Parse( words[option + 1] );
                words.RemoveRange( option, 2 );
            }

            ChatServer server = new ChatServer( port );
            // Accepting starts before the client socket below connects to the same port.
            server.AcceptClient();

            Socket socket = new Socket( AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp );
            socket.Connect( "127.0.0.1", port );

            ManualResetEventSlim initialized = new ManualResetEventSlim();
            // Uses the same three flags as the server's Client, so both ends take part in the
            // handshake.
            Connection connection = new Connection( socket, new ChatPacketType(), () => Log.PrintLog( "Disconnected" ), false, true, false );
            connection.SetInitializedCallBack( initialized.Set );
            connection.Listen();
            // The callback set above fires once the handshake completes. No handshake within five
            // seconds ends the run with exit code 1.
            if( !initialized.Wait( 5000 ) )
            {
                Log.PrintError( "No handshake" );
                return 1;
            }

            foreach( string word in words )
            {
                ChatPacket chat = new ChatPacket();
                chat.text.str = word;
                connection.SendPacket( chat );

                Packet.PKS_PACKET reply = null;
                // Polls the queue for up to five seconds. The lambda stores the packet it finds so
                // the loop can print it.
                if( !SpinWait.SpinUntil( () => ( reply = connection.GetPacketFromQueue() ) != null, 5000 ) )
                {
                    Log.PrintError( "No reply" );
                    return 1;
                }
                // The next read is posted only after the reply is taken, so one reply is handled
                // per word.
                connection.PostRecv();
                Console.WriteLine( ( (ChatPacket)reply ).text.str );
            }

            connection.Disconnect();
            server.Close();
            return 0;
        }
    }
}
