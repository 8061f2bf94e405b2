using Newtonsoft.Json.Linq;
using System;
using System.Globalization;

namespace Motif.Ops
{
    /// <summary>Checks one argument each; every failure is a bad_args error that names the path.</summary>
    internal static class Args
    {
        public static HostException Bad(string message) { return new HostException("bad_args", message); }

        public static string String(JToken token, string path, int maxLength)
        {
            if (token == null || token.Type != JTokenType.String) throw Bad(path + " must be a string.");
            string value = (string)token;
            if (value.Length == 0 || value.Length > maxLength)
                throw Bad(path + " must be 1 to " + maxLength + " characters long.");
            return value;
        }

        public static double Number(JToken token, string path, double min, double max)
        {
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float))
                throw Bad(path + " must be a number.");
            double value = (double)token;
            // NaN fails both comparisons, so it is tested on its own.
            if (double.IsNaN(value) || value < min || value > max)
                throw Bad(path + " must be from " + min.ToString(CultureInfo.InvariantCulture) + " to " + max.ToString(CultureInfo.InvariantCulture) + ".");
            return value;
        }

        /// <returns>null when the object is absent or null and not required.</returns>
        public static JObject Object(JToken token, string path, bool required)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                if (required) throw Bad(path + " is missing.");
                return null;
            }
            if (!(token is JObject result)) throw Bad(path + " must be an object.");
            return result;
        }

        public static JArray Array(JToken token, string path, int minCount, int maxCount)
        {
            if (!(token is JArray array)) throw Bad(path + " must be an array.");
            if (array.Count < minCount || array.Count > maxCount)
                throw Bad(path + " must hold " + minCount + " to " + maxCount + " items.");
            return array;
        }

        /// <summary>A "#rrggbb" string as three bytes: red, green, blue.</summary>
        public static byte[] Colour(JToken token, string path)
        {
            string text = token != null && token.Type == JTokenType.String ? (string)token : null;
            if (text == null || text.Length != 7 || text[0] != '#'
                    || !int.TryParse(text.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb))
                throw Bad(path + " must be a colour written as \"#rrggbb\".");
            return new[] { (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb };
        }
    }
}
