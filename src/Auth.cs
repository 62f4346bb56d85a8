/*
 * Decides whether a connected radio client may run a given command on the shared remote radio, and
 * answers related questions about who is tuning or transmitting. CanUseCommand is the entry point.
 * It checks bans, looks up the command's type, then walks an ordered chain of rules and stops at
 * the first refusal, returning false with a user-facing message. The chain covers transmit in use,
 * the admin bypass, a disabled remote, login, club membership, events, reserved slots, frequency
 * ranges, blocked features, device and TX permissions, and tune queueing. Permission and ban state
 * comes from the users, ips and events tables through RCF.Database, and live state from the
 * RadioServer and the list of RadioClient objects. Several checks also write back, clearing
 * expired bans, disable windows and reserved slots as they find them.
 */
using System;
using System.Collections.Generic;

namespace RCFserver
{
    /// <summary>
    /// Every method is static and takes the database, server and client list it needs as arguments;
    /// the only shared data are the static lists and lookup fields below.
    /// </summary>
    public class Auth
    {
        /// <summary>
        /// Comma-separated words that CommandContainsFeature matches as case-insensitive substrings
        /// of a post::button:: command. A match makes the button TX-related: it then needs TX
        /// permission and falls under the TX range, and an admin may press it while someone else
        /// transmits.
        /// </summary>
        public static string TX_RelatedButtons = "tx,vox,atu,tune,stop";
        /// <summary>
        /// Dropdown names that make a post::dropdown:: command TX-related, matched the same way as
        /// the button list.
        /// </summary>
        public static string TX_RelatedDropdowns = "tune";
        /// <summary>
        /// Empty, so CommandContainsFeature returns false for every slider and no post::slider::
        /// command goes through the TX permission checks.
        /// </summary>
        public static string TX_RelatedSliders = "";
        /// <summary>
        /// Words that make a post::message:: command TX-related; for example a command beginning
        /// post::message::cw contains "cw" and therefore needs TX permission.
        /// </summary>
        public static string TX_RelatedMessages = "dtmf,cw,data,psk,rtty";
        /// <summary>
        /// Regular-expression patterns for raw commands; each entry is anchored with ^ and several
        /// end with ;$, so those must match a whole command.
        /// </summary>
        public static readonly string[] whiteListedRawCommandsRegEx = new String[] { @"(^#[A-Z].*;)", @"(^[YZ][B-Z][2-9];$)", @"(^[YZ][B-Z2-9];$)", @"(^[YZ];$)", @"^J[THLR]([0-9A-Z]{2,})", @"^W(.*)", @"(^RRR;$)" };

        /// <summary>
        /// Used by every Is* lookup below. Each thread has its own, so concurrent callers never see
        /// each other's result.
        /// </summary>
        [ThreadStatic]
        private static SortedDictionary<int, String[]> res;
        /// <summary>
        /// Held around every db.Select in the Is* lookups, so only one of those queries runs at a
        /// time across threads even though each thread writes its own res.
        /// </summary>
        private static object resLock = new object();

        /*
         * 
         * CommandContainsFeature - Checks if Command is in one of the following comma-seperated lists.
         * 
         */
        private static bool CommandContainsFeature(string features, string command)
        {
            // The match is by substring, not whole word. With features "tx,vox,atu,tune,stop", the
            // command "post::button::tune::1" matches on "tune", and any command whose text
            // contains "tx" anywhere matches too; once retVal is true it stays true.
            bool retVal = false;

            // An empty list returns false without splitting, and empty entries such as those from
            // a trailing comma are skipped so they cannot match every command.
            if (features.Length > 0)
                foreach (string feat in RCF.CommaSeparatedValues.Split(features))
                    if(feat.Length > 0)
                        if(command.ToLower().Contains(feat.ToLower())) retVal = true;
            
            return retVal;
        }

        /*
         * 
         * CanUseCommand - Decides if Client or Server can use the applicable command.
         * 
         */
        public static bool CanUseCommand(RCF.Database db, RalsaRex.Profile config, RadioServer server, List<RadioClient> states, 
            RadioClient client, string command, out string message)
        {
            // Bans are checked before anything else, so a banned client is refused every command
            // type, admins included; isBanned fills message with the ban text.
            if (isBanned(db, client, out message)) return false;

            // Reused for the global and then the per-user blocked feature names.
            string[] list = { "" };
            string gotFreqStr = "";

            // TX state is captured once up front; txBy is the name of the first client in states
            // with InTX set.
            bool inTX = ServerInTX(states);
            string txBy = "";
            if (inTX) txBy = ServerInTXBy(states);

            // Cleared here so that a command passing every check returns an empty message.
            message = "";
            
            // The command type comes from a database lookup on the lowercased command. Any type
            // other than read, admin, write or tx matches no case below and is allowed.
            Protocol.CommandType ctype = Protocol.GetType(db, command.ToLower());

            switch (ctype)
            {
                case Protocol.CommandType.read:

                    // Reading is only restricted when both RequireLogin and GuestsCantRead are on;
                    // otherwise every read passes.
                    if (RCF.Numeric.ToBool(config.RequireLogin))
                    {
                        if (RCF.Numeric.ToBool(config.GuestsCantRead))
                        {
                            if (!client.Authd)
                            {
                                message = "Guests are not allowed, please login with your RalsaRex.com account.";
                                return false;
                            }

                            // In club mode the read path trusts the client's ClubMember flag,
                            // whereas the write path below asks the database through IsClubMember.
                            if (RCF.Numeric.ToBool(config.ClubMode))
                            {
                                if (!client.ClubMember)
                                {
                                    // IsClubWaiting also returns true for a denied request; either
                                    // way its own message is replaced by the fixed waiting text.
                                    if (IsClubWaiting(db, client, out message))
                                    {
                                        message = "Your club membership request is waiting approval by the remote owner.";
                                        return false;
                                    }                                    
                                    else
                                    {
                                        // Membership request commands are let through so a
                                        // non-member can still ask to join.
                                        if (command.StartsWith("post::request-")) return true;

                                        message = "You must request club membership before control is allowed.";
                                        return false;
                                    }
                                }
                            } // club mode
                        } // guests cant read
                    } // require login
                    // A read that passes the login and club rules is allowed without any of the
                    // write checks.
                    break;

                case Protocol.CommandType.admin:

                    // Admin Mode
                    if (!client.Admin)
                    {
                        // Admin-typed commands pass only for clients flagged Admin, and no other
                        // rule is applied to them.
                        message = "Only administrators can use this command (" + Protocol.GetAction(command) + ").";
                        return false;
                    }
                    break; // allow any admin command

                // Write and tx commands share the full chain below. The order matters because each
                // check returns at its first refusal, so earlier rules decide which message the
                // client sees.
                case Protocol.CommandType.write:
                case Protocol.CommandType.tx:

                    // TX Check - if TX, then ignore all other checks (Protocol "TX" too), otherwise go through all controls                    
                    
                    if (inTX && txBy != client.Name)
                    {
                        // TX In Use (only if this is the decision)
                        if(command.ToLower().Contains( "post::button::" ) && client.Admin )                        
                            if (CommandContainsFeature(Auth.TX_RelatedButtons, command)) return true;

                        // Reached only when a client other than this one is transmitting. An admin
                        // pressing a button from TX_RelatedButtons was already allowed above, so
                        // everyone else is refused here, including admins sending other commands.
                        message = "TX in use by " + txBy + ", please wait for them to stop TXing.";
                        return false;
                    }
                                        

                    // Admins return here, after the TX-in-use check, so none of the later rules
                    // apply to them (disable window, login, club, events, ranges, features, tune
                    // queue).
                    if (client.Admin) return true; // ignore Rest of the "Check" routine for Admins

                    // ============================================================
                    // TX not in use, so go through all other controls and features
                    // ============================================================
                    
                    if (ctype == Protocol.CommandType.admin)
                    {
                        if (!client.Admin)
                        {
                            message = "Only administrators can use this command (" + Protocol.GetAction(command) + ").";
                            return false;
                        }
                    }

                    // RalsaRex.com disable for regular users (admin allow, set at top of if)
                    if (server.DisableRadio)
                        {
                            // While DisableRadioUntil is in the future the remote is closed to
                            // non-admins. More than one whole day left (Days above 1, so two or
                            // more) gives an open-ended notice, more than an hour gives hours to
                            // one decimal (3.46 hours shows as 3.5), and anything less gives
                            // minutes.
                            if (server.DisableRadioUntil > DateTime.Now)
                            {
                                if ((server.DisableRadioUntil - DateTime.Now).Days > 1 )                            
                                    message = "Remote Disabled for until further notice. " + server.DisabledReason;
                                else if ((server.DisableRadioUntil - DateTime.Now).TotalHours > 1)
                                    message = "Remote Disabled for '" + Math.Round((server.DisableRadioUntil - DateTime.Now).TotalHours, 1).ToString() + "' hours. " + server.DisabledReason;
                                else
                                    message = "Remote Disabled for '" + Math.Round((server.DisableRadioUntil - DateTime.Now).TotalMinutes, 1).ToString() + "' minutes. " + server.DisabledReason;

                                // Refused before the login and club checks, so guests and members
                                // alike see the disable reason.
                                return false;
                            }
                            else
                            {
                                // Once the until time has passed, the disable is lifted on the
                                // server object itself, so later calls and RadioInUseBy see the
                                // remote as enabled.
                                server.DisabledReason = "";
                                server.DisableRadioUntil = DateTime.MinValue;
                                server.DisableRadio = false;
                            }
                        }

                    // Require Login
                    if (RCF.Numeric.ToBool(config.RequireLogin))
                    {
                        // With RequireLogin on, any unauthenticated client is refused writes,
                        // whatever GuestsCantRead says; that setting only governs reads.
                        if (!client.Authd)
                        {
                            message = "Guests are not allowed, please login with your RalsaRex.com account.";
                            return false;
                        }                        
                    }


                    // Club Check
                    if (RCF.Numeric.ToBool(config.ClubMode))
                    {
                        // Unlike the read path, this asks the database. A pending or denied
                        // request refuses with the waiting text, and a client whose club_member
                        // column is not true is refused unless the command is a membership
                        // request.
                        if (IsClubWaiting(db, client, out message))
                        {
                            message = "Your club membership request is waiting approval by the remote owner.";
                            return false;
                        }
                        else if (!IsClubMember(db, client))
                        {
                            if (command.StartsWith("post::request-")) return true;

                            message = "You must request club membership before control is allowed.";
                            return false;
                        }
                     } // club mode

                    // Events Active
                    if (EventUsingRadio(db, out message))
                        return false;

                    // Reserved Slot Check
                    if (ReservedSlotInUse(client, states, out message))
                        return false;

                    // Reached only after no event is starting this minute and no other client's
                    // reserved slot is active; the radio owner transmitting locally then blocks
                    // every non-admin.
                    if (server.RadioOwnerInTX)
                    {
                        message = "TX in use by Radio Owner, please wait for them to unkey.";
                        return false;
                    }

                    

                    // Blocked Freqs, User-RX-Range,Global-RX-Range
                    if (command.Contains("post::frequency::"))
                    {
                        // The frequency is the text after the prefix with CR, LF and tab trimmed
                        // from both ends; spaces are not trimmed and are left for IsNumeric to
                        // judge.
                        gotFreqStr = command.Replace("post::frequency::", "").Trim(new char[] { '\r','\n','\t' });

                        // Three range checks run in order and the first hit refuses. The first is
                        // outside the rx_range setting, when enabled. The second is inside the
                        // global blocked_range setting, when enabled. The third is inside the
                        // client's own BlockedFreqs.
                        if (RCF.Numeric.IsNumeric(gotFreqStr))
                        {
                           
                            if (db.StrToBool(db.GetSetting("enable_rx_range")))
                            {
                                if (server.isOutOfRange(gotFreqStr, db.GetSetting("rx_range")))
                                {
                                    message = "Sorry, frequency not within allowed range.";
                                    return false;
                                }
                            }

                            if (db.StrToBool(db.GetSetting("enable_blocked_range")))
                            {
                                if (server.isInRange(gotFreqStr, db.GetSetting("blocked_range")))
                                {
                                    message = "Sorry, frequency is within globaly blocked range.";
                                    return false;
                                }
                            }

                            // The per-user blocked list has no enable setting and is checked
                            // whenever the frequency is numeric.
                            if (server.isInRange(gotFreqStr, client.BlockedFreqs))
                            {
                                message = "Sorry, frequency is within user blocked range.";
                                return false;
                            }
                        }
                        else
                        {
                            // A non-numeric value is refused outright rather than passed on to the
                            // radio.
                            message = "Sorry, frequency is not a valid number.";
                            return false;
                        }
                    }

                    // Blocked Freqs, User-RX-Range,Global-RX-Range
                    if (command.Contains("post::frequencyb::"))
                    {
                        // The same checks as the post::frequency:: block, for the second frequency
                        // command. The two prefixes differ by the letter b, so a command matches
                        // at most one of the blocks.
                        gotFreqStr = command.Replace("post::frequencyb::", "").Trim(new char[] { '\r', '\n', '\t' });

                        if (RCF.Numeric.IsNumeric(gotFreqStr))
                        {

                            if (db.StrToBool(db.GetSetting("enable_rx_range")))
                            {
                                if (server.isOutOfRange(gotFreqStr, db.GetSetting("rx_range")))
                                {
                                    message = "Sorry, frequency not within allowed range.";
                                    return false;
                                }
                            }

                            if (db.StrToBool(db.GetSetting("enable_blocked_range")))
                            {
                                if (server.isInRange(gotFreqStr, db.GetSetting("blocked_range")))
                                {
                                    message = "Sorry, frequency is within globaly blocked range.";
                                    return false;
                                }
                            }

                            if (server.isInRange(gotFreqStr, client.BlockedFreqs))
                            {
                                message = "Sorry, frequency is within user blocked range.";
                                return false;
                            }
                        }
                        else
                        {
                            message = "Sorry, frequency is not a valid number.";
                            return false;
                        }
                    }

                    // Blocked Freqs, User-RX-Range,Global-RX-Range
                    if (command.Contains("post::band::"))
                    {
                        // The band name is reduced before lookup: every capital M and then every
                        // "cm" is removed, so "20M" becomes "20" and "70cm" becomes "70".
                        // RCF.Radio.GetBandFrequency then turns that into a frequency string.
                        gotFreqStr = RCF.Radio.GetBandFrequency(command.Replace("post::band::", "").Replace("M", "").Replace("cm", "").Trim(new char[] { '\r', '\n', '\t' }));

                        // A result of "0" is treated as an unknown band and refused; any other
                        // value goes through the same three range checks as a typed frequency.
                        if (gotFreqStr != "0")
                        {
                            if (db.StrToBool(db.GetSetting("enable_rx_range")))
                            {
                                if (server.isOutOfRange(gotFreqStr, db.GetSetting("rx_range")))
                                {
                                    message = "Sorry, frequency not within allowed range.";
                                    return false;
                                }
                            }

                            if (db.StrToBool(db.GetSetting("enable_blocked_range")))
                            {
                                if (server.isInRange(gotFreqStr, db.GetSetting("blocked_range")))
                                {
                                    message = "Sorry, frequency is within globaly blocked range.";
                                    return false;
                                }
                            }

                             if (server.isInRange(gotFreqStr, client.BlockedFreqs))
                            {
                                message = "Sorry, frequency is within user blocked range.";
                                return false;
                            }
                        }
                        else
                        {
                            message = "Sorry, band is not a valid number.";
                            return false;
                        }


                    }


                    // FEATURES
                    if (!command.StartsWith("cw::") && !command.ToLower().StartsWith("post::message::cw") && !command.ToLower().StartsWith("post::message::data"))
                    {
                        // CW and data message commands skip both feature lists. The cw:: prefix is
                        // compared case-sensitively, and the message prefixes after lowercasing.
                        // For all other commands the global blocked_features setting, when
                        // enabled, is split into feature names.
                        if (db.StrToBool(db.GetSetting("enable_blocked_features")))
                        {
                            list = RCF.CommaSeparatedValues.Split(db.GetSetting("blocked_features"));

                            foreach (string feat in list)
                            {
                                // Only colon-split pieces from index 3 on are compared, whole and
                                // case-insensitively. "post::button::vox::1" splits into post,
                                // empty, button, empty, vox, empty, 1, so "vox" and "1" are
                                // compared but the command kind "button" at index 2 is not.
                                int i = 0;

                                foreach (string str in command.Split(new char[] { ':' }))
                                {
                                    if (i > 2 && str.Length > 0)
                                    {
                                        if (str.ToLower() == feat.ToLower())
                                        {
                                            // The first blocked feature found ends the check with
                                            // a refusal naming it.
                                            message = "The '" + feat + "' feature has been disabled.";
                                            return false;
                                        }
                                    }

                                    i++;
                                }
                            }
                        }

                        // USER BLOCKED FEATURES
                        list = Auth.GetUserBlockedFeatures(client);

                        // The client's own blocked features are matched the same way, but the
                        // refusal says the user lacks permission rather than that the feature is
                        // disabled. An empty name from two adjacent commas never matches, since
                        // only non-empty pieces are compared.
                        foreach (string feat in list)
                        {
                            int i = 0;

                            foreach (string str in command.Split(new char[] { ':' }))
                            {
                                if (i > 2 && str.Length > 0)
                                {
                                    if (str.ToLower() == feat.ToLower())
                                    {
                                        message = "You do not have permission to use the '" + feat + "' feature.";
                                        return false;
                                    }
                                }

                                i++;
                            }
                        }

                        
                    }

                    // extra security options
                    if (RCF.Numeric.ToBool(db.GetSetting("extra_other_security")))
                    {                        
                        // With extra_other_security on, each other device needs its own permission
                        // column. The amp::, rotator::, switch:: and tuner:: commands each get a
                        // pending-or-denied check followed by a granted check.
                        if (command.StartsWith("amp::"))
                        {
                            // A pending or denied request refuses with one shared waiting text for
                            // all four devices, replacing the specific denial text that
                            // IsAmpWaiting produced.
                            if (IsAmpWaiting(db, client, out message))
                            {
                                message = "Your request for permission to use other devices is waiting approval by the remote owner.";
                                return false;
                            }

                            if (!IsAmpUser(db, client))
                            {
                                if (command.StartsWith("post::request-")) return true;

                                message = "You must request permission to use Amp related features.";
                                return false;
                            }
                        }

                        // Rotator commands follow the amp pattern, using IsRotatorWaiting and the
                        // has_rotator column.
                        if (command.StartsWith("rotator::"))
                        {
                            if (IsRotatorWaiting(db, client, out message))
                            {
                                message = "Your request for permission to use other devices is waiting approval by the remote owner.";
                                return false;
                            }

                            if (!IsRotatorUser(db, client))
                            {
                                if (command.StartsWith("post::request-")) return true;

                                message = "You must request permission to use Rotator related features.";
                                return false;
                            }
                        }

                        // Switch commands follow the same pattern with the has_switch column.
                        if (command.StartsWith("switch::"))
                        {
                            if (IsSwitchWaiting(db, client, out message))
                            {
                                message = "Your request for permission to use other devices is waiting approval by the remote owner.";
                                return false;
                            }

                            if (!IsSwitchUser(db, client))
                            {
                                if (command.StartsWith("post::request-")) return true;

                                message = "You must request permission to use Switch related features.";
                                return false;
                            }
                        }

                        // Tuner commands follow the same pattern with the has_tuner column.
                        if (command.StartsWith("tuner::"))
                        {
                            if (IsTunerWaiting(db, client, out message))
                            {
                                message = "Your request for permission to use other devices is waiting approval by the remote owner.";
                                return false;
                            }

                            if (!IsTunerUser(db, client))
                            {
                                if (command.StartsWith("post::request-")) return true;

                                message = "You must request permission to use Tuner related features.";
                                return false;
                            }
                        }
                    }

                    // Any Other TX/CAT-WRITE not captured above fall in here and are also checked for TX permissions:
                    if (command.StartsWith("post::button::"))
                    {
                        // General Freq Changes already handled.
                        if (CommandContainsFeature(Auth.TX_RelatedButtons, command))
                        {
                            // A TX-related button needs TX permission: a pending or denied TX
                            // request refuses first, then a missing cantx grant.
                            if (IsTXWaiting(db, client, out message))
                            {
                                message = "Your TX request is waiting approval by the remote owner.";
                                return false;
                            }
                            else if (!IsTXUser(db, client))
                            {
                                if (command.StartsWith("post::request-")) return true;

                                message = "You must request permission to use TX related features.";
                                return false;
                            }
                            // TX Range
                            if (command.Contains("::1") && db.StrToBool(db.GetSetting("enable_tx_range")))
                                if (server.isCurrentFrequencyNumeric() && !command.ToLower().Contains("pwr") && !command.ToLower().Contains("stop") && !command.ToLower().Contains("tx-a") && !command.ToLower().Contains("tx-b") && !command.ToLower().Contains("tx-m") && !command.ToLower().Contains("tx-s"))
                                    if (server.isOutOfTxRange(db.GetSetting("tx_range")))
                                    {
                                        // The TX range is checked only when a range is enabled,
                                        // the current frequency is numeric, and the button command
                                        // contains "::1". Buttons whose text contains pwr, stop,
                                        // tx-a, tx-b, tx-m or tx-s are exempt. Such a command is
                                        // refused when the current frequency is outside tx_range.
                                        message = "Sorry, TX is blocked for the current frequency.";
                                        return false;
                                    }

                            // Set only after all of this button's TX checks have passed, so a
                            // refused command never raises the flag.
                            server.ClientSetTxRelatedFeature = true; // force the server to flag changed every time, to force db.scrap and command.set("updated")
                        } // end if CommandContainsFeature TX_RelatedButtons
                        
                    } else if (command.StartsWith("post::dropdown::"))
                    {
                        // Dropdowns, sliders and messages repeat the button's TX checks. Their TX
                        // range check, however, applies to every TX-related command of that kind,
                        // with no ::1 or name exclusions.
                        if (CommandContainsFeature(Auth.TX_RelatedDropdowns, command))
                        {
                            if (IsTXWaiting(db, client, out message))
                            {
                                message = "Your TX request is waiting approval by the remote owner.";
                                return false;
                            }
                            else if (!IsTXUser(db, client))
                            {
                                if (command.StartsWith("post::request-")) return true;

                                message = "You must request permission to use TX related features.";
                                return false;
                            }
                            // TX Range
                            if (db.StrToBool(db.GetSetting("enable_tx_range")))
                                if (server.isCurrentFrequencyNumeric())
                                    if (server.isOutOfTxRange(db.GetSetting("tx_range")))
                                    {
                                        message = "Sorry, TX is blocked for the current frequency.";
                                        return false;
                                    }

                            server.ClientSetTxRelatedFeature = true; // force the server to flag changed every time, to force db.scrap and command.set("updated")
                        }
                    } else if (command.StartsWith("post::slider::"))
                    {
                        // With TX_RelatedSliders empty, this block does not run for any slider.
                        if (CommandContainsFeature(Auth.TX_RelatedSliders, command))
                        {
                            if (IsTXWaiting(db, client, out message))
                            {
                                message = "Your TX request is waiting approval by the remote owner.";
                                return false;
                            }
                            else if (!IsTXUser(db, client))
                            {
                                if (command.StartsWith("post::request-")) return true;

                                message = "You must request permission to use TX related features.";
                                return false;
                            }
                            // TX Range
                            if (db.StrToBool(db.GetSetting("enable_tx_range")))
                                if (server.isCurrentFrequencyNumeric())
                                    if (server.isOutOfTxRange(db.GetSetting("tx_range")))
                                    {
                                        message = "Sorry, TX is blocked for the current frequency.";
                                        return false;
                                    }

                            server.ClientSetTxRelatedFeature = true; // force the server to flag changed every time, to force db.scrap and command.set("updated")
                        }
                    } else if (command.StartsWith("post::message::"))
                    {
                        // Through TX_RelatedMessages, commands naming psk or rtty need TX
                        // permission here. So do cw and data messages, which reach this block even
                        // though they were exempt from feature blocking.
                        if (CommandContainsFeature(Auth.TX_RelatedMessages, command))
                        {
                            if (IsTXWaiting(db, client, out message))
                            {
                                message = "Your TX request is waiting approval by the remote owner.";
                                return false;
                            }
                            else if (!IsTXUser(db, client))
                            {
                                if (command.StartsWith("post::request-")) return true;

                                message = "You must request permission to use TX related features.";
                                return false;
                            }
                            // TX Range
                            if (db.StrToBool(db.GetSetting("enable_tx_range")))
                                if (server.isCurrentFrequencyNumeric())
                                    if (server.isOutOfTxRange(db.GetSetting("tx_range")))
                                    {
                                        message = "Sorry, TX is blocked for the current frequency.";
                                        return false;
                                    }

                            server.ClientSetTxRelatedFeature = true; // force the server to flag changed every time, to force db.scrap and command.set("updated")
                        }
                    }


                    // TX Protocol Command (a second check, just in case the others didn't work)
                    if (ctype == Protocol.CommandType.tx)
                    {
                        // Tx-typed commands also need the client's TxUser flag, whatever their
                        // prefix, so a tx command missed by the lists above is still checked.
                        if (!client.TxUser)
                        {
                            if (command.StartsWith("post::request-")) return true;

                            message = "You must request permission to use TX related features.";
                            return false;
                        }
                    }
                        

                    // Restrict Remote to TX Users and Club Members
                    if (server.RestrictRemoteToTxAndAdmins && !client.ClubMember && !client.TxUser)
                    {
                        // While the server restriction is on, non-admins who are neither
                        // ClubMember nor TxUser are refused; admins left the method earlier.
                        message = "The remote has been restricted to Club Members and/or TX Users until further notice.";
                        return false;
                    }

                    
                // Basic Routines to Decide If they can Tune the Radio
                // 1 : if someone is requesting and someone is "TUNING"
                //     or 
                //     if someone is requesting and the tuner time is less than 10 minutes

                    if (RCF.Numeric.ToBool(config.WaitToTune))
                    {
                        // Wait-to-tune queues clients, and a spot above zero means someone else is
                        // ahead. While the current tuner is within its 10 minutes, the wait shown
                        // is the rest of those minutes plus 10 for each place beyond the first.
                        // Spot 2 with the tuner 4 minutes in gives 6 + 10 = 16 minutes.
                        if (states.Count > 0)
                        {                   
                            if (server.GetSpotInWaitingLine(client) > 0)
                            {
                                if (DateTime.Now - server.GetTunerStartTime() < new TimeSpan(0, 10, 0))
                                {
                                    message = "(Wait To Tune) You're #" + server.GetSpotInWaitingLine(client).ToString() + " in line, please wait about " + Math.Round((new TimeSpan(0, 10, 0) - (DateTime.Now - server.GetTunerStartTime())).TotalMinutes + (10 * server.GetSpotInWaitingLine(client) - 10), 3) + " minutes for your turn to tune.";
                                    return false;
                                }
                                else
                                {
                                    // The current tuner's 10 minutes are up, so they are moved to
                                    // the end of the line and this client's spot is read again; if
                                    // it is now zero, the command passes.
                                    server.BumpTunerToEndOfWaitingList();

                                    if (server.GetSpotInWaitingLine(client) > 0) // double check it wasn't the same person at the front of line
                                    {
                                        message = "(Wait To Tune) You're #" + server.GetSpotInWaitingLine(client).ToString() + " in line, please wait about " + Math.Round((new TimeSpan(0, 10, 0) - (DateTime.Now - server.GetTunerStartTime())).TotalMinutes + (10 * server.GetSpotInWaitingLine(client) - 10), 3) + " minutes for your turn to tune.";
                                        return false;
                                    }
                                }
                            } // wait to tune
                        } // if states

                    } else if (RCF.Numeric.ToBool(config.AskToTune))
                    {


                        // Ask-to-tune applies only when WaitToTune is off and more than one client
                        // is connected, and the client must have asked first.
                        if (states.Count > 1) // don't need to ask when only one in server: self
                        {
                            if (!client.HasAsked)
                            {
                                message = "Please ask before tuning the remote.";
                                return false;
                            }

                            // If no client has HasResponded set, the asker waits up to one minute
                            // from askTime. After that minute, or once any client has responded
                            // (the asker included), tuning is allowed.
                            if (!GetTunerResponse(states))
                            {
                                if (DateTime.Now - client.askTime < new TimeSpan(0, 1, 0))
                                {
                                    // The countdown shows only the Seconds part of the remaining
                                    // time, so 20.4 seconds after asking it shows 39.
                                    message = "Waiting for a response, you may tune in (" + (new TimeSpan(0, 1, 0) - (DateTime.Now - client.askTime)).Seconds + " seconds).";
                                    return false;
                                }
                            } // if no response by all

                        } // if clients > 1

                    } // else if ask to tune:



                   // A write or tx command that survived the whole chain falls through to the
                   // final return true.
                   break;
            } // switch command type (local database lookup for commands)

            // Read commands that passed, and command types with no case above, end here as
            // allowed.
            return true;
        }

        /// <summary>
        /// Doubles each single quote so a name or IP can be placed inside a single-quoted SQL
        /// literal for db.Select and db.Update; null becomes an empty string.
        /// </summary>
        private static string SqlQuote(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        // check for banned user
        public static bool isBanned(RCF.Database db, RadioClient client, out string message)
        {
            // Starts empty, so a not-banned result carries no message.
            message = "";

            // check for banned user
            SortedDictionary<int, String[]> retVal = db.Select("banned,banned_until", "users", "name='" + SqlQuote(client.Name) + "'");

            // Only the first matching users row is read, with columns in the order banned,
            // banned_until. When the user has a row, the ips table is never consulted, even if
            // that row is not banned.
            if (retVal.Count > 0)            
            {
                if (db.StrToBool(retVal[0][0]))
                {
                    // An empty banned_until means a ban with no end. Otherwise it is parsed with
                    // DateTime.Parse, which throws on text it cannot read.
                    if (retVal[0][1].Length > 0)
                    {
                        DateTime untilDT = DateTime.Parse(retVal[0][1]);

                        if (untilDT > DateTime.Now)                        
                            message = "You have been banned until " + retVal[0][1] + ".";                        
                        else
                        {
                            // An expired ban is lifted in the database (banned 0, banned_until
                            // empty) and the command proceeds; client.Banned is left as it was.
                            string[] fields = { "banned", "banned_until" };
                            string[] vals = { "0", "" };
                            db.Update("users", fields, vals, "name='" + SqlQuote(client.Name) + "'");

                            return false;
                        }
                    }
                    else
                    {
                        message = "You have been banned.";
                    }

                    // The client object keeps the first ban message it receives; later calls do
                    // not overwrite the stored message.
                    if (!client.Banned)
                    {
                        client.Banned = true;
                        client.BannedMessage = message;
                    }

                    return true;
                }
            }
            else // name in db not found ... must be guest ... check ip
            {
                // With no user row, the client is checked by its IPAddress in the ips table under
                // the same rules: timed bans expire and are cleared, and an empty until means
                // permanent.
                retVal = db.Select("banned,banned_until", "ips", "ip='" + SqlQuote(client.IPAddress) + "'");

                if (retVal.Count > 0)
                {
                    if (db.StrToBool(retVal[0][0]))
                    {
                        if (retVal[0][1].Length > 0)
                        {
                            DateTime untilDT = DateTime.Parse(retVal[0][1]);

                            if (untilDT > DateTime.Now)                            
                                message = "Your IP \"" + client.IPAddress + "\" has been banned until " + retVal[0][1] + ".";                            
                            else
                            {
                                string[] fields = { "banned", "banned_until" };
                                string[] vals = { "0", "" };
                                db.Update("ips", fields, vals, "ip='" + SqlQuote(client.IPAddress) + "'");

                                return false;
                            }
                        }
                        else
                        {
                            message = "Your IP \"" + client.IPAddress + "\" has been banned.";                            
                        }

                        if (!client.Banned)
                        {
                            client.Banned = true;
                            client.BannedMessage = message;
                        }

                        return true;
                    }
                }

                

            }

            // Reached when no row matched or the matched row's banned column is false.
            return false;
        }


        private static bool EventUsingRadio(RCF.Database db, out string message)
        {
            message = "";

            // Reads every events row. The first row whose start falls in the current minute ends
            // the scan.
            SortedDictionary<int, string[]> retVal = db.Select(RCF.Database.SelectAll, "events");

            foreach(KeyValuePair<int, string[]> kvp in retVal)
            {                
                // The default is a year in the past, so a row with an empty start field can never
                // pass the time test below.
                DateTime dt = DateTime.Now - TimeSpan.FromDays(365); // set time to last year

                int i = 0;
                foreach(string str in kvp.Value)
                {
                    if (str.Length > 0)
                    {
                        // Only the field at index 1 is used as the start time; all other columns
                        // are ignored.
                        if (i == 1) // start time field
                        {
                            dt = DateTime.Parse(str);
                        }
                    }
                    i++;
                }

                // Event is current or yet to come...
                if (dt > DateTime.Now.AddMinutes(-1))
                {
                    // Only an event starting within the current minute blocks the radio, before
                    // and after its start time alike.
                    if (dt.Date == DateTime.Now.Date && dt.Hour == DateTime.Now.Hour && dt.Minute == DateTime.Now.Minute)
                    {
                        Console.WriteLine("One Time Event in Use.");
                        return true; //double weird on the date check, but you never know
                    }
                }

                // Each event start time that did not block the radio is written to the console.
                Console.WriteLine(dt.ToString());

            } // for on events

            return false;
        }

        private static string[] GetUserBlockedFeatures(RadioClient client)
        {
            // BlockedFeatures is split by hand. A trailing comma is added if missing so the last
            // name is closed, and each comma stores the collected text; "vox,atu" becomes
            // "vox,atu," and gives vox and atu.
            string str = client.BlockedFeatures;
            // The array is sized by RCF.CommaSeparatedValues.Count. When the string is empty the
            // loop does not run, so any slots the array has stay null.
            string[] data = new string[RCF.CommaSeparatedValues.Count(str)];

            if (str.Length > 0)
            {
                string data_str = "";
                int i = 0;

                if (!str.EndsWith(","))
                {
                    str += ",";
                }

                for(int z = 0; z < str.Length; z++)
                {
                    if (str[z] == ',')
                    {
                        data[i] = data_str;
                        data_str = "";
                        i++;
                    }
                    else
                    {
                        data_str += str[z].ToString();
                    }
                }

            }

            return data;
        }

        /// <summary>
        /// Returns a display string. The disabled notice takes priority, then the name of the first
        /// client with isTuning set, otherwise the open notice. Only DisableRadio is read here, so
        /// an expired window is cleared solely by CanUseCommand.
        /// </summary>
        public static string RadioInUseBy(RadioServer server, List<RadioClient> states)
        {
            // Remote Disabled Check
            if (server.DisableRadio)            
                return " * Remote Disabled * ";

            foreach (RadioClient client in states)
            {
                if (client.isTuning)
                {
                    return client.Name;
                }
            }

            return " * Remote Open * ";
        }

        /// <summary>
        /// The same tuning scan as RadioInUseBy, without the disabled check.
        /// </summary>
        public static bool RadioInUse(List<RadioClient> states)
        {
            foreach (RadioClient client in states)
            {
                if (client.isTuning)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when any client has InTX set. ServerInTXBy walks the list in the same order, so the
        /// name it gives belongs to the first transmitting client.
        /// </summary>
        public static bool ServerInTX(List<RadioClient> states)
        {
            foreach (RadioClient client in states)
            {
                if (client.InTX) return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an empty string when no client is transmitting.
        /// </summary>
        private static string ServerInTXBy(List<RadioClient> states)
        {
            foreach (RadioClient client in states)
            {
                if (client.InTX) return client.Name;
            }

            return "";
        }

        /// <summary>
        /// True once any client in states, the asker included, has HasResponded set.
        /// </summary>
        private static bool GetTunerResponse(List<RadioClient> states)
        {

            foreach (RadioClient client in states)
            {
                if (client.HasResponded)
                {                    
                    return true;
                }
            }

            return false;

        }

        /// <summary>
        /// Looks at other clients only, compared by reference. A reserved slot lasts 30 minutes
        /// from ReservedSlotStartTime: one started 12.5 minutes ago reports 17.5 minutes left and
        /// refuses. A slot older than 30 minutes is switched off on that client and the scan
        /// continues.
        /// </summary>
        public static bool ReservedSlotInUse(RadioClient rClient, List<RadioClient> states, out string message)
        {
            message = "";
            foreach (RadioClient client in states)
            {
                if (rClient != client)
                {
                    if (client.ReservedSlotActive)
                    {
                        TimeSpan timeDiff = DateTime.Now - client.ReservedSlotStartTime;

                        if (timeDiff.TotalMinutes < 30)
                        {
                            double freeIn = 30 - timeDiff.TotalMinutes;
                            message = "Reserved Slot in use by " + client.Name + " for another " + Math.Round(freeIn, 2) + " minutes.";

                            return true;
                        }
                        else
                        {
                            client.ReservedSlotActive = false;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Names containing "guest" in any case are never members and skip the query. Otherwise the
        /// club_member column of the first matching users row decides, and no row means false.
        /// </summary>
        public static bool IsClubMember(RCF.Database db, RadioClient rClient)
        {
            if(!rClient.Name.ToLower().Contains("guest"))
            {
                // Only the query runs under resLock; the count and value are read afterwards from
                // this thread's res.
                res = null;
                lock (resLock)
                {
                    res = db.Select("club_member", "users", "name='" + SqlQuote(rClient.Name) + "'");
                }
                if(res.Count > 0) return db.StrToBool(res[0][0]);
            }

            return false;
        }

        /// <summary>
        /// The same pattern as IsClubMember, deciding on the cantx column.
        /// </summary>
        public static bool IsTXUser(RCF.Database db, RadioClient rClient)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("cantx", "users", "name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0) return db.StrToBool(res[0][0]);
            }

            return false;
        }

        /// <summary>
        /// The query finds only users whose club_member is '0', so a granted member returns false
        /// with an empty message. A club_waiting value of "2" is a denial and returns true with the
        /// denial text, adding deny_reason when the row has that column. Any other value returns
        /// StrToBool of it, with the waiting text set even when that is false.
        /// </summary>
        public static bool IsClubWaiting(RCF.Database db, RadioClient rClient, out string message)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("club_waiting,deny_reason", "users", "club_member='0' AND name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0)
                {
                    if (res[0][0] == "2" && res[0].Length > 1)
                    {
                        message = "Club Membership Request Denied, " + res[0][1] + ".";
                        return true;
                    }
                    else if (res[0][0] == "2")
                    {
                        message = "Club Membership Request Denied.";
                        return true;
                    }
                    else
                    {
                        message = "Sorry, your Club Membership Request is awaiting approval.";
                        return db.StrToBool(res[0][0]);
                    }
                }
            }

            // Guest names and users with no matching row also end here, with no message.
            message = "";
            return false;
        }
        /// <summary>
        /// The same rules as IsClubWaiting, applied to TX: only rows where cantx is '0' are found,
        /// and a tx_waiting of "2" means denied.
        /// </summary>
        public static bool IsTXWaiting(RCF.Database db, RadioClient rClient, out string message)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("tx_waiting,deny_reason", "users", "cantx='0' AND name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0)
                {
                    if (res[0][0] == "2" && res[0].Length > 1)
                    {
                        message = "TX Request Denied, " + res[0][1] + ".";
                        return true;
                    }
                    else if (res[0][0] == "2")
                    {
                        message = "TX Request Denied.";
                        return true;
                    }
                    else
                    {
                        message = "Sorry, your TX request is awaiting approval.";
                        return db.StrToBool(res[0][0]);
                    }
                }
            }

            message = "";
            return false;
        }

        /// <summary>
        /// The same pattern as IsTXUser, deciding on the has_amp column.
        /// </summary>
        public static bool IsAmpUser(RCF.Database db, RadioClient rClient)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("has_amp", "users", "name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0) return db.StrToBool(res[0][0]);
            }

            return false;
        }

        /// <summary>
        /// The amp, tuner, switch and rotator waiting checks all read the one other_waiting column.
        /// They differ only in which has_ column must be '0', so a single pending or denied value
        /// shows for every device the user lacks.
        /// </summary>
        public static bool IsAmpWaiting(RCF.Database db, RadioClient rClient, out string message)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("other_waiting,deny_reason", "users", "has_amp='0' AND name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0)
                {
                    if (res[0][0] == "2" && res[0].Length > 1)
                    {
                        message = "Amp Request Denied, " + res[0][1] + ".";
                        return true;
                    }
                    else if (res[0][0] == "2")
                    {
                        message = "Amp Request Denied.";
                        return true;
                    }
                    else
                    {
                        message = "Sorry, your request for amp access is awaiting approval.";
                        return db.StrToBool(res[0][0]);
                    }
                }
            }

            message = "";
            return false;
        }

        /// <summary>
        /// The same pattern as IsAmpUser, deciding on the has_tuner column.
        /// </summary>
        public static bool IsTunerUser(RCF.Database db, RadioClient rClient)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("has_tuner", "users", "name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0) return db.StrToBool(res[0][0]);
            }

            return false;
        }

        /// <summary>
        /// Matches rows where has_tuner is '0' and reads the shared other_waiting value.
        /// </summary>
        public static bool IsTunerWaiting(RCF.Database db, RadioClient rClient, out string message)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("other_waiting,deny_reason", "users", "has_tuner='0' AND name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0)
                {
                    if (res[0][0] == "2" && res[0].Length > 1)
                    {
                        message = "Tuner Request Denied, " + res[0][1] + ".";
                        return true;
                    }
                    else if (res[0][0] == "2") // 2 = Deny / Ignore
                    {
                        message = "Tuner Request Denied.";
                        return true;
                    }
                    else
                    {
                        message = "Sorry, your request for tuner access is awaiting approval."; // 1 =  waiting
                        return db.StrToBool(res[0][0]);
                    }
                }
            }

            message = "";
            return false;
        }

        /// <summary>
        /// The same pattern as IsAmpUser, deciding on the has_switch column.
        /// </summary>
        public static bool IsSwitchUser(RCF.Database db, RadioClient rClient)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("has_switch", "users", "name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0) return db.StrToBool(res[0][0]);
            }

            return false;
        }

        /// <summary>
        /// Matches rows where has_switch is '0' and reads the shared other_waiting value.
        /// </summary>
        public static bool IsSwitchWaiting(RCF.Database db, RadioClient rClient, out string message)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("other_waiting,deny_reason", "users", "has_switch='0' AND name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0)
                {
                    if (res[0][0] == "2" && res[0].Length > 1)
                    {
                        message = "Switch Request Denied, " + res[0][1] + ".";
                        return true;
                    }
                    else if (res[0][0] == "2")
                    {
                        message = "Switch Request Denied.";
                        return true;
                    }
                    else
                    {
                        message = "Sorry, your request for switch access is awaiting approval.";
                        return db.StrToBool(res[0][0]);
                    }
                }
            }

            message = "";
            return false;
        }

        /// <summary>
        /// The same pattern as IsAmpUser, deciding on the has_rotator column.
        /// </summary>
        public static bool IsRotatorUser(RCF.Database db, RadioClient rClient)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock (resLock)
                {
                    res = db.Select("has_rotator", "users", "name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0) return db.StrToBool(res[0][0]);
            }

            return false;
        }

        /// <summary>
        /// Matches rows where has_rotator is '0' and reads the shared other_waiting value.
        /// </summary>
        public static bool IsRotatorWaiting(RCF.Database db, RadioClient rClient, out string message)
        {
            if (!rClient.Name.ToLower().Contains("guest"))
            {
                res = null;
                lock(resLock)
                {
                    res = db.Select("other_waiting,deny_reason", "users", "has_rotator='0' AND name='" + SqlQuote(rClient.Name) + "'");
                }
                if (res.Count > 0)
                {
                    if (res[0][0] == "2" && res[0].Length > 1)
                    {
                        message = "Rotator Request Denied, " + res[0][1] + ".";
                        return true;
                    }
                    else if (res[0][0] == "2")
                    {
                        message = "Rotator Request Denied.";
                        return true;
                    }
                    else
                    {
                        message = "Sorry, your request for rotator access is awaiting approval.";
                        return db.StrToBool(res[0][0]);
                    }
                }
            }

            message = "";
            return false;
        }


    }

}
