using Newtonsoft.Json;

namespace Lornetia.Shared.Helpers
{
    public static class JsonHelper
    {
        /// <summary>
        /// Returns null for empty or malformed JSON instead of throwing, so a caller can treat an
        /// unreadable file as missing. Names match case-insensitively.
        /// </summary>
        public static T Deserialize<T>(string json) where T : class
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }
}
