/*
 * Declares the paged method that indexes one page of partner entities for a given application id.
 */
using GALREVAN.BaseService.Entities;
using GALREVAN.SearchService.Business;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.IndexedBaseContact.Business
{
    public partial interface IResPartnerMngIndexer : ISearchIndexer
    {
        Task IndexResPartners(System.Guid applicationId, List<ResPartnerEntity> respartners, int currentPage);
    }
}
