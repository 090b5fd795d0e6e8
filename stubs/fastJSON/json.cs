// Stand-in for the fastJSON library, which NuGet does not serve here: ToRawObjec hands the
// parsing on to System.Text.Json and gives the values back as plain objects.

using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace fastJSON
{
    public static class json
    {
        // An array as object[], an object as Dictionary<string, object>, a number as double;
        // text that is not JSON throws.
        public static object ToRawObjec(string text)
        {
            using (JsonDocument doc = JsonDocument.Parse(text)) {
                return ToRaw(doc.RootElement);
            }
        }

        private static object ToRaw(JsonElement el)
        {
            switch (el.ValueKind) {
                case JsonValueKind.Array:
                    return el.EnumerateArray().Select(ToRaw).ToArray();
                case JsonValueKind.Object:
                    return el.EnumerateObject().ToDictionary(p => p.Name, p => ToRaw(p.Value));
                case JsonValueKind.String:
                    return el.GetString();
                case JsonValueKind.Number:
                    return el.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                default:
                    return null;
            }
        }
    }
}
