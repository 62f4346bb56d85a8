/*
 * Holds the state of one TCP client of the radio server: its socket and stream, identity and login
 * flags, moderation and permission flags, time stamps, tuning and transmit state, and pooling
 * data. Most fields are public volatile fields, so other threads read and write them directly
 * without locks; the DateTime fields are plain, because C# does not allow volatile on that struct.
 * The constructor stamps the connect, last-command and heartbeat times. Copy clones the state onto
 * a new object that uses the same connection, and LostHeartbeat checks a heartbeat stamp for
 * timeout.
 */
using System;
using System.Net.Sockets;

namespace RCFserver
{
    /// <summary>
    /// Represents a single client connected to the radio server.
    /// </summary>
    public class RadioClient
    {
        // Networking
        public volatile TcpClient client;
        public volatile NetworkStream stream;
        /// <summary>
        /// Reads always return false, and the setter discards the value, so assigning it changes
        /// nothing.
        /// </summary>
        public bool UseUnicode { get { return false; } set { } }

        // Connection Metadata
        public DateTime ConnectedAt { get; set; }
        /// <summary>
        /// Computed from the local clock on each read. For example, ConnectedAt of 10:00:00 read at
        /// 10:05:30 gives 5 minutes 30 seconds.
        /// </summary>
        public TimeSpan ConnectedTime => DateTime.Now - ConnectedAt;
        public DateTime LastSetCommand { get; set; }
        /// <summary>
        /// Grows until LastSetCommand is stamped again, and is measured the same way as
        /// ConnectedTime.
        /// </summary>
        public TimeSpan IdleTime => DateTime.Now - LastSetCommand;

        // Identification & Auth
        public volatile string SESSION_ID = "";
        public volatile bool Invisible = false;
        public volatile string protocol = "none";
        public volatile string lastRecvdCommand = "";
        public volatile string Name = "Guest";
        public volatile string Password = "";

        // Moderation & Permissions
        public volatile bool Banned = false;
        /// <summary>
        /// Defaults to DateTime.MinValue, which is earlier than any real clock time.
        /// </summary>
        public DateTime BannedUntil = DateTime.MinValue;
        public volatile string BannedMessage = "";
        public volatile bool Admin = false;
        public volatile bool TxUser = false;
        public volatile bool Authd = false;

        // Session State
        public volatile bool HasAsked = false;
        /// <summary>
        /// Starts true while HasAsked starts false, so a new client has no question pending.
        /// </summary>
        public volatile bool HasResponded = true;
        public DateTime askTime = DateTime.Now;
        
        public volatile bool isTuning = false;
        public DateTime TuneStartTime = DateTime.Now;
        public volatile string IPAddress = "";
        public volatile int Port = 0;
        public DateTime heartbeat = DateTime.Now;

        public volatile bool ReservedSlotActive = false;
        public DateTime ReservedSlotStartTime = DateTime.Now;

        // Frequency shortcuts/bookmarks
        public volatile string[] Favorites = new string[] { "6m DX,50.125,USB,None,None", "2m Calling,146.52,FM,None,None", "Local Rptr,443.6,FM,None,110.9 Hz" };
        public volatile string BlockedFreqs = "";
        public volatile string BlockedFeatures = "";

        // Pooling & Priority
        public volatile int userid = 0;
        public volatile int ReservedSlots = 0;
        public volatile bool ClubMember = false;
        public volatile int ClubID = 0;

        public volatile string ClubName = "";

        // Transmit flag
        public volatile bool InTX = false;

        /// <summary>
        /// All three stamps take the moment of construction, so ConnectedTime and IdleTime start
        /// near zero and LostHeartbeat stays false for the first 15 seconds.
        /// </summary>
        public RadioClient(TcpClient tcpClient, NetworkStream tcpStream)
        {
            this.client = tcpClient;
            this.stream = tcpStream;
            this.ConnectedAt = DateTime.Now;
            this.LastSetCommand = DateTime.Now;
            this.heartbeat = DateTime.Now;
        }

        /// <summary>
        /// Creates a copy of the RadioClient sharing the same connection.
        /// </summary>
        public RadioClient Copy()
        {
            // The constructor stamps the three times with now, but the assignments below overwrite
            // them with this object's values. The TcpClient and stream are shared, so closing
            // either one ends the connection for both objects.
            RadioClient copy = new RadioClient(this.client, this.stream);

            // Metadata
            copy.SESSION_ID = this.SESSION_ID;
            copy.Invisible = this.Invisible;
            copy.protocol = this.protocol;
            copy.lastRecvdCommand = this.lastRecvdCommand;
            copy.Name = this.Name;
            copy.Password = this.Password;
            
            // Permissions & Moderation
            copy.Banned = this.Banned;
            copy.BannedMessage = this.BannedMessage;
            copy.BannedUntil = this.BannedUntil;
            copy.Admin = this.Admin;
            copy.Authd = this.Authd;
            copy.TxUser = this.TxUser;
            copy.ClubMember = this.ClubMember;

            // Time Tracking
            copy.ConnectedAt = this.ConnectedAt;
            copy.LastSetCommand = this.LastSetCommand;
            copy.heartbeat = this.heartbeat; // Critical for timeout calculation
            copy.askTime = this.askTime;
            copy.TuneStartTime = this.TuneStartTime;

            // State & Pooling
            copy.BlockedFeatures = this.BlockedFeatures;
            copy.BlockedFreqs = this.BlockedFreqs;
            copy.ClubID = this.ClubID;
            copy.ClubName = this.ClubName;
            // Only the array reference is copied, so element changes made through either object
            // show in both.
            copy.Favorites = this.Favorites;
            copy.HasAsked = this.HasAsked;
            copy.HasResponded = this.HasResponded;
            copy.isTuning = this.isTuning;
            copy.InTX = this.InTX;
            copy.IPAddress = this.IPAddress;
            copy.Port = this.Port;
            copy.ReservedSlots = this.ReservedSlots;
            copy.ReservedSlotActive = this.ReservedSlotActive;
            copy.ReservedSlotStartTime = this.ReservedSlotStartTime;
            copy.userid = this.userid;

            return copy;
        }

        /// <summary>
        /// Returns true when the last heartbeat is more than 15 seconds old.
        /// </summary>
        public static bool LostHeartbeat(DateTime heartbeat)
        {
            // Compares against the local clock, which is also how heartbeat is stamped. A stamp 16
            // seconds old gives true, and one exactly 15.0 seconds old gives false.
            return DateTime.Now.Subtract(heartbeat).TotalSeconds > 15;
        }
    }
}
