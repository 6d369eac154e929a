/*
 * Runs the partner operations of one application over the repository and wraps each write with the
 * registered interceptors. Reads go straight to the repository. Every save, whether from SaveAsync
 * or PatchUpdateAsync, goes through SaveOneAsync, which runs the before-save interceptors, stamps
 * the id, application and audit fields, upserts the row and then runs the after-saved
 * interceptors. Deletes load the partner first, then MarkDeletedAsync stores it with IsDeleted set
 * and runs only the after-deleted interceptors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using GALREVAN.BaseContact.Business.ResContact;
using GALREVAN.BaseContact.Business.ResPartners.Interceptors;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.ResContacts.Models;
using Microsoft.Extensions.Logging;

namespace GALREVAN.BaseContact.Business.ResPartners
{
    /// <summary>
    /// Partners of an application in the database. Saves run the before-save and after-saved
    /// interceptors around each partner; deletes only mark the partner deleted and then run the
    /// after-deleted interceptors.
    /// </summary>
    public class ResPartnerService : IResPartnerService
    {
        private readonly IResPartnerRepository _resPartnerRepository;
        private readonly IEnumerable<IRespartnerBeforeSaveInterceptor> _respartnerBeforeSaveInterceptors;
        private readonly IEnumerable<IRespartnerAfterSavedInterceptor> _respartnerAfterSavedInterceptors;
        private readonly IResContactRepository _resContactRepository;
        private readonly IEnumerable<IRespartnerAfterDeletedInterceptor> _respartnerAfterDeletedInterceptors;
        private readonly ILogger<ResPartnerService> _logger;

        public ResPartnerService(IResPartnerRepository resPartnerRepository,
            IEnumerable<IRespartnerBeforeSaveInterceptor> respartnerBeforeSaveInterceptors,
            IEnumerable<IRespartnerAfterSavedInterceptor> respartnerAfterSavedInterceptors,
            IResContactRepository resContactRepository,
            IEnumerable<IRespartnerAfterDeletedInterceptor> respartnerAfterDeletedInterceptors,
            ILogger<ResPartnerService> logger)
        {
            _resPartnerRepository = resPartnerRepository;
            _respartnerBeforeSaveInterceptors = respartnerBeforeSaveInterceptors;
            _respartnerAfterSavedInterceptors = respartnerAfterSavedInterceptors;
            _resContactRepository = resContactRepository;
            _respartnerAfterDeletedInterceptors = respartnerAfterDeletedInterceptors;
            _logger = logger;
        }

        public virtual async Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel queryModel)
        {
            return await _resPartnerRepository.GetAllAsync(applicationId, queryModel);
        }

        public Task<ResPartnerEntity?> FindAsync(Guid applicationId, Guid id)
        {
            return _resPartnerRepository.FindAsync(applicationId, id);
        }

        /// <summary>
        /// The partners of these ids that the application holds, in the order of the ids.
        /// </summary>
        public async Task<List<ResPartnerEntity>> ListByIdsAsync(Guid applicationId, List<Guid> ids)
        {
            // The repository returns each row once, so the dictionary keys are unique. Ids that
            // are missing are dropped, and a repeated id yields its partner again: for ids [B, A,
            // B, C] with C not found, the result is [B, A, B].
            var found = (await _resPartnerRepository.ListByIdsAsync(applicationId, ids)).ToDictionary(x => x.Id);
            return ids.Where(found.ContainsKey).Select(x => found[x]).ToList();
        }

        public virtual async Task<IEnumerable<ResPartnerEntity>> SaveAsync(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor)
        {
            var saved = new List<ResPartnerEntity>();
            // Partners are saved one at a time, in input order and with no transaction, so if one
            // throws, those before it stay stored.
            foreach (var resPartner in resPartners)
            {
                saved.Add(await SaveOneAsync(applicationId, resPartner, actor));
            }

            return saved;
        }

        /// <summary>
        /// Sets each named field (property names, any case) from its value and saves the partner.
        /// </summary>
        public virtual async Task<ResPartnerEntity> PatchUpdateAsync(Guid applicationId, Guid respartnerId, ResPartnerPatchRequestModel model, RequestUser actor)
        {
            var resPartner = await FindAsync(applicationId, respartnerId) ?? throw new KeyNotFoundException($"ResPartner {respartnerId} not found");
            foreach (var field in model.Fields)
            {
                // Names match in any case, so "name" sets Name; an unknown field throws before
                // anything is stored.
                var property = typeof(ResPartnerEntity).GetProperty(field.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)
                    ?? throw new ArgumentException($"ResPartner has no field {field.Key}");
                // The value is written as JSON and read back as the property's type, so a boxed
                // long 3 becomes an int? of 3 for Color. A null for a non-nullable property such
                // as IsActive makes the deserializer throw.
                property.SetValue(resPartner, JsonSerializer.Deserialize(JsonSerializer.Serialize(field.Value), property.PropertyType));
            }

            // The whole loaded partner is saved, so fields the patch does not name keep their
            // stored values.
            return await SaveOneAsync(applicationId, resPartner, actor);
        }

        public virtual async Task<ResPartnerEntity> DeleteAsync(Guid applicationId, Guid id, RequestUser actor)
        {
            // A missing or already deleted partner throws here, because FindAsync sees only
            // visible rows.
            var resPartner = await FindAsync(applicationId, id) ?? throw new KeyNotFoundException($"ResPartner {id} not found");
            return await MarkDeletedAsync(applicationId, resPartner, actor);
        }

        public virtual async Task<IEnumerable<ResPartnerEntity>> DeleteAsync(Guid applicationId, Guid[] deleteIds, RequestUser actor)
        {
            var deleted = new List<ResPartnerEntity>();
            foreach (var resPartner in await ListByIdsAsync(applicationId, deleteIds.ToList()))
            {
                deleted.Add(await MarkDeletedAsync(applicationId, resPartner, actor));
            }

            return deleted;
        }

        private async Task<ResPartnerEntity> SaveOneAsync(Guid applicationId, ResPartnerEntity resPartner, RequestUser actor)
        {
            // Before-save interceptors see the partner before its Id and stamps are set, so a new
            // partner still has an empty Id at this point.
            foreach (var interceptor in _respartnerBeforeSaveInterceptors)
            {
                await interceptor.BeforeSaveAsync(applicationId, resPartner, actor);
            }

            // The stored row, if any, supplies the creation stamps. An Id not visible to this
            // application, a deleted one included, counts as new and takes this call's time and
            // actor as its creator.
            var existing = resPartner.Id == Guid.Empty ? null : await FindAsync(applicationId, resPartner.Id);
            var now = DateTime.UtcNow;
            // The partner passed in is changed in place and returned, so the caller's object
            // carries the new Id and stamps; any ApplicationId or creation values it held are
            // overwritten.
            resPartner.Id = resPartner.Id == Guid.Empty ? Guid.NewGuid() : resPartner.Id;
            resPartner.ApplicationId = applicationId;
            resPartner.CreatedOnDate = existing?.CreatedOnDate ?? now;
            resPartner.CreatedByUserId = existing == null ? actor.Id : existing.CreatedByUserId;
            resPartner.LastModifiedOnDate = now;
            resPartner.LastModifiedByUserId = actor.Id;
            await _resPartnerRepository.SaveAsync(resPartner);

            // If an after-saved interceptor throws, the row is already stored but the caller still
            // gets the exception.
            foreach (var interceptor in _respartnerAfterSavedInterceptors)
            {
                await interceptor.AfterSavedAsync(applicationId, resPartner, actor);
            }

            return resPartner;
        }

        private async Task<ResPartnerEntity> MarkDeletedAsync(Guid applicationId, ResPartnerEntity resPartner, RequestUser actor)
        {
            // The row is kept, and all its columns are rewritten through the upsert with IsDeleted
            // true, so reads skip it from then on; the save interceptors do not run.
            resPartner.IsDeleted = true;
            resPartner.LastModifiedOnDate = DateTime.UtcNow;
            resPartner.LastModifiedByUserId = actor.Id;
            await _resPartnerRepository.SaveAsync(resPartner);
            _logger.LogInformation("ResPartner {Id} of {ApplicationId} deleted", resPartner.Id, applicationId);

            foreach (var interceptor in _respartnerAfterDeletedInterceptors)
            {
                await interceptor.AfterDeletedAsync(applicationId, resPartner, actor);
            }

            return resPartner;
        }
    }
}
