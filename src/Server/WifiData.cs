/*
 * Wraps one UDP channel: a UdpClient, the endpoint it sends to, an alive flag and a receive path.
 * Listen starts a loop in which Receive ends each read and turns the bytes into a packet through
 * the Packet instance given at construction. Requests with SUP and SUB both zero get a reply
 * carrying the sender's IP and this channel's port. Other packets go to the callback on the thread
 * pool or to a queue, and then the next read starts. Both send methods refuse once the channel is
 * not alive. Socket errors go through DisconnectedEvent, which raises the disconnect callback at
 * most once, and helper methods list local IPv4 addresses.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Collections;
using NetworkLibrary;
using NetworkLibrary.PacketType;

namespace NetworkLibrary.Server
{
    public class WifiData
    {
        /// <summary>
        /// Reply to a discovery request, carrying the requester's address as seen here and this
        /// channel's port.
        /// </summary>
        private class WIFI_SERVER_C_FIND_IP : Packet.PKS_PACKET 
        {
            public PString strIP = new PString();
            public PInteger iPort = new PInteger();

            public WIFI_SERVER_C_FIND_IP(): base(0,1,2)
            {
                int iIndex = 0;
                fields[iIndex++] = strIP;
                fields[iIndex++] = iPort;
            }
        }

        public UdpClient udpClient;
        /// <summary>
        /// This field is also the ref argument of EndReceive, so after each read it holds the last
        /// sender's address and port, and later sends from this object go there.
        /// </summary>
        public IPEndPoint ipEndPoint;

        /// <summary>
        /// Starts true. Disconnect and DisconnectedEvent clear it, after which both send methods
        /// return false without sending.
        /// </summary>
        private bool m_bAlive;

        private bool m_bInvoke;
        private Queue<Packet.PKS_PACKET> m_packetQueue;

        private Action m_disconnectedCallBack;

        Packet PacketUtil;
        private Action<object> m_packetCallback;

        //나에게서 다른쪽에 붙을때 사용
        int m_iWifiPort;

        public WifiData(bool bInvoke, Packet packetType, int iPort, Action disconnectedCallBack, Action<object> packetCallBack)
        {
            m_bInvoke = bInvoke;
            PacketUtil = packetType;

            m_iWifiPort = iPort;

            m_bAlive = true;

            m_packetQueue = new Queue<Packet.PKS_PACKET>();

            m_disconnectedCallBack = disconnectedCallBack;
            m_packetCallback = packetCallBack;
        }

        public void Close()
        {
            if(udpClient != null)
            {
                udpClient.Close();
                udpClient = null;
            }
            ipEndPoint = null;
        }

        public void Listen()
        {
            // This array only travels as async state. EndReceive returns a new array holding the
            // whole datagram, so this array's size does not limit what is read.
            byte[] rawPacketBuff = new byte[2];
            try
            {
                udpClient.BeginReceive(Receive, rawPacketBuff);
            }
            catch (SocketException e)
            {
                DisconnectedEvent();
            }
            catch (ObjectDisposedException e)
            {
                DisconnectedEvent();
            }
            
        }

        public void Receive(IAsyncResult ar)
        {
            byte[] packetByte = (byte[])ar.AsyncState;

            try
            {
                // Once Close has dropped the channel, the method returns without starting
                // another read, which ends the loop.
                if (udpClient != null)
                {
                    packetByte = udpClient.EndReceive(ar, ref ipEndPoint);
                    // An empty datagram is treated like a lost connection and also ends the loop.
                    if (packetByte == null || packetByte.Length == 0)
                    {
                        DisconnectedEvent();
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            catch (SocketException e)
            {
                DisconnectedEvent();
                return;
            }
            catch (ObjectDisposedException e)
            {
                DisconnectedEvent();
                return;
            }

            Packet.PKS_PACKET packet = PacketUtil.ConvertToPacket(packetByte);
            if (packet != null)
            {
                //SYSTEM MESSAGE
                if((packet.GetSUP() == 0)&&(packet.GetSUB() == 0))
                {
                    // The sender's address is checked against this host's own IPv4 addresses, so
                    // the host does not answer its own broadcast.
                    if (!existNetworkIPAddress(ipEndPoint.Address.ToString()))
                    {
                        string strIP = ipEndPoint.Address.ToString();
                        if (!String.IsNullOrEmpty(strIP))
                        {
                            WIFI_SERVER_C_FIND_IP wifiPacket = new WIFI_SERVER_C_FIND_IP();
                            wifiPacket.strIP.str = strIP;
                            wifiPacket.iPort.n = m_iWifiPort;
                            // The reply goes to the sender's IP but at m_iWifiPort, not at the
                            // port the request came from.
                            SendPacketHostName(wifiPacket, strIP,m_iWifiPort);
                        }
                    }
                }
                else if (m_bInvoke)
                {
                    // Thread-pool delivery runs callbacks concurrently, so packets may be handled
                    // out of arrival order.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(m_packetCallback), packet);
                }
                else
                {
                    // Without bInvoke, packets wait here until GetPacketFromQueue takes them.
                    lock (m_packetQueue)
                    {
                        m_packetQueue.Enqueue(packet);
                    }
                }
            }

            // The next read starts even when conversion gave null, so an unparseable datagram is
            // dropped rather than stopping the loop. A Close meanwhile ends it.
            try
            {
                udpClient.BeginReceive(Receive, packetByte);
            }
            catch (NullReferenceException)
            {
            }
            catch (ObjectDisposedException)
            {
                DisconnectedEvent();
            }
        }

        /// <summary>
        /// Returns one packet per call, oldest first, or null when the queue is empty.
        /// </summary>
        public Packet.PKS_PACKET GetPacketFromQueue()
        {
            Packet.PKS_PACKET packet;
            lock (m_packetQueue)
            {
                if (m_packetQueue.Count == 0)
                {
                    return null;
                }
                packet = m_packetQueue.Dequeue();
            }
            return packet;
        }

        /// <summary>
        /// Pass bDispose false to send one packet on several channels and dispose it yourself.
        /// </summary>
        public bool SendPacket(Packet.PKS_PACKET packet, bool bDispose = true)
        {
            if (!m_bAlive)
            {
                return false;
            }

            byte[] convertedBytePacket = PacketUtil.ConvertToRawByteBuff(packet);
            // Only buffers up to 32769 bytes are sent: 32769 minus 2 gives 32767 and passes, while
            // 32770 does not. An oversized packet is not sent, and the method returns false.
            try
            {
                //UDP 최대 패킷 사이즈 체크 PacketHeaderSize를 더하니까 32767넘어감 ㅡㅡ;;
                if ((convertedBytePacket.Length - 2) <= short.MaxValue)
                {
                    // No completion callback is given, so only errors thrown while starting the
                    // send reach the catch blocks.
                    udpClient.BeginSend(convertedBytePacket, convertedBytePacket.Length, ipEndPoint, null, null);
                }
            }
            catch (SocketException e)
            {
                DisconnectedEvent();
                return false;
            }
            catch (ObjectDisposedException e)
            {
                DisconnectedEvent();
                return false;
            }

            if ((convertedBytePacket.Length - 2) > short.MaxValue)
            {
                return false;
            }

            if (bDispose)
            {
                packet.Dispose();
            }

            return true;
        }

        /// <summary>
        /// Uses the same alive and size checks as SendPacket but sends to an explicit ip and port,
        /// and always disposes the packet once the send is started.
        /// </summary>
        private bool SendPacketHostName(Packet.PKS_PACKET packet, string ip,int port)
        {
            if (!m_bAlive)
            {
                return false;
            }

            byte[] convertedBytePacket = PacketUtil.ConvertToRawByteBuff(packet);
            try
            {
                //UDP 최대 패킷 사이즈 체크 PacketHeaderSize를 더하니까 32767넘어감 ㅡㅡ;;
                if ((convertedBytePacket.Length - 2) <= short.MaxValue)
                {
                    udpClient.BeginSend(convertedBytePacket, convertedBytePacket.Length, ip,port,null, null);
                }
            }
            catch (SocketException e)
            {
                DisconnectedEvent();
                return false;
            }
            catch (ObjectDisposedException e)
            {
                DisconnectedEvent();
                return false;
            }

            packet.Dispose();

            return true;
        }

        public void Disconnect()
        {
            // Clearing the flag first means later socket errors do not fire the disconnect
            // callback through DisconnectedEvent.
            m_bAlive = false;
            try
            {
                udpClient.Close();
            }
            catch (NullReferenceException e)
            {
            }
            catch (ObjectDisposedException e)
            {
            }
        }

        public void DisconnectCallback(IAsyncResult ar)
        {
            udpClient.Close();
            if (m_disconnectedCallBack != null)
            {
                m_disconnectedCallBack();
            }
        }

        private void DisconnectedEvent()
        {
            // The flag check makes the callback fire at most once per channel.
            if (m_bAlive)
            {
                m_bAlive = false;
                if (m_disconnectedCallBack != null)
                {
                    m_disconnectedCallBack();
                }
            }
        }

        public bool IsAlive()
        {
            return m_bAlive;
        }

        public string FindUdpEndpoint(IPEndPoint groupEP)
        {
            byte[] groupIpByte = groupEP.Address.GetAddressBytes();

            List<stInetAddress> lstInetAddress = GetInetAddress(AddressFamily.InterNetwork);
            for (int i = 0; i < lstInetAddress.Count; i++)
            {
                stInetAddress addr = lstInetAddress[i];

                byte[] ipByte = addr.address.GetAddressBytes();
                byte[] maskByte = addr.IPv4Mask.GetAddressBytes();

                bool bCheckNet = true;
                for (int j = 0; j < maskByte.Length; j++)
                {
                    if (maskByte[j] != 255)
                    {
                        break;
                    }

                    if (ipByte[j] != groupIpByte[j])
                    {
                        bCheckNet = false;
                        break;
                    }
                }
                if (bCheckNet)
                {
                    return addr.address.ToString();
                }
            }
            return null;
        }

        public List<stInetAddress> GetInetAddress(AddressFamily family)
        {
            List<stInetAddress> lstInetAddress = new List<stInetAddress>();

            System.Net.NetworkInformation.NetworkInterface[] nicArr = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

            foreach (System.Net.NetworkInformation.NetworkInterface adapter in nicArr)
            {
                foreach (System.Net.NetworkInformation.UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                {
                    // Loopback is excluded by comparing string forms, which drops only the address
                    // that IPAddress.Loopback prints as.
                    if (ip.Address.AddressFamily == family && IPAddress.Loopback.ToString() != ip.Address.ToString())
                    {
                        stInetAddress stAddr;
                        stAddr.address = ip.Address;
                        stAddr.IPv4Mask = ip.IPv4Mask;
                        lstInetAddress.Add(stAddr);
                    }
                }
            }
            return lstInetAddress;
        }

        public struct stInetAddress
        {
            public IPAddress address;
            public IPAddress IPv4Mask;
        }

        /// <summary>
        /// Uses the DNS host entry for this machine's name, so only the IPv4 addresses that
        /// resolution returns are checked.
        /// </summary>
        private bool existNetworkIPAddress(string strIP)
        {
            IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());

            foreach (IPAddress ip in ipEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    if(ip.ToString() == strIP)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// When there are several IPv4 addresses the last one listed wins, and when there are none
        /// the result is an empty string.
        /// </summary>
        public static string getNetworkIPAddress()
        {
            string ip_str = "";
            IPHostEntry ipEntry = Dns.GetHostEntry(Dns.GetHostName());

            foreach (IPAddress ip in ipEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    ip_str = ip.ToString();
                }
            }
            

            return ip_str;
        }
    }
}
