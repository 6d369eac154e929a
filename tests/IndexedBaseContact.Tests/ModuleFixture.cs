using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.IndexedBaseContact.Business;
using GALREVAN.SearchService.Entities;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace GALREVAN.IndexedBaseContact.Tests
{
    /// <summary>
    /// The host of the tests: the module wired as a host wires it, with a Hangfire server on
    /// in-memory storage, PostgreSQL and the search stand-in started by run.sh.
    /// </summary>
    public class ModuleFixture : IAsyncLifetime
    {
        public IHost Host { get; private set; }
        public IConfigurationManager Configuration { get; private set; }
        public RequestUser Actor { get; } = new RequestUser { Id = Guid.NewGuid() };

        public async Task InitializeAsync()
        {
            var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
            builder.Configuration["ConnectionStrings:BaseContact"] = "Host=127.0.0.1;Database=basecontact;Username=postgres;Password=postgres";
            builder.Services.RegisterIndexedBaseContactComponents(builder.Configuration);
            builder.Services.AddHangfire(x => x.UseInMemoryStorage());
            builder.Services.AddHangfireServer();
            // EnableSearch writes into this same configuration after the host is built, so
            // settings can be added while the host runs.
            Configuration = builder.Configuration;
            Host = builder.Build();
            await Host.StartAsync();
        }

        public Task DisposeAsync()
        {
            return Host.StopAsync();
        }

        /// <summary>
        /// A new application, with a search setting on the stand-in unless told otherwise.
        /// </summary>
        public Guid NewApplication(bool withSearch = true)
        {
            var applicationId = Guid.NewGuid();
            if (withSearch) EnableSearch(applicationId);
            return applicationId;
        }

        public void EnableSearch(Guid applicationId)
        {
            Configuration[$"ElasticSearch:{applicationId}:Url"] = "http://127.0.0.1:9200";
            Configuration[$"ElasticSearch:{applicationId}:IndexName"] = "Partners-" + applicationId;
        }

        public T Get<T>()
        {
            // Each call opens a new scope, so two Get calls never share a scoped service instance.
            return Host.Services.CreateScope().ServiceProvider.GetRequiredService<T>();
        }

        public IResPartnerService Service => Get<IResPartnerService>();

        public async Task<SearchDocument?> GetDocumentAsync(Guid applicationId, Guid id)
        {
            var settings = Get<IElasticSearchSettingResolver>().GetSetting(applicationId.ToString());
            var response = await ElasticUtils.BuildClient(settings).GetAsync<SearchDocument>(id.ToString(), x => x.Index(ElasticUtils.BuildIndexName(settings)));
            return response.Found ? response.Source : null;
        }

        /// <summary>
        /// Waits up to 20 seconds for the queued jobs to bring the index to the expected state.
        /// </summary>
        public static async Task WaitForAsync(Func<Task<bool>> condition)
        {
            // 100 checks 200 ms apart give about 20 seconds. The Assert checks the condition once
            // more, so a state reached during the last delay still passes.
            for (var i = 0; i < 100 && !await condition(); i++)
            {
                await Task.Delay(200);
            }

            Assert.True(await condition(), "the index did not reach the expected state");
        }
    }

    /// <summary>
    /// Test classes marked [Collection("Module")] share one ModuleFixture, which is initialised
    /// before the first of them and disposed after the last. xUnit runs tests in one collection one
    /// at a time.
    /// </summary>
    [CollectionDefinition("Module")]
    public class ModuleCollection : ICollectionFixture<ModuleFixture>
    {
    }
}
