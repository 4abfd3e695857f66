/*
 * Generic storage contract for PersistentModel documents: synchronous writes and bulk delete, and
 * asynchronous reads by id, in full, or paged and filtered.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GaltaRen.Model;

namespace GaltaRen.DataAccess
{
    public interface IRepository<T> where T : PersistentModel
    {
        T Insert(T t);
        T Update(T t);
        void DeleteAll();

        Task<T> GetById(Guid id);
        Task<IEnumerable<T>> GetAllRaw();
        /// <summary>
        /// The defaults mean every row from the start; passing null gives the same result.
        /// </summary>
        Task<IEnumerable<T>> GetAll(int? top = PagingConstants.DefaultPageSize, int? skip = PagingConstants.NoSkip);
        Task<IEnumerable<T>> GetWhere(Expression<Func<T, bool>> expression, int? top = PagingConstants.DefaultPageSize, int? skip = PagingConstants.NoSkip);
    }
}
