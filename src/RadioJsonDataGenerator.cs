/*
 * Builds the JSON status text for the remote station from static state set elsewhere: a profile,
 * the server, and up to five device objects. GenerateJSON writes the profile fields, then always
 * the radio section, then amp, rotator, switch and tuner sections only for devices that are set,
 * and finally the users list. Each section method returns a quoted key with a one-element array,
 * so the caller joins the sections with commas inside one object. GenerateJSON reads Profile
 * directly, so Profile must be set before the call.
 */
using System;
using RCF;

namespace RCFserver
{
    /// <summary>
    /// JSON is built by string concatenation, and values are inserted as given. Only the profile
    /// name, welcome and popup are URI-escaped, and the user names JSON-escaped.
    /// </summary>
    class RadioJsonDataGenerator
    {
        public static RalsaRex.Profile Profile;
        public static RadioServer Server = null;
        public static RCF.Database Database = null;

        public static RCF.Radio Radio;
        public static RCF.Radio Amp;
        public static RCF.Radio Tuner;
        public static RCF.Radio Rotator;
        public static RCF.Radio Switch;

        public static string GenerateRadioJSON()
        {
            // With no radio the section is an array holding one empty object, so the key is still
            // present.
            string json = "\"radio\": [{";
            if (Radio != null)
            {
                json += "\"driver\": \"" + Radio.GetRadio() + "\",";
                json += "\"frequency\": \"" + Radio.GetFrequency() + "\",";
                // A second frequency is written only when it is non-empty and not the string 0.
                if (Radio.GetFrequencyB().Length > 0 && Radio.GetFrequencyB() != "0") json += "\"frequencyb\":\"" + Radio.GetFrequencyB() + "\",";
                // The first dropdown found among these five names supplies the mode, and if none
                // exists the key is left out.
                if (Radio.HasDropdown("Mode"))
                {
                    json += "\"mode\":\"" + Radio.GetDropdown("Mode") + "\",";
                }
                else if (Radio.HasDropdown("ModeA"))
                {
                    json += "\"mode\":\"" + Radio.GetDropdown("ModeA") + "\",";
                }
                else if (Radio.HasDropdown("Mode A"))
                {
                    json += "\"mode\":\"" + Radio.GetDropdown("Mode A") + "\",";
                }
                else if (Radio.HasDropdown("MainMode"))
                {
                    json += "\"mode\":\"" + Radio.GetDropdown("MainMode") + "\",";
                }
                else if (Radio.HasDropdown("Main Mode"))
                {
                    json += "\"mode\":\"" + Radio.GetDropdown("Main Mode") + "\",";
                }
                // smeter has no trailing comma, so each later key puts its own comma in front.
                json += "\"smeter\":\"" + Radio.GetSmeter() + "\"";
                if (Radio.GetSmeterB().Length>0) json += ",\"smeterb\":\"" + Radio.GetSmeterB() + "\"";
                if (Radio.HasButton("TX")) json += ",\"intx\":\"" + Radio.GetButton("TX") + "\"";
             
                // The profile flags are written only when a radio is present.
                if (Profile != null)
                {
                    json += ",\"login_required\":\"" + Numeric.FromBool(Numeric.ToBool(Profile.RequireLogin)) + "\"";
                    json += ",\"tx_allowed\":\"" + Numeric.FromBool(Numeric.ToBool(Profile.CanTX)) + "\"";
                    json += ",\"club_mode\":\"" + Numeric.FromBool(Numeric.ToBool(Profile.ClubMode)) + "\"";
                }

            }
            json += "}]";

            return json;
        }

        public static string GenerateAmpJSON()
        {
            string json = "\"amp\": [{";
            if (Amp != null)
            {
                json += "\"driver\": \"" + Amp.GetRadio() + "\",";
                // fwd is always written, from the PowerOut slider.
                json += "\"fwd\": \"" + Amp.GetSlider("PowerOut") + "\"";
                if (Amp.HasSlider("VSWR")) json += ",\"swr\": \"" + Amp.GetSlider("VSWR") + "\"";
                if (Amp.HasSlider("SWR")) json += ",\"swr\": \"" + Amp.GetSlider("SWR") + "\"";
                if (Amp.HasButton("OPER")) json += ",\"operate\": \"" + Amp.GetButton("OPER") + "\"";
             
            }
            json += "}]";

            return json;
        }

        public static string GenerateRotatorJSON()
        {
            string json = "\"rotator\": [{";
            if (Rotator != null)
            {
                json += "\"driver\": \"" + Rotator.GetRadio() + "\",";
                json += "\"pos\": \"" + Rotator.GetFrequency() + "\"";
            }
            json += "}]";

            return json;
        }

        public static string GenerateSwitchJSON()
        {
            string json = "\"switch\": [{";
            if (Switch != null)
            {
                json += "\"driver\": \"" + Switch.GetRadio() + "\"";
            }
            json += "}]";

            return json;
        }

        public static string GenerateTunerJSON()
        {
            string json = "\"tuner\": [{";
            if (Tuner != null)
            {
                json += "\"driver\": \"" + Tuner.GetRadio() + "\"";
            }
            json += "}]";

            return json;
        }

        /// <summary>
        /// Returns an empty array when both the server and the database are set, otherwise an empty
        /// string. GenerateJSON does not include this section.
        /// </summary>
        public static string GenerateChatsJSON()
        {
            if ((Server != null) && (Database != null))
            {
                string json = "\"chats\": [";
                json += "]";
                return json;
            }
            else return "";
        }

        /// <summary>
        /// Works on a copy of the client list and skips invisible clients and those using the http
        /// protocol. i counts only the entries written, so commas fall between entries. Returns an
        /// empty string when no server is set.
        /// </summary>
        public static string GenerateUsersJSON()
        {
            if (Server != null)
            {
                RadioClient[] clients = Server.GetCopyOfClientsList();
                string json = "\"users\": [";
                int i = 0;
                foreach (RadioClient client in clients)
                {
                    if (!client.Invisible)
                    {
                        if (client.protocol != "http")
                        {
                            if (i > 0) json += ",";
                            json += "{\"name\":\"" + System.Text.Json.JsonEncodedText.Encode(client.Name) + "\"}";
                            i++;
                        }
                    }
                }
                json += "]";
                return json;
            }
            else return "";
        }

        public static string GenerateJSON()
        {
            string json = "{\"remote\": {";
            // Readers must percent-decode name, welcome and popup, since a space, for example,
            // arrives as %20.
            json += "\"name\":\"" + Uri.EscapeUriString(Profile.Name) + "\",";
            json += "\"welcome\":\"" + Uri.EscapeUriString(Profile.Description) + "\",";
            json += "\"popup\":\"" + Uri.EscapeUriString(Profile.PopUpMessage) + "\",";
            // City, state and country are joined with a comma and a space into one string.
            json += "\"location\": \"" + Profile.City + ", " + Profile.State + ", " + Profile.Country + "\",";
            json += "\"grid\":\"" + Profile.GridSquare + "\",";
            json += GenerateRadioJSON();
            if (Amp!=null) json += "," + GenerateAmpJSON();
            if (Rotator != null) json += "," + GenerateRotatorJSON();
            if (Switch != null) json += "," + GenerateSwitchJSON();
            if (Tuner != null) json += "," + GenerateTunerJSON();
            json += "," + GenerateUsersJSON();
            json += "}}";
            return json;
        }
    }
}
