/*
 * Drives the station's command check through one Station per test. Each test joins clients, then
 * changes database rows, server or profile fields, or client flags. Check then returns the refusal
 * text for a command, or null when the command may run. The users, ips, settings and events rows
 * are read when Check runs, since most are inserted after the client joins. Several tests fix the
 * order of the checks, as when a ban is reported for an admin command, or the rx range is tested
 * before a user's own block.
 */
using System;
using Xunit;

namespace RCFserver.Tests
{
    public class AuthTests
    {
        /// <summary>
        /// xUnit makes a new AuthTests for every test method, so each test starts with a new
        /// Station and nothing set by one test carries into another.
        /// </summary>
        private Station station = new Station();

        [Fact]
        public void BansOfANameAndAnIpHoldUntilTheyExpire()
        {
            RadioClient bob = station.Join("bob");
            station.Sql("INSERT INTO users (name, banned) VALUES ('bob', '1')");
            // The ban is found on the client's own users row, and Check also marks the client as
            // Banned.
            Assert.Equal("You have been banned.", station.Check(bob, "get id"));
            Assert.True(bob.Banned);

            // The UPDATE has no WHERE and so changes bob's row, the only one. The ban message wins
            // even over an admin-only command, so the ban is checked before the admin test.
            station.Sql("UPDATE users SET banned_until='2999-01-01 00:00'");
            Assert.StartsWith("You have been banned until 2999-01-01 00:00", station.Check(bob, "post::chat::/banuser x"));

            // Once banned_until has passed, Check lets the command through and writes banned back
            // to 0 in the row. Select numbers rows from 0, so [0][0] is the first column of bob's
            // row.
            station.Sql("UPDATE users SET banned_until='2000-01-01 00:00'");
            Assert.Null(station.Check(bob, "get id"));
            Assert.Equal("0", station.Db.Select("banned", "users", "name='bob'")[0][0]);

            RadioClient guest = station.Join("Guest");
            // The guest has no users row, so its IP row decides, and the message quotes that IP.
            station.Sql("INSERT INTO ips (ip, banned) VALUES ('127.0.0.2', '1')");
            Assert.Equal("Your IP \"127.0.0.2\" has been banned.", station.Check(guest, "get id"));
            // A known name is judged by its own row, not by its IP.
            Assert.Null(station.Check(bob, "get id"));

            // An IP ban also lapses once its time has passed, and a newly joined guest is let
            // through.
            station.Sql("UPDATE ips SET banned_until='2000-01-01 00:00'");
            Assert.Null(station.Check(station.Join("Guest"), "get id"));
        }

        [Fact]
        public void AdminCommandsNeedAnAdmin()
        {
            RadioClient guest = station.Join("Guest");
            // The refusal names the action that the command maps to, ban_user.
            Assert.Equal("Only administrators can use this command (ban_user).", station.Check(guest, "post::chat::/banuser bob"));
            guest.Admin = true;
            // The radio is disabled for an hour, yet the admin's command passes, so an admin also
            // gets past the disable.
            station.Server.DisableRadio = true;
            station.Server.DisableRadioUntil = DateTime.Now.AddHours(1);
            Assert.Null(station.Check(guest, "post::chat::/banuser bob"));
        }

        [Fact]
        public void AnotherClientsTxBlocksAllButAnAdminsTxButtons()
        {
            RadioClient ann = station.Join("ann");
            RadioClient bob = station.Join("bob");
            ann.InTX = true;
            // The client that is transmitting can still tune.
            Assert.Null(station.Check(ann, "post::frequency::14.2"));
            Assert.Equal("TX in use by ann, please wait for them to stop TXing.", station.Check(bob, "post::frequency::14.2"));
            bob.Admin = true;
            // As admin, bob may press the TX button, but the NB button is still refused, so only
            // the TX button is let through.
            Assert.Null(station.Check(bob, "post::button::TX::0"));
            Assert.NotNull(station.Check(bob, "post::button::NB::1"));
        }

        [Fact]
        public void DisableHoldsUntilItsTimeThenClears()
        {
            RadioClient bob = station.Join("bob");
            station.Server.DisableRadio = true;
            station.Server.DisabledReason = "Storm.";
            station.Server.DisableRadioUntil = DateTime.Now.AddMinutes(91);
            // 91 minutes is 1.516 hours, so the time is shown in hours and begins 1.5. The unit
            // word after it is not checked.
            Assert.StartsWith("Remote Disabled for '1.5", station.Check(bob, "post::frequency::14.2"));
            station.Server.DisableRadioUntil = DateTime.Now.AddMinutes(30);
            // At 30 minutes the time is given in minutes instead.
            Assert.EndsWith("' minutes. Storm.", station.Check(bob, "post::frequency::14.2"));
            station.Server.DisableRadioUntil = DateTime.Now.AddDays(3);
            // Three days away gives no number at all.
            Assert.Equal("Remote Disabled for until further notice. Storm.", station.Check(bob, "post::frequency::14.2"));
            // Reads are not disabled.
            Assert.Null(station.Check(bob, "get id"));

            // Once the time has passed, Check clears DisableRadio itself and the write goes
            // through.
            station.Server.DisableRadioUntil = DateTime.Now.AddMinutes(-1);
            Assert.Null(station.Check(bob, "post::frequency::14.2"));
            Assert.False(station.Server.DisableRadio);
        }

        [Fact]
        public void FrequenciesAreCheckedAgainstTheRxBlockedAndUserRanges()
        {
            RadioClient bob = station.Join("bob");
            // Settings rows are a name, then a value. 'yes' turns the blocked range on just as '1'
            // does.
            station.Sql("INSERT INTO settings VALUES ('enable_rx_range', '1'), ('rx_range', '7.0-7.3,14.0-14.35'),"
                + " ('enable_blocked_range', 'yes'), ('blocked_range', '14.1-14.15')");
            bob.BlockedFreqs = "14.3-14.35";

            // 7.3 is the top of the first range and passes, so the bounds are inclusive.
            Assert.Null(station.Check(bob, "post::frequency::7.3"));
            Assert.Equal("Sorry, frequency not within allowed range.", station.Check(bob, "post::frequency::21.2"));
            // frequencyb commands are checked the same way. 14.1 is the low end of the global
            // block and is refused.
            Assert.Equal("Sorry, frequency is within globaly blocked range.", station.Check(bob, "post::frequencyb::14.1"));
            // 14.35 lies inside the allowed range and inside the user's own block, so the user
            // block is tested after the rx range passes.
            Assert.Equal("Sorry, frequency is within user blocked range.", station.Check(bob, "post::frequency::14.35"));
            Assert.Equal("Sorry, frequency is not a valid number.", station.Check(bob, "post::frequency::abc"));
            // An empty value counts as not a number.
            Assert.Equal("Sorry, frequency is not a valid number.", station.Check(bob, "post::frequencyb::"));

            // A band is judged against rx_range: 40M passes, 70cm falls outside the range, and 11M
            // gets its own message.
            Assert.Null(station.Check(bob, "post::band::40M"));
            Assert.Equal("Sorry, frequency not within allowed range.", station.Check(bob, "post::band::70cm"));
            Assert.Equal("Sorry, band is not a valid number.", station.Check(bob, "post::band::11M"));

            // With the rx range turned off, a band outside it passes.
            station.Sql("UPDATE settings SET value='0' WHERE name='enable_rx_range'");
            Assert.Null(station.Check(bob, "post::band::2M"));
        }

        [Fact]
        public void TxButtonsAreBlockedOutsideTheTxRange()
        {
            RadioClient bob = station.Join("bob");
            // The cantx row gets bob past the TX permission check, so the range check is the one
            // that refuses.
            station.Sql("INSERT INTO users (name, cantx) VALUES ('bob', '1')");
            station.Sql("INSERT INTO settings VALUES ('enable_tx_range', '1'), ('tx_range', '7.0-7.3')");
            // The current frequency lies outside 7.0-7.3. Releasing TX, and other buttons such as
            // ATU Stop, are not held to the range.
            Assert.Equal("Sorry, TX is blocked for the current frequency.", station.Check(bob, "post::button::TX::1"));
            Assert.Null(station.Check(bob, "post::button::TX::0"));
            Assert.Null(station.Check(bob, "post::button::ATU Stop::1"));

            // With the range widened, the same press passes, so the current frequency lies within
            // 14.0-14.35.
            station.Sql("UPDATE settings SET value='14.0-14.35' WHERE name='tx_range'");
            Assert.Null(station.Check(bob, "post::button::TX::1"));
        }

        [Fact]
        public void BlockedFeaturesAreRefusedForEveryoneOrOneUser()
        {
            RadioClient bob = station.Join("bob");
            station.Sql("INSERT INTO settings VALUES ('enable_blocked_features', '1'), ('blocked_features', 'VOX,Filter,button')");
            // Names match without regard to case, and the message spells the feature the way the
            // setting does.
            Assert.Equal("The 'VOX' feature has been disabled.", station.Check(bob, "post::button::vox::1"));
            Assert.Equal("The 'Filter' feature has been disabled.", station.Check(bob, "post::dropdown::Filter::2.4 kHz"));
            // Only the parts after the command's prefix are compared.
            Assert.Null(station.Check(bob, "post::button::NB::1"));

            // Each way of writing the user's list finds NB: the name alone, first, between others,
            // after an empty entry, or before a trailing comma.
            foreach (string list in new string[] { "NB", "NB,Mode", "Mode,NB,", "Mode,,NB" })
            {
                bob.BlockedFeatures = list;
                Assert.Equal("You do not have permission to use the 'NB' feature.", station.Check(bob, "post::button::NB::1"));
            }
            // An empty user list blocks nothing.
            bob.BlockedFeatures = "";
            Assert.Null(station.Check(bob, "post::button::NB::1"));

            bob.BlockedFeatures = "cw";
            // TxUser gets the cw command past the TX check, so only the feature list could refuse
            // it, and 'cw' in that list does not refuse a cw:: command.
            bob.TxUser = true;
            Assert.Null(station.Check(bob, "cw::cq cq"));
        }

        [Fact]
        public void LoginAndClubModeGateReadsAndWrites()
        {
            RadioClient bob = station.Join("bob");
            // Requiring login refuses a guest's writes but still lets reads such as ping through.
            station.Profile.RequireLogin = "1";
            Assert.Null(station.Check(bob, "ping"));
            Assert.Equal("Guests are not allowed, please login with your RalsaRex.com account.", station.Check(bob, "post::frequency::14.2"));
            // GuestsCantRead refuses reads as well.
            station.Profile.GuestsCantRead = "1";
            Assert.Equal("Guests are not allowed, please login with your RalsaRex.com account.", station.Check(bob, "ping"));

            bob.Authd = true;
            station.Profile.ClubMode = "1";
            // In club mode, a logged-in user with a users row but no membership is refused even
            // reads. Only the membership request itself passes.
            station.Sql("INSERT INTO users (name) VALUES ('bob')");
            Assert.Equal("You must request club membership before control is allowed.", station.Check(bob, "ping"));
            Assert.Equal("You must request club membership before control is allowed.", station.Check(bob, "post::frequency::14.2"));
            Assert.Null(station.Check(bob, "post::request-club"));

            // A club_waiting of 2 still counts as waiting, and deny_reason does not change the
            // message.
            station.Sql("UPDATE users SET club_waiting='2', deny_reason='full'");
            Assert.Equal("Your club membership request is waiting approval by the remote owner.", station.Check(bob, "post::frequency::14.2"));

            // Membership is set both in the row and on the client before reads and writes pass.
            station.Sql("UPDATE users SET club_waiting='0', club_member='1'");
            bob.ClubMember = true;
            Assert.Null(station.Check(bob, "ping"));
            Assert.Null(station.Check(bob, "post::frequency::14.2"));
        }

        [Theory]
        [InlineData("amp::button::OPER::1", "has_amp", "Amp")]
        [InlineData("rotator::bearing::90", "has_rotator", "Rotator")]
        [InlineData("switch::button::2::1", "has_switch", "Switch")]
        [InlineData("tuner::button::Tune::1", "has_tuner", "Tuner")]
        public void DevicesNeedTheirOwnPermissionUnderExtraSecurity(string command, string column, string device)
        {
            RadioClient bob = station.Join("bob");
            // With extra_other_security on, each device command is judged by its own users column
            // rather than by TX permission.
            station.Sql("INSERT INTO settings VALUES ('extra_other_security', '1')");
            station.Sql("INSERT INTO users (name) VALUES ('bob')");
            // Each device gets a message that names that device.
            Assert.Equal("You must request permission to use " + device + " related features.", station.Check(bob, command));

            station.Sql("UPDATE users SET other_waiting='1'");
            // other_waiting is one column for all devices, and its message does not name the
            // device.
            Assert.Equal("Your request for permission to use other devices is waiting approval by the remote owner.", station.Check(bob, command));

            station.Sql("UPDATE users SET other_waiting='0', " + column + "='1'");
            Assert.Null(station.Check(bob, command));
        }

        [Fact]
        public void DevicesNeedTxPermissionWithoutExtraSecurity()
        {
            RadioClient bob = station.Join("bob");
            // Without the setting, a device command needs TX permission. The client's TxUser flag
            // alone is enough, without a users row.
            Assert.Equal("You must request permission to use TX related features.", station.Check(bob, "amp::button::OPER::1"));
            bob.TxUser = true;
            Assert.Null(station.Check(bob, "amp::button::OPER::1"));
        }

        [Fact]
        public void TxRelatedControlsNeedTxPermission()
        {
            RadioClient bob = station.Join("bob");
            station.Sql("INSERT INTO users (name) VALUES ('bob')");
            // The ATU Tune button and the DTMF message are TX related, while NB and the Power
            // slider are not.
            Assert.Equal("You must request permission to use TX related features.", station.Check(bob, "post::button::ATU Tune::1"));
            Assert.Equal("You must request permission to use TX related features.", station.Check(bob, "post::message::DTMF::1"));
            Assert.Null(station.Check(bob, "post::button::NB::1"));
            Assert.Null(station.Check(bob, "post::slider::Power::100"));

            station.Sql("UPDATE users SET tx_waiting='1'");
            // tx_waiting gives its own message, here for the Tune dropdown.
            Assert.Equal("Your TX request is waiting approval by the remote owner.", station.Check(bob, "post::dropdown::Tune::1"));

            station.Sql("UPDATE users SET tx_waiting='0', cantx='1'");
            Assert.Null(station.Check(bob, "post::button::VOX::1"));
            // Letting a TX related control through also sets ClientSetTxRelatedFeature on the
            // server.
            Assert.True(station.Server.ClientSetTxRelatedFeature);

            // A tx-type command also needs the client's own TX flag.
            Assert.Equal("You must request permission to use TX related features.", station.Check(bob, "keyon::"));
            bob.TxUser = true;
            Assert.Null(station.Check(bob, "keyon::"));
        }

        [Fact]
        public void TheOwnersTxAndTheRestrictionRefuseWrites()
        {
            RadioClient bob = station.Join("bob");
            // While the owner transmits, writes by anyone are refused.
            station.Server.RadioOwnerInTX = true;
            Assert.Equal("TX in use by Radio Owner, please wait for them to unkey.", station.Check(bob, "post::frequency::14.2"));
            station.Server.RadioOwnerInTX = false;
            // The restriction lets club members through as well as TX users.
            station.Server.RestrictRemoteToTxAndAdmins = true;
            Assert.Equal("The remote has been restricted to Club Members and/or TX Users until further notice.", station.Check(bob, "post::frequency::14.2"));
            bob.ClubMember = true;
            Assert.Null(station.Check(bob, "post::frequency::14.2"));
        }

        [Fact]
        public void AnEventStartingThisMinuteHoldsTheRadio()
        {
            RadioClient bob = station.Join("bob");
            DateTime now = DateTime.Now;
            string later = now.AddDays(1).ToString("yyyy-MM-dd HH:mm:ss");
            // An event a day away does not hold the radio, and an event with a NULL start is
            // passed over.
            station.Sql("INSERT INTO events VALUES ('contest', '" + later + "'), ('empty', NULL)");
            Assert.Null(station.Check(bob, "post::frequency::14.2"));

            // Started at the top of this minute, so already running.
            station.Sql("INSERT INTO events VALUES ('net', '" + now.ToString("yyyy-MM-dd HH:mm") + ":00')");
            Assert.NotNull(station.Check(bob, "post::frequency::14.2"));

            // A start at the very end of this minute is still ahead of now for nearly all of it,
            // yet it holds, so the start is compared only to the minute.
            station.Sql("UPDATE events SET start_time='" + now.ToString("yyyy-MM-dd HH:mm") + ":59.999' WHERE name='net'");
            Assert.NotNull(station.Check(bob, "post::frequency::14.2"));
        }

        [Fact]
        public void AnotherClientsReservedSlotHoldsForHalfAnHour()
        {
            RadioClient ann = station.Join("ann");
            RadioClient bob = station.Join("bob");
            ann.ReservedSlotActive = true;
            // Started 12.5 minutes ago, a 30 minute slot has 17.5 minutes left, and the message
            // begins with 17.
            ann.ReservedSlotStartTime = DateTime.Now.AddMinutes(-12.5);
            Assert.StartsWith("Reserved Slot in use by ann for another 17.", station.Check(bob, "post::frequency::14.2"));
            // The slot's holder can still tune.
            Assert.Null(station.Check(ann, "post::frequency::14.2"));

            // After 31 minutes the slot is over: bob may tune, and ann's ReservedSlotActive is
            // cleared.
            ann.ReservedSlotStartTime = DateTime.Now.AddMinutes(-31);
            Assert.Null(station.Check(bob, "post::frequency::14.2"));
            Assert.False(ann.ReservedSlotActive);
        }

        [Fact]
        public void WaitToTuneLetsOnlyTheFrontOfTheLineTune()
        {
            station.Profile.WaitToTune = "1";
            RadioClient ann = station.Join("ann");
            RadioClient bob = station.Join("bob");
            RadioClient cat = station.Join("cat");
            // ann, the first to join, is at the front and may tune. Places count from her as 0, so
            // cat, the third to join, is #2.
            Assert.Null(station.Check(ann, "post::frequency::14.2"));
            string wait = station.Check(cat, "post::frequency::14.2");
            Assert.StartsWith("(Wait To Tune) You're #2 in line, please wait about ", wait);
            Assert.InRange(Double.Parse(wait.Split("about ")[1].Split(' ')[0]), 19.9, 20.0);

            // Bumping sends the front of the line, ann, to the back, so bob tunes and ann becomes
            // #2 behind cat.
            station.Server.BumpTunerToEndOfWaitingList();
            Assert.Null(station.Check(bob, "post::frequency::14.2"));
            Assert.StartsWith("(Wait To Tune) You're #2 in line", station.Check(ann, "post::frequency::14.2"));

            // Removing bob takes him out of the line, which moves cat to the front. A client that
            // is not in the line gets -1.
            station.Server.RemoveClient(bob);
            Assert.Null(station.Check(cat, "post::frequency::14.2"));
            Assert.Equal(-1, station.Server.GetSpotInWaitingLine(bob));
        }

        [Fact]
        public void AskToTuneWaitsForAskingAndAResponse()
        {
            station.Profile.AskToTune = "1";
            RadioClient ann = station.Join("ann");
            // ann, the only client, tunes without asking.
            Assert.Null(station.Check(ann, "post::frequency::14.2"));

            RadioClient bob = station.Join("bob");
            Assert.Equal("Please ask before tuning the remote.", station.Check(bob, "post::frequency::14.2"));
            // bob has asked, no one has answered, and the ask was just made, so he is told to
            // wait. The message goes on to say how long.
            bob.HasAsked = true;
            ann.HasResponded = false;
            bob.HasResponded = false;
            bob.askTime = DateTime.Now;
            Assert.StartsWith("Waiting for a response, you may tune in (", station.Check(bob, "post::frequency::14.2"));

            // Two minutes after asking, bob may tune without an answer.
            bob.askTime = DateTime.Now.AddMinutes(-2);
            Assert.Null(station.Check(bob, "post::frequency::14.2"));
            bob.askTime = DateTime.Now;
            // An answer from ann lets bob tune at once.
            ann.HasResponded = true;
            Assert.Null(station.Check(bob, "post::frequency::14.2"));
        }
    }
}
