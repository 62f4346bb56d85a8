// Stand-in for the maker's RCF library (not served by any registry): numeric and boolean text.
using System.Globalization;

namespace RCF
{
    public static class Numeric
    {
        /// <summary>
        /// "1", "true" or "yes" in any case is true; null and anything else false.
        /// </summary>
        public static bool ToBool(string text)
        {
            if (text == null) return false;
            string value = text.ToLowerInvariant();
            return value == "1" || value == "true" || value == "yes";
        }

        public static string FromBool(bool value)
        {
            return value ? "1" : "0";
        }

        public static bool IsNumeric(string text)
        {
            double number;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }
    }
}
