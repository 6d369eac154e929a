using System;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.SearchService.Entities;
using Nest;

namespace GALREVAN.Framework.ElasticSearch
{
    public static class ElasticUtils
    {
        public static IElasticClient BuildClient(ElasticSearchSettings settings)
        {
            return new ElasticClient(new ConnectionSettings(new Uri(settings.Url)).DefaultIndex(BuildIndexName(settings)));
        }

        /// <summary>
        /// Index names must be lower case.
        /// </summary>
        public static string BuildIndexName(ElasticSearchSettings settings)
        {
            return settings.IndexName.ToLowerInvariant();
        }

        /// <summary>
        /// Runs the search for the requested page (page 1 with 20 rows where the request leaves
        /// them null) and returns its hits with the engine's total.
        /// </summary>
        public static async Task<Pagination<SearchDocument>> GetPagedAsync(this IElasticClient client,
            SearchRequest<SearchDocument> request, PaginationRequest query)
        {
            var pageSize = query.PageSize ?? 20;
            var currentPage = query.CurrentPage ?? 1;
            request.From = (currentPage - 1) * pageSize;
            request.Size = pageSize;

            var response = await client.SearchAsync<SearchDocument>(request);
            if (!response.IsValid) throw new InvalidOperationException(response.DebugInformation);
            return new Pagination<SearchDocument>(response.Documents, response.Total, currentPage, pageSize);
        }
    }
}
