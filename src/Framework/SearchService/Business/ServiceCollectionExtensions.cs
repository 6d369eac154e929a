/*
 * Registers one ElasticSearchSettingResolver, built once from the given configuration, which the
 * search services use to look up each application's index settings.
 */
using GALREVAN.Framework.ElasticSearch.Configs;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SearchService.Business
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection RegisterSearchComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<IElasticSearchSettingResolver>(new ElasticSearchSettingResolver(configuration));
            return services;
        }
    }
}
