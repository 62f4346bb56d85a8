/*
 * Builds the comma-separated lists of buttons, dropdowns, sliders, messages and statuses from the
 * matching allowed_ database settings. Each GetAllowed method uses the setting when it has
 * non-whitespace text and otherwise uses the radio's own list. Any value starting with "none", in
 * any casing, becomes an empty string. When the radio's _cwKey is set, the dropdown, slider and
 * message lists also gain their CW entries if CommaSeparatedValues.Contains does not already find
 * them.
 */
using System;
using RCF;

namespace RCFserver
{
    public static class Security
    {
        /// <summary>
        /// An empty or whitespace setting falls back to the radio's buttons. The "none" test runs
        /// after that fallback, so it applies to the radio's list as well.
        /// </summary>
        public static string GetAllowedButtons(RCF.Database db, RCF.Radio radio)
        {
            string allowed = db.GetSetting("allowed_buttons");
            if (!(allowed.Trim().Length > 0))
            {
                allowed = radio.GetButtons();
            }
            if (allowed.ToLower().StartsWith("none"))
            {
                allowed = "";
            }
            return allowed;
        }

        public static string GetAllowedDropdowns(RCF.Database db, RCF.Radio radio)
        {
            string allowed = db.GetSetting("allowed_dropdowns");
            if (!(allowed.Trim().Length > 0))
            {
                allowed = radio.GetDropdowns();
            }
            if (allowed.ToLower().StartsWith("none"))
            {
                allowed = "";
            }
            // Appends "CW Method" when a CW key is present and the entry is missing, adding a
            // comma first unless the list already ends with one. For example, "Mode" becomes
            // "Mode,CW Method".
            if (radio._cwKey != null && !CommaSeparatedValues.Contains(allowed, "CW Method"))
            {
                if (!allowed.EndsWith(",")) allowed += ",";
                allowed += "CW Method";
            }
            return allowed;
        }

        public static string GetAllowedSliders(RCF.Database db, RCF.Radio radio)
        {
            string allowed = db.GetSetting("allowed_sliders");
            if (!(allowed.Trim().Length > 0))
            {
                allowed = radio.GetSliders();
            }
            if (allowed.ToLower().StartsWith("none"))
            {
                allowed = "";
            }
            // Each CW slider is checked separately, so a list holding only "CW Speed" gains just
            // "CW Weight". The comma rule from GetAllowedDropdowns applies to both.
            if (radio._cwKey != null && !CommaSeparatedValues.Contains(allowed, "CW Speed"))
            {
                if (!allowed.EndsWith(",")) allowed += ",";
                allowed += "CW Speed";
            }
            if (radio._cwKey != null && !CommaSeparatedValues.Contains(allowed, "CW Weight"))
            {
                if (!allowed.EndsWith(",")) allowed += ",";
                allowed += "CW Weight";
            }
            return allowed;
        }

        public static string GetAllowedMessages(RCF.Database db, RCF.Radio radio)
        {
            string allowed = db.GetSetting("allowed_messages");
            if (!(allowed.Trim().Length > 0))
            {
                allowed = radio.GetMessages();
            }
            if (allowed.ToLower().StartsWith("none"))
            {
                allowed = "";
            }
            // Same append rule as the dropdown list, here for the single "CW" message entry.
            if (radio._cwKey != null && !CommaSeparatedValues.Contains(allowed, "CW"))
            {
                if (!allowed.EndsWith(",")) allowed += ",";
                allowed += "CW";
            }
            return allowed;
        }

        /// <summary>
        /// Same fallback and "none" handling as the other lists, with no CW entries added.
        /// </summary>
        public static string GetAllowedStatuses(RCF.Database db, RCF.Radio radio)
        {
            string allowed = db.GetSetting("allowed_statuses");
            if (!(allowed.Trim().Length > 0))
            {
                allowed = radio.GetStatuses();
            }
            if (allowed.ToLower().StartsWith("none"))
            {
                allowed = "";
            }
            return allowed;
        }

        public static bool isFrequency(RCF.Database db, RCF.Radio radio, string data)
        {
            return false;
        }

        public static bool isButton(RCF.Database db, RCF.Radio radio, string button)
        {
            return false;
        }

        public static bool isButtonData(RCF.Database db, RCF.Radio radio, string button)
        {
            return false;
        }

        public static bool isDropdown(RCF.Database db, RCF.Radio radio, string dropdown)
        {
            return false;
        }

        public static bool isDropdownData(RCF.Database db, RCF.Radio radio, string dropdown)
        {
            return false;
        }

        public static bool isSlider(RCF.Database db, RCF.Radio radio, string slider)
        {
            return false;
        }

        public static bool isSliderData(RCF.Database db, RCF.Radio radio, string slider)
        {
            return false;
        }

        public static bool isMessage(RCF.Database db, RCF.Radio radio, string message)
        {
            return false;
        }

        public static bool isStatus(RCF.Database db, RCF.Radio radio, string status)
        {
            return false;
        }

        public static bool isChat(RCF.Database db, RCF.Radio radio, string chat)
        {
            return false;
        }

    }
}
