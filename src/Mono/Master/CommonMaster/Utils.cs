using System;
using System.Collections.Generic;

namespace Proxy.Mono.Master.CommonMaster
{
    public static class Utils {
        /// <summary>
        /// Example: "W=ab%7Ccd&viewonly" gives w = "ab|cd" and viewonly = "". Names are matched
        /// without regard to case, and '+' stays '+'.
        /// </summary>
        public static Dictionary<String, String> ConvertQueryToDictionary(String Query) {
            var retVal = new Dictionary<String, String>(StringComparer.OrdinalIgnoreCase);
            // A repeated name keeps its last value, since the indexer overwrites earlier ones.
            foreach (String pair in Query.Split('&')) {
                // Only the first '=' splits, so "a=b=c" gives a = "b=c".
                Int32 split = pair.IndexOf('=');
                if (split < 0)
                    retVal[Uri.UnescapeDataString(pair)] = "";
                else
                    retVal[Uri.UnescapeDataString(pair.Substring(0, split))] = Uri.UnescapeDataString(pair.Substring(split + 1));
            }
            return retVal;
        }

        /// <summary>
        /// A missing key gives Default. A null key throws, as TryGetValue does.
        /// </summary>
        public static String ExtractFromDictionary(Dictionary<String, String> Dictionary, String Key, String Default) {
            String value;
            return Dictionary.TryGetValue(Key, out value) ? value : Default;
        }
    }
}
