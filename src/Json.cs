using System.Web.Script.Serialization;

namespace DralaVik
{
    /// <summary>
    /// JSON over the framework's JavaScriptSerializer. Objects read as Dictionary&lt;string, object&gt;
    /// and arrays as ArrayList.
    /// </summary>
    static class Json
    {
        private static JavaScriptSerializer Create()
        {
            // No length cap: the state file of a large tree exceeds the default 2 MB.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 1000 };
        }

        public static string Serialize(object value)
        {
            return Create().Serialize(value);
        }

        public static T Deserialize<T>(string text)
        {
            return Create().Deserialize<T>(text);
        }
    }
}
