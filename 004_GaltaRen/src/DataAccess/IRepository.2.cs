/*
 * Contract for storing reference-type entities: synchronous writes and delete-all, with
 * asynchronous reads by Guid, in full, in pages, or by filter.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GaltaRen.DataAccess
{
    public interface IRepository<T>
      where T : class
    {
        T Insert(T t);

        T Update(T t);

        void DeleteAll();

        Task<T> GetById(Guid id);

        Task<IEnumerable<T>> GetAllRaw();

        Task<IEnumerable<T>> GetAll(int? top = default(int?), int? skip = default(int?));

        /// <summary>
        /// The filter is an expression tree, not a delegate, so an implementation can inspect or
        /// translate it.
        /// </summary>
        Task<IEnumerable<T>> GetWhere(Expression<Func<T, bool>> expression, int? top = default(int?), int? skip = default(int?));
    }
}
