/*
 * Registers the partner repository, the contact repository and the partner service as scoped
 * services, and adds the configuration as a singleton only when none is registered yet. No
 * interceptors are registered here, so the service gets empty interceptor lists unless the host
 * adds them.
 */
using GALREVAN.BaseContact.Business.ResContact;
using GALREVAN.BaseContact.Business.ResPartners;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GALREVAN.BaseContact.Business
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection RegisterBaseContactComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.TryAddSingleton(configuration);
            services.AddScoped<IResPartnerRepository, ResPartnerDapperRepository>();
            services.AddScoped<IResContactRepository, ResContactDapperRepository>();
            services.AddScoped<IResPartnerService, ResPartnerService>();
            return services;
        }
    }
}
