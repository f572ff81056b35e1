// Stand-in for the Unity engine's JsonUtility: serializes public fields through System.Text.Json.
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions { IncludeFields = true };

        public static string ToJson(object obj)
        {
            // Public properties are written too, unlike Unity, which writes only fields.
            return JsonSerializer.Serialize(obj, obj.GetType(), s_Options);
        }
    }
}
