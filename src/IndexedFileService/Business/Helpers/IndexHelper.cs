/*
 * Turns a partner search request into NEST query and sort objects for documents indexed as
 * SearchDocument, and pretty-prints JSON. BuildSimpleQuery starts from an empty container and ANDs
 * in one clause per filter the request sets, always including the not-deleted and application
 * checks. Metadata filters go through three nested extension methods: a list of groups, each
 * group's filter objects, and each object's comparisons, combined with bool must or should.
 * BuildSimpleSort maps a comma-separated sort string to field sorts. All members are static and
 * keep no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.ResContacts.Models;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.IndexedFileService.Business.Helpers
{
    public static class IndexHelper
    {
        /// <summary>
        /// Parsing before serializing means invalid JSON throws rather than being echoed back, and
        /// the output keeps the same content with indentation added.
        /// </summary>
        public static string PrettifyJsonString(string json)
        {
            using var jd = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(jd, new JsonSerializerOptions {WriteIndented = true });
        }

        /// <summary>
        /// Each comma-separated token picks one sort, and tokens stay in the given order, so
        /// "-CreatedOnDate,Name" gives CreatedOnDate descending, then Name ascending. Tokens are
        /// not trimmed, so " Name" matches no case. Tokens naming no known field are skipped, a
        /// repeated token adds a second sort, and a null string throws on Split.
        /// </summary>
        public static List<ISort> BuildSimpleSort(string sort)
        {
            var sortListRes = new List<ISort>();

            foreach (var s in sort.Split(","))
            {
                // Only a leading minus means descending. A leading plus, or no sign, gives
                // ascending.
                var isDes = s.FirstOrDefault() == '-';

                // Every plus and minus in the token is removed, not just the leading sign, before
                // the name is matched.
                var field = s.Replace("+", "").Replace("-", "");

                switch (field)
                {
                    // Date fields sort on the AdditionProperties field itself. The text fields
                    // below sort on its keyword subfield, so the whole stored value is compared.
                    case nameof(SearchDocument.CreatedOnDate):
                        sortListRes.Add(new FieldSort
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix(nameof(SearchDocument.CreatedOnDate))),
                            Order = isDes ? SortOrder.Descending : SortOrder.Ascending
                        });
                        break;

                    case nameof(SearchDocument.LastModifiedOnDate):
                        sortListRes.Add(new FieldSort
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix(nameof(SearchDocument.LastModifiedOnDate)) ),
                            Order = isDes ? SortOrder.Descending : SortOrder.Ascending
                        });
                        break;

                    case nameof(SearchDocument.Type):
                        sortListRes.Add(new FieldSort
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix(nameof(SearchDocument.Type)).Suffix("keyword")),
                            Order = isDes ? SortOrder.Descending : SortOrder.Ascending
                        });
                        break;

                    case nameof(SearchDocument.Name):
                        sortListRes.Add(new FieldSort
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix(nameof(SearchDocument.Name)).Suffix("keyword")),
                            Order = isDes ? SortOrder.Descending : SortOrder.Ascending
                        });
                        break;
                    case nameof(SearchDocument.Code):
                        sortListRes.Add(new FieldSort
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix(nameof(SearchDocument.Code)).Suffix("keyword") ),
                            Order = isDes ? SortOrder.Descending : SortOrder.Ascending
                        });
                        break;
                    case nameof(SearchDocument.Street):
                        sortListRes.Add(new FieldSort
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.AdditionProperties.Suffix(nameof(SearchDocument.Street)).Suffix("keyword") ),
                            Order = isDes ? SortOrder.Descending : SortOrder.Ascending
                        });
                        break;

                    // ObjectType is a top-level document field, unlike the other sort fields,
                    // which live under AdditionProperties.
                    case nameof(SearchDocument.ObjectType):
                        sortListRes.Add(
                            new FieldSort
                            {
                                Field = Infer.Field<SearchDocument>(x => x.ObjectType.Suffix("keyword")),
                                Order = isDes ? SortOrder.Descending : SortOrder.Ascending
                            });
                        break;
                }
            }

            return sortListRes;
        }

        /// <summary>
        /// Every clause is joined with &amp;=, so a document must satisfy all filters the request
        /// sets. Filters whose values are null or empty add nothing. The request must not be null,
        /// since its members are read without a check.
        /// </summary>
        public static QueryContainer BuildSimpleQuery(Guid applicationId, ResPartnerQueryModel query)
        {
            // Starting from null lets the first &= take its right-hand query as the whole
            // container, so no empty placeholder clause is created.
            QueryContainer queryContainer = null;
            // These two clauses are added on every call, so results always exclude deleted
            // documents and stay within the given application.
            queryContainer &= new TermQuery
                {Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("IsDeleted")), Value = false};
            queryContainer &= new TermQuery
            {
                Field = Infer.Field<SearchDocument>(x => x.ApplicationId.Suffix("keyword")),
                Value = applicationId.ToString()
            };

            if (query.Id != null)
            {
                queryContainer &= new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.Id.Suffix("keyword")),
                    Value = query.Id.Value.ToString(),
                };
            }

            // The ids become should clauses of one bool query. Since that bool has no must
            // clauses, a document needs to match at least one id, which makes the list an "any of
            // these ids" filter.
            if (query.ListId != null && query.ListId.Any())
            {
                var queries = new List<QueryContainer>();
                foreach (var id in query.ListId)
                {
                    queries.Add(new TermQuery()
                    {
                        Field = Infer.Field<SearchDocument>(x => x.Id.Suffix("keyword")),
                        Value = id,
                    });
                }

                queryContainer &= new BoolQuery
                {
                    Should = queries
                };
            }

            // Each keyword is a bool_prefix multi-match where Title counts five times and
            // Description three times as much as SearchKeyword or Content. The keyword match needs
            // at least one keyword to hit. If FullTextSearch is also set, both must match.
            if (query.ListTextSearch != null && query.ListTextSearch.Any())
            {
                var multiListQuery = new List<QueryContainer>();
                foreach (var keyword in query.ListTextSearch)
                {
                    multiListQuery.Add(new MultiMatchQuery()
                    {
                        Type = TextQueryType.BoolPrefix,
                        Fields = Infer.Field<SearchDocument>(x => x.Title, 5)
                            .And<SearchDocument>(x => x.Description, 3)
                            .And<SearchDocument>(x => x.SearchKeyword)
                            .And<SearchDocument>(x => x.Content),
                        Query = keyword.RemoveVietnameseSign(),
                        MinimumShouldMatch = MinimumShouldMatch.Percentage(query.MinimumShouldMatch)
                    });
                }


                queryContainer &= new BoolQuery
                {
                    Should = multiListQuery
                };

            }

            if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
            {
                queryContainer &=
                    new MultiMatchQuery()
                    {
                        Type = TextQueryType.BoolPrefix,
                        Fields = Infer.Field<SearchDocument>(x => x.Title, 5)
                            .And<SearchDocument>(x => x.Description, 3)
                            .And<SearchDocument>(x => x.SearchKeyword)
                            .And<SearchDocument>(x => x.Content),
                        Query = query.FullTextSearch.RemoveVietnameseSign(),
                        MinimumShouldMatch = MinimumShouldMatch.Percentage(query.MinimumShouldMatch)
                    };
            }

            // This is an exact term on a lowercase copy of the name, so "  Acme " is sent as
            // "acme". It only finds documents whose NameLowercase holds the whole name in
            // lowercase.
            if (!string.IsNullOrEmpty(query.Name))
            {
                queryContainer &= new TermQuery
                    {Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("NameLowercase").Suffix("keyword")), Value = query.Name.ToLower().Trim()};
            }

            if (!string.IsNullOrWhiteSpace(query.Type))
            {
                queryContainer &= new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(nameof(SearchDocument.Type)).Suffix("keyword")),
                    Value = query.Type
                };
            }

            // The Any() guard matters, because BuildMetadataFilterExpression reads the first
            // element without checking that the list is empty.
            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {
                queryContainer &= query.MetaDataQueries.BuildMetadataFilterExpression(query.MinimumShouldMatch);
            }
            
            if (query.ParentId.HasValue)
            {
                queryContainer &= new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(nameof(SearchDocument.ParentId)).Suffix("keyword")),
                    Value = query.ParentId.Value.ToString()
                };
            }
            
            // Vat uses a prefix-style match on its own field instead of an exact term, so a
            // partial number can find documents.
            if (!string.IsNullOrEmpty(query.Vat))
            {
                queryContainer &=
                    new MultiMatchQuery()
                    {
                        Fields = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Vat")),
                        Type = TextQueryType.BoolPrefix,
                        Query = query.Vat,
                        MinimumShouldMatch = MinimumShouldMatch.Percentage(query.MinimumShouldMatch)
                    };
            }
          

            //Filter
            if (query.FromLastModifiedOnDate is not null)
            {
                // The two bounds are added as separate inclusive range clauses. Setting both keeps
                // documents modified between the dates, and setting one leaves the other side
                // open.
                queryContainer &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix(nameof(SearchDocument.LastModifiedOnDate))),
                    GreaterThanOrEqualTo = query.FromLastModifiedOnDate.Value
                };
            }

            if (query.ToLastModifiedOnDate is not null)
            {
                queryContainer &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix(nameof(SearchDocument.LastModifiedOnDate))),
                    LessThanOrEqualTo = query.ToLastModifiedOnDate.Value
                };
            }

            // The request's IsActive value is matched against the IsPublish field.
            if (query.IsActive != null)
            {
                queryContainer &= new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix(nameof(SearchDocument.IsPublish))),
                    Value = query.IsActive
                };
            }

            return queryContainer;
        }

        #region Filter

        /// <summary>
        /// The groups are folded left to right, and the operator that joins the result so far to
        /// the next group is CombineOperators of the group before it. With groups A (AND), B (OR)
        /// and C, this gives (A AND B) OR C, with no precedence between operators. Only the exact
        /// string "AND" gives must, and any other value gives should. The list must be non-empty.
        /// </summary>
        public static QueryContainer BuildMetadataFilterExpression(this List<MetadataFilterQuery> queryMetaDataQueries,
            double queryMinimumShouldMatch)
        {
            var leftModel = queryMetaDataQueries[0];
            var result = leftModel.BuildMetadataFilterQueryExpression(queryMinimumShouldMatch);

            if (queryMetaDataQueries.Count >= 2)
                for (int i = 1; i < queryMetaDataQueries.Count; i++)
                {
                    var rightModel = queryMetaDataQueries[i];
                    var rightExpression = rightModel.BuildMetadataFilterQueryExpression(queryMinimumShouldMatch);

                    var queryContainer = new List<QueryContainer>()
                    {
                        result,
                        rightExpression
                    };
                    if (leftModel.CombineOperators == "AND")
                    {
                        result = new BoolQuery() {Must = queryContainer};
                        // The right group becomes the left one, so its CombineOperators decides
                        // the next join. The last group's operator is never read.
                        leftModel = rightModel;
                    }
                    else
                    {
                        result = new BoolQuery() {Should = queryContainer};
                        leftModel = rightModel;
                    }
                }

            return result;
        }

        /// <summary>
        /// Returns null when the group or its Filters list is null or empty, so an empty group adds
        /// no query of its own.
        /// </summary>
        public static QueryContainer BuildMetadataFilterQueryExpression(
            this MetadataFilterQuery metadataFilterQuery, double queryMinimumShouldMatch)
        {
            if (metadataFilterQuery is null || metadataFilterQuery.Filters == null ||
                !metadataFilterQuery.Filters.Any())
                return null;

            var queryContainer = new List<QueryContainer>();
            foreach (var metadataFilterObject in metadataFilterQuery.Filters)
            {
                var rs = metadataFilterObject.BuildMetadataFilterObjectExpression(queryMinimumShouldMatch);
                queryContainer.Add(rs);
            }


            // A case-sensitive "AND" makes every filter object required. Anything else, including
            // null, makes the group match when any one of them matches.
            if (metadataFilterQuery.LinkCombineOperators == "AND")
            {
                return new BoolQuery() {Must = queryContainer};
            }

            return new BoolQuery() {Should = queryContainer};
        }

        /// <summary>
        /// Every comparison targets the same metadata field, named by FieldName, and the
        /// comparisons are joined like the group, with "AND" giving must and anything else should.
        /// An object with no comparisons returns null. Comparisons with an unknown operator add
        /// nothing, so they can leave an empty bool.
        /// </summary>
        public static QueryContainer BuildMetadataFilterObjectExpression(
            this MetadataFilterObject metadataFilterObject, double queryMinimumShouldMatch)
        {
            if (metadataFilterObject is null || metadataFilterObject.Compare == null ||
                !metadataFilterObject.Compare.Any())
                return null;
            
            var queryContainer = new List<QueryContainer>();
            foreach (var comparingParam in metadataFilterObject.Compare)
            {

                // The literal string "null", not a null reference, asks for documents that do not
                // have the metadata field at all. The must_not exists clause does this, and
                // continue skips any operator check.
                if (comparingParam.FieldValues == "null")
                {
                    queryContainer.Add(new BoolQuery
                    {
                        MustNot = new List<QueryContainer>
                        {
                            new ExistsQuery
                            {
                                Field = Infer.Field<SearchDocument>(x =>
                                    x.Metadata.Suffix(metadataFilterObject.FieldName))
                            }
                        }
                    });
                    continue;
                }

                var field = Infer.Field<SearchDocument>(x =>
                    x.Metadata.Suffix(metadataFilterObject.FieldName));

                // TEXT values are compared against the keyword subfield, so equality and ranges
                // work on the exact stored string. Other data types use the field as mapped.
                if (comparingParam.DataType == "TEXT")
                {
                    field =Infer.Field<SearchDocument>(x =>
                        x.Metadata.Suffix(metadataFilterObject.FieldName).Suffix("keyword"));
                }
                switch (comparingParam.FieldOperator)
                {
                    case "EQ":
                        queryContainer.Add(new TermQuery
                        {
                            Field = field,
                            Value = comparingParam.FieldValues
                        });
                        break;
                    // Range bounds are passed as the raw FieldValues strings, and the comparison
                    // is strict for LT and GT and inclusive for LE and GE.
                    case "LT":
                        queryContainer.Add(new TermRangeQuery
                        {
                            Field = field,
                            LessThan = comparingParam.FieldValues
                        });
                        break;
                    case "LE":
                        queryContainer.Add(new TermRangeQuery
                        {
                            Field = field,
                            LessThanOrEqualTo = comparingParam.FieldValues
                        });
                        break;
                    case "GT":
                        queryContainer.Add(new TermRangeQuery
                        {
                            Field = field,
                            GreaterThan = comparingParam.FieldValues
                        });
                        break;
                    case "GE":
                        queryContainer.Add(new TermRangeQuery
                        {
                            Field = field,
                            GreaterThanOrEqualTo = comparingParam.FieldValues
                        });
                        break;
                    // INCLUDE always uses the keyword subfield, whatever the DataType, and wraps
                    // the value in wildcards, so "abc" becomes "*abc*" and matches any stored
                    // value containing it, ignoring case.
                    case "INCLUDE":
                        queryContainer.Add(new WildcardQuery
                        {
                            Field = Infer.Field<SearchDocument>(x =>
                                x.Metadata.Suffix(metadataFilterObject.FieldName).Suffix("keyword")),
                            Value = "*" + comparingParam.FieldValues + "*",
                            CaseInsensitive = true
                        });
                        break;
                }
            }

            if (metadataFilterObject.LinkCombineOperators == "AND")
            {
                return new BoolQuery() {Must = queryContainer};
            }

            return new BoolQuery() {Should = queryContainer};
        }
        #endregion
    }
}
