/*
 * Extends the base partner service so that list reads can go through Elasticsearch and writes keep
 * the search index in step. GetAllAsync runs a paged search for documents of type ResPartnerEntity
 * when the query asks for it and the application has search settings. It then loads the matching
 * ids from the repository, so callers still receive entities. Save, patch and delete first run the
 * base operation, then enqueue a Hangfire job on IResPartnerMngIndexer with the returned entities.
 * Indexing therefore happens after the database write and outside the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nest;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseContact.Business.ResPartners.Interceptors;
using GALREVAN.BaseContact.Business.ResContact;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Business;
using GALREVAN.ResContacts.Models;
using GALREVAN.SearchService.Entities;
using GALREVAN.IndexedFileService.Business.Helpers;
using Microsoft.Extensions.Logging;
using Hangfire;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.ElasticSearch;

namespace GALREVAN.IndexedBaseContact.Business
{
    public class IndexResPartnerService : ResPartnerService, IResPartnerService, ISearchObjectGetterService<ResPartnerEntity>
    {
        /// <summary>
        /// Target of the jobs enqueued after each write; the job runs later, not inside the calling
        /// request.
        /// </summary>
        private readonly IResPartnerMngIndexer _resPartnerMngIndexer;
        /// <summary>
        /// Resolves search settings per application id string; a null result makes GetAllAsync fall
        /// back to the base query.
        /// </summary>
        private readonly IElasticSearchSettingResolver _searchSettingResolver;

        public IndexResPartnerService(IResPartnerMngIndexer resPartnerMngIndexer, IElasticSearchSettingResolver searchSettingResolver,
            IResPartnerRepository resPartnerRepository,
            IEnumerable<IRespartnerBeforeSaveInterceptor> respartnerBeforeSaveInterceptors,
            IEnumerable<IRespartnerAfterSavedInterceptor> respartnerAfterSavedInterceptors,
            IResContactRepository resContactRepository,
            IEnumerable<IRespartnerAfterDeletedInterceptor> respartnerAfterDeletedInterceptors,
            ILogger<ResPartnerService> logger) : base(resPartnerRepository, respartnerBeforeSaveInterceptors, respartnerAfterSavedInterceptors,resContactRepository,respartnerAfterDeletedInterceptors,logger)
        {
            _resPartnerMngIndexer = resPartnerMngIndexer;
            _searchSettingResolver = searchSettingResolver;
        }

        public override async Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel queryModel)
        {
            // Without UseSearchEngine the base repository query runs unchanged.
            if (!queryModel.UseSearchEngine) return await base.GetAllAsync(applicationId, queryModel);

            var id = queryModel.ApplicationId;
            var isIdPassed = id.HasValue && id != Guid.Empty;
            var userId = isIdPassed ? id!.Value : applicationId;

            var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null) return await base.GetAllAsync(applicationId, queryModel);

            // Defaults to page 1 of 20 only when the caller left these null; the same values drive
            // GetPagedAsync.
            queryModel.PageSize ??= 20;
            queryModel.CurrentPage ??= 1;

            // Sort text is normalised here before IndexHelper turns it into a search sort.
            queryModel.Sort = QueryUtils.FormatSortInput(queryModel.Sort);

            var res = await GetAllSearchDocumentAsync(applicationId, queryModel, settings);

            // Document ids that do not parse as GUIDs are dropped, while the totals still come
            // from the search result. A page of 20 hits with one non-GUID id therefore yields at
            // most 19 entities.
            var ids = res.Content.Where(x => Guid.TryParse(x.Id, out _)).Select(x => Guid.Parse(x.Id)).ToList();

            return new Pagination<ResPartnerEntity>(await ListByIdsAsync(applicationId, ids), res.TotalRecords, res.CurrentPage, res.PageSize);
        }

        public override async Task<IEnumerable<ResPartnerEntity>> SaveAsync(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor)
        {
            var res = await base.SaveAsync(applicationId, resPartners, actor);

            #region Index
            // Enqueued only after the base save returns without throwing; the saved entities
            // become Hangfire job arguments.
            BackgroundJob.Enqueue(() => _resPartnerMngIndexer.IndexResPartners(applicationId, res));
            #endregion
            return res;
        }

        public override async Task<ResPartnerEntity> PatchUpdateAsync(Guid applicationId, Guid respartnerId, ResPartnerPatchRequestModel model, RequestUser actor)
        {
            var res = await base.PatchUpdateAsync(applicationId, respartnerId, model, actor);

            #region Index
            // Indexes the entity as returned by the patch, so the index receives the updated
            // values.
            BackgroundJob.Enqueue(() => _resPartnerMngIndexer.IndexResPartner(applicationId, res));
            #endregion
            return res;
        }

        public override async Task<ResPartnerEntity> DeleteAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            var res = await base.DeleteAsync(applicationId, id, actor);

            #region Index
            // The deleted entity returned by the base call supplies the id for removing the search
            // document.
            BackgroundJob.Enqueue(() => _resPartnerMngIndexer.DeleteIndexedResPartner(applicationId, res));
            #endregion
            return res;
        }

        public override async Task<IEnumerable<ResPartnerEntity>> DeleteAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor)
        {
            var res = await base.DeleteAsync(applicationId, deleteIds, actor);

            #region Index
            // Removes the documents for all entities the base bulk delete returned.
            BackgroundJob.Enqueue(() => _resPartnerMngIndexer.DeleteIndexedResPartner(applicationId, res));
            #endregion
            return res;
        }

        private async Task<Pagination<SearchDocument>> GetAllSearchDocumentAsync(Guid applicationId, ResPartnerQueryModel query, ElasticSearchSettings settings)
        {
            // A client is built from the settings on each search call.
            var client = ElasticUtils.BuildClient(settings);
            var filter = IndexHelper.BuildSimpleQuery(applicationId, query);

            // The term on originalType.keyword is combined with the simple query by Nest's && into
            // a bool query. It keeps documents of other entity types in the same index out of the
            // results.
            filter = filter && new TermQuery
            {
                Field = Infer.Field<SearchDocument>(x => x.Suffix("originalType").Suffix("keyword")),
                Value = nameof(ResPartnerEntity)
            };

            var sort = IndexHelper.BuildSimpleSort(query.Sort);

            var request = new SearchRequest<SearchDocument>(ElasticUtils.BuildIndexName(settings))
            {
                Query = filter,
                Sort = sort
            };

            // Paging comes from the query's CurrentPage and PageSize, which GetAllAsync has
            // already defaulted.
            return await client.GetPagedAsync(request, query);
        }

        /// <summary>
        /// Lets the search layer map a document back to an entity; it returns a completed null task
        /// when either string is not a GUID.
        /// </summary>
        public Task<ResPartnerEntity?> FindSearchObjectAsync(string applicationId, string id)
        {
            if (Guid.TryParse(applicationId, out var appId) && Guid.TryParse(id, out var personId))
            return FindAsync(appId, personId);
            return Task.FromResult<ResPartnerEntity?>(null);
        }

    }
}
