/*
 * Opens a TCP listener on the given IPv4 address and port at construction and accepts clients
 * asynchronously. AcceptClient starts the accept loop. Each completion in AcceptCallBack wraps the
 * new socket through the overridable InstantiateClient and then posts another accept. Close begins
 * an asynchronous disconnect whose callback closes the listening socket, or closes it at once when
 * the disconnect is refused. OnInitialized, Update and ExitApplication are empty hooks for
 * subclasses.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net;
using NetworkLibrary;

namespace NetworkLibrary.Server
{
    public class Server
    {
        protected string m_serverIP;
        protected int m_serverPort;

        protected Socket m_serverSocket;

        protected Packet m_packetType;

        bool m_bBlocking;//make blocking socket

        public Server(string serverIP, int serverPort, Packet packetType, int backlog, bool bBlocking = false)
        {
            m_serverIP = serverIP;
            m_serverPort = serverPort;
            m_packetType = packetType;
            m_bBlocking = bBlocking;

            // Socket errors inside OpenListeningSocket are logged and swallowed, so the object is
            // still built when binding or listening fails.
            OpenListeningSocket(backlog);
            Log.PrintLog("Server Initialized");
        }

        public virtual void OnInitialized()
        {
        }

        public virtual void Update()
        {
        }

        public virtual void ExitApplication()
        {
        }

        public void Close()
        {
            try
            {
                m_serverSocket.BeginDisconnect(false, new AsyncCallback(DisconnectCallback), null);
            }
            catch (NullReferenceException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {//a listening socket may refuse to disconnect, close it here
                m_serverSocket.Close();
            }
        }

        public void DisconnectCallback(IAsyncResult ar)
        {
            m_serverSocket.Close();
        }

        public void OpenListeningSocket(int backlog)
        {
            try
            {
                m_serverSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IPAddress localAddr = IPAddress.Parse(m_serverIP);
                IPEndPoint localEndPoint = new IPEndPoint(localAddr, m_serverPort);
                m_serverSocket.Bind(localEndPoint);
                m_serverSocket.Blocking = m_bBlocking;
                m_serverSocket.Listen(backlog);
            }
            catch (SocketException e)
            {
                Log.PrintError(e.ToString());
                return;
            }
            Log.PrintLog("Server Socket Initializing Success");
        }
        
        public virtual void AcceptCallBack(IAsyncResult ar)
        {
            Socket serverSocket = (Socket)ar.AsyncState;

            try
            {
                Socket clientSocket = serverSocket.EndAccept(ar);
                clientSocket.Blocking = m_bBlocking;

                Client client = InstantiateClient(clientSocket);
                // A null Client means InstantiateClient declined the socket, so the socket is
                // disconnected and closed rather than kept.
                if (client == null)
                {//Max Connection, disconnect
                    clientSocket.Disconnect(false);
                    clientSocket.Close();
                }
            }
            catch (SocketException E)
            {
                Log.PrintError("SocketException Error : " + E.Message);
            }
            catch (ObjectDisposedException E)
            {
                Log.PrintError("ObjectDisposedException Error (socket closed!!) : " + E.Message);
            }
            // This runs after success and after either caught exception, so each completed accept
            // is replaced by a new pending one, until Close has closed the socket.
            try
            {
                m_serverSocket.BeginAccept(new AsyncCallback(AcceptCallBack), m_serverSocket);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        //Client 생성하는 시점을 조절할수 있도록 분리
        public virtual Client InstantiateClient(Socket socket)
        {
            return new Client(socket, m_packetType);
        }

        //최초 클라이언트 접속을 기다림
        public void AcceptClient()
        {
            // Ten accepts are posted at once, and because each completion posts another, ten stay
            // pending.
            for (int i = 0; i < 10; i++)
            {
                m_serverSocket.BeginAccept(new AsyncCallback(AcceptCallBack), m_serverSocket);
            }
        }
    }
}
