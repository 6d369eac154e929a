/*
 * Reads and writes partners in PostgreSQL through Dapper, opening a new connection for each call.
 * A static column map, built from the entity's properties, supplies the upsert's column and
 * parameter lists and also the fields allowed in a sort. The static constructor sets Dapper's
 * global mapping so that snake-case columns read by SELECT * fill those properties. Every read is
 * limited by the Visible condition. Every write goes through the one upsert, which the service
 * uses for inserts, edits and deletes alike.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Dapper;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.ResContacts.Models;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace GALREVAN.BaseContact.Business.ResPartners
{
    /// <summary>
    /// Partners in the res_partner table (Sql/schema.sql). The columns are the entity's properties
    /// in snake case; the connection string is ConnectionStrings:BaseContact.
    /// </summary>
    public class ResPartnerDapperRepository : IResPartnerRepository
    {
        /// <summary>
        /// Every read adds this condition, so partners of another application and partners marked
        /// deleted are never returned; a delete only sets is_deleted through the upsert.
        /// </summary>
        private const string Visible = "application_id = @ApplicationId AND NOT is_deleted";
        /// <summary>
        /// Maps each property name, in any case, to its quoted snake-case column: an underscore
        /// goes before each capital that follows a lower-case letter or digit, so
        /// LastModifiedOnDate gives "last_modified_on_date". The quotes let a reserved word such as
        /// order serve as a column name.
        /// </summary>
        private static readonly Dictionary<string, string> Columns = typeof(ResPartnerEntity).GetProperties()
            .ToDictionary(x => x.Name, x => "\"" + Regex.Replace(x.Name, "(?<=[a-z0-9])([A-Z])", "_$1").ToLowerInvariant() + "\"",
                StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// On an id already stored, it overwrites every column, but only where the stored row has
        /// the same application_id; a row of another application is left as it is. ON CONFLICT (id)
        /// needs a unique constraint on id.
        /// </summary>
        private static readonly string UpsertSql =
            $"INSERT INTO res_partner ({string.Join(", ", Columns.Values)}) VALUES ({string.Join(", ", Columns.Keys.Select(x => "@" + x))}) " +
            $"ON CONFLICT (id) DO UPDATE SET {string.Join(", ", Columns.Values.Select(x => $"{x} = EXCLUDED.{x}"))} " +
            "WHERE res_partner.application_id = EXCLUDED.application_id";

        private readonly string _connectionString;

        static ResPartnerDapperRepository()
        {
            // Both settings apply to Dapper across the whole process and are made before the first
            // query: snake-case columns fill PascalCase properties, and MetadataContentObjs
            // travels as JSON text.
            DefaultTypeMap.MatchNamesWithUnderscores = true;
            SqlMapper.AddTypeHandler(new JsonTypeHandler<List<MetadataContentObj>>());
        }

        public ResPartnerDapperRepository(IConfiguration configuration)
        {
            _connectionString = configuration.GetConnectionString("BaseContact");
        }

        /// <summary>
        /// One page of the application's partners, 20 rows of page 1 where the query leaves them
        /// null, in the order of its Sort (fields that are not properties are skipped), then by id.
        /// </summary>
        public async Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel queryModel)
        {
            var pageSize = queryModel.PageSize ?? 20;
            var currentPage = queryModel.CurrentPage ?? 1;
            // Only fields found in Columns reach the SQL, and id always comes last so that rows
            // with equal keys keep one order across pages. Sort "-name,code" gives "name" DESC,
            // "code", id; a null Sort leaves one empty item, which is dropped, so only id remains.
            var order = QueryUtils.FormatSortInput(queryModel.Sort).Split(',')
                .Where(x => Columns.ContainsKey(x.TrimStart('+', '-')))
                .Select(x => Columns[x.TrimStart('+', '-')] + (x.StartsWith("-") ? " DESC" : ""))
                .Append("id");

            await using var connection = new NpgsqlConnection(_connectionString);
            // The count and the page come back in one round trip and must be read in statement
            // order. Only the application, paging and Sort are applied here, not the query's other
            // filters; page 3 of 20 gives OFFSET 40.
            using var result = await connection.QueryMultipleAsync(
                $"SELECT count(*) FROM res_partner WHERE {Visible}; " +
                $"SELECT * FROM res_partner WHERE {Visible} ORDER BY {string.Join(", ", order)} LIMIT @PageSize OFFSET @Offset",
                new { ApplicationId = applicationId, PageSize = pageSize, Offset = (currentPage - 1) * pageSize });
            var total = await result.ReadSingleAsync<long>();
            return new Pagination<ResPartnerEntity>((await result.ReadAsync<ResPartnerEntity>()).ToList(), total, currentPage, pageSize);
        }

        public async Task<ResPartnerEntity?> FindAsync(Guid applicationId, Guid id)
        {
            await using var connection = new NpgsqlConnection(_connectionString);
            return await connection.QuerySingleOrDefaultAsync<ResPartnerEntity>(
                $"SELECT * FROM res_partner WHERE {Visible} AND id = @Id", new { ApplicationId = applicationId, Id = id });
        }

        public async Task<IEnumerable<ResPartnerEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            await using var connection = new NpgsqlConnection(_connectionString);
            // Each matching row comes back once, in no set order, and an empty list of ids gives
            // no rows.
            return await connection.QueryAsync<ResPartnerEntity>(
                $"SELECT * FROM res_partner WHERE {Visible} AND id = ANY(@Ids)", new { ApplicationId = applicationId, Ids = ids.ToArray() });
        }

        public async Task SaveAsync(ResPartnerEntity resPartner)
        {
            await using var connection = new NpgsqlConnection(_connectionString);
            await connection.ExecuteAsync(UpsertSql, resPartner);
        }

        /// <summary>
        /// Stores a value as JSON text.
        /// </summary>
        private class JsonTypeHandler<T> : SqlMapper.TypeHandler<T>
        {
            public override T Parse(object value)
            {
                return JsonSerializer.Deserialize<T>((string)value);
            }

            public override void SetValue(IDbDataParameter parameter, T? value)
            {
                parameter.Value = value == null ? DBNull.Value : JsonSerializer.Serialize(value);
            }
        }
    }
}
