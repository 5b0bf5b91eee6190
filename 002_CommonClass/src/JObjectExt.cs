using Newtonsoft.Json.Linq;

namespace CommonClass
{
    public static class JObjectExt
    {
        /// <summary>
        /// The value under key converted to T, or defaultValue when there is no object, no such key,
        /// a null value, or a value that does not convert to T.
        /// </summary>
        public static T GetValue<T>(this JToken obj, string key, T defaultValue)
        {
            if (obj == null)
            {
                return defaultValue;
            }
            try
            {
                JToken value = obj[key];
                if (value == null || value.Type == JTokenType.Null)
                {
                    return defaultValue;
                }
                return value.ToObject<T>();
            }
            catch
            {
                return defaultValue;
            }
        }
    }
}
