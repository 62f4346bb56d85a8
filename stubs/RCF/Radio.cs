// Stand-in for the maker's RCF library (not served by any registry): a radio device (or an amp,
// rotator, switch or tuner) is not driven here. Its state is read once from a plain text file of
// "key=value" lines (see radio.txt); controls are keyed "button:Name", "dropdown:Name",
// "slider:Name", "message:Name" and "status:Name".
using System.Collections.Generic;
using System.IO;

namespace RCF
{
    public class Radio
    {
        /// <summary>
        /// The CW key's name from the "cwkey" line, or null when the device has none.
        /// </summary>
        public string _cwKey = null;

        private Dictionary<string, string> values = new Dictionary<string, string>();
        private Dictionary<string, string> names = new Dictionary<string, string>();

        public Radio(string stateFile)
        {
            foreach (string line in File.ReadAllLines(stateFile))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("#") || equals < 0) continue;
                string key = line.Substring(0, equals).Trim();
                values[key] = line.Substring(equals + 1).Trim();
                int colon = key.IndexOf(':');
                if (colon > 0)
                {
                    string kind = key.Substring(0, colon);
                    names[kind] = (names.ContainsKey(kind) ? names[kind] + "," : "") + key.Substring(colon + 1);
                }
            }
            if (Value("cwkey").Length > 0) _cwKey = Value("cwkey");
        }

        private string Value(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : "";
        }

        private string Names(string kind)
        {
            string list;
            return names.TryGetValue(kind, out list) ? list : "";
        }

        public string GetRadio() { return Value("driver"); }
        public string GetFrequency() { return Value("frequency"); }
        public string GetFrequencyB() { return Value("frequencyb"); }
        public string GetSmeter() { return Value("smeter"); }
        public string GetSmeterB() { return Value("smeterb"); }

        public bool HasButton(string name) { return values.ContainsKey("button:" + name); }
        public string GetButton(string name) { return Value("button:" + name); }
        public bool HasDropdown(string name) { return values.ContainsKey("dropdown:" + name); }
        public string GetDropdown(string name) { return Value("dropdown:" + name); }
        public bool HasSlider(string name) { return values.ContainsKey("slider:" + name); }
        public string GetSlider(string name) { return Value("slider:" + name); }

        public string GetButtons() { return Names("button"); }
        public string GetDropdowns() { return Names("dropdown"); }
        public string GetSliders() { return Names("slider"); }
        public string GetMessages() { return Names("message"); }
        public string GetStatuses() { return Names("status"); }

        /// <summary>
        /// A frequency in MHz inside the amateur band named by its wavelength ("20" for 20 m, "70"
        /// for 70 cm, "1.25" for 1.25 m), or "0" for a band this table doesn't know.
        /// </summary>
        public static string GetBandFrequency(string band)
        {
            switch (band)
            {
                case "160": return "1.9";
                case "80": return "3.6";
                case "60": return "5.357";
                case "40": return "7.1";
                case "30": return "10.12";
                case "20": return "14.2";
                case "17": return "18.1";
                case "15": return "21.2";
                case "12": return "24.94";
                case "10": return "28.5";
                case "6": return "50.125";
                case "4": return "70.2";
                case "2": return "146.52";
                case "1.25": return "223.5";
                case "70": return "446";
                case "33": return "915";
                case "23": return "1294.5";
                default: return "0";
            }
        }
    }
}
