using Microsoft.Extensions.Configuration;

namespace GALREVAN.Framework.ElasticSearch.Configs
{
    /// <summary>
    /// Where one application's documents are indexed.
    /// </summary>
    public class ElasticSearchSettings
    {
        public string Url { get; set; }
        public string IndexName { get; set; }
    }

    public interface IElasticSearchSettingResolver
    {
        /// <summary>
        /// The search setting of the application, or null when none is configured.
        /// </summary>
        ElasticSearchSettings? GetSetting(string applicationId);
    }

    /// <summary>
    /// Reads ElasticSearch:{applicationId}:Url and ElasticSearch:{applicationId}:IndexName.
    /// </summary>
    public class ElasticSearchSettingResolver : IElasticSearchSettingResolver
    {
        private readonly IConfiguration _configuration;

        public ElasticSearchSettingResolver(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public ElasticSearchSettings? GetSetting(string applicationId)
        {
            var section = _configuration.GetSection($"ElasticSearch:{applicationId}");
            if (string.IsNullOrEmpty(section["Url"])) return null;
            return new ElasticSearchSettings { Url = section["Url"], IndexName = section["IndexName"] };
        }
    }
}
