using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RCF;

namespace RCFserver
{
    /// <summary>
    /// Accepts radio clients, checks each line they send with Auth.CanUseCommand and runs the
    /// allowed ones. Commands are handled one at a time under handleClientLock, since Auth's
    /// checks change the server's and the clients' state. The client list is also the wait-to-tune
    /// line: the client at its front is the tuner.
    /// </summary>
    public class RadioServer
    {
        public volatile bool DisableRadio = false;
        public DateTime DisableRadioUntil = DateTime.MinValue;
        public volatile string DisabledReason = "";
        public volatile bool RadioOwnerInTX = false;
        public volatile bool RestrictRemoteToTxAndAdmins = false;
        public volatile bool ClientSetTxRelatedFeature = false;

        private RCF.Database database;
        private RalsaRex.Profile profile;
        private RCF.Radio radio;
        /// <summary>
        /// Locked for every change and for every pass over it.
        /// </summary>
        internal List<RadioClient> clients = new List<RadioClient>();
        private DateTime tunerStartTime = DateTime.Now;
        private TcpListener tcpListener;
        private object handleClientLock = new object();

        public RadioServer(RCF.Database db, RalsaRex.Profile config, RCF.Radio rig)
        {
            database = db;
            profile = config;
            radio = rig;
            DXSummit.DXSpot += new DXSpotEventHandler(OnDXSpot);
        }

        public void Start(int port)
        {
            tcpListener = new TcpListener(IPAddress.Any, port);
            tcpListener.Start();
            Thread listenThread = new Thread(new ThreadStart(ListenForAndAcceptClients));
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        private void ListenForAndAcceptClients()
        {
            while (true)
            {
                try
                {
                    TcpClient tcpClient = tcpListener.AcceptTcpClient();
                    RadioClient client = new RadioClient(tcpClient, tcpClient.GetStream());
                    IPEndPoint ep = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
                    client.IPAddress = ep.Address.ToString();
                    client.Port = ep.Port;
                    AddClient(client);
                    Thread t = new Thread(new ParameterizedThreadStart(HandleClient));
                    t.IsBackground = true;
                    t.Start(client);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error accepting client on radio server. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Reads the client's lines until it closes or a command ends the connection.
        /// </summary>
        private void HandleClient(object state)
        {
            RadioClient client = (RadioClient)state;
            try
            {
                StreamReader reader = new StreamReader(client.stream);
                string command;
                bool keep = true;
                while (keep && (command = reader.ReadLine()) != null)
                {
                    lock (handleClientLock)
                    {
                        keep = RunCommand(client, command);
                    }
                }
            }
            catch (Exception) { }
            RemoveClient(client);
            client.client.Close();
        }

        /// <summary>
        /// Checks the command and runs its action where this server has code for it; the other
        /// actions pass the check and do nothing more. Returns false when the client is to be
        /// disconnected.
        /// </summary>
        private bool RunCommand(RadioClient client, string command)
        {
            client.lastRecvdCommand = command;
            try
            {
                string message;
                bool allowed;
                lock (clients)
                {
                    allowed = Auth.CanUseCommand(database, profile, this, clients, client, command, out message);
                }
                if (!allowed)
                {
                    Send(client, message + "\r\n");
                    return true;
                }

                switch (Protocol.GetAction(command))
                {
                    case Protocol.Action.http:
                        client.protocol = "http";
                        string json = RadioJsonDataGenerator.GenerateJSON();
                        Send(client, "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + Encoding.UTF8.GetByteCount(json) + "\r\nConnection: close\r\n\r\n" + json);
                        return false;
                    case Protocol.Action.get_dxspots:
                        string[] args = Protocol.GetData(command.ToLower()).Split(' ');
                        DXSummit.GetSpots((DXSummit.SpotRange)Int32.Parse(args[0]), Int32.Parse(args[1]), client);
                        break;
                    case Protocol.Action.protocol:
                        client.protocol = Protocol.GetData(command);
                        break;
                    case Protocol.Action.exit:
                        return false;
                }
            }
            catch (Exception ex)
            {
                Send(client, ex.Message + "\r\n");
            }
            return true;
        }

        private void Send(RadioClient client, string data)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(data);
            client.stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Writes each spot to the client that asked for it, when that client is one of this
        /// server's.
        /// </summary>
        private void OnDXSpot(object sender, EventArgs e)
        {
            DXSpotEventArgs spot = (DXSpotEventArgs)e;
            lock (clients)
            {
                if (!clients.Contains(spot.RadioClient)) return;
            }
            Send(spot.RadioClient, spot.DXSpot.ToCSV() + "\r\n");
        }

        internal void AddClient(RadioClient client)
        {
            lock (clients)
            {
                clients.Add(client);
                if (clients.Count == 1) tunerStartTime = DateTime.Now;
            }
        }

        internal void RemoveClient(RadioClient client)
        {
            lock (clients)
            {
                // When the tuner leaves, the next in line becomes the tuner and its turn begins.
                if (clients.IndexOf(client) == 0) tunerStartTime = DateTime.Now;
                clients.Remove(client);
            }
        }

        public RadioClient[] GetCopyOfClientsList()
        {
            lock (clients)
            {
                return clients.ConvertAll(client => client.Copy()).ToArray();
            }
        }

        /// <summary>
        /// True when the frequency (MHz) lies in one of the comma-separated "low-high" ranges,
        /// bounds included.
        /// </summary>
        public bool isInRange(string freq, string ranges)
        {
            double frequency = Double.Parse(freq, CultureInfo.InvariantCulture);
            foreach (string range in CommaSeparatedValues.Split(ranges))
            {
                string[] bounds = range.Split('-');
                if (bounds.Length == 2 && frequency >= Double.Parse(bounds[0], CultureInfo.InvariantCulture) && frequency <= Double.Parse(bounds[1], CultureInfo.InvariantCulture))
                    return true;
            }
            return false;
        }

        public bool isOutOfRange(string freq, string ranges)
        {
            return !isInRange(freq, ranges);
        }

        public bool isCurrentFrequencyNumeric()
        {
            return Numeric.IsNumeric(radio.GetFrequency());
        }

        public bool isOutOfTxRange(string ranges)
        {
            return isOutOfRange(radio.GetFrequency(), ranges);
        }

        /// <summary>
        /// 0 for the tuner at the front of the line, -1 for a client not in it.
        /// </summary>
        public int GetSpotInWaitingLine(RadioClient client)
        {
            lock (clients)
            {
                return clients.IndexOf(client);
            }
        }

        public DateTime GetTunerStartTime()
        {
            return tunerStartTime;
        }

        public void BumpTunerToEndOfWaitingList()
        {
            lock (clients)
            {
                if (clients.Count == 0) return;
                RadioClient tuner = clients[0];
                clients.RemoveAt(0);
                clients.Add(tuner);
                tunerStartTime = DateTime.Now;
            }
        }
    }
}
