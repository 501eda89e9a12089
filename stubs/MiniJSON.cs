// Stand-in for MiniJSON, which Unity compiles with the game's scripts and no registry serves: it
// hands on to System.Text.Json. Objects come back as Dictionary<string,object>, arrays as
// List<object>, whole numbers as long and other numbers as double.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace MiniJSON {

    public static class Json {
        public static string Serialize (object obj) {
            return JsonSerializer.Serialize (obj);
        }

        public static object Deserialize (string json) {
            using (var document = JsonDocument.Parse (json)) {
                return ToObject (document.RootElement);
            }
        }

        private static object ToObject (JsonElement element) {
            switch (element.ValueKind) {
            case JsonValueKind.Object:
                return element.EnumerateObject ().ToDictionary (p => p.Name, p => ToObject (p.Value));
            case JsonValueKind.Array:
                return element.EnumerateArray ().Select (ToObject).ToList ();
            case JsonValueKind.String:
                return element.GetString ();
            case JsonValueKind.Number:
                long whole;
                return element.TryGetInt64 (out whole) ? (object)whole : element.GetDouble ();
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
