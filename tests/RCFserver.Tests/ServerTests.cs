/*
 * Starts the servers through Program.Start on free loopback ports with a new SQLite file, then
 * talks to them over TCP as a client would. The tests cover command checks and IP bans on an open
 * connection, the HTTP status reply, the policy server, and the dx spot lookup. The dx spot lookup
 * is answered by a local HttpListener reached through the default web proxy.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;

namespace RCFserver.Tests
{
    /// <summary>
    /// The servers as Program.Start joins them, reached over loopback.
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// A GUID in the name gives each test instance its own database file.
        /// </summary>
        private string databaseFile = Path.Combine(Path.GetTempPath(), "rcf-" + Guid.NewGuid().ToString("N") + ".db");
        private int clientPort;
        private int policyPort;
        private int sitePort;
        private RadioServer server;

        public ServerTests()
        {
            // The three ports are taken together, so that they differ.
            TcpListener[] listeners = new TcpListener[3];
            for (int i = 0; i < listeners.Length; i++)
            {
                listeners[i] = new TcpListener(IPAddress.Loopback, 0);
                listeners[i].Start();
            }
            // Port 0 lets the system pick a free port, which is read back from the bound endpoint.
            clientPort = ((IPEndPoint)listeners[0].LocalEndpoint).Port;
            policyPort = ((IPEndPoint)listeners[1].LocalEndpoint).Port;
            sitePort = ((IPEndPoint)listeners[2].LocalEndpoint).Port;
            // The listeners are stopped so that Program.Start can bind the client and policy
            // ports, and sitePort is left for the HttpListener.
            foreach (TcpListener listener in listeners) listener.Stop();

            // GetType keeps the extra_other_security value it first reads, so that value is
            // cleared before each server starts on a new database.
            Protocol.ExtraOtherSecurity = null;
            server = Program.Start(clientPort, policyPort, databaseFile);
        }

        private StreamReader Connect(out StreamWriter writer)
        {
            TcpClient tcp = new TcpClient("127.0.0.1", clientPort);
            // The 10 second timeout makes a missing reply fail ReadLine instead of hanging the
            // test.
            tcp.ReceiveTimeout = 10000;
            // Lines end in CR LF and are flushed at once, so each command reaches the server as
            // soon as it is written.
            writer = new StreamWriter(tcp.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
            return new StreamReader(tcp.GetStream());
        }

        [Fact]
        public void CommandsAreCheckedBeforeTheyRun()
        {
            StreamWriter writer;
            StreamReader reader = Connect(out writer);
            writer.WriteLine("post::chat::/banuser bob");
            Assert.Equal("Only administrators can use this command (ban_user).", reader.ReadLine());
            writer.WriteLine("post::frequency::abc");
            Assert.Equal("Sorry, frequency is not a valid number.", reader.ReadLine());
            writer.WriteLine("get dxspots x y");
            // The parse error for x comes back as the reply, and the connection stays open for the
            // next command.
            Assert.Equal("The input string 'x' was not in a correct format.", reader.ReadLine());

            // The ban is written straight into the database file while the connection stays open,
            // and the next command is refused, so bans are checked on every command.
            Station.Sql(databaseFile, "INSERT INTO ips (ip, banned) VALUES ('127.0.0.1', '1')");
            writer.WriteLine("ping");
            Assert.Equal("Your IP \"127.0.0.1\" has been banned.", reader.ReadLine());
        }

        [Fact]
        public void HttpGetsTheStatusJson()
        {
            StreamWriter writer;
            StreamReader listed = Connect(out writer);
            // This connection stays open and appears in the status as a Guest; no reply is read
            // for it.
            writer.WriteLine("set protocol web");
            // Clients made with no connection are added straight to the server. The invisible one
            // must be left out of the users list, and the quoted name must be escaped so the JSON
            // still parses.
            RadioClient hidden = new RadioClient(null, null);
            hidden.Name = "hidden";
            hidden.Invisible = true;
            server.AddClient(hidden);
            RadioClient quoted = new RadioClient(null, null);
            quoted.Name = "Bob \"the\\ rig\"";
            server.AddClient(quoted);

            StreamReader reader = Connect(out writer);
            // A blank line ends the request, and ReadToEnd returns once the server closes the
            // connection after its reply.
            writer.Write("GET / HTTP/1.1\r\nHost: localhost\r\n\r\n");
            string response = reader.ReadToEnd();
            Assert.StartsWith("HTTP/1.1 200 OK\r\n", response);
            string json = response.Substring(response.IndexOf("\r\n\r\n") + 4);
            // The station name is sent URL encoded, with its space as %20.
            Assert.StartsWith("{\"remote\": {\"name\":\"Demo%20Station\",", json);
            Assert.Contains("\"radio\": [{\"driver\": \"Stand-in HF transceiver\",\"frequency\": \"14.250\",", json);
            JsonElement users = JsonDocument.Parse(json).RootElement.GetProperty("remote").GetProperty("users");
            // The listed client is added by the accept thread, so its place in the list may vary.
            Assert.Equal(new string[] { quoted.Name, "Guest" }, users.EnumerateArray().Select(user => user.GetProperty("name").GetString()).OrderBy(name => name, StringComparer.Ordinal));
        }

        [Fact]
        public void ThePolicyServerAnswersAPolicyRequest()
        {
            // A client that sends nothing is dropped after its timeout, and the next one is served.
            TcpClient silent = new TcpClient("127.0.0.1", policyPort);
            // The pause lets the silent client be accepted first, so the request below waits
            // behind it; the 15 second timeout covers that wait.
            Thread.Sleep(300);
            using (TcpClient tcp = new TcpClient("127.0.0.1", policyPort))
            {
                tcp.ReceiveTimeout = 15000;
                NetworkStream stream = tcp.GetStream();
                byte[] request = Encoding.UTF8.GetBytes("<policy-file-request/>");
                stream.Write(request, 0, request.Length);
                MemoryStream policy = new MemoryStream();
                int b;
                while ((b = stream.ReadByte()) > 0) policy.WriteByte((byte)b);
                // The policy ends with a zero byte rather than with the stream closing, which
                // ReadByte would report as -1.
                Assert.Equal(0, b);
                Assert.EndsWith("<allow-access-from domain=\"*\" to-ports=\"4502-4534\" /></cross-domain-policy>", Encoding.UTF8.GetString(policy.ToArray()));
            }
            silent.Close();
        }

        [Fact]
        public void DxSpotsAreWrittenToTheClientThatAsked()
        {
            HttpListener site = new HttpListener();
            // A wildcard host lets the listener accept requests that name another host and arrive
            // through the proxy.
            site.Prefixes.Add("http://*:" + sitePort + "/");
            site.Start();
            string url = null;
            site.BeginGetContext(result =>
            {
                HttpListenerContext context = site.EndGetContext(result);
                // Through a proxy, the request line holds the full URL, so RawUrl can be compared
                // whole.
                url = context.Request.RawUrl;
                // A fixed-width row: call 13, frequency 9, a space, spotter 13, comment 39, time
                // 14, then the country.
                string row = "W1AW".PadRight(13) + "14025.0".PadLeft(9) + " " + "JA1ABC".PadRight(13) + "CW &amp; FT8".PadRight(39) + "2158 14 Dec".PadRight(14) + "Japan";
                byte[] page = Encoding.UTF8.GetBytes("<html><pre>" + row + "\n" + row.Replace("W1AW", "K1TTT") + "</pre></html>");
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }, null);
            IWebProxy proxy = WebRequest.DefaultWebProxy;
            // Pointing the default proxy at the listener sends the server's web request here
            // instead of to the spot site; the finally block restores the previous proxy.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + sitePort);
            // A culture whose point is the group separator, as the listing's decimal point.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                StreamWriter writer;
                StreamReader reader = Connect(out writer);
                writer.WriteLine("get dxspots 14 2");
                // In de-DE, 14025.0 would parse as 140250, so 14025 shows the frequency is not
                // read with the thread's culture. The &amp; entity comes back as &.
                Assert.StartsWith("W1AW,JA1ABC,14025,CW & FT8,Japan,", reader.ReadLine());
                Assert.StartsWith("K1TTT,JA1ABC,14025,", reader.ReadLine());
                // The first number of the command is the range and the second is the count.
                Assert.Equal("http://www.dxsummit.fi/CustomFilter.aspx?customCount=2&customRange=14", url);
            }
            finally
            {
                WebRequest.DefaultWebProxy = proxy;
                CultureInfo.DefaultThreadCurrentCulture = null;
                site.Close();
            }
        }
    }
}
