// Stand-in for GALREVAN.Metadata (the maker's own library, not to be had here): the metadata query items and
// the SQL condition that finds them in an entity's MetadataContent JSON, written from their callers.
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.Metadata.Models.Query
{
    /// <summary>Matches the rows whose metadata holds FieldName with Value.</summary>
    public class MetadataQueryItem
    {
        public string FieldName { get; set; }
        public string Value { get; set; }
    }

    public interface IMetadataQueryModel
    {
        List<MetadataQueryItem> MetaDataQueries { get; }
    }
}

namespace GALREVAN.Metadata.Common.Extensions
{
    public static class MetadataQueryExtensions
    {
        /// <summary>
        /// The SQL condition over [MetadataContent] (a JSON array of {FieldName, Value}) that every query item
        /// must meet; its values are added to parameters.
        /// </summary>
        public static string BuildMetadataQuery<T>(this IMetadataQueryModel queryModel, IDictionary<string, object> parameters)
        {
            var conditions = new List<string>();
            foreach (var (item, index) in queryModel.MetaDataQueries.Select((x, i) => (x, i)))
            {
                var prefix = $"@{typeof(T).Name}Metadata{index}";
                parameters[prefix + "Field"] = item.FieldName;
                parameters[prefix + "Value"] = item.Value;
                conditions.Add($"JSON_CONTAINS([MetadataContent], JSON_OBJECT('FieldName', {prefix}Field, 'Value', {prefix}Value))");
            }
            return string.Join(" AND ", conditions);
        }
    }
}
