/*
 * Queries partners through GetAllAsync with the search engine, against one data set seeded once
 * and shared by every test of the class through a static task. Seeding creates a second
 * application configured with the first one's index settings, saves four partners (one deleted)
 * plus one partner of the other application, and waits until both are indexed. Names forces
 * UseSearchEngine and returns names in engine order; Sorted orders them ordinally where the engine
 * order is not what is under test. The deleted and foreign partners never appear in any expected
 * result, so every query also filters by application and deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.ResContacts.Models;
using Xunit;

namespace GALREVAN.IndexedBaseContact.Tests
{
    /// <summary>
    /// GetAllAsync through the engine, on partners saved and indexed once for the class: An, Bình
    /// and Acme of one application, beside a deleted partner and a partner of another application
    /// that share their index.
    /// </summary>
    [Collection("Module")]
    public class SearchTests
    {
        /// <summary>
        /// xUnit builds a new instance per test; ??= makes the first constructor start seeding and
        /// later instances await the same task.
        /// </summary>
        private static Task<(Guid AppId, Guid ParentId, ResPartnerEntity[] Partners)>? _data;
        private readonly ModuleFixture _fixture;

        public SearchTests(ModuleFixture fixture)
        {
            _fixture = fixture;
            _data ??= SeedAsync(fixture);
        }

        private static async Task<(Guid, Guid, ResPartnerEntity[])> SeedAsync(ModuleFixture fixture)
        {
            var appId = fixture.NewApplication();
            var otherAppId = Guid.NewGuid();
            // Copying Url and IndexName makes the second application write into the first one's
            // index.
            fixture.Configuration[$"ElasticSearch:{otherAppId}:Url"] = fixture.Configuration[$"ElasticSearch:{appId}:Url"];
            fixture.Configuration[$"ElasticSearch:{otherAppId}:IndexName"] = fixture.Configuration[$"ElasticSearch:{appId}:IndexName"];
            var parentId = Guid.NewGuid();
            // Local helper building a Level and a Region metadata entry for one partner.
            List<MetadataContentObj> Metadata(string level, string region) => new List<MetadataContentObj>
            {
                new MetadataContentObj { FieldName = "Level", FieldValues = level }, new MetadataContentObj { FieldName = "Region", FieldValues = region }
            };

            // Partner 0 is an active customer with a parent and Level 3; partner 1 is a supplier
            // left inactive with Level 7; partner 2 is an active customer with the same parent and
            // no metadata; partner 3 is deleted.
            var partners = (await fixture.Service.SaveAsync(appId, new[]
            {
                new ResPartnerEntity { Name = "Nguyễn Văn An", Type = "customer", Code = "KH-01", Street = "12 Lê Lợi", Vat = "0101", IsActive = true, ParentId = parentId, MetadataContentObjs = Metadata("3", "north") },
                new ResPartnerEntity { Name = "Trần Thị Bình", Type = "supplier", Code = "NCC-02", Vat = "0202", MetadataContentObjs = Metadata("7", "south") },
                new ResPartnerEntity { Name = "Acme", Type = "customer", Code = "KH-03", Vat = "0303", IsActive = true, ParentId = parentId },
                new ResPartnerEntity { Name = "Nguyễn Deleted", Type = "customer", IsActive = true, IsDeleted = true }
            }, fixture.Actor)).ToArray();
            var other = (await fixture.Service.SaveAsync(otherAppId, new[] { new ResPartnerEntity { Name = "Nguyễn Other", IsActive = true } }, fixture.Actor)).Single();
            // The last partner saved for each application is awaited as the sign that its batch is
            // indexed.
            await ModuleFixture.WaitForAsync(async () => await fixture.GetDocumentAsync(appId, partners[3].Id) != null
                && await fixture.GetDocumentAsync(otherAppId, other.Id) != null);
            return (appId, parentId, partners);
        }

        private async Task<List<string>> Names(ResPartnerQueryModel query)
        {
            // Set on every call, so callers never need to set it.
            query.UseSearchEngine = true;
            var page = await _fixture.Service.GetAllAsync((await _data!).AppId, query);
            return page.Content.Select(x => x.Name!).ToList();
        }

        private async Task<List<string>> Sorted(ResPartnerQueryModel query)
        {
            return (await Names(query)).OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        [Fact]
        public async Task FullText_MatchesWithoutMarksAndByPrefix()
        {
            // "nguyen" also fits the deleted partner and the other application's partner, yet only
            // the first partner is returned.
            Assert.Equal(new[] { "Nguyễn Văn An" }, await Names(new ResPartnerQueryModel { FullTextSearch = "nguyen" }));
            // Marks are ignored and the last term matches as a prefix: "bi" matches the second
            // partner's name.
            Assert.Equal(new[] { "Trần Thị Bình" }, await Names(new ResPartnerQueryModel { FullTextSearch = "Tran thi bi" }));
            // By default every term must match, and no partner holds both words.
            Assert.Empty(await Names(new ResPartnerQueryModel { FullTextSearch = "nguyen acme" }));
            // At 50 percent, one of the two terms is enough.
            Assert.Equal(new[] { "Acme", "Nguyễn Văn An" }, await Sorted(new ResPartnerQueryModel { FullTextSearch = "nguyen acme", MinimumShouldMatch = 50 }));
            // List terms are alternatives: a partner matching any of them is returned.
            Assert.Equal(new[] { "Acme", "Trần Thị Bình" }, await Sorted(new ResPartnerQueryModel { ListTextSearch = new List<string> { "acme", "binh" } }));
        }

        [Fact]
        public async Task Filters_ByIdNameTypeParentVatAndActive()
        {
            var (_, parentId, partners) = await _data!;
            Assert.Equal(new[] { "Nguyễn Văn An" }, await Names(new ResPartnerQueryModel { Id = partners[0].Id }));
            // The deleted partner's id is in the list but still left out of the result.
            Assert.Equal(new[] { "Acme", "Nguyễn Văn An" }, await Sorted(new ResPartnerQueryModel { ListId = new List<Guid> { partners[0].Id, partners[2].Id, partners[3].Id } }));
            Assert.Equal(new[] { "Acme" }, await Names(new ResPartnerQueryModel { Name = "acme" }));
            Assert.Equal(new[] { "Nguyễn Văn An" }, await Names(new ResPartnerQueryModel { Name = "Nguyễn Văn An" }));
            Assert.Equal(new[] { "Trần Thị Bình" }, await Names(new ResPartnerQueryModel { Type = "supplier" }));
            Assert.Equal(new[] { "Acme", "Nguyễn Văn An" }, await Sorted(new ResPartnerQueryModel { ParentId = parentId }));
            // "020" matches the Vat "0202" as a prefix.
            Assert.Equal(new[] { "Trần Thị Bình" }, await Names(new ResPartnerQueryModel { Vat = "020" }));
            // Only the second partner was saved inactive; the deleted one is excluded.
            Assert.Equal(new[] { "Trần Thị Bình" }, await Names(new ResPartnerQueryModel { IsActive = false }));
            Assert.Equal(new[] { "Acme" }, await Names(new ResPartnerQueryModel { Type = "customer", IsActive = true, ParentId = parentId, FullTextSearch = "acm" }));
        }

        [Fact]
        public async Task Filters_ByModifiedDateRange()
        {
            var partners = (await _data!).Partners;
            // Both bounds are inclusive: the second partner appears in each range, and partners
            // saved before and after it fall on opposite sides.
            Assert.Equal(new[] { "Acme", "Trần Thị Bình" }, await Sorted(new ResPartnerQueryModel { FromLastModifiedOnDate = partners[1].LastModifiedOnDate }));
            Assert.Equal(new[] { "Nguyễn Văn An", "Trần Thị Bình" }, await Sorted(new ResPartnerQueryModel { ToLastModifiedOnDate = partners[1].LastModifiedOnDate }));
        }

        [Fact]
        public async Task Filters_ByMetadata()
        {
            // The field's LinkCombineOperators joins the compares listed for that one field.
            MetadataFilterObject Field(string name, string link, params (string Operator, string Value, string? DataType)[] compare) => new MetadataFilterObject
            {
                FieldName = name, LinkCombineOperators = link,
                Compare = compare.Select(x => new MetadataFilterCompare { FieldOperator = x.Operator, FieldValues = x.Value, DataType = x.DataType }).ToList()
            };
            // The first operator joins the filters inside the query; CombineOperators joins this
            // query with the next one.
            MetadataFilterQuery Query(string link, string combine, params MetadataFilterObject[] filters) => new MetadataFilterQuery { Filters = filters.ToList(), LinkCombineOperators = link, CombineOperators = combine };
            Task<List<string>> Find(params MetadataFilterQuery[] queries) => Sorted(new ResPartnerQueryModel { MetaDataQueries = queries.ToList() });
            var level3 = Field("Level", "AND", ("EQ", "3", null));
            var south = Field("Region", "AND", ("EQ", "south", "TEXT"));
            string[] an = { "Nguyễn Văn An" }, binh = { "Trần Thị Bình" }, both = { "Nguyễn Văn An", "Trần Thị Bình" };

            Assert.Equal(an, await Find(Query("AND", "AND", level3)));
            Assert.Equal(binh, await Find(Query("AND", "AND", south)));
            Assert.Equal(an, await Find(Query("AND", "AND", Field("Level", "AND", ("LT", "5", null)))));
            Assert.Equal(both, await Find(Query("AND", "AND", Field("Level", "AND", ("LE", "7", null)))));
            Assert.Equal(binh, await Find(Query("AND", "AND", Field("Level", "AND", ("GT", "3", null)))));
            Assert.Equal(both, await Find(Query("AND", "AND", Field("Level", "AND", ("GE", "3", null)))));
            Assert.Equal(an, await Find(Query("AND", "AND", Field("Region", "AND", ("INCLUDE", "north", null)))));
            // The "null" operator matches partners without the field; only the third partner lacks
            // Level.
            Assert.Equal(new[] { "Acme" }, await Find(Query("AND", "AND", Field("Level", "AND", ("null", "null", null)))));
            // Two compares joined by AND form a range: 3 <= Level < 5.
            Assert.Equal(an, await Find(Query("AND", "AND", Field("Level", "AND", ("GE", "3", null), ("LT", "5", null)))));
            Assert.Equal(both, await Find(Query("AND", "AND", Field("Level", "OR", ("EQ", "3", null), ("EQ", "7", null)))));
            Assert.Empty(await Find(Query("AND", "AND", level3, south)));
            Assert.Equal(both, await Find(Query("OR", "AND", level3, south)));
            Assert.Empty(await Find(Query("AND", "AND", level3), Query("AND", "AND", south)));
            // The first query's "OR" joins it with the second, so partners matching either are
            // returned.
            Assert.Equal(both, await Find(Query("AND", "OR", level3), Query("AND", "AND", south)));
        }

        [Fact]
        public async Task Sort_ByEachFieldBothWays()
        {
            string[] an = { "Nguyễn Văn An" }, binh = { "Trần Thị Bình" }, acme = { "Acme" };
            // Expected ascending orders: by name, by code (KH-01, KH-03, NCC-02), by save order
            // for both dates, and by type then name with customers first.
            var orders = new Dictionary<string, string[]>
            {
                ["Name"] = acme.Concat(an).Concat(binh).ToArray(),
                ["code"] = an.Concat(acme).Concat(binh).ToArray(),
                ["CreatedOnDate"] = an.Concat(binh).Concat(acme).ToArray(),
                ["LastModifiedOnDate"] = an.Concat(binh).Concat(acme).ToArray(),
                ["Type, Name"] = acme.Concat(an).Concat(binh).ToArray()
            };
            foreach (var (sort, expected) in orders)
            {
                Assert.Equal(expected, await Names(new ResPartnerQueryModel { Sort = sort }));
                // Prefixing "-" to each field, e.g. "Type, Name" becomes "-Type,-Name", must
                // reverse the order.
                Assert.Equal(expected.Reverse(), await Names(new ResPartnerQueryModel { Sort = string.Join(",", sort.Split(',').Select(x => "-" + x.Trim())) }));
            }

            // Only the first partner has a Street, and it comes first in both directions.
            Assert.Equal(an, (await Names(new ResPartnerQueryModel { Sort = "-Street" })).Take(1));
            Assert.Equal(an, (await Names(new ResPartnerQueryModel { Sort = "+Street" })).Take(1));
            // An unsupported sort field still returns all three partners.
            Assert.Equal(3, (await Names(new ResPartnerQueryModel { Sort = "ObjectType" })).Count);
        }

        [Fact]
        public async Task Paging_GivesTheEngineTotals()
        {
            var appId = (await _data!).AppId;
            // Sorted by name with two per page, page 2 holds just the third name; totals come from
            // the engine.
            var page = await _fixture.Service.GetAllAsync(appId, new ResPartnerQueryModel { UseSearchEngine = true, Sort = "Name", PageSize = 2, CurrentPage = 2 });
            var past = await _fixture.Service.GetAllAsync(appId, new ResPartnerQueryModel { UseSearchEngine = true, Sort = "Name", PageSize = 2, CurrentPage = 3 });

            Assert.Equal(new[] { "Trần Thị Bình" }, page.Content.Select(x => x.Name));
            Assert.Equal((3L, 2, 2, 2), (page.TotalRecords, page.TotalPages, page.CurrentPage, page.PageSize));
            // A page past the end is empty but still reports the full total.
            Assert.Empty(past.Content);
            Assert.Equal(3L, past.TotalRecords);
        }
    }
}
