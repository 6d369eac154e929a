/*
 * Exercises the indexed partner module through a shared ModuleFixture: service wiring, saving,
 * patching and deleting partners, indexing whole applications, database fallback and string-id
 * lookups. Each data test starts from its own NewApplication id. Indexing of saved data is checked
 * by polling the index with WaitForAsync before documents are read. The queue test builds its own
 * in-memory Hangfire storage, so enqueued jobs stay pending until it starts a server itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.IndexedBaseContact.Business;
using GALREVAN.IndexedBaseContact.Business.Converters;
using GALREVAN.IndexedFileService.Business.Helpers;
using GALREVAN.ResContacts.Models;
using GALREVAN.SearchService.Business;
using Hangfire;
using Hangfire.AspNetCore;
using Hangfire.InMemory;
using Hangfire.States;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GALREVAN.IndexedBaseContact.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection do not run in parallel with each other; the fixture
    /// reaches this class through the constructor.
    /// </summary>
    [Collection("Module")]
    public class ModuleTests
    {
        private readonly ModuleFixture _fixture;

        public ModuleTests(ModuleFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void Wiring_ResolvesTheIndexedServices()
        {
            // The same indexer class is expected behind both IResPartnerMngIndexer and
            // ISearchIndexer.
            Assert.IsType<IndexResPartnerService>(_fixture.Get<IResPartnerService>());
            Assert.IsType<ResPartnerMngIndexer>(_fixture.Get<IResPartnerMngIndexer>());
            Assert.IsType<ResPartnerMngIndexer>(_fixture.Get<ISearchIndexer>());
            Assert.IsType<ResPartnerSearchDocumentConverter>(_fixture.Get<ISearchDocumentConverter<ResPartnerEntity>>());
        }

        [Fact]
        public async Task SaveAsync_StoresAndIndexesTheSavedState()
        {
            var appId = _fixture.NewApplication();
            var attachmentId = Guid.NewGuid();
            // The second partner carries only a Code, so saving and indexing a partner without a
            // name is covered too.
            var saved = (await _fixture.Service.SaveAsync(appId, new[]
            {
                new ResPartnerEntity
                {
                    Name = "Nguyễn Văn An", DisplayName = "An", Code = "KH 01", CompanyName = "Acme", PhoneNumber = "555-0100",
                    MessageMainAttachmentId = attachmentId, MessageMainAttachmentPath = "files/an.png", IsActive = true,
                    MetadataContentObjs = new List<MetadataContentObj> { new MetadataContentObj { FieldName = "Level", FieldValues = "3" } }
                },
                new ResPartnerEntity { Code = "NONAME" }
            }, _fixture.Actor)).ToList();

            var stored = await _fixture.Service.FindAsync(appId, saved[0].Id);
            Assert.Equal("Nguyễn Văn An", stored!.Name);
            Assert.Equal("3", stored.MetadataContentObjs!.Single().FieldValues);
            // Only the second document is awaited; the first is read right after without waiting
            // of its own.
            await ModuleFixture.WaitForAsync(async () => await _fixture.GetDocumentAsync(appId, saved[1].Id) != null);
            var document = await _fixture.GetDocumentAsync(appId, saved[0].Id);
            // The expected text puts DisplayName, then Code, CompanyName, an empty part and
            // PhoneNumber, with a trailing full stop.
            Assert.Equal("An - KH 01, Acme, , 555-0100.", document!.Description);
            // The keyword holds the Code with its space turned into a hyphen and the Name without
            // diacritics, followed by DisplayName, padded by spaces.
            Assert.Contains(" KH-01 Nguyen Van An An ", document.SearchKeyword);
            Assert.Equal("kh-01", document.AdditionProperties["Code"].ToString());
            // Unlike the keyword, NameLowercase keeps the diacritics and only lowers case.
            Assert.Equal("nguyễn văn an", document.AdditionProperties["NameLowercase"].ToString());
            Assert.Equal(attachmentId.ToString(), document.AdditionProperties["MessageMainAttachmentId"].ToString());
            // Metadata entries are keyed by their FieldName and keep the string value.
            Assert.Equal("3", document.Metadata["Level"].ToString());
            Assert.Equal(nameof(ResPartnerEntity), document.OriginalType);
        }

        [Fact]
        public async Task PatchUpdateAsync_StoresAndReindexes()
        {
            var appId = _fixture.NewApplication();
            var partner = (await _fixture.Service.SaveAsync(appId, new[] { new ResPartnerEntity { Name = "Old" } }, _fixture.Actor)).Single();
            await ModuleFixture.WaitForAsync(async () => await _fixture.GetDocumentAsync(appId, partner.Id) != null);

            var model = new ResPartnerPatchRequestModel();
            // The lower-case "name" key still updates Name, so field names match without regard to
            // case.
            model.Fields["name"] = "New";
            model.Fields["Color"] = 4;
            await _fixture.Service.PatchUpdateAsync(appId, partner.Id, model, _fixture.Actor);

            var stored = await _fixture.Service.FindAsync(appId, partner.Id);
            Assert.Equal(("New", 4), (stored!.Name, stored.Color));
            // Patching must leave the creation time unchanged; the 1 ms tolerance allows for a
            // round trip through storage.
            Assert.Equal(partner.CreatedOnDate, stored.CreatedOnDate, TimeSpan.FromMilliseconds(1));
            await ModuleFixture.WaitForAsync(async () => (await _fixture.GetDocumentAsync(appId, partner.Id))?.AdditionProperties["Name"].ToString() == "New");
            // A field the entity does not have is rejected with ArgumentException.
            await Assert.ThrowsAsync<ArgumentException>(() => _fixture.Service.PatchUpdateAsync(appId, partner.Id,
                new ResPartnerPatchRequestModel { Fields = { ["NoSuchField"] = 1 } }, _fixture.Actor));
        }

        [Fact]
        public async Task DeleteAsync_MarksDeletedAndRemovesTheDocuments()
        {
            var appId = _fixture.NewApplication();
            // Four partners are saved; waiting on the last one is taken as the sign that all four
            // are indexed.
            var partners = (await _fixture.Service.SaveAsync(appId, Enumerable.Range(0, 4).Select(i => new ResPartnerEntity { Name = "P" + i }), _fixture.Actor)).ToList();
            await ModuleFixture.WaitForAsync(async () => await _fixture.GetDocumentAsync(appId, partners[3].Id) != null);

            var one = await _fixture.Service.DeleteAsync(appId, partners[0].Id, _fixture.Actor);
            // The random Guid matches no partner; the result lists only the two stored partners,
            // in request order.
            var several = await _fixture.Service.DeleteAsync(appId, new[] { partners[1].Id, Guid.NewGuid(), partners[2].Id }, _fixture.Actor);

            Assert.True(one.IsDeleted);
            Assert.Equal(new[] { partners[1].Id, partners[2].Id }, several.Select(x => x.Id));
            Assert.Null(await _fixture.Service.FindAsync(appId, partners[0].Id));
            Assert.Null(await _fixture.Service.FindAsync(appId, partners[2].Id));
            // Removal from the index is checked by polling, since it does not happen inside the
            // delete call.
            await ModuleFixture.WaitForAsync(async () => await _fixture.GetDocumentAsync(appId, partners[0].Id) == null
                && await _fixture.GetDocumentAsync(appId, partners[1].Id) == null && await _fixture.GetDocumentAsync(appId, partners[2].Id) == null);
            // The untouched fourth partner shows that deletion removed only the named documents.
            Assert.NotNull(await _fixture.GetDocumentAsync(appId, partners[3].Id));
            // A partner that is already deleted counts as not found on a second delete.
            await Assert.ThrowsAsync<KeyNotFoundException>(() => _fixture.Service.DeleteAsync(appId, partners[0].Id, _fixture.Actor));

            // A document that is not in the index fails alone; the next one is still removed.
            await _fixture.Get<IResPartnerMngIndexer>().DeleteIndexedResPartner(appId, new[] { partners[0], partners[3] });
            Assert.Null(await _fixture.GetDocumentAsync(appId, partners[3].Id));
        }

        [Fact]
        public async Task Index_WalksEveryPageOfTheApplication()
        {
            var appId = _fixture.NewApplication();
            var repository = _fixture.Get<IResPartnerRepository>();
            // These 230 rows go straight to the repository, so only the explicit Index call puts
            // them into the engine.
            var partners = Enumerable.Range(0, 230).Select(i => new ResPartnerEntity { Id = Guid.NewGuid(), ApplicationId = appId, Name = "P" + i }).ToList();
            foreach (var partner in partners)
            {
                await repository.SaveAsync(partner);
            }

            var indexer = _fixture.Get<ISearchIndexer>();

            // An id that does not parse as a Guid and the empty Guid both index nothing, which the
            // null document below confirms.
            await indexer.Index("not-a-guid");
            await indexer.Index(Guid.Empty.ToString());
            Assert.Null(await _fixture.GetDocumentAsync(appId, partners[0].Id));
            await indexer.Index(appId.ToString());

            // A page size of 1 still reports 230 records, showing the engine holds every row of
            // the application.
            var found = await _fixture.Service.GetAllAsync(appId, new ResPartnerQueryModel { UseSearchEngine = true, PageSize = 1 });
            Assert.Equal(230, found.TotalRecords);
            Assert.NotNull(await _fixture.GetDocumentAsync(appId, partners[0].Id));
            Assert.NotNull(await _fixture.GetDocumentAsync(appId, partners[229].Id));
        }

        [Fact]
        public async Task GetAllAsync_WithoutSearchSetting_ListsFromTheDatabase()
        {
            // Without a search setting, UseSearchEngine = true is ignored and the query reads from
            // the database.
            var appId = _fixture.NewApplication(withSearch: false);
            var partners = (await _fixture.Service.SaveAsync(appId, new[] { "b", "d", "a", "c", "e" }.Select(x => new ResPartnerEntity { Name = x }), _fixture.Actor)).ToList();
            await _fixture.Service.DeleteAsync(appId, partners[4].Id, _fixture.Actor);

            // The leading space and the lower-case field name are accepted; "e" is deleted, so a,
            // b, c and d remain and page 1 descending is d, c, b of 4 records in 2 pages.
            var page = await _fixture.Service.GetAllAsync(appId, new ResPartnerQueryModel { UseSearchEngine = true, Sort = " -name", PageSize = 3, CurrentPage = 1 });
            // Page numbers start at 1: ascending page 2 of size 3 holds only the fourth name.
            var last = await _fixture.Service.GetAllAsync(appId, new ResPartnerQueryModel { Sort = "name", PageSize = 3, CurrentPage = 2 });

            Assert.Equal(new[] { "d", "c", "b" }, page.Content.Select(x => x.Name));
            Assert.Equal((4L, 2), (page.TotalRecords, page.TotalPages));
            Assert.Equal(new[] { "d" }, last.Content.Select(x => x.Name));
        }

        [Fact]
        public async Task FindSearchObjectAsync_FindsByStringIds()
        {
            var appId = _fixture.NewApplication(withSearch: false);
            var partner = (await _fixture.Service.SaveAsync(appId, new[] { new ResPartnerEntity { Name = "Found" } }, _fixture.Actor)).Single();
            var service = (IndexResPartnerService)_fixture.Service;

            // Ids arrive as strings; an unparseable partner id or application id gives null rather
            // than an exception.
            Assert.Equal("Found", (await service.FindSearchObjectAsync(appId.ToString(), partner.Id.ToString()))!.Name);
            Assert.Null(await service.FindSearchObjectAsync(appId.ToString(), "not-a-guid"));
            Assert.Null(await service.FindSearchObjectAsync("not-a-guid", partner.Id.ToString()));
        }

        [Fact]
        public async Task QueueFilter_DropsAnIdenticalJobWhileTheFirstWaits()
        {
            // Storage and client are local, so nothing processes the jobs until the server below
            // starts.
            var storage = new InMemoryStorage();
            var client = new BackgroundJobClient(storage);
            var partner = new ResPartnerEntity { Id = Guid.NewGuid(), Name = "Queued" };
            var appId = _fixture.NewApplication();

            var first = client.Enqueue<IResPartnerMngIndexer>(x => x.DeleteIndexedResPartner(appId, partner));
            // An identical job while the first is still waiting is dropped, and Enqueue returns
            // null.
            Assert.Null(client.Enqueue<IResPartnerMngIndexer>(x => x.DeleteIndexedResPartner(appId, partner)));
            // A different partner id makes a different job, which is accepted.
            Assert.NotNull(client.Enqueue<IResPartnerMngIndexer>(x => x.DeleteIndexedResPartner(appId, new ResPartnerEntity { Id = Guid.NewGuid() })));

            // The activator resolves jobs from the test host, so the job runs with the module's
            // registrations.
            var options = new BackgroundJobServerOptions { Activator = new AspNetCoreJobActivator(_fixture.Host.Services.GetRequiredService<IServiceScopeFactory>()) };
            using (new BackgroundJobServer(options, storage))
            {
                // Disposing the server after the first job succeeds stops processing before the
                // last check.
                await ModuleFixture.WaitForAsync(() => Task.FromResult(storage.GetConnection().GetStateData(first)?.Name == SucceededState.StateName));
            }

            // Once the first job has finished, the same job can be enqueued again.
            Assert.NotNull(client.Enqueue<IResPartnerMngIndexer>(x => x.DeleteIndexedResPartner(appId, partner)));
        }

        [Fact]
        public void PrettifyJsonString_Indents()
        {
            // Line endings are normalised so the expected two-space indentation compares equal on
            // every platform.
            Assert.Equal("{\n  \"a\": [\n    1\n  ]\n}", IndexHelper.PrettifyJsonString("{\"a\":[1]}").Replace("\r\n", "\n"));
        }
    }
}
