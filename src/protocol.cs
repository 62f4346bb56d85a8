/*
 * Classifies and parses the text commands that clients send to the server. GetType maps a command
 * to the permission class it needs, GetAction maps it to the operation to perform, and GetData
 * strips the command prefix to leave its argument. GetDataKey, GetDataValue and ElementAt then
 * split such arguments on "::". GetType and GetAction trim carriage returns, line feeds and tabs
 * and lowercase the command before matching, but GetData matches the text as given. Each method
 * tests prefixes in a fixed if/else order and returns on the first match, so a longer prefix must
 * be tested before any shorter prefix that it begins with.
 */
using System;
using System.Collections.Generic;
using RCF;

namespace RCFserver
{
    public class Protocol
    {
        /// <summary>
        /// Permission class a command needs, as returned by GetType. read is the fallback for
        /// anything GetType does not recognise, and http marks an HTTP GET request line rather than
        /// a protocol command.
        /// </summary>
        public enum CommandType
        {
            read = 0,
            write = 1,
            admin = 2,
            tx = 4,
            http = 5,
            allow = 6
        }

        /// <summary>
        /// Case-insensitive substring test that returns true as soon as any entry of items occurs
        /// anywhere inside item, and false for an empty array. The whole command is searched,
        /// prefix included, so an entry can match at any position and not only right after
        /// "k3term::".
        /// </summary>
        public static bool StringContainsItemFromStringArray(string[] items, string item)
        {
            foreach (string i in items)
            {
                if (item.ToLower().Contains(i.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cached value of the extra_other_security setting. GetType fills it only while it is
        /// null, and later calls reuse it without querying the database again.
        /// </summary>
        public static string ExtraOtherSecurity = null;

        /// <summary>
        /// K3Term codes that GetType classes as allow. This list is tested last of the three, so a
        /// command that also contains an admin or TX code gets that class instead.
        /// </summary>
        public static string[] AllowedK3TermCmds = { "RRR" };

        /// <summary>
        /// K3Term codes classed as tx. This list is tested after the admin list and before the
        /// allowed list.
        /// </summary>
        public static string[] TXK3TermCmds = { "JH10", "JT10", "JT13", "JH13" };

        /// <summary>
        /// K3Term codes classed as admin, and the first list tested. Matching is by substring, so a
        /// two-letter entry matches any k3term command that contains those two letters anywhere in
        /// it.
        /// </summary>
        public static string[] AdminK3TermCmds = { "WG", "WH", "ZP", "YP", "ZK", "YK", 
            "JT0E", "JH0E", "JH28", "JH2B", "JH1B", "JH22", "JH21", "JH29", "JT0F", "JH0F", "JT17", "JH17", "JT25", "JT15", "JT1F", "JT23", "JT27", "JH25", "JH15", "JH1F", "JH23", "JH27"
        };

        /// <summary>
        /// Returns the permission class for a command by testing prefixes in order; anything
        /// unmatched is read. The cached setting is loaded before any prefix is tested because the
        /// amp, rotator, switch and tuner branches depend on it. For example,
        /// "POST::Chat::/ClearMem\r\n" is trimmed and lowercased to "post::chat::/clearmem" and
        /// returns admin, while plain chat such as "post::chat::hello" matches no branch and
        /// returns read.
        /// </summary>
        public static CommandType GetType(RCF.Database db, string command)
        {
            if(ExtraOtherSecurity == null)
                ExtraOtherSecurity = db.GetSetting("extra_other_security");

            // Only \r, \n and \t are trimmed, not spaces, so prefixes that end in a space, such as
            // "login ", still need that space. Lowercasing lets the lowercase prefixes below match
            // whatever casing the client used.
            command = command.Trim(new char[] { '\r', '\n', '\t' }).ToLower();
            // The str::, keyon::, keyoff:: and cw:: branches all drive transmission and each
            // returns tx.
            if (command.StartsWith("str::"))
            {
                // Send String to Radio
                return CommandType.tx;
            }
            else if (command.StartsWith("k3term::"))
            {
                // K3Term
                if (StringContainsItemFromStringArray(AdminK3TermCmds, command))
                {
                    // The admin list is checked before the TX list, so "k3term::jh0ejh10", which
                    // contains both an admin code and a TX code, is admin.
                    return CommandType.admin;
                }
                else if (StringContainsItemFromStringArray(TXK3TermCmds, command))
                {
                    // For example, "k3term::jt10" contains "jt10" and no admin code, so it is tx.
                    return CommandType.tx;
                }
                else if (StringContainsItemFromStringArray(AllowedK3TermCmds, command))
                {
                    // "k3term::rrr" reaches allow only because it contains none of the admin or TX
                    // codes checked first. A command that matches no list, such as "k3term::fa",
                    // falls through to write.
                    return CommandType.allow;
                }
                else // Not Admin level, not allowed level, not TX
                    return CommandType.write; 
            }
            else if (command.StartsWith("keyon::"))
            {
                // Turn Key on
                return CommandType.tx;
            }
            else if (command.StartsWith("keyoff::"))
            {
                // Turn Key off
                return CommandType.tx;
            }
            else if (command.StartsWith("cw::"))
            {
                // Send CW
                return CommandType.tx;

            }
            else if (command.StartsWith("amp::"))
            {
                // When extra_other_security is set, amp, rotator, switch and tuner commands need
                // only write permission. Otherwise they need tx permission. The same rule is
                // applied to the rotator, switch and tuner branches below.
                return Numeric.ToBool(ExtraOtherSecurity) ? CommandType.write : CommandType.tx;
            }
            else if (command.StartsWith("rotator::"))
            {
                return Numeric.ToBool(ExtraOtherSecurity) ? CommandType.write : CommandType.tx;
            }
            else if (command.StartsWith("switch::"))
            {
                return Numeric.ToBool(ExtraOtherSecurity) ? CommandType.write : CommandType.tx;
            }
            else if (command.StartsWith("tuner::"))
            {
                return Numeric.ToBool(ExtraOtherSecurity) ? CommandType.write : CommandType.tx;
            }
            else if (command.StartsWith("post::frequency"))
            {
                // "post::frequency" has no trailing "::", so it matches both post::frequency:: and
                // post::frequencyb:: commands and gives write for both.
                return CommandType.write;
            }
            else if (command.StartsWith("post::band::"))
            {
                return CommandType.write;
            }
            else if (command.StartsWith("post::button::"))
            {
                return CommandType.write;
            }
            else if (command.StartsWith("post::dropdown::monitor tx::"))
            {
                // This must stay above the general "post::dropdown::" branch, or the Monitor TX
                // dropdown would be classed as write.
                return CommandType.admin;
            }
            else if (command.StartsWith("post::dropdown::"))
            {
                // Dropdown changes need write. The Monitor TX dropdown, tested just above, is the
                // only one raised to admin.
                return CommandType.write;
            }
            else if (command.StartsWith("post::slider::"))
            {
                return CommandType.write;
            }
            else if (command.StartsWith("post::message::"))
            {
                return CommandType.write;
            }
            else if (command.StartsWith("post::chat::/savemem "))
            {
                // Save Memory Button
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/clearmem"))
            {
                // Clear Memory Buttons
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/clear"))
            {
                // Clear Chat Window
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/disable"))
            {
                // Disable Chat Window
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/enable"))
            {
                // Enable Chat Window
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/tune"))
            {
                // Place Radio in TX
                return CommandType.tx;
            }
            else if (command.StartsWith("post::chat::/free"))
            {
                // Place Radio in RX
                return CommandType.tx;
            }
            else if (command.StartsWith("post::chat::/open"))
            {
                // Remote Open
                return CommandType.tx;
            }
            else if (command.StartsWith("post::chat::/approvetx"))
            {
                // Approve TX requests
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/invisible"))
            {
                // Stealth admin mode
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/denytx "))
            {
                // Deny TX requests
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/approveclub"))
            {
                // Approve Club Member requests
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/denyclub"))
            {
                // Deny Club Member requests
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/banuser"))
            {
                // Ban Username
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/unbanuser"))
            {
                // Unban Username
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/dcuser"))
            {
                // Disconnect User
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/shutdownpc"))
            {
                // Shutdown PC
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/restartpc"))
            {
                // Restart PC
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/restart"))
            {
                // Restart Server
                return CommandType.admin;
            }
            else if (command.StartsWith("post::chat::/poke "))
            {
                // Force Disconnect Username
                return CommandType.admin;
            }
            else if (command.StartsWith("login "))
            {
                // The space in "login " means that a bare "login" with no argument matches nothing
                // here and falls through to read.
                return CommandType.allow;
            }
            else if (command.StartsWith("set protocol "))
            {
                // "set protocol " also needs its trailing space, so "set protocol" on its own is
                // read.
                return CommandType.allow;
            }
            else if (command.StartsWith("post::heartbeat::"))
            {
                return CommandType.allow; // Prevents "read" TimeSyncs
            }
            else if (command.StartsWith("post::check::cantune"))
            {
                // Tuning Authorization Test
                return CommandType.allow;
            }
            else if (command.StartsWith("post::verify::cantune"))
            {
                // Tuning Authorization Verified
                return CommandType.write;
            }
            else if (command.StartsWith("get "))
            {
                // The command is already lowercase, so ToUpper makes this test case-insensitive.
                // "GET /index.html HTTP/1.1" is http, while "get id" or "get memories" is allow.
                if (command.ToUpper().Contains(" HTTP/1.1"))
                    return CommandType.http; // HTTP GET
                else
                    return CommandType.allow;
            }
            else
            {
                // Fallback for unrecognised commands. It also covers plain chat text, "exit",
                // "ping", the post::request- commands and chat commands such as /pm or /a, all of
                // which GetAction still recognises.
                return CommandType.read;
            }
        }

        /// <summary>
        /// Operation a command requests, as returned by GetAction. Values are set explicitly and
        /// grouped in numeric ranges rather than being contiguous. A new member given an existing
        /// value would compare equal to that member. unknown (-1) is returned for empty or
        /// unrecognised commands.
        /// </summary>
        public enum Action
        {
            unknown = -1,
            id = 0,
            version = 1,
            context = 2,
            radio = 3,
            frequency = 4,
            smeter = 5,
            buttons = 6,
            dropdowns = 7,
            sliders = 8,
            button = 9,
            dropdown = 10,
            slider = 11,
            list = 12,
            range = 13,
            memories = 100,
            logs = 101,
            setlogin = 200,
            setfreq = 201,
            setfreqb = 202,
            setband = 203,
            setbutn = 204,
            setdpdw = 205,
            setsldr = 206,
            setmsg = 207,
            sendstringtoradio = 208,
            k3termcmd = 209,
            k3remotecmd = 210,
            cwelement = 211,
            keyon = 212,
            keyoff = 213,
            setrotbearing = 250,
            setrotstart = 251,
            setrotstop = 252,
            setampbutton = 270,
            setampdropdown = 271,
            setswitchbutton = 290,
            help = 300,
            protocol = 301,
            exit = 302,
            cantune = 303,
            verifytune = 304,
            chat = 305,
            heartbeat = 306,
            http = 307,
            ping = 308,
            auth = 400,
            k3termauth = 401,
            savemem = 500,
            clearmem = 501,
            clearchat = 502,
            disable = 503,
            enable = 504,
            chat_to_admins = 505,
            chat_to_members = 506,
            chat_to_clubmembers = 5061,
            chat_to_member = 507,
            approve_tx = 508,
            approve_club = 509,
            deny_tx = 510,
            deny_club = 511,
            ban_user = 512,
            unban_user = 513,
            disconnect_user = 514,
            restart_server = 515,
            poke_user = 516,
            shutdownPC = 517,
            restartPC = 518,
            admin_invisible = 519,
            tune = 600,
            free = 601,
            remoteopen = 680,
            activate_slot = 700,
            get_slots = 701,
            get_dxspots = 800,
            requestTX = 309,
            requestCLUB = 310,
            requestAMP = 311,
            requestROTATOR = 312,
            requestSWITCH = 313,
            requestTUNER = 314
        }

        /// <summary>
        /// Maps a command to an Action using the same trim-and-lowercase step as GetType followed
        /// by an ordered prefix test, and returns unknown when nothing matches. The order differs
        /// from GetType: chat slash commands come first, then the generic chat branch, then the
        /// HTTP check. For example, "post::chat::/pm:bob hi" is chat_to_member while
        /// "post::chat::hello" is chat.
        /// </summary>
        public static Action GetAction(string command)
        {
            // As in GetType, spaces survive the trim. A command such as "post::chat::/banuser"
            // with no trailing space and argument therefore misses the banuser branch and falls
            // through to plain chat.
            command = command.Trim(new char[] { '\r', '\n', '\t' }).ToLower();
            // Specific slash commands must precede the catch-all "post::chat::" branch, which
            // would otherwise turn each of them into chat. /clearmem is tested before /clear, and
            // /restartpc before /restart, because the shorter prefix also matches the longer
            // command.
            if (command.StartsWith("post::chat::/savemem "))
            {
                // Save Memory Button
                return Action.savemem;
            }
            else if (command.StartsWith("post::chat::/clearmem"))
            {
                // Clear Memory Buttons
                return Action.clearmem;
            }
            else if (command.StartsWith("post::chat::/clear"))
            {
                // Clear Chat Window
                return Action.clearchat;
            }
            else if (command.StartsWith("post::chat::/disable"))
            {
                // Disable Chat Window
                return Action.disable;
            }
            else if (command.StartsWith("post::chat::/enable"))
            {
                // Enable Chat Window
                return Action.enable;
            }
            else if (command.StartsWith("post::chat::/tune"))
            {
                // Place Radio in TX
                return Action.tune;
            }
            else if (command.StartsWith("post::chat::/free"))
            {
                // Place Radio in RX
                return Action.free;
            }
            else if (command.StartsWith("post::chat::/open"))
            {
                // Remote Open
                return Action.remoteopen;
            }
            else if (command.StartsWith("post::chat::/approvetx "))
            {
                // Approve Transmit Request
                return Action.approve_tx;
            }
            else if (command.StartsWith("post::chat::/denytx "))
            {
                // Deny Transmit Request
                return Action.deny_tx;
            }
            else if (command.StartsWith("post::chat::/approveclub "))
            {
                // Approve Club Member Request
                return Action.approve_club;
            }
            else if (command.StartsWith("post::chat::/denyclub "))
            {
                // Deny Club Member Request
                return Action.deny_club;
            }
            else if (command.StartsWith("post::chat::/banuser "))
            {
                // Ban User
                return Action.ban_user;
            }
            else if (command.StartsWith("post::chat::/unbanuser "))
            {
                // Unban User
                return Action.unban_user;
            }
            else if (command.StartsWith("post::chat::/dcuser "))
            {
                // Disconnect User
                return Action.disconnect_user;
            }
            else if (command.StartsWith("post::chat::/invisible"))
            {
                // Hide in chat window
                return Action.admin_invisible;
            }
            else if (command.StartsWith("post::chat::/restartpc"))
            {
                // Restart PC
                return Action.restartPC;
            }
            else if (command.StartsWith("post::chat::/shutdownpc"))
            {
                // Shutdown PC
                return Action.shutdownPC;
            }
            else if (command.StartsWith("post::chat::/restart"))
            {
                // Restart Server
                return Action.restart_server;
            }
            else if (command.StartsWith("post::chat::/poke "))
            {
                // Force Disconnect Username
                return Action.poke_user;
            }
            else if (command.StartsWith("post::chat::/pm "))
            {
                // Chat to member
                return Action.chat_to_member;
            }
            else if (command.StartsWith("post::chat::/pm:"))
            {
                // Chat to member
                return Action.chat_to_member;
            }
            else if (command.StartsWith("post::chat::/a "))
            {
                // Chat to Admins
                return Action.chat_to_admins;
            }
            else if (command.StartsWith("post::chat::/m "))
            {
                // Chat to Members
                return Action.chat_to_members;
            }
            else if (command.StartsWith("post::chat::/c "))
            {
                // Chat to ClubMembers
                return Action.chat_to_clubmembers;
            }
            else if (command.StartsWith("post::chat::"))
            {
                // Chat
                return Action.chat;
            }
            else if (command.ToUpper().Contains(" HTTP/1.1") && command.ToUpper().StartsWith("GET "))
            {
                // HTTP Request
                return Action.http;
            }
            else if (command.StartsWith("keyon::"))
            {
                // Turn Key On
                return Action.keyon;
            }
            else if (command.StartsWith("keyoff::"))
            {
                // Turn Key Off
                return Action.keyoff;
            }
            else if (command.StartsWith("cw::"))
            {
                // Send CW
                return Action.cwelement;
            }
            else if (command.StartsWith("str::"))
            {
                // Send String
                return Action.sendstringtoradio;
            }
            else if (command.StartsWith("k3term::"))
            {
                // K3Term
                return Action.k3termcmd;
            }
            else if (command.StartsWith("amp::button::"))
            {
                // Only amp::button:: and amp::dropdown:: are recognised here, so any other amp::
                // command falls through to unknown.
                return Action.setampbutton;
            }
            else if (command.StartsWith("amp::dropdown::"))
            {
                return Action.setampdropdown;
            }
            else if (command.StartsWith("rotator::bearing::"))
            {
                // rotator::bearing:: carries a value, while start and stop below are matched
                // without a trailing "::".
                return Action.setrotbearing;
            }
            else if (command.StartsWith("rotator::start"))
            {
                return Action.setrotstart;
            }
            else if (command.StartsWith("rotator::stop"))
            {
                return Action.setrotstop;
            }
            else if (command.StartsWith("switch::button::"))
            {
                return Action.setswitchbutton;
            }
            else if (command.StartsWith("post::activate::slot"))
            {
                return Action.activate_slot;
            }
            else if (command.StartsWith("post::get::slots"))
            {
                return Action.get_slots;
            }
            else if (command.StartsWith("get id"))
            {
                // These get branches are reached only when the line lacks " HTTP/1.1", which was
                // tested earlier. "get id http/1.1" is therefore http, not id.
                return Action.id;
            }
            else if (command.StartsWith("get version"))
            {
                return Action.version;
            }
            else if (command.StartsWith("get help"))
            {
                return Action.help;
            }
            else if (command.StartsWith("exit"))
            {
                // "exit" has no trailing space, so any command that starts with those letters,
                // such as "exitnow", is exit.
                return Action.exit;
            }
            else if (command.StartsWith("login "))
            {
                return Action.setlogin;
            }
            else if (command.StartsWith("set protocol "))
            {
                return Action.protocol;
            }
            else if (command.StartsWith("post::heartbeat::"))
            {
                return Action.heartbeat;
            }
            else if (command.StartsWith("post::check::cantune"))
            {
                return Action.cantune;
            }
            else if (command.StartsWith("post::verify::cantune"))
            {
                return Action.verifytune;
            }
            else if (command.StartsWith("post::frequency::"))
            {
                // "post::frequencyb::" does not match here, because its "b" comes before the "::",
                // so it reaches its own branch below.
                return Action.setfreq;
            }
            else if (command.StartsWith("post::frequencyb::"))
            {
                return Action.setfreqb;
            }
            else if (command.StartsWith("post::band::"))
            {
                return Action.setband;
            }
            else if (command.StartsWith("post::button::"))
            {
                return Action.setbutn;
            }
            else if (command.StartsWith("post::dropdown::"))
            {
                return Action.setdpdw;
            }
            else if (command.StartsWith("post::slider::"))
            {
                return Action.setsldr;
            }
            else if (command.StartsWith("post::message::"))
            {
                return Action.setmsg;
            }
            else if (command.StartsWith("post::request-tx"))
            {
                // The request- prefixes have no trailing "::", so "post::request-tx" and
                // "post::request-tx::x" both match. GetType classes these commands as read.
                return Action.requestTX;
            }
            else if (command.StartsWith("post::request-club"))
            {
                return Action.requestCLUB;
            }
            else if (command.StartsWith("post::request-amp"))
            {
                return Action.requestAMP;
            }
            else if (command.StartsWith("post::request-rotator"))
            {
                return Action.requestROTATOR;
            }
            else if (command.StartsWith("post::request-switch"))
            {
                return Action.requestSWITCH;
            }
            else if (command.StartsWith("post::request-tuner"))
            {
                return Action.requestTUNER;
            }
            else if (command.StartsWith("get memories"))
            {
                // "get memories", "get logs" and "get dxspots" match with or without arguments,
                // and GetData supplies a default when none follow.
                return Action.memories;
            }
            else if (command.StartsWith("get logs"))
            {
                return Action.logs;
            }
            else if (command.StartsWith("get dxspots"))
            {
                return Action.get_dxspots;
            }
            else if (command.StartsWith("ping"))
            {
                return Action.ping;
            }
            else if (command.Length < 1)
            {
                // An empty command after trimming gives the same result as the final else.
                return Action.unknown;
            }
            else
            {
                return Action.unknown;
            }
        }

        /// <summary>
        /// Returns the argument part of a command by removing its recognised prefix and trimming
        /// \r, \n and \t, or an empty string when no prefix matches. Unlike GetType and GetAction,
        /// it neither trims nor lowercases the input first. Prefixes are therefore matched
        /// case-sensitively against the raw text, and a leading line break or tab prevents any
        /// match. Most branches use Replace, which removes every occurrence of the prefix text. The
        /// approve, deny, ban, unban, dcuser and restart branches use Substring, which removes only
        /// the leading one.
        /// </summary>
        public static string GetData(string command)
        {
            // This initial value is what the final else returns, so an unrecognised command yields
            // an empty string.
            string tm = "";
            // rotator::bearing:: must be tested before the general rotator:: branch. Otherwise
            // "rotator::bearing::90" would return "bearing::90" instead of "90".
            if (command.StartsWith("rotator::bearing::"))
            {
                tm = command.Replace("rotator::bearing::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("rotator::"))
            {
                // Other rotator commands return the text after rotator::, so "rotator::start"
                // gives "start".
                tm = command.Replace("rotator::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("switch::button::"))
            {
                tm = command.Replace("switch::button::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("amp::button::"))
            {
                tm = command.Replace("amp::button::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("amp::dropdown::"))
            {
                tm = command.Replace("amp::dropdown::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("keyon::"))
            {
                tm = command.Replace("keyon::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("keyoff::"))
            {
                tm = command.Replace("keyoff::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("cw::"))
            {
                // Replace removes every occurrence, so "cw::ab cw::cd" becomes "ab cd".
                tm = command.Replace("cw::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("str::"))
            {
                tm = command.Replace("str::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("k3term::"))
            {
                tm = command.Replace("k3term::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/approvetx "))
            {
                // Substring drops exactly the prefix length, trailing space included, so
                // "post::chat::/approvetx user1\r\n" gives "user1".
                return command.Substring("post::chat::/approvetx ".Length).Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/denytx "))
            {
                return command.Substring("post::chat::/denytx ".Length).Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/approveclub "))
            {
                return command.Substring("post::chat::/approveclub ".Length).Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/denyclub "))
            {
                return command.Substring("post::chat::/denyclub ".Length).Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/banuser "))
            {
                return command.Substring("post::chat::/banuser ".Length).Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/unbanuser "))
            {
                return command.Substring("post::chat::/unbanuser ".Length).Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/dcuser "))
            {
                return command.Substring("post::chat::/dcuser ".Length).Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/restartpc"))
            {
                // /restartpc is tested before /restart. Otherwise "post::chat::/restartpc" would
                // match the shorter prefix and return "pc".
                return command.Substring("post::chat::/restartpc".Length).Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/restart"))
            {
                // Whatever follows /restart is returned, so a bare "post::chat::/restart" gives an
                // empty string.
                return command.Substring("post::chat::/restart".Length).Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/savemem "))
            {
                // Save Memory Button
                tm = command.Replace("post::chat::/savemem ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/clearmem"))
            {
                //Clear Memory Buttons
                tm = command.Replace("post::chat::/clearmem", "");
                // /clearmem precedes /clear for the same reason: with the order swapped, Replace
                // would leave "mem".
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/clear"))
            {
                // Clear Chat Window
                tm = command.Replace("post::chat::/clear", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/disable "))
            {
                // Disable Chat Window
                tm = command.Replace("post::chat::/disable ", "");
                // With an argument, the text after "/disable " is returned, so
                // "post::chat::/disable 30" gives "30". This branch must come before the bare
                // /disable branch below, which would also match it.
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if(command.StartsWith("post::chat::/disable"))
            {
                // Default
                tm = "60";
                // A bare /disable, including one followed only by a line ending, returns the fixed
                // default "60".
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/enable"))
            {
                // Enable Chat Window
                tm = command.Replace("post::chat::/enable", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/tune"))
            {
                // Place Radio in TX
                tm = command.Replace("post::chat::/tune", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/free"))
            {
                // Place Radio in RX
                tm = command.Replace("post::chat::/free", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/a "))
            {
                // Chat to Admins
                tm = command.Replace("post::chat::/a ", "");
                // The /a, /c and /m prefixes include the space, so only the message text after
                // that space is returned.
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/c "))
            {
                // Chat to ClubMembers
                tm = command.Replace("post::chat::/c ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/m "))
            {
                // Chat to Members
                tm = command.Replace("post::chat::/m ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/pm:"))
            {
                // Chat to Member
                tm = command.Replace("post::chat::/pm:", "");
                // /pm: and "/pm " differ only in their separator. Each prefix is removed as
                // written and the remainder is returned unsplit.
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/pm "))
            {
                // Chat to Member
                tm = command.Replace("post::chat::/pm ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::/poke "))
            {
                // Force Disconnect Username
                tm = command.Replace("post::chat::/poke ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::chat::"))
            {
                // Chat
                tm = command.Replace("post::chat::", "");
                // Generic chat branch. It is reached by plain chat text and by slash commands with
                // no branch above, such as /invisible, /open or /shutdownpc, for which it returns
                // "/invisible", "/open" or "/shutdownpc".
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("set protocol "))
            {
                tm = command.Replace("set protocol ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::frequency::"))
            {
                // post::frequency:: cannot match a post::frequencyb:: command because the b sits
                // before the "::", so the order of these two branches does not matter.
                tm = command.Replace("post::frequency::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::frequencyb::"))
            {
                tm = command.Replace("post::frequencyb::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::band::"))
            {
                tm = command.Replace("post::band::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::button::"))
            {
                tm = command.Replace("post::button::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::dropdown::"))
            {
                tm = command.Replace("post::dropdown::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::slider::"))
            {
                tm = command.Replace("post::slider::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("post::message::"))
            {
                tm = command.Replace("post::message::", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("get dxspots "))
            {
                // An argument after "get dxspots " is returned as is, and the bare form below
                // supplies a default.
                tm = command.Replace("get dxspots ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("get dxspots"))
            {
                // Default returned when no argument follows, including for "get dxspots\r\n",
                // since a line ending is not the space the branch above requires.
                tm = "1 20";
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("get memories "))
            {
                tm = command.Replace("get memories ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("get memories"))
            {
                // Same pattern as dxspots, with the default "0 20".
                tm = "0 20";
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("get logs "))
            {
                tm = command.Replace("get logs ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("get logs"))
            {
                tm = "0 20";
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else if (command.StartsWith("login "))
            {
                // Everything after "login " is returned as one string, without splitting.
                tm = command.Replace("login ", "");
                return tm.Trim(new char[] { '\r', '\n', '\t' });
            }
            else
            {
                return tm;
            }
        }

        /// <summary>
        /// Returns the text before the first "::", or the whole string when there is none. For
        /// example, "Mode::USB" gives "Mode", "::USB" gives an empty string and "Mode" gives
        /// "Mode".
        /// </summary>
        public static string GetDataKey(string data)
        {
            if (data.Contains("::"))
            {
                int pos = data.IndexOf("::");
                return data.Substring(0, pos);
            }
            else
                return data;
        }

        /// <summary>
        /// Returns the text after the first "::". For example, "Mode::USB" gives "USB" and "Mode::"
        /// gives an empty string. A string without "::" is returned whole, so for such input
        /// GetDataKey and GetDataValue return the same text.
        /// </summary>
        public static string GetDataValue(string data)
        {
            if (data.Contains("::"))
            {
                int pos = data.IndexOf("::");
                // The separator ends at pos + 2. If that is before the end, there is a value; if
                // it equals the length, the separator is last and the value is empty. pos + 2
                // cannot exceed the length.
                if (pos + 2 < data.Length)
                {
                    data = data.Substring(pos + 2);
                    return data;
                }
                else if (pos + 2 == data.Length)
                    return "";
            }
            return data;
        }

        /// <summary>
        /// Returns the zero-based key-th field of a "::"-separated string, or an empty string when
        /// key is past the last field. For "a::b::c", key 0 gives "a", key 1 gives "b", key 2 gives
        /// "c" and key 3 gives "". Unlike GetDataValue it splits at every separator, so for
        /// "k::v::w" GetDataValue returns "v::w" while ElementAt with key 1 returns "v".
        /// </summary>
        public static string ElementAt(string data, int key)
        {
            // i counts the separators passed, which equals the index of the field being collected.
            int i = 0;
            // Start of the previous separator. Starting at -2 lets a separator at position 0 pass
            // the ppos < pos - 1 test, which -1 would fail.
            int ppos = -2;
            string tr = "";
            // Appending "::" closes the last field with a separator, so that field is returned
            // inside the loop like the others.
            if (!data.EndsWith("::"))
                data += "::";

            for (int pos = 0; pos < data.Length; pos++)
            {
                if (pos + 1 < data.Length)
                {
                    // The ppos < pos - 1 test stops the second colon of the separator just found
                    // from starting another separator. That colon is added to tr instead, which is
                    // why every field after the first begins with one extra ':'.
                    if (data[pos] == ':' && data[pos + 1] == ':' && ppos < pos - 1)
                    {
                        if (key == i)
                        {
                            // Strip the leading ':' left by the separator. Field 0 has none, so it
                            // is kept whole. For example, in "a::b::" field 1 collects ":b" and
                            // returns "b".
                            if (i > 0 && tr.Length > 0)
                                tr = tr.Remove(0, 1);
                            return tr;
                        }
                        else
                            i++;

                        ppos = pos;
                        tr = "";
                    }
                    else
                    {
                        tr += data[pos];
                    }
                }
                else
                {
                    // The final character has no successor to pair with, so it goes into the
                    // current field. With the appended "::", it is that separator's second colon.
                    tr += data[pos];
                }
            }
            // Reached when key is beyond the last field. In the usual case, such as key 3 of
            // "a::b::c", tr holds only the ':' from the final separator, which is removed to give
            // an empty string.
            if (i > 0 && tr.Length > 0 && tr.StartsWith(":"))
                return tr.Remove(0, 1);
            else
                return tr;
        }

    }
}
