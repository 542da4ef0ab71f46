/*
 * Carries UDP traffic with peers on the local network through WifiData channels. One channel sends
 * to the broadcast address, one is bound to the given port and receives, and a list holds one
 * sending channel per peer IP and port. Nothing is received until InitClient runs; it creates
 * missing channels and starts the receive loop only when the listening endpoint is first created.
 * Connected and Removed maintain the peer list and the Send methods pick channels from it.
 * Received packets reach the overridable ProcessPacket on the thread pool or wait in a queue read
 * by GetPacketFromQueue. Methods here touch the peer list only under a lock on the list itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using NetworkLibrary;

namespace NetworkLibrary.Server
{
    public class WifiClient
    {
        /// <summary>
        /// Peer channels used only for sending. Connected keeps entries unique by address string
        /// and port.
        /// </summary>
        public List<WifiData> m_lstwdConnection = new List<WifiData>();

        public WifiData wdBroadCast;
        public WifiData wdListen;

        private bool m_bInvoke;
        private Packet m_packetType;

        public void InitClient(bool bInvoke, Packet packetType, int iClientPort)
        {
            m_bInvoke = bInvoke;
            m_packetType = packetType;

            if (wdBroadCast == null)
            {
                // Both shared channels use this object's OnDisconnected and ProcessPacket, so a
                // failure or a packet on either channel reaches the same overrides.
                wdBroadCast = new WifiData(bInvoke, packetType, iClientPort,OnDisconnected, ProcessPacket);
            }
            if (wdBroadCast.udpClient == null)
            {
                //콜백함수 리스너, 브로드캐스트 나누어주기 (수신부로부터 전송받을때,
                wdBroadCast.udpClient = new UdpClient();
                wdBroadCast.udpClient.EnableBroadcast = true;
            }
            if (wdBroadCast.ipEndPoint == null)
            {
                wdBroadCast.ipEndPoint = new IPEndPoint(IPAddress.Broadcast, iClientPort);
            }
            else
            {
                // On a repeat call the existing endpoint object is updated in place rather than
                // replaced.
                wdBroadCast.ipEndPoint.Address = IPAddress.Broadcast;
                wdBroadCast.ipEndPoint.Port = iClientPort;
            }

            if (wdListen == null)
            {
                wdListen = new WifiData(bInvoke, packetType, iClientPort, OnDisconnected, ProcessPacket);
            }
            if (wdListen.udpClient == null)
            {
                //콜백함수 리스너, 브로드캐스트 나누어주기 (수신부로부터 전송받을때,
                wdListen.udpClient = new UdpClient();
                wdListen.udpClient.EnableBroadcast = true;
                // ReuseAddress is set before Bind so other sockets on the host can bind the same
                // port.
                wdListen.udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            }
            // Bind and Listen happen only when the endpoint is first created. A later call
            // rewrites the address and port fields but leaves the socket bound where it first was.
            if (wdListen.ipEndPoint == null)
            {
                wdListen.ipEndPoint = new IPEndPoint(IPAddress.Any, iClientPort);
                wdListen.udpClient.Client.Bind(wdListen.ipEndPoint);
                wdListen.Listen();
            }
            else
            {
                wdListen.ipEndPoint.Address = IPAddress.Any;
                wdListen.ipEndPoint.Port = iClientPort;
            }
        }

        public void Close()
        {
            if (wdBroadCast != null)
            {
                wdBroadCast.Close();
                wdBroadCast = null;
            }

            // Peer channels are closed between the two shared channels, and the list is emptied.
            CloseSendData();

            if (wdListen != null)
            {
                wdListen.Close();
                wdListen = null;
            }
        }

        public void CloseSendData()
        {
            lock (m_lstwdConnection)
            {
                for (int i = 0; i < m_lstwdConnection.Count; i++)
                {
                    WifiData wdClient = m_lstwdConnection[i];
                    if (wdClient != null)
                    {
                        wdClient.Close();
                    }
                }
                m_lstwdConnection.Clear();
            }
        }

        public virtual void OnDisconnected()
        {
        }

        public virtual void ProcessPacket(Packet.PKS_PACKET packet) { }

        public Packet.PKS_PACKET GetPacketFromQueue()
        {
            if(wdListen == null)
            {
                return null;
            }
            return wdListen.GetPacketFromQueue();
        }

        public void ProcessPacket(object packetobj)
        {
            // This overload is the Action<object> target handed to WifiData, which runs it on the
            // thread pool. It casts the object back and forwards it to the virtual overload.
            ProcessPacket((Packet.PKS_PACKET)packetobj);
        }


        public void Connected(string ip,int port)
        {
            lock (m_lstwdConnection)
            {
                WifiData clientData = null;

                bool bExist = false;
                for (int i = 0; i < m_lstwdConnection.Count; i++)
                {
                    clientData = m_lstwdConnection[i];
                    if(clientData != null)
                    {
                        // Matching uses the address's string form plus the port, so a repeated
                        // announcement of the same pair adds nothing.
                        if((clientData.ipEndPoint.Address.ToString() == ip)&&(clientData.ipEndPoint.Port == port))
                        {
                            bExist = true;
                            break;
                        }
                    }
                }

                if(!bExist)
                {
                    // The new peer's UdpClient is never bound or listened on and only sends to the
                    // endpoint built from ip and port. ip must parse as an address, or
                    // IPAddress.Parse throws.
                    clientData = new WifiData(m_bInvoke, m_packetType, port, OnDisconnected, ProcessPacket);
                    clientData.udpClient = new UdpClient();
                    clientData.udpClient.EnableBroadcast = true;
                    clientData.ipEndPoint = new IPEndPoint(IPAddress.Parse(ip), port);
                    m_lstwdConnection.Add(clientData);
                }
            }
        }

        public void Removed(string ip, int port)
        {
            lock (m_lstwdConnection)
            {
                WifiData clientData = null;

                for (int i = 0; i < m_lstwdConnection.Count; i++)
                {
                    clientData = m_lstwdConnection[i];
                    if (clientData != null)
                    {
                        if ((clientData.ipEndPoint.Address.ToString() == ip) && (clientData.ipEndPoint.Port == port))
                        {
                            // Only the first matching entry is closed and taken out.
                            clientData.Close();
                            m_lstwdConnection.RemoveAt(i);
                            break;
                        }
                    }
                }
            }
        }

        public void SendBroadCast(Packet.PKS_PACKET packet)
        {
            if (wdBroadCast == null)
            {
                return;
            }

            wdBroadCast.SendPacket(packet);
        }

        public void SendPacket(Packet.PKS_PACKET packet, string ip)
        {
            lock (m_lstwdConnection)
            {
                WifiData data = null;

                for (int i = 0; i < m_lstwdConnection.Count; i++)
                {
                    data = m_lstwdConnection[i];
                    if(data != null)
                    {
                        // Matching is by address only, so when one IP has several ports, the
                        // earliest entry in the list receives the packet.
                        if(data.ipEndPoint.Address.ToString() == ip)
                        {
                            data.SendPacket(packet);
                            break;
                        }
                    }
                }
            }
        }

        public void SendPacketAll(Packet.PKS_PACKET packet)
        {
            lock (m_lstwdConnection)
            {
                WifiData data = null;

                for (int i = 0; i < m_lstwdConnection.Count; i++)
                {
                    data = m_lstwdConnection[i];
                    if (data != null)
                    {
                        // Passing false keeps the packet undisposed across peers. It is
                        // disposed once after the loop, even when the list is empty.
                        data.SendPacket(packet, false);
                    }
                }
                packet.Dispose();
            }
        }

        public int GetConnectionCount()
        {
            int count = 0;
            lock (m_lstwdConnection)
            {
                count = m_lstwdConnection.Count;
            }
            return count;
        }

    }
}
