using System.Web.Script.Serialization;

namespace EgoTweaks
{
    // JSON for the bridge and the backup file: objects are Dictionary<string, object>, arrays object[].
    internal static class MiniJson
    {
        public static object Parse(string json)
        {
            return new JavaScriptSerializer().DeserializeObject(json);
        }

        public static string Serialize(object value)
        {
            return new JavaScriptSerializer().Serialize(value);
        }
    }
}
