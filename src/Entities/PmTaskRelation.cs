/*
 * Relates a task to another task or object, keeping the relation type both as a name and as a
 * number.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using GALREVAN.ProjectManagement.Entities.Enums;

namespace GALREVAN.ProjectManagement.Entities
{
    /// <summary>A relation from task Object1Key to Object2Key (a task id, or the key of another object).</summary>
    public class PmTaskRelation
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid Object1Key { get; set; }
        public string Object1Name { get; set; }
        public string Object2Key { get; set; }
        public string Object2Name { get; set; }

        /// <summary>The relation type's name; RelationTypeValue holds its number.</summary>
        public string RelationType { get; set; }
        /// <summary>
        /// The enum view below sets both columns together, while setting RelationTypeValue directly
        /// leaves RelationType as it was.
        /// </summary>
        public int RelationTypeValue { get; set; }
        [NotMapped, JsonIgnore]
        public RelationTypeEnums RelationTypeObj
        {
            // Any stored number casts, even one with no named value.
            get => (RelationTypeEnums)RelationTypeValue;
            set
            {
                // For a named value, RelationType gets its name; for an unnamed one, ToString
                // gives the number's digits.
                RelationTypeValue = (int)value;
                RelationType = value.ToString();
            }
        }

        /// <summary>
        /// Unlike the shared entities, this metadata is a plain string with no object form.
        /// </summary>
        public string MetadataContent { get; set; }
        public string MetaContentType { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
    }
}
