/*
 * Answers cross-domain policy requests over TCP. Start opens a listener and a background accept
 * loop, and the loop gives each connected client its own thread. Those threads share one lock, so
 * requests are served one at a time: the thread reads up to the first '>' byte, sends the policy
 * text, then waits until the client closes or a short limit ends. The connection is dropped after
 * the lock is released. Errors, received requests, sent policies and oversize requests are
 * reported through events whose sender is the message string and whose arguments are empty.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.IO;

namespace RCFserver
{
    public class PolicyServer
    {
        private TcpListener tcpListener;
        private Thread listenThread;
        /// <summary>
        /// Handlers get the message text as the sender, and the EventArgs carry nothing.
        /// </summary>
        public event EventHandler Error;
        protected string pfile = null;
        protected int lastPort = -1;
        protected bool UseIPv6 = false;

        private void OnError(string data)
        {
            // Copies the event delegate to a temporary variable. This is done to prevent
            // the race condition caused from unsubscribing from the event in another thread.
            EventHandler temp = Error;

            // If list is nulled out after we make the copy, no handlers will be called.
            if (temp != null) temp(data, EventArgs.Empty);
        }
                
        public event EventHandler DataRecv;

        private void OnDataRecv(string data)
        {
            // Copies the event delegate to a temporary variable. This is done to prevent
            // the race condition caused from unsubscribing from the event in another thread.
            EventHandler temp = DataRecv;

            // If list is nulled out after we make the copy, no handlers will be called.
            if (temp != null) temp(data, EventArgs.Empty);
        }


        public event EventHandler DataSent;

        private void OnDataSent(string data)
        {
            // Copies the event delegate to a temporary variable. This is done to prevent
            // the race condition caused from unsubscribing from the event in another thread.
            EventHandler temp = DataSent;

            // If list is nulled out after we make the copy, no handlers will be called.
            if (temp != null) temp(data, EventArgs.Empty);
        }

        /// <summary>
        /// Raised with the client's endpoint text when a request runs past the expected request
        /// length.
        /// </summary>
        public event EventHandler FloodAttempt;

        private void OnFloodAttempt(string data)
        {
            EventHandler temp = FloodAttempt;

            if (temp != null) temp(data, EventArgs.Empty);
        }

        private volatile bool isRunning = false;
        /// <summary>
        /// Once Start has created the accept thread, this reports whether that thread is alive.
        /// Before then it reports the flag.
        /// </summary>
        public bool IsRunning
        {
            get 
            {
                if (listenThread != null) return listenThread.IsAlive; else return isRunning;
            }
        }

        /// <summary>
        /// When true, the connection is dropped about 100 ms after the policy is queued, without
        /// waiting for the client to close.
        /// </summary>
        private bool _dos = false;
        public bool DisconnectOnSend
        {
            get { return _dos; }
            set { _dos = value; }
        }
        /// <summary>
        /// When true, every send gets a trailing zero byte after the UTF-8 text.
        /// </summary>
        private bool _usenull = true;
        public bool NullEndByte{
          get { return _usenull; }
          set { _usenull = value; }
        }

        /// <summary>
        /// Default policy text, replaced by the file contents when Start is given a path.
        /// </summary>
        private string _policy = "<?xml version=\"1.0\" encoding=\"utf-8\" ?><cross-domain-policy><site-control permitted-cross-domain-policies=\"master-only\"/><allow-access-from domain=\"*\" to-ports=\"4502-4534\" /></cross-domain-policy>";

        public PolicyServer(bool _UseIPv6)
        {
            UseIPv6 = _UseIPv6;
        }

        /// <summary>
        /// The policy file is read before the try, so a missing or unreadable file throws to the
        /// caller instead of returning false. isRunning is set before the listener starts because
        /// the accept loop tests it, and a bind failure resets it and returns false.
        /// </summary>
        public bool Start(int port, string policy_file)
        {
            pfile = policy_file;
            lastPort = port;
            if (pfile != null) _policy = File.ReadAllText(pfile);
            try
            {
                IPAddress listenIP = IPAddress.Any;

                if (UseIPv6)
                {
                    try
                    {
                        listenIP = IPAddress.IPv6Any;
                    }
                    catch (Exception) { listenIP = IPAddress.Any; }
                }

                tcpListener = new TcpListener(listenIP, port);
                isRunning = true;
                try
                {
                    tcpListener.Start();
                }
                catch (Exception)
                {
                    isRunning = false;
                    return false;
                }
                listenThread = new System.Threading.Thread(new System.Threading.ThreadStart(ListenForAndAcceptClients));
                listenThread.IsBackground = true;
                listenThread.Start();
                return true;
            }
            catch (Exception)
            {
                isRunning = false;
                return false;
            }
        }

        /// <summary>
        /// The flag is cleared first, so when the stopped listener makes the pending accept throw,
        /// the loop leaves instead of accepting again. Calling Stop before Start fails inside the
        /// try and is reported through Error.
        /// </summary>
        public void Stop()
        {
            isRunning = false;
            try
            {
                tcpListener.Stop();
            }
            catch (Exception ex)
            {
                OnError("Error stopping policy server. " + ex.Message);
            }
        }

        /// <summary>
        /// Serialises request handling across all client threads, so a slow client delays the next
        /// one by up to its read timeout plus the closing wait.
        /// </summary>
        private object handleClientLock = new object();

        private bool SendPolicy(TcpClient tcpClient)
        {
            return Send(tcpClient, _policy);
        }

        private bool Send(TcpClient tcpClient, string data)
        {
            return SendBytes(tcpClient, Encoding.UTF8.GetBytes(data));
        }

        /// <summary>
        /// With the null end byte on, the payload is copied into a buffer one byte longer whose
        /// last byte is zero. The write is only begun, with no callback, so true means the write
        /// was queued, not that it reached the client.
        /// </summary>
        private bool SendBytes(TcpClient tcpClient, Byte[] data)
        {
            try
            {
                Byte[] data2; 
                if (_usenull) { 
                data2 = new Byte[data.Length + 1];
                    for (int i = 0; i < data.Length; i++)
                    {
                        data2[i] = data[i];
                    }
                    data2[data2.Length - 1] = 0;
                }
                else
                {
                    data2 = data;
                }

                NetworkStream nwStream = tcpClient.GetStream();

                nwStream.BeginWrite(data2, 0, data2.Length, null, null);

                return true;
            }
            catch (Exception ex)
            {
                OnError("Error->PolicyServer()->SendBytes()->" + ex.Message);
            }
            return false;
        }

        void DoEndWrite(IAsyncResult result)
        {
            try
            {
                NetworkStream nwStream = result.AsyncState as NetworkStream;
                if (nwStream != null) nwStream.EndWrite(result);
            }
            catch (Exception) { }
        }

        private static string RequestString = "<policy-file-request/>";

        /// <summary>
        /// An accept error is reported and the loop continues while the flag holds. After Stop the
        /// flag is false, so the loop ends, calls Stop again and reports the end through Error.
        /// </summary>
        private void ListenForAndAcceptClients()
        {
            while (isRunning)
            {
                //blocks until a client has connected to the server
                TcpClient tcpClient = null;
                try
                {
                    tcpClient = tcpListener.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    OnError("Error accepting client on policy server. " + ex.Message);
                }

                if (tcpClient != null)
                {
                    if (tcpClient.Connected)
                    {
                        // The endpoint text is taken here and passed along with the client, so
                        // later messages can name the peer even if the socket fails.
                        string ep = "0.0.0.0:0";
                        try { ep = tcpClient.Client.RemoteEndPoint.ToString(); } catch (Exception) { ep = "(Unable to get EndPoint of client.)"; }
                        object[] d = new object[2] { tcpClient, ep };
                        Thread t = new Thread(new ParameterizedThreadStart(HandleClientRequest));
                        t.IsBackground = true;
                        t.Start(d);
                    }
                }
            }
            Stop();
            OnError("Error->PolicyServer()->Stopped Running.");
        }

        /// <summary>
        /// Each step is tried on its own, so a failed disconnect still closes the client, and both
        /// failures are reported through Error.
        /// </summary>
        private void DropClient(TcpClient tcpClient)
        {
            if (tcpClient != null)
            {
                try
                {
                    if (tcpClient.Connected) tcpClient.Client.Disconnect(false);
                }
                catch (Exception exDC)
                {
                    OnError("Error->PolicyServer()->DropClient()->tcpClient.Client.Disconnect()->" + exDC.Message);
                }

                try
                {
                    tcpClient.Close();
                }
                catch (Exception exC)
                {
                    OnError("Error->PolicyServer()->DropClient()->tcpClient.Close()->" + exC.Message);
                }
                tcpClient = null;
            }
        }


        /// <summary>
        /// Whatever ends the read loop (a '&gt;' byte, the timeout, the size limit or a read
        /// error), the policy is still sent, and the bytes read are never compared with
        /// RequestString.
        /// </summary>
        private void HandleClientRequest(object vars)
        {
            object[] info = (object[])vars;
            TcpClient tcpClient = (TcpClient)info[0];
            string ep = (string)info[1];
            lock (handleClientLock)
            {
                NetworkStream ns = tcpClient.GetStream();

                DateTime start_time = DateTime.Now;
                TimeSpan to = TimeSpan.FromSeconds(3);
                ns.ReadTimeout = (int)to.TotalMilliseconds;
                bool go_on = true;
                int x = 0;
                int i = 0;
                // RequestString has 22 characters, so the buffer holds 26 bytes. The size check
                // stops reading once 25 bytes are stored (indices 0-24), so writes stay in range.
                byte[] data = new byte[RequestString.Length + 4];
                int input = 0;
                // 62 is the ASCII code of '>', the last character of the request.
                while (input != 62) //doesn't wait for ending null byte
                {

                    // Checked before each read. A read that blocks gives up after the same
                    // timeout, through the catch below.
                    if (DateTime.Now - start_time > to) //timeout on bad clients. don't wait on them - drop the client
                    {
                        OnError("Policy Request timeout from " + ep + ".");
                        input = 62;
                        break;
                    }

                    if (i > RequestString.Length + 2) //too much data - drop
                    {
                        OnFloodAttempt(ep);
                        input = 62;
                        break;
                    }

                    try
                    {
                        // At end of stream ReadByte returns -1 without blocking. The value is
                        // stored as 255 and reading repeats, so a peer that has closed ends the
                        // loop through the size limit and raises FloodAttempt.
                        input = ns.ReadByte();
                        data[i] = (byte)input;
                        i++;
                    }
                    catch (Exception)
                    {
                        OnError("Exception reading policy request bytes from " + ep + ".");
                        input = 62;
                        break;
                    }
                }

                //send policy file

                try
                {

                    OnDataRecv("Policy Request from " + ep + ".");
                    if (SendPolicy(tcpClient))
                    {
                        OnDataSent("Policy File <---->" + Environment.NewLine + _policy + Environment.NewLine + "<----> sent to " + ep + ".");
                    }
                    else
                    {
                        OnError("Policy File not sent to " + ep + ".");
                    }
                }
                catch (Exception en)
                {
                    OnError("Error processing policy request from " + ep + ". " + en.Message);
                }

                //close client connection
                if (_dos)
                {
                    // Gives the queued write a moment to go out before the client is dropped.
                    Thread.Sleep(100);
                }
                else
                {
                    x = 0;
                    // Polls Connected every 100 ms. x runs from 0 to 31 before the limit trips, so
                    // the wait lasts at most about 3.2 seconds, all while the lock is held.
                    while (go_on) //wait for session timeout before dropping
                    {
                        go_on = tcpClient.Connected;
                        if (x > 30)
                        {
                            go_on = false;
                        } //safety valve for this part
                        Thread.Sleep(100);
                        x++;
                    }
                }
            }
            // Runs after the lock is released, so the next client can be served while this one is
            // disconnected and closed.
            DropClient(tcpClient);
        }
    }
}
