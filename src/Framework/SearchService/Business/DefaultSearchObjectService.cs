/*
 * Keeps an application's Elasticsearch index in step with its entities through NEST. Single and
 * bulk indexing convert each entity with the injected converter and write it under its own id, and
 * delete removes a document by entity id. Every call first resolves the application's setting from
 * its id string. It gives null when there is no setting or when NEST reports the response invalid,
 * so callers cannot tell these two cases apart.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.SearchService.Entities;
using Nest;

namespace GALREVAN.SearchService.Business
{
    public class DefaultSearchObjectService<T> : ISearchObjectService<T>
    {
        private readonly IElasticSearchSettingResolver _searchSettingResolver;
        private readonly ISearchDocumentConverter<T> _searchDocumentConverter;

        public DefaultSearchObjectService(IElasticSearchSettingResolver searchSettingResolver,
            ISearchDocumentConverter<T> searchDocumentConverter)
        {
            _searchSettingResolver = searchSettingResolver;
            _searchDocumentConverter = searchDocumentConverter;
        }

        public async Task<IndexResponse?> IndexAsync(Guid applicationId, T entity)
        {
            var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null) return null;
            SearchDocument document = await _searchDocumentConverter.ConvertAsync(applicationId, entity);
            var response = await ElasticUtils.BuildClient(settings).IndexAsync(document,
                x => x.Index(ElasticUtils.BuildIndexName(settings)).Id(document.Id));
            return response.IsValid ? response : null;
        }

        public async Task<BulkResponse?> IndexAsync(Guid applicationId, IEnumerable<T> entities)
        {
            var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null) return null;
            var documents = new List<SearchDocument>();
            // Entities are converted one at a time. If a conversion throws, no bulk request is
            // sent and nothing of the batch is written.
            foreach (var entity in entities)
            {
                documents.Add(await _searchDocumentConverter.ConvertAsync(applicationId, entity));
            }

            var response = await ElasticUtils.BuildClient(settings).BulkAsync(x => x
                .Index(ElasticUtils.BuildIndexName(settings)).IndexMany(documents, (d, document) => d.Id(document.Id)));
            // NEST marks a bulk response invalid when any item failed, so a partly applied batch
            // also gives null.
            return response.IsValid ? response : null;
        }

        public async Task<DeleteResponse?> DeleteAsync(Guid applicationId, Guid id)
        {
            var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null) return null;
            var response = await ElasticUtils.BuildClient(settings).DeleteAsync<SearchDocument>(id.ToString(),
                x => x.Index(ElasticUtils.BuildIndexName(settings)));
            return response.IsValid ? response : null;
        }
    }
}
