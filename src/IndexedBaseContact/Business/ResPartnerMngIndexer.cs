/*
 * Carries out the indexing jobs that IndexResPartnerService enqueues, and also performs a full
 * reindex of an application as an ISearchIndexer. The single and batch methods call
 * ISearchObjectService and log failures instead of throwing. A failed job therefore ends normally
 * from Hangfire's point of view and is not retried. The full reindex reads partners from the
 * repository in pages of 100, sorted by "-Id", and sends each page to the search service as one
 * batch.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.SearchService.Business;
using GALREVAN.ResContacts.Models;
using GALREVAN.BaseService.Entities;
using GALREVAN.SearchService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using System.Collections.Generic;
using GALREVAN.Framework.ElasticSearch;
using Nest;

namespace GALREVAN.IndexedBaseContact.Business
{
    public class ResPartnerMngIndexer : IResPartnerMngIndexer, ISearchIndexer
    {
        private readonly ISearchObjectService<ResPartnerEntity> _searchService;
        private readonly IObjectIndexer<ResPartnerEntity> _objectIndexer;
        private readonly IResPartnerRepository _resPartnerRepository;
        private readonly ILogger<ResPartnerMngIndexer> _logger;

        public ResPartnerMngIndexer(IResPartnerRepository resPartnerRepository, IObjectIndexer<ResPartnerEntity> objectIndexer,
            ISearchObjectService<ResPartnerEntity> searchService, ILogger<ResPartnerMngIndexer> logger)
        {
            _resPartnerRepository = resPartnerRepository;
            _searchService = searchService;
            _logger = logger;
            _objectIndexer = objectIndexer;
        }
        
        #region IndexResPartners
        /// <summary>
        /// A null result from IndexAsync counts as a failure; the exception is thrown and caught at
        /// once, so it is logged together with the partner name.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public async Task IndexResPartner(Guid applicationId, ResPartnerEntity resPartner)
        {
            try
            {
                var searchResult = await _searchService.IndexAsync(applicationId, resPartner);

                if(searchResult == null)
                {
                    throw new Exception("Cannot index Respartner " + resPartner.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToIndexResPartner");
            }
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task IndexResPartners(Guid applicationId)
        {
            _logger.LogInformation("Indexing the ResPartners...");
            try
            {
                var currentPage = 1;
                const int pageSize = 100;

                // The fixed "-Id" sort keeps page boundaries stable between repository calls.
                var queryModel = new ResPartnerQueryModel();
                queryModel.PageSize = pageSize;
                queryModel.CurrentPage = currentPage;
                queryModel.Sort = "-Id";

                var firstRes = await _resPartnerRepository.GetAllAsync(applicationId, queryModel);
                // The page count is taken once from the first page. For example, with TotalPages
                // 3, the loop below loads pages 2 and 3, and partners added during the run beyond
                // that count are not read.
                var totalPages = firstRes.TotalPages;

                _logger.LogInformation($"-- Found {totalPages} pages.");

                await IndexResPartners(applicationId, firstRes.Content.ToList(), currentPage);

                // Page 1 is already indexed from firstRes; with 0 or 1 total pages the loop never
                // runs.
                currentPage = 2;

                while (currentPage <= totalPages)
                {
                    queryModel.CurrentPage = currentPage;
                    _logger.LogInformation($"-- Getting Respartner page {currentPage}");
                    var res = await _resPartnerRepository.GetAllAsync(applicationId, queryModel);
                    var respartners = res.Content.ToList();
                    // Batch errors are caught and logged inside the IEnumerable overload, so the
                    // loop goes on to the next page. Only a repository failure reaches the outer
                    // catch and stops the remaining pages.
                    await IndexResPartners(applicationId, respartners, currentPage);
                    currentPage++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to index the ResPartners.");
            }

            // Logged even after a failure, since the catch above does not return.
            _logger.LogInformation("Finish indexing ResPartners.");
        }

        public async Task IndexResPartners(Guid applicationId, List<ResPartnerEntity> respartners, int currentPage)
        {
            _logger.LogInformation($"-- Indexing Respartner page {currentPage}");

            // ToArray makes the call bind to the IEnumerable overload, not back to this List
            // overload.
            await IndexResPartners(applicationId, respartners.ToArray());

            _logger.LogInformation($"-- Finish indexing Respartner page {currentPage}");
        }
        #endregion

        #region DeleteIndexedRecord

        [DisableMultipleQueuedItemsFilter]
        public async Task DeleteIndexedResPartner(Guid applicationId, ResPartnerEntity resPartner)
        {
            try
            {
                // Removes the document by the entity's Id; a null result is treated as a failure
                // and logged.
                var deletedRes = await _searchService.DeleteAsync(applicationId, resPartner.Id);
                if(deletedRes == null)
                {
                    throw new Exception("Cannot delete index " + resPartner.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToDeleteIndexResPartner");
            }
        }

        [DisableMultipleQueuedItemsFilter]
        public async Task DeleteIndexedResPartner(Guid applicationId, IEnumerable<ResPartnerEntity> resPartner)
        {
            // Each partner has its own try, so one failed delete does not stop the rest.
            foreach (var resPartnerEntity in resPartner)
            {
                try
                {
                    var deletedRes = await _searchService.DeleteAsync(applicationId, resPartnerEntity.Id);
                    if(deletedRes == null)
                    {
                        throw new Exception("Cannot delete index " + resPartnerEntity.Name);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "FailedToDeleteIndexResPartner");
                }
            }
        }

        #endregion

        #region IndexOthers
        public async Task IndexResPartners(Guid applicationId, IEnumerable<ResPartnerEntity> respartners)
        {
            try{
                // The whole collection goes in one IndexAsync call, so a failure logs once for the
                // entire batch.
                await _searchService.IndexAsync(applicationId, respartners);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "FailedToIndexResPartner");
            }
        }

        public async Task Index(string applicationId)
        {
            // Ids that are not GUIDs, and the empty GUID, are ignored without logging.
            if (!Guid.TryParse(applicationId, out var appId)) return;
            if (appId == Guid.Empty) return;

            await IndexResPartners(appId);
        }
        #endregion
    }
}
