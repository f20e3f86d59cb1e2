/*
 * Turns any object into a JsonData tree by serializing it to JSON text and reparsing that text.
 */
using UnityEngine;

namespace LitJson
{
    public static class JsonDataHelper
    {
        public static JsonData From(object o)
        {
            if (o == null) return null;

            var str = JsonMapper.ToJson(o);
            return JsonMapper.ToObject(str);
        }
    }
}
