/*
 * Checks Protocol's static command parsing. GetType sorts a command into a permission class,
 * GetAction maps it to an action, GetData strips its prefix or supplies a default, and ElementAt
 * picks one field of "::" separated data. The rows show that the first matching prefix decides,
 * and which commands fall through to a default.
 */
using Xunit;

namespace RCFserver.Tests
{
    public class ProtocolTests
    {
        /// <summary>
        /// k3term text is judged by what it holds: a lone RRR; is allowed, JH10 anywhere in it
        /// makes it tx, and other text such as FA; is a write. A leading space or an empty command
        /// matches no prefix and falls to read.
        /// </summary>
        [Theory]
        [InlineData("post::chat::/clearmem", Protocol.CommandType.admin)]
        [InlineData("post::chat::/restartpc", Protocol.CommandType.admin)]
        [InlineData("post::dropdown::Monitor TX::1", Protocol.CommandType.admin)]
        [InlineData("post::dropdown::Mode::USB", Protocol.CommandType.write)]
        [InlineData("k3term::jh10jh0e", Protocol.CommandType.admin)]
        [InlineData("k3term::RRR;", Protocol.CommandType.allow)]
        [InlineData("k3term::JH10", Protocol.CommandType.tx)]
        [InlineData("k3term::RRR;JH10;", Protocol.CommandType.tx)]
        [InlineData("k3term::FA;", Protocol.CommandType.write)]
        [InlineData("amp::button::OPER::1", Protocol.CommandType.tx)]
        [InlineData("post::chat::/tune", Protocol.CommandType.tx)]
        [InlineData("post::chat::/open", Protocol.CommandType.tx)]
        [InlineData("post::heartbeat::1", Protocol.CommandType.allow)]
        [InlineData("GET / HTTP/1.1\r\n", Protocol.CommandType.http)]
        [InlineData("get dxspots", Protocol.CommandType.allow)]
        [InlineData(" post::frequency::14.2", Protocol.CommandType.read)]
        [InlineData("", Protocol.CommandType.read)]
        public void GetTypeClassifiesByFirstMatchingPrefix(string command, Protocol.CommandType expected)
        {
            // A new Station for each row gives GetType a database to read its settings from.
            Station station = new Station();
            Assert.Equal(expected, Protocol.GetType(station.Db, command));
        }

        [Fact]
        public void ExtraOtherSecurityMakesDevicesWriteAndIsCachedOnce()
        {
            Station station = new Station();
            // With extra_other_security on, device commands such as rotator become write, where
            // amp is tx without it.
            station.Sql("INSERT INTO settings VALUES ('extra_other_security', '1')");
            Assert.Equal(Protocol.CommandType.write, Protocol.GetType(station.Db, "rotator::bearing::90"));

            // The setting is turned off, yet tuner is still write, because GetType kept the first
            // value it read.
            station.Sql("UPDATE settings SET value='0'");
            Assert.Equal(Protocol.CommandType.write, Protocol.GetType(station.Db, "tuner::button::tune"));
        }

        /// <summary>
        /// /savemem needs an argument to be savemem and is plain chat without one. /restartpc is
        /// matched before the shorter /restart.
        /// </summary>
        [Theory]
        [InlineData("post::chat::/savemem 14.2", Protocol.Action.savemem)]
        [InlineData("post::chat::/savemem", Protocol.Action.chat)]
        [InlineData("post::chat::/clearmem", Protocol.Action.clearmem)]
        [InlineData("post::chat::/restartpc now", Protocol.Action.restartPC)]
        [InlineData("post::chat::/restartpc", Protocol.Action.restartPC)]
        [InlineData("post::chat::/shutdownpc", Protocol.Action.shutdownPC)]
        [InlineData("post::chat::/restart", Protocol.Action.restart_server)]
        [InlineData("post::chat::/pm:bob hi", Protocol.Action.chat_to_member)]
        [InlineData("post::chat::hello", Protocol.Action.chat)]
        [InlineData("get / HTTP/1.1", Protocol.Action.http)]
        [InlineData("post::frequencyb::7.1", Protocol.Action.setfreqb)]
        [InlineData("rotator::bearing::90", Protocol.Action.setrotbearing)]
        [InlineData("post::request-tx", Protocol.Action.requestTX)]
        [InlineData("get dxspots 14 3", Protocol.Action.get_dxspots)]
        [InlineData("set protocol web", Protocol.Action.protocol)]
        [InlineData("", Protocol.Action.unknown)]
        [InlineData("hello", Protocol.Action.unknown)]
        public void GetActionMapsByFirstMatchingPrefix(string command, Protocol.Action expected)
        {
            // Empty or unmatched text maps to unknown.
            Assert.Equal(expected, Protocol.GetAction(command));
        }

        /// <summary>
        /// Every cw:: in a cw command is removed and the line end trimmed, while a chat command
        /// loses only its first prefix and keeps its spaces. Commands with no argument get
        /// defaults: 60 for /disable, 1 20 for dxspots, and 0 20 for logs. The protocol prefix is
        /// matched only in lower case.
        /// </summary>
        [Theory]
        [InlineData("rotator::bearing::90", "90")]
        [InlineData("rotator::start", "start")]
        [InlineData("cw::a cw::b\r\n", "a b")]
        [InlineData("post::chat::/approvetx bob/approvetx ", "bob/approvetx ")]
        [InlineData("post::chat::/restartpc now", " now")]
        [InlineData("post::chat::/disable", "60")]
        [InlineData("post::chat::/disable 30", "30")]
        [InlineData("get dxspots", "1 20")]
        [InlineData("get dxspots 14 3", "14 3")]
        [InlineData("get logs", "0 20")]
        [InlineData("set protocol Web", "Web")]
        [InlineData("SET PROTOCOL web", "")]
        public void GetDataStripsThePrefix(string command, string expected)
        {
            Assert.Equal(expected, Protocol.GetData(command));
        }

        /// <summary>
        /// Fields are split at :: and numbered from 0, and text with no separator is field 0,
        /// whole.
        /// </summary>
        [Theory]
        [InlineData("a::b::c", 1, "b")]
        [InlineData("a::b", 0, "a")]
        [InlineData("Mode::USB", 1, "USB")]
        [InlineData("Mode", 0, "Mode")]
        public void ElementAtGivesTheNumberedField(string data, int key, string expected)
        {
            Assert.Equal(expected, Protocol.ElementAt(data, key));
        }
    }
}
