// Stand-in for the DX Summit web site, which can't be reached from here: answers DxSpots.aspx and
// CustomFilter.aspx on loopback with the spots of spots.csv, newest first, in the fixed columns
// that DXSummit.ParseDXSummitSpots reads. The server reaches it through
// http_proxy=http://127.0.0.1:PORT; the port is the first argument (default 8080).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace DXSummitStandIn
{
    class Program
    {
        /// <summary>
        /// The band ranges (a band's MHz) and each band's edges in MHz.
        /// </summary>
        static readonly Dictionary<int, double[]> Bands = new Dictionary<int, double[]>
        {
            { 7, new double[] { 7.0, 7.3 } }, { 10, new double[] { 10.1, 10.15 } }, { 14, new double[] { 14.0, 14.35 } },
            { 18, new double[] { 18.068, 18.168 } }, { 21, new double[] { 21.0, 21.45 } }, { 24, new double[] { 24.89, 24.99 } },
            { 28, new double[] { 28.0, 29.7 } }, { 50, new double[] { 50.0, 54.0 } }, { 70, new double[] { 70.0, 71.0 } },
            { 144, new double[] { 144.0, 148.0 } }, { 220, new double[] { 222.0, 225.0 } }, { 433, new double[] { 420.0, 450.0 } }
        };

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? Int32.Parse(args[0]) : 8080;
            string[][] spots = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "spots.csv")).Skip(1)
                .Select(line => line.Split(',')).OrderByDescending(spot => spot[0], StringComparer.Ordinal).ToArray();

            // A proxied request names the site's host, so the listener takes any host name.
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + port + "/");
            listener.Start();
            Console.WriteLine("DX Summit stand-in on port " + port + ".");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string page = context.Request.Url.AbsolutePath.ToLowerInvariant();
                string count = context.Request.QueryString[page == "/customfilter.aspx" ? "customCount" : "count"];
                string range = context.Request.QueryString[page == "/customfilter.aspx" ? "customRange" : "range"];
                byte[] body = new byte[0];
                context.Response.StatusCode = 404;
                if ((page == "/dxspots.aspx" || page == "/customfilter.aspx") && count != null && range != null)
                {
                    body = Encoding.UTF8.GetBytes(Listing(spots, Int32.Parse(count), Int32.Parse(range)));
                    context.Response.StatusCode = 200;
                    context.Response.ContentType = "text/html; charset=utf-8";
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// At most count rows; a band range keeps only the spots on that band.
        /// </summary>
        static string Listing(string[][] spots, int count, int range)
        {
            StringBuilder rows = new StringBuilder();
            foreach (string[] spot in spots.Where(spot => OnBand(spot, range)).Take(count))
            {
                DateTime time = DateTime.ParseExact(spot[0], "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
                if (rows.Length > 0) rows.Append('\n');
                rows.Append(WebUtility.HtmlEncode(spot[2].PadRight(13) + spot[1].PadLeft(9) + " " + spot[3].PadRight(13) + spot[4].PadRight(35)
                    + time.ToString("HHmm dd MMM", CultureInfo.InvariantCulture).PadRight(14) + spot[5]));
            }
            return "<html><head><title>DX Summit</title></head><body><pre>" + rows + "</pre></body></html>";
        }

        static bool OnBand(string[] spot, int range)
        {
            double[] edges;
            if (!Bands.TryGetValue(range, out edges)) return true;
            double mhz = Double.Parse(spot[1], CultureInfo.InvariantCulture) / 1000;
            return mhz >= edges[0] && mhz <= edges[1];
        }
    }
}
