/*
 * Keeps one live Client per login id in static shared state. Adding an id that is already present
 * records the earlier client in a close list, disconnects it and puts the new client in its place.
 * RemoveDupleClient lets the close path tell a displaced client from one leaving normally.
 * Initialize must run first, since it creates both collections.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using NetworkLibrary;


namespace NetworkLibrary.Server
{
    /*
	 * 접속 ID 기준으로 한개의 ID에 대해서만 접속 유지
	 * 이전에 접속하고 있던 사람은 접속 종료
	 */
    public class DupleChecker
    {
        private static Dictionary<string, Client> clientDic;
        private static List<Client> closeClientList;

        public static void Initialize()
        {
            Log.PrintLog("Duple Checker Initialized");

            clientDic = new Dictionary<string, Client>();
            closeClientList = new List<Client>();
        }

        public static void AddClient(string id, Client client)
        {
            // TryGetValue leaves pastClient null when the id is absent, which selects the plain
            // Add branch below. The lookup and the write share one lock.
            lock (clientDic)
            {
                Client pastClient;
                clientDic.TryGetValue(id, out pastClient);
                if (pastClient != null)
                {
                    lock (closeClientList)
                    {
                        closeClientList.Add(pastClient);
                    }

                    pastClient.Disconnect();

                    clientDic[id] = client;
                }
                else
                {
                    clientDic.Add(id, client);
                }
            }
        }

        public static void RemoveClient(string id)
        {
            // Null or empty ids return at once and leave the map unchanged.
            if ((id == null)||(id == ""))
            {
                return;
            }

            lock (clientDic)
            {
                if (clientDic.ContainsKey(id))
                {
                    clientDic.Remove(id);
                }
            }
        }

        /// <summary>
        /// Answers true only once per displaced client, because the match is taken out of the list
        /// as it is found.
        /// </summary>
        public static bool RemoveDupleClient(Client client)
        {
            lock (closeClientList)
            {
                if (closeClientList.Contains(client))
                {
                    closeClientList.Remove(client);
                    return true;
                }
            }
            return false;
        }
    }
}
