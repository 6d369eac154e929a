using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ResContacts.Models;

namespace GALREVAN.BaseContact.Business.ResPartners
{
    public interface IResPartnerService
    {
        Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel queryModel);
        Task<ResPartnerEntity?> FindAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Saves new partners (an empty Id gets a new one) and existing ones of the application.
        /// </summary>
        Task<IEnumerable<ResPartnerEntity>> SaveAsync(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor);
        Task<ResPartnerEntity> PatchUpdateAsync(Guid applicationId, Guid respartnerId, ResPartnerPatchRequestModel model, RequestUser actor);
        /// <summary>
        /// Marks the partner deleted.
        /// </summary>
        Task<ResPartnerEntity> DeleteAsync(Guid applicationId, Guid id, RequestUser actor);
        /// <summary>
        /// Marks each partner deleted and returns those that were found.
        /// </summary>
        Task<IEnumerable<ResPartnerEntity>> DeleteAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor);
    }

    /// <summary>
    /// Reads see only the application's partners that are not deleted.
    /// </summary>
    public interface IResPartnerRepository
    {
        Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel queryModel);
        Task<ResPartnerEntity?> FindAsync(Guid applicationId, Guid id);
        Task<IEnumerable<ResPartnerEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);
        /// <summary>
        /// Inserts the partner, or updates it where its Id is already stored for its application.
        /// </summary>
        Task SaveAsync(ResPartnerEntity resPartner);
    }
}

namespace GALREVAN.BaseContact.Business.ResPartners.Interceptors
{
    public interface IRespartnerBeforeSaveInterceptor
    {
        Task BeforeSaveAsync(Guid applicationId, ResPartnerEntity resPartner, RequestUser actor);
    }

    public interface IRespartnerAfterSavedInterceptor
    {
        Task AfterSavedAsync(Guid applicationId, ResPartnerEntity resPartner, RequestUser actor);
    }

    public interface IRespartnerAfterDeletedInterceptor
    {
        Task AfterDeletedAsync(Guid applicationId, ResPartnerEntity resPartner, RequestUser actor);
    }
}

namespace GALREVAN.BaseContact.Business.ResContact
{
    /// <summary>
    /// The contacts of a partner.
    /// </summary>
    public interface IResContactRepository
    {
    }

    public class ResContactDapperRepository : IResContactRepository
    {
    }
}
