/*
 * Base for request models, offering the request as JSON or as a form-url-encoded string built from
 * that JSON.
 */
using System.Collections.Generic;
using System.Text;

namespace albeBex.MeetingNetworking.Models
{
    public abstract class RequestApiModel
    {
        public string ToJson() => Newtonsoft.Json.JsonConvert.SerializeObject(this);

        /// <summary>
        /// Round-trips through JSON into a string dictionary, so only flat models convert. Numbers
        /// and booleans become their JSON text, and a list or nested object cannot be read as a
        /// string. For example, code "a b" with uri "x" gives "x?code=a%20b". The '?' is added even
        /// when no pair survives.
        /// </summary>
        public string ToFormUrlEncoded(string uri = null)
        {
            var value = ToJson();
            var dict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(value);
            var content = new StringBuilder();
            if (uri != null)
                content.Append(uri).Append('?');
            content.Append(ToFormUrlEncoded(dict));;
            return content.ToString();
        }

        /// <summary>
        /// Pairs with an empty or null key or value are dropped. Each part is percent-escaped, and
        /// the trailing '&amp;' is trimmed, so an empty dictionary gives an empty string.
        /// </summary>
        public static string ToFormUrlEncoded(Dictionary<string, string> queryString)
        {
            var sb = new StringBuilder();
            foreach (var keyValuePair in queryString)
            {
                if (!string.IsNullOrEmpty(keyValuePair.Key) && !string.IsNullOrEmpty(keyValuePair.Value))
                {
                    sb.Append(System.Uri.EscapeDataString(keyValuePair.Key));
                    sb.Append('=');
                    sb.Append(System.Uri.EscapeDataString(keyValuePair.Value));
                    sb.Append('&');
                }
            }
            if (sb.Length > 0)
                sb.Length--;

            return sb.ToString();
        }
    }
}
