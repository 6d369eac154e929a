/*
 * Declares the res partner indexing operations that the partner service queues as background jobs
 * after it writes to the database. It covers indexing one partner, a given set or every partner of
 * an application, and removing one or several partners from the search index.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Hangfire;
using Microsoft.Extensions.Logging;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.SearchService.Business;
using GALREVAN.ResContacts.Models;
using GALREVAN.BaseService.Entities;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.IndexedBaseContact.Business
{
    public partial interface IResPartnerMngIndexer
    {
        [DisableMultipleQueuedItemsFilter]
        Task IndexResPartner(Guid applicationId, ResPartnerEntity resPartner);
        /// <summary>
        /// Takes no entities because the implementation reads every partner of the application from
        /// the repository, page by page.
        /// </summary>
        Task IndexResPartners(Guid applicationId);

        [DisableMultipleQueuedItemsFilter]
        Task DeleteIndexedResPartner(Guid applicationId, ResPartnerEntity respartner);
        [DisableMultipleQueuedItemsFilter]
        Task DeleteIndexedResPartner(Guid applicationId, IEnumerable<ResPartnerEntity> respartner);
        /// <summary>
        /// Indexes the whole collection as one batch, where the other batch member above this one
        /// loads its partners itself.
        /// </summary>
        Task IndexResPartners (Guid applicationId, IEnumerable<ResPartnerEntity> respartners);
    }

}
