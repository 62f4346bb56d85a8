/*
 * Fetches spot listings from the DX Summit web service, cuts the page down to its preformatted
 * block and splits each fixed-width row into a DXSpot. GetSpots chooses the standard or
 * custom-filter query by range, and both paths then run GetUrl, CleanUpDXSummitResponse and
 * ParseDXSummitSpots in that order. When a client is passed, each parsed row is also raised
 * through the static DXSpot event with that client before it is stored. Network and cleanup
 * failures are swallowed, so an unreachable service gives an empty string, which parses into a
 * single spot with default fields.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;
using System.Net;
using System.IO;
using System.Text.RegularExpressions;

namespace RCFserver
{
    /// <summary>
    /// One parsed spot. Text fields start empty, Frequency at zero and Date at construction time,
    /// and a row too short to parse keeps all of these.
    /// </summary>
    public class DXSpot
    {
        public string Spotter = "";
        public string Spotted = "";
        public double Frequency = 0.0;
        public string Notes = "";
        public string Country = "";
        public DateTime Date = DateTime.Now;

        public string ToCSV()
        {
            // Commas inside text fields become semicolons so the six output fields stay separable.
            // Frequency is formatted with the invariant culture, and Date with the current one.
            return Spotter.Replace(",", ";") + "," + Spotted.Replace(",", ";") + "," + Frequency.ToString(CultureInfo.InvariantCulture) + "," + Notes.Replace(",", ";") + "," + Country.Replace(",", ";") + "," + Date.ToString();
        }
    }

    /// <summary>
    /// Pairs the client passed to GetSpots with one spot, for handlers of DXSummit.DXSpot.
    /// </summary>
    public class DXSpotEventArgs : EventArgs
    {
        private RadioClient item;
        private DXSpot data;

        public DXSpotEventArgs(RadioClient i, DXSpot d)
        {
            item = i;
            data = d;
        }

        public RadioClient RadioClient { get { return item; } }
        public DXSpot DXSpot { get { return data; } }
    }

    /// <summary>
    /// Handlers receive plain EventArgs and must cast to DXSpotEventArgs to reach the client and
    /// the spot.
    /// </summary>
    public delegate void DXSpotEventHandler(object sender, EventArgs e);

    public class DXSummit
    {
        /// <summary>
        /// The lazy match removes each tag up to its nearest closing bracket rather than across
        /// several tags, and because the dot does not match newlines, a tag split over two lines
        /// stays in place.
        /// </summary>
        private const string HTML_TAG_PATTERN = "<.*?>";
        /// <summary>
        /// Static, so subscribers receive spots from every DXSummit query in the process, and the
        /// sender is always null.
        /// </summary>
        public static event DXSpotEventHandler DXSpot;

        internal static void OnSpot(RadioClient client, DXSpot data)
        {
            if (DXSpot != null) DXSpot(null, new DXSpotEventArgs(client, data));
        }

        /// <summary>
        /// The numeric value of each member is sent unchanged as the range parameter of the query.
        /// </summary>
        public enum SpotRange
        {
           Everything = 1, 
           AllModesHF = 2, 
           AllModesVHF = 3, 
           MorseHF = 500, 
           PhoneHF = 501, 
           MorseVHF = 502, 
           PhoneVHF = 503, 
           FortyMeter = 7, 
           ThirtyMeter = 10, 
           TwentyMeter = 14, 
           SeventeenMeter = 18, 
           FifteenMeter = 21, 
           TwelveMeter = 24, 
           TenMeter = 28, 
           SixMeter = 50, 
           FourMeter = 70, 
           VLF_Band = 137, 
           TwoMeter = 144, 
           TwoHundredTwentyMeter = 220, 
           SeventyCentimeter = 433,                                
           BeaconsOnly = 504, 
           DigitalOnly = 505, 
           QRPOnly = 506, 
           SatilliteOnly = 507, 
           MobileOnly = 508, 
           IOTAOnly = 509, 
           OnePointTwoGHz = 1200, 
           OneSixtyMeter = 1819, 
           TwoPointThreeGHz = 2300, 
           ThreePointFourGHz = 3400, 
           EightyMeter = 3537, 
           SixtyMeter = 5100, 
           FivePointSixGHz = 5600, 
           TenGHz = 10000, 
           TwentyFourGHz = 24000, 
           FortySevenGHz = 47000 
        };


        /// <summary>
        /// Only the seven mixed ranges checked here use the standard listing. Any other member,
        /// such as TwentyMeter, goes to the custom filter page with the same count.
        /// </summary>
        public static DXSpot[] GetSpots(SpotRange type, int count, RadioClient client)
        {
            if (!(type == SpotRange.Everything || type == SpotRange.AllModesHF || type == SpotRange.AllModesVHF || type == SpotRange.MorseHF || type == SpotRange.MorseVHF || type == SpotRange.PhoneHF || type == SpotRange.PhoneVHF)) return GetCustomSpots(type, count, client);

            string ret = GetUrl("http://www.dxsummit.fi/DxSpots.aspx?count=" + count.ToString() + "&range=" + ((int)type).ToString());

            ret = CleanUpDXSummitResponse(ret);

            return ParseDXSummitSpots(ret, client);
        }

        private static DXSpot[] GetCustomSpots(SpotRange type, int count, RadioClient client)
        {
            string ret = GetUrl("http://www.dxsummit.fi/CustomFilter.aspx?customCount=" + count.ToString() + "&customRange=" + ((int)type).ToString());

            ret = CleanUpDXSummitResponse(ret);

            return ParseDXSummitSpots(ret, client);
        }

        /// <summary>
        /// Keeps the text between the first &lt;pre&gt; and the next &lt;/pre&gt;, removes the
        /// remaining tags, trims, and only then decodes entities, so escaped angle brackets in spot
        /// text come back as characters and are not taken for tags. On any exception it returns
        /// whatever had been cut so far.
        /// </summary>
        private static string CleanUpDXSummitResponse(string ret)
        {
            try
            {
                if (ret.Contains("<pre>")) ret = ret.Remove(0, ret.IndexOf("<pre>")+5);
                if (ret.Contains("</pre>")) ret = ret.Remove(ret.IndexOf("</pre>"));
                ret = DXSummit.StripHTML(ret).Trim();
                ret = System.Net.WebUtility.HtmlDecode(ret);
            }
            catch (Exception) { }

            return ret;
        }


        /// <summary>
        /// Each newline-separated row gets one array slot. A row shorter than 85 characters keeps a
        /// default spot, and a row whose parsing throws is logged and leaves its slot null, so
        /// callers must allow null entries.
        /// </summary>
        private static DXSpot[] ParseDXSummitSpots(string data, RadioClient client)
        {
            string[] rows = data.Split('\n');
            DXSpot[] spots = new DXSpot[rows.Length];
            int i = 0;
            foreach (string row in rows)
            {
                DXSpot spot = new DXSpot();

                try
                {
                    // Fixed columns: spotter 0-12, frequency 13-22, spotted 23-35, notes 36-70,
                    // time and date 71-84, and country from 85 to the end of the row.
                    if (row.Length >= 85)
                    {
                        spot.Spotter = row.Remove(13).Trim();
                        spot.Spotted = row.Remove(0, 23).Remove(13).Trim();
                        // The listing writes a point for the decimal separator, whatever the
                        // server's culture.
                        spot.Frequency = Double.Parse(row.Remove(0, 13).Remove(10).Trim(), CultureInfo.InvariantCulture);
                        spot.Notes = row.Remove(0, 36).Remove(35).Trim();
                        string unparsed_date = row.Remove(0, 71).Remove(14).Trim();
                        // The first four characters are the time as HHMM, and the date starts at
                        // the sixth character. For example, a time of 1432 gives 14 hours and 32
                        // minutes.
                        string time = unparsed_date.Remove(4).Trim();
                        string date = unparsed_date.Remove(0, 5).Trim();
                        string year = DateTime.Now.Year.ToString();
                        TimeSpan ts = new TimeSpan(Int32.Parse(time.Remove(2)), Int32.Parse(time.Remove(0, 2)), 0);

                        // The listing carries no year, so the current year is appended and the
                        // result is parsed with the current culture.
                        spot.Date = DateTime.Parse(date + " " + year);
                        spot.Date += ts;
                        // Parse returns an unspecified kind, which ToLocalTime treats as UTC, so
                        // the listed time is converted from UTC to the machine's local time.
                        spot.Date = spot.Date.ToLocalTime();
                        spot.Country = row.Remove(0, 85).Trim();
                    }
                    // Also raised for short rows, which carry only their default fields.
                    if (client != null) DXSummit.OnSpot(client, spot);
                    spots[i] = spot;
                }
                catch (Exception g)
                {
                    Console.WriteLine("Error Parsing Spots @ Row: " + row + Environment.NewLine + g.Message);
                }

                i++;
            }

            return spots;
        }



        static string StripHTML(string inputString)
        {
            return Regex.Replace
              (inputString, HTML_TAG_PATTERN, string.Empty);
        }

        /// <summary>
        /// Returns the whole response body as text, or an empty string on any request or read
        /// error.
        /// </summary>
        static string GetUrl(string url)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                WebRequest request = WebRequest.Create(url);
                WebResponse response = request.GetResponse();
                StreamReader reader = new StreamReader(response.GetResponseStream());
                sb.Append(reader.ReadToEnd());

                response.Close();
            }
            catch (Exception) { return ""; }

            return sb.ToString();
        }
    }
}
