using System;
using System.Collections.Generic;

namespace GALREVAN.SearchService.Entities
{
    /// <summary>
    /// The indexed form of an entity. Filters and sorts read the flat AdditionProperties and the
    /// custom fields in Metadata; the named members below give their keys.
    /// </summary>
    public class SearchDocument
    {
        public string Id { get; set; }
        public string ApplicationId { get; set; }
        public string OriginalType { get; set; }
        public string? ObjectType { get; set; }
        public string? Title { get; set; }
        public string? Description { get; set; }
        public string? SearchKeyword { get; set; }
        public string? Content { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
        public string? Type { get; set; }
        public string? Name { get; set; }
        public string? Code { get; set; }
        public string? Street { get; set; }
        public string? ParentId { get; set; }
        public bool? IsPublish { get; set; }
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
        public Dictionary<string, object> AdditionProperties { get; set; } = new Dictionary<string, object>();
    }

    /// <summary>
    /// The document as a converter builds it.
    /// </summary>
    public class SearchDocumentResponseModel : SearchDocument
    {
    }
}
