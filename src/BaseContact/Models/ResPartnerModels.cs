using System;
using System.Collections.Generic;
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.ResContacts.Models
{
    /// <summary>
    /// A listing of partners. The database listing pages and sorts; the filters below are applied
    /// by the search engine when UseSearchEngine is set.
    /// </summary>
    public class ResPartnerQueryModel : PaginationRequest
    {
        public bool UseSearchEngine { get; set; }
        public Guid? ApplicationId { get; set; }
        /// <summary>
        /// Comma-separated fields, each with an optional leading "-" for descending order.
        /// </summary>
        public string? Sort { get; set; }
        public string? FullTextSearch { get; set; }
        public List<string>? ListTextSearch { get; set; }
        /// <summary>
        /// The percentage of the words of a text search that must match.
        /// </summary>
        public double MinimumShouldMatch { get; set; } = 100;
        public Guid? Id { get; set; }
        public List<Guid>? ListId { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public Guid? ParentId { get; set; }
        public string? Vat { get; set; }
        public DateTime? FromLastModifiedOnDate { get; set; }
        public DateTime? ToLastModifiedOnDate { get; set; }
        public bool? IsActive { get; set; }
        public List<MetadataFilterQuery>? MetaDataQueries { get; set; }
    }

    /// <summary>
    /// The fields of a partner to change, by property name, with their new values.
    /// </summary>
    public class ResPartnerPatchRequestModel
    {
        public Dictionary<string, object?> Fields { get; set; } = new Dictionary<string, object?>();
    }
}
