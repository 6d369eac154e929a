/*
 * Builds the search document for an entity in one fixed pass. The builder creates the object,
 * which here holds only the entity id and the application id as strings. ConvertAsync then hands
 * that same object to each overridable step in turn, so later steps see what earlier ones wrote.
 * The string an override returns from BuildSearchKeyword becomes the document's SearchKeyword
 * after mark removal.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SearchService.Business
{
    public class DefaultSearchDocumentBuilder<T> : ISearchDocumentBuilder<T> where T : IEntity
    {
        public SearchDocumentResponseModel Build(Guid applicationId, T entity)
        {
            // Guid.ToString() writes the hyphenated form, e.g.
            // 0f8fad5b-d9cb-469f-a165-70867728950e. DefaultSearchObjectService deletes by this
            // same form, so writing Id in another format would leave deleted entities in the
            // index.
            return new SearchDocumentResponseModel { Id = entity.Id.ToString(), ApplicationId = applicationId.ToString() };
        }
    }

    /// <summary>
    /// Builds a document in steps that an entity's own converter overrides. The base puts in what
    /// every type shares: id, application, OriginalType and the entity's dates. The keyword text
    /// is stored with Vietnamese marks removed, as queries remove them.
    /// </summary>
    public class DefaultSearchDocumentConverter<T> : ISearchDocumentConverter<T> where T : IEntity
    {
        private readonly ISearchDocumentBuilder<T> _searchDocumentBuilder;
        private readonly ISearchObjectGetterService<T> _searchObjectGetterService;

        public DefaultSearchDocumentConverter(ISearchDocumentBuilder<T> searchDocumentBuilder,
            ISearchObjectGetterService<T> searchObjectGetterService)
        {
            _searchDocumentBuilder = searchDocumentBuilder;
            _searchObjectGetterService = searchObjectGetterService;
        }

        public async Task<SearchDocumentResponseModel> ConvertAsync(Guid applicationId, T entity)
        {
            var document = _searchDocumentBuilder.Build(applicationId, entity);
            await AddDocumentInfo(document, entity);
            await BuildOriginal(document, entity);
            // Whatever the override returns replaces SearchKeyword, so setting
            // document.SearchKeyword inside BuildSearchKeyword has no lasting effect.
            document.SearchKeyword = (await BuildSearchKeyword(document, entity)).RemoveVietnameseSign();
            await BuildMetadataContent(document, entity);
            // Runs last, so an override can read every field the earlier steps set.
            await BuildAdditionProperties(document, entity);
            return document;
        }

        protected virtual Task AddDocumentInfo(SearchDocumentResponseModel document, T entity)
        {
            document.CreatedOnDate = entity.CreatedOnDate;
            document.LastModifiedOnDate = entity.LastModifiedOnDate;
            return Task.CompletedTask;
        }

        protected virtual Task BuildOriginal(SearchDocumentResponseModel document, T entity)
        {
            // Name is the simple type name without its namespace, so two entity types with the
            // same name in different namespaces share one OriginalType.
            document.OriginalType = typeof(T).Name;
            return Task.CompletedTask;
        }

        protected virtual Task<string> BuildSearchKeyword(SearchDocumentResponseModel document, T entity)
        {
            return Task.FromResult(string.Empty);
        }

        protected virtual Task BuildMetadataContent(SearchDocumentResponseModel document, T entity)
        {
            return Task.CompletedTask;
        }

        protected virtual Task BuildAdditionProperties(SearchDocumentResponseModel document, T entity)
        {
            // TryAdd keeps a value an override already put under the same key. The dates are
            // DateTime values and never null, so each is added unless its key is already present.
            TryAddProps(document.AdditionProperties, nameof(SearchDocument.CreatedOnDate), entity.CreatedOnDate);
            TryAddProps(document.AdditionProperties, nameof(SearchDocument.LastModifiedOnDate), entity.LastModifiedOnDate);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Adds the value under the key unless it is null or the key is already there.
        /// </summary>
        protected static void TryAddProps(Dictionary<string, object> dict, string key, object? value)
        {
            if (value != null) dict.TryAdd(key, value);
        }
    }
}
