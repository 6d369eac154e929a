/*
 * Registers the indexed contact module: first the base contact and search components, then the
 * ResPartner search pieces. It also maps IResPartnerService to IndexResPartnerService, so callers
 * get search-backed reads and queued indexing. With Microsoft dependency injection, resolving a
 * single service returns its last registration, so these entries win over any earlier ones for the
 * same interfaces.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.BaseContact.Business;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Entities;
using GALREVAN.IndexedBaseContact.Business.Converters;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.IndexedBaseContact.Business
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection RegisterIndexedBaseContactComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.RegisterBaseContactComponents(configuration);
            services.RegisterSearchComponents(configuration);

            services.AddScoped<ISearchObjectGetterService<ResPartnerEntity>, DefaultSearchObjectGetterService<ResPartnerEntity>>();
            services.AddScoped<ISearchDocumentBuilder<ResPartnerEntity>, DefaultSearchDocumentBuilder<ResPartnerEntity>>();
            services.AddScoped<ISearchDocumentConverter<ResPartnerEntity>, ResPartnerSearchDocumentConverter>();
            services.AddScoped<ISearchObjectService<ResPartnerEntity>, DefaultSearchObjectService<ResPartnerEntity>>();
            services.AddScoped<IObjectIndexer<ResPartnerEntity>, DefaultObjectIndexer<ResPartnerEntity>>();

            services.AddScoped<IResPartnerRepository, ResPartnerDapperRepository>();
            services.AddScoped<IResPartnerMngIndexer, ResPartnerMngIndexer>();

            // Registered after RegisterBaseContactComponents, so this indexed service is the one
            // resolved for IResPartnerService.
            services.AddScoped<IResPartnerService, IndexResPartnerService>();

            // This second registration of ResPartnerMngIndexer lets reindex runs find it among all
            // ISearchIndexer services. It yields a separate instance per scope from the
            // IResPartnerMngIndexer registration.
            services.AddScoped<ISearchIndexer, ResPartnerMngIndexer>();
            return services;
        }
    }
}
