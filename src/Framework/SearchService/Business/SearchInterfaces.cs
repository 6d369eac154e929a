using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.SearchService.Entities;
using Nest;

namespace GALREVAN.SearchService.Business
{
    /// <summary>
    /// Re-indexes everything one application holds.
    /// </summary>
    public interface ISearchIndexer
    {
        Task Index(string applicationId);
    }

    /// <summary>
    /// Writes entities to the application's index; each call gives null where the engine refused
    /// it or the application has no search setting.
    /// </summary>
    public interface ISearchObjectService<T>
    {
        Task<IndexResponse?> IndexAsync(Guid applicationId, T entity);
        Task<BulkResponse?> IndexAsync(Guid applicationId, IEnumerable<T> entities);
        Task<DeleteResponse?> DeleteAsync(Guid applicationId, Guid id);
    }

    public interface ISearchDocumentConverter<T>
    {
        Task<SearchDocumentResponseModel> ConvertAsync(Guid applicationId, T entity);
    }

    /// <summary>
    /// Starts the document of an entity.
    /// </summary>
    public interface ISearchDocumentBuilder<T>
    {
        SearchDocumentResponseModel Build(Guid applicationId, T entity);
    }

    /// <summary>
    /// A service that finds the entities behind search documents.
    /// </summary>
    public interface ISearchObjectGetterService<T>
    {
    }

    public class DefaultSearchObjectGetterService<T> : ISearchObjectGetterService<T>
    {
    }

    /// <summary>
    /// Held by the indexers of an entity type.
    /// </summary>
    public interface IObjectIndexer<T>
    {
    }

    public class DefaultObjectIndexer<T> : IObjectIndexer<T>
    {
    }
}
