using System.Text.Encodings.Web;
using System.Text.Json;

namespace GALREVAN.ProjectManagement.Entities
{
    /// <summary>Reads and writes the JSON that a column holds for its object form.</summary>
    public static class JsonColumn
    {
        private static readonly JsonSerializerOptions Options = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static string Write<T>(T value)
        {
            return value == null ? null : JsonSerializer.Serialize(value, Options);
        }

        public static T Read<T>(string json)
        {
            return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, Options);
        }
    }
}
