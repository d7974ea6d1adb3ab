// Stand-in for the SimpleJSON library, which no registry here serves: only the members the launcher
// calls (JSON.Parse, the string indexer, ToString giving JSON text), handing on to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string aJSON)
        {
            return new JSONNode(JToken.Parse(aJSON));
        }
    }

    public class JSONNode
    {
        private readonly JToken token;

        public JSONNode(JToken token)
        {
            this.token = token;
        }

        /// <summary>The member of that name, or null when this node is not an object or has none.</summary>
        public JSONNode this[string aKey]
        {
            get
            {
                JToken child = (token as JObject)?[aKey];
                return child == null ? null : new JSONNode(child);
            }
        }

        /// <summary>The node as JSON text: a number or an object as written, a string within quotes.</summary>
        public override string ToString()
        {
            return token.ToString(Formatting.None);
        }
    }
}
