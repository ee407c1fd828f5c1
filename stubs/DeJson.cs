// Stand-in for the DeJson library, which no package registry serves here. It holds only the
// members that GROM_MZBN calls and hands the work on to Newtonsoft.Json; a DateTime is written in
// ISO 8601 form and read back with the same value and kind.
using Newtonsoft.Json;

namespace DeJson
{
    public class Deserializer
    {
        /// <param name="include_type_info">Read the type names written by Serialize with the same flag</param>
        public Deserializer(bool include_type_info)
        {
            _settings = Serializer.Settings(include_type_info);
        }

        private readonly JsonSerializerSettings _settings;

        public T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json, _settings);
        }
    }

    public static class Serializer
    {
        /// <param name="include_type_info">Write the type name of each object</param>
        /// <param name="pretty_print">Indent the text so that a person can edit it</param>
        /// <param name="reserved">Not used by this stand-in</param>
        public static string Serialize(object obj, bool include_type_info, bool pretty_print, bool reserved)
        {
            var settings = Settings(include_type_info);
            settings.Formatting = pretty_print ? Formatting.Indented : Formatting.None;
            return JsonConvert.SerializeObject(obj, settings);
        }

        internal static JsonSerializerSettings Settings(bool include_type_info)
        {
            return new JsonSerializerSettings
            {
                TypeNameHandling = include_type_info ? TypeNameHandling.Objects : TypeNameHandling.None,
                DateTimeZoneHandling = DateTimeZoneHandling.RoundtripKind
            };
        }
    }
}
