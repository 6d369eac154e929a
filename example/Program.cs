// Example host: wires the module as a web host would (configuration, a Hangfire server on in-memory
// storage, RegisterIndexedBaseContactComponents), then works only through IResPartnerService and
// ISearchIndexer. Needs PostgreSQL and the search stand-in; start it with ./run.sh example.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.IndexedBaseContact.Business;
using GALREVAN.ResContacts.Models;
using GALREVAN.SearchService.Business;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var applicationId = Guid.NewGuid();
var builder = Host.CreateApplicationBuilder(args);
builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
{
    ["ConnectionStrings:BaseContact"] = "Host=127.0.0.1;Database=basecontact;Username=postgres;Password=postgres",
    [$"ElasticSearch:{applicationId}:Url"] = "http://127.0.0.1:9200",
    [$"ElasticSearch:{applicationId}:IndexName"] = "partners-example"
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.RegisterIndexedBaseContactComponents(builder.Configuration);
builder.Services.AddHangfire(x => x.UseInMemoryStorage());
builder.Services.AddHangfireServer();
using var host = builder.Build();
await host.StartAsync();

using var scope = host.Services.CreateScope();
var service = scope.ServiceProvider.GetRequiredService<IResPartnerService>();
var actor = new RequestUser { Id = Guid.NewGuid() };

void Print(string step, IEnumerable<ResPartnerEntity> partners) =>
    Console.WriteLine($"{step}: {string.Join("; ", partners.Select(x => $"{x.Name} ({x.Type})"))}");

// The index is written by Hangfire jobs, so each search first waits until no job has been waiting or
// running twice in a row (a job just taken from the queue is in neither for a moment).
async Task SearchAsync(string step, ResPartnerQueryModel query)
{
    var monitor = JobStorage.Current.GetMonitoringApi();
    for (var idle = 0; idle < 2; await Task.Delay(100))
    {
        idle = monitor.EnqueuedCount("default") + monitor.ProcessingCount() > 0 ? 0 : idle + 1;
    }

    query.UseSearchEngine = true;
    var result = await service.GetAllAsync(applicationId, query);
    Print($"{step} [{result.TotalRecords} found]", result.Content);
}

Console.WriteLine($"Application {applicationId}");
var saved = (await service.SaveAsync(applicationId, new[]
{
    new ResPartnerEntity { Name = "Nguyễn Văn An", Type = "customer", Code = "KH-01", IsActive = true },
    new ResPartnerEntity { Name = "Trần Thị Bình", Type = "supplier", Code = "NCC-02", IsActive = true },
    new ResPartnerEntity { Name = "Acme Corporation", Type = "customer", Code = "KH-03", IsActive = true }
}, actor)).ToList();
Print("Saved", saved);

await SearchAsync("Indexed", new ResPartnerQueryModel { Sort = "Name" });
await SearchAsync("Full text \"nguyen\"", new ResPartnerQueryModel { FullTextSearch = "nguyen" });
await SearchAsync("Type customer, sorted by -Name", new ResPartnerQueryModel { Type = "customer", Sort = "-Name" });

var patch = new ResPartnerPatchRequestModel();
patch.Fields["Name"] = "Acme Ltd";
Print("Patched", new[] { await service.PatchUpdateAsync(applicationId, saved[2].Id, patch, actor) });
await SearchAsync("Full text \"acme ltd\"", new ResPartnerQueryModel { FullTextSearch = "acme ltd" });

Print("Deleted", new[] { await service.DeleteAsync(applicationId, saved[1].Id, actor) });
await SearchAsync("After the delete", new ResPartnerQueryModel { Sort = "Name" });

await scope.ServiceProvider.GetRequiredService<ISearchIndexer>().Index(applicationId.ToString());
await SearchAsync("Re-indexed", new ResPartnerQueryModel { Sort = "Name" });

await host.StopAsync();
