using System;

namespace GALREVAN.Framework.Entities
{
    /// <summary>
    /// What the search components read of every entity they index.
    /// </summary>
    public interface IEntity
    {
        Guid Id { get; }
        DateTime CreatedOnDate { get; }
        DateTime LastModifiedOnDate { get; }
    }
}

namespace GALREVAN.Framework.Entities.Metadata
{
    /// <summary>
    /// One custom field of an entity with its values.
    /// </summary>
    public class MetadataContentObj
    {
        public string FieldName { get; set; }
        public string FieldValues { get; set; }
    }
}
