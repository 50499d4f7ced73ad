// Stands in for the maker's library Braroro.Elvovia.Libs.Serialization, over System.Text.Json.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Braroro.Elvovia.Libs.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize(object value);
    }

    public class TextJsonSerializer : IJsonSerializer
    {
        /// <summary>
        /// The options of every serialization: web defaults, enums as strings, tuples by their fields.
        /// </summary>
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            IncludeFields = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public string Serialize(object value) => JsonSerializer.Serialize(value, Options);
    }
}
