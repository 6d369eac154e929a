using System.Collections.Generic;

namespace GALREVAN.Metadata.Models.Query
{
    /// <summary>
    /// A group of metadata filters; CombineOperators ("AND", else OR) joins it to the next query.
    /// </summary>
    public class MetadataFilterQuery
    {
        public List<MetadataFilterObject> Filters { get; set; }
        public string LinkCombineOperators { get; set; }
        public string CombineOperators { get; set; }
    }

    /// <summary>
    /// The comparisons on one metadata field, joined by LinkCombineOperators ("AND", else OR).
    /// </summary>
    public class MetadataFilterObject
    {
        public string FieldName { get; set; }
        public List<MetadataFilterCompare> Compare { get; set; }
        public string LinkCombineOperators { get; set; }
    }

    /// <summary>
    /// FieldOperator is EQ, LT, LE, GT, GE or INCLUDE; FieldValues "null" asks for a missing field,
    /// and DataType "TEXT" compares the exact value.
    /// </summary>
    public class MetadataFilterCompare
    {
        public string FieldOperator { get; set; }
        public string FieldValues { get; set; }
        public string DataType { get; set; }
    }
}
