using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.SearchService.Entities;
using Nest;

namespace GALREVAN.Framework.ElasticSearch
{
    public static class ElasticUtils
    {
        private static readonly ConcurrentDictionary<(string Url, string IndexName), IElasticClient> Clients =
            new ConcurrentDictionary<(string Url, string IndexName), IElasticClient>();

        /// <summary>
        /// One client for each engine and index, kept for the life of the process: a client holds its
        /// connections and checks the engine once, on its first call.
        /// </summary>
        public static IElasticClient BuildClient(ElasticSearchSettings settings)
        {
            return Clients.GetOrAdd((settings.Url, BuildIndexName(settings)),
                x => new ElasticClient(new ConnectionSettings(new Uri(x.Url)).DefaultIndex(x.IndexName)));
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
