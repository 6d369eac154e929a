using System;
using System.Collections.Generic;

namespace GALREVAN.Framework.Common
{
    /// <summary>
    /// One page of a listing with the totals of the whole listing.
    /// </summary>
    public class Pagination<T>
    {
        public Pagination(IEnumerable<T> content, long totalRecords, int currentPage, int pageSize)
        {
            Content = content;
            TotalRecords = totalRecords;
            CurrentPage = currentPage;
            PageSize = pageSize;
            TotalPages = pageSize > 0 ? (int)Math.Ceiling(totalRecords / (double)pageSize) : 0;
        }

        public IEnumerable<T> Content { get; }
        public long TotalRecords { get; }
        public int CurrentPage { get; }
        public int PageSize { get; }
        public int TotalPages { get; }
    }

    /// <summary>
    /// The page a listing asks for; null values take the defaults of the one who answers.
    /// </summary>
    public class PaginationRequest
    {
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
    }
}
